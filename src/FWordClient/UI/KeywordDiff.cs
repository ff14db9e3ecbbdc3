/*
 * Compares two keyword lists by word to build a one-line change summary, and separately checks
 * whether a list from the management side equals the local one. Describe indexes both lists with
 * ByWord, then lists added, removed and changed words; Changes compares threshold, enabled flag,
 * tone sensitivity and maximum gap. SameAs compares position by position, so a list that is only
 * reordered counts as different there but yields no text from Describe.
 */
using System.Globalization;
using FWord.Contracts;

namespace FWordClient.UI;

/// <summary>词表改动的一行描述,如 "新增 a、b;删除 c;修改 d(阈值 0.75→0.8)";没有改动时为空串。</summary>
internal static class KeywordDiff
{
    public static string Describe(List<KeywordItemDto> before, List<KeywordItemDto>? after)
    {
        var old = ByWord(before);
        // A null new list counts as empty, so every old word is reported as deleted.
        var now = ByWord(after ?? new List<KeywordItemDto>());
        var added = now.Keys.Where(w => !old.ContainsKey(w)).ToList();
        var removed = old.Keys.Where(w => !now.ContainsKey(w)).ToList();
        var changed = new List<string>();
        // Changed words are reported in the order of the new list; added ones follow the new list
        // and removed ones the old list.
        foreach (var pair in now)
        {
            if (!old.TryGetValue(pair.Key, out var was)) continue;
            var what = Changes(was, pair.Value);
            if (what.Count > 0) changed.Add(pair.Key + "(" + string.Join(",", what) + ")");
        }

        var parts = new List<string>();
        if (added.Count > 0) parts.Add("新增 " + string.Join("、", added));
        if (removed.Count > 0) parts.Add("删除 " + string.Join("、", removed));
        if (changed.Count > 0) parts.Add("修改 " + string.Join("、", changed));
        // Adding x and disabling y gives "新增 x;修改 y(停用)"; when nothing differs there are no parts
        // and the result is "".
        return string.Join(";", parts);
    }

    /// <summary>按词索引;同一个词出现多次时取第一个。</summary>
    private static Dictionary<string, KeywordItemDto> ByWord(List<KeywordItemDto> items)
    {
        var map = new Dictionary<string, KeywordItemDto>();
        foreach (var item in items)
            if (!map.ContainsKey(item.Word)) map[item.Word] = item;
        return map;
    }

    private static List<string> Changes(KeywordItemDto a, KeywordItemDto b)
    {
        var list = new List<string>();
        if (a.Threshold != b.Threshold)
            list.Add("阈值 " + a.Threshold.ToString(CultureInfo.InvariantCulture) + "→" + b.Threshold.ToString(CultureInfo.InvariantCulture));
        if (a.Enabled != b.Enabled) list.Add(b.Enabled ? "启用" : "停用");
        if (a.ToneSensitive != b.ToneSensitive) list.Add(b.ToneSensitive ? "区分声调" : "不区分声调");
        if (a.MaxGap != b.MaxGap) list.Add("最大间隔 " + Gap(a.MaxGap) + "→" + Gap(b.MaxGap));
        return list;
    }

    private static string Gap(int? gap) => gap?.ToString() ?? "默认";
}

/// <summary>管理端下发的词表与本机是否一致(一致就不覆盖、不重启引擎)。</summary>
internal static class KeywordSyncPolicy
{
    /// <summary>同样的词、同样的参数、同样的顺序;null 视为空表。</summary>
    public static bool SameAs(List<KeywordItemDto>? items, List<KeywordItemDto> snapshot)
    {
        // A null list is treated as empty, so null matches an empty snapshot and differs from any
        // non-empty one.
        items ??= new List<KeywordItemDto>();
        if (items.Count != snapshot.Count) return false;
        for (int i = 0; i < items.Count; i++)
        {
            KeywordItemDto a = items[i], b = snapshot[i];
            if (a.Word != b.Word || a.Threshold != b.Threshold || a.Enabled != b.Enabled
                || a.ToneSensitive != b.ToneSensitive || a.MaxGap != b.MaxGap)
                return false;
        }
        return true;
    }
}
