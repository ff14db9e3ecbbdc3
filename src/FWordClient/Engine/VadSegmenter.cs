/*
 * Turns a continuous 16 kHz stream into speech segments with sherpa-onnx's Silero VAD. Push feeds
 * a block and Drain pops every segment the detector has finished; Flush forces out speech still
 * open at the end. A segment whose raw length reaches about the configured maximum is treated as
 * force-cut. Its last SegmentOverlapSeconds are kept and prepended to the next segment, so a word
 * split at the cut is heard whole. State carries across calls, which come only from the worker
 * thread.
 */
using FWordClient.Config;
using SherpaOnnx;

namespace FWordClient.Engine;

/// <summary>
/// 基于 Silero VAD 的实时语音段切分,输出段送给 SenseVoiceEngine 做整段识别。
/// 静音切段(句间停顿)+ 强制切段(<see cref="AppSettings.MaxSegmentSeconds"/> 时长上限,连续有声时段也会结束);
/// 强制切段时保留尾部 <see cref="AppSettings.SegmentOverlapSeconds"/> 秒作下一段头部。
/// 线程边界:仅工作线程调用。
/// </summary>
internal sealed class VadSegmenter : IDisposable
{
    public const int SampleRate = 16000;
    private readonly VoiceActivityDetector _vad;
    /// <summary>
    /// Empty unless the previous segment was force-cut; it holds raw samples only, never the
    /// prefixed segment.
    /// </summary>
    private float[] _prevTail = Array.Empty<float>();
    private readonly int _overlapSamples;
    private readonly int _maxSegSamples;
    private readonly int _windowSamples;

    public VadSegmenter(AppSettings settings)
    {
        var modelFull = settings.ResolveVadModelPath();
        if (!File.Exists(modelFull))
            throw new FileNotFoundException(
                $"找不到 VAD 模型文件:\r\n{modelFull}\r\n\r\n"
                + "请把 silero_vad.onnx 放到程序目录的 model 下,或在 config.json 的 VadModelPath 指定;\r\n"
                + "也可把 UseSenseVoice 设为 false 回退到 14M 流式(流式路径不需要 VAD)。",
                modelFull);
        // 含中文路径交给原生库不可靠：经 NativePath 转成 ASCII 安全路径。
        var model = NativePath.ResolveFile(modelFull, "vad");
        var config = new VadModelConfig();
        config.SileroVad.Model = model;
        config.SileroVad.Threshold = (float)settings.VadThreshold;
        // 最短静音(切段停顿)与最短语音(过滤短促噪声)由配置决定
        config.SileroVad.MinSilenceDuration = (float)settings.VadSilenceSeconds;
        config.SileroVad.MinSpeechDuration = (float)settings.VadMinSpeechSeconds;
        // 最长语音段:超过此时长强制切段
        config.SileroVad.MaxSpeechDuration = (float)settings.MaxSegmentSeconds;
        config.SampleRate = SampleRate;
        config.NumThreads = 1;
        config.Provider = "cpu";
        config.Debug = 0;
        // VAD 内部缓冲:至少 30 秒,且比最长语音段多 5 秒。
        var maxBufferSeconds = Math.Max(30f, (float)settings.MaxSegmentSeconds + 5f);
        _vad = new VoiceActivityDetector(config, maxBufferSeconds);
        // A negative overlap counts as 0, which turns off the carry-over.
        _overlapSamples = (int)(Math.Max(0, settings.SegmentOverlapSeconds) * SampleRate);
        _maxSegSamples = (int)(settings.MaxSegmentSeconds * SampleRate);
        _windowSamples = config.SileroVad.WindowSize > 0 ? config.SileroVad.WindowSize : 512;
    }

    /// <summary>送入一块 16 kHz 单声道 PCM;返回本块内完成的语音段。</summary>
    public List<float[]> Push(float[] block)
    {
        _vad.AcceptWaveform(block);
        return Drain();
    }

    public List<float[]> Flush()
    {
        _vad.Flush();
        return Drain();
    }

    private List<float[]> Drain()
    {
        var result = new List<float[]>();
        while (!_vad.IsEmpty())
        {
            var raw = _vad.Front().Samples;
            _vad.Pop();
            // Empty segments are skipped and leave _prevTail untouched.
            if (raw == null || raw.Length == 0) continue;
            // 上一段被强制切断时,把它的尾部补到本段开头
            float[] seg;
            if (_prevTail.Length > 0)
            {
                seg = new float[_prevTail.Length + raw.Length];
                Array.Copy(_prevTail, 0, seg, 0, _prevTail.Length);
                Array.Copy(raw, 0, seg, _prevTail.Length, raw.Length);
            }
            else
            {
                seg = raw;
            }
            // 段长接近上限 → 视为强制切段,保留尾部给下一段
            if (_overlapSamples > 0 && raw.Length >= _maxSegSamples - _windowSamples)
            {
                var take = Math.Min(_overlapSamples, raw.Length);
                _prevTail = new float[take];
                Array.Copy(raw, raw.Length - take, _prevTail, 0, take);
            }
            else
            {
                _prevTail = Array.Empty<float>();
            }
            // The carried tail lengthens the returned segment, but the force-cut test above looks
            // only at raw, so the tail never triggers a cut by itself.
            result.Add(seg);
        }
        return result;
    }

    public void Dispose() => _vad?.Dispose();
}
