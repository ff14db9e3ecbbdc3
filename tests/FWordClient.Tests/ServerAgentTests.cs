/*
 * Tests ServerAgent against a local management server and BroadcastScheduler against a frozen
 * clock. Server answers heartbeats with a clock ten minutes ahead and keyword list version 3,
 * refuses licence actions, keeps hit uploads and replies with an empty object elsewhere.
 * QueueContext is made the current synchronization context before the agent is built, so callbacks
 * the agent posts run only when the test thread pumps them with RunOne; the heartbeat test pumps
 * until the keywords arrive and the pending hits are sent, or 15 seconds pass.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using FWord.Contracts;
using FWordClient.Broadcast;
using FWordClient.Config;
using FWordClient.Net;
using FWordClient.Storage;

namespace FWordClient.Tests;

public class ServerAgentTests
{
    /// <summary>A management server of the test's own: clock 10 minutes ahead, keyword list v3, refuses licences.</summary>
    private sealed class Server : IDisposable
    {
        private readonly HttpListener _http = new();
        public readonly string Url;
        public readonly ConcurrentQueue<string> Hits = new();

        public Server()
        {
            // A throwaway listener on port 0 finds a free port for the server.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            Url = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            _http.Prefixes.Add(Url + "/");
            _http.Start();
            // Serve blocks on GetContext on a pool thread; Dispose closes the listener, GetContext
            // throws and the loop returns.
            Task.Run(Serve);
        }

        private void Serve()
        {
            while (true)
            {
                HttpListenerContext c;
                try { c = _http.GetContext(); } catch { return; }
                var body = new StreamReader(c.Request.InputStream).ReadToEnd();
                var path = c.Request.Url!.AbsolutePath;
                if (path == ProtocolPaths.Hits) Hits.Enqueue(body);
                object reply = path switch
                {
                    ProtocolPaths.Heartbeat => new HeartbeatResponse
                    {
                        ServerUtc = DateTime.UtcNow.AddMinutes(10),
                        KeywordVersion = 3,
                        Keywords = new() { new KeywordItemDto { Word = "违规" } },
                    },
                    ProtocolPaths.License => new LicenseActionResponse { Ok = false, ErrorCode = "refused", Message = "不予激活" },
                    _ => new { },
                };
                // The anonymous empty object serialises to {}.
                var bytes = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(reply));
                c.Response.OutputStream.Write(bytes, 0, bytes.Length);
                c.Response.Close();
            }
        }

        public void Dispose() => _http.Close();
    }

    /// <summary>Queues posts; the test thread runs them, like a UI thread's message loop.</summary>
    private sealed class QueueContext : SynchronizationContext
    {
        private readonly BlockingCollection<Action> _work = new();
        /// <summary>
        /// Posted callbacks are queued, not run, until RunOne takes them.
        /// </summary>
        public override void Post(SendOrPostCallback d, object? state) => _work.Add(() => d(state));
        /// <summary>
        /// Runs at most one callback, waiting up to 100 ms, so the pumping loop can still check its
        /// deadline.
        /// </summary>
        public void RunOne() { if (_work.TryTake(out var a, 100)) a(); }
    }

    /// <summary>
    /// Each hit log gets its own directory under a new GUID, so no two tests share a database.
    /// </summary>
    private static HitLogStore NewHitLog() =>
        new(Path.Combine(Directory.CreateDirectory(Path.Combine(TestEnv.Home, Guid.NewGuid().ToString("N"))).FullName, "hits.db"));

    [Fact]
    public void HeartbeatDeliversKeywordsOnCreatorContextSetsSkewAndUploadsHits()
    {
        using var server = new Server();
        var hits = NewHitLog();
        hits.Add(new HitRecord { Time = DateTime.Now, Keyword = "违规", Score = 0.9, AlertWay = "弹窗", Context = "私密上下文" });
        var ctx = new QueueContext();
        var old = SynchronizationContext.Current;
        // Installed before the agent is created, so the agent posts its events to this queue.
        SynchronizationContext.SetSynchronizationContext(ctx);
        try
        {
            using var agent = new ServerAgent(server.Url, hits, new AppSettings { UploadHits = true, UploadHitContext = false });
            int? version = null, thread = null;
            // The thread id must come out as the test thread's, which proves the event went
            // through the posted queue.
            agent.KeywordsUpdated += (v, _) => { version = v; thread = Environment.CurrentManagedThreadId; };
            agent.Start();
            var deadline = DateTime.UtcNow.AddSeconds(15);
            while ((version == null || hits.PendingCount() > 0) && DateTime.UtcNow < deadline) ctx.RunOne();

            Assert.Equal(3, version);
            Assert.Equal(Environment.CurrentManagedThreadId, thread);
            // About +10 minutes, the server's lead; the range allows for request time.
            Assert.InRange(agent.ClockSkew.TotalMinutes, 9.9, 10.1);
            Assert.Equal(0, hits.PendingCount());
            Assert.True(server.Hits.TryDequeue(out var body));
            // The upload body carries the records in a Hits array.
            var hit = JsonDocument.Parse(body).RootElement.GetProperty("Hits")[0];
            Assert.Equal("违规", hit.GetProperty("Keyword").GetString());
            Assert.Equal(JsonValueKind.Null, hit.GetProperty("Context").ValueKind);   // UploadHitContext 关
        }
        finally { SynchronizationContext.SetSynchronizationContext(old); }
    }

    [Fact]
    public async Task RefusedActivationComesBackAndLeavesUnlicensed()
    {
        using var server = new Server();
        using var agent = new ServerAgent(server.Url, NewHitLog(), new AppSettings());

        var result = await agent.ActivateAsync("ABCD-EFGH");

        Assert.False(result!.Ok);
        Assert.Equal("refused", result.ErrorCode);
        Assert.Equal("不予激活", result.Message);
        // The refusal leaves the agent's guard unlicensed.
        Assert.False(agent.License.Licensed);
    }

    [Fact]
    public void SchedulerFiresPlanItemOncePerDayAtItsTimeAndMessagesAtOnce()
    {
        // One minute before the 09:30 plan item; CorrectedNow replaces the scheduler's clock.
        var now = new DateTime(2024, 5, 1, 9, 29, 0);
        var s = new BroadcastScheduler { CorrectedNow = () => now };
        var played = new List<(long, long, string)>();
        var shown = new List<string>();
        s.Played += (id, mid, mode, _) => played.Add((id, mid, mode));
        s.Broadcasted += (req, _) => shown.Add(req.Title);
        s.SetPlan(new()
        {
            new PlanItemDto { Id = 7, Time = "09:30", Title = "早会" },
            new PlanItemDto { Id = 8, Time = "08:00", Title = "早已过点" },
        });

        s.Tick();
        // At 09:29 nothing is due, and the 08:00 item, already past, is not caught up.
        Assert.Empty(played);

        now = now.AddMinutes(1);
        s.EnqueueImmediate(new BroadcastMessageDto { Id = 5, Title = "通知" });
        s.Tick();
        s.Tick();
        // Each tuple holds the plan id, the message id and the mode, with 0 for the id that does
        // not apply; the immediate message plays before the plan item due the same minute.
        Assert.Equal(new[] { (0L, 5L, "message"), (7L, 0L, "plan") }, played);
        Assert.Equal(new[] { "通知", "早会" }, shown);

        now = now.AddDays(1);   // 第二天两条计划都照常播
        s.Tick();
        // A day later at 09:30 both plan items play, the 08:00 one included, making four plays.
        Assert.Equal(4, played.Count);
    }
}
