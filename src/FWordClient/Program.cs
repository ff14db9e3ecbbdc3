/*
 * Starts the desktop client and runs it until the main window closes. A named mutex allows only
 * one running instance, and crash handlers are installed next. The trial check can then end
 * startup before data is migrated or settings are loaded. After that come loading settings and
 * keywords, starting the run log, writing first-run files, opening the hit-log store and pruning
 * old recordings and transcripts. Settings, keywords, the hit log and the trial result are all
 * passed into MainForm.
 */
using System.Threading;
using System.Windows.Forms;
using FWordClient.Config;
using FWordClient.Net;
using FWordClient.Storage;

namespace FWordClient;

internal static class Program
{
    [STAThread]
    private static void Main()
    {
        // `using var` holds the mutex until Main returns, so a second launch gets createdNew
        // false, shows the notice and exits.
        using var mutex = new Mutex(true, "FWordClient_SingleInstance", out bool createdNew);
        if (!createdNew)
        {
            MessageBox.Show("程序已在运行(见系统托盘)。", "已在运行", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        // CatchException sends UI-thread exceptions to ThreadException instead of ending the
        // process. Background-thread exceptions still reach AppDomain, where IsTerminating says
        // whether the process is going down.
        Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
        Application.ThreadException += (s, e) => OnCrash("界面线程未处理异常", e.Exception, false);
        AppDomain.CurrentDomain.UnhandledException += (s, e) =>
            OnCrash("后台线程未处理异常", e.ExceptionObject as Exception, e.IsTerminating);

        // 试用期检查:到期仍可启动(等待激活),系统时间被回拨则拒绝启动
        bool trialExpired = false;
        // Only Expired and ClockTampered change the flow. Any other state continues with
        // trialExpired false. An expired trial still starts so the main form can wait for
        // activation.
        switch (TrialGuard.Check(out int trialDaysLeft))
        {
            case TrialGuard.State.Expired:
                trialExpired = true;
                break;
            case TrialGuard.State.ClockTampered:
                MessageBox.Show("检测到系统时间异常(早于本机记录的最后运行时间)。\r\n请将系统时间校正为当前时间后重新启动。",
                    "系统时间异常", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
        }

        Paths.MigrateLegacyData();
        AppSettings settings = AppSettings.Load();
        if (!string.IsNullOrWhiteSpace(settings.BrandName))
            AppInfo.Name = settings.BrandName;
        KeywordStore keywords = KeywordStore.Load();

        // The run log uses the same retention days as the recording and transcript cleanup below.
        RunLog.Init(Paths.DataDir, settings.ClipRetentionDays);
        // Math.Max clamps a negative trial count, so -3 days left is logged as 0.
        RunLog.Run("启动 " + AppInfo.Name + " v" + DeviceIdentity.ClientVersion
            + " · 版本 " + settings.Edition
            + " · 数据目录 " + Paths.DataDir
            + " · 模型目录 " + settings.ResolveModelDir()
            + " · 引擎 " + (settings.UseSenseVoice ? "SenseVoice 非流式" : "14M 流式(回退)")
            + " · 试用剩余 " + Math.Max(0, trialDaysLeft) + " 天"
            + (trialExpired ? "(已到期,等待激活)" : ""));

        // First run means the settings file is missing. In that case the loaded defaults are
        // saved, so the next launch is not a first run. The keyword file is written separately
        // whenever it is absent.
        bool firstRun = !File.Exists(AppSettings.FilePath);
        if (firstRun)
            settings.Save();
        if (!File.Exists(KeywordStore.FilePath))
            keywords.Save();

        HitLogStore hitLog;
        // Auto-start is written only on first run. A failure is logged and startup continues.
        if (firstRun && settings.AutoStart)
        {
            try
            {
                AutoStart.Set(true);
            }
            catch (Exception ex)
            {
                RunLog.Error("首次启动写开机自启注册表项失败", ex);
            }
        }

        // The hit-log store is required: if it cannot open, the error is logged and shown, and
        // Main returns without the main form.
        try
        {
            hitLog = new HitLogStore();
        }
        catch (Exception ex)
        {
            RunLog.Error("本地日志数据库初始化失败", ex);
            MessageBox.Show("本地日志数据库初始化失败:" + ex.Message, "启动失败", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return;
        }

        // Each cleanup has its own try, so one failing neither skips the other nor stops startup.
        try
        {
            ClipRecorder.CleanupOlderThan(Paths.DataDir, settings.ClipRetentionDays);
        }
        catch (Exception ex)
        {
            RunLog.Error("清理过期录音失败", ex);
        }
        try
        {
            TranscriptLog.CleanupOlderThan(Paths.DataDir, settings.ClipRetentionDays);
        }
        catch (Exception ex)
        {
            RunLog.Error("清理过期识别日志失败", ex);
        }

        // Application.Run blocks until the main form closes; only then is the exit logged and the
        // log closed.
        Application.Run(new FWordClient.UI.MainForm(settings, keywords, hitLog, trialDaysLeft, trialExpired));
        RunLog.Run("程序退出");
        RunLog.Close();
    }

    /// <summary>
    /// Both steps swallow their own exceptions, so an error while reporting a crash cannot escape
    /// the handler. ex is null when the AppDomain object is not an Exception, and the dialog then
    /// shows a placeholder.
    /// </summary>
    private static void OnCrash(string what, Exception? ex, bool terminating)
    {
        try
        {
            RunLog.Error(what + (terminating ? "(进程即将结束)" : ""), ex);
        }
        catch
        {
        }
        try
        {
            MessageBox.Show(AppInfo.Name + "遇到未处理的错误:\r\n" + (ex?.Message ?? "(未知)")
                + "\r\n\r\n详情已记入运行日志(设置页 →「运行日志」→「一键复制」发给技术支持)。",
                "程序出错", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        catch
        {
        }
    }
}
