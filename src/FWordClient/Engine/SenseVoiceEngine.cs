/*
 * Wraps a sherpa-onnx OfflineRecognizer built from the SenseVoice model directory. The constructor
 * checks that model.int8.onnx and tokens.txt exist, turns their paths into ASCII-safe ones, and
 * sets up Chinese greedy decoding on CPU. Recognize then decodes each whole segment in a fresh
 * stream.
 */
using FWordClient.Config;
using SherpaOnnx;

namespace FWordClient.Engine;

/// <summary>
/// SenseVoice 离线识别引擎(sherpa-onnx OfflineRecognizer):VAD 切段后对整段做识别,
/// 用于「话术禁用词实时提醒」场景。
/// 线程边界:CreateStream/Decode 只在工作线程调用。
/// </summary>
internal sealed class SenseVoiceEngine : IDisposable
{
    public const int SampleRate = 16000;
    private readonly OfflineRecognizer _recognizer;
    public SenseVoiceEngine(AppSettings settings)
    {
        var dir = settings.ResolveSenseVoiceDir();
        var modelFull = Path.Combine(dir, "model.int8.onnx");
        var tokensFull = Path.Combine(dir, "tokens.txt");
        // Existence is checked before path conversion so the error names the configured path.
        RequireFile(modelFull);
        RequireFile(tokensFull);
        // 含中文路径交给原生库不可靠：经 NativePath 转成 ASCII 安全路径。
        var model = NativePath.ResolveFile(modelFull, "sensevoice");
        var tokens = NativePath.ResolveFile(tokensFull, "sensevoice");
        var config = new OfflineRecognizerConfig();
        config.FeatConfig.SampleRate = SampleRate;
        config.FeatConfig.FeatureDim = 80;
        config.ModelConfig.SenseVoice.Model = model;
        // 识别语言固定为中文
        config.ModelConfig.SenseVoice.Language = "zh";
        // 逆文本规整关闭：关键词匹配用原词。
        config.ModelConfig.SenseVoice.UseInverseTextNormalization = 0;
        config.ModelConfig.Tokens = tokens;
        // A setting of 0 or less still yields one thread.
        config.ModelConfig.NumThreads = Math.Max(1, settings.NumThreads);
        config.ModelConfig.Provider = "cpu";
        config.ModelConfig.Debug = 0;
        config.DecodingMethod = "greedy_search";
        _recognizer = new OfflineRecognizer(config);
    }

    public bool HotwordsActive => false;

    /// <summary>整段识别一段 16 kHz 单声道 PCM,返回识别文本。</summary>
    public string Recognize(float[] samples, int sampleRate = SampleRate)
    {
        if (samples == null || samples.Length == 0) return string.Empty;
        // Each call uses a new stream that is disposed on return, so segments share no decoder
        // state.
        using var stream = _recognizer.CreateStream();
        stream.AcceptWaveform(sampleRate, samples);
        _recognizer.Decode(stream);
        // A null result becomes an empty string, which ProcessSegment logs as an empty
        // recognition.
        return stream.Result.Text ?? string.Empty;
    }

    /// <summary>模型文件缺失时抛出带路径与放置说明的可读错误。</summary>
    private static void RequireFile(string path)
    {
        if (File.Exists(path)) return;
        throw new FileNotFoundException(
            $"找不到 SenseVoice 模型文件:\r\n{path}\r\n\r\n"
            + "请把 SenseVoice 模型(model.int8.onnx / tokens.txt)放到程序目录的 model\\sensevoice 下,\r\n"
            + "或在 config.json 的 SenseVoiceModelDir 指定正确目录;也可把 UseSenseVoice 设为 false 回退到 14M 流式。",
            path);
    }

    public void Dispose() => _recognizer?.Dispose();
}
