using FWordClient.Config;

namespace FWordClient.Alert;

/// <summary>
/// 命中提醒:屏幕四边泛光(置顶半透明、渐隐)、卡片弹窗、提示音,按设置重复若干次。
/// 只在 UI 线程调用。
/// </summary>
internal static class AlertManager
{
    private const int CardWidth = 340;
    private const int CardHeight = 120;
    private static readonly List<System.Windows.Forms.Timer> Repeats = new();
    private static readonly List<Form> Showing = new();

    /// <summary>按设置提醒一次(及其重复),返回命中列表里显示的提醒方式。</summary>
    public static string Trigger(AppSettings settings, string keyword)
    {
        var way = WayText(settings);
        if (!settings.EnableGlow && !settings.EnablePopup && !settings.EnableSound) return way;
        Fire(settings, keyword);
        for (int i = 1; i < settings.AlertRepeatCount; i++)
        {
            var timer = new System.Windows.Forms.Timer { Interval = (int)Math.Max(1, i * settings.AlertRepeatIntervalSeconds * 1000) };
            timer.Tick += (_, _) =>
            {
                Drop(timer);
                Fire(settings, keyword);
            };
            Repeats.Add(timer);
            timer.Start();
        }
        return way;
    }

    internal static string WayText(AppSettings settings)
    {
        var ways = new List<string>();
        if (settings.EnableGlow) ways.Add("泛光");
        if (settings.EnablePopup) ways.Add("弹窗");
        if (settings.EnableSound) ways.Add("提示音");
        return ways.Count == 0 ? "仅记录" : string.Join("+", ways);
    }

    /// <summary>弹一张小广播卡片(右下角),标题 + 正文。</summary>
    public static void ShowCard(AlertRequest request) =>
        ShowCardForm(request.Title, request.Content, Color.FromArgb(52, 120, 219), "BottomRight", 10000);

    /// <summary>取消还没到点的重复提醒,并关掉正在显示的泛光与卡片。</summary>
    public static void CancelPending()
    {
        foreach (var timer in Repeats.ToArray()) Drop(timer);
        foreach (var form in Showing.ToArray()) form.Close();
    }

    private static void Drop(System.Windows.Forms.Timer timer)
    {
        timer.Stop();
        timer.Dispose();
        Repeats.Remove(timer);
    }

    private static void Fire(AppSettings settings, string keyword)
    {
        if (settings.EnableGlow) ShowGlow();
        if (settings.EnablePopup)
            ShowCardForm("检测到禁用词", keyword, Color.FromArgb(192, 57, 43), settings.AlertPosition, 4000);
        if (settings.EnableSound) System.Media.SystemSounds.Exclamation.Play();
    }

    /// <summary>屏幕四条边各一条置顶红色半透明窗,约 1.5 秒渐隐。</summary>
    private static void ShowGlow()
    {
        var b = Screen.PrimaryScreen!.Bounds;
        const int t = 14;
        foreach (var edge in new[]
                 {
                     new Rectangle(b.Left, b.Top, b.Width, t), new Rectangle(b.Left, b.Bottom - t, b.Width, t),
                     new Rectangle(b.Left, b.Top, t, b.Height), new Rectangle(b.Right - t, b.Top, t, b.Height),
                 })
        {
            var form = NewOverlay(edge, Color.FromArgb(230, 40, 40));
            form.Opacity = 0.75;
            var fade = new System.Windows.Forms.Timer { Interval = 50 };
            fade.Tick += (_, _) =>
            {
                form.Opacity -= 0.025;
                if (form.Opacity <= 0.05) form.Close();
            };
            form.FormClosed += (_, _) => fade.Dispose();
            Show(form);
            fade.Start();
        }
    }

    private static void ShowCardForm(string title, string content, Color accent, string position, int millis)
    {
        var wa = Screen.PrimaryScreen!.WorkingArea;
        int x = position switch
        {
            "TopCenter" => wa.Left + (wa.Width - CardWidth) / 2,
            _ => wa.Right - CardWidth - 12,
        };
        int y = position is "TopCenter" or "TopRight" ? wa.Top + 12 : wa.Bottom - CardHeight - 12;
        var card = NewOverlay(new Rectangle(x, y, CardWidth, CardHeight), Color.White);
        card.Controls.Add(new Panel { Dock = DockStyle.Left, Width = 6, BackColor = accent });
        var lblTitle = new Label
        {
            Text = title,
            Location = new Point(18, 10),
            Size = new Size(CardWidth - 28, 22),
            ForeColor = Color.FromArgb(90, 95, 100),
            Font = new Font("微软雅黑", 9.5f),
        };
        var lblContent = new Label
        {
            Text = content,
            Location = new Point(18, 36),
            Size = new Size(CardWidth - 28, CardHeight - 44),
            ForeColor = accent,
            Font = new Font("微软雅黑", 14f, FontStyle.Bold),
        };
        card.Controls.AddRange(new Control[] { lblTitle, lblContent });
        foreach (Control c in card.Controls) c.Click += (_, _) => card.Close();
        card.Click += (_, _) => card.Close();
        var life = new System.Windows.Forms.Timer { Interval = millis };
        life.Tick += (_, _) => card.Close();
        card.FormClosed += (_, _) => life.Dispose();
        Show(card);
        life.Start();
    }

    private static Form NewOverlay(Rectangle bounds, Color back) => new OverlayForm
    {
        FormBorderStyle = FormBorderStyle.None,
        StartPosition = FormStartPosition.Manual,
        Bounds = bounds,
        BackColor = back,
        TopMost = true,
        ShowInTaskbar = false,
    };

    private static void Show(Form form)
    {
        Showing.Add(form);
        form.FormClosed += (_, _) => Showing.Remove(form);
        form.Show();
    }

    /// <summary>显示时不抢焦点:坐席正在打字时提醒不能把输入框的焦点拿走。</summary>
    private sealed class OverlayForm : Form
    {
        protected override bool ShowWithoutActivation => true;
    }
}
