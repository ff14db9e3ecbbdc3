/*
 * Runs live detection. The microphone's capture thread hands 16 kHz blocks to OnBlock, which feeds
 * the clip recorder, reports the level and enqueues the block into a bounded queue. One background
 * worker drains that queue. With UseSenseVoice set, the worker cuts VAD segments, gates each whole
 * segment by energy, recognizes it and raises hits by literal substring. Otherwise the capture
 * thread gates each block, and the worker streams blocks through AsrEngine and matches the
 * sentence tail by fuzzy pinyin. Start and Stop build and tear down the same set of engines and
 * recorders, and per-keyword cooldowns in _lastAlert apply to both paths.
 */
using System.Collections.Concurrent;
using FWordClient.Audio;
using FWordClient.Config;
using FWordClient.Storage;

namespace FWordClient.Engine;

/// <summary>
/// 整条识别链：麦克风 → 片段录音 + 能量门 →（SenseVoice 默认：VAD 切段 → 离线整段识别）→
/// 关键词匹配 → 命中预警 + 片段/转写落盘。
/// 默认 SenseVoiceEngine + VadSegmenter（非流式离线识别，说完再出字）；
/// UseSenseVoice=false 回退旧路径：AsrEngine（OnlineRecognizer 流式）+ 14M 模型 + hotwords。
/// 工作线程从队列取出音频块喂识别器/积攒段，识别结果通过事件回调到 UI 与存储。
/// </summary>
internal sealed class DetectionPipeline : IDisposable
{
    /// <summary>流式路径命中匹配只看句尾这么多字：拼音滑动窗口的开销随句长增长，
    /// 整句匹配在长句上会拖慢工作线程。</summary>
    private const int MatchTailChars = 24;
    /// <summary>
    /// Hit, TextUpdated and Failed from recognition are raised on the worker thread, and
    /// LevelUpdated on the thread that raises BlockCaptured, so UI handlers must marshal to their
    /// own thread.
    /// </summary>
    public event EventHandler<HitEventArgs>? Hit;
    public event EventHandler<string>? TextUpdated;
    public event EventHandler<LevelEventArgs>? LevelUpdated;
    public event EventHandler<Exception>? Failed;

    public bool IsRunning { get; private set; }

    /// <summary>当前是否走 hotwords(SenseVoice 离线识别永远返回 false;旧 14M 路径下反映 hotwords 是否开启)。</summary>
    public bool HotwordsActive => _asr?.HotwordsActive ?? false;

    private readonly AppSettings _settings;
    private readonly KeywordStore _keywords;
    private readonly MicCapture _mic = new();
    private AsrEngine? _asr;       // 旧 14M 流式路径 (UseSenseVoice=false 时使用)
    private SenseVoiceEngine? _sv; // 默认路径 (SenseVoice 离线整段识别 + VAD)
    private VadSegmenter? _vadSeg; // 默认路径 (VAD 切段)
    private ClipRecorder? _clips;
    private TranscriptLog? _transcript;
    private NearFieldGate? _gate;
    private BlockingCollection<float[]>? _queue;
    private Thread? _worker;
    /// <summary>
    /// Maps a keyword's word to the time of its last alert; that keyword is skipped while fewer
    /// than CooldownSeconds have passed. It is cleared on each Start.
    /// </summary>
    private readonly Dictionary<string, DateTime> _lastAlert = new();
    /// <summary>
    /// Whether the streaming recognizer may hold text not yet flushed: set by the capture thread when
    /// speech is queued and by the worker for each block it feeds without an endpoint; cleared once a
    /// reset marker is queued or an endpoint is seen, so a silence sends no marker when nothing is left.
    /// </summary>
    private volatile bool _streamDirty;
    private int _recognizedSeq;     // 转写顺序号(每次 Start 从 1 起)

    public DetectionPipeline(AppSettings settings, KeywordStore keywords)
    {
        _settings = settings;
        _keywords = keywords;
        // The mic object lives for the whole pipeline: it is subscribed once here, started and
        // stopped by Start/Stop, and disposed only in Dispose.
        _mic.BlockCaptured += OnBlock;
        _mic.Failed += (_, ex) => Failed?.Invoke(this, ex);
    }

