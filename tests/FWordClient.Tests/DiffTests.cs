/*
 * Pins down three UI helpers by example: KeywordDiff.Describe summarises a keyword list change as
 * added, removed and modified words; KeywordSyncPolicy.SameAs compares two lists field by field
 * and position by position; and SettingsDiff formats setting values and lists only the fields
 * whose text changed. Each test builds plain lists and checks the exact Chinese text.
 */
using System.Globalization;
using FWord.Contracts;
using FWordClient.UI;

namespace FWordClient.Tests;

public class DiffTests
{
    /// <summary>
    /// Defaults to threshold 0.75 and no gap, so each case changes only the field it names.
    /// </summary>
    private static KeywordItemDto K(string word, double threshold = 0.75, int? gap = null) => new() { Word = word, Threshold = threshold, MaxGap = gap };

    [Fact]
    public void KeywordDiffListsAddedRemovedChanged()
    {
        var before = new List<KeywordItemDto> { K("a"), K("b"), K("c") };
        var after = new List<KeywordItemDto> { K("a", 0.8), K("c", gap: 2), K("d"), K("e") };
        // The expected text orders added, removed, then modified, and writes a missing gap as 默认;
        // identical lists give an empty string, and a null new list removes every word.
        Assert.Equal("新增 d、e;删除 b;修改 a(阈值 0.75→0.8)、c(最大间隔 默认→2)", KeywordDiff.Describe(before, after));
        Assert.Equal("", KeywordDiff.Describe(before, new List<KeywordItemDto> { K("a"), K("b"), K("c") }));
        Assert.Equal("删除 a、b、c", KeywordDiff.Describe(before, null));
    }

    [Fact]
    public void SameAsNeedsSameFieldsInSameOrder()
    {
        var snapshot = new List<KeywordItemDto> { K("a"), K("b") };
        Assert.True(KeywordSyncPolicy.SameAs(new List<KeywordItemDto> { K("a"), K("b") }, snapshot));
        Assert.False(KeywordSyncPolicy.SameAs(new List<KeywordItemDto> { K("b"), K("a") }, snapshot));
        Assert.False(KeywordSyncPolicy.SameAs(new List<KeywordItemDto> { K("a"), K("b", gap: 1) }, snapshot));
        // A null list counts as equal to an empty one.
        Assert.True(KeywordSyncPolicy.SameAs(null, new List<KeywordItemDto>()));
    }

    [Fact]
    public void SettingsDiffShowsChangedFieldsInvariantly()
    {
        var culture = CultureInfo.CurrentCulture;
        // Under de-DE 0.01 would print as 0,01, so the expected dots show that Num formats
        // invariantly; finally restores the culture for later tests.
        CultureInfo.CurrentCulture = new CultureInfo("de-DE");
        try
        {
            var before = new List<SettingField> { new("门限", SettingsDiff.Num(0.01, 4)), new("弹窗", SettingsDiff.OnOff(true)), new("地址", "") };
            var after = new List<SettingField> { new("门限", SettingsDiff.Num(0.02, 4)), new("弹窗", SettingsDiff.OnOff(true)), new("地址", "http://x") };
            Assert.Equal(new[] { "门限: 0.0100 → 0.0200", "地址: (空) → http://x" }, SettingsDiff.Describe(before, after));
        }
        finally
        {
            CultureInfo.CurrentCulture = culture;
        }
    }
}
