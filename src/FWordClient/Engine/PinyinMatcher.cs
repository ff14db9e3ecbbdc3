/*
 * Scores how closely a syllable sequence contains a keyword by pinyin sound. SyllableSim strips
 * tones, splits initial and final, credits fuzzy pairs, falls back to edit distance, and caps
 * same-sound different-tone pairs. Match tries every start position and, for each later keyword
 * syllable, takes the first close-enough input syllable within the allowed gap, keeping the best
 * score. A result below the threshold is returned as 0, so callers treat any positive value as a
 * hit.
 */
namespace FWordClient.Engine;

/// <summary>
/// 模糊拼音匹配:按声母/韵母/声调分别计算两个音节的相近度,
/// 再用滑动窗口 + 间隔容忍在输入音节序列里查找关键词。
/// 参数见 <see cref="MatcherOptions"/>:单音节最低分、声调不一致封顶、短词至少一个音节完全一致、间隔衰减。
/// </summary>
internal static class PinyinMatcher
{
    /// <summary>声母表:双字母声母 zh/ch/sh 必须排在 z/c/s 前面,保证最长前缀优先。</summary>
    private static readonly string[] Initials =
        { "zh", "ch", "sh", "b", "p", "m", "f", "d", "t", "n", "l", "g", "k", "h", "j", "q", "x", "z", "c", "s", "r", "y", "w" };

    /// <summary>模糊声母对(平翘舌、鼻边音、f/h、l/r、k/g)。</summary>
    private static readonly string[,] FuzzyInitials =
    {
        { "z", "zh" }, { "c", "ch" }, { "s", "sh" },
        { "n", "l" }, { "f", "h" }, { "l", "r" }, { "k", "g" },
    };

    /// <summary>模糊韵母对(前后鼻音等)。</summary>
    private static readonly string[,] FuzzyFinals =
    {
        { "an", "ang" }, { "en", "eng" }, { "in", "ing" }, { "uan", "uang" }, { "ian", "iang" },
        { "ui", "uei" }, { "un", "ong" }, { "o", "uo" }, { "e", "ei" },
    };

    /// <summary>声调不一致时相似度上限(默认 0.6)。可被 <c>toneCap</c> 参数覆盖。</summary>
    public const double DefaultToneCap = 0.6;

    /// <summary>把去声调音节切分为声母/韵母(按声母表前缀匹配,找不到则声母为空)。</summary>
    private static void SplitSyllable(string syl, out string ini, out string fin)
    {
        // Initials are tried in table order and the first prefix wins: "zhi" splits as zh + i,
        // while "an" has no initial and stays whole as the final. y and w count as initials here.
        foreach (var candidate in Initials)
        {
            if (syl.StartsWith(candidate))
            {
                ini = candidate;
                fin = syl[candidate.Length..];
                return;
            }
        }
        ini = string.Empty;
        fin = syl;
    }

    /// <summary>在相似度表里查这一对是否为模糊对(不分先后)。</summary>
    private static bool IsFuzzyPair(string a, string b, string[,] table)
    {
        // The lookup ignores order, so (zh, z) matches the (z, zh) row.
        for (int i = 0; i < table.GetLength(0); i++)
            if ((a == table[i, 0] && b == table[i, 1]) || (a == table[i, 1] && b == table[i, 0])) return true;
        return false;
    }

    /// <summary>两字符串的编辑距离(DP,音节短所以便宜)。</summary>
    private static int EditDistance(string a, string b)
    {
        // Levenshtein table: d[i, j] is the cost of turning a's first i chars into b's first j;
        // "zi" to "zhi" costs 1.
        var d = new int[a.Length + 1, b.Length + 1];
        for (int i = 0; i <= a.Length; i++) d[i, 0] = i;
        for (int j = 0; j <= b.Length; j++) d[0, j] = j;
        for (int i = 1; i <= a.Length; i++)
            for (int j = 1; j <= b.Length; j++)
                d[i, j] = Math.Min(Math.Min(d[i - 1, j] + 1, d[i, j - 1] + 1), d[i - 1, j - 1] + (a[i - 1] == b[j - 1] ? 0 : 1));
        return d[a.Length, b.Length];
    }

    /// <summary>拼音末尾数字 1–5 为声调;没有则声调为 0。</summary>
    private static void SplitTone(string syl, out string baseSyl, out int tone)
    {
        // Only a trailing digit 1 to 5 counts: "zhi1" gives zhi and 1, while "zhi" gives tone 0,
        // which SyllableSim treats as unknown.
        char last = syl.Length > 0 ? syl[^1] : '\0';
        if (last >= '1' && last <= '5')
        {
            baseSyl = syl[..^1];
            tone = last - '0';
            return;
        }
        baseSyl = syl;
        tone = 0;
    }

    /// <summary>去掉声调后两音节的相似度:声母/韵母加权分与编辑距离兜底分取大。</summary>
    private static double TonelessSim(string a, string b)
    {
        if (a == b) return 1.0;
        SplitSyllable(a, out var aIni, out var aFin);
        SplitSyllable(b, out var bIni, out var bFin);
        // Example, "zi" against "zhi": z/zh is a fuzzy pair (0.8) and both finals are "i" (1.0),
        // so weighted is 0.9. Edit similarity is (1 - 1/3) × 0.6 = 0.4, so 0.9 wins.
        var iniSim = aIni == bIni ? 1.0 : IsFuzzyPair(aIni, bIni, FuzzyInitials) ? 0.8 : 0.0;
        var finSim = aFin == bFin ? 1.0 : IsFuzzyPair(aFin, bFin, FuzzyFinals) ? 0.8 : 0.0;
        // 声母、韵母各占一半
        var weighted = 0.5 * iniSim + 0.5 * finSim;
        // 编辑距离兜底:不在模糊表里的相近音节也能拿到部分分(上限 DefaultToneCap)
        var maxLen = Math.Max(a.Length, b.Length);
        var editSim = maxLen == 0 ? 0 : (1.0 - (double)EditDistance(a, b) / maxLen) * DefaultToneCap;
        return Math.Max(weighted, editSim);
    }

