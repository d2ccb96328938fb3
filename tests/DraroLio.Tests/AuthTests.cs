using DraroLio.Services;
using Xunit;

namespace DraroLio.Tests
{
    public class AuthTests
    {
        public AuthTests()
        {
            Host.StartAccountServer();
            AppAuthService.LogoutLocal();
        }

        [Fact]
        public void RefusedSignInShowsTheServersMessageAndLeavesNoSession()
        {
            AppAuthResult wrong = AppAuthService.Login("engineer01", "not-the-password", true);
            Assert.False(wrong.Success);
            Assert.Equal("账号或密码错误", wrong.Message);
            Assert.False(AppAuthService.Login("nobody", "Demo@2026", true).Success);
            Assert.Null(AppAuthService.CurrentSession);
            Assert.False(AppAuthService.EnsureCurrentSession(false).Success);
            Assert.False(AppAuthService.TryAutoLogin().Success);
        }

        [Fact]
        public void RememberedSessionSignsInByItselfAndUntickedDeletesIt()
        {
            AppAuthResult ok = AppAuthService.Login("engineer01", "Demo@2026", true);
            Assert.True(ok.Success);
            Assert.Equal("张工", ok.Session.EmployeeName);
            Assert.True(AppAuthService.EnsureCurrentSession(true).Success);
            Assert.Equal("engineer01", AppAuthService.GetSavedUsername());

            AppAuthResult auto = AppAuthService.TryAutoLogin();
            Assert.True(auto.Success);
            Assert.Equal(1001, auto.Session.EmployeeId);

            Assert.True(AppAuthService.Login("engineer01", "Demo@2026", false).Success);
            Assert.Equal("", AppAuthService.GetSavedUsername());
            Assert.False(AppAuthService.TryAutoLogin().Success);
        }

        [Fact]
        public void AServerCheckDoesNotRememberASessionTheUserDidNotKeep()
        {
            Assert.True(AppAuthService.Login("engineer01", "Demo@2026", false).Success);
            Assert.True(AppAuthService.EnsureCurrentSession(true).Success);
            Assert.True(AuthUi.EnsureAuthenticated(null, requireRemote: true));
            Assert.False(AppAuthService.TryAutoLogin().Success);
        }
    }
}
