using System;
using System.Diagnostics;
using System.IO;
using DraroLio.Services;
using Microsoft.Win32;
using Xunit;

namespace DraroLio.Tests
{
    public class AdvancedChecksTests
    {
        private static void Run(string file, string args)
        {
            using (Process p = Process.Start(new ProcessStartInfo(file, args) { UseShellExecute = false })) p.WaitForExit();
        }

        [Fact]
        public void DriversOlderThanThreeYearsAreStale()
        {
            Host.WindowsState(Host.Answer("DriverVersion,DriverDate", "Name                 : Ethernet\nInterfaceDescription : Intel(R) I219-V\nDriverVersion        : 12.19.2.45\nDriverDate           : " + DateTime.Now.AddYears(-3).AddDays(-2).ToString("yyyy-MM-dd") + "\nDriverProvider       : Intel\n\nName                 : WLAN\nInterfaceDescription : Intel(R) Wi-Fi 6 AX201\nDriverVersion        : 23.40.0.4\nDriverDate           : " + DateTime.Now.AddYears(-3).AddDays(2).ToString("yyyy-MM-dd") + "\nDriverProvider       : Intel"));
            var drivers = AdvancedChecks.GetDriverInfos();
            Assert.Equal(2, drivers.Count);
            Assert.Equal("Intel(R) Wi-Fi 6 AX201", drivers[1].Description);
            Assert.Equal("Intel", drivers[0].Manufacturer);
            Assert.True(AdvancedChecks.IsDriverStale(drivers[0].DriverDate));
            Assert.False(AdvancedChecks.IsDriverStale(drivers[1].DriverDate));
            Assert.False(AdvancedChecks.IsDriverStale("unknown"));
        }

        [Fact]
        public void ProxyIsReadFromTheUsersInternetSettings()
        {
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey("Software\\Microsoft\\Windows\\CurrentVersion\\Internet Settings"))
            {
                key.SetValue("ProxyEnable", 1, RegistryValueKind.DWord);
                key.SetValue("ProxyServer", "127.0.0.1:7890");
                AdvancedChecks.ProxyVpnInfo on = AdvancedChecks.DetectProxyVpn();
                Assert.True(on.ProxyEnabled);
                Assert.Equal("127.0.0.1:7890", on.ProxyServer);
                key.SetValue("ProxyEnable", 0, RegistryValueKind.DWord);
                Assert.False(AdvancedChecks.DetectProxyVpn().ProxyEnabled);
            }
        }

        [Fact]
        public void AVpnAdapterAndClientProcessAreFound()
        {
            Assert.Empty(AdvancedChecks.DetectProxyVpn().VpnAdapters);
            string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            File.Copy("/bin/sleep", Path.Combine(dir, "openvpn"));
            Run("chmod", "+x " + Path.Combine(dir, "openvpn"));
            Process client = Process.Start(Path.Combine(dir, "openvpn"), "30");
            Run("ip", "link add vpn-test type veth peer name vpn-peer");
            try
            {
                Run("ip", "link set vpn-peer up");
                Run("ip", "link set vpn-test up");
                AdvancedChecks.ProxyVpnInfo info = AdvancedChecks.DetectProxyVpn();
                Assert.Contains(info.VpnAdapters, a => a.StartsWith("vpn-test"));
                Assert.Contains("openvpn", info.VpnProcessClues);
            }
            finally
            {
                Run("ip", "link del vpn-test");
                client.Kill();
            }
        }

        [Fact]
        public void BroadcastCountsTheArpEntries()
        {
            Host.WindowsState(Host.Answer("^arp -a", "\nInterface: 10.77.0.2 --- 0x7\n  Internet Address      Physical Address      Type\n  10.77.0.1             52-54-00-12-35-02     dynamic\n  10.77.0.255           ff-ff-ff-ff-ff-ff     static\n"));
            AdvancedChecks.BroadcastStats stats = AdvancedChecks.CollectBroadcast("dl-pc0");
            Assert.Equal(2, stats.ArpEntryCount);
            Assert.True(stats.InboundBroadcastPackets >= 0 && stats.OutboundBroadcastPackets >= 0);
            Assert.Equal(0, AdvancedChecks.CollectBroadcast("no-such-adapter").InboundBroadcastPackets);
        }
    }
}
