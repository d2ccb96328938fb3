/*
 * Builds a snapshot of the machine's main network connection. It picks one adapter, reads its IPv4
 * settings, runs shell commands for duplex and Wi-Fi details, and can optionally fetch the public
 * IP over HTTP. Collect is the entry point and hands the work to DoCollect, which fills a
 * NetworkSnapshot through the helpers below. Snapshots taken without a public IP lookup are cached
 * for five seconds in static fields guarded by _cacheLock, while public-IP requests skip the
 * cache. The public helpers read the resulting strings, and IsRealWifiSsid relies on FillWifiInfo
 * writing parenthesised placeholder text.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text.RegularExpressions;

namespace DraroLio.Services
{
    public static class NetworkInfoService
    {
        /// <summary>
        /// Guards both _cache and _cacheTime, so a reader never sees one of them updated without
        /// the other.
        /// </summary>
        static readonly object _cacheLock = new object();
        /// <summary>
        /// The last snapshot collected without a public IP, and when it was taken; it is null until
        /// the first such call.
        /// </summary>
        static NetworkSnapshot _cache;
        static DateTime _cacheTime;

        public static NetworkSnapshot Collect(bool publicIp)
        {
            // 不查询公网IP时复用 5 秒缓存，避免频繁执行命令导致界面乱闪
            if (!publicIp)
            {
                lock (_cacheLock)
                {
                    // The cache counts as fresh when it is under five seconds old: a snapshot
                    // taken 3 s ago is reused, and one taken 6 s ago is rebuilt.
                    if (_cache != null && (DateTime.Now - _cacheTime).TotalSeconds < 5)
                        return _cache;
                }
            }

            // Collection runs outside the lock, so two callers that both find the cache stale each
            // collect, and the later store wins.
            var snap = DoCollect(publicIp);

            if (!publicIp)
            {
                // Only results without a public IP are stored, so a later call that skips the
                // lookup is never given a PublicIp value.
                lock (_cacheLock) { _cache = snap; _cacheTime = DateTime.Now; }
            }
            return snap;
        }

        static NetworkSnapshot DoCollect(bool publicIp)
        {
            var snap = new NetworkSnapshot();
            // Candidate adapters with an IPv4 gateway rank first (HasGateway gives 1 before 0),
            // then the higher Speed wins. For example, a 100 Mbps adapter with a gateway beats a 1
            // Gbps adapter without one.
            NetworkInterface nic = NetworkInterface.GetAllNetworkInterfaces()
                .Where(IsCandidate)
                .OrderByDescending(n => HasGateway(n))
                .ThenByDescending(n => n.Speed)
                .FirstOrDefault();

            // When no candidate exists, the adapter fields keep their NetworkSnapshot defaults,
            // but Wi-Fi info and the public IP are still filled.
            if (nic != null)
            {
                IPInterfaceProperties props = nic.GetIPProperties();
                // Only the first IPv4 unicast address is used; when there is none, LocalIp and
                // Mask become empty strings.
                var ipv4 = props.UnicastAddresses
                    .Cast<UnicastIPAddressInformation>()
                    .FirstOrDefault(x => x.Address.AddressFamily == AddressFamily.InterNetwork);

                snap.AdapterName = nic.Name;
                snap.AdapterDescription = nic.Description;
                snap.LocalIp = ipv4 == null ? "" : ipv4.Address.ToString();
                snap.Mask = ipv4 != null && ipv4.IPv4Mask != null ? ipv4.IPv4Mask.ToString() : "";
                snap.Gateway = FirstGateway(props);
                snap.Dns = JoinIps(props.DnsAddresses);
                snap.Dhcp = JoinIps(props.DhcpServerAddresses);
                snap.Mac = FormatMac(nic.GetPhysicalAddress());
                snap.LinkSpeed = FormatSpeed(nic.Speed);
                snap.Duplex = GetDuplex(nic.Name);
            }

            // Wi-Fi details come from netsh rather than from the chosen adapter, so they may
            // describe a different interface than LocalIp.
            FillWifiInfo(snap);

            // 公网IP查询较慢且不一定通外网，仅在需要时查询
            if (publicIp)
            {
                snap.PublicIp = QueryPublicIp();
                snap.NatHint = BuildNatHint(snap.LocalIp, snap.PublicIp);
            }
            return snap;
        }

        static bool IsCandidate(NetworkInterface n)
        {
            if (n.OperationalStatus != OperationalStatus.Up) return false;
            if (n.NetworkInterfaceType == NetworkInterfaceType.Loopback ||
                n.NetworkInterfaceType == NetworkInterfaceType.Tunnel) return false;

            // Name and description are joined and lowercased, so the ordinal substring checks
            // below match either one; a null field counts as empty.
            string name = ((n.Name ?? "") + " " + (n.Description ?? "")).ToLowerInvariant();
            // 排除常见虚拟网卡，偏向真实网卡
            string[] blackList = new[] { "vmware", "virtualbox", "hyper-v", "virtual", "vpn", "tap-", "tap_", "pseudo", "wan miniport", "bluetooth" };
            // Any blacklist substring rejects the adapter; for instance "hyper-v virtual ethernet"
            // matches both "hyper-v" and "virtual".
            foreach (var b in blackList)
                if (name.IndexOf(b, StringComparison.Ordinal) >= 0) return false;

            // 仅统计有 IPv4 的网卡
            try
            {
                // GetIPProperties can throw, and that case excludes the adapter instead of
                // aborting the whole query.
                return n.GetIPProperties().UnicastAddresses.Cast<UnicastIPAddressInformation>()
                    .Any(x => x.Address.AddressFamily == AddressFamily.InterNetwork);
            }
            catch { return false; }
        }

        /// <summary>
        /// Returns an int so the descending sort in DoCollect puts adapters with a gateway first; a
        /// failure counts as having no gateway.
        /// </summary>
        static int HasGateway(NetworkInterface n)
        {
            try
            {
                string gw = FirstGateway(n.GetIPProperties());
                return string.IsNullOrEmpty(gw) ? 0 : 1;
            }
            catch { return 0; }
        }

        static string FirstGateway(IPInterfaceProperties props)
        {
            // Returns the first IPv4 gateway, skipping null and IPv6 entries, or an empty string
            // when there is none.
            foreach (GatewayIPAddressInformation g in props.GatewayAddresses)
            {
                if (g.Address != null && g.Address.AddressFamily == AddressFamily.InterNetwork)
                    return g.Address.ToString();
            }
            return "";
        }

        static string JoinIps(System.Net.NetworkInformation.IPAddressCollection ips)
        {
            var list = new List<string>();
            foreach (IPAddress ip in ips)
            {
                // Only IPv4 addresses are kept and joined with ", "; an empty collection yields
                // "".
                if (ip.AddressFamily == AddressFamily.InterNetwork) list.Add(ip.ToString());
            }
            return string.Join(", ", list.ToArray());
        }

        static string FormatMac(PhysicalAddress mac)
        {
            byte[] b = mac.GetAddressBytes();
            if (b == null || b.Length == 0) return "";
            // Each byte becomes two uppercase hex digits joined by dashes, so bytes 0, 26, 43 give
            // "00-1A-2B".
            return string.Join("-", b.Select(x => x.ToString("X2")).ToArray());
        }

        static string FormatSpeed(long bits)
        {
            if (bits <= 0) return "未知";
            // Speed is in bits per second: 2500000000 gives "2.5 Gbps" and 100000000 gives "100
            // Mbps", because "0.##" drops trailing zeros.
            if (bits >= 1000000000L) return (bits / 1000000000.0).ToString("0.##") + " Gbps";
            return (bits / 1000000.0).ToString("0.##") + " Mbps";
        }

        // 尝试通过 Get-NetAdapterAdvancedProperty 读取双工；取不到就返回“未读取”
        static string GetDuplex(string adapterName)
        {
            if (string.IsNullOrEmpty(adapterName)) return "未读取";
            // Single quotes in the name are doubled, which is PowerShell's escape inside a
            // single-quoted literal. The filter matches property names in English or Chinese.
            string ps = "Get-NetAdapterAdvancedProperty -Name '" + adapterName.Replace("'", "''") +
                        "' -ErrorAction SilentlyContinue | Where-Object { $_.DisplayName -match 'Duplex|Speed|双工|速度' } | Select-Object DisplayName,DisplayValue | Format-Table -AutoSize";
            CommandResult r = ShellRunner.PowerShell(ps, 8000);
            // Text from both streams is returned verbatim as the formatted table; only a blank
            // result gives the fallback message.
            string text = (r.Output + r.Error).Trim();
            return text.Length == 0 ? "未读取到双工属性" : text;
        }

        // netsh wlan show interfaces
        static void FillWifiInfo(NetworkSnapshot s)
        {
            CommandResult r = ShellRunner.Cmd("netsh wlan show interfaces", 8000);
            string text = r.Output + r.Error;
            // Each value comes from the first line that starts with its label, so the English
            // label is tried before the Chinese one.
            s.WifiSsid = PickValue(text, "SSID");
            s.WifiBssid = PickValue(text, "BSSID");
            s.WifiSignal = PickValue(text, "Signal");
            if (s.WifiSignal == "") s.WifiSignal = PickValue(text, "信号");  // 中文兼容
            s.WifiChannel = PickValue(text, "Channel");
            if (s.WifiChannel == "") s.WifiChannel = PickValue(text, "信道");
            s.WifiBand = GuessBand(s.WifiChannel);

            // No SSID line means no connection or no wireless interface, so a parenthesised
            // placeholder is stored, which IsRealWifiSsid later rejects.
            if (string.IsNullOrEmpty(s.WifiSsid))
            {
                // 若存在任何无线网卡则提示未连接，否则提示有线连接为主
                // A Chinese netsh says "系统上没有无线接口" when there is none, which names 无线 too.
                bool hasWireless = text.IndexOf("WLAN", StringComparison.OrdinalIgnoreCase) >= 0 ||
                                   (text.IndexOf("无线", StringComparison.Ordinal) >= 0 && text.IndexOf("没有无线接口", StringComparison.Ordinal) < 0);
                s.WifiSsid = hasWireless ? "(未连接 Wi-Fi)" : "(有线连接/未发现无线网卡)";
            }
        }

        static string PickValue(string text, string key)
        {
            string[] lines = text.Split(new[] { "\r\n", "\n" }, StringSplitOptions.None);
            foreach (string line in lines)
            {
                string trimmed = line.Trim();
                // 避免 BSSID 行把 SSID 覆盖
                if (key == "SSID" && trimmed.StartsWith("BSSID", StringComparison.OrdinalIgnoreCase)) continue;
                // The value is everything after the first colon, so "BSSID : aa:bb:cc:dd:ee:ff"
                // keeps its inner colons and returns "aa:bb:cc:dd:ee:ff".
                if (trimmed.StartsWith(key, StringComparison.OrdinalIgnoreCase) && trimmed.IndexOf(":", StringComparison.Ordinal) > 0)
                    return trimmed.Substring(trimmed.IndexOf(":") + 1).Trim();
            }
            return "";
        }

        static string GuessBand(string channelText)
        {
            // 信道 1..14 视为 2.4G；30 及以上视为 5G/6G
            Match m = Regex.Match(channelText ?? "", @"\d+");
            if (!m.Success) return "";
            int ch = int.Parse(m.Value);
            if (ch >= 1 && ch <= 14) return "2.4G";
            if (ch >= 30) return "5G/6G";
            // Channels 15 to 29, and 0, fall between the two ranges and are reported as an unknown
            // band.
            return "未知频段";
        }

        // 公网 IP：依次尝试多个接口，避免客户网络被某个服务商拦截
        static string QueryPublicIp()
        {
            // 某些环境下 TLS1.2 没有启用，提前开启，否则 https 接口会报错
            try
            {
                // This sets the protocols for the whole process; a platform that rejects the
                // combination is ignored, and the requests proceed anyway.
                ServicePointManager.SecurityProtocol =
                    SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
            }
            catch { }

            // Endpoints are tried in order, and the first one whose body holds a valid IPv4
            // address wins.
            string[] urls = new[]
            {
                "http://members.3322.org/dyndns/getip",
                "https://myip.ipip.net",
                "https://api.ipify.org",
                "https://icanhazip.com",
                "http://ip.3322.net/"
            };

            foreach (var url in urls)
            {
                try
                {
                    HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
                    // Each endpoint gets 4-second limits for the response and for reading, so a
                    // run where every endpoint fails can take several times that.
                    req.Timeout = 4000;
                    req.ReadWriteTimeout = 4000;
                    req.UserAgent = "DraroLio/1.0";
                    using (WebResponse resp = req.GetResponse())
                    using (StreamReader sr = new StreamReader(resp.GetResponseStream()))
                    {
                        string body = sr.ReadToEnd().Trim();
                        // 兼容 "IP: 1.2.3.4  in 地区" 这类格式
                        Match m = Regex.Match(body, @"(\d{1,3}\.){3}\d{1,3}");
                        if (m.Success)
                        {
                            IPAddress addr;
                            if (IPAddress.TryParse(m.Value, out addr) && addr.AddressFamily == AddressFamily.InterNetwork)
                                return m.Value;
                        }
                    }
                }
                catch { /* 忽略并尝试下一个接口 */ }
            }
            // An empty result is what BuildNatHint treats as a failed lookup.
            return "";
        }

        static string BuildNatHint(string localIp, string publicIp)
        {
            if (string.IsNullOrEmpty(publicIp)) return "公网 IP 查询失败，可能是外网不可达或接口被拦截。";
            // A private local address means traffic is translated at least once before it reaches
            // the public IP shown.
            if (IsPrivateIp(localIp)) return "本机为私网地址，出口公网 IP 为 " + publicIp + "。若光猫/路由 WAN 口也是私网或 100.64/10，可能为 CGNAT。";
            return "本机地址不是常见私网地址，出口公网 IP 为 " + publicIp + "。";
        }

        public static bool IsPrivateIp(string ip)
        {
            IPAddress parsed;
            // Unparsable input, including null or an empty LocalIp, and IPv6 addresses (not 4
            // bytes) return false.
            if (!IPAddress.TryParse(ip, out parsed)) return false;
            var b = parsed.GetAddressBytes();
            if (b.Length != 4) return false;
            return b[0] == 10 ||
                   (b[0] == 172 && b[1] >= 16 && b[1] <= 31) ||
                   (b[0] == 192 && b[1] == 168) ||
                   (b[0] == 100 && b[1] >= 64 && b[1] <= 127);    // 运营商级 CGNAT 段
        }

        // 括号包裹的是提示文字，不是真实的 SSID
        public static bool IsRealWifiSsid(string ssid)
        {
            if (string.IsNullOrEmpty(ssid)) return false;
            if (ssid.StartsWith("(") && ssid.EndsWith(")")) return false;
            return true;
        }

        public static string FormatWifiStatus(string ssid, string band)
        {
            if (!IsRealWifiSsid(ssid)) return "未连接";
            string b = (band ?? "").Trim();
            // An SSID with band "5G/6G" becomes "SSID (5G/6G)"; a blank or null band leaves the
            // SSID alone.
            return string.IsNullOrEmpty(b) ? ssid : ssid + " (" + b + ")";
        }
    }
}
