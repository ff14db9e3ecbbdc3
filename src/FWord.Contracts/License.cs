namespace FWord.Contracts;

/// <summary>授权状态词(LicensePolicy 的返回值);只有 active 算已授权。</summary>
public static class LicenseStates
{
    public const string Active = "active";
    public const string Expired = "expired";
    public const string Transferred = "transferred";
    public const string Released = "released";
    public const string Unbound = "unbound";
    public const string Unknown = "unknown";

    public static bool IsLicensed(string? state) => state == Active;
}

/// <summary>本机授权状态(管理端下发,或个人版直连授权服务器得出)。</summary>
public class LicenseStatusDto
{
    public string State { get; set; } = LicenseStates.Unknown;
    public DateTime? ActivatedUtc { get; set; }
    public string CodeTail { get; set; } = "";
}

/// <summary>激活 / 解绑 / 查看释放码 / 刷新 的统一应答。</summary>
public class LicenseActionResponse
{
    private string _releasedCode = "";

    public bool Ok { get; set; }
    public LicenseStatusDto Status { get; set; } = new();
    public string ErrorCode { get; set; } = "";
    public string Message { get; set; } = "";
    public string ReleasedCode { get => _releasedCode; set => _releasedCode = value ?? ""; }
}