    /// <summary>加载引擎 + 打开麦克风：任一环节失败都会回滚已创建部分并把异常继续抛出，状态保持停止。</summary>
    public void Start()
    {
        // A second Start while running is a no-op.
        if (IsRunning) return;
        try
        {
            if (_settings.UseSenseVoice)
            {
                // === 默认路径：SenseVoice 离线整段识别 + VAD 切段 ===
                _sv = new SenseVoiceEngine(_settings);
                _vadSeg = new VadSegmenter(_settings);
                RunLog.Run($"引擎加载成功 — SenseVoice 非流式,模型目录 {_settings.ResolveSenseVoiceDir()}");
            }
            else
            {
                // === 回退路径：旧 14M 流式 (hotwords + OnlineRecognizer) ===
                _asr = new AsrEngine(_settings, _keywords.Items);
                RunLog.Run($"引擎加载成功 — 14M 流式(回退),模型目录 {_settings.ResolveModelDir()}");
            }
        }
        catch (Exception e)
        {
            // Rollback: any engine built before the throw is disposed and nulled, so a later Start
            // begins from nothing.
            RunLog.Error("引擎加载失败", e);
            _sv?.Dispose(); _sv = null;
            _vadSeg?.Dispose(); _vadSeg = null;
            _asr?.Dispose(); _asr = null;
            throw;
        }
        // 录音/转写开关关闭时不创建对应的记录器。
        _clips = _settings.SaveClips
            ? new ClipRecorder(Paths.DataDir, _settings.ClipPreSeconds, _settings.ClipPostSeconds) : null;
        _transcript = _settings.LogTranscripts
            ? new TranscriptLog(Paths.DataDir, DateTime.Now) : null;
        _recognizedSeq = 0;
        _gate = new NearFieldGate(_settings.RmsThreshold, _settings.RelativeGateRatio, _settings.GateReleaseSeconds);
        // Capacity is 100 blocks. The capture side uses TryAdd, so once the worker falls 100
        // blocks behind, new audio is dropped instead of blocking capture.
        _queue = new BlockingCollection<float[]>(new ConcurrentQueue<float[]>(), 100);
        // The loop is picked once per Start from UseSenseVoice, so a changed setting only takes
        // effect through Restart.
        _worker = new Thread(_settings.UseSenseVoice ? VadWorkerLoop : WorkerLoop) { IsBackground = true, Name = "AsrWorker" };
        // The worker starts before the mic opens so blocks have a consumer, and the alert and
        // dirty state are reset before any audio can arrive.
        _worker.Start();
        _lastAlert.Clear();
        _streamDirty = false;
        try
        {
            _mic.Start(_settings.MicDeviceIndex);
            RunLog.Run($"麦克风已打开(设备序号 {_settings.MicDeviceIndex})");
        }
        catch (Exception e)
        {
            // 麦克风打开失败(无设备/被占用/格式不支持)：停掉已起的工作线程、释放引擎与记录器。
            RunLog.Error($"麦克风打开失败(设备序号 {_settings.MicDeviceIndex})", e);
            // Completing the queue ends the worker's consuming loop, so Join can return before
            // everything is disposed.
            _queue.CompleteAdding();
            if (_worker.IsAlive) _worker.Join(1000);
            _worker = null;
            _queue.Dispose(); _queue = null;
            _asr?.Dispose(); _asr = null;
            _sv?.Dispose(); _sv = null;
            _vadSeg?.Dispose(); _vadSeg = null;
            _clips?.Dispose(); _clips = null;
            _transcript?.Dispose(); _transcript = null;
            throw;
        }
        // Set only after the mic opens, so after a failed Start, Stop and Restart stay no-ops.
        IsRunning = true;
    }

    public void Stop()
    {
        if (!IsRunning) return;
        // The order matters. The mic stops first so no new blocks arrive. Completing the queue
        // lets the worker finish what is queued (and flush the VAD). The worker is joined for up
        // to 2 s, and only then are the engines and recorders released.
        IsRunning = false;
        _mic.Stop();
        _queue?.CompleteAdding();
        if (_worker != null && _worker.IsAlive) _worker.Join(2000);
        _worker = null;
        _queue?.Dispose(); _queue = null;
        _asr?.Dispose(); _asr = null;
        _sv?.Dispose(); _sv = null;
        _vadSeg?.Dispose(); _vadSeg = null;
        _clips?.Dispose(); _clips = null;
        _transcript?.Dispose(); _transcript = null;
    }

    public void Restart()
    {
        // Only a running pipeline restarts; this reloads engines and recorders with the current
        // settings.
        if (!IsRunning) return;
        Stop();
        Start();
    }

