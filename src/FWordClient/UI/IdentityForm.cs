/*
 * Modal dialog that asks for an operator name or staff number and stores it in the shared
 * settings. The layout is built in code from a running y offset, and first-run mode adds an intro
 * label and a taller window. Save trims the text, writes it to settings, persists them and reports
 * OK through Saved and DialogResult. Cancel leaves settings untouched.
 */
using System.Drawing;
using System.Windows.Forms;
using FWordClient.Config;

namespace FWordClient.UI;

internal class IdentityForm : Form
{
    private readonly AppSettings _settings;
    private TextBox _txtName = null!;
    public bool Saved { get; private set; }

    public IdentityForm(AppSettings settings, bool firstRun)
    {
        _settings = settings;
        Text = AppInfo.Name + " — 个人信息";
        ClientSize = new Size(420, firstRun ? 200 : 170);
        StartPosition = FormStartPosition.CenterScreen;
        Font = new Font("微软雅黑", 9.5f);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        ShowInTaskbar = false;

        // y is the top of the next row. On first run the rows sit at 16, 58 (textbox), 92 (hint)
        // and 138 (buttons); otherwise at 16, 50 and 90.
        int y = 16;
        if (firstRun)
        {
            Controls.Add(new Label { Text = "首次使用,请填写您的姓名或工号,方便管理员在后台识别这台电脑。", AutoSize = false, Location = new Point(16, y), Size = new Size(388, 36), ForeColor = Color.FromArgb(90, 95, 100) });
            y += 42;
        }
        Controls.Add(new Label { Text = "姓名或工号:", AutoSize = true, Location = new Point(16, y + 4) });
        // The name is capped at 30 characters, and a null OperatorName shows as empty.
        _txtName = new TextBox { Location = new Point(110, y), Width = 260, MaxLength = 30, Text = settings.OperatorName ?? "" };
        Controls.Add(_txtName);
        y += 34;
        Controls.Add(new Label { Text = "只填一项就行,比如「张三」或「工号 017」。此信息仅用于识别设备,不会被用于其他用途。", AutoSize = false, Location = new Point(16, y), Size = new Size(388, 34), ForeColor = Color.FromArgb(120, 125, 130) });
        y += firstRun ? 46 : 40;

        var btnSave = new Button { Text = "保存", Location = new Point(214, y), Size = new Size(80, 30) };
        // Saved is set only here, so a caller can tell a real save from closing by the title bar.
        // Empty input is still saved, as an empty string.
        btnSave.Click += (s, e) => { _settings.OperatorName = (_txtName.Text ?? "").Trim(); _settings.Save(); Saved = true; DialogResult = DialogResult.OK; Close(); };
        Controls.Add(btnSave);
        var btnCancel = new Button { Text = firstRun ? "以后再说" : "取消", Location = new Point(300, y), Size = new Size(96, 30) };
        btnCancel.Click += (s, e) => { DialogResult = DialogResult.Cancel; Close(); };
        Controls.Add(btnCancel);
        // Enter runs Save and Esc runs Cancel.
        AcceptButton = btnSave; CancelButton = btnCancel;
    }
}
