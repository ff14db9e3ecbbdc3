/*
 * Shows the most recent run log lines, at most 2000 of them, in a read-only box. A copy button
 * puts the environment summary followed by the same lines on the clipboard. The lines are read
 * once when the form is built and are not refreshed while it is open.
 */
using FWordClient.Config;
using FWordClient.Storage;

namespace FWordClient.UI;

/// <summary>运行日志窗口:显示最近的运行日志,"一键复制"连同环境摘要一起复制,方便发给技术支持。</summary>
internal class RunLogForm : Form
{
    private const int MaxLines = 2000;

    public RunLogForm(Func<string> envSummary)
    {
        Text = AppInfo.Name + " — 运行日志";
        ClientSize = new Size(820, 560);
        StartPosition = FormStartPosition.CenterParent;
        Font = new Font("微软雅黑", 9.5f);
        MinimizeBox = false;
        ShowInTaskbar = false;

        // This snapshot is used both for display and for copying, so lines logged after the window
        // opens appear in neither.
        var log = RunLog.ReadRecent(MaxLines);
        var txt = new TextBox
        {
            Location = new Point(12, 12),
            Size = new Size(796, 490),
            Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right,
            Multiline = true,
            ReadOnly = true,
            ScrollBars = ScrollBars.Both,
            WordWrap = false,
            BackColor = Color.White,
            Font = new Font(FontFamily.GenericMonospace, 9f),
            Text = log.Length == 0 ? "(暂无运行日志)" : log,
        };
        // 最新的在最下面:打开时滚到末尾
        Shown += (_, _) =>
        {
            txt.SelectionStart = txt.TextLength;
            txt.ScrollToCaret();
        };

        var btnCopy = new Button { Text = "一键复制", Location = new Point(616, 514), Size = new Size(96, 32), Anchor = AnchorStyles.Bottom | AnchorStyles.Right };
        btnCopy.Click += (_, _) =>
        {
            // envSummary is called at click time, so the summary is current even though the log
            // text is the snapshot taken when the form was built.
            Clipboard.SetText(envSummary() + "\r\n" + log);
            btnCopy.Text = "已复制";
        };
        var btnClose = new Button { Text = "关闭", Location = new Point(718, 514), Size = new Size(90, 32), Anchor = AnchorStyles.Bottom | AnchorStyles.Right };
        btnClose.Click += (_, _) => Close();

        Controls.AddRange(new Control[] { txt, btnCopy, btnClose });
        // Setting CancelButton makes the Esc key close the window too.
        CancelButton = btnClose;
    }
}
