// Stand-in for hyjiacan.py4n (not served here): first pinyin reading of a Hanzi, read from
// Debian's go-pinyin dictionary.
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace hyjiacan.py4n;

[Flags]
public enum PinyinFormat
{
    None = 0,
    WITH_TONE_NUMBER = 1,
    LOWERCASE = 2,
}

public static class PinyinUtil
{
    public static bool IsHanzi(char c) => (c >= '\u4E00' && c <= '\u9FFF') || (c >= '\u3400' && c <= '\u4DBF');
}

public static class Pinyin4Net
{
    private const string DictPath = "/usr/share/gocode/src/github.com/mozillazg/go-pinyin/pinyin_dict.go";

    /// <summary>
    /// The dictionary is read from an outside file on first lookup, unlike py4n, which carries its
    /// own data; Lazy keeps a failed load, so a missing file makes every later lookup throw too.
    /// </summary>
    private static readonly Lazy<Dictionary<int, string>> Dict = new(Load, LazyThreadSafetyMode.ExecutionAndPublication);

    /// <summary>First reading of <paramref name="c"/> (e.g. "zhong1"), or "" when unknown.</summary>
    public static string GetFirstPinyin(char c, PinyinFormat format)
    {
        if (!Dict.Value.TryGetValue(c, out var readings)) return "";
        var first = readings.Split(',')[0].Trim();
        if (first.Length == 0) return "";
        var sb = new StringBuilder();
        var tone = 5;
        foreach (var ch in first.Normalize(NormalizationForm.FormD))
        {
            switch (ch)
            {
                case '\u0304': tone = 1; break; // macron
                case '\u0301': tone = 2; break; // acute
                case '\u030C': tone = 3; break; // caron
                case '\u0300': tone = 4; break; // grave
                case '\u0308': // diaeresis: ü -> v
                    if (sb.Length > 0 && sb[sb.Length - 1] is 'u' or 'U') sb[sb.Length - 1] = 'v';
                    break;
                default:
                    if (CharUnicodeInfo.GetUnicodeCategory(ch) != UnicodeCategory.NonSpacingMark) sb.Append(ch);
                    break;
            }
        }
        var result = sb.ToString().ToLowerInvariant();
        return (format & PinyinFormat.WITH_TONE_NUMBER) != 0 ? result + tone : result;
    }

    private static Dictionary<int, string> Load()
    {
        var path = Environment.GetEnvironmentVariable("FWORD_PINYIN_DICT");
        if (string.IsNullOrEmpty(path)) path = DictPath;
        var line = new Regex("^\\s*0x([0-9A-Fa-f]+):\\s*\"([^\"]*)\"");
        var dict = new Dictionary<int, string>();
        foreach (var text in File.ReadLines(path!))
        {
            var m = line.Match(text);
            if (m.Success) dict[int.Parse(m.Groups[1].Value, NumberStyles.HexNumber)] = m.Groups[2].Value;
        }
        return dict;
    }
}