    /// <summary>两音节去掉声调后是否完全一致(短词硬规则用)。</summary>
    private static bool IsExactSyllable(string a, string b)
    {
        // Tones are dropped before comparing, so "ma1" and "ma3" count as exact here.
        SplitTone(a, out var aSyl, out _);
        SplitTone(b, out var bSyl, out _);
        return aSyl == bSyl;
    }

    /// <summary>
    /// 两音节相似度 0~1:取去声调部分的相似度;同音不同调时封顶 <paramref name="toneCap"/>。
    /// <paramref name="useTone"/> 为 false 时忽略声调比较(仅比较声母+韵母)。
    /// </summary>
    public static double SyllableSim(string a, string b, bool useTone = true, double toneCap = DefaultToneCap)
    {
        SplitTone(a, out var aSyl, out var aTone);
        SplitTone(b, out var bSyl, out var bTone);
        double simBase = TonelessSim(aSyl, bSyl);
        // Only identical bases with two known, differing tones are capped. "ma1" against "ma3"
        // gives min(1.0, 0.6) = 0.6, which still clears the default MinSyllable of 0.55.
        return (useTone && aSyl == bSyl && aTone != 0 && bTone != 0 && aTone != bTone)
            ? Math.Min(simBase, toneCap) : simBase;
    }

    /// <summary>
    /// 把输入音节序列与单个关键词的音节序列做模糊匹配(滑动窗口 + 间隔容忍):
    /// 1. 以输入中每个与关键词首音节相似度 >= MinSyllable 的位置为起点;
    /// 2. 依次向后查找其余关键词音节,每个最多跳过 maxGap 个输入音节;短词可要求至少 1 个音节完全一致;
    /// 3. 得分 = (相似度均值,或无完全一致音节时的相似度连乘) × GapPenalty^跳过音节总数;
    /// 4. 取各起点最高分,>= threshold 即视为命中并返回该分,否则返回 0。
    /// </summary>
    public static double Match(IReadOnlyList<string> input, IReadOnlyList<string> keyword, double threshold = 0.75, bool useTone = true, MatcherOptions? options = null, int? maxGapOverride = null)
    {
        if (keyword == null || keyword.Count == 0) return 0;
        var o = (options ?? MatcherOptions.Default).Effective();
        // An explicit maxGapOverride replaces the short/long choice from the options.
        var maxGap = maxGapOverride ?? o.MaxGapFor(keyword.Count);
        // With default options, keywords of 1 or 2 syllables need at least one exact syllable.
        bool needsExact = o.ShortWordNeedsExact && keyword.Count <= o.ShortWordSyllables;
        double best = 0;
        for (int start = 0; start < input.Count; start++)
        {
            var firstSim = SyllableSim(input[start], keyword[0], useTone, o.ToneCap);
            if (firstSim < o.MinSyllable) continue;                 // 首音节不够像则跳过
            double total = firstSim;                                 // 相似度累加
            double multProduct = firstSim;                           // 相似度连乘(MultiplyWhenNoExact 用)
            int exactCount = IsExactSyllable(input[start], keyword[0]) ? 1 : 0;
            int inputPos = start + 1;
            int gapUsed = 0;
            bool ok = true;
            for (int kwIdx = 1; kwIdx < keyword.Count; kwIdx++)
            {
                int foundInput = -1;
                double foundSim = 0;
                // The first input syllable within the gap that reaches MinSyllable is taken, not
                // the most similar one. inputPos then moves past it, so keyword syllables match in
                // order and no input syllable is reused.
                for (int gap = 0; gap <= maxGap && inputPos + gap < input.Count; gap++)
                {
                    var sim = SyllableSim(input[inputPos + gap], keyword[kwIdx], useTone, o.ToneCap);
                    if (sim >= o.MinSyllable)
                    {
                        foundInput = inputPos + gap;
                        foundSim = sim;
                        // Skips add up over all keyword syllables matched from this start.
                        gapUsed += gap;
                        break;
                    }
                }
                if (foundInput < 0) { ok = false; break; }
                if (IsExactSyllable(input[foundInput], keyword[kwIdx])) exactCount++;
                total += foundSim;
                multProduct *= foundSim;
                inputPos = foundInput + 1;
            }
            if (!ok) continue;
            if (needsExact && exactCount == 0) continue;             // 短词必须至少一个音节完全一致
            // Example, 3-syllable keyword: sims 1.0, 1.0 and 0.9 with one skip give (2.9 / 3) ×
            // 0.85 ≈ 0.82. With no exact syllable and sims of 0.9 each, the product 0.729 is used
            // instead and fails a 0.75 threshold.
            var score = (o.MultiplyWhenNoExact && exactCount == 0 ? multProduct : total / keyword.Count)
                        * Math.Pow(o.GapPenalty, gapUsed);
            if (score > best) best = score;
        }
        return best >= threshold ? best : 0;
    }
}
