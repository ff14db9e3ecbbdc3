using System.Drawing.Drawing2D;

namespace FWordClient.UI;

/// <summary>窗口 / 托盘的状态图标:灰色圆 = 已停止,绿色圆 = 监听中。代码绘制,只画一次。</summary>
internal static class StatusIcons
{
    private static Icon? _idle;
    private static Icon? _running;

    public static Icon Idle => _idle ??= Make(Color.FromArgb(150, 155, 160));

    public static Icon For(bool running) => running ? _running ??= Make(Color.FromArgb(39, 174, 96)) : Idle;

    private static Icon Make(Color color)
    {
        using var bmp = new Bitmap(32, 32);
        using (var g = Graphics.FromImage(bmp))
        using (var brush = new SolidBrush(color))
        {
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.Clear(Color.Transparent);
            g.FillEllipse(brush, 2, 2, 28, 28);
        }
        // The icon handle is independent of the bitmap; it is kept for the life of the process,
        // so it is never destroyed.
        return Icon.FromHandle(bmp.GetHicon());
    }
}
