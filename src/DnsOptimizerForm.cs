/*
 * Builds a WinForms window for keeping a list of DNS servers, timing them, pointing the system at
 * chosen servers and logging the active DNS over time. The constructor lays out the controls,
 * fills the list from DnsOptimizerService and subscribes to two static DnsMonitorState events;
 * OnFormClosed removes those subscriptions and stops the monitor. Every handler except stopping
 * the monitor first checks AuthUi. Slow service calls run on background threads, and their results
 * reach the controls through SafeInvoke or BeginInvoke on the UI thread. SetBusy disables the
 * buttons before each such thread starts, and only the worker's final posted callback turns them
 * back on.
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
    /// DNS 优化器主窗口
    /// </summary>
    public sealed class DnsOptimizerForm : Form
    {
        /// <summary>
        /// Rows are rebuilt from DnsOptimizerService.GetServers on every reload, and each item's
        /// Tag holds its DnsServerEntry, which SelectedEntry reads back.
        /// </summary>
        private ListView _lvDns;
        /// <summary>
        /// Read-only log that monitor samples and auto-switch notices are appended to; nothing here
        /// clears it, so it grows for the life of the window.
        /// </summary>
        private TextBox _txtMonitor;
        /// <summary>
        /// Single status line that each operation overwrites with its latest progress or result.
        /// </summary>
        private Label _stStatus;
        private Label _lblCurrentDns;
        private Button _btnAdd;
        private Button _btnRemove;
        private Button _btnTestSel;
        private Button _btnTestAll;
        private Button _btnSmartSwitch;
        private Button _btnOneClick;
        private Button _btnApplySel;
        private Button _btnResetDhcp;
        private Button _btnResetList;
        private Button _btnMonitorToggle;
        /// <summary>
        /// Each change is forwarded at once to DnsMonitorState.SetAutoSwitch, and its state is also
        /// passed to Start and to the auth check when monitoring begins.
        /// </summary>
        private CheckBox _chkAutoSwitch;
        /// <summary>
        /// Seconds between monitor samples, limited to 5–600 and starting at 30; it is read only
        /// when monitoring starts, so a change takes effect at the next start.
        /// </summary>
        private NumericUpDown _numInterval;
        private Label _lblAdvice;
        private static readonly Color BrandBlue = UiTheme.PrimaryBlue;

        public DnsOptimizerForm()
        {
            Text = AppBrand.WithUserAndContact("DNS 优化器");
            StartPosition = FormStartPosition.CenterParent;
            Size = new Size(980, 600);
            MinimumSize = new Size(860, 460);
            Font = new Font("Microsoft YaHei UI", 9F);
            BackColor = UiTheme.Surface;
            AppIcon.Apply(this);
            // BuildUi must come first because LoadServers and RefreshCurrentDns write into the
            // list view and label it creates.
            BuildUi();
            LoadServers();
            RefreshCurrentDns();

            // The events are static, so these subscriptions keep the form reachable from
            // DnsMonitorState until OnFormClosed removes them.
            DnsMonitorState.OnSample += OnMonitorSample;
            DnsMonitorState.OnAutoSwitched += OnAutoSwitched;
        }

        private void BuildUi()
        {
            // Six rows top to bottom: current DNS label (38 px), one-click button with advice text
            // (76), two wrapping toolbars (52 each), the list/monitor split taking all leftover
            // height, and the status line (28).
            TableLayoutPanel root = new TableLayoutPanel();
            root.Dock = DockStyle.Fill;
            root.BackColor = UiTheme.Surface;
            root.Padding = new Padding(14);
            root.RowCount = 6;
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 38));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 76));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 52));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 52));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 28));
            root.ColumnCount = 1;
            Controls.Add(root);

            _lblCurrentDns = new Label();
            _lblCurrentDns.Dock = DockStyle.Fill;
            _lblCurrentDns.Font = new Font("Microsoft YaHei UI", 10F, FontStyle.Bold);
            _lblCurrentDns.ForeColor = BrandBlue;
            _lblCurrentDns.TextAlign = ContentAlignment.MiddleLeft;
            root.Controls.Add(_lblCurrentDns, 0, 0);

            TableLayoutPanel actions = new TableLayoutPanel();
            actions.Dock = DockStyle.Fill;
            actions.ColumnCount = 2;
            actions.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 260));
            actions.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));

            _btnOneClick = new Button();
            _btnOneClick.Text = "一键自动优化 DNS";
            _btnOneClick.Dock = DockStyle.Fill;
            _btnOneClick.Margin = new Padding(0, 6, 12, 6);
            _btnOneClick.FlatStyle = FlatStyle.Flat;
            _btnOneClick.FlatAppearance.BorderSize = 0;
            _btnOneClick.BackColor = BrandBlue;
            _btnOneClick.ForeColor = Color.White;
            _btnOneClick.Font = new Font("Microsoft YaHei UI", 15F, FontStyle.Bold);

            _lblAdvice = new Label();
            _lblAdvice.Dock = DockStyle.Fill;
            _lblAdvice.Text = "简单模式：自动测速，主 DNS 选最快，副 DNS 选最稳定，并清除 DNS 缓存。";
            _lblAdvice.TextAlign = ContentAlignment.MiddleLeft;
            _lblAdvice.ForeColor = Color.FromArgb(70, 70, 70);
            _lblAdvice.AutoEllipsis = true;

            actions.Controls.Add(_btnOneClick, 0, 0);
            actions.Controls.Add(_lblAdvice, 1, 0);
            root.Controls.Add(actions, 0, 1);

            FlowLayoutPanel toolbar1 = new FlowLayoutPanel();
            toolbar1.Dock = DockStyle.Fill;
            toolbar1.WrapContents = true;
            root.Controls.Add(toolbar1, 0, 2);

            _btnAdd = MakeBtn("添加 DNS", UiTheme.DeepBlue);
            _btnRemove = MakeBtn("删除选中", Color.FromArgb(160, 90, 0));
            _btnTestSel = MakeBtn("测试选中", UiTheme.Neutral);
            _btnTestAll = MakeBtn("测试全部", BrandBlue);
            _btnSmartSwitch = MakeBtn("测速并切换", BrandBlue);
            toolbar1.Controls.AddRange(new Control[] { _btnAdd, _btnRemove, _btnTestSel, _btnTestAll, _btnSmartSwitch });

            FlowLayoutPanel toolbar2 = new FlowLayoutPanel();
            toolbar2.Dock = DockStyle.Fill;
            toolbar2.WrapContents = true;
            root.Controls.Add(toolbar2, 0, 3);

            _btnApplySel = MakeBtn("应用选中", UiTheme.Success);
            _btnResetDhcp = MakeBtn("恢复 DHCP", UiTheme.Neutral);
            _btnResetList = MakeBtn("重置列表", UiTheme.Neutral);
            Label lblInterval = new Label();
            lblInterval.Text = "监控间隔(s):";
            lblInterval.AutoSize = true;
            lblInterval.Margin = new Padding(8, 12, 4, 0);
            _numInterval = new NumericUpDown();
            _numInterval.Minimum = 5;
            _numInterval.Maximum = 600;
            _numInterval.Value = 30;
            _numInterval.Width = 60;
            _numInterval.Margin = new Padding(0, 8, 8, 0);
            _chkAutoSwitch = new CheckBox();
            _chkAutoSwitch.Text = "自动切换";
            _chkAutoSwitch.AutoSize = true;
            _chkAutoSwitch.Margin = new Padding(4, 10, 8, 0);
            _btnMonitorToggle = MakeBtn("开始监控", UiTheme.DeepBlue);
            toolbar2.Controls.AddRange(new Control[] { _btnApplySel, _btnResetDhcp, _btnResetList, lblInterval, _numInterval, _chkAutoSwitch, _btnMonitorToggle });

            SplitContainer split = new SplitContainer();
            split.Dock = DockStyle.Fill;
            // Gives the server list the left 560 px and the monitor log the rest.
            split.SplitterDistance = 560;
            root.Controls.Add(split, 0, 4);

            TableLayoutPanel left = new TableLayoutPanel();
            left.Dock = DockStyle.Fill;
            left.ColumnCount = 1;
            left.RowCount = 2;
            left.RowStyles.Add(new RowStyle(SizeType.Absolute, 24));
            left.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            Label lblList = new Label();
            lblList.Text = "DNS 服务器列表（双击应用）";
            lblList.Dock = DockStyle.Fill;
            lblList.Font = new Font("Microsoft YaHei UI", 9F, FontStyle.Bold);
            _lvDns = new ListView();
            _lvDns.Dock = DockStyle.Fill;
            _lvDns.View = View.Details;
            _lvDns.FullRowSelect = true;
            // Column order must match the order in which LoadServers adds sub-items: IP, name,
            // average RTT, success rate, status.
            _lvDns.Columns.Add("IP", 130);
            _lvDns.Columns.Add("名称", 160);
            _lvDns.Columns.Add("平均 RTT", 90);
            _lvDns.Columns.Add("成功率", 70);
            _lvDns.Columns.Add("状态", 90);
            // Double-click goes through the same path as the apply button, including the auth
            // check and confirmation.
            _lvDns.DoubleClick += delegate { ApplySelected(); };
            left.Controls.Add(lblList, 0, 0);
            left.Controls.Add(_lvDns, 0, 1);
            split.Panel1.Controls.Add(left);

            TableLayoutPanel right = new TableLayoutPanel();
            right.Dock = DockStyle.Fill;
            right.ColumnCount = 1;
            right.RowCount = 2;
            right.RowStyles.Add(new RowStyle(SizeType.Absolute, 24));
            right.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            Label lblMonitor = new Label();
            lblMonitor.Text = "实时监控历史";
            lblMonitor.Dock = DockStyle.Fill;
            lblMonitor.Font = new Font("Microsoft YaHei UI", 9F, FontStyle.Bold);
            _txtMonitor = new TextBox();
            _txtMonitor.Dock = DockStyle.Fill;
            _txtMonitor.Multiline = true;
            _txtMonitor.ScrollBars = ScrollBars.Vertical;
            _txtMonitor.ReadOnly = true;
            _txtMonitor.BackColor = UiTheme.LogBack;
            _txtMonitor.ForeColor = UiTheme.LogFore;
            _txtMonitor.Font = new Font("Consolas", 9F);
            right.Controls.Add(lblMonitor, 0, 0);
            right.Controls.Add(_txtMonitor, 0, 1);
            split.Panel2.Controls.Add(right);

            _stStatus = new Label();
            _stStatus.Dock = DockStyle.Fill;
            _stStatus.Text = "就绪";
            _stStatus.ForeColor = UiTheme.MutedText;
            root.Controls.Add(_stStatus, 0, 5);

            _btnOneClick.Click += delegate { OneClickOptimize(); };
            _btnAdd.Click += delegate { AddDns(); };
            _btnRemove.Click += delegate { RemoveSelected(); };
            _btnTestSel.Click += delegate { TestSelected(); };
            _btnTestAll.Click += delegate { TestAll(); };
            _btnSmartSwitch.Click += delegate { SmartSwitch(); };
            _btnApplySel.Click += delegate { ApplySelected(); };
            _btnResetDhcp.Click += delegate { ResetDhcp(); };
            _btnResetList.Click += delegate { ResetList(); };
            _btnMonitorToggle.Click += delegate { ToggleMonitor(); };
            // Setting Checked to false inside this handler raises CheckedChanged again; on that
            // second pass Checked is false, so the auth check is skipped and SetAutoSwitch(false)
            // runs before the first pass returns.
            _chkAutoSwitch.CheckedChanged += delegate
            {
                if (_chkAutoSwitch.Checked
                    && !AuthUi.EnsureAuthenticated(this, true))
                {
                    _chkAutoSwitch.Checked = false;
                    return;
                }
                DnsMonitorState.SetAutoSwitch(_chkAutoSwitch.Checked);
            };
        }

        private Button MakeBtn(string text, Color back)
        {
            // Shared by both toolbars so every button has the same 138×40 size and white bold
            // text, differing only in caption and colour.
            return new Button
            {
                Text = text,
                Width = 138,
                Height = 40,
                Margin = new Padding(2, 4, 8, 4),
                FlatStyle = FlatStyle.Flat,
                FlatAppearance = { BorderSize = 0 },
                BackColor = back,
                ForeColor = Color.White,
                Font = new Font("Microsoft YaHei UI", 9F, FontStyle.Bold),
                TextAlign = ContentAlignment.MiddleCenter,
                UseCompatibleTextRendering = true
            };
        }

        // ---- 数据加载 ----

        private void LoadServers()
        {
            // Rebuilds every row from scratch, so any selection is lost after each reload;
            // BeginUpdate holds repainting until EndUpdate in finally, which still runs if a
            // service call throws.
            _lvDns.BeginUpdate();
            try
            {
                _lvDns.Items.Clear();
                // Read once per reload and checked against each server so the active ones can be
                // marked.
                List<string> current = DnsOptimizerService.GetCurrentDns();
                foreach (DnsOptimizerService.DnsServerEntry s in DnsOptimizerService.GetServers())
                {
                    ListViewItem it = new ListViewItem(s.Ip);
                    it.SubItems.Add(s.Name);
                    // A positive average such as 23.46 shows as "23.5 ms"; zero or a negative
                    // value shows "-".
                    it.SubItems.Add(s.AvgRttMs > 0 ? s.AvgRttMs.ToString("0.0") + " ms" : "-");
                    // "-" means no success or failure has been recorded yet; otherwise the rate is
                    // rounded to a whole percent, so 66.7 shows as "67%".
                    it.SubItems.Add((s.SuccessCount + s.FailCount) == 0 ? "-" : s.SuccessRate.ToString("0") + "%");
                    // Active servers get a "当前 " prefix before the service's own status text.
                    it.SubItems.Add((current.Contains(s.Ip) ? "当前 " : "") + s.StatusText);
                    it.Tag = s;
                    // Colour precedence: an active server is bold blue whatever its speed;
                    // otherwise a positive RTT under 30 ms is green, and a negative RTT is red
                    // only once LastTestTime is set, so untested entries keep the default colour.
                    if (current.Contains(s.Ip)) { it.ForeColor = BrandBlue; it.Font = new Font(_lvDns.Font, FontStyle.Bold); }
                    else if (s.AvgRttMs > 0 && s.AvgRttMs < 30) it.ForeColor = Color.FromArgb(20, 130, 55);
                    else if (s.AvgRttMs < 0 && s.LastTestTime != DateTime.MinValue) it.ForeColor = Color.FromArgb(190, 35, 35);
                    _lvDns.Items.Add(it);
                }
            }
            finally { _lvDns.EndUpdate(); }
        }

        private void RefreshCurrentDns()
        {
            List<string> current = DnsOptimizerService.GetCurrentDns();
            // An empty list gets an explanatory message instead of a blank join; otherwise the
            // addresses are joined with ", ".
            _lblCurrentDns.Text = "当前活动 DNS：" + (current.Count == 0 ? "未获取，可能为 DHCP 自动获取" : string.Join(", ", current.ToArray()));
        }

        // ---- 操作绑定 ----

        private void AddDns()
        {
            // List edits and tests call EnsureAuthenticated with one argument; applying DNS, smart
            // switching, resetting to DHCP and enabling auto switch pass true as the second
            // argument.
            if (!AuthUi.EnsureAuthenticated(this)) return;
            string ip = Prompt(this, "请输入 DNS 服务器 IPv4 地址：", "");
            // Prompt returns "" for cancel, empty or whitespace input, so each of these ends the
            // add here; the name prompt may be left empty.
            if (string.IsNullOrEmpty(ip)) return;
            string name = Prompt(this, "请输入名称（可留空）：", "");
            // The list is reloaded only when AddServer returns; if it throws, its message is shown
            // as a warning and the list stays as it was.
            try { DnsOptimizerService.AddServer(ip, name); LoadServers(); _stStatus.Text = "已添加：" + ip; }
            catch (Exception ex) { MessageBox.Show(this, ex.Message, "添加失败", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
        }

        private void RemoveSelected()
        {
            if (!AuthUi.EnsureAuthenticated(this)) return;
            DnsOptimizerService.DnsServerEntry e = SelectedEntry();
            if (e == null) { MessageBox.Show(this, "请先选择 DNS。", "提示"); return; }
            // Deletion needs an explicit Yes; closing the box counts as No.
            if (MessageBox.Show(this, "确认删除 " + e.Ip + "？", "删除确认", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
            DnsOptimizerService.RemoveServer(e.Ip);
            LoadServers();
        }

        private void TestSelected()
        {
            if (!AuthUi.EnsureAuthenticated(this)) return;
            DnsOptimizerService.DnsServerEntry e = SelectedEntry();
            if (e == null) { MessageBox.Show(this, "请先选择 DNS。", "提示"); return; }
            // Buttons are disabled before the thread starts so a second test cannot be started
            // from the toolbar while this one runs.
            SetBusy(true);
            _stStatus.Text = "正在测试：" + e.Ip;
            // IsBackground lets the process exit even if the test is still running when the app
            // closes.
            new Thread(delegate ()
            {
                double avg = DnsOptimizerService.TestSingle(e.Ip, 3, 2000);
                // The selected entry is updated from the worker thread before the UI reload, so
                // the list drawn afterwards reflects this result.
                e.AvgRttMs = avg; e.LastRttMs = avg; e.LastTestTime = DateTime.Now;
                // A zero or negative average counts as a failure; a negative one then shows red
                // after reload.
                if (avg > 0) e.SuccessCount++; else e.FailCount++;
                // Control updates must run on the UI thread, so the results return through
                // SafeInvoke, which drops them once the window is closed. SetBusy(false) runs only
                // there, keeping the buttons disabled until the list is redrawn.
                SafeInvoke(new Action(delegate { LoadServers(); SetBusy(false); _stStatus.Text = e.Ip + " 测试完成：" + (avg > 0 ? avg.ToString("0.0") + " ms" : "不可用"); }));
            }) { IsBackground = true }.Start();
        }

        private void TestAll()
        {
            if (!AuthUi.EnsureAuthenticated(this)) return;
            SetBusy(true);
            _stStatus.Text = "正在测试全部 DNS...";
            new Thread(delegate ()
            {
                // The per-server callback only posts a status update; the full list is redrawn
                // once, after TestAll returns.
                DnsOptimizerService.TestAll(3, 2000, delegate (DnsOptimizerService.DnsServerEntry e) { SafeInvoke(new Action(delegate { _stStatus.Text = "已测：" + e.Ip + " " + (e.AvgRttMs > 0 ? e.AvgRttMs.ToString("0.0") + " ms" : "不可用"); })); });
                SafeInvoke(new Action(delegate { LoadServers(); SetBusy(false); _stStatus.Text = "全部测试完成，已按速度排序"; }));
            }) { IsBackground = true }.Start();
        }

        private void SmartSwitch()
        {
            // This changes system DNS, so it needs the stricter auth check and a Yes before any
            // thread starts.
            if (!AuthUi.EnsureAuthenticated(this, true)) return;
            if (MessageBox.Show(this, "将测试所有 DNS，并把系统主 DNS 切换为最快项、副 DNS 切换为最稳定项。该操作可能需要管理员权限，继续？", "测速并切换", MessageBoxButtons.YesNo, MessageBoxIcon.Information) != DialogResult.Yes) return;
            SetBusy(true);
            new Thread(delegate ()
            {
                // No progress callback is passed, so the status line does not change until the
                // whole switch finishes.
                DnsOptimizerService.SmartSwitchResult r = DnsOptimizerService.SmartSwitch(3, 2000, null);
                SafeInvoke(new Action(delegate
                {
                    LoadServers(); RefreshCurrentDns(); SetBusy(false);
                    // When no stable server was picked, only the primary is named, e.g. "已切换：主 x"
                    // instead of "已切换：主 x / 副 y".
                    _stStatus.Text = r.Success ? "已切换：主 " + r.Picked.Ip + (r.StablePicked == null ? "" : " / 副 " + r.StablePicked.Ip) : "切换失败";
                    MessageBox.Show(this, r.Message, "测速并切换", MessageBoxButtons.OK, r.Success ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
                    // 同步一轮使监控历史反映切换后的 DNS
                    if (DnsMonitorState.IsRunning) DnsMonitorState.RefreshMonitoredDns();
                }));
            }) { IsBackground = true }.Start();
        }

        private void OneClickOptimize()
        {
            if (!AuthUi.EnsureAuthenticated(this, true)) return;
            SetBusy(true);
            _btnOneClick.Enabled = false;
            // The advice label doubles as the progress display during the one-click run and is
            // overwritten with the outcome at the end.
            _lblAdvice.Text = "正在自动测速，请稍候...";
            _stStatus.Text = "一键优化中：测速 -> 选主/副 DNS -> 应用 -> 清缓存";
            new Thread(delegate ()
            {
                // Same service call as the smart-switch button but with 2 and 1800 in place of 3
                // and 2000, plus a callback that writes each tested server into the advice label.
                DnsOptimizerService.SmartSwitchResult r = DnsOptimizerService.SmartSwitch(2, 1800, delegate (DnsOptimizerService.DnsServerEntry e)
                {
                    SafeInvoke(new Action(delegate
                    {
                        _lblAdvice.Text = "正在测试 " + e.Ip + "，结果：" + (e.AvgRttMs > 0 ? e.AvgRttMs.ToString("0.0") + " ms" : "不可用");
                    }));
                });
                SafeInvoke(new Action(delegate
                {
                    LoadServers();
                    RefreshCurrentDns();
                    SetBusy(false);
                    _btnOneClick.Enabled = true;
                    // Both Success and a non-null Picked are required before Picked's fields are
                    // read; StablePicked stays optional and is left out of the text when null.
                    if (r.Success && r.Picked != null)
                    {
                        _lblAdvice.Text = "已完成：主 DNS " + r.Picked.Ip + "（最快，" + r.Picked.AvgRttMs.ToString("0.0") + " ms）" +
                            (r.StablePicked == null ? "" : "；副 DNS " + r.StablePicked.Ip + "（最稳定，成功率 " + r.StablePicked.SuccessRate.ToString("0") + "%）") + "。";
                        _stStatus.Text = "一键优化完成";
                    }
                    else
                    {
                        _lblAdvice.Text = "一键优化未完成：" + r.Message;
                        _stStatus.Text = "一键优化失败";
                    }
                    // The administrator hint is appended whatever the outcome, and the icon
                    // follows r.Success.
                    MessageBox.Show(this, r.Message + "\r\n\r\n如果提示需要管理员权限，请右键程序选择“以管理员身份运行”后再点一次。", "一键自动优化 DNS", MessageBoxButtons.OK, r.Success ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
                    // 同步一轮使监控历史反映优化后的 DNS
                    if (DnsMonitorState.IsRunning) DnsMonitorState.RefreshMonitoredDns();
                }));
            }) { IsBackground = true }.Start();
        }

        private void ApplySelected()
        {
            if (!AuthUi.EnsureAuthenticated(this, true)) return;
            DnsOptimizerService.DnsServerEntry e = SelectedEntry();
            if (e == null) { MessageBox.Show(this, "请先选择 DNS。", "提示"); return; }
            if (MessageBox.Show(this, "将系统 DNS 设置为 " + e.Ip + "，可能需要管理员权限。继续？", "应用 DNS", MessageBoxButtons.YesNo, MessageBoxIcon.Information) != DialogResult.Yes) return;
            SetBusy(true);
            new Thread(delegate ()
            {
                // Only the single selected address is passed; the second argument is null here.
                DnsOptimizerService.ApplyResult r = DnsOptimizerService.ApplyDns(e.Ip, null);
                SafeInvoke(new Action(delegate { LoadServers(); RefreshCurrentDns(); SetBusy(false); MessageBox.Show(this, r.Message, "应用 DNS", MessageBoxButtons.OK, r.Success ? MessageBoxIcon.Information : MessageBoxIcon.Warning); }));
            }) { IsBackground = true }.Start();
        }

        private void ResetDhcp()
        {
            if (!AuthUi.EnsureAuthenticated(this, true)) return;
            if (MessageBox.Show(this, "恢复所有活动网卡 DNS 为 DHCP 自动获取，可能需要管理员权限。继续？", "恢复 DHCP", MessageBoxButtons.YesNo, MessageBoxIcon.Information) != DialogResult.Yes) return;
            SetBusy(true);
            new Thread(delegate ()
            {
                // Runs on the worker thread like the other system changes; the result message is
                // shown after the list and current DNS are reloaded.
                DnsOptimizerService.ApplyResult r = DnsOptimizerService.ResetDns();
                SafeInvoke(new Action(delegate { LoadServers(); RefreshCurrentDns(); SetBusy(false); MessageBox.Show(this, r.Message, "恢复 DHCP", MessageBoxButtons.OK, r.Success ? MessageBoxIcon.Information : MessageBoxIcon.Warning); }));
            }) { IsBackground = true }.Start();
        }

        private void ResetList()
        {
            if (!AuthUi.EnsureAuthenticated(this)) return;
            // Runs synchronously on the UI thread with no confirmation and replaces the whole
            // list.
            DnsOptimizerService.ResetToDefault(); LoadServers(); _stStatus.Text = "DNS 列表已重置";
        }

        private void ToggleMonitor()
        {
            // Stopping needs no auth check, so monitoring can always be turned off.
            if (DnsMonitorState.IsRunning)
            {
                DnsMonitorState.Stop();
                _btnMonitorToggle.Text = "开始监控";
                _stStatus.Text = "监控已停止";
            }
            else
            {
                // Auth is strict only when auto switch is ticked; the decimal interval is cast to
                // whole seconds, and the control has no decimal places.
                if (!AuthUi.EnsureAuthenticated(this, _chkAutoSwitch.Checked)) return;
                DnsMonitorState.Start((int)_numInterval.Value, _chkAutoSwitch.Checked);
                _btnMonitorToggle.Text = "停止监控";
                _stStatus.Text = "监控中，间隔 " + _numInterval.Value + " 秒";
            }
        }

        private void OnMonitorSample(DnsOptimizerService.DnsMonitorSample s, bool isAlert, string alertMsg)
        {
            // Samples may come after the window is gone; without a handle there is nothing to post
            // to, so the sample is dropped.
            if (IsDisposed || !IsHandleCreated) return;
            try
            {
                // BeginInvoke moves the append onto the UI thread; the empty catch covers the
                // handle being destroyed between the check above and the post.
                BeginInvoke(new Action(delegate
                {
                    // Example line: "14:05:09  DNS x  RTT=18.2 ms", with "超时" in place of the time
                    // when RTT is zero or negative, and the alert text appended only for alerts.
                    _txtMonitor.AppendText(s.Time.ToString("HH:mm:ss") + "  DNS " + s.DnsIp + "  RTT=" + (s.RttMs > 0 ? s.RttMs.ToString("0.0") + " ms" : "超时") + (isAlert ? "  " + alertMsg : "") + "\r\n");
                    // Moving the caret to the end and scrolling keeps the newest sample in view.
                    _txtMonitor.SelectionStart = _txtMonitor.TextLength;
                    _txtMonitor.ScrollToCaret();
                }));
            }
            catch { }
        }

        private void OnAutoSwitched(string newDnsIp, string reason)
        {
            // This runs on the monitor's thread too; SafeInvoke drops it once the window is gone.
            SafeInvoke(new Action(delegate { _txtMonitor.AppendText("[自动切换] " + reason + " -> " + newDnsIp + "\r\n"); RefreshCurrentDns(); }));
        }

        // ---- 工具 ----

        private DnsOptimizerService.DnsServerEntry SelectedEntry()
        {
            // With nothing selected the callers show a hint instead of acting.
            if (_lvDns.SelectedItems.Count == 0) return null;
            // Only the first selected row is used; the as-cast yields null if the Tag holds
            // anything other than an entry.
            return _lvDns.SelectedItems[0].Tag as DnsOptimizerService.DnsServerEntry;
        }

        /// <summary>
        /// Posts to the UI thread from a worker. A window closed while the worker ran has no handle
        /// left, so the post is dropped instead of throwing on the worker's thread.
        /// </summary>
        private void SafeInvoke(Action action)
        {
            // The check handles the usual closed-window case; the catch covers the handle going
            // away between this check and BeginInvoke.
            if (IsDisposed || !IsHandleCreated) return;
            try { BeginInvoke(action); } catch { }
        }

        private void SetBusy(bool busy)
        {
            // All toolbar buttons and the one-click button are toggled together; the auto-switch
            // checkbox and interval box are not touched.
            _btnOneClick.Enabled = !busy;
            _btnAdd.Enabled = !busy; _btnRemove.Enabled = !busy;
            _btnTestSel.Enabled = !busy; _btnTestAll.Enabled = !busy; _btnSmartSwitch.Enabled = !busy;
            _btnApplySel.Enabled = !busy; _btnResetDhcp.Enabled = !busy; _btnResetList.Enabled = !busy;
            _btnMonitorToggle.Enabled = !busy;
            // AppStarting shows the busy pointer while the window stays usable for scrolling and
            // reading.
            Cursor = busy ? Cursors.AppStarting : Cursors.Default;
        }

        /// <summary>简易输入框</summary>
        public static string Prompt(IWin32Window owner, string text, string defaultValue)
        {
            // A fresh dialog is built on every call with a fixed 420×130 layout.
            Form f = new Form();
            f.Text = "请输入"; f.FormBorderStyle = FormBorderStyle.FixedDialog; f.StartPosition = FormStartPosition.CenterParent;
            f.MaximizeBox = false; f.MinimizeBox = false; f.ClientSize = new Size(420, 130);
            f.Font = new Font("Microsoft YaHei UI", 9F);
            Label lbl = new Label { Text = text, Location = new Point(12, 12), Size = new Size(396, 46) };
            TextBox tb = new TextBox { Text = defaultValue, Location = new Point(12, 64), Size = new Size(396, 24) };
            Button ok = new Button { Text = "确定", DialogResult = DialogResult.OK, Location = new Point(240, 96), Size = new Size(80, 26) };
            Button cancel = new Button { Text = "取消", DialogResult = DialogResult.Cancel, Location = new Point(328, 96), Size = new Size(80, 26) };
            f.Controls.AddRange(new Control[] { lbl, tb, ok, cancel });
            // Enter triggers OK and Esc triggers Cancel through these two properties.
            f.AcceptButton = ok; f.CancelButton = cancel;
            // Cancel and an empty entry both return "". AddDns treats "" as cancelled. Input is
            // trimmed, so whitespace alone also counts as cancelled. The dialog is disposed once
            // read, as ShowDialog leaves that to its caller.
            try { return f.ShowDialog(owner) == DialogResult.OK ? tb.Text.Trim() : ""; }
            finally { f.Dispose(); }
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            // Unsubscribing first stops further samples and switch notices reaching this closing
            // form.
            DnsMonitorState.OnSample -= OnMonitorSample;
            DnsMonitorState.OnAutoSwitched -= OnAutoSwitched;
            // Stopping here ends monitoring together with the window, so no samples are taken once
            // it closes.
            DnsMonitorState.Stop();
            base.OnFormClosed(e);
        }
    }
}
