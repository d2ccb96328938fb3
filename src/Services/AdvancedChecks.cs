using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Net.NetworkInformation;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace DraroLio.Services
{
    /// <summary>
    /// The driver, proxy/VPN and broadcast checks at the end of 一键检测. What only Windows knows
    /// goes through ShellRunner; adapters, counters, processes and the registry are read directly.
    /// </summary>
    public static class AdvancedChecks
    {
        private static readonly string[] VpnWords = { "vpn", "tap-", "tap_", "tun", "wintun", "wireguard", "openvpn", "tunnel", "ppp", "zerotier", "tailscale" };
        private static readonly string[] VpnProcessWords = { "openvpn", "wireguard", "clash", "v2ray", "xray", "shadowsocks", "sslocal", "trojan", "tailscale", "zerotier", "anyconnect", "vpn" };

        public sealed class DriverInfo
        {
            public string Name { get; set; }
            public string Description { get; set; }
            public string DriverVersion { get; set; }
            public string DriverDate { get; set; }
            public string Manufacturer { get; set; }
        }

        public sealed class ProxyVpnInfo
        {
            public bool ProxyEnabled { get; set; }
            public string ProxyServer { get; set; }
            public string AutoConfigUrl { get; set; }
            public List<string> VpnAdapters { get; } = new List<string>();
            public List<string> VpnProcessClues { get; } = new List<string>();
        }

        public sealed class BroadcastStats
        {
            public long OutboundBroadcastPackets { get; set; }
            public long InboundBroadcastPackets { get; set; }
            public int ArpEntryCount { get; set; }
        }

        /// <summary>The drivers of the adapters that are up, from Get-NetAdapter's list output.</summary>
        public static List<DriverInfo> GetDriverInfos()
        {
            CommandResult r = ShellRunner.PowerShell("Get-NetAdapter | Where-Object {$_.Status -eq 'Up'} | Select-Object Name,InterfaceDescription,DriverVersion,DriverDate,DriverProvider | Format-List", 12000);
            var list = new List<DriverInfo>();
            DriverInfo current = null;
            foreach (string line in (r.Output ?? "").Split(new[] { "\r\n", "\n" }, StringSplitOptions.None))
            {
                int colon = line.IndexOf(':');
                if (line.Trim().Length == 0 || colon <= 0) { current = null; continue; }
                string key = line.Substring(0, colon).Trim();
                string value = line.Substring(colon + 1).Trim();
                if (current == null) { current = new DriverInfo(); list.Add(current); }
                if (key == "Name") current.Name = value;
                else if (key == "InterfaceDescription") current.Description = value;
                else if (key == "DriverVersion") current.DriverVersion = value;
                else if (key == "DriverDate") current.DriverDate = value;
                else if (key == "DriverProvider") current.Manufacturer = value;
            }
            return list;
        }

        /// <summary>True for a driver dated more than three years ago; an unreadable date is not stale.</summary>
        public static bool IsDriverStale(string driverDate)
        {
            DateTime date;
            string text = (driverDate ?? "").Trim();
            if (!DateTime.TryParseExact(text, new[] { "yyyy-MM-dd", "yyyy/M/d", "M/d/yyyy" }, CultureInfo.InvariantCulture, DateTimeStyles.None, out date)
                && !DateTime.TryParse(text, out date))
                return false;
            return date < DateTime.Now.AddYears(-3);
        }

        public static ProxyVpnInfo DetectProxyVpn()
        {
            var info = new ProxyVpnInfo { ProxyServer = "", AutoConfigUrl = "" };
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey("Software\\Microsoft\\Windows\\CurrentVersion\\Internet Settings"))
            {
                if (key != null)
                {
                    object v = key.GetValue("ProxyEnable");
                    info.ProxyEnabled = v != null && Convert.ToInt32(v) != 0;
                    info.ProxyServer = Convert.ToString(key.GetValue("ProxyServer")) ?? "";
                    info.AutoConfigUrl = Convert.ToString(key.GetValue("AutoConfigURL")) ?? "";
                }
            }
            foreach (NetworkInterface nic in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (nic.OperationalStatus != OperationalStatus.Up || nic.NetworkInterfaceType == NetworkInterfaceType.Loopback) continue;
                string text = (nic.Name + " " + nic.Description).ToLowerInvariant();
                if (nic.NetworkInterfaceType == NetworkInterfaceType.Ppp || VpnWords.Any(w => text.IndexOf(w, StringComparison.Ordinal) >= 0))
                    info.VpnAdapters.Add(nic.Name + " (" + nic.Description + ")");
            }
            foreach (Process p in Process.GetProcesses())
            {
                string name;
                try { name = p.ProcessName; } catch { continue; }
                finally { p.Dispose(); }
                string lower = (name ?? "").ToLowerInvariant();
                if (VpnProcessWords.Any(w => lower.IndexOf(w, StringComparison.Ordinal) >= 0) && !info.VpnProcessClues.Contains(name))
                    info.VpnProcessClues.Add(name);
            }
            return info;
        }

        /// <summary>The adapter's non-unicast packet counters and the entries that arp -a lists.</summary>
        public static BroadcastStats CollectBroadcast(string adapterName)
        {
            var stats = new BroadcastStats();
            NetworkInterface nic = NetworkInterface.GetAllNetworkInterfaces().FirstOrDefault(n => n.Name == adapterName);
            if (nic != null)
            {
                IPv4InterfaceStatistics s = nic.GetIPv4Statistics();
                stats.OutboundBroadcastPackets = s.NonUnicastPacketsSent;
                stats.InboundBroadcastPackets = s.NonUnicastPacketsReceived;
            }
            CommandResult arp = ShellRunner.Cmd("arp -a", 8000);
            stats.ArpEntryCount = Regex.Matches(arp.Output ?? "", @"^\s*\d{1,3}(\.\d{1,3}){3}\s+([0-9a-fA-F]{2}[-:]){5}[0-9a-fA-F]{2}", RegexOptions.Multiline).Count;
            return stats;
        }
    }
}
