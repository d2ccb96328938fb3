/*
 * Two WinForms dialogs live here. GameLatencyForm pings the local gateway and a user-chosen target
 * on background threads, then shows latency, jitter and loss figures, advice and a log. It can
 * also apply a local optimization and later restore it through GameLatencyService, and every UI
 * update from a worker thread goes through SafeInvoke. The form keeps two pieces of state between
 * runs: the baseline result in _before, which the post-optimization rerun compares against, and
 * the backup path in _backupPath, which gates the restore button. IntroTourForm pages through a
 * fixed list of steps and writes a flag file under LocalApplicationData when it is finished,
 * skipped or closed.
 */
using System;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;
using System.IO;

namespace DraroLio {
    public sealed class GameLatencyForm : Form {
        TextBox _target=new TextBox();
        NumericUpDown _count=new NumericUpDown();
        Button _test;
        Button _optimize;
        Button _restore;
        Label _avgValue;
        Label _jitterValue;
        Label _lossValue;
        Label _gatewayValue;
        Label _comparison=new Label();
        TextBox _log=new TextBox();
        /// <summary>
        /// Set from the optimization result whenever that result carries a backup path, and reset
        /// to an empty string after a successful restore; SetBusy only re-enables the restore
        /// button while this is non-empty.
        /// </summary>
        string _backupPath;
        /// <summary>
        /// Baseline from the most recent run started by the test button. Post-optimization reruns
        /// compare against it without replacing it, and ApplyOptimization only starts a rerun when
        /// this exists and succeeded.
        /// </summary>
        Services.GameLatencyService.LatencyResult _before;

