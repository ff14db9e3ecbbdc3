using hyjiacan.py4n;

namespace FWordClient.Engine;

/// <summary>
/// 汉字 → 带数字声调的小写拼音音节序列（纯 C#，无 Python 依赖）。
/// 逐字用 py4n 的 Pinyin4Net.GetFirstPinyin 取首个读音，非汉字跳过。
/// </summary>
internal static class PinyinConverter
{
    /// <summary>把文本中的汉字转成拼音音节列表，非汉字跳过。</summary>
    public static string[] ToSyllables(string text)
    {
        var list = new List<string>();
        if (string.IsNullOrEmpty(text)) return list.ToArray();
        foreach (var ch in text)
        {
            // Characters without a reading are dropped, so the output can be shorter than the
            // input and positions no longer line up.
            if (!PinyinUtil.IsHanzi(ch)) continue;                 // 只接受汉字(标点/字母/数字全部丢掉)
            // Polyphonic characters always use their first reading, so context-dependent readings
            // are not considered.
            var pinyin = Pinyin4Net.GetFirstPinyin(ch, PinyinFormat.WITH_TONE_NUMBER | PinyinFormat.LOWERCASE); // 单字拼音，数字声调(如 "zhi1")
            if (!string.IsNullOrEmpty(pinyin)) list.Add(pinyin.Trim());
        }
        return list.ToArray();
    }
}
