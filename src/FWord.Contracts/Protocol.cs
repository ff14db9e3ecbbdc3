namespace FWord.Contracts;

/// <summary>客户端与管理端之间的 JSON-over-HTTP 协议(POST /api/heartbeat, /api/hits, /api/acks, /api/license)。</summary>
public static class ProtocolPaths
{
    public const string Heartbeat = "/api/heartbeat";
    public const string Hits = "/api/hits";
    public const string Acks = "/api/acks";
    public const string License = "/api/license";
}

public class KeywordItemDto
{
    public string Word { get; set; } = "";
    public double Threshold { get; set; } = 0.75;
    public bool Enabled { get; set; } = true;
    public bool ToneSensitive { get; set; } = true;
    public int? MaxGap { get; set; }
}

public class HeartbeatRequest
{
    public string MachineId { get; set; } = "";
    public string MachineName { get; set; } = "";
    public string ClientVersion { get; set; } = "";
    public string OperatorName { get; set; } = "";
    public bool Listening { get; set; }
    public bool MicOk { get; set; }
    public string MicError { get; set; } = "";
    public string LicenseInfo { get; set; } = "";
    public int KeywordVersion { get; set; }
    public int PlanVersion { get; set; }
}

public class HeartbeatResponse
{
    public DateTime ServerUtc { get; set; }
    public string DisplayName { get; set; } = "";
    public int KeywordVersion { get; set; }
    /// <summary>只在版本与客户端所持不同时下发,否则为 null。</summary>
    public List<KeywordItemDto>? Keywords { get; set; }
    public int PlanVersion { get; set; }
    /// <summary>只在版本与客户端所持不同时下发,否则为 null。</summary>
    public List<PlanItemDto>? Plan { get; set; }
    public List<BroadcastMessageDto> Messages { get; set; } = new();
    public LicenseStatusDto? License { get; set; }
    public bool ServerManagesLicense { get; set; }
}

/// <summary>定时小广播:每天按本机(校正后)时间 Time("HH:mm")播一次。</summary>
public class PlanItemDto
{
    public long Id { get; set; }
    public string Time { get; set; } = "";
    public string Title { get; set; } = "";
    public string Content { get; set; } = "";
    public string Note { get; set; } = "";
}

/// <summary>即时消息:收到即播。</summary>
public class BroadcastMessageDto
{
    public long Id { get; set; }
    public string Title { get; set; } = "";
    public string Content { get; set; } = "";
    public string Note { get; set; } = "";
}

public class HitUploadRequest
{
    public string MachineId { get; set; } = "";
    public List<HitItemDto> Hits { get; set; } = new();
}

public class HitItemDto
{
    public long Id { get; set; }
    public DateTime Time { get; set; }
    public string Keyword { get; set; } = "";
    public double Score { get; set; }
    public string AlertWay { get; set; } = "";
    public string? Context { get; set; }
}

public class AckRequest
{
    public string MachineId { get; set; } = "";
    public long Id { get; set; }
    public long Mid { get; set; }
    public string Mode { get; set; } = "";
    public DateTime FiredUtc { get; set; }
}

public class LicenseActionRequest
{
    public string MachineId { get; set; } = "";
    /// <summary>activate / unbind / released / refresh</summary>
    public string Action { get; set; } = "";
    public string Code { get; set; } = "";
    public bool Force { get; set; }
}