    private void OnBlock(object? sender, AudioBlockEventArgs e)
    {
        // Assumes 16000 samples per second: a 1600-sample block is 0.1 s.
        double seconds = e.Samples.Length / 16000d;
        // Every block goes to the clip recorder, gated or not, so a saved clip can include audio
        // from before the hit.
        _clips?.Push(e.Samples);
        if (_settings.UseSenseVoice)
        {
            // The SenseVoice level report compares only against the fixed floor. The real gate
            // runs per segment in ProcessSegment, so the gate object is not advanced here.
            LevelUpdated?.Invoke(this, new LevelEventArgs
            {
                Rms = e.Rms,
                EffectiveThreshold = _settings.RmsThreshold,
                Gated = e.Rms < _settings.RmsThreshold,
            });
            _queue?.TryAdd(e.Samples);
            return;
        }
        // === 旧路径：能量门在采集线程判定 ===
        var speech = _gate!.Push(e.Rms, seconds);
        LevelUpdated?.Invoke(this, new LevelEventArgs
        {
            Rms = e.Rms,
            EffectiveThreshold = _gate.EffectiveThreshold,
            Gated = !speech,
        });
        if (!speech)
        {
            // 静音超过 reset 阈值：塞一个 null 标记块让工作线程 flush + Reset，避免长时间静音后第一次出字慢。
            if (_streamDirty && _gate.GatedSeconds >= _settings.GateResetSeconds)
            {
                _queue?.TryAdd(null!); // 用 null 块当 reset 标记
                _streamDirty = false;
            }
            return;
        }
        // Set before enqueueing so a silence that follows will know there is text to flush.
        _streamDirty = true;
        // BlockingCollection 是 thread-safe；TryAdd 不等于 Add：满则丢弃（采集端不阻塞）。
        _queue?.TryAdd(e.Samples);
    }

    private void WorkerLoop()
    {
        try
        {
            // The enumeration blocks while the queue is empty and ends once CompleteAdding has
            // been called and the queue is drained.
            foreach (var block in _queue!.GetConsumingEnumerable())
            {
                if (block == null)
                {
                    // 静音门触发 reset：先 flush 拉出残留文本，匹配并记入转写后再清零
                    var tail = _asr!.FlushFinal();
                    if (!string.IsNullOrEmpty(tail)) MatchAndAlert(tail);
                    // An empty tail is ignored by LogStreamingSentence, so a reset with nothing
                    // pending logs nothing.
                    LogStreamingSentence(tail);
                    _asr.ResetStream();
                    // An empty string tells listeners to clear the displayed text.
                    TextUpdated?.Invoke(this, string.Empty);
                    continue;
                }
                _asr!.Feed(block, 16000);
                var text = _asr.CurrentText;
                if (!string.IsNullOrEmpty(text))
                {
                    TextUpdated?.Invoke(this, text);
                    // Partial results are matched on every block. The cooldown keeps a keyword
                    // from alerting again as the same sentence grows.
                    MatchAndAlert(text);
                }
                if (_asr.IsEndpoint)
                {
                    // 端点：整句记入转写后清零流
                    LogStreamingSentence(text);
                    _asr.ResetStream();
                    _streamDirty = false;
                }
                // Blocks queued behind an endpoint were marked before the clear above.
                else _streamDirty = true;
            }
        }
        catch (OperationCanceledException) { }
        catch (ObjectDisposedException) { /* 已 Stop */ }
        catch (Exception e) { Failed?.Invoke(this, e); }
    }

    private void MatchAndAlert(string text)
    {
        // 命中匹配只看句尾 MatchTailChars 个字，防止长句拖慢工作线程。
        var matchText = text.Length > MatchTailChars ? text[^MatchTailChars..] : text;
        var input = PinyinConverter.ToSyllables(matchText);
        // Text with no Hanzi yields no syllables, so nothing can match.
        if (input.Length == 0) return;
        var now = DateTime.Now;
        foreach (var kw in _keywords.ActiveItems())
        {
            // Cooldown is checked before scoring so keywords still cooling are not scored at all.
            if (_lastAlert.TryGetValue(kw.Word, out var last) && (now - last).TotalSeconds < _settings.CooldownSeconds)
                continue;
            var score = PinyinMatcher.Match(input, kw.Syllables, kw.Threshold, kw.ToneSensitive, _settings.Matching, kw.MaxGap);
            // Match returns 0 below the keyword's threshold, so any positive score is a hit.
            if (score <= 0) continue;
            // Several keywords can hit in one call; each gets its own cooldown stamp.
            _lastAlert[kw.Word] = now;
            Hit?.Invoke(this, new HitEventArgs
            {
                Time = now,
                Keyword = kw.Word,
                Score = score,
                Context = matchText,
                ClipPath = _clips?.RequestClip(now, kw.Word),
            });
        }
    }

    // ===== 默认路径：SenseVoice 离线 + VAD 切段 =====
    private void VadWorkerLoop()
    {
        try
        {
            foreach (var block in _queue!.GetConsumingEnumerable())
            {
                // Null reset markers come only from the streaming path and are ignored here.
                if (block == null) continue;
                foreach (var seg in _vadSeg!.Push(block)) ProcessSegment(seg);
            }
            // After the queue completes, Flush forces out speech the VAD still holds, so the last
            // utterance before Stop is still recognized.
            foreach (var seg in _vadSeg!.Flush()) ProcessSegment(seg);
        }
        catch (OperationCanceledException) { }
        catch (ObjectDisposedException) { }
        catch (Exception e) { Failed?.Invoke(this, e); }
    }

