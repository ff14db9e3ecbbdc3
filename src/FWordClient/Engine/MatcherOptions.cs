/*
 * Holds the tuning values PinyinMatcher.Match reads. Effective returns a fixed looser rule set
 * when Legacy is set, and the instance's own values are then ignored.
 */
namespace FWordClient.Engine;

/// <summary>拼音模糊匹配参数(可由配置覆盖);Legacy=true 时改用旧版宽松规则。</summary>
internal class MatcherOptions
{
    /// <summary>短词(≤ ShortWordSyllables 音节)音节之间允许跳过的最大音节数。</summary>
    public int MaxGapShort { get; set; }

    /// <summary>true = 忽略其余参数,使用旧版宽松规则。</summary>
    public bool Legacy { get; set; }

    /// <summary>实际生效的参数(Legacy 时返回旧版规则)。</summary>
    internal MatcherOptions Effective() => Legacy ? LegacyRules : this;

    /// <summary>按关键词音节数取允许的最大间隔。</summary>
    internal int MaxGapFor(int syllableCount) => syllableCount > ShortWordSyllables ? MaxGapLong : MaxGapShort;

    /// <summary>单音节最低相似度,低于此值视为不匹配。</summary>
    public double MinSyllable { get; set; } = 0.55;

    /// <summary>声调不一致时相似度上限。</summary>
    public double ToneCap { get; set; } = PinyinMatcher.DefaultToneCap;

    /// <summary>不超过这么多音节的关键词算短词。</summary>
    public int ShortWordSyllables { get; set; } = 2;

    /// <summary>长词音节之间允许跳过的最大音节数。</summary>
    public int MaxGapLong { get; set; } = 3;

    /// <summary>每跳过一个音节的得分衰减系数。</summary>
    public double GapPenalty { get; set; } = 0.85;

    /// <summary>短词要求至少一个音节完全一致。</summary>
    public bool ShortWordNeedsExact { get; set; } = true;

    /// <summary>没有完全一致的音节时,得分改为各音节相似度连乘。</summary>
    public bool MultiplyWhenNoExact { get; set; } = true;

    /// <summary>
    /// Used by Match when no options are passed. MaxGapShort stays 0, so keywords of up to 2
    /// syllables must match consecutively, while longer ones may skip 3.
    /// </summary>
    internal static readonly MatcherOptions Default = new();

    /// <summary>
    /// In the legacy rules both gaps are 3, each skip costs 0.93, and short words need no exact
    /// syllable. MinSyllable and ToneCap keep their defaults.
    /// </summary>
    private static readonly MatcherOptions LegacyRules = new()
    {
        MaxGapShort = 3,
        MaxGapLong = 3,
        GapPenalty = 0.93,
        ShortWordNeedsExact = false,
        MultiplyWhenNoExact = false,
    };
}
