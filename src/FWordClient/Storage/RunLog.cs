/*
 * Writes categorised lines to a per-day log file and reads the latest ones back for display. Init
 * sets the logs folder and prunes old files. Run, Op, Server and Error all go through Write, which
 * opens the shared writer, or switches it to a new file when the date changes. Close disposes the
 * writer and clears the folder, so later writes and reads do nothing. One lock guards all of this
 * state, so any thread may log, read or close.
 */
using System.Globalization;
using System.Text;

namespace FWordClient.Storage;

/// <summary>
/// 运行日志:数据目录 logs 下每天一个文件(run-yyyy-MM-dd.log),一行一条
/// "时间 [运行|操作|管理端|错误] 内容",供技术支持排查。Init 之前、Close 之后的调用静默忽略。
/// </summary>
internal static class RunLog
{
    /// <summary>
    /// The one lock held by Init, Write, ReadRecent and Close around every use of _dir, _writer and
    /// _writerDay.
    /// </summary>
    private static readonly object Sync = new();
    /// <summary>
    /// Null before Init and after Close; Write and ReadRecent check this and return early.
    /// </summary>
    private static string? _dir;
    private static StreamWriter? _writer;
    /// <summary>
    /// The date of the file _writer has open; Write compares it with the current date to decide
    /// when to open the next day's file.
    /// </summary>
    private static DateTime _writerDay;

    /// <summary>打开日志目录 <paramref name="dir"/>\logs,并删除超过保留天数的旧日志(≤0 = 全部保留)。</summary>
    public static void Init(string dir, int retentionDays)
    {
        lock (Sync)
        {
            _dir = Path.Combine(dir, "logs");
            Directory.CreateDirectory(_dir);
            if (retentionDays <= 0) return;
            // With retentionDays 7, cutoff is seven days before today, so only files dated earlier
            // than that are deleted and the last eight days stay.
            var cutoff = DateTime.Today.AddDays(-retentionDays);
            // Substring(4) drops the "run-" prefix; a name whose rest is not exactly yyyy-MM-dd
            // fails TryParseExact and is kept.
            foreach (var file in Directory.GetFiles(_dir, "run-*.log"))
            {
                // The day comes from the file name, not the write time, so a file touched late
                // (e.g. copied) still ages by the day it covers.
                if (DateTime.TryParseExact(Path.GetFileNameWithoutExtension(file).Substring(4), "yyyy-MM-dd",
                        CultureInfo.InvariantCulture, DateTimeStyles.None, out var day) && day < cutoff)
                    File.Delete(file);
            }
        }
    }

    public static void Run(string text) => Write("运行", text);
    public static void Op(string text) => Write("操作", text);
    public static void Server(string text) => Write("管理端", text);

    /// <summary>错误:附异常的一行描述与堆栈(含内部异常)。</summary>
    public static void Error(string text, Exception? ex)
    {
        if (ex == null)
        {
            Write("错误", text);
            return;
        }
        var sb = new StringBuilder(text + " — " + Describe(ex));
        // The loop walks the outer exception and then each inner one. The outer one is already
        // described on the first line, so it adds only its stack trace; each inner one adds a "
        // ---> Type: message" line and then its own trace.
        for (var e = ex; e != null; e = e.InnerException)
        {
            if (e != ex) sb.Append("\r\n  ---> " + Describe(e));
            if (e.StackTrace != null) sb.Append("\r\n" + e.StackTrace.TrimEnd());
        }
        Write("错误", sb.ToString());
    }

    /// <summary>一行描述:"类型: 消息"。</summary>
    public static string Describe(Exception ex) => ex.GetType().FullName + ": " + ex.Message;

    public static void Close()
    {
        lock (Sync)
        {
            _writer?.Dispose();
            _writer = null;
            _dir = null;
        }
    }

    /// <summary>最近的日志行(今天的;不足 <paramref name="maxLines"/> 行时补上前一天的),最新的在最后。</summary>
    internal static string ReadRecent(int maxLines)
    {
        lock (Sync)
        {
            // Before Init or after Close there is nothing to read, so the result is the empty
            // string.
            if (_dir == null) return "";
            var lines = new List<string>();
            // Only today and yesterday are looked at, even if both together hold fewer than
            // maxLines lines.
            foreach (var day in new[] { DateTime.Today, DateTime.Today.AddDays(-1) })
            {
                var path = FileFor(_dir, day);
                if (!File.Exists(path)) continue;
                // The writer keeps today's file open, so read with shared access.
                using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                using var reader = new StreamReader(stream, Encoding.UTF8);
                var dayLines = new List<string>();
                while (reader.ReadLine() is { } line) dayLines.Add(line);
                // Yesterday is read second but its lines are older, so they go in front. With
                // maxLines 2000, 500 lines today and 3000 yesterday, this gives 3500 lines and the
                // trim below keeps the last 1500 of yesterday plus all of today.
                lines.InsertRange(0, dayLines);
                // If today's file alone reaches maxLines, yesterday's file is not read at all.
                if (lines.Count >= maxLines) break;
            }
            if (lines.Count > maxLines) lines.RemoveRange(0, lines.Count - maxLines);
            return string.Join("\r\n", lines);
        }
    }

    private static string FileFor(string dir, DateTime day) => Path.Combine(dir, "run-" + day.ToString("yyyy-MM-dd") + ".log");

    private static void Write(string category, string text)
    {
        lock (Sync)
        {
            if (_dir == null) return;
            var now = DateTime.Now;
            if (_writer == null || _writerDay != now.Date)
            {
                // A new file each day, also when the program runs past midnight.
                _writer?.Dispose();
                // Sharing ReadWrite lets ReadRecent, and other programs, open the file while it is
                // being written.
                var stream = new FileStream(FileFor(_dir, now), FileMode.Append, FileAccess.Write, FileShare.ReadWrite);
                // AutoFlush puts each line in the file at once, so ReadRecent sees it.
                // StreamWriter writes the BOM only at the start of a stream, so appending to an
                // existing file does not add a second one.
                _writer = new StreamWriter(stream, new UTF8Encoding(true)) { AutoFlush = true };
                _writerDay = now.Date;
            }
            // Each entry is the local time to the second, the category in brackets and the text,
            // ended with CRLF; multi-line error text stays within one entry.
            _writer.Write(now.ToString("yyyy-MM-dd HH:mm:ss") + " [" + category + "] " + text + "\r\n");
        }
    }
}
