// FWordStubServer: a stand-in for the two outside servers the client talks to, both on one port
// (http://127.0.0.1:<port>/), for trying the client out on one machine:
//  · the management server (protocol in src/FWord.Contracts/Protocol.cs): answers heartbeats from a JSON
//    data file that a person edits while it runs (display name, keyword list and plan with their versions,
//    messages, whether it manages licences; re-read whenever the file changes), prints every heartbeat, hit
//    and ack it receives, and refuses every licence action;
//  · the licence server (Supabase's RPC endpoints get_license_status / redeem_code / unbind_own_device):
//    always answers "not pro, unbound", invalid_code and not_found — nothing sent to it can grant a licence.
// Usage: dotnet run --project stubs/FWordStubServer -- --port 8080 --data stubs/FWordStubServer/server.json
using System.Net;
using System.Text;
using System.Text.Json;
using FWord.Contracts;
using FWordServer.License;

int port = 8080;
string dataPath = "server.json";
for (int i = 0; i + 1 < args.Length; i += 2)
{
    if (args[i] == "--port") port = int.Parse(args[i + 1]);
    else if (args[i] == "--data") dataPath = args[i + 1];
}

Console.OutputEncoding = Encoding.UTF8;
// The client's ServerAgent options: default (PascalCase) names, case-insensitive reading.
var json = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
var data = new ServerData();
DateTime dataStamp = DateTime.MinValue;
var delivered = new Dictionary<string, HashSet<long>>();   // machine id → message ids already sent to it

var listener = new HttpListener();
listener.Prefixes.Add($"http://127.0.0.1:{port}/");
listener.Start();
Console.WriteLine($"FWordStubServer 在 http://127.0.0.1:{port}/ 上运行,数据文件 {Path.GetFullPath(dataPath)}");
ReloadData();

while (true)
{
    var ctx = listener.GetContext();
    try { Serve(ctx); }
    catch (Exception ex) { Console.WriteLine($"[错误] {ctx.Request.Url?.AbsolutePath}: {ex.Message}"); }
}

void Serve(HttpListenerContext ctx)
{
    string path = ctx.Request.Url!.AbsolutePath, body;
    using (var reader = new StreamReader(ctx.Request.InputStream, Encoding.UTF8)) body = reader.ReadToEnd();
    int code = 200;
    string? reply;
    try
    {
        ReloadData();
        reply = ctx.Request.HttpMethod == "POST" ? Handle(path, body) : null;
        if (reply == null) { code = 404; reply = "{}"; }
    }
    catch (Exception ex)
    {
        Console.WriteLine($"[错误] {path}: {ex.Message}");
        code = 400;
        reply = "{}";
    }
    var bytes = Encoding.UTF8.GetBytes(reply);
    ctx.Response.StatusCode = code;
    ctx.Response.ContentType = "application/json; charset=utf-8";
    ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
    ctx.Response.Close();
}

string? Handle(string path, string body)
{
    switch (path)
    {
        // ---- 授权服务器(Supabase RPC):一律拒绝 ----
        case "/rest/v1/rpc/get_license_status":
            Console.WriteLine("[授权服务器] get_license_status " + body);
            return """{"is_pro":false,"device_bound":false,"license_state":"unbound"}""";
        case "/rest/v1/rpc/redeem_code":
            Console.WriteLine("[授权服务器] redeem_code " + body + " → invalid_code");
            return """{"error":"invalid_code"}""";
        case "/rest/v1/rpc/unbind_own_device":
            Console.WriteLine("[授权服务器] unbind_own_device " + body + " → not_found");
            return """{"ok":false,"error":"not_found"}""";

        // ---- 管理端 ----
        case ProtocolPaths.Heartbeat:
            return JsonSerializer.Serialize(Heartbeat(Read<HeartbeatRequest>(body)), json);
        case ProtocolPaths.Hits:
            var hits = Read<HitUploadRequest>(body);
            foreach (var h in hits.Hits)
                Console.WriteLine($"[命中] {Short(hits.MachineId)} #{h.Id} {h.Time:yyyy-MM-dd HH:mm:ss} 「{h.Keyword}」 {h.Score:0.00} {h.AlertWay}"
                                  + (h.Context != null ? " 上下文:" + h.Context : ""));
            return "{}";
        case ProtocolPaths.Acks:
            var ack = Read<AckRequest>(body);
            Console.WriteLine($"[回执] {Short(ack.MachineId)} id={ack.Id} mid={ack.Mid} {ack.Mode} {ack.FiredUtc:u}");
            return "{}";
        case ProtocolPaths.License:
            var action = Read<LicenseActionRequest>(body);
            var answer = LicenseAction(action);
            Console.WriteLine($"[授权操作] {Short(action.MachineId)} {action.Action} {action.Code} → {(answer.Ok ? "ok" : answer.ErrorCode)}");
            return JsonSerializer.Serialize(answer, json);
        default:
            return null;
    }
}

