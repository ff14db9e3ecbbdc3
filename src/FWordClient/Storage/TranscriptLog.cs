/*
 * Writes one listening session's recognition results to a text file of its own, in a folder for
 * each day, and numbers the sessions by counting the files already there. The constructor picks
 * the path and writes a header line. Sentence, Gated and Empty format their lines and pass them to
 * Line, which, like Dispose, takes the instance lock so that calls from different threads do not
 * interleave. Old folders are removed through ClipRecorder.DeleteOlderThan.
 */
using System.Globalization;
using System.Text;

namespace FWordClient.Storage;

/// <summary>
/// 整句识别日志:每次监听一个 UTF-8 文本文件,数据目录 transcripts/yyyy-MM-dd/第N次_HHmmss.txt
/// (N = 当天第几次监听)。每行写完即落盘。
/// </summary>
internal sealed class TranscriptLog : IDisposable
{
    private readonly StreamWriter _writer;
    private readonly object _sync = new();

    public TranscriptLog(string dataDir, DateTime start)
    {
        var dir = Path.Combine(dataDir, "transcripts", start.ToString("yyyy-MM-dd"));
        Directory.CreateDirectory(dir);
        // The number is the count of matching files in today's folder plus one: with sessions 1 to
        // 3 there, the new file is 第4次.
        int n = Directory.GetFiles(dir, "第*次_*.txt").Length + 1;
        var path = Path.Combine(dir, "第" + n + "次_" + start.ToString("HHmmss") + ".txt");
        // BOM so that older Notepad versions open the Chinese text as UTF-8.
        _writer = new StreamWriter(path, true, new UTF8Encoding(true)) { AutoFlush = true };
        Line("=== 第 " + n + " 次监听,开始于 " + start.ToString("yyyy-MM-dd HH:mm:ss") + " ===");
    }

    /// <summary>一句识别结果;seconds &lt; 0(流式路径)显示 "—";hits 为命中的关键词。</summary>
    public void Sentence(int seq, DateTime time, double seconds, string text, List<string> hits) =>
        Line("#" + seq + " " + time.ToString("HH:mm:ss") + " (" + Duration(seconds) + ") " + text
            + (hits.Count > 0 ? "  [命中: " + string.Join("、", hits) + "]" : ""));

    /// <summary>被能量门拦下、未送识别的一段。</summary>
    public void Gated(DateTime time, double seconds, double rms, double threshold) =>
        Line("   " + time.ToString("HH:mm:ss") + " (" + Duration(seconds) + ") 音量不足未识别(RMS "
            + rms.ToString("0.0000", CultureInfo.InvariantCulture) + " < 门限 "
            + threshold.ToString("0.0000", CultureInfo.InvariantCulture) + ")");

    /// <summary>送了识别但结果为空的一段。</summary>
    public void Empty(DateTime time, double seconds) =>
        Line("   " + time.ToString("HH:mm:ss") + " (" + Duration(seconds) + ") 识别结果为空");

    public void Dispose()
    {
        // The lock makes Dispose wait for any line that is being written.
        lock (_sync) _writer.Dispose();
    }

    /// <summary>删除超过 days 天的识别日志和随之变空的日期目录(days ≤ 0 = 全部保留)。</summary>
    public static void CleanupOlderThan(string dataDir, int days) =>
        ClipRecorder.DeleteOlderThan(Path.Combine(dataDir, "transcripts"), days);

    /// <summary>
    /// A negative value gives a dash; 2.36 is formatted as "2.4s", with a decimal point whatever
    /// the system culture.
    /// </summary>
    private static string Duration(double seconds) =>
        seconds < 0 ? "—" : seconds.ToString("0.0", CultureInfo.InvariantCulture) + "s";

    private void Line(string text)
    {
        lock (_sync) _writer.WriteLine(text);
    }
}
