/*
 * Runs the main diagnostic window. It has a left column of action buttons, and a content area that
 * shows either the result list with its two detail panes or a single embedded tool form. Below
 * these sit an operation log and a status strip of network values. Each diagnostic action first
 * passes an authentication check, then clears the shared result list and runs engine work on a
 * background thread. The engine reports results and log lines through callbacks that marshal back
 * to the UI thread with BeginInvoke. When a run finishes, the results are filtered, the counts and
 * network snapshot are refreshed and a report is saved automatically. A cached network snapshot,
 * collected at startup, after each run and once a minute, feeds the status strip, the adapter name
 * and several engine calls.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;
using DraroLio.Services;

namespace DraroLio
{
    /// <summary>
    /// Top-level window that owns the diagnostic engine, the result list and the hosted tool forms.
    /// Every control field is created in BuildUi or BuildDiagnosticPanel before any handler can
    /// run.
    /// </summary>
    public sealed class MainForm : Form
    {
        /// <summary>
        /// Kept in step with the list view: AddResult appends to both, and ClearAndRun and
        /// ImportResults clear both. The list is also handed to ResultConfidence.Filter, the report
        /// writers and the counters, all on the UI thread.
        /// </summary>
        private readonly List<DiagnosticResult> _results = new List<DiagnosticResult>();
        /// <summary>
        /// Built once in the constructor with callbacks into this form, so engine output lands in
        /// this window's list and log.
        /// </summary>
        private readonly DiagnosticEngine _engine;
        /// <summary>
        /// Latest collected network state, or null until the first collection finishes.
        /// RefreshSnapshot assigns it from background threads, and EnsureSnapshot fills it on
        /// demand when it is still null.
        /// </summary>
        private NetworkSnapshot _snapshot;

        /// <summary>
        /// The left-column buttons. Most are switched off together by SetBusy while a background
        /// run is active.
        /// </summary>
        private Button _btnFull, _btnSpecial, _btnScheduled, _btnWifi, _btnWebsite, _btnBandwidth, _btnRepair, _btnExport, _btnRefresh, _btnOnt, _btnDnsOptimizer, _btnGameLatency, _btnSimpleMode, _btnBackToDiag;
        private CheckBox _chkVerbose;
        private Panel _contentPanel;
        /// <summary>
        /// The one tool form currently hosted in the content panel, or null while the diagnostic
        /// page is shown.
        /// </summary>
        private Form _embeddedForm;
        private Panel _diagPanel;
        private SplitContainer _mainSplit;
        private ListView _list;
        private TextBox _detail;
        private RichTextBox _txtSimple;
        /// <summary>
        /// Its Tag carries the fix key chosen by ShowSelected, and RunQuickFixForSelected reads the
        /// key back from there.
        /// </summary>
        private Button _btnQuickFix;
        private TextBox _log;
        private ToolStripStatusLabel _stIp, _stGateway, _stDns, _stPublic, _stCount;
        private System.Windows.Forms.Timer _timer;
        private ContextMenuStrip _repairMenu;
        /// <summary>
        /// Start time of the latest RunAsync call, used for the elapsed seconds in the log line and
        /// in the completion message.
        /// </summary>
        private DateTime _diagStart;

        public MainForm()
        {
            // The same base title is restored by CloseEmbeddedForm and extended with a page name
            // by ShowEmbeddedForm.
            this.Text = AppBrand.WithUserAndContact("蓝海宽带工程师一键诊断工具");
            this.StartPosition = FormStartPosition.CenterScreen;
            this.MinimumSize = new Size(1180, 780);
            this.Size = new Size(1320, 900);
            this.WindowState = FormWindowState.Maximized;
            this.Font = new Font("Microsoft YaHei UI", 9f);
            this.BackColor = UiTheme.Surface;
            AppIcon.Apply(this);

            // The engine gets three callbacks: a result sink, a log sink that also writes to
            // Logger, and a verbose predicate. The predicate reads the checkbox on every call. Its
            // null test matters because the engine is built before BuildUi creates the checkbox.
            _engine = new DiagnosticEngine(
                AddResult,
                delegate(string m) { Log(m); Logger.Info("Diag", m); },
                delegate() { return _chkVerbose != null && _chkVerbose.Checked; });

            // Order matters here. BuildUi must create the status labels before RefreshSnapshot's
            // UpdateStatus writes to them, and the first refresh asks for the public IP while
            // later timer refreshes do not.
            BuildUi();
            RefreshSnapshot(true);
            StartTimer();
        }

        /// <summary>
        /// Builds the whole window layout and wires every button handler. Each nav button stays
        /// usable only through these handlers.
        /// </summary>
        private void BuildUi()
        {
            // ─── Root layout ───
            TableLayoutPanel root = new TableLayoutPanel();
            root.Dock = DockStyle.Fill;
            root.RowCount = 4;
            root.ColumnCount = 2;
            root.BackColor = UiTheme.Surface;
            root.Padding = new Padding(12);
            // Two columns: a fixed 260-pixel navigation column and a content column that takes the
            // rest. Rows: a 112-pixel header, the flexible content area, a 190-pixel log and a
            // 28-pixel status strip.
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 260F));
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 112F));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 190F));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 28F));
            this.Controls.Add(root);

            // ─── Top left header ───
            TableLayoutPanel headerPanel = new TableLayoutPanel();
            headerPanel.Dock = DockStyle.Fill;
            headerPanel.BackColor = UiTheme.DeepBlue;
            headerPanel.Padding = new Padding(16, 16, 14, 14);
            headerPanel.ColumnCount = 1;
            headerPanel.RowCount = 2;
            headerPanel.RowStyles.Add(new RowStyle(SizeType.Absolute, 42F));
            headerPanel.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            root.Controls.Add(headerPanel, 0, 0);

            Label titleText = new Label();
            titleText.Dock = DockStyle.Fill;
            titleText.Text = AppBrand.WithContact("蓝海宽带");
            titleText.Font = new Font("Microsoft YaHei UI", 12.5F, FontStyle.Bold);
            titleText.ForeColor = Color.White;
            titleText.TextAlign = ContentAlignment.MiddleLeft;
            titleText.AutoEllipsis = true;
            Label subText = new Label();
            subText.Dock = DockStyle.Fill;
            subText.Text = "工程师一键诊断工具";
            subText.Font = new Font("Microsoft YaHei UI", 9.5F);
            subText.ForeColor = Color.FromArgb(218, 232, 255);
            subText.TextAlign = ContentAlignment.MiddleLeft;
            subText.AutoEllipsis = true;
            headerPanel.Controls.Add(titleText, 0, 0);
            headerPanel.Controls.Add(subText, 0, 1);

            // ─── Right header ───
            TableLayoutPanel consolePanel = new TableLayoutPanel();
            consolePanel.Dock = DockStyle.Fill;
            consolePanel.BackColor = UiTheme.LightBlue;
            consolePanel.Padding = new Padding(18, 14, 18, 14);
            consolePanel.ColumnCount = 1;
            consolePanel.RowCount = 2;
            consolePanel.RowStyles.Add(new RowStyle(SizeType.Absolute, 36F));
            consolePanel.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            root.Controls.Add(consolePanel, 1, 0);

            Label helpTitle = new Label();
            helpTitle.Dock = DockStyle.Fill;
            helpTitle.Text = AppBrand.WithContact("网络诊断控制台");
            helpTitle.Font = new Font("Microsoft YaHei UI", 16F, FontStyle.Bold);
            helpTitle.ForeColor = UiTheme.DeepBlue;
            helpTitle.TextAlign = ContentAlignment.MiddleLeft;
            helpTitle.AutoEllipsis = true;
            Label helpText = new Label();
            helpText.Dock = DockStyle.Fill;
            helpText.Text = "所有检测、修复和报告功能均需 APP 账号登录验证；敏感修复会再次向服务器确认会话有效。";
            helpText.Font = new Font("Microsoft YaHei UI", 9.5F);
            helpText.ForeColor = UiTheme.MutedText;
            helpText.TextAlign = ContentAlignment.MiddleLeft;
            helpText.AutoEllipsis = true;
            consolePanel.Controls.Add(helpTitle, 0, 0);
            consolePanel.Controls.Add(helpText, 0, 1);

            // ─── Left nav (scrollable) ───
            Panel navHost = new Panel();
            navHost.Dock = DockStyle.Fill;
            navHost.BackColor = Color.White;
            navHost.Padding = new Padding(12, 10, 12, 10);
            root.Controls.Add(navHost, 0, 1);

            FlowLayoutPanel leftButtons = new FlowLayoutPanel();
            leftButtons.Dock = DockStyle.Fill;
            // Buttons stack top-down without wrapping, and AutoScroll adds a scrollbar when the
            // column is shorter than the stacked buttons.
            leftButtons.WrapContents = false;
            leftButtons.FlowDirection = FlowDirection.TopDown;
            leftButtons.AutoScroll = true;
            navHost.Controls.Add(leftButtons);

            Label primaryTitle = new Label();
            primaryTitle.Text = "功能导航";
            primaryTitle.Width = 205; primaryTitle.Height = 26;
            primaryTitle.Font = new Font("Microsoft YaHei UI", 10F, FontStyle.Bold);
            primaryTitle.ForeColor = UiTheme.DeepBlue;
            primaryTitle.TextAlign = ContentAlignment.MiddleLeft;
            leftButtons.Controls.Add(primaryTitle);

            // The two main actions use 56-pixel buttons with 14-point text, and the others 48
            // pixels with 11.5-point text. All are 205 pixels wide so they fit the 260-pixel
            // column after padding.
            _btnFull = HeroBtn("①  一键检测", UiTheme.PrimaryBlue, 56, 14F);
            _btnSpecial = HeroBtn("一键直播/苹果诊断", UiTheme.PrimaryBlue, 48, 11.5F);
            _btnScheduled = HeroBtn("一键定时掉线分析", UiTheme.PrimaryBlue, 48, 11.5F);
            _btnWifi = HeroBtn("一键 Wi-Fi 检测", UiTheme.PrimaryBlue, 48, 11.5F);
            _btnWebsite = HeroBtn("一键网页测速", UiTheme.PrimaryBlue, 48, 11.5F);
            _btnBandwidth = HeroBtn("一键带宽测速", UiTheme.PrimaryBlue, 48, 11.5F);
            _btnRepair = HeroBtn("②  一键修复", UiTheme.Success, 56, 14F);
            _btnExport = HeroBtn("一键保存报告", UiTheme.Warning, 48, 11.5F);
            leftButtons.Controls.Add(_btnFull);
            leftButtons.Controls.Add(_btnSpecial);
            leftButtons.Controls.Add(_btnScheduled);
            leftButtons.Controls.Add(_btnWifi);
            leftButtons.Controls.Add(_btnWebsite);
            leftButtons.Controls.Add(_btnBandwidth);
            leftButtons.Controls.Add(_btnRepair);
            leftButtons.Controls.Add(_btnExport);

            Label secondaryTitle = new Label();
            secondaryTitle.Text = "辅助工具";
            secondaryTitle.Width = 205; secondaryTitle.Height = 26;
            secondaryTitle.Margin = new Padding(0, 8, 0, 2);
            secondaryTitle.Font = new Font("Microsoft YaHei UI", 10F, FontStyle.Bold);
            secondaryTitle.ForeColor = UiTheme.DeepBlue;
            secondaryTitle.TextAlign = ContentAlignment.MiddleLeft;
            leftButtons.Controls.Add(secondaryTitle);

            _btnBackToDiag = SmallBtn("诊断结果");
            _btnRefresh = SmallBtn("刷新状态");
            _btnOnt = SmallBtn("光猫探测");
            _btnDnsOptimizer = SmallBtn("DNS 优化");
            _btnGameLatency = SmallBtn("游戏掉包/延迟");
            _btnSimpleMode = SmallBtn("返回简单模式");
            _chkVerbose = new CheckBox();
            _chkVerbose.Text = "显示原始命令输出";
            _chkVerbose.Width = 205; _chkVerbose.Height = 26;
            _chkVerbose.Margin = new Padding(0, 6, 0, 0);
            _chkVerbose.ForeColor = UiTheme.TextDark;
            leftButtons.Controls.Add(_btnBackToDiag);
            leftButtons.Controls.Add(_btnRefresh);
            leftButtons.Controls.Add(_btnOnt);
            leftButtons.Controls.Add(_btnDnsOptimizer);
            leftButtons.Controls.Add(_btnGameLatency);
            leftButtons.Controls.Add(_btnSimpleMode);
            leftButtons.Controls.Add(_chkVerbose);

            // Shared host for the diagnostic panel and for any embedded form. Only one of them is
            // visible at a time.
            _contentPanel = new Panel();
            _contentPanel.Dock = DockStyle.Fill;
            _contentPanel.BackColor = UiTheme.Surface;
            _contentPanel.Padding = new Padding(12, 0, 0, 0);
            root.Controls.Add(_contentPanel, 1, 1);

            // Needs _contentPanel to exist first, because the diagnostic panel is added into it.
            BuildDiagnosticPanel();

            // ─── Bottom: log label + log ───
            TableLayoutPanel logHost = new TableLayoutPanel();
            logHost.Dock = DockStyle.Fill;
            logHost.Padding = new Padding(0);
            logHost.ColumnCount = 1;
            logHost.RowCount = 2;
            logHost.RowStyles.Add(new RowStyle(SizeType.Absolute, 32F));
            logHost.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            // The log row spans both columns, so the log runs the full window width beneath the
            // navigation and content areas.
            root.Controls.Add(logHost, 0, 2);
            root.SetColumnSpan(logHost, 2);

            Label logTitle = new Label();
            logTitle.Dock = DockStyle.Fill;
            logTitle.Text = "  操作日志";
            logTitle.Font = new Font("Microsoft YaHei UI", 9.5F, FontStyle.Bold);
            logTitle.ForeColor = Color.White;
            logTitle.BackColor = UiTheme.DeepBlue;
            logTitle.TextAlign = ContentAlignment.MiddleLeft;
            logHost.Controls.Add(logTitle, 0, 0);

            _log = new TextBox();
            _log.Dock = DockStyle.Fill;
            _log.Multiline = true;
            _log.ScrollBars = ScrollBars.Vertical;
            _log.ReadOnly = true;
            _log.WordWrap = true;
            _log.BackColor = UiTheme.LogBack;
            _log.ForeColor = UiTheme.LogFore;
            _log.Font = new Font("Microsoft YaHei UI", 9.5F);
            logHost.Controls.Add(_log, 0, 1);

            // ─── Bottom StatusStrip ───
            StatusStrip status = new StatusStrip();
            // Placeholder texts stay until the first background collection reaches UpdateStatus.
            _stIp = new ToolStripStatusLabel("IP: 读取中");
            _stGateway = new ToolStripStatusLabel("网关: 读取中");
            _stDns = new ToolStripStatusLabel("DNS: 读取中");
            _stPublic = new ToolStripStatusLabel("公网 IP: 读取中");
            _stCount = new ToolStripStatusLabel("诊断项 0 | 问题 0 | 高优先 0");
            status.Items.Add(_stIp); status.Items.Add(new ToolStripStatusLabel(" | "));
            status.Items.Add(_stGateway); status.Items.Add(new ToolStripStatusLabel(" | "));
            status.Items.Add(_stDns); status.Items.Add(new ToolStripStatusLabel(" | "));
            status.Items.Add(_stPublic); status.Items.Add(new ToolStripStatusLabel(" | "));
            status.Items.Add(_stCount);
            root.Controls.Add(status, 0, 3);
            root.SetColumnSpan(status, 2);

            // ─── Event handlers ───
            _btnBackToDiag.Click += delegate
            {
                // Results found in simple mode come along to the result page.
                SimpleDiagForm simple = _embeddedForm as SimpleDiagForm;
                // If simple mode has any results, ImportResults shows them on the diagnostic page.
                // With none, or when no simple-mode form is hosted, the page is simply shown
                // again.
                List<DiagnosticResult> simpleResults = simple == null ? null : simple.GetResultsSnapshot();
                if (simpleResults != null && simpleResults.Count > 0) ImportResults(simpleResults);
                else ShowDiagnosticPage();
            };
            _btnFull.Click += delegate
            {
                // ClearAndRun does the authentication check, so this handler needs no check of its
                // own.
                ClearAndRun("全面诊断", delegate() { _engine.RunFull(); });
            };
            _btnSpecial.Click += delegate
            {
                // Only a Yes answer starts the special run. Closing the box or answering No leaves
                // the current results untouched.
                DialogResult ok = MessageBox.Show(this,
                    "专项诊断会做同 Wi-Fi 旁路推断：检测本机 Wi-Fi、网关、外网、DNS 和直播平台连通性，但不能直接读取苹果手机直播 App 状态。现在开始？",
                    "直播/苹果专项诊断", MessageBoxButtons.YesNo, MessageBoxIcon.Information);
                if (ok == DialogResult.Yes) ClearAndRun("直播/苹果专项诊断", delegate() { _engine.RunLiveAppleSpecial(); });
            };
            _btnScheduled.Click += delegate
            {
                DialogResult ok = MessageBox.Show(this,
                    "定时掉线专项会读取最近 7 天系统网络事件，并做短时网关/外网稳定性采样。现在开始？",
                    "定时掉线专项", MessageBoxButtons.YesNo, MessageBoxIcon.Information);
                if (ok == DialogResult.Yes) ClearAndRun("定时掉线专项", delegate() { _engine.RunScheduledFault(); });
            };
            _btnWifi.Click += delegate { ClearAndRun("Wi-Fi 分析", delegate() { _engine.WifiAnalysis(); }); };
            _btnWebsite.Click += delegate { ShowWebsiteSpeedDialog(); };
            _btnBandwidth.Click += delegate
            {
                // EnsureSnapshot runs inside the action, on the worker thread. A first-time
                // collection therefore does not block the window before the bandwidth check.
                ClearAndRun("带宽测速", delegate() { EnsureSnapshot(); _engine.BandwidthCheck(_snapshot); });
            };
            _btnOnt.Click += delegate
            {
                ClearAndRun("光猫探测", delegate() { EnsureSnapshot(); _engine.ProbeOnt(_snapshot); });
            };
            _btnRepair.Click += delegate
            {
                // A plain login check is enough to open the wizard. The adapter is passed as a
                // delegate, so the name is looked up only when the wizard asks for it.
                if (!AuthUi.EnsureAuthenticated(this)) return;
                ShowEmbeddedForm(new FixWizardForm(delegate() { return CurrentAdapter(); }, Log), "修复工具");
            };
            // A left click opens the repair wizard, and a right click opens the quick repair menu
            // instead.
            _btnRepair.MouseDown += delegate(object sender, MouseEventArgs e)
            {
                if (e.Button == MouseButtons.Right) ShowRepairMenu();
            };
            _btnExport.Click += delegate { ExportReport(); };
            _btnRefresh.Click += delegate { RefreshSnapshot(true); };
            _btnDnsOptimizer.Click += delegate
            {
                if (!AuthUi.EnsureAuthenticated(this)) return;
                ShowEmbeddedForm(new DnsOptimizerForm(), "DNS 优化");
            };
            _btnGameLatency.Click += delegate
            {
                if (!AuthUi.EnsureAuthenticated(this)) return;
                ShowEmbeddedForm(new GameLatencyForm(), "游戏掉包/延迟");
            };
            // Simple mode replaces the diagnostic page. Its results can be brought back with the
            // result-page button.
            _btnSimpleMode.Click += delegate {
                if (!AuthUi.EnsureAuthenticated(this)) return;
                ShowEmbeddedForm(new SimpleDiagForm(), "简单模式");
            };
        }

        /// <summary>
        /// Builds the result page: the list sits on top, with a plain-language pane and a raw
        /// detail text box below it. Both panes are refilled from the selected result by
        /// ShowSelected.
        /// </summary>
        private void BuildDiagnosticPanel()
        {
            _diagPanel = new Panel();
            _diagPanel.Dock = DockStyle.Fill;
            _contentPanel.Controls.Add(_diagPanel);

            _mainSplit = new SplitContainer();
            _mainSplit.Dock = DockStyle.Fill;
            _mainSplit.Orientation = Orientation.Horizontal;
            _mainSplit.SplitterDistance = 380;
            _diagPanel.Controls.Add(_mainSplit);

            _list = new ListView();
            _list.Dock = DockStyle.Fill;
            _list.View = View.Details;
            _list.FullRowSelect = true;
            _list.HideSelection = false;
            _list.Columns.Add("状态", 72);
            _list.Columns.Add("优先级", 72);
            _list.Columns.Add("模块", 150);
            _list.Columns.Add("项目", 230);
            _list.Columns.Add("结论", 680);
            // Selecting a row refills both detail panes. AddResult selects each new row, so the
            // panes follow the latest result during a run.
            _list.SelectedIndexChanged += delegate { ShowSelected(); };
            _list.Resize += delegate { ResizeListColumns(); };
            _mainSplit.Panel1.Controls.Add(_list);

            SplitContainer detailSplit = new SplitContainer();
            detailSplit.Dock = DockStyle.Fill;
            detailSplit.Orientation = Orientation.Horizontal;
            // The lower split puts the plain-language pane above and the raw detail text box
            // below.
            detailSplit.SplitterDistance = 240;
            _mainSplit.Panel2.Controls.Add(detailSplit);

            // ── Top: 大白话 header + Panel + RichTextBox + QuickFix Button ──
            Panel simpleHeader = new Panel();
            simpleHeader.Dock = DockStyle.Fill;
            simpleHeader.BackColor = Color.White;
            simpleHeader.Padding = new Padding(0);
            detailSplit.Panel1.Controls.Add(simpleHeader);

            Label simpleLabel = new Label();
            simpleLabel.Dock = DockStyle.Top;
            simpleLabel.Text = "  大白话说明";
            simpleLabel.Height = 34;
            simpleLabel.Font = new Font("Microsoft YaHei UI", 11f, FontStyle.Bold);
            simpleLabel.ForeColor = Color.White;
            simpleLabel.BackColor = BrandBlue;
            simpleLabel.TextAlign = ContentAlignment.MiddleLeft;
            simpleHeader.Controls.Add(simpleLabel);

            _btnQuickFix = new Button();
            _btnQuickFix.Text = "一键修复此问题";
            // Hidden until ShowSelected finds a fix key for a result that is not Ok.
            _btnQuickFix.Dock = DockStyle.Bottom;
            _btnQuickFix.Height = 48;
            _btnQuickFix.FlatStyle = FlatStyle.Flat;
            _btnQuickFix.FlatAppearance.BorderSize = 0;
            _btnQuickFix.BackColor = BrandBlue;
            _btnQuickFix.ForeColor = Color.White;
            _btnQuickFix.Font = new Font("Microsoft YaHei UI", 12f, FontStyle.Bold);
            _btnQuickFix.Visible = false;
            _btnQuickFix.Click += delegate { RunQuickFixForSelected(); };
            simpleHeader.Controls.Add(_btnQuickFix);

            _txtSimple = new RichTextBox();
            _txtSimple.Dock = DockStyle.Fill;
            _txtSimple.ReadOnly = true;
            _txtSimple.BorderStyle = BorderStyle.None;
            _txtSimple.BackColor = Color.White;
            _txtSimple.Font = new Font("Microsoft YaHei UI", 10.5f);
            _txtSimple.WordWrap = true;
            _txtSimple.ScrollBars = RichTextBoxScrollBars.Vertical;
            simpleHeader.Controls.Add(_txtSimple);
            // WinForms docks controls in reverse z-order. Bringing the Fill box to the front makes
            // it dock last, so it takes only the space left between the top label and the bottom
            // button.
            _txtSimple.BringToFront();

            // ── Bottom: TextBox detail ──
            _detail = new TextBox();
            _detail.Dock = DockStyle.Fill;
            _detail.Multiline = true;
            _detail.ScrollBars = ScrollBars.Vertical;
            _detail.ReadOnly = true;
            _detail.BackColor = Color.White;
            _detail.Font = new Font("Consolas", 9F);
            detailSplit.Panel2.Controls.Add(_detail);
        }

        /// <summary>
        /// Blue 205-by-40 button style with white bold text.
        /// </summary>
        private Button BigBtn(string label)
        {
            Button b = new Button();
            b.Text = label;
            b.Width = 205; b.Height = 40;
            b.Margin = new Padding(0, 3, 0, 3);
            b.FlatStyle = FlatStyle.Flat;
            b.FlatAppearance.BorderSize = 0;
            b.BackColor = BrandBlue;
            b.ForeColor = Color.White;
            b.Font = new Font("Microsoft YaHei UI", 10F, FontStyle.Bold);
            b.TextAlign = ContentAlignment.MiddleCenter;
            b.UseCompatibleTextRendering = true;
            return b;
        }

        /// <summary>
        /// Filled nav button with a caller-chosen colour, height and font size.
        /// </summary>
        private Button HeroBtn(string label, Color backColor, int height, float fontSize)
        {
            Button b = new Button();
            b.Text = label;
            b.Width = 205;
            b.Height = height;
            b.Margin = new Padding(0, 4, 0, 4);
            b.FlatStyle = FlatStyle.Flat;
            b.FlatAppearance.BorderSize = 0;
            b.BackColor = backColor;
            b.ForeColor = Color.White;
            b.Font = new Font("Microsoft YaHei UI", fontSize, FontStyle.Bold);
            b.TextAlign = ContentAlignment.MiddleCenter;
            b.UseCompatibleTextRendering = true;
            return b;
        }

        /// <summary>
        /// Outlined nav button: white background, brand-blue border and dark text, a fixed 34
        /// pixels high.
        /// </summary>
        private Button SmallBtn(string text)
        {
            Button b = new Button();
            b.Text = text;
            b.Width = 205; b.Height = 34;
            b.Margin = new Padding(0, 2, 0, 2);
            b.FlatStyle = FlatStyle.Flat;
            b.FlatAppearance.BorderSize = 1;
            b.FlatAppearance.BorderColor = BrandBlue;
            b.BackColor = Color.White;
            b.ForeColor = UiTheme.DeepBlue;
            b.Font = new Font("Microsoft YaHei UI", 9F);
            b.TextAlign = ContentAlignment.MiddleCenter;
            b.UseCompatibleTextRendering = true;
            return b;
        }

        // ─── Content navigation ───

        private void ShowDiagnosticPage()
        {
            CloseEmbeddedForm();
            _diagPanel.Visible = true;
            _diagPanel.BringToFront();
        }

        /// <summary>
        /// The previous hosted form is closed and disposed first. A Form can only become a child
        /// control when TopLevel is false, so that is set before it is added to the panel.
        /// </summary>
        private void ShowEmbeddedForm(Form form, string pageTitle)
        {
            CloseEmbeddedForm();
            _diagPanel.Visible = false;
            _embeddedForm = form;
            _embeddedForm.TopLevel = false;
            _embeddedForm.FormBorderStyle = FormBorderStyle.None;
            _embeddedForm.Dock = DockStyle.Fill;
            AppIcon.Apply(_embeddedForm);
            _contentPanel.Controls.Add(_embeddedForm);
            _embeddedForm.Show();
            _embeddedForm.BringToFront();
            this.Text = AppBrand.WithUserAndContact("蓝海宽带工程师一键诊断工具 - " + pageTitle);
        }

        /// <summary>
        /// Opens a modal dialog asking for a site address, then starts a website speed run for the
        /// trimmed text.
        /// </summary>
        private void ShowWebsiteSpeedDialog()
        {
            if (!AuthUi.EnsureAuthenticated(this)) return;

            using (var dlg = new Form())
            {
                dlg.Text = "网页测速";
                dlg.Size = new Size(480, 240);
                dlg.StartPosition = FormStartPosition.CenterParent;
                dlg.FormBorderStyle = FormBorderStyle.FixedDialog;
                dlg.MaximizeBox = false;
                dlg.MinimizeBox = false;
                dlg.Font = new Font("Microsoft YaHei UI", 10f);

                Label lbl = new Label();
                lbl.Text = "请输入要测速的网址(如 github.com)：";
                lbl.Dock = DockStyle.Top;
                lbl.Height = 36;
                lbl.TextAlign = ContentAlignment.MiddleLeft;
                lbl.Padding = new Padding(12, 0, 0, 0);
                dlg.Controls.Add(lbl);

                var txt = new TextBox();
                txt.Text = "github.com";
                txt.Dock = DockStyle.Top;
                txt.Height = 36;
                txt.Font = new Font("Microsoft YaHei UI", 12f);
                txt.Padding = new Padding(8, 0, 8, 0);
                dlg.Controls.Add(txt);
                // Both boxes dock to the top. Bringing the text box to the front makes it dock
                // after the label, so it sits below the label.
                txt.BringToFront();

                FlowLayoutPanel btnPanel = new FlowLayoutPanel();
                btnPanel.Dock = DockStyle.Bottom;
                btnPanel.Height = 50;
                btnPanel.FlowDirection = FlowDirection.LeftToRight;
                btnPanel.Padding = new Padding(12, 8, 12, 8);
                dlg.Controls.Add(btnPanel);

                var btnQuick = new Button();
                btnQuick.Text = "常用网站";
                btnQuick.Size = new Size(100, 32);
                btnQuick.FlatStyle = FlatStyle.Flat;
                btnQuick.FlatAppearance.BorderSize = 0;
                btnQuick.BackColor = UiTheme.Neutral;
                btnQuick.ForeColor = Color.White;

                var btnOk = new Button();
                btnOk.Text = "开始测速";
                btnOk.Size = new Size(120, 32);
                btnOk.FlatStyle = FlatStyle.Flat;
                btnOk.FlatAppearance.BorderSize = 0;
                btnOk.BackColor = BrandBlue;
                btnOk.ForeColor = Color.White;
                btnOk.Font = new Font("Microsoft YaHei UI", 10f, FontStyle.Bold);

                var btnCancel = new Button();
                btnCancel.Text = "取消";
                btnCancel.Size = new Size(80, 32);
                btnCancel.DialogResult = DialogResult.Cancel;

                btnPanel.Controls.Add(btnQuick);
                btnPanel.Controls.Add(btnOk);
                btnPanel.Controls.Add(btnCancel);

                btnQuick.Click += delegate
                {
                    // Each click builds a fresh menu. Every one of them is disposed together with
                    // the dialog, so repeated clicks only add menus until the dialog goes away.
                    ContextMenuStrip menu = new ContextMenuStrip();
                    dlg.Disposed += delegate { menu.Dispose(); };
                    string[] urls = { "github.com", "www.baidu.com", "www.bilibili.com", "www.taobao.com", "stackoverflow.com", "www.google.com", "www.zhihu.com" };
                    foreach (string u in urls)
                    {
                        // A per-iteration copy, so each menu item's handler writes its own address
                        // and not the last one in the loop.
                        string captured = u;
                        ToolStripItem item = menu.Items.Add(u);
                        item.Click += delegate { txt.Text = captured; };
                    }
                    menu.Show(btnQuick, 0, btnQuick.Height);
                };

                btnOk.Click += delegate
                {
                    // If the text is blank after trimming, a warning appears and the dialog stays
                    // open for another try.
                    string url = txt.Text.Trim();
                    if (string.IsNullOrEmpty(url))
                    {
                        MessageBox.Show(dlg, "请输入网址", "提示", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        return;
                    }
                    dlg.DialogResult = DialogResult.OK;
                    dlg.Close();
                    // The run starts while the modal dialog is still closing, and ClearAndRun
                    // checks authentication again before anything is cleared.
                    ClearAndRun("网页测速：" + url, delegate() { _engine.WebsiteSpeedCheck(url); });
                };

                dlg.AcceptButton = btnOk;
                dlg.CancelButton = btnCancel;
                dlg.ShowDialog(this);
            }
        }

        /// <summary>
        /// Clearing the field before closing means any re-entry during Close already sees no hosted
        /// form. Exceptions from hiding, closing or disposing are swallowed so navigation always
        /// goes on.
        /// </summary>
        private void CloseEmbeddedForm()
        {
            if (_embeddedForm == null) return;
            Form old = _embeddedForm;
            _embeddedForm = null;
            try
            {
                old.Hide();
                _contentPanel.Controls.Remove(old);
                old.Close();
                old.Dispose();
            }
            catch { }
            this.Text = AppBrand.WithUserAndContact("蓝海宽带工程师一键诊断工具");
        }

        /// <summary>
        /// Common entry for full runs. On failed authentication nothing is cleared. Otherwise the
        /// list, both panes, the quick fix button and the counters are reset before the background
        /// work starts.
        /// </summary>
        private void ClearAndRun(string title, Action action)
        {
            if (!AuthUi.EnsureAuthenticated(this)) return;
            ShowDiagnosticPage();
            _results.Clear();
            _list.Items.Clear();
            _detail.Clear();
            _txtSimple.Clear();
            _btnQuickFix.Visible = false;
            UpdateCount();
            RunAsync(title, action);
        }

        /// <summary>
        /// Runs the action on a background thread and returns at once. An exception is recorded as
        /// a high-priority Error result named after the run. The finally block always queues the
        /// completion step on the UI thread, unless the form is already gone.
        /// </summary>
        private void RunAsync(string title, Action action)
        {
            SetBusy(true);
            _diagStart = DateTime.Now;
            Log("开始：" + title);
            new Thread(delegate()
            {
                try
                {
                    action();
                    // The completion log line is written only when the action returned normally.
                    // For example, a run started 12.34 seconds earlier logs "12.3s".
                    Log("完成：" + title + "，耗时 " + (DateTime.Now - _diagStart).TotalSeconds.ToString("0.0") + "s");
                }
                catch (Exception ex)
                {
                    AddResult(new DiagnosticResult
                    {
                        Module = "程序异常",
                        Name = title,
                        Status = CheckStatus.Error,
                        Priority = ResultPriority.High,
                        Summary = ex.Message,
                        Detail = ex.ToString(),
                        Time = DateTime.Now
                    });
                }
                finally
                {
                    if (!this.IsDisposed && this.IsHandleCreated)
                    {
                        this.BeginInvoke(new Action(delegate()
                        {
                            // With no snapshot yet, one is collected here without the public IP. A
                            // filter failure is logged, and the rest of the completion step still
                            // runs.
                            try { ResultConfidence.Filter(_results, _snapshot ?? NetworkInfoService.Collect(false)); }
                            catch (Exception fex) { Logger.Error("Filter", "ResultConfidence.Filter failed", fex); }
                            SetBusy(false);
                            UpdateCount();
                            RefreshSnapshot(false);
                            int problems = CountProblems();
                            // Saving comes before the message box so the box can show the saved
                            // path, or the failure text from AutoSaveReport.
                            string savedPath = AutoSaveReport(title);
                            MessageBox.Show(this,
                                "检测完成。\r\n\r\n" +
                                "耗时 " + (DateTime.Now - _diagStart).TotalSeconds.ToString("0.0") + " 秒，共 " + _results.Count + " 项，发现问题 " + problems + " 个。\r\n\r\n" +
                                "报告已自动保存：\r\n" + savedPath,
                                title + "完成", MessageBoxButtons.OK, MessageBoxIcon.Information);
                        }));
                    }
                }
            }){ IsBackground = true }.Start();
        }

        /// <summary>
        /// Enables or disables the nav buttons as a group and shows the busy cursor. RunAsync sets
        /// it on start and clears it in the completion step.
        /// </summary>
        private void SetBusy(bool busy)
        {
            _btnFull.Enabled = !busy;
            _btnSpecial.Enabled = !busy;
            _btnScheduled.Enabled = !busy;
            _btnRepair.Enabled = !busy;
            _btnWifi.Enabled = !busy;
            _btnOnt.Enabled = !busy;
            _btnExport.Enabled = !busy;
            _btnRefresh.Enabled = !busy;
            _btnDnsOptimizer.Enabled = !busy;
            _btnSimpleMode.Enabled = !busy;
            _btnBackToDiag.Enabled = !busy;
            _btnWebsite.Enabled = !busy;
            _btnBandwidth.Enabled = !busy;
            this.Cursor = busy ? Cursors.AppStarting : Cursors.Default;
        }

        /// <summary>
        /// Callable from any thread: off the UI thread it re-queues itself with BeginInvoke.
        /// Results arriving after the form is disposed, or before its handle exists, are dropped.
        /// </summary>
        private void AddResult(DiagnosticResult r)
        {
            if (this.IsDisposed || !this.IsHandleCreated) return;
            if (this.InvokeRequired)
            {
                try { this.BeginInvoke(new Action<DiagnosticResult>(AddResult), r); } catch { }
                return;
            }
            _results.Add(r);
            ListViewItem item = new ListViewItem(StatusText(r.Status));
            item.SubItems.Add(r.Priority == ResultPriority.High ? "高" : "");
            item.SubItems.Add(r.Module);
            item.SubItems.Add(r.Name);
            item.SubItems.Add(r.Summary);
            item.ForeColor = StatusColor(r.Status);
            if (r.Priority == ResultPriority.High)
                item.Font = new Font(_list.Font, FontStyle.Bold);
            item.Tag = r;
            _list.Items.Add(item);
            item.EnsureVisible();
            _list.SelectedItems.Clear();
            // Selecting the new row raises SelectedIndexChanged, which refills the detail panes
            // with this result.
            item.Selected = true;
            UpdateCount();
        }

        /// <summary>
        /// Replaces the current results with the given list and shows the result page. Run from the
        /// UI thread, each AddResult runs straight away between BeginUpdate and EndUpdate, which
        /// holds back redraws until all rows are in.
        /// </summary>
        public void ImportResults(List<DiagnosticResult> results)
        {
            ShowDiagnosticPage();
            _list.BeginUpdate();
            try
            {
                _list.Items.Clear();
                _results.Clear();
                foreach (var r in results)
                    AddResult(r);
            }
            finally
            {
                _list.EndUpdate();
            }
            UpdateCount();
        }

        /// <summary>
        /// Renders the first selected row twice: as a timestamped raw text in the detail box, and
        /// as formatted sections in the plain-language pane. It then decides whether to offer a
        /// quick fix.
        /// </summary>
        private void ShowSelected()
        {
            if (_list.SelectedItems.Count == 0) return;
            DiagnosticResult r = _list.SelectedItems[0].Tag as DiagnosticResult;
            if (r == null) return;

            // Example layout: "[14:05:09] 警告 [高优先] module - name", then the summary line, a blank
            // line, and the full detail text.
            _detail.Text = "[" + r.Time.ToString("HH:mm:ss") + "] " + StatusText(r.Status) + (r.Priority == ResultPriority.High ? " [高优先]" : "") + " " + r.Module + " - " + r.Name +
                "\r\n结论：" + r.Summary + "\r\n\r\n" + r.Detail;

            // Refresh simple text with highlighting
            _txtSimple.Clear();
            // After Clear the caret is at the end. Setting SelectionFont and SelectionColor before
            // each AppendText therefore styles just the text that is appended.
            _txtSimple.SelectionFont = new Font("Microsoft YaHei UI", 13f, FontStyle.Bold);
            _txtSimple.SelectionColor = BrandBlue;
            _txtSimple.AppendText("  " + r.Name + "\r\n");

            _txtSimple.SelectionFont = new Font("Microsoft YaHei UI", 10f);
            // Ok shows in green and Warning in the warning colour. Error, and any other status,
            // show in the danger colour.
            _txtSimple.SelectionColor = r.Status == CheckStatus.Ok
                ? Color.FromArgb(20, 130, 55)
                : r.Status == CheckStatus.Warning
                    ? UiTheme.Warning
                    : UiTheme.Danger;
            _txtSimple.AppendText("  状态：" + StatusText(r.Status) + (r.Priority == ResultPriority.High ? " 高优先级" : "") + "\r\n\r\n");

            // Results with a plain-language block get three headed sections. The rest fall back to
            // the summary and a note to check the technical detail.
            if (r.Simple != null)
            {
                _txtSimple.SelectionFont = new Font("Microsoft YaHei UI", 11f, FontStyle.Bold);
                _txtSimple.SelectionColor = Color.FromArgb(190, 35, 35);
                _txtSimple.AppendText("  问题是什么\r\n");
                _txtSimple.SelectionFont = new Font("Microsoft YaHei UI", 10.5f);
                _txtSimple.SelectionColor = Color.FromArgb(80, 80, 80);
                _txtSimple.AppendText("  " + r.Simple.ShortTitle + "\r\n\r\n");

                _txtSimple.SelectionFont = new Font("Microsoft YaHei UI", 11f, FontStyle.Bold);
                _txtSimple.SelectionColor = Color.FromArgb(170, 105, 0);
                _txtSimple.AppendText("  为什么会这样\r\n");
                _txtSimple.SelectionFont = new Font("Microsoft YaHei UI", 10.5f);
                _txtSimple.SelectionColor = Color.FromArgb(80, 80, 80);
                _txtSimple.AppendText("  " + r.Simple.Cause + "\r\n\r\n");

                _txtSimple.SelectionFont = new Font("Microsoft YaHei UI", 11f, FontStyle.Bold);
                _txtSimple.SelectionColor = Color.FromArgb(20, 130, 55);
                _txtSimple.AppendText("  怎么解决\r\n");
                _txtSimple.SelectionFont = new Font("Microsoft YaHei UI", 10.5f);
                _txtSimple.SelectionColor = Color.FromArgb(80, 80, 80);
                _txtSimple.AppendText("  " + r.Simple.Solution + "\r\n");
            }
            else
            {
                _txtSimple.SelectionFont = new Font("Microsoft YaHei UI", 10.5f);
                _txtSimple.SelectionColor = Color.FromArgb(80, 80, 80);
                _txtSimple.AppendText("  " + r.Summary + "\r\n\r\n");
                _txtSimple.SelectionFont = new Font("Microsoft YaHei UI", 10f, FontStyle.Italic);
                _txtSimple.SelectionColor = Color.FromArgb(140, 140, 140);
                _txtSimple.AppendText("  （此项以展示为主，如需处理请参考技术详情或咨询运营商）\r\n");
            }

            // The button appears only when the resolver returns a key and the result is not Ok.
            // The key is kept in Tag for the click handler.
            string fixKey = FixKeyResolver.GetFixKeyForResult(r);
            if (!string.IsNullOrEmpty(fixKey) && r.Status != CheckStatus.Ok)
            {
                _btnQuickFix.Visible = true;
                _btnQuickFix.Tag = fixKey;
                _btnQuickFix.Text = "一键修复此问题";
            }
            else
            {
                _btnQuickFix.Visible = false;
            }
        }

        /// <summary>
        /// Needs a remote session check, a selected row, a stored fix key and administrator rights,
        /// in that order. After the user confirms, the fix runs on a background thread and its
        /// outcome is logged and shown.
        /// </summary>
        private void RunQuickFixForSelected()
        {
            if (!AuthUi.EnsureAuthenticated(this, requireRemote: true)) return;
            if (_list.SelectedItems.Count == 0) return;
            DiagnosticResult r = _list.SelectedItems[0].Tag as DiagnosticResult;
            if (r == null) return;
            // The key comes from the button Tag set by ShowSelected, not from resolving the
            // selected result again.
            string fixKey = _btnQuickFix.Tag as string;
            if (string.IsNullOrEmpty(fixKey)) return;

            if (!OneClickFixService.IsAdmin())
            {
                MessageBox.Show(this, "修复操作需要管理员权限，请以管理员身份运行本程序。", "需要管理员权限",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            string title = "一键修复：" + r.Name;
            // Only the "adapterpower" key gets an extra line about backing up the configuration
            // and a brief adapter disconnect.
            string impact = fixKey == "adapterpower"
                ? "\r\n影响：会先备份原配置，应用时网卡可能短暂断开；不会修改网络唤醒和协议卸载功能。\r\n"
                : "";
            DialogResult ok = MessageBox.Show(this,
                "即将执行修复操作：\r\n" + r.Name + "\r\n修复方式：" + FixKeyToTitle(fixKey) + impact + "\r\n确认继续？",
                title, MessageBoxButtons.YesNo, MessageBoxIcon.Question);
            if (ok != DialogResult.Yes) return;

            // The adapter name is read on the UI thread before the worker starts. If no snapshot
            // exists yet, this may collect one synchronously.
            string adapter = CurrentAdapter();
            new Thread(delegate()
            {
                var outcome = OneClickFixService.ApplyFix(fixKey, adapter);
                // If the window has closed by the time the fix returns, the outcome is neither
                // logged nor shown.
                if (this.IsDisposed || !this.IsHandleCreated) return;
                try
                {
                    this.BeginInvoke(new Action(delegate()
                    {
                        Log("修复完成：" + r.Name + " => " + (outcome.Success ? "成功" : "失败") + " - " + outcome.Message);
                        MessageBox.Show(this,
                            (outcome.Success ? "修复成功！\r\n" : "修复未完全成功。\r\n") + outcome.Message + (outcome.NeedsElevation ? "\r\n(需要管理员权限)" : "") +
                            (string.IsNullOrEmpty(outcome.RollbackHint) ? "" : "\r\n\r\n" + outcome.RollbackHint) +
                            (outcome.Success ? "\r\n建议重新检测确认效果。" : ""),
                            "修复结果", MessageBoxButtons.OK, outcome.Success ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
                    }));
                }
                catch { }
            }) { IsBackground = true }.Start();
        }

        /// <summary>
        /// Maps fix keys to readable action names for the confirmation box. An unknown key is shown
        /// as it is.
        /// </summary>
        private static string FixKeyToTitle(string key)
        {
            switch (key)
            {
                case "hosts": return "重置 hosts 文件";
                case "proxy": return "关闭系统代理";
                case "dnsunicom": return "智能优化 DNS（主快副稳）";
                case "mtu": return "恢复 MTU 为 1500";
                case "timesync": return "校准系统时间";
                case "tcpipstack": return "重置 TCP/IP 协议栈";
                case "disableipv6": return "关闭 IPv6（重启后生效）";
                case "adapterpower": return "备份并关闭活动物理网卡的省电断开选项";
                case "winsock": return "重置 Winsock";
                case "smartweb": return "组合修复上网异常";
                default: return key;
            }
        }

        /// <summary>
        /// Thread-safe log append with the same marshalling pattern as AddResult. Each line gets an
        /// HH:mm:ss prefix.
        /// </summary>
        private void Log(string msg)
        {
            if (this.IsDisposed || !this.IsHandleCreated) return;
            if (this.InvokeRequired)
            {
                try { this.BeginInvoke(new Action<string>(Log), msg); } catch { }
                return;
            }
            _log.AppendText(DateTime.Now.ToString("HH:mm:ss") + "  " + msg + "\r\n");
        }

        /// <summary>
        /// Collects network state on a background thread. The public IP is requested only when
        /// asked for: at startup and from the refresh button, but not on timer ticks or after runs.
        /// A failure is written to the log, not shown in a dialog.
        /// </summary>
        private void RefreshSnapshot(bool publicIp)
        {
            new Thread(delegate()
            {
                try
                {
                    var s = NetworkInfoService.Collect(publicIp);
                    // Stored before the status update is queued, so the engine calls and
                    // CurrentAdapter can use it even when the form is closing.
                    _snapshot = s;
                    if (!this.IsDisposed && this.IsHandleCreated) this.BeginInvoke(new Action(delegate { UpdateStatus(s); }));
                }
                catch (Exception ex) { Log("刷新状态失败：" + ex.Message); }
            }) { IsBackground = true }.Start();
        }

        /// <summary>
        /// Empty values read as "not obtained" through Blank. The public IP gets the same treatment
        /// inline.
        /// </summary>
        private void UpdateStatus(NetworkSnapshot s)
        {
            _stIp.Text = "IP: " + Blank(s.LocalIp) + "  Wi-Fi: " + NetworkInfoService.FormatWifiStatus(s.WifiSsid, s.WifiBand);
            _stGateway.Text = "网关: " + Blank(s.Gateway);
            _stDns.Text = "DNS: " + Blank(s.Dns);
            _stPublic.Text = "公网 IP: " + (string.IsNullOrEmpty(s.PublicIp) ? "未获取" : s.PublicIp);
        }

        /// <summary>
        /// Only Error and Warning count as problems. For example, five results with two warnings
        /// and one high-priority error give 5 items, 3 problems and 1 high-priority.
        /// </summary>
        private void UpdateCount()
        {
            int problems = CountProblems();
            int high = 0;
            foreach (var r in _results) if (r.Priority == ResultPriority.High) high++;
            _stCount.Text = "诊断项 " + _results.Count + " | 问题 " + problems + " | 高优先 " + high;
        }

        private int CountProblems()
        {
            int n = 0;
            foreach (DiagnosticResult r in _results)
                if (r.Status == CheckStatus.Error || r.Status == CheckStatus.Warning) n++;
            return n;
        }

        /// <summary>
        /// Collects synchronously, without the public IP, on whatever thread calls it, and only
        /// when no snapshot exists yet. An existing snapshot is never refreshed here.
        /// </summary>
        private void EnsureSnapshot()
        {
            if (_snapshot == null) _snapshot = NetworkInfoService.Collect(false);
        }

        /// <summary>
        /// A WinForms timer ticks on the UI thread every 60000 ms, one minute, and each tick starts
        /// a background collection without the public IP.
        /// </summary>
        private void StartTimer()
        {
            _timer = new System.Windows.Forms.Timer();
            _timer.Interval = 60000;
            _timer.Tick += delegate { RefreshSnapshot(false); };
            _timer.Start();
        }

        /// <summary>
        /// Builds a fresh quick-repair menu below the repair button. The first three entries run
        /// directly, and the last three ask for confirmation first.
        /// </summary>
        private void ShowRepairMenu()
        {
            if (!AuthUi.EnsureAuthenticated(this, requireRemote: true)) return;
            // Each right-click builds a new menu, so the one before it is released here.
            if (_repairMenu != null) _repairMenu.Dispose();
            ContextMenuStrip menu = _repairMenu = new ContextMenuStrip();
            menu.Items.Add("释放/更新 IP 地址", null, delegate { RunVerifiedRepair("释放/更新 IP", "renew"); });
            menu.Items.Add("清除 DNS 缓存", null, delegate { RunVerifiedRepair("清除 DNS 缓存", "flushdns"); });
            menu.Items.Add("清除 ARP 缓存", null, delegate { RunVerifiedRepair("清除 ARP 缓存", "arp"); });
            menu.Items.Add("重置 Winsock", null, delegate { ConfirmRepair("重置 Winsock 后通常需要重启电脑，确认执行？", "winsock"); });
            menu.Items.Add("重置 WinHTTP 代理", null, delegate { ConfirmRepair("这会重置 WinHTTP 代理设置，不会重置防火墙规则。确认执行？", "proxy"); });
            menu.Items.Add("重启当前网卡", null, delegate { ConfirmRepair("重启网卡会短暂断网，确认执行？", "adapter"); });
            menu.Show(_btnRepair, 0, _btnRepair.Height);
        }

        /// <summary>
        /// Unlike ClearAndRun, this keeps the current results, so repair results are appended to
        /// the existing list. The adapter is looked up inside the action, on the worker thread.
        /// </summary>
        private void RunVerifiedRepair(string title, string kind)
        {
            if (!AuthUi.EnsureAuthenticated(this, requireRemote: true)) return;
            RunAsync(title, delegate { _engine.Repair(kind, CurrentAdapter()); });
        }

        private string CurrentAdapter()
        {
            EnsureSnapshot();
            return _snapshot == null ? "" : _snapshot.AdapterName;
        }

        /// <summary>
        /// Shows a Yes/No warning with the given text. Only Yes starts the repair, logged under a
        /// generic repair title.
        /// </summary>
        private void ConfirmRepair(string text, string kind)
        {
            if (!AuthUi.EnsureAuthenticated(this, requireRemote: true)) return;
            if (MessageBox.Show(this, text, "网络修复", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) == DialogResult.Yes)
                RunAsync("网络修复", delegate { _engine.Repair(kind, CurrentAdapter()); });
        }

        /// <summary>
        /// Exports the current results after authentication. Options come from ExportDialog and the
        /// path from a save dialog; cancelling either one stops the export without a message.
        /// </summary>
        private void ExportReport()
        {
            if (!AuthUi.EnsureAuthenticated(this)) return;
            if (_results.Count == 0)
            {
                MessageBox.Show(this, "还没有诊断结果，请先运行诊断。", "导出报告", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            ReportService.ReportOptions opts = new ReportService.ReportOptions();
            using (ExportDialog dlg = new ExportDialog())
            {
                if (dlg.ShowDialog(this) != DialogResult.OK) return;
                opts.Detailed = dlg.Detailed;
                opts.Account = dlg.Account;
                opts.Bandwidth = dlg.Bandwidth;
                opts.MaskSensitive = dlg.MaskSensitive;
            }

            using (SaveFileDialog sfd = new SaveFileDialog())
            {
                sfd.Title = AppBrand.WithContact("导出诊断报告");
                sfd.Filter = "HTML 报告 (*.html)|*.html|文本报告 (*.txt)|*.txt";
                // The default name gets a timestamp, plus a simple-version suffix when the
                // detailed option is off.
                sfd.FileName = "蓝海网络诊断报告_13800000000_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + (opts.Detailed ? "" : "_简版") + ".html";
                if (sfd.ShowDialog(this) != DialogResult.OK) return;
                try
                {
                    // A .txt extension, in any letter case, selects the text writer. Every other
                    // name, including those without an extension, is written as HTML.
                    if (sfd.FileName.EndsWith(".txt", StringComparison.OrdinalIgnoreCase))
                        ReportService.SaveTxt(sfd.FileName, _results, opts);
                    else
                        ReportService.SaveHtml(sfd.FileName, _results, opts);
                    MessageBox.Show(this, "报告已导出：\r\n" + sfd.FileName, "导出报告", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
                catch (Exception ex)
                {
                    MessageBox.Show(this, "导出失败：" + ex.Message, "导出报告", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
        }

        /// <summary>
        /// Writes a detailed, masked HTML report after each run. On failure it logs the error and
        /// returns the message text, which the completion box shows in place of a path.
        /// </summary>
        private string AutoSaveReport(string title)
        {
            try
            {
                ReportService.ReportOptions opts = new ReportService.ReportOptions();
                opts.Detailed = true; opts.MaskSensitive = true;
                return ReportService.SaveAutoHtml(_results, opts, title);
            }
            catch (Exception ex) { Log("自动保存报告失败：" + ex.Message); return "自动保存失败：" + ex.Message; }
        }

        /// <summary>
        /// Stretches the conclusion column over the remaining width. With columns of 72, 72, 150
        /// and 230 plus a 28-pixel allowance, a 1000-pixel client gives 448 for the last column. At
        /// 700 pixels the remainder is 148, which is not above 180, so the width stays as it was.
        /// </summary>
        private void ResizeListColumns()
        {
            if (_list.Columns.Count < 5) return;
            int fixedW = _list.Columns[0].Width + _list.Columns[1].Width + _list.Columns[2].Width + _list.Columns[3].Width + 28;
            int rem = _list.ClientSize.Width - fixedW;
            if (rem > 180) _list.Columns[4].Width = rem;
        }

        /// <summary>
        /// Ok, Warning and Error have their own labels. Every other status reads as information.
        /// </summary>
        private string StatusText(CheckStatus s) { return s == CheckStatus.Ok ? "正常" : s == CheckStatus.Warning ? "警告" : s == CheckStatus.Error ? "异常" : "信息"; }
        /// <summary>
        /// The accent colour used for headers and buttons.
        /// </summary>
        private static readonly Color BrandBlue = UiTheme.PrimaryBlue;

        /// <summary>
        /// Row colours per status, matching the green used in ShowSelected. Statuses outside the
        /// three named ones get blue.
        /// </summary>
        private Color StatusColor(CheckStatus s)
        {
            return s == CheckStatus.Ok ? Color.FromArgb(20, 130, 55) :
                s == CheckStatus.Warning ? Color.FromArgb(170, 105, 0) :
                s == CheckStatus.Error ? Color.FromArgb(190, 35, 35) : Color.FromArgb(55, 95, 150);
        }
        /// <summary>
        /// Replaces null or empty values with the "not obtained" text for the status strip.
        /// </summary>
        private string Blank(string s) { return string.IsNullOrEmpty(s) ? "未获取" : s; }

        /// <summary>
        /// Stopping the timer ends the periodic refreshes, and the hosted form is closed and
        /// disposed before the base handling runs.
        /// </summary>
        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            if (_timer != null) _timer.Stop();
            CloseEmbeddedForm();
            base.OnFormClosed(e);
        }

        /// <summary>
        /// Modal options dialog for ExportReport. Its public fields are copied from the controls
        /// when the dialog closes, so the caller reads plain values and not control state.
        /// </summary>
        private sealed class ExportDialog : Form
        {
            private RadioButton _rbDetail;
            private TextBox _tbAccount, _tbBandwidth;
            private CheckBox _chkMask;

            /// <summary>
            /// Defaults until the dialog closes. OnClosing overwrites all four fields on every
            /// close, cancel included, but the caller reads them only after OK.
            /// </summary>
            public bool Detailed = true;
            public string Account = "";
            public string Bandwidth = "";
            public bool MaskSensitive = false;

            public ExportDialog()
            {
                this.Text = "导出报告选项";
                this.FormBorderStyle = FormBorderStyle.FixedDialog;
                this.StartPosition = FormStartPosition.CenterParent;
                this.MaximizeBox = false;
                this.MinimizeBox = false;
                this.ClientSize = new Size(420, 230);
                this.Font = new Font("Microsoft YaHei UI", 9f);

                // The two radio buttons share one parent, so they are mutually exclusive, and the
                // detailed version starts selected.
                _rbDetail = new RadioButton { Text = "详细版：包含原始命令输出，适合工程师/工单", Location = new Point(16, 18), AutoSize = true, Checked = true };
                RadioButton rbSimple = new RadioButton { Text = "简洁版：只包含结论，适合给用户查看", Location = new Point(16, 44), AutoSize = true };
                Label lblAccount = new Label { Text = "用户账号/宽带号：", Location = new Point(16, 78), AutoSize = true };
                _tbAccount = new TextBox { Location = new Point(150, 75), Width = 240 };
                Label lblBandwidth = new Label { Text = "签约带宽：", Location = new Point(16, 108), AutoSize = true };
                _tbBandwidth = new TextBox { Location = new Point(150, 105), Width = 240, Text = "500M" };
                // Masking starts checked, so closing the dialog with OK unchanged sets
                // MaskSensitive to true despite the field default.
                _chkMask = new CheckBox { Text = "导出时对 IPv4 地址脱敏", Location = new Point(16, 138), AutoSize = true, Checked = true };
                // Buttons with a DialogResult close the modal dialog with that result, which
                // ExportReport checks.
                Button btnOk = new Button { Text = "确定", DialogResult = DialogResult.OK, Location = new Point(230, 180), Width = 76 };
                Button btnCancel = new Button { Text = "取消", DialogResult = DialogResult.Cancel, Location = new Point(314, 180), Width = 76 };
                this.Controls.AddRange(new Control[] { _rbDetail, rbSimple, lblAccount, _tbAccount, lblBandwidth, _tbBandwidth, _chkMask, btnOk, btnCancel });
                this.AcceptButton = btnOk;
                this.CancelButton = btnCancel;
            }

            protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
            {
                // Copies control state while the controls still exist. Account and bandwidth are
                // trimmed.
                Detailed = _rbDetail.Checked;
                Account = _tbAccount.Text.Trim();
                Bandwidth = _tbBandwidth.Text.Trim();
                MaskSensitive = _chkMask.Checked;
                base.OnClosing(e);
            }
        }
    }
}
