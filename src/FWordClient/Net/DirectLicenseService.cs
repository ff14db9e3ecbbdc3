using System.Text.Json;
using FWord.Contracts;
using FWordClient.Config;
using FWordServer.License;

namespace FWordClient.Net;

/// <summary>
/// 个人版的授权:本机直接找授权服务器(SupabaseLicenseClient),规则全部交给 LicensePolicy。
/// 数据目录里的 license.json 只记授权服务器说过的话;连不上时由 LicensePolicy.StateWhenCloudUnreachable 按它裁决。
/// </summary>
internal class DirectLicenseService
{
    private readonly SupabaseLicenseClient _client;
    private readonly string _machineId;

    public DirectLicenseService(LicenseSettings settings) : this(settings, DeviceIdentity.MachineId) { }

    internal DirectLicenseService(LicenseSettings settings, string machineId)
    {
        _client = new SupabaseLicenseClient(settings.BaseUrl, settings.ApiKey, settings.ProductSlug, settings.RelayUrl);
        _machineId = machineId;
    }

    public bool IsConfigured => _client.IsConfigured;

    private static string CachePath => Paths.InData("license.json");

    /// <summary>向授权服务器核对本机状态;连不上时按缓存和离线宽限期得出状态。</summary>
    public async Task<LicenseActionResponse> RefreshAsync()
    {
        if (!IsConfigured) return Fail("not_configured");
        var cache = ReadCache();
        var now = DateTime.UtcNow;
        var cloud = await _client.GetStatusAsync(_machineId, CancellationToken.None);
        if (!cloud.Reachable)
        {
            // The offline verdict stands in for the server's only while it keeps the machine licensed (within the
            // grace period, or a lifetime licence); otherwise MainForm shows the offline sentence instead.
            var offline = StatusOf(cache, LicensePolicy.StateWhenCloudUnreachable(cache.State, cache.LastVerifiedUtc, now, cache.Lifetime));
            return new LicenseActionResponse
            {
                Ok = LicenseStates.IsLicensed(offline.State),
                Status = offline,
                ErrorCode = "cloud_unreachable",
                Message = LicensePolicy.OfflineText(cache.LastVerifiedUtc, now, cache.Lifetime),
            };
        }

        string state = LicensePolicy.MapCloudState(cloud.IsPro, cloud.DeviceBound, cloud.RawState);
        bool active = LicenseStates.IsLicensed(state);
        // 错误不离线生效: only an active answer counts as a verification. Any other answer overwrites the cached
        // state and forgets the last verification, so a stale "active" can never carry on through a later offline
        // spell (StateWhenCloudUnreachable passes non-active states through unchanged).
        cache.State = state;
        cache.LastVerifiedUtc = active ? now : DateTime.MinValue;
        cache.Lifetime = active && LicensePolicy.IsLifetime(cloud.IsLifetime, cloud.PlanType);
        WriteCache(cache);
        return new LicenseActionResponse { Ok = true, Status = StatusOf(cache, state) };
    }

    /// <summary>用激活码绑定本机;成功后立即核对一次,状态以授权服务器为准。</summary>
    public async Task<LicenseActionResponse> ActivateAsync(string code)
    {
        if (!LicensePolicy.IsBindableDevice(_machineId)) return Fail("bad_device");
        code = LicensePolicy.NormalizeCode(code);
        var redeem = await _client.RedeemAsync(_machineId, code, InstallationId(), "client", CancellationToken.None);
        if (!redeem.Reachable) return Fail("cloud_unreachable");
        if (!redeem.Accepted) return Fail(LicensePolicy.MapCloudError(redeem.Error), redeem.Error);

        // 只记下码本身(解绑时要还给用户),状态仍等授权服务器的答复
        var cache = ReadCache();
        cache.Code = code;
        cache.CodeTail = LicensePolicy.Tail(code);
        cache.ActivatedUtc = DateTime.UtcNow;
        WriteCache(cache);
        return await RefreshAsync();
    }

    /// <summary>解绑本机;成功才清缓存,并交回当初激活用的码。</summary>
    public async Task<LicenseActionResponse> UnbindAsync()
    {
        var cache = ReadCache();
        var unbind = await _client.UnbindAsync(_machineId, InstallationId(), CancellationToken.None);
        if (!unbind.Reachable) return Fail("cloud_unreachable");
        if (!unbind.Ok) return Fail(LicensePolicy.MapCloudError(unbind.Error), unbind.Error);

        File.Delete(CachePath);
        return new LicenseActionResponse
        {
            Ok = true,
            ReleasedCode = cache.Code,
            Status = new LicenseStatusDto { State = LicenseStates.Released },
        };
    }

    private static LicenseActionResponse Fail(string errorCode, string detail = "") =>
        new() { Ok = false, ErrorCode = errorCode, Message = LicensePolicy.ErrorText(errorCode, detail) };

    private static LicenseStatusDto StatusOf(Cache cache, string state) =>
        new() { State = state, ActivatedUtc = cache.ActivatedUtc, CodeTail = cache.CodeTail };

    /// <summary>本机这份安装的标识,首次用到时生成,之后不变(授权服务器用它区分重装)。</summary>
    private static string InstallationId()
    {
        string path = Paths.InData("installation.id");
        if (File.Exists(path)) return File.ReadAllText(path).Trim();
        string id = Guid.NewGuid().ToString();
        File.WriteAllText(path, id);
        return id;
    }

    private static Cache ReadCache() =>
        File.Exists(CachePath) ? JsonSerializer.Deserialize<Cache>(File.ReadAllText(CachePath)) ?? new Cache() : new Cache();

    private static void WriteCache(Cache cache) => File.WriteAllText(CachePath, JsonSerializer.Serialize(cache));

    /// <summary>license.json:授权服务器最后一次说的话。</summary>
    private class Cache
    {
        public string State { get; set; } = LicenseStates.Unknown;
        public DateTime LastVerifiedUtc { get; set; } = DateTime.MinValue;
        public bool Lifetime { get; set; }
        public string Code { get; set; } = "";
        public string CodeTail { get; set; } = "";
        public DateTime? ActivatedUtc { get; set; }
    }
}
