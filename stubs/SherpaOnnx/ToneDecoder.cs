// Stand-in for sherpa-onnx's speech recognition (no model can be had here): decodes a tone code
// instead of speech. Each UTF-16 code unit is four 60 ms sine tones, one per hex digit (high digit
// first), digit d at 600 + 100·d Hz, each followed by 20 ms of silence. See tonewav.py.
using System.Text;

namespace SherpaOnnx;

internal sealed class ToneDecoder
{
    public const int SampleRate = 16000;
    private const int FrameSize = 160; // 10 ms
    private const double LoudRms = 0.005;
    private static readonly double[] Coeffs =
        Enumerable.Range(0, 16).Select(d => 2 * Math.Cos(2 * Math.PI * (600 + 100 * d) / SampleRate)).ToArray();

    private readonly List<float> _samples = new();
    private readonly int[] _votes = new int[16];
    private readonly StringBuilder _text = new();
    private int _run, _digits, _code;
    private bool _finishPending;

    public string Text => _text.ToString();
    public int Frames { get; private set; }
    public int TrailingQuietFrames { get; private set; }
    public bool IsReady => _samples.Count >= FrameSize || _finishPending;

    public void Accept(int sampleRate, float[] samples)
    {
        if (sampleRate != SampleRate) throw new ArgumentException($"只支持 {SampleRate} Hz 音频", nameof(sampleRate));
        _samples.AddRange(samples);
    }

    /// <summary>After this, the next <see cref="Decode"/> also completes the last partial frame and tone.</summary>
    public void InputFinished() => _finishPending = true;

    public void Decode()
    {
        if (_finishPending && _samples.Count % FrameSize != 0)
            _samples.AddRange(new float[FrameSize - _samples.Count % FrameSize]);
        var frames = _samples.Count / FrameSize;
        for (var i = 0; i < frames; i++) ProcessFrame(i * FrameSize);
        _samples.RemoveRange(0, frames * FrameSize);
        if (_finishPending) EndTone();
        _finishPending = false;
    }

    private void ProcessFrame(int offset)
    {
        Frames++;
        double energy = 0;
        for (var i = 0; i < FrameSize; i++) energy += _samples[offset + i] * _samples[offset + i];
        if (Math.Sqrt(energy / FrameSize) < LoudRms)
        {
            TrailingQuietFrames++;
            EndTone();
            return;
        }
        TrailingQuietFrames = 0;
        _run++;
        int best = 0;
        double bestPower = -1;
        for (var d = 0; d < 16; d++)
        {
            double s1 = 0, s2 = 0, c = Coeffs[d];
            for (var i = 0; i < FrameSize; i++)
            {
                var s = _samples[offset + i] + c * s1 - s2;
                s2 = s1;
                s1 = s;
            }
            var power = s1 * s1 + s2 * s2 - c * s1 * s2;
            if (power > bestPower) { bestPower = power; best = d; }
        }
        _votes[best]++;
    }

    private void EndTone()
    {
        if (_run >= 2)
        {
            var digit = Array.IndexOf(_votes, _votes.Max());
            _code = _code * 16 + digit;
            if (++_digits == 4)
            {
                _text.Append((char)_code);
                _digits = _code = 0;
            }
        }
        _run = 0;
        Array.Clear(_votes, 0, _votes.Length);
    }
}
