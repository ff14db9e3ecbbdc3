// Stand-in for sherpa-onnx's OfflineRecognizer / OnlineRecognizer (no model can be had here): they
// check the model files exist, then decode the tone code of ToneDecoder instead of speech.
namespace SherpaOnnx;

public class OfflineRecognizerResult
{
    internal OfflineRecognizerResult(string text) => Text = text;
    public string Text { get; }
}

public class OfflineStream : IDisposable
{
    internal readonly ToneDecoder Decoder = new();
    public void AcceptWaveform(int sampleRate, float[] samples) => Decoder.Accept(sampleRate, samples);
    public OfflineRecognizerResult Result => new(Decoder.Text);
    /// <summary>
    /// Dispose does nothing in this stub, while sherpa-onnx's Dispose frees the native stream.
    /// </summary>
    public void Dispose() { }
}

public class OfflineRecognizer : IDisposable
{
    public OfflineRecognizer(OfflineRecognizerConfig config) =>
        ModelFiles.Require(config.ModelConfig.SenseVoice.Model, config.ModelConfig.Tokens);

    public OfflineStream CreateStream() => new();

    public void Decode(OfflineStream stream)
    {
        stream.Decoder.InputFinished();
        stream.Decoder.Decode();
    }

    public void Dispose() { }
}

public class OnlineRecognizerResult
{
    internal OnlineRecognizerResult(string text) => Text = text;
    public string Text { get; }
}

public class OnlineStream : IDisposable
{
    internal readonly ToneDecoder Decoder = new();
    public void AcceptWaveform(int sampleRate, float[] samples) => Decoder.Accept(sampleRate, samples);
    public void InputFinished() => Decoder.InputFinished();
    public void Dispose() { }
}

public class OnlineRecognizer : IDisposable
{
    private readonly OnlineRecognizerConfig _config;

    public OnlineRecognizer(OnlineRecognizerConfig config)
    {
        var t = config.ModelConfig.Transducer;
        ModelFiles.Require(t.Encoder, t.Decoder, t.Joiner, config.ModelConfig.Tokens);
        if (!string.IsNullOrEmpty(config.HotwordsFile)) ModelFiles.Require(config.HotwordsFile);
        _config = config;
    }

    public OnlineStream CreateStream() => new();
    public bool IsReady(OnlineStream stream) => stream.Decoder.IsReady;
    public void Decode(OnlineStream stream) => stream.Decoder.Decode();
    public OnlineRecognizerResult GetResult(OnlineStream stream) => new(stream.Decoder.Text);

    /// <summary>
    /// Endpoints here are worked out from the tone decoder's loud and quiet 10 ms frames instead of
    /// from the engine's speech decoding.
    /// </summary>
    public bool IsEndpoint(OnlineStream stream)
    {
        if (_config.EnableEndpoint == 0) return false;
        var d = stream.Decoder;
        var quiet = d.TrailingQuietFrames / 100f;
        var silenceRule = d.Text.Length > 0 ? _config.Rule2MinTrailingSilence : _config.Rule1MinTrailingSilence;
        return quiet >= silenceRule || d.Frames / 100f >= _config.Rule3MinUtteranceLength;
    }

    public void Dispose() { }
}
