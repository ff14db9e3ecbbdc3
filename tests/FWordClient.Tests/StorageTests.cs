/*
 * Tests the client's storage against the private test home: the settings file, migrating a legacy
 * data folder, the keyword store, the clip recorder, the hit-log database and the run log. Most
 * tests write into their own fresh folder from NewDir. The tests that use the shared settings or
 * data paths first delete the file they check, so leftovers from earlier tests cannot decide the
 * result.
 */
using FWord.Contracts;
using FWordClient.Config;
using FWordClient.Storage;
using FWordClient.UI;
using NAudio.Wave;

namespace FWordClient.Tests;

public class StorageTests
{
    /// <summary>
    /// Each call creates a uniquely named folder under TestEnv.Home, so tests that write files
    /// never collide.
    /// </summary>
    private static string NewDir() => Directory.CreateDirectory(Path.Combine(TestEnv.Home, Guid.NewGuid().ToString("N"))).FullName;

    [Fact]
    public void FirstRunLoadWritesNothingAndSaveRoundTrips()
    {
        // Deleting first makes Load see a first run; Load must not create the file, while Save
        // must persist the change so a second Load reads 9.
        File.Delete(AppSettings.FilePath);
        var settings = AppSettings.Load();
        Assert.False(File.Exists(AppSettings.FilePath)); // Program decides first run from this
        settings.CooldownSeconds = 9;
        settings.Save();
        Assert.Equal(9, AppSettings.Load().CooldownSeconds);
    }

    [Fact]
    public void MigrateMovesLegacyDataWithoutOverwriting()
    {
        var old = NewDir();
        // With the current database gone, the legacy copy can move in, while the settings file
        // written below already exists and must win.
        File.Delete(Paths.InData("hits.db"));
        File.WriteAllText(Path.Combine(old, "hits.db"), "legacy db");
        Directory.CreateDirectory(Path.Combine(old, "logs", "d"));
        File.WriteAllText(Path.Combine(old, "config.json"), "legacy");
        File.WriteAllText(AppSettings.FilePath, "{}");

        Paths.MigrateFrom(old);

        Assert.Equal("legacy db", File.ReadAllText(Paths.InData("hits.db")));
        Assert.True(Directory.Exists(Paths.InData(Path.Combine("logs", "d"))));
        // The existing settings are kept and the legacy config.json stays in the old folder
        // instead of overwriting them.
        Assert.Equal("{}", File.ReadAllText(AppSettings.FilePath));
        Assert.True(File.Exists(Path.Combine(old, "config.json")));
    }

    [Fact]
    public void KeywordsSaveLoadAndActiveItems()
    {
        // Only the first item counts as active: the second is disabled and the third has a blank
        // word, yet Snapshot still holds all three.
        KeywordStore.Load().ReplaceAll(new List<KeywordItemDto>
        {
            new() { Word = "退款", Threshold = 0.8, MaxGap = 2 },
            new() { Word = "投诉", Enabled = false },
            new() { Word = " " },
        });
        var store = KeywordStore.Load();
        var active = Assert.Single(store.ActiveItems());
        Assert.Equal(new[] { "tui4", "kuan3" }, active.Syllables);
        Assert.Equal(2, active.MaxGap);
        Assert.Equal(3, store.Snapshot().Count);

        // Setting Word recomputes Syllables on the same object.
        active.Word = "投诉";
        Assert.Equal(new[] { "tou2", "su4" }, active.Syllables);

        // The keyword grid edits the objects in place: the snapshot before saving still holds the saved list.
        var before = store.Snapshot();
        store.Save();
        // Compared with the saved list, the edited entry no longer holds 退款, so the diff reports
        // it as deleted.
        Assert.Contains("删除 退款", KeywordDiff.Describe(before, store.Snapshot()));
    }

    [Fact]
    public void ClipPathReturnedAtOnceFileWrittenAfterPostAudio()
    {
        var dir = NewDir();
        using var rec = new ClipRecorder(dir, 0.5, 0.5);
        // At 16 kHz, 0.5 s is 8000 samples, so only the last 8000 of these 16000 are kept as
        // lead-in.
        rec.Push(new float[16000]); // ring keeps only the last 0.5 s
        // The path is relative to dir, built from the date and time, with the slash in the keyword
        // turned into an underscore.
        var rel = rec.RequestClip(new DateTime(2026, 1, 2, 3, 4, 5), "退/款");
        Assert.Equal("clips/2026-01-02/030405_退_款.wav", rel);
        var full = Path.Combine(dir, rel);

        // 4000 samples fall short of the 8000 needed after the hit, so no file yet; 6000 more
        // reach 10000 and the file is written.
        rec.Push(new float[4000]);
        Assert.False(File.Exists(full));
        rec.Push(new float[6000]);
        using var wav = new WaveFileReader(full);
        Assert.Equal(16000, wav.SampleCount); // 0.5 s before + 0.5 s after
        Assert.Equal(new WaveFormat(16000, 16, 1), wav.WaveFormat);
    }

    [Fact]
    public void HitLogPendingAndMarkUploaded()
    {
        var store = new HitLogStore(Path.Combine(NewDir(), "hits.db"));
        var time = new DateTime(2026, 3, 4, 5, 6, 7, DateTimeKind.Local);
        store.Add(new HitRecord { Time = time, Keyword = "a", Score = 0.9, AlertWay = "弹窗", Context = "x" });
        store.Add(new HitRecord { Time = time, Keyword = "b", Score = 1, AlertWay = "弹窗", Context = "y", ClipPath = "clips/b.wav" });

        // Pending lists records oldest first, while Recent lists them newest first.
        var pending = store.Pending(10);
        Assert.Equal(new[] { "a", "b" }, pending.Select(r => r.Keyword));
        store.MarkUploaded(new[] { pending[0].Id });

        Assert.Equal(1, store.PendingCount());
        var recent = store.Recent(10);
        Assert.Equal(new[] { "b", "a" }, recent.Select(r => r.Keyword));
        Assert.True(recent[1].Uploaded);
        Assert.Equal(time, recent[1].Time);
        Assert.Null(recent[1].ClipPath);
        Assert.Equal("clips/b.wav", recent[0].ClipPath);
    }

    [Fact]
    public void RunLogKeepsRecentDaysAndWritesErrorDetails()
    {
        var dir = NewDir();
        var logs = Directory.CreateDirectory(Path.Combine(dir, "logs")).FullName;
        // With two days kept, the log from three days ago is deleted and the one from two days ago
        // survives.
        var old = Path.Combine(logs, "run-" + DateTime.Today.AddDays(-3).ToString("yyyy-MM-dd") + ".log");
        var kept = Path.Combine(logs, "run-" + DateTime.Today.AddDays(-2).ToString("yyyy-MM-dd") + ".log");
        File.WriteAllText(old, "");
        File.WriteAllText(kept, "");

        RunLog.Init(dir, 2);
        RunLog.Error("写入失败", new IOException("磁盘已满"));
        var text = RunLog.ReadRecent(10);
        RunLog.Close();
        // After Close, further log calls write nothing to today's file.
        RunLog.Run("关闭后忽略");

        Assert.False(File.Exists(old));
        Assert.True(File.Exists(kept));
        Assert.Matches(@"(?m)^\d{4}-\d\d-\d\d \d\d:\d\d:\d\d \[错误\] 写入失败 — System.IO.IOException: 磁盘已满\r?$", text);
        Assert.DoesNotContain("关闭后忽略", File.ReadAllText(Path.Combine(logs, "run-" + DateTime.Today.ToString("yyyy-MM-dd") + ".log")));
    }
}
