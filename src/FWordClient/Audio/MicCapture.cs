using NAudio.Wave;

namespace FWordClient.Audio;

/// <summary>一块麦克风音频:16 kHz 单声道 float 样本及其 RMS。</summary>
internal sealed class AudioBlockEventArgs : EventArgs
{
    public float[] Samples { get; init; } = Array.Empty<float>();
    public double Rms { get; init; }
}

/// <summary>麦克风采集(NAudio WaveInEvent):16 kHz / 16 bit / 单声道,每 100 ms 一块。</summary>
internal sealed class MicCapture : IDisposable
{
    private WaveInEvent? _waveIn;

    /// <summary>在采集线程上触发。</summary>
    public event EventHandler<AudioBlockEventArgs>? BlockCaptured;
    /// <summary>录音因异常中止(设备拔出等)。</summary>
    public event EventHandler<Exception>? Failed;

    public static List<string> ListDevices()
    {
        var names = new List<string>();
        for (int n = 0; n < WaveIn.DeviceCount; n++)
            names.Add(WaveIn.GetCapabilities(n).ProductName);
        return names;
    }

    public void Start(int deviceIndex)
    {
        Stop();
        var waveIn = new WaveInEvent
        {
            DeviceNumber = deviceIndex,
            WaveFormat = new WaveFormat(16000, 16, 1),
            BufferMilliseconds = 100,
        };
        waveIn.DataAvailable += OnData;
        waveIn.RecordingStopped += (_, e) =>
        {
            if (e.Exception != null) Failed?.Invoke(this, e.Exception);
        };
        try
        {
            waveIn.StartRecording();
        }
        catch
        {
            waveIn.Dispose();
            throw;
        }
        _waveIn = waveIn;
    }

    private void OnData(object? sender, WaveInEventArgs e)
    {
        int count = e.BytesRecorded / 2;
        var samples = new float[count];
        double sum = 0;
        for (int i = 0; i < count; i++)
        {
            float s = BitConverter.ToInt16(e.Buffer, i * 2) / 32768f;
            samples[i] = s;
            sum += s * s;
        }
        BlockCaptured?.Invoke(this, new AudioBlockEventArgs { Samples = samples, Rms = count == 0 ? 0 : Math.Sqrt(sum / count) });
    }

    public void Stop()
    {
        if (_waveIn == null) return;
        _waveIn.StopRecording();
        _waveIn.Dispose();
        _waveIn = null;
    }

    public void Dispose() => Stop();
}
