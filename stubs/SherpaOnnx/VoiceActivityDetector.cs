// Stand-in for sherpa-onnx's Silero VoiceActivityDetector (no model can be had here): an energy
// detector over WindowSize-sample windows; a window is speech when its RMS >= Threshold × 0.02.
namespace SherpaOnnx;

public class SpeechSegment
{
    internal SpeechSegment(float[] samples) => Samples = samples;

    public float[] Samples { get; }
}

public class VoiceActivityDetector : IDisposable
{
    private readonly int _window, _minSilence, _minSpeech, _maxSpeech;
    private readonly double _rms;
    private readonly List<float> _pending = new();
    private readonly Queue<SpeechSegment> _done = new();
    private List<float>? _segment;
    private int _speechEnd, _silence;

    /// <summary>
    /// bufferSizeInSeconds is ignored here, while in sherpa-onnx it sizes the detector's internal
    /// sample buffer.
    /// </summary>
    public VoiceActivityDetector(VadModelConfig config, float bufferSizeInSeconds)
    {
        var c = config.SileroVad;
        ModelFiles.Require(c.Model);
        var rate = config.SampleRate > 0 ? config.SampleRate : 16000;
        _window = c.WindowSize > 0 ? c.WindowSize : 512;
        _rms = c.Threshold * 0.02;
        _minSilence = (int)(c.MinSilenceDuration * rate);
        _minSpeech = (int)(c.MinSpeechDuration * rate);
        _maxSpeech = (int)(c.MaxSpeechDuration * rate);
    }

    public void AcceptWaveform(float[] samples)
    {
        _pending.AddRange(samples);
        var windows = _pending.Count / _window;
        for (var w = 0; w < windows; w++) ProcessWindow(w * _window);
        _pending.RemoveRange(0, windows * _window);
    }

    public bool IsEmpty() => _done.Count == 0;
    public SpeechSegment Front() => _done.Peek();
    public void Pop() => _done.Dequeue();
    public void Flush() => EndSegment();
    /// <summary>
    /// Dispose does nothing here; the sherpa-onnx class frees its native detector.
    /// </summary>
    public void Dispose() { }

    private void ProcessWindow(int offset)
    {
        double energy = 0;
        for (var i = 0; i < _window; i++) energy += _pending[offset + i] * _pending[offset + i];
        var speech = Math.Sqrt(energy / _window) >= _rms;
        if (_segment == null)
        {
            if (!speech) return;
            _segment = new List<float>();
        }
        _segment.AddRange(_pending.GetRange(offset, _window));
        if (speech)
        {
            _speechEnd = _segment.Count;
            _silence = 0;
        }
        else if ((_silence += _window) >= _minSilence)
        {
            EndSegment();
            return;
        }
        if (_maxSpeech > 0 && _segment.Count >= _maxSpeech)
        {
            // Cut: emit everything so far; the next speech window starts a new segment.
            _speechEnd = _segment.Count;
            EndSegment();
        }
    }

    private void EndSegment()
    {
        if (_segment != null && _speechEnd >= _minSpeech)
            _done.Enqueue(new SpeechSegment(_segment.GetRange(0, _speechEnd).ToArray()));
        _segment = null;
        _speechEnd = _silence = 0;
    }
}
