/*
 * Checks how the command layer behaves on a scripted host. NetworkInfoService.Collect reads
 * addresses and Wi-Fi fields from the answers, ShellRunner rejects commands the host does not
 * know, and a real shell run ends by its timeout even when a child keeps running.
 */
using DraroLio;
using DraroLio.Services;
using Xunit;

namespace DraroLio.Tests
{
    public class WindowsHostTests
    {
        [Fact]
        public void StatusReadPicksWifiAndAddressesFromTheHost()
        {
            Host.SignIn();
            // Only the Wi-Fi answer is scripted; IP, gateway and DNS come from what the host
            // supplies after sign-in.
            Host.WindowsState(Host.Answer("^netsh wlan show interfaces", "There is 1 interface on the system:\n\n    Name                   : WLAN\n    State                  : connected\n    SSID                   : HomeNet-5G\n    BSSID                  : 3c:52:a1:10:20:30\n    Radio type             : 802.11ax\n    Channel                : 149\n    Signal                 : 88%"));
            NetworkSnapshot s = NetworkInfoService.Collect(true);
            Assert.Equal("10.77.0.2", s.LocalIp);
            Assert.Equal("10.77.0.1", s.Gateway);
            Assert.Contains("10.77.0.1", s.Dns);
            Assert.Equal("HomeNet-5G", s.WifiSsid);
            Assert.Equal("3c:52:a1:10:20:30", s.WifiBssid);
            Assert.Equal("88%", s.WifiSignal);
            Assert.Equal("149", s.WifiChannel);
            // Channel 149 must be classed in the 5G/6G band.
            Assert.Equal("5G/6G", s.WifiBand);
        }

        [Fact]
        public void ACommandTheHostDoesNotKnowIsNotRecognized()
        {
            // No answers are registered, so both the cmd and the PowerShell call must fail with
            // exit code 1 and a not-recognized error.
            Host.WindowsState();
            CommandResult cmd = ShellRunner.Cmd("ipconfig /all", 8000);
            Assert.Equal(1, cmd.ExitCode);
            Assert.Contains("'ipconfig' is not recognized as an internal or external command", cmd.Error);
            CommandResult ps = ShellRunner.PowerShell("Get-NetAdapter -Name 'x'", 8000);
            Assert.Equal(1, ps.ExitCode);
            Assert.Contains("The term 'Get-NetAdapter' is not recognized", ps.Error);
            // a wired host with no Wi-Fi answer gets the placeholder, not an SSID
            Assert.False(NetworkInfoService.IsRealWifiSsid(NetworkInfoService.Collect(true).WifiSsid));
        }

        [Fact]
        public void ACommandThatLeavesAChildRunningKeepsToItsTimeout()
        {
            var watch = System.Diagnostics.Stopwatch.StartNew();
            // The backgrounded sleep keeps running after echo exits. The call must still return
            // within a few seconds with exit code 0 and the echoed text, rather than waiting the
            // full 30 seconds.
            CommandResult r = ShellRunner.Run("sh", "-c \"sleep 30 & echo started\"", 3000);
            Assert.True(watch.ElapsedMilliseconds < 10000, "waited " + watch.ElapsedMilliseconds + " ms");
            Assert.Equal(0, r.ExitCode);
            Assert.Equal("started", r.Output.Trim());
        }
    }
}