HeartbeatResponse Heartbeat(HeartbeatRequest req)
{
    Console.WriteLine($"[心跳] {req.MachineName}({Short(req.MachineId)}) v{req.ClientVersion} 坐席={req.OperatorName} "
                      + $"监听={(req.Listening ? "是" : "否")} 麦克风={(req.MicOk ? "正常" : "异常 " + req.MicError)} "
                      + $"授权={req.LicenseInfo} 关键词 v{req.KeywordVersion} 计划 v{req.PlanVersion}");
    var resp = new HeartbeatResponse
    {
        ServerUtc = DateTime.UtcNow,
        DisplayName = data.DisplayName,
        KeywordVersion = data.KeywordVersion,
        Keywords = req.KeywordVersion != data.KeywordVersion ? data.Keywords : null,
        PlanVersion = data.PlanVersion,
        Plan = req.PlanVersion != data.PlanVersion ? data.Plan : null,
        License = new LicenseStatusDto { State = LicenseStates.Unbound },
        ServerManagesLicense = data.ManagesLicense,
    };
    if (!delivered.TryGetValue(req.MachineId, out var sent)) delivered[req.MachineId] = sent = new HashSet<long>();
    foreach (var m in data.Messages)
        if (sent.Add(m.Id)) resp.Messages.Add(m);

    if (resp.Keywords != null) Console.WriteLine($"  → 下发关键词 v{data.KeywordVersion}({data.Keywords.Count} 个)");
    if (resp.Plan != null) Console.WriteLine($"  → 下发计划 v{data.PlanVersion}({data.Plan.Count} 条)");
    foreach (var m in resp.Messages) Console.WriteLine($"  → 下发消息 #{m.Id} {m.Title}");
    return resp;
}

LicenseActionResponse LicenseAction(LicenseActionRequest req) => req.Action switch
{
    "activate" => Refuse("invalid_code"),
    "unbind" => Refuse("not_bound"),
    "refresh" => new LicenseActionResponse { Ok = true, Status = new LicenseStatusDto { State = LicenseStates.Unbound } },
    "released" => new LicenseActionResponse { Ok = false, ErrorCode = "not_bound", Message = "本机当前没有已释放的激活码" },
    _ => Refuse("unknown_error"),
};

LicenseActionResponse Refuse(string errorCode) => new()
{
    Ok = false,
    ErrorCode = errorCode,
    Message = LicensePolicy.ErrorText(errorCode),
    Status = new LicenseStatusDto { State = LicenseStates.Unbound },
};

T Read<T>(string body) where T : new() => JsonSerializer.Deserialize<T>(body, json) ?? new T();

string Short(string id) => id.Length > 12 ? id[..8] + "…" : id;

// The person edits the file while this runs: re-read it whenever its write time changes; a half-written or
// broken file keeps the previous data until the next change.
void ReloadData()
{
    var stamp = File.GetLastWriteTimeUtc(dataPath);
    if (stamp == dataStamp) return;
    dataStamp = stamp;
    try
    {
        data = JsonSerializer.Deserialize<ServerData>(File.ReadAllText(dataPath), json) ?? new ServerData();
        Console.WriteLine($"[数据] 已读取:名称={data.DisplayName} 管理授权={data.ManagesLicense} 关键词 v{data.KeywordVersion}({data.Keywords.Count} 个) "
                          + $"计划 v{data.PlanVersion}({data.Plan.Count} 条) 消息 {data.Messages.Count} 条");
    }
    catch (Exception ex)
    {
        Console.WriteLine("[数据] 读取失败,沿用上一版:" + ex.Message);
    }
}

/// <summary>数据文件 server.json 的内容。</summary>
class ServerData
{
    public string DisplayName { get; set; } = "";
    public bool ManagesLicense { get; set; }
    public int KeywordVersion { get; set; }
    public List<KeywordItemDto> Keywords { get; set; } = new();
    public int PlanVersion { get; set; }
    public List<PlanItemDto> Plan { get; set; } = new();
    public List<BroadcastMessageDto> Messages { get; set; } = new();
}
