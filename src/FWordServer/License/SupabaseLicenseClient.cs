/*
 * Calls the license service's RPC functions with JSON POST requests and turns the replies into
 * status, redeem and unbind results. Every public call goes through CallWithRetryInfoAsync. It
 * tries the endpoint that last succeeded first, then the other one, and remembers the winner in
 * _preferred for later calls on this instance. CallOnceAsync makes one request, unwraps a
 * one-element array reply and reports HTTP, empty-body, parse and transport failures as (false,
 * message) instead of throwing. Reply fields are read leniently: missing or wrongly typed values
 * become "", false, 0 or null.
 */
namespace FWordServer.License;

using System.Net.Http;
using System.Text;
using System.Text.Json;

/// <summary>
/// Supabase 授权客户端(per shell-plan.md §12)。
/// 直连 Supabase PostgREST 的 RPC 端点:POST {BaseUrl}/rest/v1/rpc/{function},
/// 匿名 apikey 当作调用身份。只暴露授权相关 RPC。
/// 只实现 status / redeem / unbind 三条,对应 §13。
/// </summary>
public class SupabaseLicenseClient
{
    private readonly HttpClient _http;
    private readonly string _baseUrl;
    // 默认中转地址。
    public const string DefaultRelayUrl = "https://license-relay.example";
    // 按顺序尝试的端点列表:[0] 总是主站(直连),[1] 是中转(若配置且与主站不同)。
    // 主站不通 → 自动降级到中转;中转再不通才报不可达。
    private readonly string[] _endpoints;
    private readonly string _apiKey;
    private readonly string _productSlug;
    // 上一次成功的端点下标。0=主站 1=中转。默认 0(主站)。
    // 不持久化:重启后重新从主站开始试。
    private volatile int _preferred;

    /// <param name="relayUrl">中转地址(可选)。与主站不同时,直连不通就自动降级去中转。</param>
    public SupabaseLicenseClient(string baseUrl, string apiKey, string productSlug, string relayUrl = "")
    {
        // Trailing slashes are trimmed so appending "/rest/v1/rpc/" gives no double slash, and so
        // a relay differing only by a slash counts as the same endpoint.
        _baseUrl = (baseUrl ?? "").TrimEnd('/');
        string relay = (relayUrl ?? "").TrimEnd('/');
        // An empty relay, or one equal to the base ignoring case, leaves one endpoint, so the
        // retry loop makes a single attempt.
        _endpoints = (relay.Length > 0 && !relay.Equals(_baseUrl, StringComparison.OrdinalIgnoreCase))
            ? new[] { _baseUrl, relay }
            : new[] { _baseUrl };
        _apiKey = apiKey ?? "";
        _productSlug = string.IsNullOrWhiteSpace(productSlug) ? "yujingweishi" : productSlug.Trim();
        // One client serves every call. The 15-second timeout applies per attempt, so with a relay
        // a call can take about 30 seconds before it reports failure.
        _http = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
    }

    /// <summary>
    /// Both base URL and key are required. Otherwise every call fails at once with a not-configured
    /// message and sends nothing.
    /// </summary>
    public bool IsConfigured => _baseUrl.Length > 0 && _apiKey.Length > 0;
    public string ProductSlug => _productSlug;

    /// <summary>
    /// 取授权状态(per §15.2 启动云端校验;get_license_status)。
    /// 返回 CloudStatus;网络层失败 → 返回 Reachable=false(调用方按 §12.4.2 回退缓存)。
    /// 网络失败与「云端返回错误」必须区分:后者绝不写缓存、也不算核对成功。
    /// </summary>
    public async Task<CloudStatus> GetStatusAsync(string hwid, CancellationToken ct)
    {
        var (ok, json, err) = await CallAsync("get_license_status", new { p_hwid = hwid, p_product_slug = _productSlug }, ct);
        // Only transport-level failure gives Reachable=false. Any parsed reply, even one carrying
        // an error, goes through ParseStatus as reachable.
        if (!ok) return CloudStatus.Unreachable(err);
        return ParseStatus(json);
    }

    /// <summary>
    /// 激活(per §13.3;redeem_code)。
    /// 返回值:Reachable=true 表示拿到了 redeem 的真实结果(Accepted 或 Error 给出原因);
    /// Reachable=false + Error 含中文短描述;Retried 表示是否降级到了另一个端点。
    /// </summary>
    public async Task<CloudRedeem> RedeemAsync(string hwid, string code, string installationId,
        string source, CancellationToken ct)
    {
        source = string.IsNullOrWhiteSpace(source) ? "client" : source;
        var (ok, json, err, retried) = await CallWithRetryInfoAsync("redeem_code",
            new { p_product_slug = _productSlug, p_code = code, p_hwid = hwid,
                  p_platform = "windows", p_installation_id = installationId, p_source = source },
            ct);
        if (!ok)
            return new CloudRedeem { Reachable = false, Error = err };
        // Accepted means the reply has no string "error" field. For example,
        // {"error":"invalid_code"} gives Accepted false with that code, while a reply without the
        // field counts as accepted.
        string e = ReadString(json, "error");
        return new CloudRedeem { Reachable = true, Error = e, Accepted = e.Length == 0, Retried = retried };
    }

