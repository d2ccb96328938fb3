/*
 * Keeps a saved list of IPv4 DNS servers, times each one with hand-built UDP queries, and sets the
 * DNS of the active network adapters through PowerShell scripts. The list lives in a static field
 * guarded by _lock. It is loaded on first use from a comma-separated text file under the local
 * application data folder and written back after each change. TestAll times every listed server
 * and sorts by average latency. SmartSwitch then passes that ranking to ApplyDns, with the fastest
 * server as primary and a success-rate pick as secondary. ApplyDns saves the previous settings to
 * an XML snapshot that RestoreDns can replay, and ResetDns returns adapters to automatic DNS.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;

namespace DraroLio.Services
{
    public static class DnsOptimizerService
    {
        /// <summary>
        /// Guards _servers in GetServers, AddServer, RemoveServer and ResetToDefault, and during
        /// the re-sort and save at the end of TestAll.
        /// </summary>
        private static readonly object _lock = new object();
        private static readonly string _savePath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "DraroLio", "dns_list.txt");

        // ── 数据模型 ──────────────────────────────────────────────

        public sealed class DnsServerEntry
        {
            /// <summary>
            /// Ip is compared as an exact string wherever entries are matched, in duplicate checks,
            /// removal and excluding the primary.
            /// </summary>
            public string Ip;
            public string Name;
            /// <summary>
            /// Mean of the successful samples from the latest test, or -1 when every sample failed;
            /// sorting and picking treat any value of zero or less as unavailable.
            /// </summary>
            public double AvgRttMs;
            public double LastRttMs;
            /// <summary>
            /// SuccessCount and FailCount accumulate over every TestAll run, while SamplesUsed
            /// holds only the latest run's total.
            /// </summary>
            public int    SuccessCount;
            public int    FailCount;
            /// <summary>
            /// Stays DateTime.MinValue until the first test, which StatusText reports as untested.
            /// </summary>
            public DateTime LastTestTime;
            /// <summary>
            /// Set for entries added through AddServer and kept across restarts through the file's
            /// third column.
            /// </summary>
            public bool   IsCustom;
            public int    SamplesUsed;

            public double SuccessRate
            {
                get
                {
                    int total = SuccessCount + FailCount;
                    // Percentage from 0 to 100: for example, 9 successes and 3 failures give 75.
                    // With no samples yet it returns 0 instead of dividing by zero.
                    return total == 0 ? 0 : (SuccessCount * 100.0 / total);
                }
            }

            public string StatusText
            {
                get
                {
                    // Bands in milliseconds: under 30, under 80, under 200, then slower. For
                    // example, 45 ms falls in the second band. A negative average means nothing
                    // answered.
                    if (LastTestTime == DateTime.MinValue) return "未测试";
                    if (AvgRttMs < 0) return "不可用";
                    if (AvgRttMs < 30) return "优秀";
                    if (AvgRttMs < 80) return "良好";
                    if (AvgRttMs < 200) return "一般";
                    return "较慢";
                }
            }
        }

        public sealed class DnsMonitorSample
        {
            public DateTime Time;
            public double RttMs;
            public string DnsIp;
            public string Note;
        }

        /// <summary>
        /// Shared by ApplyDns, ResetDns and RestoreDns. BackupPath is the snapshot written by
        /// ApplyDns, or the file RestoreDns read.
        /// </summary>
        public sealed class ApplyResult
        {
            public bool Success;
            public string Message;
            public List<string> AppliedAdapters;
            public string DnsIp;
            public string BackupDnsIp;
            public string BackupPath;
        }

        /// <summary>
        /// Picked is the head of Ranking, and StablePicked is the secondary and may be null. Apply
        /// stays null when no server answered.
        /// </summary>
        public sealed class SmartSwitchResult
        {
            public bool Success;
            public string Message;
            public DnsServerEntry Picked;
            public DnsServerEntry StablePicked;
            public List<DnsServerEntry> Ranking;
            public ApplyResult Apply;
        }

        // ── DNS 列表管理 ──────────────────────────────────────────

        public static List<DnsServerEntry> DefaultServers()
        {
            // Builds new entries on every call, so a reset never shares objects with an earlier
            // list. Every entry starts untested with IsCustom false.
            return new List<DnsServerEntry>
            {
                new DnsServerEntry { Ip = "221.12.33.227", Name = "台州联通 DNS（首选）" },
                new DnsServerEntry { Ip = "221.12.1.227",  Name = "台州联通 DNS（备用）" },
                new DnsServerEntry { Ip = "123.123.123.123", Name = "北京联通 DNS" },
                new DnsServerEntry { Ip = "123.123.123.124", Name = "北京联通 DNS 备用" },
                new DnsServerEntry { Ip = "223.5.5.5",    Name = "阿里公共 DNS" },
                new DnsServerEntry { Ip = "223.6.6.6",    Name = "阿里公共 DNS 备用" },
                new DnsServerEntry { Ip = "119.29.29.29", Name = "DNSPod" },
                new DnsServerEntry { Ip = "114.114.114.114", Name = "114DNS" },
                new DnsServerEntry { Ip = "114.114.115.115", Name = "114DNS 备用" },
                new DnsServerEntry { Ip = "180.76.76.76",  Name = "百度 DNS" },
                new DnsServerEntry { Ip = "1.1.1.1",      Name = "Cloudflare DNS" },
                new DnsServerEntry { Ip = "8.8.8.8",      Name = "Google DNS" },
            };
        }

        /// <summary>
        /// Null until the first Load; each public accessor loads it lazily while holding _lock.
        /// </summary>
        private static List<DnsServerEntry> _servers;

        public static List<DnsServerEntry> GetServers()
        {
            lock (_lock)
            {
                if (_servers == null) Load();
                // Shallow copy: callers may sort or change the list itself freely, but the entries
                // are the same objects as in _servers.
                return new List<DnsServerEntry>(_servers);
            }
        }

        public static void AddServer(string ip, string name)
        {
            IPAddress parsedIp;
            // Only IPv4 is accepted; anything else throws before the lock is taken.
            if (!IPAddress.TryParse(ip, out parsedIp) || parsedIp.AddressFamily != AddressFamily.InterNetwork)
                throw new ArgumentException("请输入正确的 IPv4 DNS 地址。");

            lock (_lock)
            {
                if (_servers == null) Load();
                // A duplicate IP returns without adding or saving.
                foreach (var s in _servers)
                    if (s.Ip == ip) return; // 已存在

                _servers.Add(new DnsServerEntry
                {
                    Ip = ip,
                    Name = string.IsNullOrEmpty(name) ? "自定义 DNS" : name,
                    IsCustom = true
                });
                Save();
            }
        }

        public static void RemoveServer(string ip)
        {
            lock (_lock)
            {
                if (_servers == null) Load();
                // Removes every entry with that IP and rewrites the file even when nothing
                // matched.
                _servers.RemoveAll(e => e.Ip == ip);
                Save();
            }
        }

        public static void ResetToDefault()
        {
            lock (_lock)
            {
                // Discards custom entries and all test counters, then overwrites the file with the
                // defaults.
                _servers = DefaultServers();
                Save();
            }
        }

        /// <summary>
        /// Replaces _servers outright; callers in this class hold _lock when they call it.
        /// </summary>
        public static void Load()
        {
            // 先放默认数据
            _servers = DefaultServers();
            try
            {
                // With no file, the defaults set above remain.
                if (!File.Exists(_savePath)) return;
                var list = new List<DnsServerEntry>();
                foreach (string rawLine in File.ReadAllLines(_savePath, Encoding.UTF8))
                {
                    string line = rawLine.Trim();
                    // Skips blank lines and the '#' header that Save writes.
                    if (line.Length == 0 || line.StartsWith("#")) continue;
                    string[] parts = line.Split(',');
                    if (parts.Length < 1) continue;
                    IPAddress parsedIp;
                    // Lines whose first column does not parse as an address are dropped silently.
                    if (!IPAddress.TryParse(parts[0].Trim(), out parsedIp)) continue;
                    list.Add(new DnsServerEntry
                    {
                        Ip = parts[0].Trim(),
                        Name = parts.Length >= 2 ? parts[1].Trim() : "自定义 DNS",
                        IsCustom = parts.Length >= 3 && parts[2].Trim() == "1"
                    });
                }
                // A file with no usable lines keeps the defaults. A list emptied by RemoveServer
                // is saved as just the header, so it comes back as the defaults on the next load.
                if (list.Count > 0) _servers = list;
            }
            catch { /* 加载失败保持默认 */ }
        }

        /// <summary>
        /// Reads _servers without taking _lock itself; callers in this class hold it. Each entry
        /// becomes one "ip,name,0|1" line.
        /// </summary>
        public static void Save()
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(_savePath));
                var sb = new StringBuilder();
                sb.AppendLine("# ip,name,iscustom");
                foreach (var s in _servers)
                    sb.AppendLine(s.Ip + "," + (s.Name ?? "") + "," + (s.IsCustom ? "1" : "0"));
                File.WriteAllText(_savePath, sb.ToString(), Encoding.UTF8);
            }
            catch { /* 保存失败不影响主功能 */ }
        }

        // ── DNS 延迟测试 ─────────────────────────────────────────

        public static double QueryDnsRtt(string dnsServer, string domain, int timeoutMs)
        {
            // Any failure, including an unparsable server, a send error or a receive timeout,
            // yields -1 instead of an exception.
            try
            {
                IPAddress dnsIp;
                if (!IPAddress.TryParse(dnsServer, out dnsIp)) return -1;

                byte[] query = BuildDnsQuery(domain);

                // Binds to an ephemeral local port. Setting ReceiveTimeout makes Receive throw
                // after timeoutMs, which the catch turns into -1.
                using (var client = new UdpClient(new IPEndPoint(IPAddress.Any, 0)))
                {
                    client.Client.ReceiveTimeout = timeoutMs;
                    var ep = new IPEndPoint(dnsIp, 53);
                    // The measured time covers both send and receive.
                    var sw = Stopwatch.StartNew();
                    client.Send(query, query.Length, ep);
                    IPEndPoint remote = null;
                    byte[] resp = client.Receive(ref remote);
                    sw.Stop();
                    // Fewer than 12 bytes cannot hold a DNS header. The first two bytes must echo
                    // the query ID. Any reply that passes these checks counts as success, whatever
                    // its answer section holds.
                    if (resp == null || resp.Length < 12) return -1;
                    if (resp[0] != query[0] || resp[1] != query[1]) return -1;
                    return sw.Elapsed.TotalMilliseconds;
                }
            }
            catch { return -1; }
        }

        public static double TestSingle(string dnsIp, int samplesPerDomain, int timeoutMs)
        {
            // Returns only the average, -1 when all samples failed.
            return TestSingleStats(dnsIp, samplesPerDomain, timeoutMs).AvgRttMs;
        }

        private sealed class DnsTestStats
        {
            public int SuccessSamples;
            public int FailSamples;
            public int TotalSamples { get { return SuccessSamples + FailSamples; } }
            /// <summary>
            /// Starts at -1 so a run with no successful sample reports the server as unavailable.
            /// </summary>
            public double AvgRttMs = -1;
        }

        private static DnsTestStats TestSingleStats(string dnsIp, int samplesPerDomain, int timeoutMs)
        {
            // Queries run one after another, three domains times samplesPerDomain each. For
            // example, 2 samples with a 1000 ms timeout make 6 queries, up to about 6 s for a
            // server that never answers.
            string[] domains = new string[] { "www.baidu.com", "www.qq.com", "www.taobao.com" };
            var stats = new DnsTestStats();
            var times = new List<double>();
            foreach (string domain in domains)
            {
                for (int i = 0; i < samplesPerDomain; i++)
                {
                    double rtt = QueryDnsRtt(dnsIp, domain, timeoutMs);
                    // A result of 0 or -1 counts as a failure. For example, samples of 20 ms, 30
                    // ms and one failure give an average of 25 with 1 failure.
                    if (rtt > 0) { times.Add(rtt); stats.SuccessSamples++; }
                    else         stats.FailSamples++;
                }
            }
            // A samplesPerDomain of zero also ends here, so AvgRttMs stays -1.
            if (times.Count == 0) return stats;
            double sum = 0;
            foreach (double t in times) sum += t;
            stats.AvgRttMs = sum / times.Count;
            return stats;
        }

        public static List<DnsServerEntry> TestAll(int samplesPerDomain, int timeoutMs, Action<DnsServerEntry> onProgress)
        {
            // This tests a copy of the list without holding the lock, because the tests can take a
            // long time. The copy shares its entries with the stored list, so the results are
            // already there, and servers added or removed meanwhile stay as they are now.
            List<DnsServerEntry> list = GetServers();
            foreach (var dns in list)
            {
                var stats = TestSingleStats(dns.Ip, samplesPerDomain, timeoutMs);
                dns.AvgRttMs      = stats.AvgRttMs;
                // LastRttMs simply mirrors the new average.
                dns.LastRttMs     = stats.AvgRttMs;
                dns.LastTestTime  = DateTime.Now;
                // Counters are added to, so SuccessRate reflects every run since the last load or
                // reset.
                dns.SuccessCount  += stats.SuccessSamples;
                dns.FailCount     += stats.FailSamples;
                dns.SamplesUsed   = stats.TotalSamples;
                // The callback runs on the calling thread after each server, in list order, before
                // any sorting.
                if (onProgress != null) onProgress(dns);
            }
            // The returned copy and _servers are sorted separately with the same comparer, so the
            // saved file lists working servers fastest first.
            list.Sort(CompareDns);
            lock (_lock)
            {
                _servers.Sort(CompareDns);
                Save();
            }
            return list;
        }

        // ── 应用 DNS ─────────────────────────────────────────────

        public static List<string> GetCurrentDns()
        {
            // Collects the IPv4 DNS addresses of all adapters that are up, skipping loopback and
            // tunnel adapters, without duplicates. Any exception returns whatever was gathered so
            // far.
            var result = new List<string>();
            try
            {
                foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
                {
                    if (nic.OperationalStatus != OperationalStatus.Up) continue;
                    if (nic.NetworkInterfaceType == NetworkInterfaceType.Loopback ||
                        nic.NetworkInterfaceType == NetworkInterfaceType.Tunnel) continue;
                    foreach (var ip in nic.GetIPProperties().DnsAddresses)
                        if (ip.AddressFamily == AddressFamily.InterNetwork && !result.Contains(ip.ToString()))
                            result.Add(ip.ToString());
                }
            }
            catch { }
            return result;
        }

        public static List<string> GetActiveAdapterNames()
        {
            var result = new List<string>();
            try
            {
                foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
                {
                    if (nic.OperationalStatus != OperationalStatus.Up) continue;
                    if (nic.NetworkInterfaceType == NetworkInterfaceType.Loopback ||
                        nic.NetworkInterfaceType == NetworkInterfaceType.Tunnel) continue;
                    string text = (nic.Name + " " + nic.Description).ToLowerInvariant();
                    if (text.IndexOf("virtual") >= 0 || text.IndexOf("vpn") >= 0 ||
                        text.IndexOf("hyper-v") >= 0 || text.IndexOf("vmware") >= 0 ||
                        text.IndexOf("virtualbox") >= 0 || text.IndexOf("tap-") >= 0 ||
                        text.IndexOf("wintun") >= 0)
                        continue;
                    bool hasIp = false, hasGateway = false;
                    foreach (var addr in nic.GetIPProperties().UnicastAddresses)
                        if (addr.Address.AddressFamily == AddressFamily.InterNetwork) { hasIp = true; break; }
                    foreach (var gw in nic.GetIPProperties().GatewayAddresses)
                        if (gw.Address != null && gw.Address.AddressFamily == AddressFamily.InterNetwork
                            && !gw.Address.Equals(IPAddress.Any)) { hasGateway = true; break; }
                    if (hasIp && hasGateway) result.Add(nic.Name);
                }
            }
            catch { }
            return result;
        }

        /// <summary>
        /// 备份 → 应用 DNS → 逐接口验证。
        /// </summary>
        public static ApplyResult ApplyDns(string dnsIp, string backupDns)
        {
            var result = new ApplyResult();
            result.DnsIp       = dnsIp;
            result.BackupDnsIp = backupDns;
            // Adapters are listed before validation, so even a rejected call reports them.
            result.AppliedAdapters = GetActiveAdapterNames();

            // 参数校验
            IPAddress pip;
            // The backup address may be null or empty, meaning primary only; if given, it must
            // also be IPv4. pip is reused for both parses.
            if (!IPAddress.TryParse(dnsIp, out pip) || pip.AddressFamily != AddressFamily.InterNetwork ||
                (!string.IsNullOrEmpty(backupDns) && (!IPAddress.TryParse(backupDns, out pip) || pip.AddressFamily != AddressFamily.InterNetwork)))
            {
                result.Success = false;
                result.Message = "DNS 地址格式无效";
                return result;
            }
            if (result.AppliedAdapters.Count == 0)
            {
                result.Success = false;
                result.Message = "未发现活动网卡";
                return result;
            }

            // The snapshot path is returned in the result so RestoreDns can replay it later.
            result.BackupPath = CommonUtils.CreateBackupPath("dns", ".xml");
            string dnsList = string.IsNullOrEmpty(backupDns) || backupDns == dnsIp
                ? "'" + dnsIp + "'"
                : "'" + dnsIp + "','" + backupDns + "'";
            string adapters = PsArray(result.AppliedAdapters);

            // With Stop preference, the first error aborts. The snapshot of each interface's
            // registry NameServer value is exported before any change, so a later failure still
            // leaves a backup. After setting addresses, each interface is read back, and
            // Compare-Object output against the expected list throws. The resolver cache is
            // flushed only after every check passes.
            string script =
                @"$ErrorActionPreference='Stop';" +
                @"$aliases=@(" + adapters + ");" +
                @"$targets=Get-NetIPInterface -AddressFamily IPv4 | Where-Object {$_.ConnectionState -eq 'Connected' -and $aliases -contains $_.InterfaceAlias};" +
                @"if(-not $targets){throw '未发现活动 IPv4 网卡'};" +
                @"$snapshot=@();" +
                @"foreach($i in $targets){$a=Get-NetAdapter -InterfaceIndex $i.InterfaceIndex -ErrorAction Stop;" +
                @"$rp='HKLM:\SYSTEM\CurrentControlSet\Services\Tcpip\Parameters\Interfaces\{'+$a.InterfaceGuid+'}';" +
                @"$ns=(Get-ItemProperty -LiteralPath $rp -Name NameServer -ErrorAction SilentlyContinue).NameServer;" +
                @"$snapshot+=New-Object PSObject -Property @{InterfaceIndex=$i.InterfaceIndex;InterfaceAlias=$i.InterfaceAlias;NameServer=[string]$ns}};" +
                @"$snapshot|Export-Clixml -LiteralPath '" + CommonUtils.PsQuote(result.BackupPath) + @"';" +
                @"foreach($i in $targets){Set-DnsClientServerAddress -InterfaceIndex $i.InterfaceIndex -ServerAddresses " + dnsList + @" -ErrorAction Stop};" +
                @"$expected=@(" + dnsList + @");" +
                @"foreach($i in $targets){$actual=@((Get-DnsClientServerAddress -InterfaceIndex $i.InterfaceIndex -AddressFamily IPv4 -ErrorAction Stop).ServerAddresses);" +
                @"if((Compare-Object $expected $actual)){throw ('DNS 验证失败: '+$i.InterfaceAlias)}};" +
                @"ipconfig /flushdns|Out-Null";

            // Success is judged only by exit code 0; on failure, the output and error streams form
            // the message.
            var r = ShellRunner.PowerShell(script, 30000);
            result.Success = r.ExitCode == 0;
            result.Message = result.Success
                ? "已应用主 DNS " + dnsIp + (string.IsNullOrEmpty(backupDns) || backupDns == dnsIp ? "" : " / 副 DNS " + backupDns) + " 到 " + result.AppliedAdapters.Count + " 块活动网卡，并已验证"
                : "DNS 应用或验证失败。exit=" + r.ExitCode + " " + (r.Output + r.Error).Trim();
            return result;
        }

        /// <summary>恢复 DNS 为自动获取（DHCP），仅对当前活动网卡执行。</summary>
        public static ApplyResult ResetDns()
        {
            // No backup is taken. An empty adapter list gives an empty alias array, so the script
            // throws and Success is false.
            var result = new ApplyResult();
            result.AppliedAdapters = GetActiveAdapterNames();
            string adapters = PsArray(result.AppliedAdapters);
            var r = ShellRunner.PowerShell(
                "$ErrorActionPreference='Stop';$aliases=@(" + adapters + ");" +
                "$targets=Get-NetIPInterface -AddressFamily IPv4|Where-Object {$_.ConnectionState -eq 'Connected' -and $aliases -contains $_.InterfaceAlias};" +
                "if(-not $targets){throw '未发现活动 IPv4 网卡'};" +
                "foreach($i in $targets){Set-DnsClientServerAddress -InterfaceIndex $i.InterfaceIndex -ResetServerAddresses -ErrorAction Stop};" +
                "ipconfig /flushdns|Out-Null",
                20000);
            result.Success = r.ExitCode == 0;
            result.Message = result.Success
                ? "已恢复为自动获取 DNS，并清除 DNS 缓存"
                : "恢复失败：" + (r.Output + r.Error).Trim();
            return result;
        }

        /// <summary>从 Export-Clixml 备份恢复全部 DNS 设置。</summary>
        public static ApplyResult RestoreDns(string backupPath)
        {
            var result = new ApplyResult();
            result.AppliedAdapters = new List<string>();
            result.BackupPath = backupPath;
            // Returns with Success left false, without running any script.
            if (string.IsNullOrEmpty(backupPath) || !File.Exists(backupPath))
            {
                result.Message = "未找到 DNS 备份文件";
                return result;
            }
            // A snapshot entry with a blank NameServer is reset to automatic. Otherwise its value
            // is split on commas and spaces into a server list, applied by the interface index
            // saved at backup time.
            string script =
                "$ErrorActionPreference='Stop';" +
                "$snapshot=@(Import-Clixml -LiteralPath '" + CommonUtils.PsQuote(backupPath) + "');" +
                "foreach($i in $snapshot){if([string]::IsNullOrWhiteSpace($i.NameServer)){Set-DnsClientServerAddress -InterfaceIndex $i.InterfaceIndex -ResetServerAddresses -ErrorAction Stop}" +
                "else{$servers=@($i.NameServer -split '[, ]+'|Where-Object {$_});Set-DnsClientServerAddress -InterfaceIndex $i.InterfaceIndex -ServerAddresses $servers -ErrorAction Stop}};" +
                "ipconfig /flushdns|Out-Null";
            var r = ShellRunner.PowerShell(script, 25000);
            result.Success = r.ExitCode == 0;
            result.Message = result.Success
                ? "DNS 已按备份恢复"
                : "DNS 回滚失败：" + (r.Output + r.Error).Trim();
            return result;
        }

        /// <summary>
        /// For example, Wi-Fi and Ethernet become 'Wi-Fi','Ethernet', each escaped by PsQuote. An
        /// empty list gives an empty string, producing @().
        /// </summary>
        private static string PsArray(List<string> values)
        {
            var parts = new List<string>();
            foreach (string v in values) parts.Add("'" + CommonUtils.PsQuote(v) + "'");
            return string.Join(",", parts.ToArray());
        }

        // ── 智能切换（测速 → 取最优 → 自动应用） ──────────────────

        public static SmartSwitchResult SmartSwitch(int samplesPerDomain, int timeoutMs, Action<DnsServerEntry> onProgress)
        {
            var result = new SmartSwitchResult();
            result.Ranking = TestAll(samplesPerDomain, timeoutMs, onProgress);
            // Ranking puts working servers first, so if the head has no positive average, none
            // does.
            if (result.Ranking.Count == 0 || result.Ranking[0].AvgRttMs <= 0)
            {
                result.Success = false;
                result.Message = "没有可用 DNS";
                return result;
            }
            result.Picked = result.Ranking[0];
            // The secondary excludes the primary by IP. It is null when only one server works, and
            // ApplyDns then sets the primary alone.
            result.StablePicked = PickMostStable(result.Ranking, result.Picked);
            string backup = result.StablePicked == null ? null : result.StablePicked.Ip;
            result.Apply = ApplyDns(result.Picked.Ip, backup);
            result.Success = result.Apply.Success;
            // The message is built even when applying failed, with Apply.Message appended.
            result.Message = "主 DNS(最快)：" + result.Picked.Ip
                + " (" + result.Picked.AvgRttMs.ToString("0.0") + "ms)。"
                + (result.StablePicked == null ? "" : "副 DNS(最稳定)：" + result.StablePicked.Ip + "，成功率 " + result.StablePicked.SuccessRate.ToString("0") + "%。")
                + result.Apply.Message;
            return result;
        }

        private static DnsServerEntry PickMostStable(List<DnsServerEntry> list, DnsServerEntry primary)
        {
            DnsServerEntry best = null;
            foreach (var e in list)
            {
                // Skips unavailable servers and the primary; the winner is the entry CompareStable
                // ranks lowest.
                if (e == null || e.AvgRttMs <= 0) continue;
                if (primary != null && e.Ip == primary.Ip) continue;
                if (best == null || CompareStable(e, best) < 0) best = e;
            }
            return best;
        }

        private static int CompareStable(DnsServerEntry a, DnsServerEntry b)
        {
            // Negative means a is more stable. The keys are the higher rounded success rate, then
            // the lower StablePriority, then more samples in the last run, then the lower latency.
            // For example, 99.6% and 100% both round to 100, so priority decides.
            int ar = (int)Math.Round(a.SuccessRate);
            int br = (int)Math.Round(b.SuccessRate);
            if (ar != br) return br.CompareTo(ar);
            int ap = StablePriority(a.Ip);
            int bp = StablePriority(b.Ip);
            if (ap != bp) return ap.CompareTo(bp);
            int aSamples = a.SamplesUsed;
            int bSamples = b.SamplesUsed;
            if (aSamples != bSamples) return bSamples.CompareTo(aSamples);
            return a.AvgRttMs.CompareTo(b.AvgRttMs);
        }

        private static int StablePriority(string ip)
        {
            // Fixed ranks 0 to 7 for specific addresses; any other address, including custom ones,
            // gets 20 and loses ties on success rate to them.
            if (ip == "114.114.114.114") return 0;
            if (ip == "114.114.115.115") return 1;
            if (ip == "119.29.29.29") return 2;
            if (ip == "223.5.5.5") return 3;
            if (ip == "223.6.6.6") return 4;
            if (ip == "180.76.76.76") return 5;
            if (ip == "221.12.33.227" || ip == "221.12.1.227") return 6;
            if (ip == "123.123.123.123" || ip == "123.123.123.124") return 7;
            return 20;
        }

        private static int CompareDns(DnsServerEntry a, DnsServerEntry b)
        {
            // Working servers come before non-working ones, and working servers sort by ascending
            // average. Non-working servers compare equal, and List.Sort is not stable, so their
            // relative order may change.
            bool aOk = a.AvgRttMs > 0;
            bool bOk = b.AvgRttMs > 0;
            if (aOk && !bOk) return -1;
            if (!aOk && bOk) return 1;
            if (!aOk && !bOk) return 0;
            return a.AvgRttMs.CompareTo(b.AvgRttMs);
        }

        // ── DNS 报文构造 ──────────────────────────────────────────

        private static byte[] BuildDnsQuery(string domain)
        {
            // Builds a standard DNS query: a 12-byte header, the name as labels, then the type and
            // class.
            using (var ms = new MemoryStream())
            {
                var rnd = new Random();
                // ID in the range 1 to 65534, written big-endian; QueryDnsRtt matches it against
                // the reply.
                ushort id = (ushort)rnd.Next(1, 65535);
                ms.WriteByte((byte)(id >> 8));      ms.WriteByte((byte)(id & 0xFF));
                // Flags 0x0100 request recursion. One question follows, and the answer, authority
                // and additional counts are zero.
                ms.WriteByte(0x01); ms.WriteByte(0x00);
                ms.WriteByte(0x00); ms.WriteByte(0x01);
                ms.WriteByte(0x00); ms.WriteByte(0x00);
                ms.WriteByte(0x00); ms.WriteByte(0x00);
                ms.WriteByte(0x00); ms.WriteByte(0x00);
                // Each dot-separated label is written as a length byte followed by its ASCII
                // bytes, and the closing zero byte ends the name.
                foreach (string label in domain.Split('.'))
                {
                    byte[] b = Encoding.ASCII.GetBytes(label);
                    ms.WriteByte((byte)b.Length);
                    ms.Write(b, 0, b.Length);
                }
                ms.WriteByte(0x00);
                // Type 1 and class 1 ask for an IPv4 address record in the Internet class.
                ms.WriteByte(0x00); ms.WriteByte(0x01);
                ms.WriteByte(0x00); ms.WriteByte(0x01);
                return ms.ToArray();
            }
        }
    }
}