        public GameLatencyForm(){
            Text=AppBrand.WithUserAndContact("游戏掉包与延迟诊断"); StartPosition=FormStartPosition.CenterParent; Size=new Size(980,620); MinimumSize=new Size(820,520); Font=new Font("Microsoft YaHei UI",9F); BackColor=UiTheme.Surface; AppIcon.Apply(this); BuildUi();
        }
        void BuildUi(){
            var root=new TableLayoutPanel{Dock=DockStyle.Fill,Padding=new Padding(18),ColumnCount=1,RowCount=6};
            // Rows in order: title, the two control rows, metric cards, advice/comparison text,
            // log caption, and the log, which takes all remaining height.
            root.RowStyles.Add(new RowStyle(SizeType.Absolute,54)); root.RowStyles.Add(new RowStyle(SizeType.Absolute,96)); root.RowStyles.Add(new RowStyle(SizeType.Absolute,92)); root.RowStyles.Add(new RowStyle(SizeType.Absolute,76)); root.RowStyles.Add(new RowStyle(SizeType.Absolute,34)); root.RowStyles.Add(new RowStyle(SizeType.Percent,100));
            Controls.Add(root);
            var title=new Label{Dock=DockStyle.Fill,Text="游戏掉包与延迟诊断",Font=new Font("Microsoft YaHei UI",18,FontStyle.Bold),ForeColor=UiTheme.DeepBlue,TextAlign=ContentAlignment.MiddleLeft};
            root.Controls.Add(title,0,0);
            var controls=new TableLayoutPanel{Dock=DockStyle.Fill,RowCount=2,ColumnCount=1}; controls.RowStyles.Add(new RowStyle(SizeType.Absolute,42)); controls.RowStyles.Add(new RowStyle(SizeType.Absolute,44)); controls.Padding=new Padding(0,4,0,4);
            root.Controls.Add(controls,0,1);
            var row1=new FlowLayoutPanel{Dock=DockStyle.Fill,WrapContents=false,Margin=Padding.Empty}; controls.Controls.Add(row1,0,0);
            row1.Controls.Add(new Label{Text="服务器/基准：",AutoSize=true,Margin=new Padding(0,10,4,0)});
            _target.Width=210; _target.Text="223.5.5.5"; _target.Margin=new Padding(0,6,8,0); row1.Controls.Add(_target);
            row1.Controls.Add(new Label{Text="测试次数：",AutoSize=true,Margin=new Padding(0,10,4,0)});
            // Probe count runs from 3 to 30 with a default of 10; the gateway probe in RunTest
            // caps its own count at 10.
            _count.Minimum=3; _count.Maximum=30; _count.Value=10; _count.Width=58; _count.Margin=new Padding(0,6,8,0); row1.Controls.Add(_count);
            var row2=new FlowLayoutPanel{Dock=DockStyle.Fill,WrapContents=false,Margin=Padding.Empty}; controls.Controls.Add(row2,0,1);
            // Restore stays disabled until an optimization returns a backup path.
            _test=MakeButton("一键诊断",UiTheme.PrimaryBlue,105); _optimize=MakeButton("本机稳定性优化",UiTheme.Success,140); _restore=MakeButton("恢复原设置",UiTheme.Neutral,110); _restore.Enabled=false;
            row2.Controls.Add(_test); row2.Controls.Add(_optimize); row2.Controls.Add(_restore);
            var cards=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=4,BackColor=UiTheme.LightBlue,Padding=new Padding(8)};
            for(var i=0;i<4;i++) cards.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,25));
            AddMetric(cards,0,"目标平均延迟",out _avgValue); AddMetric(cards,1,"抖动",out _jitterValue); AddMetric(cards,2,"目标丢包",out _lossValue); AddMetric(cards,3,"网关延迟",out _gatewayValue);
            root.Controls.Add(cards,0,2);
            _comparison.Dock=DockStyle.Fill; _comparison.Text="等待诊断。默认 223.5.5.5 是国内网络基准；测试具体游戏时请填写实际服务器域名或 IP。"; _comparison.BackColor=Color.White; _comparison.ForeColor=UiTheme.TextDark; _comparison.Font=new Font("Microsoft YaHei UI",10);
            _comparison.Padding=new Padding(14,8,14,8); _comparison.TextAlign=ContentAlignment.MiddleLeft;
            root.Controls.Add(_comparison,0,3);
            var logTitle=new Label{Dock=DockStyle.Fill,Text="测试明细",Font=new Font("Microsoft YaHei UI",10,FontStyle.Bold),ForeColor=UiTheme.DeepBlue,TextAlign=ContentAlignment.MiddleLeft};
            root.Controls.Add(logTitle,0,4);
            _log.Dock=DockStyle.Fill; _log.Multiline=true; _log.ReadOnly=true; _log.ScrollBars=ScrollBars.Vertical; _log.BackColor=UiTheme.LogBack; _log.ForeColor=UiTheme.LogFore; _log.Font=new Font("Consolas",10); _log.Text="诊断会分别测试本地网关和目标服务器，用于区分局域网掉包与外部线路掉包。\r\n";
            root.Controls.Add(_log,0,5);
            // The test button always starts a baseline run (false), which clears the log and
            // overwrites _before.
            _test.Click+=delegate { RunTest(false); }; _optimize.Click+=delegate { ApplyOptimization(); }; _restore.Click+=delegate { RestoreOptimization(); };
        }
        internal static Button MakeButton(string text,Color color,int width){ return new Button{Text=text,Width=width,Height=34,Margin=new Padding(0,4,10,0),FlatStyle=FlatStyle.Flat,FlatAppearance={BorderSize=0},BackColor=color,ForeColor=Color.White,Font=new Font("Microsoft YaHei UI",9,FontStyle.Bold)}; }
        /// <summary>
        /// The value label is added before the title label, so the title, later in the child order,
        /// claims the Top dock first and the Fill value label takes the remaining space. The value
        /// label is handed back through out so the caller can keep it in a field.
        /// </summary>
        static void AddMetric(TableLayoutPanel parent,int column,string title,out Label value){
            var panel=new Panel{Dock=DockStyle.Fill,BackColor=Color.White,Margin=new Padding(4),Padding=new Padding(10,6,10,6)};
            var label=new Label{Dock=DockStyle.Top,Height=24,Text=title,ForeColor=UiTheme.MutedText,TextAlign=ContentAlignment.MiddleLeft};
            value=new Label{Dock=DockStyle.Fill,Text="--",Font=new Font("Microsoft YaHei UI",16,FontStyle.Bold),ForeColor=UiTheme.DeepBlue,TextAlign=ContentAlignment.MiddleLeft};
            panel.Controls.Add(value); panel.Controls.Add(label); parent.Controls.Add(panel,column,0);
        }
        /// <summary>
        /// A baseline run (false) clears the log and, once finished, stores the result in _before
        /// and shows advice. A post-optimization run (true) keeps the log and shows the
        /// before/after comparison instead.
        /// </summary>
        void RunTest(bool afterOptimization){
            if(!AuthUi.EnsureAuthenticated(this)) return;
            SetBusy(true);
            if(!afterOptimization) _log.Clear();
            AppendLog((afterOptimization?"优化后":"优化前")+"测试："+_target.Text.Trim());
            // Text and count are read here on the UI thread because the worker thread below must
            // not touch the controls.
            var target=_target.Text; var count=(int)_count.Value;
            new Thread(delegate(){
                var snapshot=Services.NetworkInfoService.Collect(false);
                // The gateway comes from a fresh network snapshot and is probed with at most 10
                // pings (count 30 gives 10, count 5 gives 5) and no logger, so its probes stay out
                // of the log. When no gateway is known, gateway stays null and displays as
                // unmeasurable.
                var gateway=string.IsNullOrEmpty(snapshot.Gateway)?null:Services.GameLatencyService.Test(snapshot.Gateway,Math.Min(count,10),null);
                // Target probes report progress through AppendLog, which re-posts itself to the UI
                // thread.
                var result=Services.GameLatencyService.Test(target,count,AppendLog);
                // Runs back on the UI thread: buttons are re-enabled, metrics are filled, and then
                // either the comparison with _before is shown or this result becomes the new
                // baseline.
                SafeInvoke(delegate{SetBusy(false);ShowResult(result,gateway); if(afterOptimization){ShowComparison(_before,result);} else {_before=result;_comparison.Text=BuildAdvice(result,gateway);} });
            }){IsBackground=true}.Start();
        }
        void ApplyOptimization(){
            if(!AuthUi.EnsureAuthenticated(this,true)) return;
            // Declining the confirmation returns before the form goes busy, so nothing changes.
            if(MessageBox.Show(this,"将切换到 Windows 高性能电源计划并刷新 DNS 缓存。原电源计划会备份，可随时恢复。继续？","游戏本机优化",MessageBoxButtons.YesNo,MessageBoxIcon.Question)!=DialogResult.Yes) return;
            SetBusy(true);
            // Any non-empty backup path is kept and enables restore, even when the optimization as
            // a whole did not succeed.
            new Thread(delegate(){ var result=Services.GameLatencyService.ApplyLocalOptimization(); SafeInvoke(delegate{SetBusy(false);AppendLog(result.Message);if(!string.IsNullOrEmpty(result.BackupPath)){_backupPath=result.BackupPath;_restore.Enabled=true;}
                // A verification rerun happens only after a successful optimization with a
                // successful baseline; otherwise failures are shown in a warning box.
                if(result.Success){if(_before!=null&&_before.Success) RunTest(true);} else MessageBox.Show(this,result.Message,"优化未完成",MessageBoxButtons.OK,MessageBoxIcon.Warning);
            });}){IsBackground=true}.Start();
        }
        /// <summary>
        /// Restore passes the stored _backupPath to the service. Only on success is the button
        /// disabled and the path cleared, so a failed restore can be retried.
        /// </summary>
        void RestoreOptimization(){ if(!AuthUi.EnsureAuthenticated(this,true)) return; SetBusy(true); new Thread(delegate(){ var result=Services.GameLatencyService.Restore(_backupPath); SafeInvoke(delegate{SetBusy(false);AppendLog(result.Message);if(result.Success){_restore.Enabled=false;_backupPath="";} else MessageBox.Show(this,result.Message,"恢复失败",MessageBoxButtons.OK,MessageBoxIcon.Warning);});}){IsBackground=true}.Start(); }
        void ShowResult(Services.GameLatencyService.LatencyResult result,Services.GameLatencyService.LatencyResult gateway){
            // The gateway is shown green only when it was measured, lost nothing and averaged
            // under 20 ms; for example, 25 ms with no loss shows orange.
            _gatewayValue.Text=gateway!=null && gateway.Success ? gateway.AvgMs.ToString("0.0")+" ms" : "不可测"; _gatewayValue.ForeColor=gateway!=null && gateway.Success && gateway.LossPercent==0 && gateway.AvgMs<20 ? UiTheme.Success : Color.FromArgb(190,90,0);
            // When the target fails, the cards show unmeasurable, "--" and 100% loss in red, any
            // error text is logged, and the detailed result line is skipped.
            if(!result.Success){ _avgValue.Text="不可测"; _jitterValue.Text="--"; _lossValue.Text="100%"; _avgValue.ForeColor=_lossValue.ForeColor=Color.FromArgb(190,35,35); if(!string.IsNullOrEmpty(result.Error)) AppendLog("错误："+result.Error); return; }
            _avgValue.Text=result.AvgMs.ToString("0.0")+" ms"; _jitterValue.Text=result.JitterMs.ToString("0.0")+" ms"; _lossValue.Text=result.LossPercent.ToString("0.0")+"%";
            // Colour thresholds: average above 100 ms and jitter above 30 ms turn orange, and any
            // loss above zero turns red.
            _avgValue.ForeColor=result.AvgMs>100?Color.FromArgb(190,90,0):UiTheme.Success; _jitterValue.ForeColor=result.JitterMs>30?Color.FromArgb(190,90,0):UiTheme.Success; _lossValue.ForeColor=result.LossPercent>0?Color.FromArgb(190,35,35):UiTheme.Success;
            AppendLog("结果："+result.ResolvedIp+"  min/avg/max="+result.MinMs.ToString("0")+"/"+result.AvgMs.ToString("0.0")+"/"+result.MaxMs.ToString("0")+" ms  jitter="+result.JitterMs.ToString("0.0")+" ms  loss="+result.LossPercent.ToString("0.0")+"%");
            if(gateway!=null && gateway.Success) AppendLog("网关：avg="+gateway.AvgMs.ToString("0.0")+" ms  jitter="+gateway.JitterMs.ToString("0.0")+" ms  loss="+gateway.LossPercent.ToString("0.0")+"%");
        }
        void ShowComparison(Services.GameLatencyService.LatencyResult before,Services.GameLatencyService.LatencyResult after){
            if(before==null || !before.Success || after==null || !after.Success){ _comparison.Text="优化前后数据不足，无法比较。"; return; }
            // Negative means faster after optimization. For example, 42.0 before and 38.5 after
            // gives delta -3.5, and a positive delta such as 2.0 is shown with an explicit "+".
            var delta=after.AvgMs-before.AvgMs;
            _comparison.Text="优化前 "+before.AvgMs.ToString("0.0")+" ms → 优化后 "+after.AvgMs.ToString("0.0")+" ms（"+(delta>0?"+":"")+delta.ToString("0.0")+" ms）。本机优化无法改变运营商线路和游戏服务器距离。";
        }
        /// <summary>
        /// Checks run in priority order and the first match wins. For example, with no gateway
        /// loss, 5% target loss and 40 ms jitter, only the loss message is returned, because the
        /// jitter check is never reached. Gateway loss is checked before target success, so it is
        /// reported even when the target did not respond.
        /// </summary>
        static string BuildAdvice(Services.GameLatencyService.LatencyResult result,Services.GameLatencyService.LatencyResult gateway){
            if(gateway!=null && gateway.LossPercent>0) return "定位结果：本地网关已经掉包，优先检查 Wi-Fi 信号、网线、路由器负载和网卡驱动；这不是游戏服务器问题。";
            if(!result.Success) return "目标不响应 ICMP，也可能是游戏服务器禁止 Ping；可换成实际网关或运营商节点测试。";
            if(result.LossPercent>0) return "定位结果：网关未见掉包，但目标存在丢包，可能是运营商路由、跨网链路、服务器负载或目标限制 ICMP。";
            if(result.JitterMs>30) return "抖动偏高，建议使用网线或 5G/6G Wi-Fi，并停止后台下载。";
            if(result.AvgMs>100) return "平均延迟偏高，多数与服务器距离或运营商路由有关，本机优化效果可能有限。";
            return "当前延迟和稳定性正常。";
        }
        /// <summary>
        /// While busy, all three buttons are off. When idle, restore comes back only if a backup
        /// path is held.
        /// </summary>
        void SetBusy(bool busy){_test.Enabled=!busy;_optimize.Enabled=!busy;_restore.Enabled=!busy && !string.IsNullOrEmpty(_backupPath);}
        /// <summary>
        /// Safe to call from any thread: off the UI thread it re-posts itself. Each line is
        /// prefixed with the local time as HH:mm:ss.
        /// </summary>
        void AppendLog(string text){ if(InvokeRequired){ SafeInvoke(delegate{AppendLog(text);});return;} _log.AppendText(DateTime.Now.ToString("HH:mm:ss")+"  "+text+"\r\n"); }
        /// <summary>
        /// Work posted after the form is disposed, or before its handle exists, is dropped, and
        /// exceptions from BeginInvoke are swallowed, so results arriving after the dialog closes
        /// are discarded.
        /// </summary>
        void SafeInvoke(Action action){ if(IsDisposed || !IsHandleCreated) return; try{BeginInvoke(action);}catch{} }
    }

    public sealed class IntroTourForm : Form {
        static readonly Color BrandBlue=UiTheme.PrimaryBlue;
        /// <summary>
        /// Filled by BuildSteps in the constructor; _index always points into this list because
        /// ShowStep rejects out-of-range indexes.
        /// </summary>
        readonly System.Collections.Generic.List<Step> _steps=new System.Collections.Generic.List<Step>();
        int _index;
        readonly Label _lblStep=new Label();
        readonly Label _lblTitle=new Label();
        readonly TextBox _txtBody=new TextBox();
        Button _btnPrev;
        Button _btnNext;
        Button _btnSkip;

        public IntroTourForm() {
            Text=AppBrand.WithUserAndContact("欢迎使用星桥家宽工程师一键诊断工具"); StartPosition=FormStartPosition.CenterParent; Size=new Size(720,520); MinimumSize=new Size(660,480); Font=new Font("Microsoft YaHei UI",10F); BackColor=UiTheme.Surface; AppIcon.Apply(this);
            BuildSteps();
            BuildUi();
            // Must come after BuildUi, because ShowStep writes to the labels and navigation
            // buttons that BuildUi creates.
            ShowStep(0);
        }

        public static bool HasToured() {
            // If the existence check throws, the tour is treated as already seen.
            try { return System.IO.File.Exists(FlagPath()); } catch { return true; }
        }
        static string FlagPath() {
            return System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"DraroLio","toured.flag");
        }
        static void MarkToured() {
            try {
                var path=FlagPath();
                System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path));
                // The file holds a sortable timestamp, but HasToured only checks whether the file
                // exists.
                System.IO.File.WriteAllText(path,DateTime.Now.ToString("s"));
            } catch {}
        }

        void BuildSteps() {
            _steps.Add(new Step("傻瓜式操作","只需要按顺序做两件事：\r\n1. 点“① 一键检测”\r\n2. 有问题就点“② 一键修复”，修完工具会自动复查效果，不用再手动重新检测。"));
            _steps.Add(new Step("检测不会乱改","检测阶段只读取网络状态，不会修改系统设置。\r\n只有进入修复阶段时，工具才会再次弹出清单让你确认。"));
            _steps.Add(new Step("一键修复","工具只会修复检测命中、并且有真实自动处理动作的问题，例如 hosts、代理、DNS、MTU、时间同步。\r\n不能自动处理的项目会明确告诉你下一步该人工检查什么，不会假装修好了。"));
            _steps.Add(new Step("深度检测","工具会自动检查本机 IP、网关、DNS、外网连通、Wi-Fi、光猫/路由可达性、路由表、代理、hosts、时间同步、直播平台、下载限速等项目。"));
            _steps.Add(new Step("专项场景","看直播卡顿、下载速度慢、打游戏不跟手、DNS 解析慢等场景，全部自动包含在“① 一键检测”里，检测结果出来后“② 一键修复”会自动给出对应处理。"));
            _steps.Add(new Step("安全验证","工具使用 APP 同一账号密码登录；敏感修复会再次向服务器确认会话有效。\r\n本地防护只能提高绕过成本，真正权限仍以服务器登录验证为准。"));
            _steps.Add(new Step("导出报告","检测完成后会自动保存报告，也可以手动导出 HTML 或 TXT，便于提交工单、留档或发给用户查看。"));
        }

        void BuildUi() {
            var root=new TableLayoutPanel(){Dock=DockStyle.Fill,BackColor=UiTheme.Surface,Padding=new Padding(22),RowCount=4};
            root.RowStyles.Add(new RowStyle(SizeType.Absolute,28F));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute,56F));
            root.RowStyles.Add(new RowStyle(SizeType.Percent,100F));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute,52F));
            Controls.Add(root);

            _lblStep.Dock=DockStyle.Fill; _lblStep.ForeColor=UiTheme.MutedText; _lblStep.TextAlign=ContentAlignment.MiddleLeft;
            root.Controls.Add(_lblStep,0,0);

            _lblTitle.Dock=DockStyle.Fill; _lblTitle.ForeColor=BrandBlue; _lblTitle.Font=new Font("Microsoft YaHei UI",17F,FontStyle.Bold);
            _lblTitle.TextAlign=ContentAlignment.MiddleLeft; _lblTitle.AutoEllipsis=false;
            root.Controls.Add(_lblTitle,0,1);

            _txtBody.Dock=DockStyle.Fill; _txtBody.Multiline=true; _txtBody.ReadOnly=true; _txtBody.BorderStyle=BorderStyle.FixedSingle;
            _txtBody.BackColor=Color.White; _txtBody.Font=new Font("Microsoft YaHei UI",12F); _txtBody.ScrollBars=ScrollBars.Vertical;
            root.Controls.Add(_txtBody,0,2);

            // With right-to-left flow, the first control added (Next) sits at the right edge, with
            // Prev and then Skip to its left.
            var nav=new FlowLayoutPanel(){Dock=DockStyle.Fill,FlowDirection=FlowDirection.RightToLeft};
            root.Controls.Add(nav,0,3);
            _btnNext=MakeBtn("下一步",BrandBlue);
            _btnPrev=MakeBtn("上一步",UiTheme.Neutral);
            _btnSkip=MakeBtn("跳过",UiTheme.Neutral);
            nav.Controls.AddRange(new Control[]{_btnNext,_btnPrev,_btnSkip});
            _btnPrev.Click+=delegate { ShowStep(_index-1); };
            // On the last step, Next acts as finish: it marks the tour seen and closes the form.
            _btnNext.Click+=delegate { if(_index>=_steps.Count-1) { MarkToured(); Close(); } else ShowStep(_index+1); };
            _btnSkip.Click+=delegate { MarkToured(); Close(); };
        }

        protected override void OnFormClosed(FormClosedEventArgs e) {
            // Marking here covers closing from the title bar as well. After Skip or finish, the
            // flag is written a second time, replacing the timestamp.
            try { MarkToured(); } catch {}
            base.OnFormClosed(e);
        }

        Button MakeBtn(string text,Color back) {
            return new Button(){Text=text,Width=104,Height=38,Margin=new Padding(8,8,0,0),FlatStyle=FlatStyle.Flat,
                FlatAppearance={BorderSize=0},BackColor=back,ForeColor=Color.White,Font=new Font("Microsoft YaHei UI",9.5F,FontStyle.Bold),UseCompatibleTextRendering=true};
        }

        /// <summary>
        /// Out-of-range indexes are ignored; for example, Prev at index 0 asks for -1 and nothing
        /// changes. On the last of the seven steps, the label reads "7 / 7" and Next shows its
        /// finish text.
        /// </summary>
        void ShowStep(int index) {
            if(index<0 || index>=_steps.Count) return;
            _index=index;
            var step=_steps[_index];
            _lblStep.Text="导览 "+(_index+1)+" / "+_steps.Count;
            _lblTitle.Text=step.Title;
            _txtBody.Text=step.Body;
            _btnPrev.Enabled=_index>0;
            _btnNext.Text=(_index==_steps.Count-1)?"完成":"下一步";
        }

        /// <summary>
        /// Immutable title and body pair for one tour page.
        /// </summary>
        sealed class Step {
            public readonly string Title;
            public readonly string Body;
            public Step(string title,string body) { Title=title; Body=body; }
        }
    }
}
