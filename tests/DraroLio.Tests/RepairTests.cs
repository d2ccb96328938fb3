/*
 * Runs two repair paths end to end against scripted command answers. In the first, a private TCP
 * check produces a row, FixKeyResolver maps it to a fix key, and OneClickFixService applies the
 * fix. In the second, the toolbox form detects a leftover proxy, fixes it, logs the result and
 * rolls it back to the seeded registry values. Each test registers its answers with
 * Host.WindowsState before calling product code.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using DraroLio;
using DraroLio.Services;
using Microsoft.Win32;
using Xunit;

namespace DraroLio.Tests
{
    public class RepairTests
    {
        /// <summary>
        /// Registry path under HKEY_CURRENT_USER where the proxy test seeds values and later reads
        /// them back.
        /// </summary>
        private const string InternetSettings = "Software\\Microsoft\\Windows\\CurrentVersion\\Internet Settings";

        /// <summary>
        /// xUnit creates a new instance for each test, so sign-in runs before every test method.
        /// </summary>
        public RepairTests()
        {
            Host.SignIn();
        }

        [Fact]
        public void QuickFixOfATcpRowRestoresAutoTuning()
        {
            // The show command gets three answers, two reading disabled and the last reading
            // normal, plus an answer for the exact set command.
            Host.WindowsState(
                Host.Answer("^netsh int tcp show global", "TCP Global Parameters\n----------------------------------------------\nReceive Window Auto-Tuning Level    : disabled"),
                Host.Answer("^netsh int tcp show global", "TCP Global Parameters\n----------------------------------------------\nReceive Window Auto-Tuning Level    : disabled"),
                Host.Answer("^netsh int tcp show global", "TCP Global Parameters\n----------------------------------------------\nReceive Window Auto-Tuning Level    : normal"),
                Host.Answer("^netsh int tcp set global autotuninglevel=normal$", "Ok."));
            var results = new List<DiagnosticResult>();
            // TcpGlobalCheck is private, so it is called by reflection; if it is renamed,
            // GetMethod returns null and Invoke throws NullReferenceException.
            typeof(DiagnosticEngine).GetMethod("TcpGlobalCheck", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(Host.Engine(results), null);
            DiagnosticResult row = Host.Row(results, "TCP", "全局参数体检");
            Assert.Equal(CheckStatus.Error, row.Status);
            string key = FixKeyResolver.GetFixKeyForResult(row);
            Assert.Equal("tcpautotune", key);
            OneClickFixService.FixOutcome outcome = OneClickFixService.ApplyFix(key, "Ethernet");
            Assert.True(outcome.Success, outcome.Message);
            // The fix must report disabled as the original value, and the rollback hint must carry
            // the command that restores it.
            Assert.Contains("原值：disabled", outcome.Message);
            Assert.Contains("autotuninglevel=disabled", outcome.RollbackHint);
        }

        [Fact]
        public void ToolboxDetectsAppliesAndRollsBackTheProxyFix()
        {
            Host.WindowsState(
                Host.Answer("^netsh winhttp show proxy", "Current WinHTTP proxy settings:\n\n    Proxy Server(s) :  10.77.0.8:8080\n    Bypass List     :  (none)"),
                Host.Answer("^netsh winhttp show proxy", "Current WinHTTP proxy settings:\n\n    Direct access (no proxy server)."),
                Host.Answer("^netsh winhttp reset proxy$", "Current WinHTTP proxy settings:\n\n    Direct access (no proxy server)."),
                Host.Answer("Add-Type", ""));
            // CreateSubKey opens the key or creates it; an enabled loopback proxy gives the
            // toolbox something to detect.
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(InternetSettings))
            {
                key.SetValue("ProxyEnable", 1, RegistryValueKind.DWord);
                key.SetValue("ProxyServer", "127.0.0.1:7890");
            }
            var log = new List<string>();
            // The adapter name comes from a delegate, and log lines go into the list.
            using (var toolbox = new FixWizardForm(delegate { return "Ethernet"; }, log.Add))
            {
                List<OneClickFixService.FixItem> items = toolbox.LoadItems();
                OneClickFixService.FixItem proxy = items[0];
                Assert.Equal("proxy", proxy.Key);
                Assert.True(proxy.Detected);
                Assert.Contains("开启 127.0.0.1:7890", proxy.Evidence);
                Assert.Contains(items, i => i.IsManualAction && i.Key == "flushdns");
                // No fix has run yet, so there is nothing to undo and rollback returns null.
                Assert.Null(toolbox.RunRollback(proxy));

                OneClickFixService.FixOutcome fixedProxy = toolbox.RunFix(proxy);
                Assert.True(fixedProxy.Success, fixedProxy.Message);
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(InternetSettings))
                    Assert.Equal(0, (int)key.GetValue("ProxyEnable"));
                Assert.Contains("修复工具箱：关闭残留代理 => 成功 - 系统代理和 WinHTTP 代理已关闭并验证", log);

                // Rollback must restore both the enabled flag and the exact server string seeded
                // above.
                OneClickFixService.FixOutcome back = toolbox.RunRollback(proxy);
                Assert.True(back.Success, back.Message);
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(InternetSettings))
                {
                    Assert.Equal(1, (int)key.GetValue("ProxyEnable"));
                    Assert.Equal("127.0.0.1:7890", key.GetValue("ProxyServer"));
                }

                // DNS flushing is a manual action, and its rollback returns a message instead of
                // undoing anything.
                OneClickFixService.FixItem flush = items.First(i => i.Key == "flushdns");
                toolbox.RunFix(flush);
                Assert.Contains("不支持自动回滚", toolbox.RunRollback(flush).Message);
            }
        }
    }
}
