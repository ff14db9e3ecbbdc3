/*
 * Builds the client's main window and connects the detection pipeline, the server agent with its
 * broadcast scheduler, the license guard and the local settings, keyword and hit-log stores. The
 * constructor builds the tabs and tray, copies settings into the controls, starts two UI timers
 * and calls RestartAgent, which recreates the agent/scheduler pair from the current server
 * address. License state comes either from the agent or, in the personal edition, from a direct
 * license service; OnLicenseChanged refreshes the UI and stops listening once commercial use is no
 * longer enabled. A user close only hides or minimizes the window; full teardown runs only when
 * _reallyExit is set or the close has another reason.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Text;
using FWordClient.Engine;
using FWordClient.Audio;
using FWordClient.Alert;
using FWordClient.Broadcast;
using FWordClient.Config;
using FWordClient.Net;
using FWordClient.Storage;
using FWord.Contracts;

namespace FWordClient.UI;

/// <summary>主窗口:麦克风监听、识别日志、设置、禁用词管理。关闭时按配置收进托盘。</summary>
internal class MainForm : Form
{
    /// <summary>
    /// Shared settings object: the agent, the pipeline and this form all read it, and every edit
    /// made here is persisted through _settings.Save.
    /// </summary>
    private readonly AppSettings _settings;
    private readonly KeywordStore _keywords;
    private readonly HitLogStore _log;
    /// <summary>
    /// Null whenever not listening: StartRun creates a fresh pipeline on each start and StopRun
    /// disposes and nulls it, which is why every running check tests both null and IsRunning.
    /// </summary>
    private DetectionPipeline? _pipeline;
    private NotifyIcon? _tray;
    /// <summary>
    /// Set only by the settings page's exit button and the tray's exit item; OnFormClosing reads it
    /// to choose between hiding the window and shutting down.
    /// </summary>
    private bool _reallyExit;
    private readonly int _trialDaysLeft;
    /// <summary>
    /// Combined with _settings.HasTrial in TrialActive; an expired trial also switches the banner
    /// and StartRun text to the trial-expired wording.
    /// </summary>
    private readonly bool _trialExpired;
    private readonly LicenseGuard _license;
    /// <summary>
    /// Assigned only in the constructor, so the edition is fixed for the window's lifetime; most
    /// license methods branch on this being non-null before looking at _agent.
    /// </summary>
    private readonly DirectLicenseService? _direct;   // 非空 = 个人版,授权直连授权服务器

    /// <summary>
    /// Step order matters: the guard and _direct must exist before BuildUi and RefreshLicenseUi
    /// read them, the controls must exist before LoadSettingsToUi writes them, and RestartAgent
    /// runs last while _pipeline is still null, so the agent starts with Listening false.
    /// </summary>
    public MainForm(AppSettings settings, KeywordStore keywords, HitLogStore log,
        int trialDaysLeft, bool trialExpired = false)
    {
        _settings = settings;
        _keywords = keywords;
        _log = log;
        _trialDaysLeft = trialDaysLeft;
        _trialExpired = trialExpired;
        _license = new LicenseGuard();
        // BeginSelfManaged runs before the first RefreshLicenseUi so the guard already describes
        // the self-managed state when the license page is first filled.
        if (settings.IsPersonal)
        {
            // 个人版没有管理端,授权直接找授权服务器
            _direct = new DirectLicenseService(settings.License);
            _license.BeginSelfManaged();
        }

        // The client size is fixed, with no resizing or maximizing, because every control below is
        // placed at hard-coded pixel positions that assume this area.
        ClientSize = new Size(780, 690);
        StartPosition = FormStartPosition.CenterScreen;
        Font = new Font("微软雅黑", 9.5f);
        FormBorderStyle = FormBorderStyle.FixedSingle;
        MaximizeBox = false;

        // BuildUi precedes BuildTray and both precede the refresh calls, since LoadSettingsToUi
        // and UpdateStatusVisuals dereference the non-nullable control fields without checks.
        BuildUi();
        BuildTray();

        LoadSettingsToUi();
        UpdateStatusVisuals();
        RefreshLicenseUi();

        // 每 10 分钟摸一次试用时间锚点
        _trialTimer = new System.Windows.Forms.Timer { Interval = 600_000 };
        _trialTimer.Tick += (_, _) => TrialGuard.Touch();
        _trialTimer.Start();

        // 录音留存状态(录制中 → 有 / 失败)低频刷新,不做文件监视
        _clipTimer = new System.Windows.Forms.Timer { Interval = 1000 };
        _clipTimer.Tick += (_, _) => RefreshClipStates();
        _clipTimer.Start();

        // With a blank ServerUrl this puts the guard into unmanaged mode and leaves _agent and
        // _scheduler null; otherwise it starts both.
        RestartAgent();

        if (_direct != null && _direct.IsConfigured)
        {
            // 启动时主动去授权服务器拿一次最新状态
            Shown += async (_, _) =>
            {
                try
                {
                    LicenseActionResponse result = await _direct.RefreshAsync();
                    if (IsDisposed) return;
                    if (result.Ok)
                    {
                        _license.ApplySelf(result.Status);
                        OnLicenseChanged();
                    }
                    else
                        RunLog.Run("启动核对授权未成功:" + result.ErrorCode);
                }
                catch (Exception ex) { RunLog.Error("启动核对授权失败", ex); }
            };
        }

        // 还没填过个人信息的员工,首次打开窗口时弹一次
        if (!_settings.OperatorNamePrompted && !_settings.IsPersonal)
            Shown += (_, _) => ShowIdentityDialog(firstRun: true);
    }

    /// <summary>
    /// Shows the modal identity dialog on the shared settings object, then reads its Saved flag and
    /// the possibly changed OperatorName; a saved name is pushed onto the live agent without
    /// restarting it.
    /// </summary>
    private void ShowIdentityDialog(bool firstRun)
    {
        using var dlg = new IdentityForm(_settings, firstRun);
        dlg.ShowDialog(this);
        // A first-run cancel still counts as asked: the flag is set and saved here, so the dialog
        // does not pop up again on the next start.
        if (firstRun && !_settings.OperatorNamePrompted)
        {
            // 没填就点了取消:也算问过一次了,别每次启动都弹
            _settings.OperatorNamePrompted = true;
            _settings.Save();
        }
        if (dlg.Saved)
        {
            RunLog.Op("填写个人信息" + (string.IsNullOrEmpty(_settings.OperatorName) ? "(已清空)" : ""));
            if (_agent != null) _agent.OperatorName = _settings.OperatorName ?? "";
        }
    }

    /// <summary>
    /// Tears down the scheduler and then the agent, and resets the per-connection state, before
    /// deciding between offline mode and a new connection; both callers (the constructor and the
    /// two address-save paths) rely on this to pick up a changed ServerUrl.
    /// </summary>
    private void RestartAgent()
    {
        _scheduler?.Stop();
        _scheduler = null;
        _agent?.Dispose();
        _agent = null;
        // Clearing _keywordsManaged makes the grid editable again until the new agent delivers a
        // word list; the 0 passed along only feeds the managed tip text, which the unmanaged
        // branch does not show.
        _keywordsManaged = false;
        ApplyKeywordPageMode(0);
        // Null means nothing has been logged for this connection yet, so SetServerState logs the
        // first state it sees, connected or not.
        _loggedServerConnected = null;

        // Null becomes empty and surrounding spaces are dropped, so an address of only spaces
        // counts as unconfigured and takes the offline branch.
        var url = (_settings.ServerUrl ?? "").Trim();
        if (url.Length == 0)
        {
            RunLog.Run("未配置管理端地址,离线运行");
            SetServerState("未配置管理端");
            _license.ApplyUnmanaged();
            RefreshLicenseUi();
            return;
        }
        RunLog.Run("连接管理端 " + url);

        _scheduler = new BroadcastScheduler();
        // The initial properties copy the current listening flag, license summary and operator
        // name so the agent's first reports match the UI before any change event fires.
        _agent = new ServerAgent(url, _log, _settings)
        {
            Listening = _pipeline != null && _pipeline.IsRunning,
            LicenseInfo = _license.SummaryText(TrialActive, _trialDaysLeft),
            OperatorName = _settings.OperatorName ?? "",
            License = _license,
        };
        // 授权信息一变化就刷新界面
        _agent.LicenseChanged += () =>
        {
            if (IsDisposed) return;
            BeginInvoke(new Action(OnLicenseChanged));
        };
        // The scheduler reads time only through these two delegates, which forward to the agent's
        // own clock methods.
        _scheduler.CorrectedNow = () => _agent.CorrectedNow();
        _scheduler.ServerUtcNow = () => _agent.ServerUtcNow();
        // 播出去就回报管理端
        _scheduler.Played += (id, mid, mode, firedUtc) =>
        {
            _agent.QueueAck(id, mid, mode, firedUtc);
        };
        // 本地「广播记录」:收到即记
        _scheduler.Broadcasted += (req, time) => AddBroadcastHistory(req, time);
        _agent.StatusChanged += text => SetServerState(text);
        _agent.DisplayNameChanged += name =>
        {
            // 客户端名称变化 ⇒ 标题栏同步更新
            UpdateStatusVisuals();
        };
        // A null plan is logged as 0 items and is still handed to SetPlan as it came.
        _agent.PlanUpdated += items =>
        {
            RunLog.Server("广播计划更新:" + (items?.Count ?? 0) + " 条");
            _scheduler.SetPlan(items);
        };
        _agent.MessageReceived += msg =>
        {
            _scheduler.EnqueueImmediate(msg);
        };
        _agent.KeywordsUpdated += (version, items) => ApplyServerKeywords(version, items);
        // The scheduler starts before the agent so it is already running when the agent's first
        // plan or message event arrives.
        _scheduler.Start();
        _agent.Start();
        SetServerState("正在连接管理端…");
    }

    /// <summary>
    /// Marks the keyword list as server-managed, then compares the server list with the local
    /// snapshot. Example: local v3 with 10 words, server v4 with 12 different words logs "v3 → v4,
    /// 10 → 12" plus the diff, replaces the store and restarts listening; a later v5 with the same
    /// content only logs a line. Either way the version is recorded and the grid is made read-only.
    /// </summary>
    private void ApplyServerKeywords(int version, List<KeywordItemDto> items)
    {
        if (IsDisposed) return;
        _keywordsManaged = true;

        if (!KeywordSyncPolicy.SameAs(items, _keywords.Snapshot()))
        {
            var detail = KeywordDiff.Describe(_keywords.Snapshot(), items);
            // _loggedKeywordVersion still holds the previous version at this point; it is updated
            // only at the end of the method.
            RunLog.Server("管理端下发词表 v" + _loggedKeywordVersion + " → v" + version
                + ",覆盖本机 " + _keywords.Snapshot().Count + " 个词为 " + (items?.Count ?? 0) + " 个"
                + (detail.Length > 0 ? ";" + detail : ""));
            _keywords.ReplaceAll(items);
            RefreshKeywordGrid();
            // Restarting a running pipeline is what makes it pick up the new words;
            // RestartIfRunning skips this under the SenseVoice engine.
            RestartIfRunning();
            // Re-checked because RestartIfRunning calls StopRun when the restart throws, leaving
            // _pipeline null.
            if (_pipeline != null && _pipeline.IsRunning)
                _lblStatus.Text = RunningStatusText();
        }
        else if (version != _loggedKeywordVersion)
        {
            RunLog.Server("管理端下发词表 v" + _loggedKeywordVersion + " → v" + version + ",内容与本机一致,未改动");
        }
        _loggedKeywordVersion = version;
        ApplyKeywordPageMode(version);
    }

    /// <summary>
    /// The binding wraps a new list of the store's items, so rows added or deleted in the grid do
    /// not change the store's own list until SaveKeywords copies them back.
    /// </summary>
    private void RefreshKeywordGrid()
    {
        if (_grid == null) return;
        _binding = new BindingList<Keyword>(new List<Keyword>(_keywords.Items));
        _grid.DataSource = _binding;
    }

    /// <summary>受管(收到过管理端下发的词表)= 只读;否则(个人版 / 未连管理端)= 可编辑。</summary>
    private void ApplyKeywordPageMode(int version)
    {
        // A no-op before BuildKeywordPage has run; afterwards the same managed flag drives the
        // read-only state, the add/delete rows, the save button and the tip.
        if (_grid == null || _btnSaveKeywords == null || _lblKeywordTip == null) return;
        _grid.ReadOnly = _keywordsManaged;
        _grid.AllowUserToAddRows = !_keywordsManaged;
        _grid.AllowUserToDeleteRows = !_keywordsManaged;
        _btnSaveKeywords.Enabled = !_keywordsManaged;
        if (_keywordsManaged)
        {
            _lblKeywordTip.ForeColor = Color.FromArgb(39, 132, 73);
            // The tip embeds the server's list version so the user can quote it to an
            // administrator.
            _lblKeywordTip.Text = "关键词由管理端统一下发(第 " + version + " 版),本机不可修改。\r\n需要增删改请联系管理员在管理端操作,改完约 30 秒内自动生效。";
        }
        else
        {
            _lblKeywordTip.ForeColor = Color.FromArgb(120, 125, 130);
            _lblKeywordTip.Text = LocalKeywordTip;
        }
    }

    /// <summary>
    /// Shows the agent's status text on the settings page. With a connected agent whose clock skew
    /// is at least 5 minutes a note is appended, e.g. a skew of -7.4 minutes appends "(本机时钟差 7
    /// 分钟)". The run log gets a line only when the connected flag changes, not on every status
    /// update.
    /// </summary>
    private void SetServerState(string text)
    {
        // In the personal edition _lblServerState is never created, so this always returns there,
        // including for the offline call in RestartAgent.
        if (_lblServerState == null || IsDisposed) return;   // 界面没建或已关 ⇒ 什么都不做
        var skew = _agent?.ClockSkew ?? TimeSpan.Zero;
        if (_agent != null && _agent.Connected && Math.Abs(skew.TotalMinutes) >= 5)
            text += "(本机时钟差 " + (int)Math.Abs(skew.TotalMinutes) + " 分钟)";
        var connected = _agent?.Connected == true;
        // _loggedServerConnected starts as null after each RestartAgent, so the first status of a
        // new agent is always logged.
        if (_agent != null && _loggedServerConnected != connected)
        {
            _loggedServerConnected = connected;
            RunLog.Run("管理端连接状态:" + text);
        }
        _lblServerState.Text = text;
        _lblServerState.ForeColor = (_agent != null && _agent.Connected)
            ? Color.FromArgb(39, 132, 73)
            : Color.FromArgb(120, 125, 130);
    }

    // ========================= 界面 =========================
    private void BuildUi()
    {
        _tabs = new TabControl { Dock = DockStyle.Fill };
        _tabs.TabPages.Add(BuildMonitorPage());
        _tabs.TabPages.Add(BuildKeywordPage());
        _licensePage = BuildLicensePage();
        _tabs.TabPages.Add(_licensePage);
        _tabs.TabPages.Add(BuildSettingsPage());
        _tabs.TabPages.Add(BuildLogPage());
        if (!_settings.IsPersonal)
            _tabs.TabPages.Add(BuildBroadcastPage());
        Controls.Add(_tabs);

        // The banner text is set by RefreshLicenseUi; the hand cursor and click handler make the
        // whole strip a shortcut to the license tab.
        _lblLicBanner = new Label
        {
            Dock = DockStyle.Fill,
            TextAlign = ContentAlignment.MiddleLeft,
            ForeColor = Color.White,
            Padding = new Padding(10, 0, 0, 0),
            Font = new Font("微软雅黑", 9.5f, FontStyle.Bold),
            Cursor = Cursors.Hand,
        };
        _lblLicBanner.Click += (_, _) => _tabs.SelectedTab = _licensePage;

        // Hidden at first; RefreshLicenseUi shows it whenever commercial use is not enabled. It is
        // added after the Fill-docked tabs so WinForms docks it first, reserving the top 34 pixels
        // instead of covering the tab headers.
        _pnlLicBanner = new Panel
        {
            Dock = DockStyle.Top,
            Height = 34,
            BackColor = Color.FromArgb(192, 57, 43),
            Visible = false,
        };
        _pnlLicBanner.Controls.Add(_lblLicBanner);
        Controls.Add(_pnlLicBanner);
    }

    // ========================= 授权页 =========================
    private bool TrialActive => _settings.HasTrial && !_trialExpired;
    private bool CommercialEnabled => _license.CommercialEnabled(TrialActive);

    /// <summary>
    /// Creates every license control, then branches on edition: the personal edition disposes the
    /// address row and shifts the remaining controls up, the managed edition adds everything as
    /// built. The field assignments are kept in both cases because RefreshLicenseUi and
    /// SetLicenseBusy dereference them.
    /// </summary>
    private TabPage BuildLicensePage()
    {
        var page = new TabPage("授权") { Padding = new Padding(12) };

        _lblLicState = new Label
        {
            Location = new Point(12, 12),
            Size = new Size(720, 26),
            Font = new Font("微软雅黑", 12f, FontStyle.Bold),
            Text = "正在读取授权状态…",
        };
        _lblLicDetail = new Label
        {
            Location = new Point(12, 42),
            Size = new Size(720, 60),
            ForeColor = Color.FromArgb(90, 95, 100),
        };

        // 管理端地址(授权要经过管理端,所以这里必须能填):
        // 个人版没有管理端,直连授权服务器 —— 没有地址输入,激活码就是全部接口
        var lblUrl = new Label { Text = "管理端地址:", Location = new Point(12, 112), AutoSize = true };
        _txtLicServerUrl = new TextBox { Location = new Point(100, 109), Size = new Size(300, 26) };
        _btnLicSaveUrl = new Button { Text = "保存并连接", Location = new Point(410, 108), Size = new Size(110, 28) };
        _btnLicSaveUrl.Click += (_, _) => SaveServerUrlFromLicensePage();
        var hintUrl = new Label
        {
            Location = new Point(100, 140),
            Size = new Size(620, 34),
            ForeColor = Color.FromArgb(120, 125, 130),
            Text = "形如 http://192.168.1.10:8080,由管理员提供。\r\n激活要经过管理端(它替本机连云端),所以这里必须先填对。",
        };

        // 激活码
        var lblCode = new Label { Text = "激 活 码:", Location = new Point(12, 190), AutoSize = true };
        _txtLicCode = new TextBox
        {
            Location = new Point(100, 187),
            Size = new Size(300, 26),
            CharacterCasing = CharacterCasing.Upper,
        };
        _btnActivate = new Button
        {
            Text = "立即激活",
            Location = new Point(410, 186),
            Size = new Size(110, 28),
            BackColor = Color.FromArgb(39, 132, 73),
            ForeColor = Color.White,
            FlatStyle = FlatStyle.Flat,
        };
        // The handlers await the task methods; each of those catches its own request exceptions
        // and shows them in a message box.
        _btnActivate.Click += async (_, _) => await ActivateAsync();

        _btnLicRefresh = new Button { Text = "刷新状态", Location = new Point(530, 186), Size = new Size(90, 28) };
        _btnLicRefresh.Click += async (_, _) => await RefreshLicenseAsync();

        _btnUnbind = new Button { Text = "解绑本机", Location = new Point(12, 232), Size = new Size(110, 28) };
        _btnUnbind.Click += async (_, _) => await UnbindAsync();

        _btnViewReleased = new Button { Text = "查看已释放的激活码", Location = new Point(130, 232), Size = new Size(160, 28) };
        _btnViewReleased.Click += async (_, _) => await ViewReleasedAsync();

        _txtReleasedCode = new TextBox
        {
            Location = new Point(12, 270),
            Size = new Size(400, 30),
            Font = new Font("Consolas", 13f),
            ReadOnly = true,
            Visible = false,
        };
        var btnCopy = new Button { Text = "复制", Location = new Point(420, 269), Size = new Size(70, 28), Visible = false };
        // The clipboard call is wrapped because it can throw when another process holds the
        // clipboard; the caption changes to "已复制" only after a successful copy.
        btnCopy.Click += (_, _) =>
        {
            if (_txtReleasedCode.Text.Length == 0) return;
            try { Clipboard.SetText(_txtReleasedCode.Text); btnCopy.Text = "已复制"; } catch { }
        };
        // The copy button mirrors the code box's visibility, and its caption is reset on every
        // show or hide so an earlier "已复制" never carries over.
        _txtReleasedCode.VisibleChanged += (_, _) =>
        {
            btnCopy.Visible = _txtReleasedCode.Visible;
            btnCopy.Text = "复制";
        };

        _lblLicHint = new Label
        {
            Location = new Point(12, 312),
            Size = new Size(720, 120),
            ForeColor = Color.FromArgb(120, 125, 130),
        };

        // Personal-edition layout: the address row and its two-line hint are dropped and a
        // single-line hint takes their place at y=106.
        if (_settings.IsPersonal)
        {
            // 个人版:没有管理端这条线,这一块不造出来(不是藏起来) ——
            // 没有可填的服务器地址,激活码直接发给授权服务器
            lblUrl.Dispose();
            _txtLicServerUrl.Dispose();
            _btnLicSaveUrl.Dispose();
            hintUrl.Dispose();
            // Nulling these fields tells RefreshLicenseUi and SetLicenseBusy that the address row
            // does not exist; both check for null before touching it.
            _txtLicServerUrl = null;
            _btnLicSaveUrl = null;
            hintUrl = new Label
            {
                Location = new Point(12, 106),
                Size = new Size(720, 18),
                ForeColor = Color.FromArgb(120, 125, 130),
                Text = "本机直接连授权服务器,输入激活码即可启用全部功能。",
            };

            // Shifting by 56 pixels moves the code row from y=190 to y=134, just below the new
            // hint that ends at 106+18=124; every control below moves by the same amount and keeps
            // its spacing.
            foreach (var control in new Control[] { lblCode, _txtLicCode, _btnActivate, _btnLicRefresh,
                         _btnUnbind, _btnViewReleased, _txtReleasedCode, btnCopy, _lblLicHint })
                control.Location = new Point(control.Location.X, control.Location.Y - 56);

            page.Controls.AddRange(new Control[]
            {
                _lblLicState, _lblLicDetail, hintUrl, lblCode, _txtLicCode, _btnActivate, _btnLicRefresh,
                _btnUnbind, _btnViewReleased, _txtReleasedCode, btnCopy, _lblLicHint,
            });
            return page;
        }

        page.Controls.AddRange(new Control[]
        {
            _lblLicState, _lblLicDetail,
            lblUrl, _txtLicServerUrl, _btnLicSaveUrl, hintUrl,
            lblCode, _txtLicCode, _btnActivate, _btnLicRefresh,
            _btnUnbind, _btnViewReleased, _txtReleasedCode, btnCopy, _lblLicHint,
        });
        return page;
    }

    /// <summary>授权页里填服务器地址,效果等同设置页的"管理端地址",两处共用同一份配置。</summary>
    private void SaveServerUrlFromLicensePage()
    {
        // The null-forgiving operator holds because the save button that calls this exists only
        // together with this text box.
        var url = (_txtLicServerUrl!.Text ?? "").Trim();
        if (url.Length > 0 && !url.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
            && !url.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            url = "http://" + url;   // 管理端填 IP 时自动补全协议
        var oldUrl = _settings.ServerUrl ?? "";
        _settings.ServerUrl = url;
        _settings.Save();
        RunLog.Op("管理端地址 " + (oldUrl.Length == 0 ? "(空)" : oldUrl) + " → " + (url.Length == 0 ? "(空)" : url) + "(在授权页修改)");
        if (_txtServerUrl != null) _txtServerUrl.Text = url;   // 设置页若已建则同步
        // RestartAgent runs before RefreshLicenseUi so the hint and buttons already reflect the
        // new agent, or the lack of one.
        RestartAgent();
        RefreshLicenseUi();
        MessageBox.Show(this,
            url.Length == 0 ? "已清空管理端地址,本机将完全离线运行。" : "已保存,正在连接管理端…\r\n连上后这一页会显示授权状态。",
            "管理端地址");
    }

    /// <summary>
    /// Checks its preconditions in order (a channel exists, a direct service is configured, a code
    /// was typed), then sends the code through the direct service or the agent and applies the
    /// returned status to the guard. On any failure the message comes from the response, or a
    /// fallback naming the channel, and the finally block always leaves the busy state.
    /// </summary>
    private async System.Threading.Tasks.Task ActivateAsync()
    {
        if (_direct == null && _agent == null)
        {
            MessageBox.Show(this, "还没有连接管理端。请先在上面填写管理端地址并保存。", "激活",
                MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        if (_direct != null && !_direct.IsConfigured)
        {
            MessageBox.Show(this, "这个版本没有配置授权服务,无法激活。请联系供应商。", "激活",
                MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        var code = (_txtLicCode!.Text ?? "").Trim();
        if (code.Length == 0)
        {
            MessageBox.Show(this, "请先输入激活码。", "激活");
            return;
        }

        SetLicenseBusy(true, _direct != null ? "正在连接授权服务器激活,请稍候…" : "正在激活,请稍候(管理端要连一次云端)…");
        try
        {
            // In the personal edition _direct is non-null and takes precedence; otherwise the
            // first check guarantees _agent is set, which justifies the null-forgiving operator.
            LicenseActionResponse? result = _direct != null
                ? await _direct.ActivateAsync(code)
                : await _agent!.ActivateAsync(code);
            if (result != null && result.Ok)
            {
                if (_direct != null)
                    _license.ApplySelf(result.Status);
                else
                    _license.Apply(result.Status, -1);
                RunLog.Run("激活成功");
                // The code box is cleared only on success, so a mistyped code can be corrected and
                // resubmitted.
                _txtLicCode.Text = "";
                OnLicenseChanged();
                MessageBox.Show(this, "激活成功,已恢复全部功能。", "激活", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            else
            {
                RunLog.Run("激活失败:" + (result?.ErrorCode ?? "无响应"));
                MessageBox.Show(this, result?.Message ?? (_direct != null ? "激活失败,授权服务器没有响应。" : "激活失败,管理端没有响应。"),
                    "激活", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }
        catch (Exception ex)
        {
            RunLog.Error("激活请求失败", ex);
            MessageBox.Show(this, (_direct != null ? "连接授权服务器失败:" : "连接管理端失败:") + ex.Message, "激活",
                MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        finally { SetLicenseBusy(false, ""); }
    }

    /// <summary>
    /// Returns silently when there is no channel, and only goes ahead after the Yes confirmation.
    /// On success the guard takes the new status and any released code is shown on the page before
    /// the final message, whose text depends on whether a code came back.
    /// </summary>
    private async System.Threading.Tasks.Task UnbindAsync()
    {
        if (_direct == null && _agent == null) return;
        const string msg =
            "确定解除本机授权吗?\r\n\r\n" +
            "解除后本机将停止禁用词检测,激活码会被释放出来,可以输入到另一台电脑上使用。\r\n\r\n" +
            "⚠\uFE0F 解绑必须联网完成(管理端要通知云端)。这样才能保证同一个激活码不会在两台机器上同时有效。";
        if (MessageBox.Show(this, msg, "解绑本机", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes)
            return;

        SetLicenseBusy(true, "正在解绑…");
        try
        {
            LicenseActionResponse? result = _direct != null ? await _direct.UnbindAsync() : await _agent!.UnbindAsync();
            if (result != null && result.Ok)
            {
                if (_direct != null)
                    _license.ApplySelf(result.Status);
                else
                    _license.Apply(result.Status, -1);
                RunLog.Run("已解绑本机授权");
                // ShowReleasedCode ignores an empty code, so the box only appears when the server
                // actually released one.
                ShowReleasedCode(result.ReleasedCode);
                OnLicenseChanged();
                MessageBox.Show(this, result.ReleasedCode.Length > 0
                    ? "已解绑。释放出来的激活码已显示在页面上,请复制后到新机器上使用。"
                    : "已解绑。",
                    "解绑", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            else
            {
                RunLog.Run("解绑失败:" + (result?.ErrorCode ?? "无响应"));
                MessageBox.Show(this, result?.Message ?? (_direct != null ? "解绑失败,授权服务器没有响应。" : "解绑失败,管理端没有响应。"),
                    "解绑", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }
        catch (Exception ex)
        {
            RunLog.Error("解绑请求失败", ex);
            MessageBox.Show(this, (_direct != null ? "连接授权服务器失败:" : "连接管理端失败:") + ex.Message, "解绑",
                MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        finally { SetLicenseBusy(false, ""); }
    }

    /// <summary>
    /// Asks the agent for this machine's released code and shows it in the read-only box; a failed
    /// or empty answer falls back to the response message or a fixed text. The button that calls
    /// this is only visible when an agent exists and the guard state is "released".
    /// </summary>
    private async System.Threading.Tasks.Task ViewReleasedAsync()
    {
        if (_agent == null) return;
        try
        {
            LicenseActionResponse? result = await _agent.ReleasedCodeAsync();
            if (result != null && result.Ok && result.ReleasedCode.Length > 0)
            {
                ShowReleasedCode(result.ReleasedCode);
                return;
            }
            MessageBox.Show(this, result?.Message ?? "本机当前没有可查看的已释放激活码。", "激活码");
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, "连接管理端失败:" + ex.Message, "激活码", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    /// <summary>
    /// The direct path applies a successful status itself and shows the message when the refresh
    /// fails; the agent path just awaits the agent's refresh, and OnLicenseChanged then redraws
    /// from whatever state the guard holds.
    /// </summary>
    private async System.Threading.Tasks.Task RefreshLicenseAsync()
    {
        if (_direct == null && _agent == null)
        {
            MessageBox.Show(this, "还没有连接管理端。", "授权");
            return;
        }
        SetLicenseBusy(true, _direct != null ? "正在与授权服务器核对…" : "正在与管理端核对…");
        try
        {
            if (_direct != null)
            {
                LicenseActionResponse result = await _direct.RefreshAsync();
                if (result.Ok)
                    _license.ApplySelf(result.Status);
                else
                    MessageBox.Show(this, result.Message, "授权", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            else
                await _agent!.RefreshLicenseAsync(true);
            OnLicenseChanged();
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, "刷新失败:" + ex.Message, "授权", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
        finally { SetLicenseBusy(false, ""); }
    }

    /// <summary>
    /// Making the box visible raises its VisibleChanged handler, which also shows the copy button
    /// with its caption reset.
    /// </summary>
    private void ShowReleasedCode(string code)
    {
        if (string.IsNullOrEmpty(code)) return;
        _txtReleasedCode!.Text = code;
        _txtReleasedCode.Visible = true;
    }

    /// <summary>
    /// While busy every license button is disabled and the detail label shows progress text; when
    /// busy ends RefreshLicenseUi recomputes all enabled states, so the not-busy values set here
    /// are overwritten straight away.
    /// </summary>
    private void SetLicenseBusy(bool busy, string text)
    {
        if (IsDisposed) return;
        _btnActivate!.Enabled = !busy;
        _btnUnbind!.Enabled = !busy && _license.Licensed;
        _btnLicRefresh!.Enabled = !busy;
        if (_btnLicSaveUrl != null) _btnLicSaveUrl.Enabled = !busy;
        if (busy)
            _lblLicDetail!.Text = text;
        else
            RefreshLicenseUi();
        Cursor = busy ? Cursors.WaitCursor : Cursors.Default;
    }

    /// <summary>授权状态变动后刷新界面;授权失效时自动停掉监听,并给出明确提示。</summary>
    private void OnLicenseChanged()
    {
        if (IsDisposed) return;
        RefreshLicenseUi();
        UpdateStatusVisuals();
        if (_agent != null)
            _agent.LicenseInfo = _license.SummaryText(TrialActive, _trialDaysLeft);

        // Only a running pipeline is stopped here; when nothing is listening the banner is the
        // only sign, and StartRun refuses to start.
        if (!CommercialEnabled && _pipeline != null && _pipeline.IsRunning)
        {
            RunLog.Run("授权失效,自动停止监听");
            StopRun();
            _tabs.SelectedTab = _licensePage;
            MessageBox.Show(this,
                "本机授权已失效(可能是被解绑、换绑到其它设备,或授权到期),已停止禁用词检测。\r\n\r\n" +
                "请在「授权」页输入激活码,或联系管理员在管理端为本机激活。",
                "授权失效", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    /// <summary>
    /// Redraws the whole license page and the top banner from the guard. The state colour is green
    /// when licensed, amber when not licensed but still commercially enabled (for example on an
    /// active trial) and red otherwise. Activation controls need a channel and no license,
    /// unbinding needs a channel and a license.
    /// </summary>
    private void RefreshLicenseUi()
    {
        if (IsDisposed || _lblLicState == null) return;

        // 地址输入框只有建了(管理端模式)才刷新;个人版没有它
        if (_txtLicServerUrl != null && !_txtLicServerUrl.Focused)
            _txtLicServerUrl.Text = _settings.ServerUrl ?? "";   // 设置页改过地址也能同步到这里

        bool licensed = _license.Licensed;
        _lblLicState.Text = _license.SummaryText(TrialActive, _trialDaysLeft);
        _lblLicState.ForeColor = licensed ? Color.FromArgb(39, 132, 73)
            : CommercialEnabled ? Color.FromArgb(200, 120, 20)
            : Color.FromArgb(192, 57, 43);

        var s = _license.Status;
        var lines = new List<string>();
        lines.Add("软件版本:v" + DeviceIdentity.ClientVersion);
        lines.Add("本机设备标识:" + ShortId(DeviceIdentity.MachineId) + "(" + DeviceIdentity.MachineName + ")");
        if (licensed)
        {
            if (s.ActivatedUtc.HasValue)
                lines.Add("激活时间:" + s.ActivatedUtc.Value.ToLocalTime().ToString("yyyy-MM-dd HH:mm"));
            if (!string.IsNullOrEmpty(s.CodeTail))
                lines.Add("激活码尾号:****-" + s.CodeTail);
        }
        _lblLicDetail!.Text = string.Join("    ", lines);

        bool hasChannel = _agent != null || _direct != null;
        _btnActivate!.Enabled = hasChannel && !licensed;
        _txtLicCode!.Enabled = hasChannel && !licensed;
        _btnUnbind!.Enabled = hasChannel && licensed;
        _btnLicRefresh!.Enabled = hasChannel;
        // The released-code button needs the agent because only the managed path has
        // ReleasedCodeAsync; the code box is hidden again once the state leaves "released".
        _btnViewReleased!.Visible = _agent != null && s.State == "released";   // 个人版没有管理端可问
        if (s.State != "released") _txtReleasedCode!.Visible = false;

        _lblLicHint!.Text = BuildLicenseHint();

        // The banner is null-checked because this also runs from the constructor; its wording
        // distinguishes an expired trial from a machine that was never activated.
        if (_pnlLicBanner != null)
        {
            _pnlLicBanner.Visible = !CommercialEnabled;
            _lblLicBanner!.Text = _settings.HasTrial && _trialExpired
                ? "试用已到期,禁用词检测已停止 —— 点这里到「授权」页输入激活码即可立即恢复(无需重装)"
                : "本机未激活,禁用词检测已停止 —— 点这里到「授权」页输入激活码";
        }
    }

    /// <summary>
    /// Picks one hint by checking, in order: personal edition (configured, not licensed, licensed),
    /// then managed without an agent, a server that does not manage licenses, a licensed machine,
    /// and finally the unlicensed case that lists both ways to activate.
    /// </summary>
    private string BuildLicenseHint()
    {
        if (_direct != null)
        {
            if (!_direct.IsConfigured)
                return "这个版本没有配置授权服务,无法激活。请联系供应商。";
            if (!_license.Licensed)
                return "在上面输入激活码,点「立即激活」。本机直接连授权服务器,不需要任何中间服务。\r\n激活必须联网;装好后断网也能继续用,买断授权不受离线时长限制。";
            return "换电脑时:在本机点「解绑本机」→ 复制释放出来的激活码 → 在新电脑上输入即可。\r\n⚠\uFE0F 解绑必须联网完成,这样才能保证一个激活码不会同时在两台机器上有效。";
        }
        if (_agent == null)
            return "本机还没有连接管理端。授权要经过管理端(它替本机连云端),请先在上面填写管理端地址。\r\n地址留空时本机完全离线运行,授权功能不可用。";
        if (!_license.ServerManages)
            return "管理端没有启用云端授权服务,本机按试用期规则运行。\r\n如需激活,请联系管理员在管理端配置。";
        if (_license.Licensed)
            return "换电脑时:在本机点「解绑本机」→ 复制释放出来的激活码 → 在新电脑上输入即可,不用联系售后。\r\n管理员也可以在管理端「设备管理」页直接为本机解绑或换码。\r\n⚠\uFE0F 解绑必须联网完成,这样才能保证一个激活码不会同时在两台机器上有效。";
        return "两种激活方式,任选其一:\r\n  1. 在上面输入激活码,点「立即激活」;\r\n  2. 请管理员在管理端「设备管理」页勾选本机激活 —— 本机最多 30 秒后自动解锁,这里什么都不用做。\r\n管理端连不上云端时无法激活(激活必须联网),请让管理员检查那台电脑的网络。";
    }

    /// <summary>
    /// Shortens ids longer than 12 characters to the first 8 and last 4 around an ellipsis, e.g.
    /// "ABCDEFGHIJKLMNOP" becomes "ABCDEFGH…MNOP"; shorter ids stay whole and null becomes empty.
    /// </summary>
    private static string ShortId(string s)
    {
        s ??= "";
        return s.Length > 12 ? s[..8] + "…" + s[^4..] : s;
    }

    /// <summary>
    /// Builds the monitoring tab: device picker, start/stop button, test button, status and license
    /// labels, level meter, recognized text and the hits of the current run.
    /// </summary>
    private TabPage BuildMonitorPage()
    {
        var page = new TabPage("运行监控") { Padding = new Padding(12) };

        var lblDev = new Label { Text = "麦克风:", AutoSize = true, Location = new Point(12, 18) };
        _cboDevice = new ComboBox
        {
            DropDownStyle = ComboBoxStyle.DropDownList,
            Location = new Point(78, 14),
            Width = 380,
        };
        foreach (var name in MicCapture.ListDevices())
            _cboDevice.Items.Add(name);
        // With no capture devices a placeholder item keeps the combo non-empty, so SelectedIndex 0
        // is always valid.
        if (_cboDevice.Items.Count == 0) _cboDevice.Items.Add("(未检测到录音设备)");
        // The saved index is clamped into range, e.g. a saved 5 with three devices selects 2 and a
        // saved -1 selects 0.
        _cboDevice.SelectedIndex = Math.Min(Math.Max(0, _settings.MicDeviceIndex), _cboDevice.Items.Count - 1);

        _btnStart = new Button
        {
            Text = "开始监听",
            Location = new Point(478, 12),
            Size = new Size(110, 30),
            BackColor = Color.FromArgb(52, 120, 219),
            ForeColor = Color.White,
            FlatStyle = FlatStyle.Flat,
        };
        _btnStart.FlatAppearance.BorderSize = 0;
        _btnStart.Click += (_, _) => ToggleRun();

        var btnTest = new Button { Text = "测试提醒", Location = new Point(598, 12), Size = new Size(90, 30) };
        // Sends a fake hit through OnHit using the first active keyword, or "退款" when none is
        // active; it takes the real hit path, so it also raises an alert, writes a HitRecord and
        // queues an upload.
        btnTest.Click += (_, _) =>
        {
            var items = _keywords.ActiveItems();
            OnHit(this, new HitEventArgs
            {
                Time = DateTime.Now,
                Keyword = items.Count > 0 ? items[0].Word : "退款",
                Score = 1.0,
                Context = "(测试提醒,非真实识别)",
            });
        };

        _lblStatus = new Label { Text = "已停止", AutoSize = true, Location = new Point(12, 58), ForeColor = Color.FromArgb(120, 125, 130) };
        // The label shows LicenseSummary in TrialLabelColor; UpdateStatusVisuals refreshes both
        // after every state change.
        _lblTrial = new Label
        {
            Text = LicenseSummary(),
            AutoSize = false,
            TextAlign = ContentAlignment.MiddleRight,
            Location = new Point(438, 54),
            Size = new Size(310, 22),
            ForeColor = TrialLabelColor(),
        };

        var lblLevel = new Label { Text = "音量:", AutoSize = true, Location = new Point(12, 88) };
        _barLevel = new ProgressBar { Location = new Point(78, 86), Size = new Size(380, 16), Maximum = 100 };
        _lblLevel = new Label { Text = "RMS 0.000", AutoSize = true, Location = new Point(468, 88) };

        // The caption depends on UseSenseVoice, read once at build time.
        var lblText = new Label
        {
            Text = _settings.UseSenseVoice ? "识别结果(按句):" : "实时识别:",
            AutoSize = true,
            Location = new Point(12, 118),
        };
        _txtRecognized = new TextBox
        {
            Location = new Point(12, 140),
            Size = new Size(716, 60),
            Multiline = true,
            ReadOnly = true,
            BackColor = Color.White,
            Font = new Font("微软雅黑", 11f),
        };

        var lblHits = new Label { Text = "本次运行命中(双击可回放录音):", AutoSize = true, Location = new Point(12, 212) };
        _lstHits = new ListView
        {
            Location = new Point(12, 234),
            Size = new Size(736, 370),
            View = View.Details,
            FullRowSelect = true,
            GridLines = true,
        };
        // Both hit lists share their first six columns, so ClipColumn points at "录音" in either
        // one.
        _lstHits.Columns.Add("时间", 150);
        _lstHits.Columns.Add("关键词", 100);
        _lstHits.Columns.Add("置信度", 70);
        _lstHits.Columns.Add("提醒方式", 100);
        _lstHits.Columns.Add("录音", 60);
        _lstHits.Columns.Add("上下文", 240);
        _lstHits.DoubleClick += (_, _) => PlaySelectedClip(_lstHits);

        page.Controls.AddRange(new Control[]
        {
            lblDev, _cboDevice, _btnStart, btnTest, _lblStatus, _lblTrial, lblLevel, _barLevel, _lblLevel,
            lblText, _txtRecognized, lblHits, _lstHits,
        });
        return page;
    }

    /// <summary>
    /// Index of the "录音" column (time, keyword, score, alert way, clip); RefreshClipStates reads
    /// and rewrites this sub-item.
    /// </summary>
    private const int ClipColumn = 4;

    /// <summary>
    /// Builds the keyword tab around a grid bound to _binding with three explicit columns;
    /// AutoGenerateColumns is off, so only Word, Threshold and Enabled are shown, each matched by
    /// DataPropertyName.
    /// </summary>
    private TabPage BuildKeywordPage()
    {
        var page = new TabPage("关键词") { Padding = new Padding(12) };

        _binding = new BindingList<Keyword>(new List<Keyword>(_keywords.Items));
        _grid = new DataGridView
        {
            Location = new Point(12, 12),
            Size = new Size(716, 420),
            AutoGenerateColumns = false,
            AllowUserToAddRows = true,
            AllowUserToDeleteRows = true,
            RowHeadersWidth = 30,
            BackgroundColor = Color.White,
            DataSource = _binding,
        };
        _grid.Columns.Add(new DataGridViewTextBoxColumn
        {
            DataPropertyName = "Word", HeaderText = "禁用词", Width = 200,
        });
        _grid.Columns.Add(new DataGridViewTextBoxColumn
        {
            DataPropertyName = "Threshold", HeaderText = "阈值(0~1,越高越严)", Width = 180,
        });
        _grid.Columns.Add(new DataGridViewCheckBoxColumn
        {
            DataPropertyName = "Enabled", HeaderText = "启用", Width = 70,
        });

        // SaveKeywords itself refuses when the list is server-managed, and ApplyKeywordPageMode
        // also disables this button then.
        _btnSaveKeywords = new Button { Text = "保存并应用", Location = new Point(12, 444), Size = new Size(120, 32) };
        _btnSaveKeywords.Click += (_, _) => SaveKeywords();

        // The tip starts 132 pixels to the right of the 120-pixel save button and is narrowed by
        // the same amount so it ends level with the grid.
        _lblKeywordTip = new Label
        {
            Text = LocalKeywordTip,
            AutoSize = false,
            Location = new Point(12 + 132, 448),
            Size = new Size(716 - 132, 36),
            ForeColor = Color.FromArgb(120, 125, 130),
        };

        page.Controls.AddRange(new Control[] { _grid, _btnSaveKeywords, _lblKeywordTip });
        return page;
    }

    private const string LocalKeywordTip = "改动后需保存;监听中保存会自动重启引擎以刷新 hotwords 热词表。";

    /// <summary>
    /// Builds the settings tab as rows placed by a running y offset; L creates a left-column label
    /// 4 pixels below the row top so it lines up with the input next to it. Rows for context
    /// upload, the server address and identity exist only in the managed edition, and their fields
    /// stay null otherwise.
    /// </summary>
    private TabPage BuildSettingsPage()
    {
        var page = new TabPage("设置") { Padding = new Padding(12) };
        int y = 16;

        Label L(string t, int yy) => new()
        {
            Text = t,
            AutoSize = true,
            Location = new Point(12, yy + 4),
        };

        page.Controls.Add(L("", y));
        // Four decimals with a 0.001 step, limited to 0..1; LoadSettingsToUi clamps the saved
        // value into this range.
        _numRms = new NumericUpDown
        {
            Location = new Point(180, y),
            Width = 100,
            DecimalPlaces = 4,
            Increment = 0.001m,
            Minimum = 0,
            Maximum = 1,
        };
        page.Controls.Add(_numRms);
        page.Controls.Add(new Label
        {
            Text = "低于此音量的声音视为邻座串音,不送识别。",
            AutoSize = true,
            Location = new Point(292, y + 4),
            ForeColor = Color.FromArgb(120, 125, 130),
        });
        y += 36;

        page.Controls.Add(L("", y));
        // A cooldown from 0 to 600 seconds in 0.1 steps; the saved value is clamped on load.
        _numCooldown = new NumericUpDown
        {
            Location = new Point(180, y),
            Width = 100,
            DecimalPlaces = 1,
            Minimum = 0,
            Maximum = 600,
        };
        page.Controls.Add(_numCooldown);
        y += 36;

        page.Controls.Add(L("", y));
        _numThreads = new NumericUpDown
        {
            Location = new Point(180, y),
            Width = 100,
            Minimum = 1,
            Maximum = 8,
        };
        page.Controls.Add(_numThreads);
        y += 40;

        _chkGlow = new CheckBox { Text = "屏幕泛光", AutoSize = true, Location = new Point(14, y) };
        _chkPopup = new CheckBox { Text = "卡片弹窗", AutoSize = true, Location = new Point(120, y) };
        _chkSound = new CheckBox { Text = "提示音", AutoSize = true, Location = new Point(240, y) };
        page.Controls.AddRange(new Control[] { _chkGlow, _chkPopup, _chkSound });
        y += 32;

        page.Controls.Add(L("弹窗位置:", y - 4));
        _cboAlertPos = new ComboBox
        {
            DropDownStyle = ComboBoxStyle.DropDownList,
            Location = new Point(180, y - 1),
            Width = 120,
        };
        // Combo positions map one to one onto AlertPositionValues, so both arrays must keep the
        // same order.
        _cboAlertPos.Items.AddRange(new object[] { "右下角", "屏幕顶部居中", "右上角" });
        page.Controls.Add(_cboAlertPos);
        page.Controls.Add(new Label { Text = "重复提醒", AutoSize = true, Location = new Point(320, y + 2) });
        // The repeat count runs from 1 to 10 and the gap from 1 to 60 seconds; SaveSettings casts
        // them to int and double.
        _numRepeat = new NumericUpDown { Location = new Point(388, y - 1), Width = 55, Minimum = 1, Maximum = 10 };
        page.Controls.Add(_numRepeat);
        page.Controls.Add(new Label { Text = "次,间隔", AutoSize = true, Location = new Point(448, y + 2) });
        _numRepeatGap = new NumericUpDown { Location = new Point(510, y - 1), Width = 55, DecimalPlaces = 1, Minimum = 1, Maximum = 60 };
        page.Controls.Add(_numRepeatGap);
        page.Controls.Add(new Label { Text = "秒", AutoSize = true, Location = new Point(570, y + 2) });
        y += 34;

        _chkHotwords = new CheckBox { Text = "启用 hotwords 热词加权", AutoSize = true, Location = new Point(14, y) };
        page.Controls.Add(_chkHotwords);
        page.Controls.Add(new Label { Text = "权重:", AutoSize = true, Location = new Point(200, y + 3) });
        _numHotScore = new NumericUpDown
        {
            Location = new Point(244, y - 1),
            Width = 70,
            DecimalPlaces = 1,
            Minimum = 0,
            Maximum = 10,
        };
        page.Controls.Add(_numHotScore);
        page.Controls.Add(new Label
        {
            Text = "注入解码器定向增强,治整词误识;过高会把近音词硬掰成关键词。",
            AutoSize = true,
            Location = new Point(326, y + 3),
            ForeColor = Color.FromArgb(120, 125, 130),
        });
        y += 40;


        // This adds a second gap after the hotwords row, so the clip row sits 74 pixels lower.
        y += 34;
        _chkSaveClips = new CheckBox { Text = "留存命中前后录音", AutoSize = true, Location = new Point(14, y) };
        page.Controls.Add(_chkSaveClips);
        page.Controls.Add(new Label { Text = "前", AutoSize = true, Location = new Point(180, y + 3) });
        _numClipPre = new NumericUpDown { Location = new Point(202, y - 1), Width = 55, DecimalPlaces = 1, Minimum = 0, Maximum = 30 };
        page.Controls.Add(_numClipPre);
        page.Controls.Add(new Label { Text = "秒 / 后", AutoSize = true, Location = new Point(262, y + 3) });
        _numClipPost = new NumericUpDown { Location = new Point(312, y - 1), Width = 55, DecimalPlaces = 1, Minimum = 0, Maximum = 30 };
        page.Controls.Add(_numClipPost);
        page.Controls.Add(new Label { Text = "秒,保留", AutoSize = true, Location = new Point(372, y + 3) });
        // Clip retention is whole days from 0 to 365, saved as ClipRetentionDays.
        _numClipDays = new NumericUpDown { Location = new Point(432, y - 1), Width = 55, Minimum = 0, Maximum = 365 };
        page.Controls.Add(_numClipDays);
        page.Controls.Add(new Label { Text = "天", AutoSize = true, Location = new Point(492, y + 3) });
        y += 30;

        _chkLogTranscripts = new CheckBox
        {
            Text = "记录整句识别日志(每次监听一个文件,按第 N 次编号,用于排查漏报)",
            AutoSize = true,
            Location = new Point(14, y),
        };
        page.Controls.Add(_chkLogTranscripts);
        y += 26;
        page.Controls.Add(new Label
        {
            Text = "以上两项都会把通话内容落盘(录音 / 整句文本),须先对员工履行采音告知同意(个保法),默认关闭。",
            AutoSize = true,
            Location = new Point(32, y),
            ForeColor = Color.FromArgb(192, 57, 43),
        });
        // 个人版没有管理端可传:这项没有意义,不造它(见 BuildLicensePage 里连地址输入一起省掉)
        if (!_settings.IsPersonal)
        {
            y += 28;
            _chkUploadContext = new CheckBox
            {
                Text = "上报命中日志时附带上下文(含通话内容;关掉则只报时间/关键词/得分)",
                AutoSize = true,
                Location = new Point(14, y),
            };
            page.Controls.Add(_chkUploadContext);
        }
        y += 30;

        // Its checked state is loaded from AutoStart.IsEnabled rather than the settings, and
        // SaveSettings writes both places.
        _chkAutoStart = new CheckBox { Text = "开机自动启动", AutoSize = true, Location = new Point(14, y) };
        page.Controls.Add(_chkAutoStart);
        y += 34;

        page.Controls.Add(L("", y));
        // The pair maps onto MinimizeToTray: tray checked means true, taskbar checked means false.
        _rdoTray = new RadioButton { Text = "收进右下角托盘", AutoSize = true, Location = new Point(180, y) };
        _rdoTaskbar = new RadioButton { Text = "最小化到任务栏", AutoSize = true, Location = new Point(310, y) };
        page.Controls.AddRange(new Control[] { _rdoTray, _rdoTaskbar });
        y += 26;
        page.Controls.Add(new Label
        {
            Text = "最小化按钮始终留在任务栏。两种方式都不退出程序,监听继续;\r\n图标底色显示状态(绿=监听中,灰=已停止)。",
            AutoSize = true,
            Location = new Point(180, y),
            ForeColor = Color.FromArgb(120, 125, 130),
        });
        y += 16;

        // 个人版没有管理端这条线:模型目录是本地文件问题,照常保留
        if (!_settings.IsPersonal)
        {
            y += 30;
            page.Controls.Add(L("", y));
            _txtServerUrl = new TextBox
            {
                Location = new Point(180, y),
                Width = 300,
            };
            page.Controls.Add(_txtServerUrl);
            _lblServerState = new Label
            {
                AutoSize = false,
                Location = new Point(490, y + 3),
                Size = new Size(238, 20),
                TextAlign = ContentAlignment.MiddleRight,
                ForeColor = Color.FromArgb(120, 125, 130),
            };
            page.Controls.Add(_lblServerState);
            y += 26;
            page.Controls.Add(new Label
            {
                Text = "填了才上报心跳、接收管理端下发的定时小广播;留空则完全离线运行。",
                AutoSize = true,
                Location = new Point(180, y),
                ForeColor = Color.FromArgb(120, 125, 130),
            });
        }
        y += 30;

        page.Controls.Add(L("", y));
        _txtModelDir = new TextBox
        {
            Location = new Point(180, y),
            Width = 520,
        };
        // Every edit rechecks the model files, so the hint under the box follows the typed path
        // before anything is saved.
        _txtModelDir.TextChanged += (_, _) => RefreshModelHint();
        page.Controls.Add(_txtModelDir);
        y += 26;
        _lblModelActual = new Label
        {
            AutoSize = false,
            Location = new Point(180, y),
            Size = new Size(548, 50),
            ForeColor = Color.FromArgb(120, 125, 130),
        };
        page.Controls.Add(_lblModelActual);
        y += 54;

        var btnSave = new Button { Text = "保存设置", Location = new Point(14, y), Size = new Size(110, 32) };
        btnSave.Click += (_, _) => SaveSettings();
        page.Controls.Add(btnSave);
        var lblNote = new Label
        {
            Text = "监听中保存会自动重启引擎。",
            AutoSize = true,
            Location = new Point(136, y + 8),
            ForeColor = Color.FromArgb(120, 125, 130),
        };
        page.Controls.Add(lblNote);

        var btnLog = new Button { Text = "运行日志", Location = new Point(390, y), Size = new Size(110, 32) };
        // The log window gets BuildEnvSummary as a delegate, so it can ask for a current summary
        // rather than a fixed snapshot.
        btnLog.Click += (_, _) =>
        {
            using var log = new RunLogForm(BuildEnvSummary);
            log.ShowDialog(this);
        };
        page.Controls.Add(btnLog);

        if (!_settings.IsPersonal)
        {
            var btnIdentity = new Button { Text = "个人信息", Location = new Point(506, y), Size = new Size(106, 32) };
            btnIdentity.Click += (_, _) => ShowIdentityDialog(firstRun: false);
            page.Controls.Add(btnIdentity);
        }

        var btnExit = new Button { Text = "退出程序", Location = new Point(618, y), Size = new Size(110, 32) };
        // Unlike the tray's exit item, this asks for confirmation; setting _reallyExit before
        // Close makes OnFormClosing do the full teardown.
        btnExit.Click += (_, _) =>
        {
            if (MessageBox.Show(this, "退出后将停止监听,不再提醒。确定退出?", "退出程序",
                    MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
            _reallyExit = true;
            Close();
        };
        page.Controls.Add(btnExit);

        return page;
    }

    // ========================= 命中日志页 =========================
    private TabPage BuildLogPage()
    {
        var page = new TabPage("命中日志") { Padding = new Padding(12) };

        _lblKeywordStats = new Label
        {
            Location = new Point(12, 46),
            Size = new Size(736, 20),
            ForeColor = Color.FromArgb(90, 95, 100),
        };

        _lstLog = new ListView
        {
            Location = new Point(12, 70),
            Size = new Size(736, 534),
            View = View.Details,
            FullRowSelect = true,
            GridLines = true,
        };
        _lstLog.Columns.Add("时间", 150);
        _lstLog.Columns.Add("关键词", 100);
        _lstLog.Columns.Add("置信度", 70);
        _lstLog.Columns.Add("提醒方式", 100);
        _lstLog.Columns.Add("录音", 60);
        _lstLog.Columns.Add("上下文", 240);
        _lstLog.Columns.Add("上报", 70);
        _lstLog.DoubleClick += (_, _) => PlaySelectedClip(_lstLog);

        var btnRefresh = new Button { Text = "刷新", Location = new Point(12, 12), Size = new Size(90, 30) };
        btnRefresh.Click += (_, _) => ReloadLog();

        var btnDbDir = new Button { Text = "打开数据库目录", Location = new Point(112, 12), Size = new Size(140, 30) };
        // explorer.exe with /select opens the folder that holds the database and highlights the
        // file itself.
        btnDbDir.Click += (_, _) =>
            Process.Start(new ProcessStartInfo("explorer.exe", "/select,\"" + _log.DbPath + "\"") { UseShellExecute = true });

        var btnClipDir = new Button { Text = "打开录音目录", Location = new Point(262, 12), Size = new Size(130, 30) };
        btnClipDir.Click += (_, _) =>
        {
            var dir = Paths.InData("clips");
            // The folders are created by other code only once something has been saved, so a
            // missing folder means nothing has been recorded yet.
            if (!Directory.Exists(dir))
            {
                MessageBox.Show(this, "还没有留存录音。", "录音目录");
                return;
            }
            Process.Start(new ProcessStartInfo("explorer.exe", "\"" + dir + "\"") { UseShellExecute = true });
        };

        var btnTranscriptDir = new Button { Text = "打开识别日志目录", Location = new Point(402, 12), Size = new Size(150, 30) };
        btnTranscriptDir.Click += (_, _) =>
        {
            var dir = Paths.InData("transcripts");
            if (!Directory.Exists(dir))
            {
                MessageBox.Show(this, "还没有识别日志。请先在设置页勾选\"记录整句识别日志\"再开始监听。", "识别日志目录");
                return;
            }
            Process.Start(new ProcessStartInfo("explorer.exe", "\"" + dir + "\"") { UseShellExecute = true });
        };

        _lblUploadState = new Label
        {
            AutoSize = false,
            Location = new Point(562, 19),
            Size = new Size(186, 20),
            TextAlign = ContentAlignment.MiddleRight,
            ForeColor = Color.FromArgb(120, 125, 130),
        };

        page.Controls.AddRange(new Control[]
        {
            btnRefresh, btnDbDir, btnClipDir, btnTranscriptDir, _lblUploadState, _lblKeywordStats, _lstLog,
        });
        page.Enter += (_, _) => ReloadLog();
        return page;
    }

    // ========================= 广播记录页 =========================
    private const int BroadcastHistoryLimit = 50;   // 广播记录页最多保留的条数

    /// <summary>
    /// Builds the broadcast history tab, used only in the managed edition; rows are added by
    /// AddBroadcastHistory.
    /// </summary>
    private TabPage BuildBroadcastPage()
    {
        var page = new TabPage("广播记录") { Padding = new Padding(12) };

        var lblTip = new Label
        {
            Text = "本次运行以来收到的小广播,重启后清空(下发审计请去管理端查看)。双击一行看全文。",
            Location = new Point(12, 16),
            Size = new Size(736, 20),
            ForeColor = Color.FromArgb(90, 95, 100),
        };

        _lstBroadcast = new ListView
        {
            Location = new Point(12, 44),
            Size = new Size(736, 560),
            View = View.Details,
            FullRowSelect = true,
            GridLines = true,
        };
        _lstBroadcast.Columns.Add("时间", 150);
        _lstBroadcast.Columns.Add("标题", 150);
        _lstBroadcast.Columns.Add("内容", 436);
        _lstBroadcast.DoubleClick += (_, _) => ShowBroadcastDetail(_lstBroadcast);

        page.Controls.AddRange(new Control[] { lblTip, _lstBroadcast });
        return page;
    }

    /// <summary>
    /// Inserts the newest broadcast at the top and trims from the bottom, so with 50 rows a new one
    /// drops the oldest. The note goes into Tag so ShowBroadcastDetail can add it; in the personal
    /// edition the list is null and the call does nothing.
    /// </summary>
    private void AddBroadcastHistory(AlertRequest req, DateTime time)
    {
        if (_lstBroadcast == null || req == null) return;
        var item = new ListViewItem(time.ToString("yyyy-MM-dd HH:mm:ss"));
        item.SubItems.Add(req.Title ?? "");
        item.SubItems.Add(req.Content ?? "");
        item.Tag = req.Note ?? "";
        _lstBroadcast.Items.Insert(0, item);
        while (_lstBroadcast.Items.Count > BroadcastHistoryLimit)
            _lstBroadcast.Items.RemoveAt(_lstBroadcast.Items.Count - 1);
    }

    /// <summary>
    /// Rebuilds the full text from the selected row's cells plus the note stored in Tag, leaving
    /// the note section out when it is empty.
    /// </summary>
    private void ShowBroadcastDetail(ListView list)
    {
        if (list.SelectedItems.Count == 0) return;
        var item = list.SelectedItems[0];
        var note = item.Tag as string ?? "";
        var text = "时间:" + item.SubItems[0].Text
            + "\r\n标题:" + item.SubItems[1].Text
            + "\r\n\r\n" + item.SubItems[2].Text
            + (string.IsNullOrEmpty(note) ? "" : "\r\n\r\n" + note);
        MessageBox.Show(this, text, "广播详情", MessageBoxButtons.OK, MessageBoxIcon.Information);
    }

    // ========================= 托盘 / 标题栏 =========================
    private void BuildTray()
    {
        var menu = new ContextMenuStrip();
        menu.Items.Add("显示主窗口", null, (_, _) => ShowFromTray());
        menu.Items.Add("开始/停止监听", null, (_, _) => ToggleRun());
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add("退出", null, (_, _) =>
        {
            _reallyExit = true;
            Close();
        });

        _tray = new NotifyIcon
        {
            Icon = StatusIcons.Idle,
            Text = AppInfo.Name,
            Visible = _settings.MinimizeToTray,
            ContextMenuStrip = menu,
        };
        _tray.DoubleClick += (_, _) => ShowFromTray();
    }

    /// <summary>
    /// Recomputes the running state and brings the window icon, title, license label and tray icon
    /// in line with it. When the agent's Listening flag differs from reality it is updated and a
    /// heartbeat is forced, so the server sees a start or stop right away instead of on the next
    /// regular beat.
    /// </summary>
    private void UpdateStatusVisuals()
    {
        bool running = _pipeline != null && _pipeline.IsRunning;
        string state = running ? "监听中" : "已停止";
        if (_agent != null && _agent.Listening != running)
        {
            _agent.Listening = running;
            _agent.TriggerHeartbeatNow();
        }

        Icon = StatusIcons.For(running);
        // The display name part is empty when the agent has none, e.g. a title of name + " — 已停止 ·
        // " + summary; with a name it becomes name + " · " + display name + " — …".
        string displayName = string.IsNullOrWhiteSpace(_agent?.DisplayName) ? "" : " · " + _agent!.DisplayName;
        Text = AppInfo.Name + displayName + " — " + state + " · " + LicenseSummary();

        if (_lblTrial != null)
        {
            _lblTrial.Text = LicenseSummary();
            _lblTrial.ForeColor = TrialLabelColor();
        }
        if (_tray != null)
        {
            _tray.Icon = StatusIcons.For(running);
            _tray.Text = AppInfo.Name + " — " + state;
            _tray.Visible = _settings.MinimizeToTray;
        }
    }

    /// <summary>
    /// The trial expiry date is appended only for an unlicensed machine with an active trial, so
    /// licensed and expired machines show the plain summary.
    /// </summary>
    private string LicenseSummary()
    {
        var text = _license.SummaryText(TrialActive, _trialDaysLeft);
        if (!_license.Licensed && TrialActive)
            text += ",至 " + TrialGuard.ExpiryLocalText;
        return text;
    }

    /// <summary>
    /// Green when licensed; otherwise grey with more than 7 days left and red from 7 days down, so
    /// 8 days is grey and 7 is red.
    /// </summary>
    private Color TrialLabelColor()
    {
        if (_license.Licensed) return Color.FromArgb(39, 132, 73);
        if (_trialDaysLeft > 7) return Color.FromArgb(120, 125, 130);
        return Color.FromArgb(192, 57, 43);
    }

    /// <summary>
    /// Show, then restore from minimized, then Activate, so the window both reappears and comes to
    /// the front.
    /// </summary>
    private void ShowFromTray()
    {
        Show();
        WindowState = FormWindowState.Normal;
        Activate();
    }

    // ========================= 设置读写 =========================
    private void LoadSettingsToUi()
    {
        _numRms.Value = Clamp((decimal)_settings.RmsThreshold, _numRms);
        _numCooldown.Value = Clamp((decimal)_settings.CooldownSeconds, _numCooldown);
        _numThreads.Value = Clamp(_settings.NumThreads, _numThreads);
        _numHotScore.Value = Clamp((decimal)_settings.HotwordsScore, _numHotScore);
        _chkGlow.Checked = _settings.EnableGlow;
        _chkPopup.Checked = _settings.EnablePopup;
        _chkSound.Checked = _settings.EnableSound;
        _chkHotwords.Checked = _settings.EnableHotwords;

        // The stored position is matched case-insensitively; an unknown or empty value falls back
        // to index 0, BottomRight.
        int pos = Array.FindIndex(AlertPositionValues,
            v => string.Equals(v, _settings.AlertPosition, StringComparison.OrdinalIgnoreCase));
        _cboAlertPos.SelectedIndex = pos < 0 ? 0 : pos;
        _numRepeat.Value = Clamp(_settings.AlertRepeatCount, _numRepeat);
        _numRepeatGap.Value = Clamp((decimal)_settings.AlertRepeatIntervalSeconds, _numRepeatGap);

        _chkSaveClips.Checked = _settings.SaveClips;
        _chkLogTranscripts.Checked = _settings.LogTranscripts;
        if (_chkUploadContext != null) _chkUploadContext.Checked = _settings.UploadHitContext;
        _numClipPre.Value = Clamp((decimal)_settings.ClipPreSeconds, _numClipPre);
        _numClipPost.Value = Clamp((decimal)_settings.ClipPostSeconds, _numClipPost);
        _numClipDays.Value = Clamp(_settings.ClipRetentionDays, _numClipDays);

        _chkAutoStart.Checked = AutoStart.IsEnabled();
        _rdoTray.Checked = _settings.MinimizeToTray;
        _rdoTaskbar.Checked = !_settings.MinimizeToTray;
        _txtModelDir.Text = _settings.ModelDir;
        if (_txtServerUrl != null) _txtServerUrl.Text = _settings.ServerUrl;
        RefreshModelHint();
    }

    /// <summary>
    /// Resolves the model folder for the typed text through a temporary AppSettings, so the same
    /// resolution rule as the real settings applies, then counts which of the four required files
    /// are missing and colours the label green or red.
    /// </summary>
    private void RefreshModelHint()
    {
        if (_lblModelActual == null) return;
        var dir = new AppSettings { ModelDir = _txtModelDir.Text.Trim() }.ResolveModelDir();
        var required = new[]
        {
            "encoder-epoch-99-avg-1.int8.onnx",
            "decoder-epoch-99-avg-1.onnx",
            "joiner-epoch-99-avg-1.int8.onnx",
            "tokens.txt",
        };
        int missing = 0;
        foreach (var file in required)
            if (!File.Exists(Path.Combine(dir, file))) missing++;

        // A blank box means the bundled model folder, so the label names the source instead of the
        // path.
        var source = string.IsNullOrWhiteSpace(_txtModelDir.Text) ? "安装包自带,无需下载" : "自定义路径";
        var shown = Shorten(dir, 52);
        if (missing == 0)
        {
            _lblModelActual.ForeColor = Color.FromArgb(39, 132, 73);
            _lblModelActual.Text = "实际使用:" + shown + "\r\n模型文件完整(" + source + ")";
        }
        else
        {
            _lblModelActual.ForeColor = Color.FromArgb(192, 57, 43);
            _lblModelActual.Text = "实际使用:" + shown + "\r\n缺少 " + missing + " 个模型文件,点开始监听会报错";
        }
    }

    /// <summary>
    /// Keeps about the last two thirds of the path so the end stays readable; with max 52 the tail
    /// is 34 characters and the head 52-34-3=15, giving exactly 52 characters with the "...".
    /// </summary>
    private static string Shorten(string path, int max)
    {
        if (string.IsNullOrEmpty(path) || path.Length <= max) return path;
        int tail = max * 2 / 3;
        return path[..(max - tail - 3)] + "..." + path[^tail..];
    }

    private static decimal Clamp(decimal v, NumericUpDown n) => Math.Max(n.Minimum, Math.Min(n.Maximum, v));

    /// <summary>
    /// Produces readable name/value pairs of the stored settings; SaveSettings takes one before and
    /// one after copying the controls and logs the differences.
    /// </summary>
    private List<SettingField> SnapshotSettings() => new()
    {
        new SettingField("近场门限 RMS", SettingsDiff.Num(_settings.RmsThreshold, 4)),
        new SettingField("提醒冷却(秒)", SettingsDiff.Num(_settings.CooldownSeconds, 1)),
        new SettingField("识别线程数", _settings.NumThreads.ToString()),
        new SettingField("屏幕泛光", SettingsDiff.OnOff(_settings.EnableGlow)),
        new SettingField("卡片弹窗", SettingsDiff.OnOff(_settings.EnablePopup)),
        new SettingField("提示音", SettingsDiff.OnOff(_settings.EnableSound)),
        new SettingField("弹窗位置", _settings.AlertPosition),
        new SettingField("重复提醒次数", _settings.AlertRepeatCount.ToString()),
        new SettingField("重复提醒间隔(秒)", SettingsDiff.Num(_settings.AlertRepeatIntervalSeconds, 1)),
        new SettingField("hotwords 热词加权", SettingsDiff.OnOff(_settings.EnableHotwords)),
        new SettingField("hotwords 权重", SettingsDiff.Num(_settings.HotwordsScore, 1)),
        new SettingField("留存命中录音", SettingsDiff.OnOff(_settings.SaveClips)),
        new SettingField("录音前(秒)", SettingsDiff.Num(_settings.ClipPreSeconds, 1)),
        new SettingField("录音后(秒)", SettingsDiff.Num(_settings.ClipPostSeconds, 1)),
        new SettingField("保留天数", _settings.ClipRetentionDays.ToString()),
        new SettingField("整句识别日志", SettingsDiff.OnOff(_settings.LogTranscripts)),
        new SettingField("上报命中上下文", SettingsDiff.OnOff(_settings.UploadHitContext)),
        new SettingField("开机自启", SettingsDiff.OnOff(_settings.AutoStart)),
        new SettingField("关闭时收进托盘", SettingsDiff.OnOff(_settings.MinimizeToTray)),
        new SettingField("麦克风设备序号", _settings.MicDeviceIndex.ToString()),
        new SettingField("管理端地址", _settings.ServerUrl ?? ""),
        new SettingField("模型目录", _settings.ModelDir ?? ""),
    };

    /// <summary>
    /// Order matters: snapshot, copy controls into settings, compare the new address with the old
    /// one before overwriting it, apply autostart (a failure is reported but the save goes on), log
    /// the diff, then persist. A failed save returns before any restart; otherwise the agent
    /// restarts only if the address changed, and a running pipeline restarts to pick up the new
    /// values.
    /// </summary>
    private void SaveSettings()
    {
        var before = SnapshotSettings();

        _settings.RmsThreshold = (double)_numRms.Value;
        _settings.CooldownSeconds = (double)_numCooldown.Value;
        _settings.NumThreads = (int)_numThreads.Value;
        _settings.HotwordsScore = (float)_numHotScore.Value;
        _settings.EnableGlow = _chkGlow.Checked;
        _settings.EnablePopup = _chkPopup.Checked;
        _settings.EnableSound = _chkSound.Checked;
        _settings.EnableHotwords = _chkHotwords.Checked;
        // SelectedIndex is -1 when nothing is selected; Math.Max maps that to index 0.
        _settings.AlertPosition = AlertPositionValues[Math.Max(0, _cboAlertPos.SelectedIndex)];
        _settings.AlertRepeatCount = (int)_numRepeat.Value;
        _settings.AlertRepeatIntervalSeconds = (double)_numRepeatGap.Value;
        _settings.SaveClips = _chkSaveClips.Checked;
        _settings.LogTranscripts = _chkLogTranscripts.Checked;
        if (_chkUploadContext != null) _settings.UploadHitContext = _chkUploadContext.Checked;
        _settings.ClipPreSeconds = (double)_numClipPre.Value;
        _settings.ClipPostSeconds = (double)_numClipPost.Value;
        _settings.ClipRetentionDays = (int)_numClipDays.Value;
        _settings.ModelDir = _txtModelDir.Text.Trim();

        // Without the address box (personal edition) the stored address is kept, so urlChanged is
        // false and the agent is not restarted.
        var url = _txtServerUrl == null ? _settings.ServerUrl ?? "" : _txtServerUrl.Text.Trim();
        bool urlChanged = !string.Equals(url, _settings.ServerUrl ?? "", StringComparison.Ordinal);
        _settings.ServerUrl = url;
        _settings.MicDeviceIndex = _cboDevice.SelectedIndex;
        _settings.AutoStart = _chkAutoStart.Checked;
        _settings.MinimizeToTray = _rdoTray.Checked;

        try
        {
            AutoStart.Set(_chkAutoStart.Checked);
        }
        catch (Exception ex)
        {
            RunLog.Error("设置开机自启失败", ex);
            // This box has no owner window, unlike the other message boxes on this form.
            MessageBox.Show("设置开机自启失败:" + ex.Message);
        }

        var changes = SettingsDiff.Describe(before, SnapshotSettings());
        if (changes.Count == 0)
            RunLog.Op("保存设置(无改动)");
        else
            foreach (var change in changes)
                RunLog.Op("改设置:" + change);

        try
        {
            _settings.Save();
        }
        catch (Exception ex)
        {
            RunLog.Error("保存设置失败", ex);
            ShowError(ex);
            return;
        }

        if (urlChanged) RestartAgent();
        RestartIfRunning();
        UpdateStatusVisuals();
        RefreshModelHint();
        _lblStatus.Text = _pipeline != null && _pipeline.IsRunning ? RunningStatusText() : "设置已保存";
    }

    /// <summary>
    /// Copies the grid rows into the store, dropping rows whose word is blank or whitespace
    /// (including the grid's empty new row), saves, logs the diff against the previous snapshot and
    /// restarts a running pipeline. It refuses outright while the list is server-managed.
    /// </summary>
    private void SaveKeywords()
    {
        if (_keywordsManaged)
        {
            MessageBox.Show(this, "关键词由管理端统一下发,本机不能修改。", "禁用词表");
            return;
        }

        var list = new List<Keyword>();
        foreach (var k in _binding)
            if (!string.IsNullOrWhiteSpace(k.Word)) list.Add(k);

        var before = _keywords.Snapshot();
        // The store's list is cleared and refilled in place, so any code holding the Items
        // reference sees the new words.
        _keywords.Items.Clear();
        _keywords.Items.AddRange(list);
        try
        {
            _keywords.Save();
        }
        catch (Exception ex)
        {
            RunLog.Error("保存词表失败", ex);
            ShowError(ex);
            return;
        }

        var detail = KeywordDiff.Describe(before, _keywords.Snapshot());
        RunLog.Op("本机改词表:共 " + list.Count + " 个词" + (detail.Length > 0 ? ";" + detail : ";内容未变"));
        RestartIfRunning();
        MessageBox.Show(this, "已保存 " + list.Count + " 个禁用词。", "禁用词表");
    }

    /// <summary>
    /// A no-op when not listening or under SenseVoice. When the restart throws, listening is
    /// stopped and the error shown, so callers must re-check _pipeline afterwards.
    /// </summary>
    private void RestartIfRunning()
    {
        if (_pipeline == null || !_pipeline.IsRunning) return;
        if (_settings.UseSenseVoice) return;
        try
        {
            _pipeline.Restart();
        }
        catch (Exception ex)
        {
            RunLog.Error("重启引擎失败", ex);
            StopRun();
            ShowError(ex);
        }
    }

    /// <summary>
    /// Builds the plain-text environment header for the run-log window: version, machine, data and
    /// model folders, engine, microphone and listening state, server and clock skew, keyword source
    /// and counts, broadcast plan, upload state and trial or license line.
    /// </summary>
    private string BuildEnvSummary()
    {
        var mic = _cboDevice?.SelectedItem?.ToString() ?? "(未知)";
        var skew = _agent != null && _agent.Connected
            ? (int)_agent.ClockSkew.TotalSeconds + " 秒"
            : "(未连管理端)";
        var sb = new StringBuilder();
        sb.Append(AppInfo.Name + " 运行日志  导出于 " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "\r\n");
        sb.Append("版本:" + DeviceIdentity.ClientVersion + "   机器:" + DeviceIdentity.MachineName
            + (string.IsNullOrWhiteSpace(_agent?.DisplayName) ? "" : "(管理端名称:" + _agent!.DisplayName + ")") + "\r\n");
        sb.Append("数据目录:" + Paths.DataDir + "\r\n");
        sb.Append("模型目录:" + _settings.ResolveModelDir() + "   引擎:"
            + (_settings.UseSenseVoice ? "SenseVoice 非流式" : "14M 流式(回退)") + "\r\n");
        sb.Append("麦克风:" + mic + "   状态:" + (_pipeline != null && _pipeline.IsRunning ? "监听中" : "已停止") + "\r\n");
        sb.Append("管理端:" + (string.IsNullOrWhiteSpace(_settings.ServerUrl) ? "(未配置,离线运行)" : _settings.ServerUrl)
            + "   " + _lblServerState?.Text + "   时钟偏差:" + skew + "\r\n");
        sb.Append("词表:" + (_keywordsManaged ? "管理端下发 第 " + _loggedKeywordVersion + " 版" : "本机维护")
            + ",共 " + _keywords.Items.Count + " 个(启用 " + _keywords.ActiveItems().Count + " 个)   广播计划:"
            + (_scheduler != null ? _scheduler.PlanCount + " 条" : "未启用") + "\r\n");
        sb.Append("命中上报:" + UploadSummary() + "\r\n");
        sb.Append((_settings.HasTrial ? "试用剩余:" + Math.Max(0, _trialDaysLeft) + " 天" : "授权:本机直连云端") + "\r\n");
        return sb.ToString();
    }

    /// <summary>
    /// The checks run in order: uploading disabled in config, then no server address, then the
    /// pending count; a failure reading the count is shown inline instead of thrown.
    /// </summary>
    private string UploadSummary()
    {
        if (!_settings.UploadHits) return "已在 config.json 关闭";
        if (string.IsNullOrWhiteSpace(_settings.ServerUrl)) return "未配置管理端,不上报";
        try
        {
            int pending = _log.PendingCount();
            return (pending == 0 ? "已全部上报" : "待上报 " + pending + " 条")
                + ",上下文" + (_settings.UploadHitContext ? "附带" : "不传");
        }
        catch (Exception ex)
        {
            return "(读取失败:" + RunLog.Describe(ex) + ")";
        }
    }

    // ========================= 监听 =========================
    private void ToggleRun()
    {
        if (_pipeline != null && _pipeline.IsRunning) StopRun();
        else StartRun();
    }

    /// <summary>
    /// Refuses to start without commercial use enabled and jumps to the license tab. Otherwise it
    /// saves the chosen microphone index into the settings (in memory only), builds a fresh
    /// pipeline, wires its events and starts it; any exception disposes the half-built pipeline,
    /// sets _pipeline back to null and reports the microphone as failed.
    /// </summary>
    private void StartRun()
    {
        if (!CommercialEnabled)
        {
            _tabs.SelectedTab = _licensePage;
            MessageBox.Show(this,
                (_trialExpired ? "试用已到期" : "本机未激活") + ",无法开始监听。\r\n\r\n" +
                "在「授权」页输入激活码即可立即恢复,不用重装软件;\r\n" +
                "也可以请管理员在管理端「设备管理」页为本机激活,最多 30 秒后自动生效。",
                "需要授权", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        try
        {
            _settings.MicDeviceIndex = _cboDevice.SelectedIndex;
            RunLog.Run("开始监听 — " + _keywords.ActiveItems().Count + " 个启用词,麦克风「"
                + (_cboDevice.SelectedItem?.ToString() ?? "(未知)") + "」");
            _pipeline = new DetectionPipeline(_settings, _keywords);
            _pipeline.Hit += OnHit;
            _pipeline.TextUpdated += OnTextUpdated;
            _pipeline.LevelUpdated += OnLevelUpdated;
            // The Failed handler compares sender with the current _pipeline so a failure reported
            // by an older pipeline after a restart or stop does not stop the newer one.
            _pipeline.Failed += (sender, ex) => BeginInvoke(new Action(() =>
            {
                RunLog.Error("识别流程出错", ex);
                ReportMic(false, ex.Message);
                if (sender == _pipeline) StopRun();
                ShowError(ex);
            }));
            // Events are wired before Start so no early hit, text or level update is missed.
            _pipeline.Start();
            ReportMic(true, "");

            _btnStart.Text = "停止监听";
            _btnStart.BackColor = Color.FromArgb(192, 57, 43);
            _lblStatus.ForeColor = Color.FromArgb(39, 132, 73);
            _lblStatus.Text = RunningStatusText();
            UpdateStatusVisuals();
        }
        catch (Exception ex)
        {
            _pipeline?.Dispose();
            _pipeline = null;
            RunLog.Error("开始监听失败", ex);
            ReportMic(false, ex.Message);
            ShowError(ex);
        }
    }

    /// <summary>
    /// Copies the microphone state onto the agent, with the error cut to 80 characters; without an
    /// agent it does nothing.
    /// </summary>
    private void ReportMic(bool ok, string error)
    {
        if (_agent == null) return;
        _agent.MicOk = ok;
        _agent.MicError = ok ? "" : Truncate(error, 80);
    }

    /// <summary>
    /// Strings over max are cut to max characters plus "…", e.g. a 100-character error becomes 80
    /// characters and an ellipsis; null or empty returns "".
    /// </summary>
    private static string Truncate(string s, int max)
    {
        if (string.IsNullOrEmpty(s)) return "";
        return s.Length > max ? s[..max] + "…" : s;
    }

    /// <summary>
    /// The hotwords part reads the pipeline's own HotwordsActive, so it shows what the engine
    /// applied rather than the checkbox.
    /// </summary>
    private string RunningStatusText()
    {
        var hot = _pipeline != null && _pipeline.HotwordsActive ? "hotwords 已启用" : "hotwords 未启用";
        return "监听中 — " + _keywords.ActiveItems().Count + " 个禁用词 · " + hot;
    }

    /// <summary>
    /// Safe to call when nothing is running: a dispose failure is logged and shown, but the UI is
    /// still reset to stopped. "停止监听" is logged only when it really was running, and pending alerts
    /// are cancelled so no repeat fires after stopping.
    /// </summary>
    private void StopRun()
    {
        bool wasRunning = _pipeline != null && _pipeline.IsRunning;
        try
        {
            _pipeline?.Dispose();
        }
        catch (Exception ex)
        {
            RunLog.Error("停止监听出错", ex);
            ShowError(ex);
        }
        _pipeline = null;
        if (wasRunning) RunLog.Run("停止监听");

        _btnStart.Text = "开始监听";
        _btnStart.BackColor = Color.FromArgb(52, 120, 219);
        _lblStatus.ForeColor = Color.FromArgb(120, 125, 130);
        _lblStatus.Text = "已停止";
        _barLevel.Value = 0;
        AlertManager.CancelPending();
        UpdateStatusVisuals();
    }

    private void ShowError(Exception ex)
    {
        MessageBox.Show(this, ex.Message, "出错了", MessageBoxButtons.OK, MessageBoxIcon.Error);
    }

    /// <summary>
    /// Pipeline events come from outside the UI thread; BeginInvoke needs a window handle, hence
    /// the IsHandleCreated check.
    /// </summary>
    private void OnLevelUpdated(object? sender, LevelEventArgs e)
    {
        if (!IsHandleCreated || IsDisposed) return;
        BeginInvoke(new Action(() =>
        {
            // An RMS of 0.05 fills the bar: 0.02 gives 40, 0.08 is capped at 100; Math.Max keeps a
            // negative value at 0.
            int level = (int)Math.Min(100.0, e.Rms / 0.05 * 100.0);
            _barLevel.Value = Math.Max(0, level);
            _lblLevel.Text = "RMS " + e.Rms.ToString("F3") + (e.Gated ? "(门限下)" : "");
        }));
    }

    private void OnTextUpdated(object? sender, string text)
    {
        if (!IsHandleCreated || IsDisposed) return;
        BeginInvoke(new Action(() => _txtRecognized.Text = text));
    }

    /// <summary>
    /// Raises the alert, adds the hit to the top of this run's list and records it in the hit log,
    /// then asks the agent to queue an upload. A hit with a clip path starts as "录制中" until
    /// RefreshClipStates sees the file; failures writing the log are only logged, so the alert and
    /// row are kept.
    /// </summary>
    private void OnHit(object? sender, HitEventArgs e)
    {
        if (!IsHandleCreated || IsDisposed) return;
        BeginInvoke(new Action(() =>
        {
            var way = AlertManager.Trigger(_settings, e.Keyword);

            var item = new ListViewItem(e.Time.ToString("yyyy-MM-dd HH:mm:ss"));
            item.SubItems.Add(e.Keyword);
            item.SubItems.Add(e.Score.ToString("F2"));
            item.SubItems.Add(way);
            item.SubItems.Add(string.IsNullOrEmpty(e.ClipPath) ? "—" : "录制中");
            item.SubItems.Add(e.Context);
            item.Tag = new ClipInfo { RelPath = e.ClipPath, HitTime = e.Time };
            _lstHits.Items.Insert(0, item);

            try
            {
                _log.Add(new HitRecord
                {
                    Time = e.Time,
                    Keyword = e.Keyword,
                    Score = e.Score,
                    AlertWay = way,
                    Context = e.Context,
                    ClipPath = e.ClipPath,
                });
                _agent?.QueueHit();
            }
            catch (Exception ex)
            {
                RunLog.Error("写命中日志失败", ex);
            }
        }));
    }

    /// <summary>
    /// Resolves the clip under the data folder, turning '/' into '\\'. A missing file within
    /// ClipPostSeconds+1 seconds of the hit counts as still recording, e.g. with 5 s and 2.3 s
    /// elapsed the wait is ceil(6-2.3)=4 s; later it counts as gone.
    /// </summary>
    private void PlaySelectedClip(ListView list)
    {
        if (list.SelectedItems.Count == 0) return;
        var info = list.SelectedItems[0].Tag as ClipInfo;
        if (info == null || string.IsNullOrEmpty(info.RelPath))
        {
            MessageBox.Show(this, "这条命中没有留存录音(命中时录音留存未开启)。", "无录音",
                MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        var path = Paths.InData(info.RelPath.Replace('/', '\\'));
        if (!File.Exists(path))
        {
            double elapsed = (DateTime.Now - info.HitTime).TotalSeconds;
            double needed = _settings.ClipPostSeconds + 1.0;
            if (elapsed < needed)
            {
                MessageBox.Show(this,
                    "录音还在录制中 —— 需要录完命中后的 " + _settings.ClipPostSeconds.ToString("0.#") + " 秒。\r\n" +
                    "约 " + Math.Max(1, (int)Math.Ceiling(needed - elapsed)) + " 秒后再双击即可回放。",
                    "录音尚未完成", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            MessageBox.Show(this,
                "找不到这条命中的录音:\r\n" + path + "\r\n\r\n可能已超过保留期被自动清理,或当时写入失败(无写入权限、被安全软件拦截)。",
                "录音不存在", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        try
        {
            // The previous player is disposed before a new one is made; Play returns at once and
            // plays in the background, so double-clicking another row replaces the current
            // playback.
            _player?.Dispose();
            _player = new System.Media.SoundPlayer(path);
            _player.Play();
        }
        catch (Exception ex)
        {
            RunLog.Error("回放录音失败", ex);
            ShowError(ex);
        }
    }

    /// <summary>
    /// Checks only rows still marked "录制中": an existing file turns the cell green "有", and no file
    /// more than ClipPostSeconds+10 seconds after the hit turns it red "失败", e.g. 15 s with a 5 s
    /// post window.
    /// </summary>
    private void RefreshClipStates()
    {
        foreach (ListViewItem item in _lstHits.Items)
        {
            if (item.Tag is not ClipInfo info || string.IsNullOrEmpty(info.RelPath)) continue;
            if (item.SubItems[ClipColumn].Text != "录制中") continue;

            if (File.Exists(Paths.InData(info.RelPath.Replace('/', '\\'))))
            {
                // Sub-item colours are ignored unless UseItemStyleForSubItems is turned off for
                // the row.
                item.UseItemStyleForSubItems = false;
                item.SubItems[ClipColumn].Text = "有";
                item.SubItems[ClipColumn].ForeColor = Color.FromArgb(39, 132, 73);
            }
            else if ((DateTime.Now - info.HitTime).TotalSeconds > _settings.ClipPostSeconds + 10.0)
            {
                item.UseItemStyleForSubItems = false;
                item.SubItems[ClipColumn].Text = "失败";
                item.SubItems[ClipColumn].ForeColor = Color.FromArgb(192, 57, 43);
            }
        }
    }

    /// <summary>
    /// Reloads the newest 200 records, builds per-keyword counts for the stats label, and fills the
    /// list; the clip cell checks the file now ("有" or "已清理") and the upload cell shows "—" when
    /// uploading is off or no server is set.
    /// </summary>
    private void ReloadLog()
    {
        _lstLog.Items.Clear();
        bool uploading = _settings.UploadHits && !string.IsNullOrWhiteSpace(_settings.ServerUrl);
        try
        {
            var records = _log.Recent(200);

            var counts = new Dictionary<string, int>();
            foreach (var r in records)
                counts[r.Keyword] = counts.TryGetValue(r.Keyword, out var n) ? n + 1 : 1;
            UpdateKeywordStats(counts);

            foreach (var r in records)
            {
                var item = new ListViewItem(r.Time.ToString("yyyy-MM-dd HH:mm:ss"));
                item.SubItems.Add(r.Keyword);
                item.SubItems.Add(r.Score.ToString("F2"));
                item.SubItems.Add(r.AlertWay);
                var clip = "—";
                if (!string.IsNullOrEmpty(r.ClipPath))
                    clip = File.Exists(Paths.InData(r.ClipPath.Replace('/', '\\'))) ? "有" : "已清理";
                item.SubItems.Add(clip);
                item.SubItems.Add(r.Context);
                item.SubItems.Add(!uploading ? "—" : r.Uploaded ? "已上报" : "待上报");
                item.Tag = new ClipInfo { RelPath = r.ClipPath, HitTime = r.Time };
                _lstLog.Items.Add(item);
            }
            RefreshUploadState(uploading);
        }
        catch (Exception ex)
        {
            RunLog.Error("读取命中日志失败", ex);
            ShowError(ex);
        }
    }

    /// <summary>
    /// Sorts keywords by count descending and breaks ties by ordinal key order, e.g. {a:2, b:5,
    /// c:2} gives "近 3 词/9 条" followed by "b×5  a×2  c×2".
    /// </summary>
    private void UpdateKeywordStats(Dictionary<string, int> counts)
    {
        if (_lblKeywordStats == null) return;
        if (counts.Count == 0)
        {
            _lblKeywordStats.Text = "暂无命中记录";
            return;
        }

        var sorted = new List<KeyValuePair<string, int>>(counts);
        sorted.Sort((a, b) => b.Value == a.Value
            ? string.Compare(a.Key, b.Key, StringComparison.Ordinal)
            : b.Value.CompareTo(a.Value));

        var sb = new StringBuilder("关键词统计(近 " + sorted.Count + " 词/" + SumCounts(counts) + " 条):");
        for (int i = 0; i < sorted.Count; i++)
        {
            if (i > 0) sb.Append("  ");
            sb.Append(sorted[i].Key).Append('×').Append(sorted[i].Value);
        }
        _lblKeywordStats.Text = sb.ToString();
    }

    private static int SumCounts(Dictionary<string, int> counts)
    {
        int total = 0;
        foreach (var c in counts.Values) total += c;
        return total;
    }

    /// <summary>
    /// Without uploading the label always reads "未配置管理端,不上报", including the case where uploading is
    /// switched off in config.
    /// </summary>
    private void RefreshUploadState(bool uploading)
    {
        if (_lblUploadState == null) return;
        if (!uploading)
        {
            _lblUploadState.ForeColor = Color.FromArgb(120, 125, 130);
            _lblUploadState.Text = "未配置管理端,不上报";
            return;
        }
        int pending = _log.PendingCount();
        _lblUploadState.Text = pending == 0 ? "已全部上报管理端" : "待上报 " + pending + " 条";
        _lblUploadState.ForeColor = pending == 0 ? Color.FromArgb(39, 132, 73) : Color.FromArgb(168, 100, 0);
    }

    /// <summary>
    /// Only a user close without _reallyExit is intercepted, and it is cancelled: hidden to the
    /// tray or minimized as configured, with listening continuing. Any other close reason, or a
    /// flagged exit, stops listening, the scheduler, the agent, pending alerts and the tray icon
    /// before the base handler runs.
    /// </summary>
    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        if (!_reallyExit && e.CloseReason == CloseReason.UserClosing)
        {
            e.Cancel = true;
            if (_settings.MinimizeToTray)
            {
                Hide();
                _tray!.ShowBalloonTip(1500, AppInfo.Name, "已收进托盘,继续在后台监听。", ToolTipIcon.Info);
                return;
            }
            WindowState = FormWindowState.Minimized;
            return;
        }

        StopRun();
        _scheduler?.Stop();
        _agent?.Dispose();
        AlertManager.CancelPending();
        if (_tray != null)
        {
            // The tray icon is hidden before disposal so it does not linger in the notification
            // area.
            _tray.Visible = false;
            _tray.Dispose();
            _tray = null;
        }
        base.OnFormClosing(e);
    }

    // ========================= 授权 =========================
    private TabPage? _licensePage;
    /// <summary>
    /// Kept as a field so it lives as long as the form; it is started in the constructor.
    /// </summary>
    private System.Windows.Forms.Timer? _trialTimer;
    /// <summary>
    /// Checked for null by every method that touches it; it is null from BuildLicensePage on in the
    /// personal edition.
    /// </summary>
    private TextBox? _txtLicServerUrl;   // 个人版没有管理端地址输入
    private TextBox? _txtLicCode;
    private TextBox? _txtReleasedCode;
    private Label? _lblLicState;
    private Label? _lblLicDetail;
    private Label? _lblLicHint;
    private Button? _btnActivate;
    private Button? _btnUnbind;
    private Button? _btnViewReleased;
    private Button? _btnLicRefresh;
    private Button? _btnLicSaveUrl;
    private Panel? _pnlLicBanner;
    private Label? _lblLicBanner;

    // ========================= 监听 / 关键词 / 设置 =========================
    private TabControl _tabs = null!;
    private ComboBox _cboDevice = null!;
    private Button _btnStart = null!;
    private Label _lblStatus = null!;
    private Label _lblLevel = null!;
    private Label _lblTrial = null!;
    private ProgressBar _barLevel = null!;
    private TextBox _txtRecognized = null!;
    private ListView _lstHits = null!;

    private DataGridView _grid = null!;
    /// <summary>
    /// Replaced whenever RefreshKeywordGrid runs, so SaveKeywords always reads the list the grid
    /// currently shows.
    /// </summary>
    private BindingList<Keyword> _binding = null!;
    private Button _btnSaveKeywords = null!;
    private Label _lblKeywordTip = null!;
    /// <summary>收到过管理端下发的词表 ⇒ 本机词表只读,由管理端统一维护。</summary>
    private bool _keywordsManaged;

    private NumericUpDown _numRms = null!;
    private NumericUpDown _numCooldown = null!;
    private NumericUpDown _numHotScore = null!;
    private NumericUpDown _numThreads = null!;
    private CheckBox _chkGlow = null!;
    private CheckBox _chkPopup = null!;
    private CheckBox _chkSound = null!;
    private CheckBox _chkHotwords = null!;
    private CheckBox _chkAutoStart = null!;
    private CheckBox _chkSaveClips = null!;
    private CheckBox _chkLogTranscripts = null!;
    private CheckBox? _chkUploadContext;   // 个人版没有管理端可传 ⇒ 没有这个开关
    private NumericUpDown _numClipPre = null!;
    private NumericUpDown _numClipPost = null!;
    private NumericUpDown _numClipDays = null!;
    /// <summary>
    /// Must stay in the same order as the three items in _cboAlertPos; the combo index selects the
    /// stored value.
    /// </summary>
    private static readonly string[] AlertPositionValues = { "BottomRight", "TopCenter", "TopRight" };

    private NumericUpDown _numRepeat = null!;
    private NumericUpDown _numRepeatGap = null!;
    private ComboBox _cboAlertPos = null!;
    private RadioButton _rdoTray = null!;
    private RadioButton _rdoTaskbar = null!;
    private TextBox _txtModelDir = null!;
    private TextBox? _txtServerUrl;   // 个人版没有管理端这条线
    private Label _lblModelActual = null!;
    private Label? _lblServerState;
    /// <summary>
    /// Null when offline or no address is configured; RestartAgent disposes and replaces it.
    /// </summary>
    private ServerAgent? _agent;
    private BroadcastScheduler? _scheduler;
    /// <summary>
    /// Three states: null before anything is logged for the current agent, then the last connected
    /// flag written to the run log.
    /// </summary>
    private bool? _loggedServerConnected;
    /// <summary>
    /// 0 until the server sends a list; it is used both for the "vA → vB" log lines and for the
    /// environment summary.
    /// </summary>
    private int _loggedKeywordVersion;
    private ListView _lstLog = null!;
    private Label _lblUploadState = null!;
    private Label _lblKeywordStats = null!;
    /// <summary>
    /// Kept so the previous player can be disposed before a new clip starts.
    /// </summary>
    private System.Media.SoundPlayer? _player;
    private System.Windows.Forms.Timer _clipTimer = null!;
    private ListView? _lstBroadcast;   // 个人版没有广播通道

    /// <summary>
    /// Carried in the Tag of every hit row: RelPath is the clip path relative to the data folder
    /// (empty or null when no clip was kept) and HitTime drives the still-recording and failed
    /// timing checks.
    /// </summary>
    private class ClipInfo
    {
        public string? RelPath;
        public DateTime HitTime;
    }
}
