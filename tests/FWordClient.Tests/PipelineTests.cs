/*
 * Runs the detection pipeline end to end on a WAV file named by FWORD_MIC_WAV, once for each
 * recognizer path, and checks the transcripts, a single keyword hit with its score, level events,
 * the saved clip and the transcript log. Tones builds that audio: each character becomes four
 * tones, one per hex digit of its code from the top, each 960 samples (60 ms) long and followed by
 * 320 samples (20 ms) of silence, so one character lasts 320 ms.
 */
using System.Collections.Concurrent;
using FWordClient.Config;
using FWordClient.Engine;
using FWordClient.Storage;
using NAudio.Wave;

namespace FWordClient.Tests;

public class PipelineTests
{
    /// <summary>Speech in the tone code that the sherpa-onnx stand-in decodes (as stubs/SherpaOnnx/tonewav.py writes it).</summary>
    internal static float[] Tones(string text, double silenceBefore = 1.0, double silenceAfter = 0)
    {
        var samples = new List<float>(new float[(int)(16000 * silenceBefore)]);
        foreach (char c in text)
            for (int shift = 12; shift >= 0; shift -= 4)
            {
                // A digit d gives 600 + 100·d Hz, so 0 is 600 Hz and F is 2100 Hz, at amplitude
                // 0.3.
                int freq = 600 + 100 * ((c >> shift) & 0xF);
                for (int i = 0; i < 960; i++) samples.Add((float)(0.3 * Math.Sin(2 * Math.PI * freq * i / 16000)));
                samples.AddRange(new float[320]);
            }
        samples.AddRange(new float[(int)(16000 * silenceAfter)]);
        return samples.ToArray();
    }

    [Theory]
    [InlineData(true, "我们可以退款", 1.0)]   // SenseVoice path: VAD segments, literal match
    [InlineData(false, "我们可以推款", 0.8)]  // streaming path: pinyin match of a near-homophone
    public void Listening_recognizes_sentences_and_alerts_only_on_the_keyword(bool senseVoice, string hitSentence, double score)
    {
        var wav = Path.Combine(TestEnv.Home, "mic-" + senseVoice + ".wav");
        // A plain sentence first, then the hit sentence with 1 s of silence before and 1.8 s after
        // it.
        var audio = Tones("今天天气很好").Concat(Tones(hitSentence, 1.0, 1.8)).ToArray();
        using (var writer = new WaveFileWriter(wav, new WaveFormat(16000, 16, 1)))
            writer.WriteSamples(audio, 0, audio.Length);
        Environment.SetEnvironmentVariable("FWORD_MIC_WAV", wav);

        var settings = new AppSettings { UseSenseVoice = senseVoice, SaveClips = true, ClipPreSeconds = 1, ClipPostSeconds = 0.5, LogTranscripts = true };
        var keywords = new KeywordStore();
        keywords.Items.Add(new Keyword { Word = "退款" });
        keywords.Items.Add(new Keyword { Word = "投诉" });
        var texts = new ConcurrentQueue<string>();
        var hits = new ConcurrentQueue<HitEventArgs>();
        int levels = 0;
        using var pipeline = new DetectionPipeline(settings, keywords);
        pipeline.TextUpdated += (_, t) => texts.Enqueue(t);
        pipeline.Hit += (_, h) => hits.Enqueue(h);
        pipeline.LevelUpdated += (_, _) => Interlocked.Increment(ref levels);

        pipeline.Start();
        // audio.Length / 16 is the audio's length in milliseconds at 16 samples per ms; 500 ms
        // more gives the pipeline time to finish the last sentence.
        Thread.Sleep(audio.Length / 16 + 500);
        pipeline.Stop();

        Assert.Contains(texts, t => t.Contains("今天天气很好"));
        Assert.Contains(texts, t => t.Contains(hitSentence));
        var hit = Assert.Single(hits);
        Assert.Equal("退款", hit.Keyword);
        // The literal path scores 1.0, while the pinyin path matches 推款 to 退款 with a tone
        // difference, hence 0.8.
        Assert.Equal(score, hit.Score, 2);
        Assert.True(levels > 10);
        Assert.True(File.Exists(Paths.InData(hit.ClipPath!)));
        // The newest transcript holding the hit sentence must also hold the earlier sentence.
        var transcript = Directory.GetFiles(Paths.InData("transcripts"), "*", SearchOption.AllDirectories)
            .Select(File.ReadAllText).Last(t => t.Contains(hitSentence));
        Assert.Contains("今天天气很好", transcript);
    }

    [Fact]
    public void Missing_model_gives_a_readable_error_naming_the_file()
    {
        var settings = new AppSettings { UseSenseVoice = false, ModelDir = Path.Combine(TestEnv.Home, "no-model") };
        var ex = Assert.Throws<FileNotFoundException>(() => new DetectionPipeline(settings, new KeywordStore()).Start());
        // The model directory does not exist, and the error must name the encoder file.
        Assert.Contains("encoder-epoch-99-avg-1.int8.onnx", ex.Message);
    }
}
