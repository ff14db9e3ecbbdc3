/*
 * Turns before-and-after snapshots of the settings page into readable change lines for the run
 * log, with helpers that format numbers and on/off values the same way in every entry.
 */
using System.Globalization;

namespace FWordClient.UI;

/// <summary>设置页的一项:显示名 + 显示值(保存前后各取一次,用来写"改设置"日志)。</summary>
internal sealed record SettingField(string Name, string Value);

/// <summary>设置改动的文字描述,写入运行日志。</summary>
internal static class SettingsDiff
{
    /// <summary>固定小数位、不随系统区域变化(日志里始终是小数点)。</summary>
    public static string Num(double value, int decimals) => value.ToString("F" + decimals, CultureInfo.InvariantCulture);

    public static string OnOff(bool on) => on ? "开" : "关";

    /// <summary>每个值变了的项一行 "名称: 旧 → 新"(按名称对应,空值显示为 "(空)")。</summary>
    public static List<string> Describe(List<SettingField> before, List<SettingField> after)
    {
        var old = new Dictionary<string, string>();
        foreach (var f in before) old[f.Name] = f.Value;
        var lines = new List<string>();
        // Fields are matched by name. A name present on only one side is skipped, and if a name
        // occurs twice in before, its last value is used. A volume changed from 0.50 to 0.60
        // yields "音量: 0.50 → 0.60".
        foreach (var f in after)
            if (old.TryGetValue(f.Name, out var was) && was != f.Value)
                lines.Add(f.Name + ": " + Show(was) + " → " + Show(f.Value));
        return lines;
    }

    private static string Show(string value) => string.IsNullOrEmpty(value) ? "(空)" : value;
}
