namespace FWordServer.License;

using FWord.Contracts;

/// <summary>
/// 授权业务裁决的「纯逻辑核心」(per shell-plan.md §12-14)。
/// 全程无 IO、无 WinForms、无 HTTP,可脱离 GUI 单独做单元回归:
///   · 激活码归一化 / 掩码
///   · 离线缓存的宽限期判定(核心规则:错误不离线生效)
///   · 网络不可达时回退缓存
///   · 云端操作失败码 / get_license_status 返回值 → 本地状态机(见 MapCloudState)
///   · 本机设备标识是否可用于绑定(见 IsBindableDevice)
/// </summary>
public static class LicensePolicy
{
    /// <summary>归一化激活码用于比较/云端调用:去空格和其他符号,下划线与横杠变体统一为「-」,统一大写。</summary>
    public static string NormalizeCode(string? raw)
    {
        // Null and empty input both yield "", so a missing code compares equal to an empty one.
        if (string.IsNullOrEmpty(raw)) return "";
        var sb = new System.Text.StringBuilder(raw.Length);
        foreach (char c in raw)
        {
            if (char.IsWhiteSpace(c)) continue;
            char m = c switch
            {
                '_' or '‐' or '–' or '—' or '－' => '-',   // 各种横杠统一
                _ => c
            };
            // Anything left that is neither a letter, a digit nor '-' is dropped, e.g. " ab_12.cd
            // " becomes "AB-12CD".
            if (m == '-' || char.IsLetterOrDigit(m))
                sb.Append(char.ToUpperInvariant(m));
        }
        return sb.ToString();
    }

    /// <summary>掩码展示:只露最后 4 位,其余遮罩(per §4.2「已激活 + 掩码码」)。</summary>
    public static string Mask(string? code)
    {
        // Tail is taken from the raw argument, not the normalized code, so callers should pass an
        // already normalized value.
        string n = Tail(code);
        return n.Length == 0 ? "" : "****-" + n;
    }

    /// <summary>激活码末尾 4 位(按字符截,不切半个码)。</summary>
    public static string Tail(string? code)
    {
        code = code ?? "";
        // Codes of four characters or fewer are returned whole, so Mask("AB") shows "****-AB".
        return code.Length > 4 ? code[^4..] : code;
    }

    /// <summary>
    /// 宽限期截止点 = 最后核对成功时间 + 30 天。
    /// 核心规则:离线最多生效 30 天。云端返回「无效/过期」时,由调用方直接落「过期」态,
    /// 根本不会把触发它的那次核对写成缓存,因此不存在「错误也能撑 30 天」的后门(per §12.4.2)。
    /// 从未核对成功过(MinValue)一律无宽限。
    /// </summary>
    public static DateTime GraceUntil(DateTime lastVerifiedUtc)
        => lastVerifiedUtc == DateTime.MinValue ? DateTime.MinValue
                                                : lastVerifiedUtc.AddDays(30);

    /// <summary>该宽限期是否仍有效(含截止瞬间的边界)。</summary>
    public static bool GraceStillValid(DateTime lastVerifiedUtc, DateTime nowUtc)
        => lastVerifiedUtc != DateTime.MinValue && nowUtc <= GraceUntil(lastVerifiedUtc);

    /// <summary>
    /// 云端连通时,把云端返回映射为本地状态(per §13.2,纯函数便于回归)。
    /// isPro=true → active;否则按 cloudState 分 transferred / released / expired,
    /// 其余按是否已绑定分 expired / unbound。
    /// 不抛异常:云端返回异常值时按「无效/过期」处理(安全方向),
    /// 绝不因为对端字段缺失就当成已激活。
    /// </summary>
    public static string MapCloudState(bool isPro, bool deviceBound, string? cloudState)
    {
        // isPro wins over any cloudState, so a pro response that also says "expired" still maps to
        // active.
        if (isPro) return "active";
        switch ((cloudState ?? "").Trim().ToLowerInvariant())
        {
            case "transferred": return "transferred";
            case "released": return "released";
            case "expired": return "expired";
            default:
                // 未知状态:已绑定但非 active → 过期;
                // 连绑定关系都判不出 → 未绑定
                return deviceBound ? "expired" : "unbound";
        }
    }

    /// <summary>
    /// 云端不可达时的最终状态(per §14.1)。
    /// 只有「云端曾确认已激活」的缓存状态才允许进宽限期;过期/转移/释放/未知缓存绝不放行
    /// (这正是「错误不离线生效」在离线分支上的对偶)。买断(lifetime)永久有效。
    /// </summary>
    public static string StateWhenCloudUnreachable(string? cachedState,
        DateTime lastVerifiedUtc, DateTime nowUtc, bool lifetime = false)
    {
        // Non-licensed cached states pass through unchanged; null becomes "unknown" rather than
        // active.
        if (!LicenseStates.IsLicensed(cachedState)) return cachedState ?? "unknown";
        if (lifetime) return "active";      // 买断:永久授权,不看宽限期
        // Example: verified on the 1st at 00:00 UTC, still active up to and including the 31st at
        // 00:00 UTC, expired one tick later.
        return GraceStillValid(lastVerifiedUtc, nowUtc) ? "active" : "expired";
    }

