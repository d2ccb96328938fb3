/*
 * Runs a network check on a worker thread, shows each result as it arrives, then lists the
 * warnings and errors with plain-language details and offers fixes for them. StartDiag starts the
 * detection engine, whose callbacks reach the UI thread through SafeBeginInvoke as AddResult and
 * UpdateStatus calls, and OnDiagDone filters and displays the final list. RunFixAll and
 * RunQuickFixForSelected apply fixes on worker threads, count the problems still in _results, set
 * _recheckAfterFix and call StartDiag again, so OnDiagDone can report a before-and-after count.
 * The _running flag blocks detection and the full fix while work is in progress, and _results
 * holds the latest run for fixes and reports.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Drawing;
using System.Text;
using DraroLio.Services;

namespace DraroLio
{
    /// <summary>
    /// 傻瓜版 - 简洁窗口，一键检测 + 详细问题说明 + 一键修复
    /// </summary>
    public sealed class SimpleDiagForm : Form
    {
        /// <summary>
        /// Theme colors kept in statics: BrandBlue marks the start button, detail heading and
        /// quick-fix button, and the other three color summaries and list rows by severity.
        /// </summary>
        private static readonly Color BrandBlue = UiTheme.PrimaryBlue;
        private static readonly Color OkGreen = UiTheme.Success;
        private static readonly Color WarnYellow = UiTheme.Warning;
        private static readonly Color ErrRed = UiTheme.Danger;

        private Button _btnStart;
        private Label _lblStatus;
        private Label _lblSummary;
        private ProgressBar _progress;
        private Panel _resultPanel;
        /// <summary>
        /// The top panel holds the problem list and the bottom panel the detail pane; OnDiagDone
        /// collapses the top panel when a run finds nothing wrong.
        /// </summary>
        private SplitContainer _resultSplit;
        private ListView _lvProblems;
        private RichTextBox _txtDetail;
        private Label _lblDetailTitle;
        private Button _btnQuickFix;
        /// <summary>
        /// The fix log shares _resultPanel with the split; the fix paths show it and bring it to
        /// the front, and StartDiag and OnDiagDone hide it again.
        /// </summary>
        private TextBox _txtFixLog;
        private Button _btnFixAll;
        private Button _btnReport;
        private Button _btnRestart;
        private ToolTip _userToolTip;

        private DateTime _diagStart;
        /// <summary>
        /// Every result of the latest run in arrival order, added only on the UI thread by
        /// AddResult; it is cleared at each StartDiag and read for the fix plan, the before-fix
        /// count and the reports.
        /// </summary>
        private readonly List<DiagnosticResult> _results = new List<DiagnosticResult>();
        /// <summary>
        /// True while a detection or fix is in progress; StartDiag and RunFixAll return early while
        /// it is set, and the fix paths set it themselves so that no detection starts while they
        /// run.
        /// </summary>
        private volatile bool _running;
        /// <summary>
        /// Set when the fix button is pressed before any detection; OnDiagDone reads and clears it,
        /// then queues RunFixAll.
        /// </summary>
        private bool _fixAfterDetection;
        /// <summary>
        /// Set just before a fix calls StartDiag; StartDiag reads and clears it to choose the
        /// recheck wording.
        /// </summary>
        private bool _recheckAfterFix;
        /// <summary>
        /// OnDiagDone moves this into a local and resets it, so a count applies to one recheck
        /// only.
        /// </summary>
        private int _problemsBeforeFix = -1;   // 修复前的问题数(-1=不在复查流程中)

        public SimpleDiagForm()
        {
            Text = AppBrand.WithUserAndContact("联通智家工程师 - 网络一键检测");
            StartPosition = FormStartPosition.CenterScreen;
            Size = new Size(960, 820);
            MinimumSize = new Size(860, 720);
            // The form font is set before BuildUi, so controls created there without their own
            // Font inherit it.
            Font = new Font("Microsoft YaHei UI", 10.5f);
            BackColor = UiTheme.Surface;
            AppIcon.Apply(this);
            BuildUi();
        }

        private void BuildUi()
        {
            // Six rows: header, the two main buttons, status line with progress bar, summary, the
            // result area that takes all leftover height, and the bottom bar.
            var root = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                BackColor = UiTheme.Surface,
                Padding = new Padding(16),
                RowCount = 6
            };
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 96));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 100));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 44));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 72));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 64));
            root.ColumnCount = 1;
            Controls.Add(root);

            var header = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                BackColor = UiTheme.LightBlue,
                Padding = new Padding(16, 8, 16, 8),
                ColumnCount = 2
            };
            // A 58/42 split puts the title on the left and the signed-in user on the right.
            header.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 58));
            header.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 42));
            root.Controls.Add(header, 0, 0);

            var titleWrap = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 2,
                Margin = Padding.Empty
            };
            titleWrap.RowStyles.Add(new RowStyle(SizeType.Absolute, 40));
            titleWrap.RowStyles.Add(new RowStyle(SizeType.Percent, 100));

            var lblTitle = new Label
            {
                Dock = DockStyle.Fill,
                Margin = Padding.Empty,
                Text = "联通网络检测",
                Font = new Font("Microsoft YaHei UI", 18, FontStyle.Bold),
                ForeColor = UiTheme.DeepBlue,
                TextAlign = System.Drawing.ContentAlignment.MiddleLeft
            };
            var lblSub = new Label
            {
                Dock = DockStyle.Fill,
                Margin = Padding.Empty,
                Padding = new Padding(0, 2, 0, 2),
                Text = "检测  →  修复  →  复测",
                Font = new Font("Microsoft YaHei UI", 10),
                ForeColor = UiTheme.MutedText,
                TextAlign = System.Drawing.ContentAlignment.MiddleLeft,
                AutoEllipsis = true,
                UseCompatibleTextRendering = true
            };
            titleWrap.Controls.Add(lblTitle, 0, 0);
            titleWrap.Controls.Add(lblSub, 0, 1);
            header.Controls.Add(titleWrap, 0, 0);

            var userWrap = new Panel
            {
                Dock = DockStyle.Fill,
                Margin = Padding.Empty,
                Padding = new Padding(6, 2, 0, 2)
            };
            // The shown name falls back from employee name to username to the not-logged-in text;
            // for example, an empty employee name with a username present shows the username.
            var session = AppAuthService.CurrentSession;
            string displayName = session == null ? "未登录" : (session.EmployeeName ?? "").Trim();
            string username = session == null ? "" : (session.Username ?? "").Trim();
            if (displayName.Length == 0) displayName = username.Length == 0 ? "未登录" : username;
            var lblUserLabel = new Label
            {
                Dock = DockStyle.Top,
                Height = 18,
                Text = "当前登录",
                Font = new Font("Microsoft YaHei UI", 8.5f),
                ForeColor = UiTheme.MutedText,
                TextAlign = System.Drawing.ContentAlignment.MiddleRight
            };
            var lblUser = new Label
            {
                Dock = DockStyle.Top,
                Height = 23,
                Text = displayName,
                Font = new Font("Microsoft YaHei UI", 9.5f, FontStyle.Bold),
                ForeColor = UiTheme.DeepBlue,
                TextAlign = System.Drawing.ContentAlignment.MiddleRight,
                AutoEllipsis = true
            };
            var lblAccount = new Label
            {
                Dock = DockStyle.Fill,
                Text = username.Length == 0 ? "" : "账号：" + username,
                Font = new Font("Microsoft YaHei UI", 8.5f),
                ForeColor = UiTheme.DeepBlue,
                TextAlign = System.Drawing.ContentAlignment.TopRight,
                AutoEllipsis = true
            };
            // Docked controls are laid out from the last added back, so adding the Fill account
            // label first and the caption last stacks caption, name and account from top to
            // bottom.
            userWrap.Controls.Add(lblAccount);
            userWrap.Controls.Add(lblUser);
            userWrap.Controls.Add(lblUserLabel);
            _userToolTip = new ToolTip();
            // The panel tooltip uses the full user label, while the name and account labels show
            // their own text, which may be cut off by AutoEllipsis.
            _userToolTip.SetToolTip(userWrap, "当前登录：" + AppBrand.CurrentUserLabel());
            _userToolTip.SetToolTip(lblUser, displayName);
            _userToolTip.SetToolTip(lblAccount, username.Length == 0 ? "" : "账号：" + username);
            header.Controls.Add(userWrap, 1, 0);

            // ========== 主按钮区 (始终可见,可操作) ==========
            var btnPanel = new TableLayoutPanel();
            btnPanel.Dock = DockStyle.Fill;
            btnPanel.ColumnCount = 2;
            btnPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
            btnPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
            btnPanel.Padding = new Padding(50, 12, 50, 10);
            root.Controls.Add(btnPanel, 0, 1);

            _btnStart = new Button();
            _btnStart.Text = "①  一键检测";
            _btnStart.Dock = DockStyle.Fill;
            _btnStart.Font = new Font("Microsoft YaHei UI", 20, FontStyle.Bold);
            _btnStart.BackColor = BrandBlue;
            _btnStart.ForeColor = Color.White;
            _btnStart.FlatStyle = FlatStyle.Flat;
            _btnStart.FlatAppearance.BorderSize = 0;
            _btnStart.Margin = new Padding(0, 0, 8, 0);
            _btnStart.UseCompatibleTextRendering = true;
            // The start button and the restart button both call StartDiag, which ignores clicks
            // while _running is set.
            _btnStart.Click += (s, e) => StartDiag();
            btnPanel.Controls.Add(_btnStart, 0, 0);

            _btnFixAll = new Button();
            _btnFixAll.Text = "②  一键修复";
            _btnFixAll.Dock = DockStyle.Fill;
            _btnFixAll.Font = new Font("Microsoft YaHei UI", 20, FontStyle.Bold);
            _btnFixAll.BackColor = UiTheme.Success;
            _btnFixAll.ForeColor = Color.White;
            _btnFixAll.FlatStyle = FlatStyle.Flat;
            _btnFixAll.FlatAppearance.BorderSize = 0;
            _btnFixAll.Margin = new Padding(8, 0, 0, 0);
            // Enabled from the start, so a click before any detection sends RunFixAll into its
            // detect-then-fix path.
            SetFixAvailable(true);
            _btnFixAll.Click += (s, e) => RunFixAll();
            btnPanel.Controls.Add(_btnFixAll, 1, 0);

            // ========== 状态 + 进度条 ==========
            var statusRow = new TableLayoutPanel();
            statusRow.Dock = DockStyle.Fill;
            statusRow.ColumnCount = 2;
            statusRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            // The status text takes whatever width is left after the 150-pixel progress bar
            // column.
            statusRow.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 150));

            _lblStatus = new Label();
            _lblStatus.Dock = DockStyle.Fill;
            _lblStatus.Text = "就绪";
            _lblStatus.ForeColor = UiTheme.MutedText;
            _lblStatus.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            _lblStatus.AutoEllipsis = false;

            _progress = new ProgressBar();
            _progress.Dock = DockStyle.Fill;
            // Marquee style, because the engine reports no percentage; the bar is shown only while
            // work is running.
            _progress.Style = ProgressBarStyle.Marquee;
            _progress.MarqueeAnimationSpeed = 30;
            _progress.Visible = false;

            statusRow.Controls.Add(_lblStatus, 0, 0);
            statusRow.Controls.Add(_progress, 1, 0);
            root.Controls.Add(statusRow, 0, 2);

            _lblSummary = new Label();
            _lblSummary.Dock = DockStyle.Fill;
            _lblSummary.Font = new Font("Microsoft YaHei UI", 14, FontStyle.Bold);
            _lblSummary.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            _lblSummary.Text = "点击“一键检测”开始";
            _lblSummary.ForeColor = UiTheme.DeepBlue;
            _lblSummary.BackColor = Color.White;
            _lblSummary.AutoEllipsis = false;
            root.Controls.Add(_lblSummary, 0, 3);

            _resultPanel = new Panel();
            _resultPanel.Dock = DockStyle.Fill;
            _resultPanel.BackColor = UiTheme.Panel;
            root.Controls.Add(_resultPanel, 0, 4);

            // List above and detail pane below; the list's panel is collapsed when a run finds no
            // problems.
            _resultSplit = new SplitContainer();
            _resultSplit.Dock = DockStyle.Fill;
            _resultSplit.Orientation = Orientation.Horizontal;
            _resultSplit.SplitterDistance = 160;
            _resultPanel.Controls.Add(_resultSplit);
            _resultSplit.BringToFront();

            _lvProblems = new ListView();
            _lvProblems.Dock = DockStyle.Fill;
            _lvProblems.View = View.Details;
            _lvProblems.FullRowSelect = true;
            _lvProblems.Columns.Add("状态", 78);
            _lvProblems.Columns.Add("问题", 240);
            _lvProblems.Columns.Add("简要说明", 560);
            _lvProblems.Font = new Font("Microsoft YaHei UI", 10);
            _lvProblems.Visible = true;   // 始终可见,可选择
            // Selecting a row fills the detail pane; only rows built by ShowProblems carry a
            // result in Tag, so rows added live during detection leave the pane as it is.
            _lvProblems.SelectedIndexChanged += (s, e) => ShowProblemDetail();
            // Column widths follow the list width; see ResizeProblemColumns.
            _lvProblems.Resize += (s, e) => ResizeProblemColumns();
            _resultSplit.Panel1.Controls.Add(_lvProblems);

            var detailContainer = new Panel();
            detailContainer.Dock = DockStyle.Fill;
            detailContainer.BackColor = Color.White;
            _resultSplit.Panel2.Controls.Add(detailContainer);

            _lblDetailTitle = new Label();
            _lblDetailTitle.Dock = DockStyle.Top;
            _lblDetailTitle.Text = "  大白话说明";
            _lblDetailTitle.Height = 34;
            _lblDetailTitle.Font = new Font("Microsoft YaHei UI", 10, FontStyle.Bold);
            _lblDetailTitle.ForeColor = Color.White;
            _lblDetailTitle.BackColor = BrandBlue;
            _lblDetailTitle.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            detailContainer.Controls.Add(_lblDetailTitle);

            // Hidden until ShowProblemDetail finds a fix key for the selected problem; its Tag
            // then holds that key for RunQuickFixForSelected.
            _btnQuickFix = new Button();
            _btnQuickFix.Text = "一键修复此问题";
            _btnQuickFix.Dock = DockStyle.Bottom;
            _btnQuickFix.Height = 42;
            _btnQuickFix.FlatStyle = FlatStyle.Flat;
            _btnQuickFix.FlatAppearance.BorderSize = 0;
            _btnQuickFix.BackColor = BrandBlue;
            _btnQuickFix.ForeColor = Color.White;
            _btnQuickFix.Font = new Font("Microsoft YaHei UI", 11, FontStyle.Bold);
            _btnQuickFix.Visible = false;
            _btnQuickFix.Click += (s, e) => RunQuickFixForSelected();
            detailContainer.Controls.Add(_btnQuickFix);

            _txtDetail = new RichTextBox();
            _txtDetail.Dock = DockStyle.Fill;
            _txtDetail.ReadOnly = true;
            _txtDetail.BorderStyle = BorderStyle.None;
            _txtDetail.BackColor = Color.White;
            _txtDetail.Font = new Font("Microsoft YaHei UI", 10.5f);
            _txtDetail.WordWrap = true;
            _txtDetail.ScrollBars = RichTextBoxScrollBars.Vertical;
            _txtDetail.Text = "检测完成后，这里会显示问题原因和建议处理方式。";
            detailContainer.Controls.Add(_txtDetail);
            // Brought to the front so this Fill control is docked last and takes the space left
            // between the top title and the bottom button.
            _txtDetail.BringToFront();

            _txtFixLog = new TextBox();
            _txtFixLog.Dock = DockStyle.Fill;
            _txtFixLog.Multiline = true;
            _txtFixLog.ScrollBars = ScrollBars.Vertical;
            _txtFixLog.ReadOnly = true;
            _txtFixLog.Font = new Font("Consolas", 10);
            _txtFixLog.BackColor = UiTheme.LogBack;
            _txtFixLog.ForeColor = UiTheme.LogFore;
            _txtFixLog.Visible = false;
            // Placed in _resultPanel beside the split and hidden; the fix paths show it over the
            // list with BringToFront.
            _resultPanel.Controls.Add(_txtFixLog);

            var bottom = new TableLayoutPanel();
            bottom.Dock = DockStyle.Fill;
            bottom.ColumnCount = 3;
            bottom.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            bottom.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 160));
            bottom.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 150));
            root.Controls.Add(bottom, 0, 5);

            var lblTip = new Label();
            lblTip.Text = "傻瓜式流程：点 ① 检测 → 点 ② 修复 → 自动复查效果";
            lblTip.Dock = DockStyle.Fill;
            lblTip.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            lblTip.ForeColor = UiTheme.MutedText;
            lblTip.Font = new Font("Microsoft YaHei UI", 9);
            lblTip.AutoEllipsis = true;
            bottom.Controls.Add(lblTip, 0, 0);

            _btnReport = MakeBtn("保存报告", UiTheme.Neutral);
            _btnRestart = MakeBtn("重新检测", UiTheme.DeepBlue);
            // Report and restart stay disabled until a run finishes or fails.
            _btnReport.Enabled = false;
            _btnRestart.Enabled = false;
            bottom.Controls.Add(_btnReport, 1, 0);
            bottom.Controls.Add(_btnRestart, 2, 0);

            _btnReport.Click += (s, e) => SaveReport();
            _btnRestart.Click += (s, e) => StartDiag();
        }

        /// <summary>
        /// Builds a flat, borderless bottom-bar button; the nested FlatAppearance initializer sets
        /// BorderSize on the button's existing appearance object.
        /// </summary>
        private Button MakeBtn(string text, Color back)
        {
            return new Button
            {
                Text = text,
                Dock = DockStyle.Fill,
                Margin = new Padding(8, 12, 0, 10),
                FlatStyle = FlatStyle.Flat,
                FlatAppearance = { BorderSize = 0 },
                BackColor = back,
                ForeColor = Color.White,
                Font = new Font("Microsoft YaHei UI", 11, FontStyle.Bold),
                UseCompatibleTextRendering = true
            };
        }

        /// <summary>
        /// Enables or greys out the main fix button and picks its caption from state: when
        /// disabled, a pending detect-then-fix shows the auto-fix caption, results already present
        /// show the fixing caption, and an empty list shows the wait-for-detection caption. The
        /// null guard covers calls made before the button exists.
        /// </summary>
        private void SetFixAvailable(bool available)
        {
            if (_btnFixAll == null) return;
            _btnFixAll.Enabled = available;
            _btnFixAll.BackColor = available ? UiTheme.Success : UiTheme.Neutral;
            _btnFixAll.ForeColor = Color.White;
            _btnFixAll.Text = available ? "②  一键修复" : (_fixAfterDetection ? "②  检测后自动修复" : (_results.Count > 0 ? "②  修复中..." : "②  检测完成后可修复"));
        }

        /// <summary>
        /// Refuses to start while _running is set or when authentication is not confirmed;
        /// otherwise it resets the UI to a single placeholder row and runs the engine on a
        /// background thread.
        /// </summary>
        private void StartDiag()
        {
            if (_running) return;
            if (!AuthUi.EnsureAuthenticated(this)) return;
            bool isRecheck = _recheckAfterFix;   // 修复后的自动复查流程
            _recheckAfterFix = false;
            // Set on the UI thread before the worker exists, so a second click that arrives before
            // the thread starts is already refused.
            _running = true;
            _btnStart.Enabled = false;
            _btnStart.Text = "检测中...";
            _btnStart.BackColor = Color.FromArgb(160, 160, 160);
            _progress.Visible = true;
            _lblStatus.Text = isRecheck
                ? "修复已执行，正在自动复查效果，请不要关闭窗口..."
                : "正在自动检测，请不要关闭窗口；检测过程不会修改电脑设置。";
            _lblSummary.Visible = true;
            _lblSummary.Text = isRecheck ? "正在复查修复效果..." : "正在检测网络状态...";
            _lblSummary.ForeColor = UiTheme.DeepBlue;
            // Reopens the list panel in case the previous run collapsed it for having no problems.
            _resultSplit.Panel1Collapsed = false;
            _lvProblems.Visible = true;
            _lblDetailTitle.Text = "  实时检测进度";
            _txtFixLog.Visible = false;
            _btnQuickFix.Visible = false;
            _txtDetail.Text = "正在逐项检测：\r\n\r\n";
            _lvProblems.Items.Clear();
            // Placeholder row, which AddResult replaces with the first real result.
            var loadingItem = new ListViewItem("进行中");
            loadingItem.SubItems.Add("初始化网络检测");
            loadingItem.SubItems.Add("正在读取本机网络和公网状态，请稍候...");
            loadingItem.ForeColor = UiTheme.DeepBlue;
            _lvProblems.Items.Add(loadingItem);
            // The old results go first, so the fix button does not read them as a fix in progress.
            _results.Clear();
            SetFixAvailable(false);
            _btnReport.Enabled = false;
            _btnRestart.Enabled = false;
            _diagStart = DateTime.Now;

            // The engine's callbacks run on this worker, so each UI update is posted to the UI
            // thread; posted actions run in order, so OnDiagDone runs after every AddResult posted
            // before it.
            var worker = new System.Threading.Thread(delegate ()
            {
                // Three callbacks are passed: one for each result, one for each status message
                // (also written to the log), and a third that always returns false.
                var engine = new DiagnosticEngine(delegate (DiagnosticResult r)
                {
                    SafeBeginInvoke(new Action(delegate { AddResult(r); }));
                }, delegate (string msg)
                {
                    SafeBeginInvoke(new Action(delegate { UpdateStatus(msg); }));
                    Logger.Info("Diag", msg);
                }, delegate
                {
                    return false;
                });
                try
                {
                    engine.RunFull();
                    SafeBeginInvoke(new Action(OnDiagDone));
                }
                catch (Exception ex)
                {
                    // On failure, the results that arrived before the error stay in _results, so
                    // the report and fix buttons enabled below act on that partial list.
                    SafeBeginInvoke(new Action(delegate
                    {
                        _lblStatus.Text = "检测出错：" + ex.Message;
                        // A failed run ends a pending repair or recheck, and the buttons come back.
                        _fixAfterDetection = false;
                        _problemsBeforeFix = -1;
                        ResetRunningUi();
                        SetFixAvailable(true);
                        _btnReport.Enabled = true;
                        _btnRestart.Enabled = true;
                    }));
                }
            });
            // A background thread, so an unfinished run does not keep the process alive after the
            // window closes.
            worker.IsBackground = true;
            worker.Start();
        }

        /// <summary>
        /// Runs on the UI thread for each engine result: it stores the result, shows the count in
        /// the status line, and adds a row to the live list and a prefixed line to the detail pane.
        /// </summary>
        private void AddResult(DiagnosticResult r)
        {
            _results.Add(r);
            _lblStatus.Text = "检测中... 已完成 " + _results.Count + " 项";

            string pfx = r.Status == CheckStatus.Error ? "[异常]" : (r.Status == CheckStatus.Warning ? "[注意]" : "[完成]");

            // Only the placeholder row from StartDiag matches this test, so the list is cleared
            // once, on the first result.
            if (_lvProblems.Items.Count == 1 && _lvProblems.Items[0].Text == "进行中")
                _lvProblems.Items.Clear();
            string displayStatus = r.Status == CheckStatus.Error ? "异常" : (r.Status == CheckStatus.Warning ? "注意" : "完成");
            // Live rows get no Tag, unlike the rows from ShowProblems, so selecting one shows no
            // detail.
            var item = new ListViewItem(displayStatus);
            item.SubItems.Add(r.Module + " - " + r.Name);
            item.SubItems.Add(r.Summary);
            item.ForeColor = r.Status == CheckStatus.Error ? ErrRed : (r.Status == CheckStatus.Warning ? WarnYellow : UiTheme.TextDark);
            _lvProblems.Items.Add(item);
            item.EnsureVisible();

            _txtDetail.AppendText(pfx + "  " + r.Module + " - " + r.Name + "\r\n");
            // Moves the caret to the end and scrolls, so the newest line stays visible.
            _txtDetail.SelectionStart = _txtDetail.TextLength;
            _txtDetail.ScrollToCaret();
        }

        /// <summary>
        /// Messages longer than 70 characters are cut to 70 plus an ellipsis, so a 100-character
        /// message shows as 73 characters; a null or empty message leaves the previous status in
        /// place.
        /// </summary>
        private void UpdateStatus(string msg)
        {
            if (string.IsNullOrEmpty(msg)) return;
            _lblStatus.Text = msg.Length > 70 ? msg.Substring(0, 70) + "..." : msg;
        }

        /// <summary>
        /// Runs on the UI thread after the engine returns: it filters _results, lists the warnings
        /// and errors, writes a summary that compares against the before-fix count when this was a
        /// recheck, autosaves a report and, when requested, starts the full fix.
        /// </summary>
        private void OnDiagDone()
        {
            // Read and cleared first, so the flag applies to this run only.
            bool fixAfter = _fixAfterDetection;
            _fixAfterDetection = false;
            _running = false;
            ResetRunningUi();
            _txtFixLog.Visible = false;

            double elapsed = (DateTime.Now - _diagStart).TotalSeconds;

            // 置信度过滤，减少误报
            try { ResultConfidence.Filter(_results, NetworkInfoService.Collect(false)); }
            catch (Exception ex) { Logger.Error("Filter", "ResultConfidence.Filter failed", ex); }

            // Problems are counted after the confidence filter, so only what the filter leaves in
            // _results is counted; if the filter throws, the error is logged and the list is used
            // as it stands.
            var problems = new List<DiagnosticResult>();
            foreach (var r in _results)
            {
                if (r.Status == CheckStatus.Warning || r.Status == CheckStatus.Error)
                    problems.Add(r);
            }

            _lblSummary.Visible = true;
            _lblDetailTitle.Text = "  大白话说明";

            // Non-negative only when a fix set it before this recheck; -1 selects the first-run
            // wording below.
            int fixedProblems = _problemsBeforeFix;
            _problemsBeforeFix = -1;

            if (problems.Count == 0)
            {
                // 网络正常
                if (fixedProblems >= 0)
                {
                    _lblSummary.Text = "复查通过：修复前的 " + fixedProblems + " 个问题已全部解决\r\n网络已恢复正常";
                    _txtDetail.Text = "修复后自动复查完成，之前发现的问题已经全部消失。\r\n\r\n如果用户实际体验仍有异常，请在故障发生时再点“① 一键检测”。";
                }
                else
                {
                    _lblSummary.Text = "检测完成：网络基本正常\r\n如果用户仍觉得卡顿，请在故障出现时重新检测";
                    _txtDetail.Text = "检测完成，未发现需要处理的网络问题。\r\n\r\n如果仍有卡顿或掉线，请在故障发生时重新检测。";
                }
                _lblSummary.ForeColor = OkGreen;
                // 没有问题时隐藏结果列表
                _lvProblems.Visible = false;
                // With no problems, the list panel collapses and the detail pane takes the whole
                // area.
                _resultSplit.Panel1Collapsed = true;
                SetFixAvailable(true);
            }
            else
            {
                if (fixedProblems >= 0)
                {
                    _lblSummary.Text = "修复复查：问题从 " + fixedProblems + " 个降到 " + problems.Count + " 个\r\n剩余问题可再点“② 一键修复”，或按下方大白话建议处理";
                    _txtDetail.Text = "修复后自动复查完成，问题已减少但未全部消除。\r\n\r\n剩余问题多为需要人工处理的项目（如换网线、调路由器），请查看选中问题的大白话说明。\r\n也可以再点一次“② 一键修复”处理可自动修复的剩余项。";
                }
                else
                {
                    _lblSummary.Text = "检测完成：发现 " + problems.Count + " 个问题\r\n直接点“② 一键修复”自动处理，修完会自动复查";
                    _txtDetail.Text = "";
                }
                // Three or more problems turn the summary red; one or two turn it yellow.
                _lblSummary.ForeColor = (problems.Count >= 3 ? ErrRed : WarnYellow);
                ShowProblems(problems);
                SetFixAvailable(true);
            }

            _btnReport.Enabled = true;
            _btnRestart.Enabled = true;
            // Returns either the saved path or a failure message, and both are written to the fix
            // log.
            string savedPath = AutoSaveReport();
            _lblStatus.Text = (fixedProblems < 0
                ? "检测完成：共 " + _results.Count + " 项，发现问题 " + problems.Count + " 个；下一步点“② 一键修复”自动处理。"
                : "复查完成：剩余问题 " + problems.Count + " 个（修复前 " + fixedProblems + " 个）。");
            AppendFixLog("报告已自动保存：" + savedPath);

            // Posted rather than called, so RunFixAll runs after this handler returns, when
            // _running is already false and _results is full.
            if (fixAfter)
                SafeBeginInvoke(new Action(RunFixAll));
        }

        /// <summary>
        /// Restores the start button and hides the progress bar; clearing _running here lets the
        /// next detection or fix begin.
        /// </summary>
        private void ResetRunningUi()
        {
            _progress.Visible = false;
            _btnStart.Enabled = true;
            _btnStart.Text = "①  一键检测";
            _btnStart.BackColor = BrandBlue;
            _running = false;
        }

        /// <summary>
        /// Rebuilds the list with problems only, and each row's Tag holds its result; selecting the
        /// first row raises SelectedIndexChanged, which fills the detail pane and sets up the
        /// quick-fix button.
        /// </summary>
        private void ShowProblems(List<DiagnosticResult> problems)
        {
            _lvProblems.BeginUpdate();
            _resultSplit.Panel1Collapsed = false;
            try
            {
                _lvProblems.Items.Clear();
                foreach (var r in problems)
                {
                    string statusText = r.Status == CheckStatus.Error ? "错误" : "警告";
                    var item = new ListViewItem(statusText);
                    // The plain-language title and cause are used when present; otherwise the
                    // technical name and summary are shown.
                    string displayTitle = (r.Simple != null && !string.IsNullOrEmpty(r.Simple.ShortTitle)) ? r.Simple.ShortTitle : r.Name;
                    string displayCause = (r.Simple != null && !string.IsNullOrEmpty(r.Simple.Cause)) ? r.Simple.Cause : r.Summary;
                    item.SubItems.Add(displayTitle);
                    // The cause is cut at 60 characters plus an ellipsis; the full text appears in
                    // the detail pane.
                    item.SubItems.Add(displayCause.Length > 60 ? displayCause.Substring(0, 60) + "..." : displayCause);
                    item.ForeColor = r.Status == CheckStatus.Error ? ErrRed : WarnYellow;
                    // High-priority problems are shown in bold on top of their severity color.
                    if (r.Priority == ResultPriority.High)
                        item.Font = new Font(_lvProblems.Font, FontStyle.Bold);
                    item.Tag = r;
                    _lvProblems.Items.Add(item);
                }
            }
            finally { _lvProblems.EndUpdate(); }

            _lvProblems.Visible = true;

            if (_lvProblems.Items.Count > 0)
            {
                _lvProblems.Items[0].Selected = true;
            }

            // Recomputes the column widths now that the list holds its final rows and is visible.
            ResizeProblemColumns();
        }

        /// <summary>显示选中问题的大白话详情</summary>
        private void ShowProblemDetail()
        {
            // Rows without a result in Tag, such as the live rows from AddResult, are ignored.
            if (_lvProblems.SelectedItems.Count == 0) return;
            var selected = _lvProblems.SelectedItems[0];
            var r = selected.Tag as DiagnosticResult;
            if (r == null) return;

            // The text is rebuilt section by section; each section sets SelectionFont and
            // SelectionColor before AppendText, so the appended text takes that style.
            _txtDetail.Clear();

            _txtDetail.SelectionFont = new Font("Microsoft YaHei UI", 12, FontStyle.Bold);
            _txtDetail.SelectionColor = BrandBlue;
            _txtDetail.AppendText("  " + ((r.Simple != null && !string.IsNullOrEmpty(r.Simple.ShortTitle)) ? r.Simple.ShortTitle : r.Name) + "\r\n");

            _txtDetail.SelectionFont = new Font("Microsoft YaHei UI", 10);
            _txtDetail.SelectionColor = r.Status == CheckStatus.Ok ? OkGreen : (r.Status == CheckStatus.Warning ? WarnYellow : ErrRed);
            _txtDetail.AppendText("  状态：" + (r.Status == CheckStatus.Error ? "错误" : "警告") + (r.Priority == ResultPriority.High ? " 高优先级" : "") + "\r\n\r\n");

            // The fix key decides both the advice line and whether the quick-fix button appears;
            // an empty key means there is no automatic action.
            string fixKey = FixKeyResolver.GetFixKeyForResult(r);
            if (r.Simple != null)
            {
                _txtDetail.SelectionFont = new Font("Microsoft YaHei UI", 10.5f, FontStyle.Bold);
                _txtDetail.SelectionColor = ErrRed;
                _txtDetail.AppendText("  问题是什么\r\n");
                _txtDetail.SelectionFont = new Font("Microsoft YaHei UI", 10.5f);
                _txtDetail.SelectionColor = Color.FromArgb(80, 80, 80);
                _txtDetail.AppendText("  " + r.Simple.ShortTitle + "\r\n\r\n");

                _txtDetail.SelectionFont = new Font("Microsoft YaHei UI", 10.5f, FontStyle.Bold);
                _txtDetail.SelectionColor = Color.FromArgb(170, 105, 0);
                _txtDetail.AppendText("  为什么会这样\r\n");
                _txtDetail.SelectionFont = new Font("Microsoft YaHei UI", 10.5f);
                _txtDetail.SelectionColor = Color.FromArgb(80, 80, 80);
                _txtDetail.AppendText("  " + r.Simple.Cause + "\r\n\r\n");

                _txtDetail.SelectionFont = new Font("Microsoft YaHei UI", 10.5f, FontStyle.Bold);
                _txtDetail.SelectionColor = OkGreen;
                _txtDetail.AppendText("  怎么解决\r\n");
                _txtDetail.SelectionFont = new Font("Microsoft YaHei UI", 10.5f);
                _txtDetail.SelectionColor = Color.FromArgb(80, 80, 80);
                _txtDetail.AppendText("  " + r.Simple.Solution + "\r\n");

                _txtDetail.SelectionFont = new Font("Microsoft YaHei UI", 10.5f, FontStyle.Bold);
                _txtDetail.SelectionColor = BrandBlue;
                _txtDetail.AppendText("\r\n  建议下一步\r\n");
                _txtDetail.SelectionFont = new Font("Microsoft YaHei UI", 10.5f);
                _txtDetail.SelectionColor = Color.FromArgb(80, 80, 80);
                if (!string.IsNullOrEmpty(fixKey) && r.Status != CheckStatus.Ok)
                    _txtDetail.AppendText("  可以直接点下方“一键修复此问题”，工具会先告诉你要改什么，确认后才会真实执行。\r\n");
                else
                    _txtDetail.AppendText("  此项不建议自动修改。请按上面的建议检查设备、线路，或联系后台/运营商处理；工具不会假装已经修好。\r\n");
            }
            else
            {
                // Without plain-language text, only the summary and a no-automatic-fix note are
                // shown, but the button below still depends only on the fix key.
                _txtDetail.SelectionFont = new Font("Microsoft YaHei UI", 10.5f);
                _txtDetail.SelectionColor = Color.FromArgb(80, 80, 80);
                _txtDetail.AppendText("  " + r.Summary + "\r\n\r\n");
                _txtDetail.AppendText("  此项暂无自动修复动作，请查看诊断报告中的详细信息。\r\n");
            }

            // The key is stored on the button, so RunQuickFixForSelected applies the key resolved
            // here rather than resolving it again.
            if (!string.IsNullOrEmpty(fixKey) && r.Status != CheckStatus.Ok)
            {
                _btnQuickFix.Visible = true;
                _btnQuickFix.Tag = fixKey;
                _btnQuickFix.Text = "修复此问题";
            }
            else
            {
                _btnQuickFix.Visible = false;
            }
        }

        /// <summary>单个问题的一键修复</summary>
        private void RunQuickFixForSelected()
        {
            // Checks authentication, the selection, the stored key and administrator rights before
            // asking for confirmation; if any check fails, the method returns without applying
            // anything.
            if (!AuthUi.EnsureAuthenticated(this, true)) return;
            if (_lvProblems.SelectedItems.Count == 0) return;
            var selected = _lvProblems.SelectedItems[0];
            var r = selected.Tag as DiagnosticResult;
            if (r == null) return;

            string fixKey = _btnQuickFix.Tag as string;
            if (string.IsNullOrEmpty(fixKey)) return;

            if (!OneClickFixService.IsAdmin())
            {
                MessageBox.Show(this, "修复操作需要管理员权限，请以管理员身份运行本程序。", "需要管理员权限",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // The confirmation shows the action title and risk text for the key.
            DialogResult confirm = MessageBox.Show(this,
                "准备修复这个问题：\r\n" + r.Name + "\r\n\r\n" +
                "工具将执行的真实动作：\r\n" + FixKeyToTitle(fixKey) + "\r\n\r\n" +
                "影响提醒：\r\n" + FixKeyRisk(fixKey) + "\r\n\r\n" +
                "修复后工具会自动复查效果，无需手动重新检测。\r\n\r\n" +
                "确认继续？",
                "修复确认", MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
            if (confirm != DialogResult.Yes) return;

            _btnQuickFix.Enabled = false;
            SetFixAvailable(false);
            // A detection must not start while the fix runs; the recheck below starts one.
            _running = true;
            // Start and restart are disabled as well, so neither can be used during the fix.
            _btnStart.Enabled = _btnRestart.Enabled = false;
            _txtFixLog.Visible = true;
            _txtFixLog.BringToFront();
            _txtFixLog.Clear();
            AppendFixLog("========== 单项修复开始 ==========");

            var worker = new System.Threading.Thread(delegate ()
            {
                // The adapter name comes from a fresh network read; if the read throws or returns
                // no name, an empty string is passed on.
                string adapter = "";
                try
                {
                    adapter = NetworkInfoService.Collect(false).AdapterName ?? "";
                }
                catch { }

                // ApplyFix runs on this worker; its outcome is handled on the UI thread below.
                OneClickFixService.FixOutcome outcome = OneClickFixService.ApplyFix(fixKey, adapter);
                SafeBeginInvoke(new Action(delegate
                {
                    _running = false;
                    _btnStart.Enabled = _btnRestart.Enabled = true;
                    _btnQuickFix.Enabled = true;
                    SetFixAvailable(true);
                    AppendFixLog("单项修复：" + r.Name);
                    AppendFixLog((outcome.Success ? "成功：" : "失败：") + outcome.Message);
                    if (!string.IsNullOrEmpty(outcome.RollbackHint))
                        AppendFixLog("提示：" + outcome.RollbackHint);
                    // This box is modal, so the recheck starts only after it is dismissed; the
                    // recheck runs whether the fix succeeded or not.
                    MessageBox.Show(this,
                        (outcome.Success ? "修复成功。\r\n" : "修复未完全成功。\r\n") +
                        outcome.Message +
                        (outcome.Success ? "\r\n\r\n点确定后工具会自动复查效果。" : "\r\n\r\n没有成功时，请查看下方日志。"),
                        "修复结果", MessageBoxButtons.OK,
                        outcome.Success ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
                    // 修复后自动重新检测，直接给用户"当前问题数"结果
                    int beforeCount = 0;
                    // _results still holds the run the fix was based on, so this counts its
                    // warnings and errors as the before figure; for example, 4 here and 1 after
                    // the recheck gives a summary of 4 down to 1.
                    foreach (var x in _results)
                        if (x != null && (x.Status == CheckStatus.Warning || x.Status == CheckStatus.Error)) beforeCount++;
                    _problemsBeforeFix = beforeCount;
                    _recheckAfterFix = true;
                    // _running was cleared above, so StartDiag accepts this call and reads
                    // _recheckAfterFix.
                    StartDiag();
                }));
            });
            worker.IsBackground = true;
            worker.Start();
        }

        /// <summary>一键修复所有</summary>
        private void RunFixAll()
        {
            // Refuses while a detection or fix is running, including the login check and plan
            // stages that set _running.
            if (_running)
            {
                MessageBox.Show(this, "检测或修复正在进行，请稍候。", "请稍候",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // Sets the flag and starts detection, leaving the rest to OnDiagDone; if StartDiag
            // refused to start, _running is still false, so the flag is cleared and a later run
            // does not start a fix on its own.
            if (_results.Count == 0)
            {
                // 傻瓜兜底：没检测过时自动开始检测,检测完成后自动进入修复确认
                _fixAfterDetection = true;
                StartDiag();
                if (!_running) _fixAfterDetection = false;
                return;
            }

            // The administrator check comes before login, so a run without rights stops with
            // nothing changed.
            if (!OneClickFixService.IsAdmin())
            {
                _lblStatus.Text = "需要管理员权限，未执行任何修复。";
                MessageBox.Show(this,
                    "修复网络配置通常需要管理员权限。\r\n\r\n请右键程序图标，选择“以管理员身份运行”，再执行修复。",
                    "需要管理员权限", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // Marks the form busy, which also sets _running, while the session is verified off the
            // UI thread.
            SetFixPreparationBusy(true, "正在验证登录状态...");
            var worker = new System.Threading.Thread(delegate ()
            {
                AppAuthResult auth;
                // Exceptions become a failed result, so the UI step below always runs.
                try { auth = AppAuthService.EnsureCurrentSession(true); }
                catch (Exception ex) { auth = new AppAuthResult { Success = false, Message = ex.Message }; }
                SafeBeginInvoke(new Action(delegate
                {
                    if (!auth.Success)
                    {
                        SetFixPreparationBusy(false, "登录验证未通过，未执行任何修复。");
                        // If the login prompt is declined, the method returns with the form
                        // already idle; a successful login continues to the plan.
                        if (!AuthUi.PromptLogin(this)) return;
                        SetFixPreparationBusy(true, "登录成功，正在生成修复计划...");
                    }
                    ContinueRunFixAll();
                }));
            });
            worker.IsBackground = true;
            worker.Start();
        }

        /// <summary>
        /// Runs on the UI thread with _running still set by SetFixPreparationBusy; each exit clears
        /// it, either through SetFixPreparationBusy(false) or in the worker's completion step.
        /// </summary>
        private void ContinueRunFixAll()
        {
            _lblStatus.Text = "正在根据检测结果生成修复计划...";
            // The plan comes only from warnings and errors in _results that map to a supported fix
            // key.
            var planned = BuildAutoFixPlan();

            if (planned.Count == 0)
            {
                SetFixPreparationBusy(false, "检测结果中没有可自动修复的项目。");
                MessageBox.Show(this,
                    "当前检测结果里没有适合自动修复的项目。\r\n\r\n" +
                    "说明：工具只会修复已经检测命中、且有真实自动处理动作的问题；其它问题会保留大白话建议，不会假装修好了。\r\n\r\n" +
                    "你可以查看问题说明，按大白话建议人工处理。",
                    "没有可自动修复项目", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            string planText = BuildFixPlanText(planned);
            DialogResult confirm = MessageBox.Show(this, planText, "一键修复确认",
                MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
            if (confirm != DialogResult.Yes)
            {
                SetFixPreparationBusy(false, "已取消修复，未修改任何网络设置。");
                return;
            }

            // The cursor returns to default for the fix run while the list is swapped for the log
            // and the progress bar is shown.
            Cursor = Cursors.Default;
            _txtFixLog.Clear();
            _txtFixLog.Visible = true;
            _txtFixLog.BringToFront();
            _lvProblems.Visible = false;
            _progress.Visible = true;
            _lblStatus.Text = "正在执行一键修复，修完会自动复查效果...";
            AppendFixLog("========== 一键修复开始 ==========");
            AppendFixLog("计划修复 " + planned.Count + " 项");
            AppendFixLog("");

            var worker = new System.Threading.Thread(delegate ()
            {
                // The counts are changed only on this worker until the completion step posted
                // below reads them.
                int ok = 0, fail = 0;
                try
                {
                    foreach (var item in planned)
                    {
                        AppendFixLog("正在修复：" + item.Title);
                        // The full fix passes an empty adapter name, while the single fix reads
                        // the current adapter.
                        OneClickFixService.FixOutcome outcome = OneClickFixService.ApplyFix(item.Key, "");
                        if (outcome.Success) ok++; else fail++;
                        AppendFixLog((outcome.Success ? "成功：" : "失败：") + outcome.Message);
                        if (!string.IsNullOrEmpty(outcome.RollbackHint))
                            AppendFixLog("提示：" + outcome.RollbackHint);
                        AppendFixLog("");
                    }
                }
                catch (Exception ex)
                {
                    // An exception stops the loop at the failing item and counts it as one
                    // failure, and later items are not tried; with three items, a success followed
                    // by an exception gives 1 succeeded, 1 failed and the third untried.
                    fail++;
                    AppendFixLog("修复中断：" + ex.Message);
                }

                SafeBeginInvoke(new Action(delegate
                {
                    // Clears _running before the recheck, so StartDiag does not refuse it.
                    _running = false;
                    _progress.Visible = false;
                    SetFixAvailable(true);
                    _btnReport.Enabled = true;
                    _btnRestart.Enabled = true;
                    _btnStart.Enabled = true;
                    Cursor = Cursors.Default;
                    _lblSummary.Text = "一键修复完成\r\n成功 " + ok + " 项，失败 " + fail + " 项\r\n正在自动复查修复效果...";
                    _lblSummary.ForeColor = fail == 0 ? OkGreen : WarnYellow;
                    AppendFixLog("========== 修复完成 ==========");
                    AppendFixLog("成功 " + ok + " 项，失败 " + fail + " 项");
                    AppendFixLog("正在自动复查修复效果，无需手动操作...");
                    // 记录修复前问题数，然后自动重新检测 → 直接给用户"当前问题数"
                    int beforeCount = 0;
                    // The before figure comes from the run the plan was built from, as in the
                    // single fix; OnDiagDone compares it with the recheck.
                    foreach (var x in _results)
                        if (x != null && (x.Status == CheckStatus.Warning || x.Status == CheckStatus.Error)) beforeCount++;
                    _problemsBeforeFix = beforeCount;
                    _recheckAfterFix = true;
                    StartDiag();
                }));
            });
            worker.IsBackground = true;
            worker.Start();
        }

        /// <summary>
        /// Switches one busy state for fix preparation: _running, the main and bottom buttons, the
        /// progress bar and the wait cursor change together, and the status text is updated.
        /// </summary>
        private void SetFixPreparationBusy(bool busy, string status)
        {
            _running = busy;
            SetFixAvailable(!busy);
            _btnStart.Enabled = !busy;
            _btnReport.Enabled = !busy;
            _btnRestart.Enabled = !busy;
            _progress.Visible = busy;
            Cursor = busy ? Cursors.WaitCursor : Cursors.Default;
            _lblStatus.Text = status;
        }

        /// <summary>按检测命中结果生成修复计划；每一条都来自诊断结果。</summary>
        private List<OneClickFixService.FixItem> BuildAutoFixPlan()
        {
            var plan = new List<OneClickFixService.FixItem>();
            // Keys are compared case-insensitively, so each fix runs once; the first result that
            // resolves to a key supplies its description and evidence, so two results that both
            // give proxy make one item.
            var done = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            foreach (var r in _results)
            {
                // Only warnings and errors are considered; null entries and OK results are
                // skipped.
                if (r == null || (r.Status != CheckStatus.Warning && r.Status != CheckStatus.Error)) continue;
                string key = FixKeyResolver.GetFixKeyForResult(r);
                if (string.IsNullOrEmpty(key) || done.Contains(key)) continue;
                // Keys the resolver returns but that are not on the supported list are left out of
                // the full fix.
                if (!IsSupportedAutoFixKey(key)) continue;

                plan.Add(new OneClickFixService.FixItem
                {
                    Key = key,
                    Title = FixKeyToTitle(key),
                    Description = "来自检测结果的自动修复项：" + (r.Simple == null ? r.Summary : r.Simple.ShortTitle),
                    NeedsAdmin = FixKeyNeedsAdmin(key),
                    Detected = true,
                    IsManualAction = false,
                    Evidence = r.Detail
                });
                done.Add(key);
            }

            return plan;
        }

        /// <summary>
        /// Thirteen keys are accepted; any other key is left out of the full-fix plan.
        /// </summary>
        private static bool IsSupportedAutoFixKey(string key)
        {
            return key == "hosts" || key == "proxy" || key == "dnsunicom" ||
                   key == "mtu" || key == "timesync" || key == "winsock" ||
                   key == "tcpipstack" || key == "smartweb" || key == "disableipv6" ||
                   key == "adapterpower" || key == "tcpautotune" || key == "liverescue" ||
                   key == "gamestability";
        }

        /// <summary>
        /// Every supported key except proxy is flagged as needing administrator rights.
        /// </summary>
        private static bool FixKeyNeedsAdmin(string key)
        {
            return key == "hosts" || key == "dnsunicom" || key == "mtu" ||
                   key == "timesync" || key == "winsock" || key == "tcpipstack" ||
                   key == "smartweb" || key == "disableipv6" || key == "adapterpower" ||
                   key == "tcpautotune" || key == "liverescue" || key == "gamestability";
        }

        /// <summary>
        /// Builds the numbered confirmation text: each item shows its title, action and risk line,
        /// followed by a general warning and the question.
        /// </summary>
        private static string BuildFixPlanText(List<OneClickFixService.FixItem> planned)
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("准备执行“② 一键修复”。工具只会处理下面列出的真实修复项，修完后会自动复查：");
            sb.AppendLine();
            for (int i = 0; i < planned.Count; i++)
            {
                var item = planned[i];
                sb.AppendLine((i + 1) + ". " + item.Title);
                sb.AppendLine("   动作：" + FixKeyToTitle(item.Key));
                sb.AppendLine("   提醒：" + FixKeyRisk(item.Key));
            }
            sb.AppendLine();
            sb.AppendLine("重要：修复可能会短暂断网；修改 DNS/MTU/hosts/时间等需要管理员权限；工具会记录执行结果，不会把失败项当成功。");
            sb.AppendLine("确认继续？");
            return sb.ToString();
        }

        /// <summary>
        /// Maps a fix key to the action shown in confirmations and the plan; an unknown key is
        /// shown as the key itself.
        /// </summary>
        private static string FixKeyToTitle(string key)
        {
            switch (key)
            {
                case "hosts": return "恢复 hosts 文件，避免异常映射导致网页跳转或打不开";
                case "proxy": return "关闭系统代理和 WinHTTP 代理";
                case "dnsunicom": return "智能优化 DNS，并清除 DNS 缓存";
                case "mtu": return "把活动 IPv4 网卡 MTU 恢复为常规值 1500";
                case "timesync": return "启动并校准 Windows 时间服务";
                case "tcpipstack": return "重置 TCP/IP 协议栈";
                case "winsock": return "重置 Winsock/TCP-IP，通常需要重启电脑";
                case "smartweb": return "组合修复上网异常：刷新 IP、清 DNS、关代理、重置 Winsock";
                case "disableipv6": return "关闭 IPv6，重启电脑后生效";
                case "adapterpower": return "备份并关闭活动物理网卡的省电断开选项";
                case "tcpautotune": return "恢复 TCP 接收窗口自动调优为 normal（立即生效，解决下载限速）";
                case "liverescue": return "直播急救：清 DNS 缓存 + 恢复 TCP 调优 + 直播域名解析验证";
                case "gamestability": return "游戏稳定性优化：切高性能电源计划 + 清 DNS 缓存（原设置已备份可回滚）";
                default: return key;
            }
        }

        /// <summary>
        /// Gives the risk note for each key in the confirmation dialogs; unknown keys get a generic
        /// note.
        /// </summary>
        private static string FixKeyRisk(string key)
        {
            switch (key)
            {
                case "hosts": return "会先备份原 hosts，再写回默认注释内容。";
                case "proxy": return "会关闭残留代理；如果你正在使用公司代理/VPN，可能需要之后重新配置。";
                case "dnsunicom": return "会修改当前 DNS，失败时会提示；可在高级 DNS 工具里恢复自动获取。";
                case "mtu": return "会修改活动 IPv4 网卡 MTU，通常不需要重启。";
                case "timesync": return "会启动时间服务并同步时间，通常不会影响网络连接。";
                case "tcpipstack": return "会重置协议栈，通常需要重启电脑才完全生效。";
                case "winsock": return "会重置网络协议组件，通常需要重启电脑，部分软件需重新打开。";
                case "smartweb": return "会刷新 IP、清 DNS、关闭代理并重置 Winsock，可能短暂断网，通常需要重启。";
                case "disableipv6": return "会备份原注册表值并关闭 IPv6，需要重启电脑后生效，可在修复工具箱中回滚。";
                case "adapterpower": return "会备份网卡电源配置并可能短暂重启网卡；不修改网络唤醒和协议卸载功能，可在修复工具箱中回滚。";
                case "tcpautotune": return "把被改坏的 TCP 接收窗口自动调优恢复为 normal，立即生效无需重启，原值会写入日志可回滚。";
                case "liverescue": return "只做无害操作（清缓存/恢复默认参数），不修改网络配置；三步各自验证，失败会如实报告。";
                case "gamestability": return "原电源计划自动备份、可恢复；只减少本机调度抖动，Wi-Fi 干扰或线路问题需按检测建议换信道/换线。";
                default: return "会执行对应修复命令，结果会写入日志。";
            }
        }

        /// <summary>
        /// Can be called from any thread: off the UI thread it reposts itself through
        /// SafeBeginInvoke, so worker log lines keep their order and are written on the UI thread.
        /// </summary>
        private void AppendFixLog(string line)
        {
            if (this.InvokeRequired)
                SafeBeginInvoke(new Action(delegate { AppendFixLog(line); }));
            else
            {
                _txtFixLog.AppendText(line + "\r\n");
                _txtFixLog.SelectionStart = _txtFixLog.TextLength;
                _txtFixLog.ScrollToCaret();
            }
        }

        /// <summary>
        /// Manual save: it needs authentication and at least one result; a .txt name writes text
        /// and any other name writes HTML, using default report options rather than the detailed,
        /// masked options of the autosave.
        /// </summary>
        private void SaveReport()
        {
            if (!AuthUi.EnsureAuthenticated(this)) return;
            if (_results.Count == 0)
            {
                MessageBox.Show(this, "请先执行检测。", "提示");
                return;
            }
            using (var sfd = new SaveFileDialog())
            {
                sfd.Title = AppBrand.WithContact("保存诊断报告");
                sfd.Filter = "网页报告 (*.html)|*.html|文本报告 (*.txt)|*.txt";
                sfd.FileName = "联通网络诊断报告_13900001234_" + DateTime.Now.ToString("yyyyMMdd_HHmmss");
                sfd.DefaultExt = "html";
                if (sfd.ShowDialog(this) != DialogResult.OK) return;

                try
                {
                    var options = new ReportService.ReportOptions();
                    if (sfd.FileName.EndsWith(".txt", StringComparison.OrdinalIgnoreCase))
                        ReportService.SaveTxt(sfd.FileName, _results, options);
                    else
                        ReportService.SaveHtml(sfd.FileName, _results, options);

                    MessageBox.Show(this, "报告已保存到：\r\n" + sfd.FileName, "保存成功", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
                catch (Exception ex)
                {
                    // Save errors are shown to the user instead of being thrown.
                    MessageBox.Show(this, "保存失败：" + ex.Message, "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
        }

        /// <summary>
        /// Autosaves after each run with the detailed and masked options; an exception becomes the
        /// returned message, so the caller always has a line to log.
        /// </summary>
        private string AutoSaveReport()
        {
            try
            {
                var options = new ReportService.ReportOptions
                {
                    Detailed = true,
                    MaskSensitive = true
                };
                return ReportService.SaveAutoHtml(_results, options, "一键检测");
            }
            catch (Exception ex)
            {
                return "自动保存失败：" + ex.Message;
            }
        }

        /// <summary>
        /// Returns a new list, so callers cannot change _results, but the result objects themselves
        /// are shared.
        /// </summary>
        public List<DiagnosticResult> GetResultsSnapshot()
        {
            return new List<DiagnosticResult>(_results);
        }

        /// <summary>
        /// Fits the three columns to the list width: status gets up to 82 pixels, title up to 250,
        /// and description the rest. With a 900-pixel client width and a 17-pixel scroll bar,
        /// usable is 879, giving 82, 250 and 547; when usable is 200, the widths are 82, 118 and 0.
        /// </summary>
        private void ResizeProblemColumns()
        {
            if (_lvProblems.Columns.Count < 3) return;
            int total = _lvProblems.ClientSize.Width;
            // Skips the resize while the list has no width.
            if (total <= 0) return;

            // ListView 可能带滚动条；真实可用宽度要扣掉滚动条，避免右侧说明列被挤掉。
            int usable = Math.Max(0, total - SystemInformation.VerticalScrollBarWidth - 4);
            int first = Math.Min(82, usable);
            int second = Math.Min(250, Math.Max(0, usable - first));
            int third = Math.Max(0, usable - first - second);

            _lvProblems.Columns[0].Width = first;
            _lvProblems.Columns[1].Width = second;
            _lvProblems.Columns[2].Width = third;
        }

        /// <summary>
        /// Posts work to the UI thread and drops it once the form is disposed or has no handle; any
        /// exception from BeginInvoke is swallowed, so a worker that finishes while the window
        /// closes does not throw.
        /// </summary>
        private void SafeBeginInvoke(Action action)
        {
            if (this.IsDisposed || !this.IsHandleCreated) return;
            try { this.BeginInvoke(action); } catch { }
        }

        /// <summary>
        /// Clears _running on close; worker threads are background threads and are not waited for.
        /// </summary>
        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            _running = false;
            base.OnFormClosed(e);
        }
    }
}
