/*
 * Starts a Windows Forms app: it logs startup, runs a local integrity check, then needs a
 * successful automatic or interactive login before it shows the intro tour (first run only) and
 * the main window. If both login paths fail, Main returns without opening any window. The
 * LoginForm defined here collects an account name and password and runs the server login on a
 * background thread. It marshals the result back to the UI thread and exposes the resulting
 * session to whoever opened the dialog. A small user32 interop helper adds greyed placeholder text
 * to its input boxes.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Security.Principal;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Win32;

namespace DraroLio
{
    internal static class Program
    {
        /// <summary>
        /// Runs on a single-threaded apartment, as WinForms and its common dialogs need. Styles and
        /// text rendering are set before any window is created.
        /// </summary>
        [STAThread]
        private static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Services.Logger.Info("App", "程序启动");
            Services.IntegrityCheckResult integrity = Services.AppIntegrityService.CheckLocalEnvironment();
            // The integrity check only warns; the program goes on.
            if (integrity.IsSuspicious)
                MessageBox.Show(integrity.Message, AppBrand.WithContact("安全提示"), MessageBoxButtons.OK, MessageBoxIcon.Warning);

            // The && short-circuits: the login dialog is shown only when auto-login fails, and the
            // program exits only when that dialog also fails.
            if (!Services.AppAuthService.TryAutoLogin().Success && !AuthUi.PromptLogin(null))
            {
                Services.Logger.Info("App", "未登录，程序退出");
                return;
            }
            if (!IntroTourForm.HasToured())
            {
                // The using disposes the tour dialog before the main window starts, so only one
                // modal loop is active at a time.
                using (var tour = new IntroTourForm()) tour.ShowDialog();
            }
            // Application.Run blocks until MainForm closes, so the exit log line is written only
            // after the main window has gone.
            Application.Run(new MainForm());
            Services.Logger.Info("App", "程序退出");
        }
    }

    /// <summary>
    /// Modal login dialog. Callers check for DialogResult.OK and then read Session, which is set
    /// only on a successful login.
    /// </summary>
    public sealed class LoginForm : Form
    {
        private TextBox _txtUsername;
        private TextBox _txtPassword;
        private CheckBox _chkRemember;
        private Label _lblStatus;
        private Button _btnLogin;
        private Button _btnCancel;
        /// <summary>
        /// Set and cleared on the UI thread in SetBusy. StartLogin checks it so a second login
        /// request cannot start while one is in flight.
        /// </summary>
        private volatile bool _busy;

        public Services.AppLoginSession Session { get; private set; }

        public LoginForm(string savedUsername)
        {
            Text = AppBrand.WithContact("APP 账号登录验证");
            StartPosition = FormStartPosition.CenterScreen;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ClientSize = new Size(520, 430);
            MinimumSize = new Size(520, 430);
            Font = new Font("Microsoft YaHei UI", 10F);
            BackColor = Color.White;
            AppIcon.Apply(this);
            // A null saved name becomes empty, which leaves the remember box unchecked.
            BuildUi(savedUsername ?? "");
        }

        private void BuildUi(string savedUsername)
        {
            var root = new TableLayoutPanel();
            root.Dock = DockStyle.Fill;
            root.BackColor = Color.White;
            root.Padding = new Padding(28);
            // Rows hold the header, account, password, checkbox, status and buttons, plus a
            // filler. The fixed rows total 354 px; the 430 px client height minus 56 px of padding
            // leaves 20 px for the percent row.
            root.RowCount = 7;
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 86));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 62));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 62));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 38));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 54));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 52));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            Controls.Add(root);

            var header = new Panel();
            header.Dock = DockStyle.Fill;
            header.BackColor = UiTheme.LightBlue;
            header.Padding = new Padding(18,12,18,10);
            root.Controls.Add(header, 0, 0);
            var title = new Label();
            title.Dock = DockStyle.Top;
            title.Height = 34;
            title.Text = AppBrand.WithContact("联通智家工具登录");
            title.Font = new Font("Microsoft YaHei UI", 17F, FontStyle.Bold);
            title.ForeColor = UiTheme.DeepBlue;
            title.TextAlign = ContentAlignment.MiddleLeft;
            title.AutoEllipsis = false;
            header.Controls.Add(title);
            var sub = new Label();
            sub.Dock = DockStyle.Fill;
            sub.Text = "请使用 APP 相同账号和密码，通过服务器验证后进入检测工具。";
            sub.ForeColor = UiTheme.MutedText;
            sub.TextAlign = ContentAlignment.MiddleLeft;
            header.Controls.Add(sub);
            // Docked controls lay out from the back of the z-order. Bringing the Fill label to the
            // front docks it last, so it takes the space left under the Top-docked title.
            sub.BringToFront();

            _txtUsername = MakeInput("APP 账号 / 手机号");
            _txtUsername.Text = savedUsername;
            root.Controls.Add(WrapField("账号", _txtUsername), 0, 1);
            _txtPassword = MakeInput("请输入密码");
            _txtPassword.PasswordChar = '*';
            root.Controls.Add(WrapField("密码", _txtPassword), 0, 2);

            _chkRemember = new CheckBox();
            _chkRemember.Text = "记住登录状态，下次自动验证";
            _chkRemember.AutoSize = true;
            // A previously saved name implies the user chose to be remembered, so the box starts
            // checked.
            _chkRemember.Checked = !string.IsNullOrEmpty(savedUsername);
            _chkRemember.ForeColor = UiTheme.MutedText;
            _chkRemember.Margin = new Padding(0, 8, 0, 0);
            root.Controls.Add(_chkRemember, 0, 3);

            _lblStatus = new Label();
            _lblStatus.Dock = DockStyle.Fill;
            _lblStatus.Text = "登录信息会发送到 APP 同一认证接口，不会在本机保存明文密码。";
            _lblStatus.ForeColor = UiTheme.MutedText;
            _lblStatus.TextAlign = ContentAlignment.MiddleLeft;
            _lblStatus.AutoEllipsis = false;
            root.Controls.Add(_lblStatus, 0, 4);

            var buttonPanel = new TableLayoutPanel();
            buttonPanel.Dock = DockStyle.Fill;
            buttonPanel.ColumnCount = 2;
            buttonPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            // The login button stretches across the percent column, and the exit button keeps a
            // fixed 128 px.
            buttonPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 128));
            root.Controls.Add(buttonPanel, 0, 5);
            _btnLogin = MakeButton("登录验证", UiTheme.PrimaryBlue, Color.White);
            _btnCancel = MakeButton("退出", Color.White, UiTheme.PrimaryBlue);
            _btnCancel.FlatAppearance.BorderColor = UiTheme.PrimaryBlue;
            _btnCancel.FlatAppearance.BorderSize = 1;
            buttonPanel.Controls.Add(_btnLogin, 0, 0);
            buttonPanel.Controls.Add(_btnCancel, 1, 0);

            _btnLogin.Click += delegate { StartLogin(); };
            _btnCancel.Click += delegate { DialogResult = DialogResult.Cancel; Close(); };
            // Enter in the password box starts a login. If AcceptButton also fires, the _busy
            // guard turns the second call into a no-op.
            _txtPassword.KeyDown += delegate(object sender, KeyEventArgs e)
            {
                if (e.KeyCode == Keys.Return) StartLogin();
            };

            AcceptButton = _btnLogin;
            // Escape triggers the exit button, which closes the dialog with DialogResult.Cancel.
            CancelButton = _btnCancel;
        }

        private TextBox MakeInput(string placeholder)
        {
            var t = new TextBox();
            t.Dock = DockStyle.Fill;
            t.BorderStyle = BorderStyle.FixedSingle;
            t.Font = new Font("Microsoft YaHei UI", 11F);
            t.Margin = new Padding(0, 4, 0, 0);
            // If the cue banner cannot be set, the box still works, just without placeholder text.
            try { t.SetCueBanner(placeholder); } catch { }
            return t;
        }

        private Control WrapField(string labelText, TextBox input)
        {
            var panel = new TableLayoutPanel();
            panel.Dock = DockStyle.Fill;
            panel.RowCount = 2;
            panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 22));
            panel.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            panel.Margin = new Padding(0, 8, 0, 0);
            var lab = new Label();
            lab.Dock = DockStyle.Fill;
            lab.Text = labelText;
            lab.ForeColor = UiTheme.TextDark;
            lab.Font = new Font("Microsoft YaHei UI", 9.5F, FontStyle.Bold);
            lab.TextAlign = ContentAlignment.MiddleLeft;
            panel.Controls.Add(lab, 0, 0);
            panel.Controls.Add(input, 0, 1);
            return panel;
        }

        private Button MakeButton(string text, Color back, Color fore)
        {
            return new Button { Text = text, Dock = DockStyle.Fill, Height = 44, Margin = new Padding(0, 4, 10, 4), FlatStyle = FlatStyle.Flat, FlatAppearance = { BorderSize = 0 }, BackColor = back, ForeColor = fore, Font = new Font("Microsoft YaHei UI", 10.5F, FontStyle.Bold), UseCompatibleTextRendering = true };
        }

        /// <summary>
        /// Validates input on the UI thread, locks the form, then performs the network login off
        /// the UI thread.
        /// </summary>
        private void StartLogin()
        {
            if (_busy) return;
            // Only the account name is trimmed. Spaces in the password are sent as typed.
            string username = (_txtUsername.Text ?? "").Trim();
            string password = _txtPassword.Text ?? "";
            if (username.Length == 0)
            {
                ShowStatus("请输入 APP 账号。", true);
                _txtUsername.Focus();
                return;
            }
            if (password.Length == 0)
            {
                ShowStatus("请输入密码。", true);
                _txtPassword.Focus();
                return;
            }

            // Controls are disabled before the thread starts, so nothing can be edited while the
            // request runs.
            SetBusy(true);
            var thread = new Thread(delegate()
            {
                Services.AppAuthResult result = Services.AppAuthService.Login(username, password, _chkRemember.Checked);
                // The result is applied on the UI thread, because Session, DialogResult and the
                // controls must not be touched from the worker.
                SafeBeginInvoke(delegate()
                {
                    // Re-enabling resets the status to neutral text. On failure that text is
                    // immediately replaced by the server's message in error colour.
                    SetBusy(false);
                    if (result.Success)
                    {
                        Session = result.Session;
                        DialogResult = DialogResult.OK;
                        Close();
                    }
                    else
                    {
                        ShowStatus(result.Message, true);
                    }
                });
            });
            // A background thread does not keep the process alive if the dialog closes while the
            // login is still pending.
            thread.IsBackground = true;
            thread.Start();
        }

        /// <summary>
        /// Toggles all five interactive controls together and shows a neutral progress or ready
        /// message.
        /// </summary>
        private void SetBusy(bool busy)
        {
            _busy = busy;
            _btnLogin.Enabled = !busy;
            _btnCancel.Enabled = !busy;
            _txtUsername.Enabled = !busy;
            _txtPassword.Enabled = !busy;
            _chkRemember.Enabled = !busy;
            ShowStatus(busy ? "正在连接服务器验证账号，请稍候..." : "请登录后继续。", false);
        }

        private void ShowStatus(string text, bool isError)
        {
            _lblStatus.Text = text;
            _lblStatus.ForeColor = isError ? UiTheme.Danger : UiTheme.MutedText;
        }

        /// <summary>
        /// Skips the call when the form is disposed or has no handle, since BeginInvoke would throw
        /// in that case. An exception from the form closing between the check and the call is
        /// swallowed.
        /// </summary>
        private void SafeBeginInvoke(Action action)
        {
            if (IsDisposed || !IsHandleCreated) return;
            try { BeginInvoke(action); } catch { }
        }
    }

    internal static class TextBoxCueBannerExtensions
    {
        /// <summary>
        /// Win32 edit-control message that sets grey placeholder text.
        /// </summary>
        private const int EM_SETCUEBANNER = 0x1501;

        [System.Runtime.InteropServices.DllImport("user32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
        private static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, string lParam);

        public static void SetCueBanner(this TextBox textBox, string text)
        {
            // Reading Handle creates the window handle if it does not exist yet. A wParam of 1
            // keeps the cue visible even while the box has focus.
            SendMessage(textBox.Handle, EM_SETCUEBANNER, (IntPtr)1, text);
        }
    }
}
