/*
 * Checks engine rules in isolation: the near-field gate that passes only voices above a floor and
 * above a share of a decaying speaker level, the VAD segmenter's overlap after a forced cut, the
 * pinyin matcher's scores for tones, skipped syllables and short words, and the channel text
 * AlertManager returns.
 */
using FWordClient.Alert;
using FWordClient.Config;
using FWordClient.Engine;

namespace FWordClient.Tests;

public class EngineRulesTests
{
    [Fact]
    public void Gate_follows_the_speaker_level_and_counts_gated_time()
    {
        var gate = new NearFieldGate(0.01, 0.5, releaseHalfLifeSec: 1.0);
        Assert.False(gate.Push(0.005, 0.1));          // under the floor
        Assert.True(gate.Push(0.2, 0.1));             // loud speech raises the level
        Assert.False(gate.Push(0.05, 0.1));           // far-field voice under 0.5 × level
        Assert.False(gate.Push(0.05, 0.1));
        // Two gated pushes of 0.1 s each add up to 0.2 s; a push that passes resets the count to
        // 0.
        Assert.Equal(0.2, gate.GatedSeconds, 3);
        for (int i = 0; i < 30; i++) gate.Push(0, 0.1); // the level decays back to the floor
        Assert.True(gate.Push(0.05, 0.1));
        Assert.Equal(0, gate.GatedSeconds);
    }

    [Fact]
    public void Segmenter_carries_the_tail_of_a_forced_cut_into_the_next_segment()
    {
        var settings = new AppSettings { MaxSegmentSeconds = 1, SegmentOverlapSeconds = 0.25 };
        using var segmenter = new VadSegmenter(settings);
        var speech = PipelineTests.Tones("连续不断地说话", 0, 0.8);
        var segments = segmenter.Push(speech);
        segments.AddRange(segmenter.Flush());

        Assert.True(segments.Count >= 2);
        var first = segments[0];
        // With MaxSegmentSeconds = 1 the cut lands at about 16000 samples, at most one 512-sample
        // window short; the next segment must start with the last 4000 samples, 0.25 s at 16 kHz,
        // of the first.
        Assert.True(first.Length >= 16000 - 512);
        var tail = first.Skip(first.Length - 4000).ToArray();
        Assert.Equal(tail, segments[1].Take(4000).ToArray());
    }

    [Theory]
    [InlineData("tui4 kuan3", 1.0)]                  // exact
    [InlineData("tui1 kuan3", 0.8)]                  // tone differs: capped at ToneCap
    [InlineData("tui4 a1 kuan3", 0.85)]              // one skipped syllable: × GapPenalty
    [InlineData("tuei4 guan3", 0)]                   // fuzzy pairs only: a short word needs one exact syllable
    [InlineData("tui4 a1 a1 kuan3", 0)]              // two skipped syllables: beyond MaxGapShort
    public void Matcher_scores_tones_gaps_and_short_words(string input, double expected)
    {
        // MaxGapShort = 1 lets one syllable sit inside the two-syllable keyword; two are refused.
        var score = PinyinMatcher.Match(input.Split(' '), new[] { "tui4", "kuan3" }, 0.75, true, new MatcherOptions { MaxGapShort = 1 });
        Assert.Equal(expected, score, 2);
    }

    [Fact]
    public void Alert_way_text_names_what_is_enabled()
    {
        var off = new AppSettings { EnableGlow = false, EnablePopup = false, EnableSound = false };
        Assert.Equal("仅记录", AlertManager.Trigger(off, "退款"));
        var all = new AppSettings { AlertRepeatCount = 3 };
        Assert.Equal("泛光+弹窗+提示音", AlertManager.Trigger(all, "退款"));
        // Trigger with AlertRepeatCount 3 leaves repeats pending; cancelling them keeps them from
        // running after the test ends.
        AlertManager.CancelPending();
    }
}
