using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using DraroLio.Services;

namespace DraroLio
{
    /// <summary>Window titles and labels: the brand's contact line and the signed-in user.</summary>
    internal static class AppBrand
    {
        private const string ContactLine = "DraroLio 宽带诊断";

        public static string WithContact(string title)
        {
            return title + " - " + ContactLine;
        }

        public static string WithUserAndContact(string title)
        {
            return title + " - " + CurrentUserLabel() + " - " + ContactLine;
        }

        /// <summary>Employee name and username of the current session, 未登录 without one.</summary>
        public static string CurrentUserLabel()
        {
            AppLoginSession s = AppAuthService.CurrentSession;
            if (s == null) return "未登录";
            if (string.IsNullOrEmpty(s.EmployeeName)) return s.Username ?? "";
            return s.EmployeeName + "（" + s.Username + "）";
        }
    }

    /// <summary>The window icon, drawn in code: a blue disc with a white signal arc.</summary>
    internal static class AppIcon
    {
        private static Icon _icon;

        public static void Apply(Form form)
        {
            try
            {
                if (_icon == null)
                {
                    using (var bmp = new Bitmap(32, 32))
                    {
                        using (Graphics g = Graphics.FromImage(bmp))
                        using (var pen = new Pen(Color.White, 3))
                        using (var brush = new SolidBrush(UiTheme.PrimaryBlue))
                        {
                            g.SmoothingMode = SmoothingMode.AntiAlias;
                            g.FillEllipse(brush, 1, 1, 30, 30);
                            g.DrawArc(pen, 8, 10, 16, 16, 225, 90);
                            g.FillEllipse(Brushes.White, 13, 19, 6, 6);
                        }
                        _icon = Icon.FromHandle(bmp.GetHicon());
                    }
                }
                form.Icon = _icon;
            }
            catch { }
        }
    }

    /// <summary>The session check before each job; asks for a sign-in again when it fails.</summary>
    internal static class AuthUi
    {
        public static bool EnsureAuthenticated(Form owner, bool requireRemote = false)
        {
            AppAuthResult result = AppAuthService.EnsureCurrentSession(requireRemote);
            if (result.Success) return true;
            return PromptLogin(owner);
        }

        public static bool PromptLogin(Form owner)
        {
            // An embedded page is no top-level window; the dialog belongs to the window holding it.
            Form top = owner != null && !owner.TopLevel ? owner.TopLevelControl as Form : owner;
            using (var login = new LoginForm(AppAuthService.GetSavedUsername()))
            {
                return login.ShowDialog(top) == DialogResult.OK;
            }
        }
    }
}
