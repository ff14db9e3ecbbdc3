// Stand-in for NAudio.WinMM's recording API (no winmm.dll / microphone here): the "microphone" is
// the 16 kHz mono 16-bit WAV file named by FWORD_MIC_WAV, played at real-time pace, then silence.
using System.Diagnostics;

namespace NAudio.Wave;

public struct WaveInCapabilities
{
    internal WaveInCapabilities(string productName) => ProductName = productName;

    public string ProductName { get; }
}

public static class WaveIn
{
    internal const string NoDevice = "没有可用的录音设备 (FWORD_MIC_WAV 未指向 WAV 文件)";

    internal static string? MicFile
    {
        get
        {
            var path = Environment.GetEnvironmentVariable("FWORD_MIC_WAV");
            return !string.IsNullOrEmpty(path) && File.Exists(path) ? path : null;
        }
    }

    /// <summary>
    /// Device 0 exists only while FWORD_MIC_WAV names an existing file; NAudio counts the
    /// computer's real input devices.
    /// </summary>
    public static int DeviceCount => MicFile == null ? 0 : 1;

    public static WaveInCapabilities GetCapabilities(int devNumber)
    {
        var file = MicFile;
        if (file == null || devNumber != 0) throw new InvalidOperationException(NoDevice);
        return new WaveInCapabilities($"WAV 麦克风({Path.GetFileName(file)})");
    }
}

public class WaveInEvent : IWaveIn
{
    private readonly ManualResetEvent _stop = new(false);
    private Thread? _thread;
    private int _stoppedRaised;

    public int DeviceNumber { get; set; }
    public WaveFormat WaveFormat { get; set; } = new(8000, 16, 1);
    public int BufferMilliseconds { get; set; } = 100;

    public event EventHandler<WaveInEventArgs>? DataAvailable;
    public event EventHandler<StoppedEventArgs>? RecordingStopped;

    public void StartRecording()
    {
        if (_thread is { IsAlive: true }) throw new InvalidOperationException("Already recording");
        var file = WaveIn.MicFile;
        if (file == null || DeviceNumber != 0) throw new InvalidOperationException(WaveIn.NoDevice);
        var reader = new WaveFileReader(file);
        var f = reader.WaveFormat;
        // NAudio opens a device in any format the device supports; this stub accepts only 16 kHz
        // 16-bit mono PCM, and the requested WaveFormat must match it.
        if (f.Encoding != WaveFormatEncoding.Pcm || f.SampleRate != 16000 || f.BitsPerSample != 16 || f.Channels != 1
            || WaveFormat.Encoding != WaveFormatEncoding.Pcm || WaveFormat.SampleRate != f.SampleRate
            || WaveFormat.BitsPerSample != f.BitsPerSample || WaveFormat.Channels != f.Channels)
        {
            reader.Dispose();
            throw new InvalidOperationException($"WAV 格式 {f} 不是 16 kHz 16 位单声道 PCM,或与请求的格式 {WaveFormat} 不符");
        }
        _stop.Reset();
        _stoppedRaised = 0;
        _thread = new Thread(() => Run(reader)) { IsBackground = true, Name = "WaveInEvent" };
        _thread.Start();
    }

    public void StopRecording()
    {
        var thread = _thread;
        if (thread == null) return;
        _stop.Set();
        if (thread != Thread.CurrentThread) thread.Join();
        _thread = null;
        // Unlike NAudio, this stub waits for the capture thread to end and raises RecordingStopped
        // on the caller's thread.
        RaiseStopped(null);
    }

    public void Dispose() => StopRecording();

    private void Run(WaveFileReader reader)
    {
        var align = WaveFormat.BlockAlign;
        var blockBytes = Math.Max(1, WaveFormat.AverageBytesPerSecond * BufferMilliseconds / 1000 / align) * align;
        var clock = Stopwatch.StartNew();
        WaveFileReader? source = reader;
        try
        {
            for (long n = 1; ; n++)
            {
                // Block n has been "recorded" once n buffer lengths of time have passed.
                var wait = n * BufferMilliseconds - clock.ElapsedMilliseconds;
                if (_stop.WaitOne((int)Math.Max(0, wait))) break;
                var buffer = new byte[blockBytes];
                var filled = 0;
                while (source != null && filled < blockBytes)
                {
                    var read = source.Read(buffer, filled, blockBytes - filled);
                    if (read > 0) { filled += read; continue; }
                    source.Dispose(); // end of file: the rest is silence
                    source = null;
                }
                DataAvailable?.Invoke(this, new WaveInEventArgs(buffer, blockBytes));
            }
        }
        catch (Exception e)
        {
            RaiseStopped(e);
        }
        finally
        {
            source?.Dispose();
        }
    }

    private void RaiseStopped(Exception? e)
    {
        if (Interlocked.Exchange(ref _stoppedRaised, 1) == 0) RecordingStopped?.Invoke(this, new StoppedEventArgs(e));
    }
}