    /// <summary>
    /// 解绑(per §13.4)。
    /// 返回 Ok=true 才允许本地清缓存;失败(如 not_found)保持当前状态。
    /// </summary>
    public async Task<CloudUnbind> UnbindAsync(string hwid, string installationId, CancellationToken ct)
    {
        var (ok, json, err) = await CallAsync("unbind_own_device",
            new { p_hwid = hwid, p_product_slug = _productSlug, p_installation_id = installationId }, ct);
        if (!ok) return new CloudUnbind { Reachable = false, Error = err };
        bool done = ReadBool(json, "ok");
        // A missing or non-true "ok" counts as failure. The error text is read only in that case.
        return new CloudUnbind { Reachable = true, Ok = done, WasBound = ReadBool(json, "was_bound"), Error = done ? "" : ReadString(json, "error") };
    }

    // ---------------- core ----------------

    // 一次完整调用:先试首选(最近成功的),不通再试另一个(fallback)。
    // 端点切换不让用户看到,靠 _preferred 静默记忆。
    private async Task<(bool ok, JsonElement json, string err)> CallAsync(
        string fn, object body, CancellationToken ct)
    {
        var (ok, json, err, _) = await CallWithRetryInfoAsync(fn, body, ct);
        return (ok, json, err);
    }

    private async Task<(bool ok, JsonElement json, string err, bool retried)>
        CallWithRetryInfoAsync(string fn, object body, CancellationToken ct)
    {
        if (!IsConfigured)
            return (false, default(JsonElement), "未配置云端授权服务", false);

        // The volatile _preferred is read once so the loop order stays fixed during this call.
        // Each endpoint is tried once, wrapping around: with two endpoints and _preferred 1, the
        // order is 1 then 0.
        int start = _preferred;
        var errors = new List<string>();
        for (int n = 0; n < _endpoints.Length; n++)
        {
            int idx = (start + n) % _endpoints.Length;
            var (ok, json, err) = await CallOnceAsync(_endpoints[idx], fn, body, ct);
            if (ok)
            {
                _preferred = idx;   // 记住这次成功的端点,下次直接走它
                // retried means success came on the second attempt, which can be the direct
                // endpoint when the relay was preferred.
                return (true, json, "", retried: n > 0);
            }
            // 每个端点的失败都记下:让用户看到「直连和中转都挂了」,而不是只剩最后一个错
            errors.Add((idx == 0 ? "直连: " : "中转: ") + err);
        }
        // Failure messages are joined in attempt order, such as "直连: 连接云端超时; 中转: 云端返回 HTTP 502".
        return (false, default(JsonElement), string.Join("; ", errors), false);
    }

    private async Task<(bool ok, JsonElement json, string err)>
        CallOnceAsync(string baseUrl, string fn, object body, CancellationToken ct)
    {
        try
        {
            // POST BaseUrl + "/rest/v1/rpc/" + fn, 匿名 apikey 作调用身份。
            using var req = new HttpRequestMessage(HttpMethod.Post, baseUrl + "/rest/v1/rpc/" + fn);
            // The same key is sent both as apikey and as a Bearer token.
            req.Headers.TryAddWithoutValidation("apikey", _apiKey);
            req.Headers.TryAddWithoutValidation("Authorization", "Bearer " + _apiKey);

            req.Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json");
            using var resp = await _http.SendAsync(req, ct);
            string text = await resp.Content.ReadAsStringAsync();
            // A non-2xx status counts as a failed attempt, so the next endpoint is still tried.
            if (!resp.IsSuccessStatusCode)
                return (false, default(JsonElement), $"云端返回 HTTP {(int)resp.StatusCode}");
            if (string.IsNullOrWhiteSpace(text))
                return (false, default(JsonElement), "云端返回空响应");
            // Malformed JSON throws here and is caught below as a failed attempt.
            using var doc = JsonDocument.Parse(text);
            // PostgREST 的 RPC 返回可能是单元素数组,也可能直接是对象,拆一层。
            var root = doc.RootElement;
            if (root.ValueKind == JsonValueKind.Array)
            {
                if (root.GetArrayLength() == 0)
                    return (false, default(JsonElement), "云端返回空数组");
                root = root[0];
            }
            // Clone is needed because doc is disposed when the method returns; the clone outlives
            // it.
            return (true, root.Clone(), "");
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception ex)
        {
            return (false, default(JsonElement), Short(ex));
        }
    }

