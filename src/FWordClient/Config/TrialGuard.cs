using System.Globalization;
using Microsoft.Win32;

namespace FWordClient.Config;

/// <summary>
/// 试用期:首次启动时间记在当前用户注册表里,试用 TrialDays 天。每次检查/定时摸一次记下"最后运行时间",
/// 系统时间早于它(超出容差)视为时间被回拨。试用期没有任何续期手段。
/// </summary>
internal static class TrialGuard
{
    public enum State { Active, Expired, ClockTampered }

    public const int TrialDays = 15;

    private const string KeyPath = @"Software\FWordClient\Trial";
    private const string FirstRunValue = "FirstRunUtcTicks";
    private const string LastSeenValue = "LastSeenUtcTicks";
    /// <summary>Clock corrections (NTP sync, DST quirks) move time back a little without tampering.</summary>
    private static readonly TimeSpan Tolerance = TimeSpan.FromMinutes(5);

    /// <summary>检查试用状态;daysLeft = 剩余天数(向上取整,到期后 ≤ 0)。</summary>
    public static State Check(out int daysLeft) => Check(DateTime.UtcNow, out daysLeft);

    internal static State Check(DateTime nowUtc, out int daysLeft)
    {
        using var key = Registry.CurrentUser.CreateSubKey(KeyPath);
        var start = ReadTicks(key, FirstRunValue);
        if (start == null)
        {
            start = nowUtc;
            key.SetValue(FirstRunValue, nowUtc.Ticks.ToString(CultureInfo.InvariantCulture));
        }
        var lastSeen = ReadTicks(key, LastSeenValue);
        var expiry = start.Value.AddDays(TrialDays);
        daysLeft = (int)Math.Ceiling((expiry - nowUtc).TotalDays);
        RecordLastSeen(key, nowUtc);
        if (lastSeen != null && nowUtc < lastSeen.Value - Tolerance) return State.ClockTampered;
        return nowUtc >= expiry ? State.Expired : State.Active;
    }

    /// <summary>记下最后运行时间(只往后推)。</summary>
    public static void Touch()
    {
        using var key = Registry.CurrentUser.CreateSubKey(KeyPath);
        RecordLastSeen(key, DateTime.UtcNow);
    }

    /// <summary>试用到期日(本地日期 yyyy-MM-dd)。</summary>
    public static string ExpiryLocalText
    {
        get
        {
            using var key = Registry.CurrentUser.OpenSubKey(KeyPath);
            var start = key == null ? null : ReadTicks(key, FirstRunValue);
            return start == null ? "" : start.Value.AddDays(TrialDays).ToLocalTime().ToString("yyyy-MM-dd");
        }
    }

    private static void RecordLastSeen(RegistryKey key, DateTime nowUtc)
    {
        // Never moved backwards, so one start with a turned-back clock cannot lower the mark.
        var lastSeen = ReadTicks(key, LastSeenValue);
        if (lastSeen == null || nowUtc > lastSeen.Value)
            key.SetValue(LastSeenValue, nowUtc.Ticks.ToString(CultureInfo.InvariantCulture));
    }

    private static DateTime? ReadTicks(RegistryKey key, string name) =>
        long.TryParse(key.GetValue(name) as string, NumberStyles.None, CultureInfo.InvariantCulture, out var ticks)
            ? new DateTime(ticks, DateTimeKind.Utc)
            : null;
}
