using System.Globalization;
using FWord.Contracts;
using FWordClient.Alert;

namespace FWordClient.Broadcast;

/// <summary>
/// 小广播调度:定时计划每天到点(按管理端校正后的本机时间)播一次,即时消息下一秒就播。
/// 播出 = 弹卡片,再报 Broadcasted(进「广播记录」)和 Played(回报管理端)。
/// 由 WinForms 定时器驱动,所以卡片和两个事件都在 UI 线程上。
/// </summary>
internal sealed class BroadcastScheduler
{
    /// <summary>设计划或启动时,到点不超过这么久的还补播;更早的当天不再补。</summary>
    private static readonly TimeSpan LateGrace = TimeSpan.FromMinutes(1);

    public Func<DateTime> CorrectedNow { get; set; } = () => DateTime.Now;
    public Func<DateTime> ServerUtcNow { get; set; } = () => DateTime.UtcNow;

    /// <summary>(计划 id, 消息 id, "plan"/"message", 播出时刻 UTC(管理端时间))</summary>
    public event Action<long, long, string, DateTime>? Played;
    /// <summary>(卡片内容, 本机播出时间)</summary>
    public event Action<AlertRequest, DateTime>? Broadcasted;

    public int PlanCount => _plan.Count;

    private readonly System.Windows.Forms.Timer _timer = new() { Interval = 1000 };
    private List<PlanItemDto> _plan = new();
    private readonly Queue<BroadcastMessageDto> _messages = new();
    /// <summary>
    /// Plan item (id@time) → the day it was last played or skipped. Kept across SetPlan so an item
    /// that comes back unchanged in a new plan version is not played twice the same day.
    /// </summary>
    private readonly Dictionary<string, DateTime> _doneDay = new();

    public BroadcastScheduler()
    {
        _timer.Tick += (_, _) => Tick();
    }

    public void SetPlan(List<PlanItemDto>? items)
    {
        _plan = items ?? new List<PlanItemDto>();
        SkipMissed();
    }

    public void EnqueueImmediate(BroadcastMessageDto msg) => _messages.Enqueue(msg);

    public void Start()
    {
        SkipMissed();
        _timer.Start();
    }

    public void Stop() => _timer.Stop();

    /// <summary>每秒一次:先播排队的即时消息,再播到点的计划。</summary>
    internal void Tick()
    {
        while (_messages.Count > 0)
        {
            var msg = _messages.Dequeue();
            Fire(new AlertRequest { Title = msg.Title, Content = msg.Content, Note = msg.Note }, 0, msg.Id, "message");
        }

        var now = CorrectedNow();
        foreach (var item in _plan)
        {
            if (!TryTimeOfDay(item, out var at) || now < now.Date + at) continue;
            var key = Key(item);
            if (_doneDay.TryGetValue(key, out var day) && day == now.Date) continue;
            _doneDay[key] = now.Date;   // 先记下,弹卡片出错也不会每秒重播
            Fire(new AlertRequest { Title = item.Title, Content = item.Content, Note = item.Note }, item.Id, 0, "plan");
        }
    }

    /// <summary>今天早已过点的计划记为已处理:晚开机或新下发的计划不补播几小时前的广播。</summary>
    private void SkipMissed()
    {
        var now = CorrectedNow();
        foreach (var item in _plan)
        {
            if (TryTimeOfDay(item, out var at) && now - (now.Date + at) > LateGrace)
                _doneDay[Key(item)] = now.Date;
        }
    }

    private void Fire(AlertRequest request, long id, long mid, string mode)
    {
        AlertManager.ShowCard(request);
        Broadcasted?.Invoke(request, DateTime.Now);
        Played?.Invoke(id, mid, mode, ServerUtcNow());
    }

    private static string Key(PlanItemDto item) => item.Id + "@" + item.Time;

    private static bool TryTimeOfDay(PlanItemDto item, out TimeSpan at)
    {
        var ok = DateTime.TryParseExact(item.Time, "H:mm", CultureInfo.InvariantCulture, DateTimeStyles.None, out var t);
        at = t.TimeOfDay;
        return ok;
    }
}