    private void ProcessSegment(float[] seg)
    {
        if (seg == null || seg.Length == 0) return;
        double dur = seg.Length / 16000d;
        double rms = Rms(seg);
        var now = DateTime.Now;
        // The gate sees one RMS per whole segment, with the segment's length as the elapsed time.
        // A rejected segment is logged with its level and threshold and never recognized.
        if (!_gate!.Push(rms, dur))
        {
            _transcript?.Gated(now, dur, rms, _gate.EffectiveThreshold);
            return;
        }
        var text = _sv!.Recognize(seg, SenseVoiceEngine.SampleRate);
        if (string.IsNullOrEmpty(text))
        {
            _transcript?.Empty(now, dur);
            return;
        }
        TextUpdated?.Invoke(this, text);
        if (_transcript != null)
        {
            // The sequence number advances only for sentences actually written to the transcript.
            _recognizedSeq++;
            // The transcript evidence uses the same literal rule as the alert, not pinyin scoring.
            _transcript.Sentence(_recognizedSeq, now, dur, text, MatchedKeywordsLiteral(text));
        }
        MatchAndAlertSegment(text, seg, now);
    }

    /// <summary>把整句拼音与关键词表做拼音命中判定(与 MatchAndAlert 同一判据),只供转写日志用作证据,不触发预警。</summary>
    private List<string> MatchedKeywords(IReadOnlyList<string> syllables)
    {
        // Used only by LogStreamingSentence; each hit is recorded as word(score) with two
        // decimals.
        var names = new List<string>();
        if (syllables.Count == 0) return names;
        foreach (var kw in _keywords.ActiveItems())
        {
            var score = PinyinMatcher.Match(syllables, kw.Syllables, kw.Threshold, kw.ToneSensitive, _settings.Matching, kw.MaxGap);
            if (score > 0) names.Add($"{kw.Word}({score:F2})");
        }
        return names;
    }

    /// <summary>字面子串命中:识别文本里原样出现关键词。</summary>
    private static bool LiteralMatch(string text, string keyword) =>
        !string.IsNullOrEmpty(keyword) && text.Contains(keyword);

    /// <summary>字面命中版转写证据:每个字面命中的关键词记为 "词(1.00)"。</summary>
    private List<string> MatchedKeywordsLiteral(string text)
    {
        var names = new List<string>();
        if (string.IsNullOrEmpty(text)) return names;
        foreach (var kw in _keywords.ActiveItems())
            if (LiteralMatch(text, kw.Word)) names.Add($"{kw.Word}(1.00)");
        return names;
    }

    /// <summary>整段识别结果按字面子串命中预警;上下文取句尾最多 120 字,片段保存为整段音频。</summary>
    private void MatchAndAlertSegment(string text, float[] seg, DateTime now)
    {
        if (string.IsNullOrEmpty(text)) return;
        // Example: a 150-char result keeps its last 120 chars as context.
        var context = text.Length > 120 ? text[^120..] : text;
        foreach (var kw in _keywords.ActiveItems())
        {
            if (_lastAlert.TryGetValue(kw.Word, out var last) && (now - last).TotalSeconds < _settings.CooldownSeconds)
                continue;
            // A hit needs the exact keyword text inside the result; homophones or near misses do
            // not count on this path.
            if (!LiteralMatch(text, kw.Word)) continue;
            _lastAlert[kw.Word] = now;
            Hit?.Invoke(this, new HitEventArgs
            {
                Time = now,
                Keyword = kw.Word,
                Score = 1.0,
                Context = context,
                ClipPath = _clips?.SaveSegment(now, kw.Word, seg),
            });
        }
    }

    /// <summary>旧 14M 路径(UseSenseVoice=false)把端点/停顿处的整句记入转写日志;
    /// 未开转写日志或文本为空时不做任何事。</summary>
    private void LogStreamingSentence(string text)
    {
        if (_transcript == null || string.IsNullOrEmpty(text)) return;
        var syllables = PinyinConverter.ToSyllables(text);
        _recognizedSeq++;
        // Duration is -1 because streaming sentences carry no segment length.
        _transcript.Sentence(_recognizedSeq, DateTime.Now, -1, text, MatchedKeywords(syllables));
    }

    private static double Rms(float[] samples)
    {
        double sum = 0;
        for (int i = 0; i < samples.Length; i++) sum += (double)samples[i] * samples[i];
        // Example: samples 0.3 and -0.4 give sum 0.25, mean 0.125, RMS ≈ 0.354. An empty array
        // returns 0.
        return samples.Length == 0 ? 0 : Math.Sqrt(sum / samples.Length);
    }

    public void Dispose()
    {
        // Stops first so the worker and engines are released before the mic is disposed.
        Stop();
        _mic.Dispose();
    }
}
