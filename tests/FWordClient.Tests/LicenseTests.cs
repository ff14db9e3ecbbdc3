/*
 * Exercises the licence stack from pure rules to network clients: LicensePolicy's normalising,
 * masking, offline grace and cloud mapping; SupabaseLicenseClient against a local listener;
 * DirectLicenseService over a seeded license.json cache; and LicenseGuard's summary text and
 * commercial switch. FakeCloud plays the licence cloud on a free loopback port, giving every
 * request one fixed status and body, or, when built with no body, per-endpoint refusals. ClosedUrl
 * yields an address with nothing listening, which is how the offline cases are made.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using FWord.Contracts;
using FWordClient.Config;
using FWordClient.Net;
using FWordServer.License;

namespace FWordClient.Tests;

public class LicensePolicyTests
{
    [Theory]
    [InlineData(" abcd_efgh–1234. ", "ABCD-EFGH-1234", "****-1234")]
    [InlineData("a b", "AB", "****-AB")]
    [InlineData(null, "", "")]
    public void NormalizeAndMask(string? raw, string normalized, string masked)
    {
        Assert.Equal(normalized, LicensePolicy.NormalizeCode(raw));
        Assert.Equal(masked, LicensePolicy.Mask(LicensePolicy.NormalizeCode(raw)));
    }

    [Theory]
    [InlineData("active", 30, 0, false, "active")]     // exactly at the grace boundary
    [InlineData("active", 30, 1, false, "expired")]    // one tick after
    [InlineData("active", 400, 0, true, "active")]     // lifetime ignores the grace
    [InlineData("expired", 1, 0, true, "expired")]     // lifetime never lifts a non-active cache
    [InlineData(null, 1, 0, false, "unknown")]
    public void OfflineStateFollowsGrace(string? cached, int days, long ticks, bool lifetime, string expected)
    {
        // A fixed UTC start makes the boundary exact to the tick.
        var verified = new DateTime(2024, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        var now = verified.AddDays(days).AddTicks(ticks);
        Assert.Equal(expected, LicensePolicy.StateWhenCloudUnreachable(cached, verified, now, lifetime));
    }

    [Theory]
    [InlineData(true, false, "expired", "active")]
    [InlineData(false, true, " Transferred ", "transferred")]
    [InlineData(false, false, "released", "released")]
    [InlineData(false, true, "odd", "expired")]
    [InlineData(false, false, null, "unbound")]
    public void MapsCloudState(bool isPro, bool bound, string? raw, string expected)
        => Assert.Equal(expected, LicensePolicy.MapCloudState(isPro, bound, raw));

    [Theory]
    [InlineData("invalid_code", "invalid_code")]
    [InlineData("not_found", "not_bound")]
    [InlineData("already_bound_other", "code_in_use")]
    [InlineData("installation_mismatch", "device_mismatch")]
    [InlineData("", "")]
    [InlineData("boom", "unknown_error")]
    public void MapsCloudError(string cloud, string expected) => Assert.Equal(expected, LicensePolicy.MapCloudError(cloud));

    [Theory]
    [InlineData("0f8fad5b-d9cb-469f-a165-70867728950e", true)]
    [InlineData("  1234567  ", false)]
    [InlineData("NAME-DESKTOP-01", false)]
    [InlineData(null, false)]
    public void BindableDevice(string? id, bool expected) => Assert.Equal(expected, LicensePolicy.IsBindableDevice(id));
}

public class SupabaseLicenseClientTests
{
    [Fact]
    public async Task ArrayAnswerIsUnwrapped()
    {
        // The cloud may answer with a one-element JSON array; the client reads the object inside
        // it.
        using var cloud = new FakeCloud(200, """[{"is_pro":true,"license_state":"active","is_lifetime":true}]""");
        var status = await new SupabaseLicenseClient(cloud.Url, "k", "").GetStatusAsync("hw", CancellationToken.None);
        Assert.True(status.Reachable && status.IsPro && status.IsLifetime);
    }

    [Fact]
    public async Task HttpErrorIsUnreachable()
    {
        using var cloud = new FakeCloud(500, """{"is_pro":true}""");
        var status = await new SupabaseLicenseClient(cloud.Url, "k", "").GetStatusAsync("hw", CancellationToken.None);
        Assert.False(status.Reachable);
        // A 500 counts as unreachable even though its body says pro, and the error text carries
        // the status.
        Assert.Contains("HTTP 500", status.Error);
    }

    [Fact]
    public async Task FallsBackToRelay()
    {
        using var relay = new FakeCloud(200, "{}");
        // The primary address refuses the connection, so the redeem goes to the relay; Retried
        // reports that second attempt, and the relay's empty object is taken as accepted.
        var client = new SupabaseLicenseClient(FakeCloud.ClosedUrl(), "k", "", relay.Url);
        var redeem = await client.RedeemAsync("hw", "CODE", "inst", "client", CancellationToken.None);
        Assert.True(redeem.Reachable && redeem.Accepted && redeem.Retried);
    }
}

public class DirectLicenseServiceTests
{
    /// <summary>
    /// A GUID, which IsBindableDevice accepts, so activation reaches the server instead of being
    /// refused locally.
    /// </summary>
    private const string MachineId = "0f8fad5b-d9cb-469f-a165-70867728950e";

    private static DirectLicenseService Service(string url, string machineId = MachineId) =>
        new(new LicenseSettings { BaseUrl = url, ApiKey = "k" }, machineId);

    /// <summary>
    /// Writes the offline cache the service reads; the O format gives a round-trip UTC timestamp.
    /// </summary>
    private static void SeedCache(string state, DateTime verifiedUtc) =>
        File.WriteAllText(Paths.InData("license.json"),
            $$"""{"State":"{{state}}","LastVerifiedUtc":"{{verifiedUtc:O}}","Lifetime":false,"Code":"ABCD-1234","CodeTail":"1234"}""");

    [Fact]
    public async Task RefusingServerNeverLicensesEvenOverAnActiveCache()
    {
        // An active cache verified a day ago is well inside the grace, yet a reachable server
        // answering unbound must win over it.
        SeedCache("active", DateTime.UtcNow.AddDays(-1));
        using (var cloud = new FakeCloud(200, null))
        {
            var service = Service(cloud.Url);
            Assert.Equal("unbound", (await service.RefreshAsync()).Status.State);

            // The code is normalised before sending, as the p_code in the recorded body shows.
            var activate = await service.ActivateAsync(" abcd_1234 ");
            Assert.False(activate.Ok);
            Assert.Equal("invalid_code", activate.ErrorCode);
            Assert.Equal(LicensePolicy.ErrorText("invalid_code"), activate.Message);
            Assert.Contains("\"p_code\":\"ABCD-1234\"", cloud.Bodies.Last());

            var unbind = await service.UnbindAsync();
            Assert.Equal("not_bound", unbind.ErrorCode);
        }
        // The refusal replaced the cached "active": going offline now must not bring the grace back.
        var offline = await Service(FakeCloud.ClosedUrl()).RefreshAsync();
        Assert.Equal("unbound", offline.Status.State);
    }

    [Theory]
    [InlineData(29, "active", "还可离线 1 天")]
    [InlineData(31, "expired", "离线宽限期已过")]
    public async Task OfflineUsesTheCacheWithinGraceOnly(int daysAgo, string state, string text)
    {
        // 29 days ago leaves one day of the 30-day grace; 31 days ago is past it.
        SeedCache("active", DateTime.UtcNow.AddDays(-daysAgo));
        var result = await Service(FakeCloud.ClosedUrl()).RefreshAsync();
        Assert.Equal(state == "active", result.Ok);
        Assert.Equal(state, result.Status.State);
        Assert.Contains(text, result.Message);
    }

    [Fact]
    public async Task BadDeviceIsRefusedBeforeAsking()
    {
        // NAME-DESKTOP-01 fails IsBindableDevice, so bad_device comes back without a request; a
        // request to the closed address would have failed as unreachable instead.
        var result = await Service(FakeCloud.ClosedUrl(), "NAME-DESKTOP-01").ActivateAsync("ABCD-1234");
        Assert.Equal("bad_device", result.ErrorCode);
        Assert.Equal(LicensePolicy.ErrorText("bad_device"), result.Message);
    }
}

public class LicenseGuardTests
{
    [Theory]
    [InlineData("self", "unbound", false, 0, "未激活", false)]
    [InlineData("self", "active", false, 0, "已激活", true)]
    [InlineData("self", "expired", false, 0, "授权已过期", false)]
    [InlineData("none", "unknown", true, -2, "试用中(剩余 0 天)", true)]
    [InlineData("server", "unbound", false, 5, "试用已到期", false)]
    [InlineData("server", "released", false, 0, "已解绑", false)]
    public void SummaryAndCommercial(string mode, string state, bool trial, int daysLeft, string text, bool enabled)
    {
        var guard = new LicenseGuard();
        var status = new LicenseStatusDto { State = state };
        if (mode == "self") { guard.BeginSelfManaged(); guard.ApplySelf(status); }
        else if (mode == "server") guard.Apply(status, 1);
        else guard.ApplyUnmanaged();
        Assert.Equal(text, guard.SummaryText(trial, daysLeft));
        Assert.Equal(enabled, guard.CommercialEnabled(trial));
    }

    [Fact]
    public void ApplyKeepsWhatItIsNotGiven()
    {
        var guard = new LicenseGuard();
        guard.Apply(new LicenseStatusDto { State = "active" }, 1);
        guard.Apply(null, -1);                 // MainForm after an action via the server
        // A null status with −1 keeps both the earlier active licence and server management.
        Assert.True(guard.Licensed && guard.ServerManages);

        var self = new LicenseGuard();
        self.BeginSelfManaged();
        self.ApplySelf(new LicenseStatusDto { State = "active" });
        self.ApplyUnmanaged();                 // RestartAgent with no server address, personal edition
        // Switching to unmanaged does not drop the licence the self-managed path set.
        Assert.True(self.Licensed);
    }
}

/// <summary>A licence server of the test's own on 127.0.0.1: one fixed answer, or the stand-in's refusals when null.</summary>
internal sealed class FakeCloud : IDisposable
{
    private readonly HttpListener _listener = new();
    public string Url { get; }
    public List<string> Bodies { get; } = new();

    /// <summary>
    /// Every request body is recorded in Bodies under a lock before the answer is written.
    /// </summary>
    public FakeCloud(int status, string? answer)
    {
        Url = "http://127.0.0.1:" + FreePort();
        _listener.Prefixes.Add(Url + "/");
        _listener.Start();
        // The loop runs on a pool thread until Dispose closes the listener, which makes
        // GetContextAsync throw and ends the loop.
        _ = Task.Run(async () =>
        {
            while (true)
            {
                HttpListenerContext ctx;
                try { ctx = await _listener.GetContextAsync(); } catch { return; }
                using (var reader = new StreamReader(ctx.Request.InputStream)) lock (Bodies) Bodies.Add(reader.ReadToEnd());
                string path = ctx.Request.Url!.AbsolutePath;
                // With no fixed answer the reply follows the path's end: status gives unbound,
                // redeem gives invalid_code, anything else not_found.
                string body = answer ?? (path.EndsWith("get_license_status") ? """{"is_pro":false,"device_bound":false,"license_state":"unbound"}"""
                    : path.EndsWith("redeem_code") ? """{"error":"invalid_code"}""" : """{"ok":false,"error":"not_found"}""");
                var bytes = Encoding.UTF8.GetBytes(body);
                // The status must be set before the body is written, since the headers go out with
                // the first write.
                ctx.Response.StatusCode = status;
                ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
                ctx.Response.Close();
            }
        });
    }

    /// <summary>An address nobody listens on (connection refused at once).</summary>
    public static string ClosedUrl() => "http://127.0.0.1:" + FreePort();

    private static int FreePort()
    {
        // Port 0 lets the OS choose a free port, which is read and released at once for a listener
        // to take.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    public void Dispose() => _listener.Close();
}