    /// <summary>把 get_license_status 的返回对象解析为 CloudStatus。</summary>
    private static CloudStatus ParseStatus(JsonElement root)
    {
        var r = root;
        return new CloudStatus
        {
            Reachable = true,
            IsPro = ReadBool(r, "is_pro"),
            DeviceBound = ReadBool(r, "device_bound"),
            IsLifetime = ReadBool(r, "is_lifetime"),
            PlanType = ReadString(r, "plan_type"),
            RawState = ReadString(r, "license_state"),
            DaysRemaining = ReadInt(r, "days_remaining"),
            ExpiresAt = ReadDate(r, "expires_at"),
            ServerTime = ReadDate(r, "server_time"),
            StatusText = ReadString(r, "status_text"),
        };
    }

    private static string ReadString(JsonElement root, string name)
    {
        // A non-object root, such as the default JsonElement or a number, yields "".
        if (root.ValueKind != JsonValueKind.Object) return "";
        if (!root.TryGetProperty(name, out var p)) return "";
        return p.ValueKind == JsonValueKind.String ? (p.GetString() ?? "") : "";
    }

    private static bool ReadBool(JsonElement root, string name)
    {
        if (root.ValueKind != JsonValueKind.Object) return false;
        if (!root.TryGetProperty(name, out var p)) return false;
        // Only JSON true counts; a string "true" or the number 1 reads as false.
        return p.ValueKind == JsonValueKind.True;
    }

    private static int ReadInt(JsonElement root, string name)
    {
        if (root.ValueKind != JsonValueKind.Object) return 0;
        if (!root.TryGetProperty(name, out var p)) return 0;
        // Non-integers and out-of-range numbers read as 0; for example, 3.5 gives 0.
        return p.ValueKind == JsonValueKind.Number && p.TryGetInt32(out int v) ? v : 0;
    }

    private static DateTime? ReadDate(JsonElement root, string name)
    {
        string s = ReadString(root, name);
        if (s.Length == 0) return null;
        // RoundtripKind keeps a trailing Z or offset, so "…+08:00" converts to UTC. Text without
        // an offset is treated as local time by ToUniversalTime, and unparseable text gives null.
        if (!DateTime.TryParse(s, null, System.Globalization.DateTimeStyles.RoundtripKind, out var dt)) return null;
        return dt.ToUniversalTime();
    }

    private static string Short(Exception ex)
    {
        // A TaskCanceledException that reaches here is a timeout, because caller cancellation was
        // rethrown earlier. Messages over 80 characters are cut to 80 plus an ellipsis.
        string m = ex is TaskCanceledException ? "连接云端超时" : ex.Message;
        return m.Length <= 80 ? m : m[..80] + "…";
    }
}

/// <summary>状态查询结果(per §12.3)。</summary>
public class CloudStatus
{
    /// <summary>false = 返回结果不可用(网络/配置/响应异常),需要按 §12.4 降级。</summary>
    public bool Reachable { get; set; }
    public bool IsPro { get; set; }
    public bool DeviceBound { get; set; }
    public bool IsLifetime { get; set; }
    public string PlanType { get; set; } = "";
    /// <summary>原始 license_state,调用方按 §13.2 映射为本地 state</summary>
    public string RawState { get; set; } = "";
    public int DaysRemaining { get; set; }
    public DateTime? ExpiresAt { get; set; }
    public DateTime? ServerTime { get; set; }
    public string Error { get; set; } = "";
    public bool WasBound { get; set; }
    public string StatusText { get; set; } = "";
    /// <summary>
    /// A null error becomes "", so Error is never null.
    /// </summary>
    public static CloudStatus Unreachable(string error) => new() { Reachable = false, Error = error ?? "" };
}

/// <summary>激活结果(per §13.3)。</summary>
public class CloudRedeem
{
    /// <summary>
    /// When Reachable is false no reply was received: Accepted stays false and Error holds the
    /// joined failure text.
    /// </summary>
    public bool Reachable { get; set; }
    public bool Accepted { get; set; }
    public bool Retried { get; set; }
    public string Error { get; set; } = "";
}

/// <summary>解绑结果(per §13.4)。</summary>
public class CloudUnbind
{
    public bool Reachable { get; set; }
    public bool Ok { get; set; }
    public bool WasBound { get; set; }
    public string Error { get; set; } = "";
}
