/*
 * Opens the real MainForm for each edition with its own hit log and 15 as the remaining trial
 * days, then checks the tab captions in order and that the title shows the stopped state with the
 * licence summary; only the enterprise edition adds 广播记录 and shows the trial.
 */
using FWordClient.Config;
using FWordClient.Storage;
using FWordClient.UI;

namespace FWordClient.Tests;

public class MainWindowTests
{
    [Theory]
    [InlineData("enterprise", "运行监控,关键词,授权,设置,命中日志,广播记录", "试用中(剩余 15 天)")]
    [InlineData("personal", "运行监控,关键词,授权,设置,命中日志", "未激活")]
    public void Main_window_opens_with_the_tabs_of_its_edition(string edition, string tabs, string licence)
    {
        var settings = new AppSettings { Edition = edition, OperatorNamePrompted = true };
        var hitLog = new HitLogStore(Path.Combine(TestEnv.Home, "ui-" + edition + ".db"));
        using var form = new MainForm(settings, new KeywordStore(), hitLog, 15);

        var pages = form.Controls.OfType<TabControl>().Single().TabPages.Cast<TabPage>();
        Assert.Equal(tabs, string.Join(",", pages.Select(p => p.Text)));
        Assert.Contains("已停止 · " + licence, form.Text);
    }
}