    /// <summary>判定是否买断(lifetime)。
    /// 买断是一次性付费、永久授权(plan_type = lifetime,is_lifetime = true)。
    /// 与「月度续订」不同,买断的生命周期不绑定 30 天宽限期——否则连不上云端就会被判过期。
    /// 两个真值来源:is_lifetime 优先,其次 plan_type 是否为 lifetime。
    /// </summary>
    public static bool IsLifetime(bool isLifetime, string? planType)
    {
        if (isLifetime) return true;                                  // 优先真值
        // Whitespace around plan_type is ignored and case does not matter, so " Lifetime " counts.
        return string.Equals((planType ?? "").Trim(), "lifetime",
                             StringComparison.OrdinalIgnoreCase);     // fallback
    }

    /// <summary>
    /// 离线情形下界面该显示的一句话,给终端用户看的人话而不是内部状态码。
    /// 买断走自己的句子。
    /// </summary>
    public static string OfflineText(DateTime lastVerifiedUtc, DateTime nowUtc, bool lifetime = false)
    {
        // Checked before the lifetime branch, so a lifetime licence that was never verified still
        // reports "not yet verified".
        if (lastVerifiedUtc == DateTime.MinValue) return "尚未与云端核对过授权";
        if (lifetime)
            return $"买断授权,离线永久有效(最后核对于 {Days(nowUtc - lastVerifiedUtc)}前)";
        if (nowUtc > GraceUntil(lastVerifiedUtc))
            return $"离线宽限期已过(最后核对于 {Days(nowUtc - lastVerifiedUtc)}前),请让管理端联网后重试";
        // 向上取整(天):不足一天也算 1 天,不会出现「还可离线 0 天」
        int daysLeft = (int)Math.Ceiling((GraceUntil(lastVerifiedUtc) - nowUtc).TotalDays);
        return $"管理端暂时连不上云端,按最后一次核对结果运行(还可离线 {daysLeft} 天)";
    }

    /// <summary>时间差 → 「N 天」,不足一天按「不到 1 天」(不出现 0 天)。</summary>
    private static string Days(TimeSpan span)
    {
        // Floor keeps "N days ago" from overstating: 1.9 days shows as 1 day.
        int whole = (int)Math.Floor(span.TotalDays);
        return whole > 0 ? $"{whole} 天" : "不到 1 天";
    }

    /// <summary>云端 error 字段 → 本地展示错误码(per §16.1 失败码映射)。
    /// redeem_code 返回的 error 是带下划线的 invalid_code;unbind 返回的 not_found /
    /// already_bound_other / installation_mismatch。两边都收敛到展示码。</summary>
    public static string MapCloudError(string? cloudError)
    {
        switch ((cloudError ?? "").Trim().ToLowerInvariant())
        {
            // An empty error means success and maps to an empty display code, not unknown_error.
            case "": return "";
            case "invalid_code": return "invalid_code";
            case "not_found": return "not_bound";
            // Three different cloud spellings for "bound elsewhere" all collapse to one display
            // code.
            case "code_in_use": case "code_in_use_by_other": case "already_bound_other": return "code_in_use";
            case "installation_mismatch": return "device_mismatch";
            default: return "unknown_error";
        }
    }

    /// <summary>展示码 → 用户文案(per §16.1)。</summary>
    public static string ErrorText(string? errorCode, string? detail = "")
        => errorCode switch
        {
            "invalid_code" => "激活码不正确,请检查后重新输入",
            "code_in_use" => "这个激活码正在另一台设备上使用,请先在那台设备上解绑",
            "not_bound" => "本机当前没有绑定授权",
            "cloud_unreachable" => "管理端连不上云端授权服务,请检查管理端电脑的网络后重试",
            "not_configured" => "管理端还没有配置云端授权服务,请联系管理员",
            // 设备标识拿不到 = 这次绝对不能激活,不能笼统说「失败」
            "bad_device" => "无法获取本机设备标识,不能激活。请联系管理员",
            "device_mismatch" => "本机的授权记录与云端对不上,无法解绑。请联系管理员核实(可能是数据被手动改动过)",
            _ => string.IsNullOrWhiteSpace(detail) ? "授权操作失败" : "授权操作失败:" + detail
        };

    /// <summary>
    /// 设备标识是不是拿得准、可以当「这台电脑是谁」的东西(per shell-plan.md §9.7 本机唯一标识)。
    /// 返回 false 的几种情况:
    ///   · hwid 为空 / 全空白
    ///   · hwid 的长度 &lt; 8
    ///   · hwid 以 "NAME-" 开头。那是拿计算机名凑的兜底码,计算机名容易被改写,
    ///     拿它绑激活码,之后可能就解绑不了了。
    /// </summary>
    public static bool IsBindableDevice(string? machineId)
    {
        machineId = (machineId ?? "").Trim();
        // Trim happens first, so padding spaces cannot lift a short id past the 8-character
        // minimum.
        if (machineId.Length < 8) return false;
        return !machineId.StartsWith("NAME-", StringComparison.OrdinalIgnoreCase);
    }
}
