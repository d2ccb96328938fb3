/*
 * Detects and repairs common Windows network problems by reading the registry and by running cmd
 * and PowerShell commands through ShellRunner. DetectAll only reads, and returns FixItem records
 * with their evidence. GetManualActions lists advanced actions that are never flagged by
 * detection. ApplyFix sends a key string to one repair routine; most of these write a change, read
 * the setting back, and set Success only when the read-back matches. Some repairs put a backup
 * (usually a file path, sometimes the old value itself) in FixOutcome.BackupPath. ApplyRollback
 * must be given that same FixOutcome together with the matching key to undo the change.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace DraroLio.Services
{
    /// <summary>
    /// 一键修复服务：只修复有明确检测依据的问题。
    /// </summary>
    public static class OneClickFixService
    {
        /// <summary>
        /// One problem or action shown to the user. Key must match a case in ApplyFix for the item
        /// to be applicable; for rollback it must also match a case in ApplyRollback.
        /// </summary>
        public sealed class FixItem
        {
            public string Key;            // 内部标识，apply/rollback 分发用
            public string Title;          // 展示标题
            public string Description;    // 说明
            public bool NeedsAdmin;       // 是否需要管理员权限
            /// <summary>
            /// Set only by the Detect* methods. Items from GetManualActions leave it false, so they
            /// never appear as found problems.
            /// </summary>
            public bool Detected;         // 是否检测到该问题
            public bool IsManualAction;   // 高级操作：不参与“一键智能修复”
            public string Evidence;       // 检测依据（供 UI 展示）
        }

        /// <summary>
        /// Result of an apply or a rollback. It is also the input to ApplyRollback, which reads
        /// BackupPath and RollbackHint from it, so the caller must keep the outcome returned by
        /// ApplyFix.
        /// </summary>
        public sealed class FixOutcome
        {
            public bool Success;
            public string Message;
            /// <summary>
            /// Usually a file path. FixDisableIpv6 stores the previous DisabledComponents value as
            /// text, or "(none)", rather than a path. RollbackDisableIpv6 relies on that form.
            /// </summary>
            public string BackupPath;   // 修复前备份文件（如有）
            /// <summary>
            /// Besides human hints, RunCmd and RunPowerShell put the raw command output here, and
            /// SmartWebFix puts its per-step report here.
            /// </summary>
            public string RollbackHint; // 回滚提示
            /// <summary>
            /// Most repairs set this whenever their command or verification failed, not only on an
            /// access error. It means elevation may help, not that it was the proven cause.
            /// </summary>
            public bool NeedsElevation;
        }

        /// <summary>
        /// Built from the System special folder, for example C:\Windows\System32 gives
        /// C:\Windows\System32\drivers\etc\hosts.
        /// </summary>
        public static string HostsPath
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "drivers", "etc", "hosts"); }
        }

        /// <summary>当前进程是否具有管理员权限。</summary>
        public static bool IsAdmin()
        {
            // Any exception while resolving the identity yields false, so callers treat an unknown
            // identity as non-admin.
            try
            {
                using (WindowsIdentity identity = WindowsIdentity.GetCurrent())
                    return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// 仅基于证据检测常见问题。该方法不执行任何写操作。
        /// </summary>
        public static List<FixItem> DetectAll(string adapterAlias)
        {
            // Runs five detectors one after another; each starts at least one external command. At
            // their configured timeouts (6, 8, 8, 8 and 12 seconds) a worst case is about 42
            // seconds, so the call should not run on a UI thread.
            return new List<FixItem> {
                DetectProxy(),
                DetectDns(adapterAlias),
                DetectMtu(),
                DetectTime(),
                DetectAdapterPower()
            };
        }

        /// <summary>
        /// Builds a new catalogue on every call. Every entry has IsManualAction set and Detected
        /// false. Each Key is handled by ApplyFix; only "hosts" and "disableipv6" also have a
        /// rollback case. Only "renew" and "flushdns" are marked as not needing admin.
        /// </summary>
        public static List<FixItem> GetManualActions()
        {
            return new List<FixItem> {
                new FixItem {
                    Key = "hosts", Title = "备份并清理 hosts（高级）",
                    Description = "会先备份再清空所有有效映射。企业内网或开发环境可能依赖 hosts，请确认记录确实异常后再使用。",
                    NeedsAdmin = true, IsManualAction = true,
                    Evidence = "该动作不会再根据任意 hosts 记录自动推荐。"
                },
                new FixItem {
                    Key = "renew", Title = "释放/更新 IP 地址",
                    Description = "重新向光猫/路由器获取 IP，适合 IP 异常、网关异常。",
                    NeedsAdmin = false, IsManualAction = true, Evidence = "执行 ipconfig /release 和 ipconfig /renew。"
                },
                new FixItem {
                    Key = "flushdns", Title = "清除 DNS 缓存",
                    Description = "清除本机域名缓存，适合网页解析异常。",
                    NeedsAdmin = false, IsManualAction = true, Evidence = "执行 ipconfig /flushdns。"
                },
                new FixItem {
                    Key = "arpcache", Title = "清除 ARP 缓存",
                    Description = "清除本机网关 MAC 缓存，适合怀疑网关缓存异常时使用。",
                    NeedsAdmin = true, IsManualAction = true, Evidence = "执行 arp -d *。"
                },
                new FixItem {
                    Key = "winsock", Title = "重置 Winsock/TCP-IP",
                    Description = "重置网络协议栈，适合常规修复无效时使用，通常需要重启。",
                    NeedsAdmin = true, IsManualAction = true, Evidence = "执行 netsh winsock reset 和 netsh int ip reset。"
                },
                new FixItem {
                    Key = "wlanservice", Title = "重启 WLAN 服务",
                    Description = "Wi-Fi 列表异常或无线开关异常时使用，会短暂影响无线连接。",
                    NeedsAdmin = true, IsManualAction = true, Evidence = "重启 WlanSvc 服务。"
                },
                new FixItem {
                    Key = "smartweb", Title = "组合修复上网异常",
                    Description = "依次刷新 IP、清 DNS、关闭代理、重置 Winsock。",
                    NeedsAdmin = true, IsManualAction = true, Evidence = "组合执行多条网络修复命令。"
                },
                new FixItem {
                    Key = "netshare", Title = "开启网络发现和文件共享",
                    Description = "启用 Windows 网络发现和文件打印机共享，适合局域网共享异常。",
                    NeedsAdmin = true, IsManualAction = true, Evidence = "Enable-NetFirewallRule 网络发现/文件共享。"
                },
                new FixItem {
                    Key = "tcpipstack", Title = "重置 TCP/IP 协议栈",
                    Description = "重置 TCP/IP 协议栈，适合常规修复无效的复杂网络异常，需重启生效。",
                    NeedsAdmin = true, IsManualAction = true, Evidence = "netsh int ip reset。"
                },
                new FixItem {
                    Key = "disableipv6", Title = "关闭 IPv6 协议（高级）",
                    Description = "适合 IPv6 路由异常导致部分网站慢/打不开，写入后需重启电脑生效，可回滚。",
                    NeedsAdmin = true, IsManualAction = true, Evidence = "注册表 Tcpip6\\Parameters\\DisabledComponents=255，原值自动备份。"
                },
                new FixItem {
                    Key = "tcpautotune", Title = "恢复 TCP 接收窗口自动调优",
                    Description = "千兆宽带下载只有几 MB/s 的经典根因。把被改坏的自动调优恢复为 normal，立即生效无需重启。",
                    NeedsAdmin = true, IsManualAction = true, Evidence = "netsh int tcp set global autotuninglevel=normal，修复后回读验证。"
                },
                new FixItem {
                    Key = "dnsauto", Title = "DNS 恢复自动获取",
                    Description = "清除手工/软件设置的静态 DNS，恢复由光猫 DHCP 自动分配，适合 DNS 被改错导致的解析异常。",
                    NeedsAdmin = true, IsManualAction = true, Evidence = "Set-DnsClientServerAddress -ResetServerAddresses + 清 DNS 缓存，回读验证。"
                },
                new FixItem {
                    Key = "adapterreset", Title = "复位网卡（禁用再启用）",
                    Description = "网卡假死、IP 冲突残留、协商异常时使用。会断网 3-5 秒，完成后回读验证网卡已恢复连接。",
                    NeedsAdmin = true, IsManualAction = true, Evidence = "Disable-NetAdapter → 2 秒 → Enable-NetAdapter，回读 Status=Up。"
                },
                new FixItem {
                    Key = "liverescue", Title = "直播卡顿急救（组合）",
                    Description = "清除 DNS 缓存 + 恢复 TCP 自动调优 + 直播域名解析回读验证，适合直播起播慢、频繁转圈。只做无害操作。",
                    NeedsAdmin = true, IsManualAction = true, Evidence = "ipconfig /flushdns + autotuninglevel=normal + Resolve-DnsName 回读，三步各自验证。"
                },
                new FixItem {
                    Key = "gamestability", Title = "游戏稳定性优化（本机）",
                    Description = "切换高性能电源计划 + 清除 DNS 缓存，减少本机调度抖动，适合游戏延迟抖动、操作不跟手。原电源计划自动备份可回滚。",
                    NeedsAdmin = true, IsManualAction = true, Evidence = "powercfg 切换前备份原 GUID → setactive SCHEME_MIN → 回读验证；ipconfig /flushdns。"
                },
                new FixItem {
                    Key = "restoreadapterpower", Title = "恢复最近一次网卡电源配置",
                    Description = "从最近的自动备份恢复网卡省电设置，适合从专项结果直接修复后需要撤销。",
                    NeedsAdmin = true, IsManualAction = true, Evidence = "读取 Backups 目录中最新的 adapter_power 备份并验证恢复结果。"
                }
            };
        }

        /// <summary>应用单个修复项。</summary>
        public static FixOutcome ApplyFix(string key, string adapterAlias)
        {
            // The adapterAlias argument matters only for dnsauto, adapterreset, smartweb and
            // adapterpower; the other cases ignore it. An unknown key returns a failed outcome
            // instead of throwing.
            switch (key)
            {
                case "hosts":       return FixHosts();
                case "proxy":       return FixProxy();
                case "dnsunicom":   return FixDnsSmart();
                case "mtu":         return FixMtu();
                case "timesync":    return FixTimeSync();
                // cmd's "&" runs renew after release whether or not release succeeded. The long
                // timeout leaves time for the renew to wait on DHCP.
                case "renew":       return RunCmd("ipconfig /release & ipconfig /renew", "已释放并重新获取 IP", 45000);
                case "flushdns":    return RunCmd("ipconfig /flushdns", "DNS 缓存已清除", 10000);
                case "arpcache":    return RunCmd("arp -d *", "ARP 缓存已清除", 10000);
                case "winsock":     return FixWinsock();
                case "wlanservice": return FixWlanService();
                case "disableipv6": return FixDisableIpv6();
                case "restoreadapterpower": return RestoreLatestAdapterPower();
                case "tcpautotune": return FixTcpAutotune();
                case "dnsauto":     return FixDnsAuto(adapterAlias);
                case "adapterreset": return FixAdapterReset(adapterAlias);
                case "liverescue":  return FixLiveRescue();
                case "gamestability": return FixGameStability();
                case "smartweb":  return SmartWebFix(adapterAlias);
                // The Stop preference and -ErrorAction Stop make a failing rule group end the
                // script with a non-zero exit, which RunPowerShell reports as failure.
                case "netshare":  return RunPowerShell("$ErrorActionPreference='Stop';Enable-NetFirewallRule -DisplayGroup 'Network Discovery' -ErrorAction Stop;Enable-NetFirewallRule -DisplayGroup 'File and Printer Sharing' -ErrorAction Stop", "网络发现和文件共享防火墙规则已启用", 15000);
                case "tcpipstack":   return RunCmd("netsh int ip reset", "TCP/IP 协议栈已重置，需重启生效", 15000);
                case "adapterpower": return FixAdapterPower(adapterAlias);
                default: return new FixOutcome { Success = false, Message = "未知修复项：" + key };
            }
        }

        /// <summary>回滚已应用的修复项（仅限有备份的操作）。</summary>
        public static FixOutcome ApplyRollback(string key, FixOutcome original, string adapterAlias)
        {
            // Checked before dispatch because every rollback reads original.BackupPath or
            // original.RollbackHint.
            if (original == null) return new FixOutcome { Success = false, Message = "缺少原修复信息，无法回滚" };

            // Only six keys can roll back, and each uses the data saved by its own apply routine.
            // For any other key the original hint is passed on so the user can undo by hand.
            switch (key)
            {
                case "hosts":     return RollbackHosts(original);
                case "proxy":     return RollbackProxy(original);
                case "dnsunicom": return RollbackDns(original);
                case "mtu":       return RollbackMtu(original);
                case "disableipv6": return RollbackDisableIpv6(original);
                case "adapterpower": return RollbackAdapterPower(original);
                default:
                    return new FixOutcome {
                        Success = false,
                        Message = key + " 不支持自动回滚",
                        RollbackHint = original.RollbackHint
                    };
            }
        }

        // ---------- 检测 ----------

        private static FixItem DetectProxy()
        {
            // NeedsAdmin is true because the repair also resets the machine-wide WinHTTP proxy,
            // not only the per-user setting.
            FixItem item = new FixItem { Key = "proxy", Title = "关闭残留代理", Description = "关闭系统代理和 WinHTTP 代理，适合代理/VPN 退出后网页异常。", NeedsAdmin = true };
            try
            {
                bool enabled = false;
                string server = "";
                // Per-user proxy settings. A missing key leaves enabled false and server empty, so
                // only WinHTTP can trigger detection.
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey("Software\\Microsoft\\Windows\\CurrentVersion\\Internet Settings"))
                {
                    if (key != null)
                    {
                        object v = key.GetValue("ProxyEnable");
                        // Any non-zero ProxyEnable counts as on; a missing value counts as off.
                        enabled = v != null && Convert.ToInt32(v) != 0;
                        server = Convert.ToString(key.GetValue("ProxyServer")) ?? "";
                    }
                }
                // winhttp
                CommandResult wp = ShellRunner.Cmd("netsh winhttp show proxy", 6000);
                // Stdout and stderr are searched together, because netsh may print its report on
                // either stream.
                string txt = (wp.Output ?? "") + (wp.Error ?? "");
                bool winhttpSet = (txt.Trim().Length > 0 || wp.ExitCode == 0) &&
                    txt.IndexOf("Direct access", StringComparison.OrdinalIgnoreCase) < 0 &&
                    txt.IndexOf("直接访问", StringComparison.Ordinal) < 0 &&
                    (txt.IndexOf("Proxy", StringComparison.OrdinalIgnoreCase) >= 0 ||
                     txt.IndexOf("代理服务器", StringComparison.Ordinal) >= 0);
                // Either a user proxy or a WinHTTP proxy is enough. The raw netsh text goes into
                // Evidence so the user can see why.
                item.Detected = enabled || winhttpSet;
                item.Evidence = "系统代理：" + (enabled ? "开启 " + server : "未开启") +
                                "\r\nWinHTTP：\r\n" + txt;
            }
            catch (Exception ex) { item.Evidence = "检测失败：" + ex.Message; }
            return item;
        }

        /// <summary>
        /// Public and readonly, but only the array reference is fixed; its elements can still be
        /// changed by any caller. Here it is used only in the evidence text.
        /// </summary>
        public static readonly string[] StableDnsFallback = new string[] { "114.114.114.114", "114.114.115.115" };

        private static FixItem DetectDns(string adapterAlias)
        {
            FixItem item = new FixItem { Key = "dnsunicom", Title = "DNS 智能优化", Description = "自动测速后将主 DNS 设置为最快项、副 DNS 设置为最稳定项，并清除 DNS 缓存。", NeedsAdmin = true };
            // Lists each IPv4 interface that has at least one DNS server, with its alias and
            // addresses.
            CommandResult r = ShellRunner.PowerShell("Get-DnsClientServerAddress -AddressFamily IPv4 | Where-Object {$_.ServerAddresses.Count -gt 0} | Select-Object InterfaceAlias,ServerAddresses | Format-List", 8000);
            string txt = (r.Output ?? "") + (r.Error ?? "");
            // Detected is true only when the query printed nothing on either stream, meaning no
            // interface reported an IPv4 DNS server.
            item.Detected = string.IsNullOrWhiteSpace(txt);
            item.Evidence = "当前 DNS：\r\n" + txt.Trim() + "\r\n策略：主 DNS 取本轮测速最快，副 DNS 取成功率最高且更稳定的 DNS。稳定兜底：" + string.Join(", ", StableDnsFallback);
            return item;
        }

        private static FixItem DetectMtu()
        {
            FixItem item = new FixItem { Key = "mtu", Title = "恢复常规 MTU", Description = "只将 MTU 异常的物理 IPv4 网卡恢复为 1500；正常的 1492/1500 和虚拟网卡不会修改。", NeedsAdmin = true };
            // First collects the ifIndex of hardware adapters, so virtual adapters are skipped. It
            // then keeps connected IPv4 interfaces whose MTU is neither 1500 nor 1492. For
            // example, an adapter at 1400 is listed and one at 1492 is not. FixMtu uses the same
            // filter.
            CommandResult r = ShellRunner.PowerShell("$physical=@(Get-NetAdapter -ErrorAction Stop|Where-Object {$_.HardwareInterface}|ForEach-Object {$_.ifIndex});Get-NetIPInterface -AddressFamily IPv4|Where-Object {$_.ConnectionState -eq 'Connected' -and $physical -contains $_.InterfaceIndex -and $_.NlMtu -ne 1500 -and $_.NlMtu -ne 1492}|Select-Object InterfaceAlias,NlMtu|Format-Table -AutoSize", 8000);
            string txt = (r.Output ?? "") + (r.Error ?? "");
            // Needs exit 0 and something on stdout; an error message alone on stderr does not mark
            // the item detected.
            item.Detected = r.ExitCode == 0 && !string.IsNullOrWhiteSpace(r.Output);
            item.Evidence = txt.Trim();
            return item;
        }

        private static FixItem DetectTime()
        {
            FixItem item = new FixItem { Key = "timesync", Title = "校准系统时间", Description = "证书错误、登录失败时可校准 Windows 时间。", NeedsAdmin = true };
            CommandResult r = ShellRunner.Cmd("w32tm /query /status", 8000);
            string txt = (r.Output ?? "") + (r.Error ?? "");
            // Any non-zero exit, such as the time service not running, counts as detected, as does
            // a "not synchronized" message in English or Chinese.
            item.Detected = r.ExitCode != 0 ||
                            txt.IndexOf("not synchronized", StringComparison.OrdinalIgnoreCase) >= 0 ||
                            txt.IndexOf("未同步", StringComparison.Ordinal) >= 0;
            item.Evidence = txt.Trim();
            return item;
        }

        private static FixItem DetectAdapterPower()
        {
            FixItem item = new FixItem { Key = "adapterpower", Title = "关闭网卡省电断开", Description = "关闭活动物理网卡中可能导致睡眠/唤醒后断网的省电选项，不修改网络唤醒和协议卸载功能。", NeedsAdmin = true };
            // Prints one Name=…|AllowTurnOff=…|DeviceSleep=…|SelectiveSuspend=… line per up
            // hardware adapter that exposes power management.
            // CommonUtils.HasEnabledAdapterPowerRisk interprets those lines.
            string ps = "$ErrorActionPreference='SilentlyContinue';Get-NetAdapter|Where-Object {$_.Status -eq 'Up' -and $_.HardwareInterface}|ForEach-Object {$a=$_;$pm=$a|Get-NetAdapterPowerManagement -ErrorAction SilentlyContinue;if($null -ne $pm){Write-Output ('Name='+$a.Name+'|AllowTurnOff='+$pm.AllowComputerToTurnOffDevice+'|DeviceSleep='+$pm.DeviceSleepOnDisconnect+'|SelectiveSuspend='+$pm.SelectiveSuspend)}}";
            CommandResult r = ShellRunner.PowerShell(ps, 12000);
            item.Detected = r.ExitCode == 0 && CommonUtils.HasEnabledAdapterPowerRisk(r.Output);
            // String concatenation treats a null Output or Error as empty, so no null guard is
            // needed here.
            item.Evidence = (r.Output + r.Error).Trim();
            return item;
        }

        // ---------- 修复实现 ----------

        private static FixOutcome FixHosts()
        {
            try
            {
                // Returns before any backup is made, so a missing hosts file yields no BackupPath.
                if (!File.Exists(HostsPath)) return new FixOutcome { Success = false, Message = "hosts 文件不存在" };
                // The backup sits next to hosts with a second-resolution timestamp suffix. Two
                // runs in the same second overwrite the same backup, because Copy is called with
                // overwrite set to true.
                string backup = HostsPath + ".unicombackup_" + DateTime.Now.ToString("yyyyMMdd_HHmmss");
                File.Copy(HostsPath, backup, true);
                // The new content is only comment lines, including the localhost entries. After
                // this step the file has no active mapping at all.
                StringBuilder sb = new StringBuilder();
                sb.AppendLine("# Restored by DraroLio");
                sb.AppendLine("# Original file backed up to: " + backup);
                sb.AppendLine("# 127.0.0.1       localhost");
                sb.AppendLine("# ::1             localhost");
                File.WriteAllText(HostsPath, sb.ToString(), Encoding.UTF8);
                // 回读验证：确认文件可读、内容已是默认模板
                bool verified = false;
                string verifyInfo = "未读取到验证结果";
                try
                {
                    // Reads the file back from disk to confirm what was actually written, not what
                    // was meant to be written.
                    string after = File.ReadAllText(HostsPath, Encoding.UTF8);
                    bool hasMarker = after.IndexOf("# Restored by DraroLio", StringComparison.Ordinal) >= 0;
                    // The commented template lines satisfy both localhost checks, because IndexOf
                    // searches the whole text, comments included.
                    bool hasLocalhostV4 = after.IndexOf("127.0.0.1", StringComparison.Ordinal) >= 0;
                    bool hasLocalhostV6 = after.IndexOf("::1", StringComparison.Ordinal) >= 0;
                    int leftEnabled = 0;
                    // Counts lines that are not blank, not comments, and not localhost entries.
                    // The template gives 0; any other active mapping left in the file fails the
                    // check.
                    foreach (string line in after.Split('\n'))
                    {
                        string ln = line.Trim();
                        if (ln.Length == 0 || ln.StartsWith("#")) continue;
                        if (ln.StartsWith("127.0.0.1") || ln.StartsWith("::1")) continue;
                        leftEnabled++;
                    }
                    verified = hasMarker && hasLocalhostV4 && hasLocalhostV6 && leftEnabled == 0;
                    verifyInfo = "已写入=" + hasMarker + " 有 v4=" + hasLocalhostV4 + " 有 v6=" + hasLocalhostV6 + " 残留非注释行=" + leftEnabled;
                }
                catch (Exception ve) { verifyInfo = "回读 hosts 失败：" + ve.Message; }
                // BackupPath is returned even when verification fails, so a partly written hosts
                // file can still be rolled back from it.
                return new FixOutcome {
                    Success = verified,
                    Message = verified ? "hosts 已恢复为默认注释状态并回读验证" : "hosts 写入后验证未通过：" + verifyInfo,
                    BackupPath = backup,
                    RollbackHint = "将备份文件复制回 hosts 即可回滚：" + backup
                };
            }
            catch (UnauthorizedAccessException)
            {
                return new FixOutcome { Success = false, NeedsElevation = true, Message = "需要管理员权限写入 hosts" };
            }
            catch (Exception ex) { return new FixOutcome { Success = false, Message = ex.Message }; }
        }

        /// <summary>
        /// Snapshot of the proxy state, saved as JSON by FixProxy and read back by RollbackProxy.
        /// It needs public fields and the implicit parameterless constructor for
        /// JavaScriptSerializer. Each *Exists flag separates a missing value from an empty or zero
        /// one, so a rollback can delete a value rather than write a default.
        /// </summary>
        private sealed class ProxyBackup
        {
            public bool ProxyEnableExists;
            public int ProxyEnable;
            public bool ProxyServerExists;
            public string ProxyServer;
            public bool AutoConfigUrlExists;
            public string AutoConfigUrl;
            public bool WinHttpSettingsExists;
            /// <summary>
            /// The WinHttpSettings binary value is stored as Base64 so it can be held in JSON.
            /// </summary>
            public string WinHttpSettingsBase64;
        }

        /// <summary>
        /// Throws if the per-user Internet Settings key cannot be opened. A missing machine
        /// Connections key is simply recorded as "no WinHttpSettings value".
        /// </summary>
        private static ProxyBackup CaptureProxyBackup(string regPath)
        {
            ProxyBackup backup = new ProxyBackup();
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(regPath, false))
            {
                if (key == null) throw new InvalidOperationException("无法读取系统代理注册表项");
                object enable = key.GetValue("ProxyEnable");
                object server = key.GetValue("ProxyServer");
                object autoConfig = key.GetValue("AutoConfigURL");
                backup.ProxyEnableExists = enable != null;
                backup.ProxyEnable = enable == null ? 0 : Convert.ToInt32(enable);
                backup.ProxyServerExists = server != null;
                backup.ProxyServer = server == null ? "" : Convert.ToString(server);
                backup.AutoConfigUrlExists = autoConfig != null;
                backup.AutoConfigUrl = autoConfig == null ? "" : Convert.ToString(autoConfig);
            }
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Internet Settings\Connections", false))
            {
                object value = key == null ? null : key.GetValue("WinHttpSettings");
                byte[] bytes = value as byte[];
                backup.WinHttpSettingsExists = bytes != null;
                backup.WinHttpSettingsBase64 = bytes == null ? "" : Convert.ToBase64String(bytes);
            }
            return backup;
        }

        /// <summary>
        /// Captures the current state again and compares every field with the expected snapshot.
        /// Any exception during capture counts as a mismatch. Used only after a rollback has been
        /// written.
        /// </summary>
        private static bool ProxyBackupMatches(string regPath, ProxyBackup expected)
        {
            try
            {
                ProxyBackup actual = CaptureProxyBackup(regPath);
                return actual.ProxyEnableExists == expected.ProxyEnableExists && actual.ProxyEnable == expected.ProxyEnable &&
                       actual.ProxyServerExists == expected.ProxyServerExists && actual.ProxyServer == expected.ProxyServer &&
                       actual.AutoConfigUrlExists == expected.AutoConfigUrlExists && actual.AutoConfigUrl == expected.AutoConfigUrl &&
                       actual.WinHttpSettingsExists == expected.WinHttpSettingsExists && actual.WinHttpSettingsBase64 == expected.WinHttpSettingsBase64;
            }
            catch { return false; }
        }

        /// <summary>
        /// True only when ProxyEnable is 0 (a missing value defaults to 0) and both ProxyServer and
        /// AutoConfigURL are absent. This is the exact state FixProxy writes.
        /// </summary>
        private static bool IsUserProxyDisabled(string regPath)
        {
            try
            {
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(regPath, false))
                {
                    if (key == null) return false;
                    object raw = key.GetValue("ProxyEnable", 0);
                    return Convert.ToInt32(raw) == 0 && key.GetValue("ProxyServer") == null && key.GetValue("AutoConfigURL") == null;
                }
            }
            catch { return false; }
        }

        /// <summary>
        /// The opposite of the detection test: requires exit 0 and an explicit "direct access"
        /// phrase, so unreadable output counts as not direct.
        /// </summary>
        private static bool IsWinHttpDirect()
        {
            CommandResult result = ShellRunner.Cmd("netsh winhttp show proxy", 8000);
            if (result.ExitCode != 0) return false;
            string output = (result.Output ?? "") + (result.Error ?? "");
            return output.IndexOf("Direct access", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   output.IndexOf("直接访问", StringComparison.Ordinal) >= 0;
        }

        /// <summary>
        /// Compiles a small P/Invoke wrapper for wininet's InternetSetOption and calls it twice,
        /// with a null handle and two option codes, so running programs notice the registry change.
        /// The script exits 1 if either call returns false, so ExitCode 0 means both calls
        /// succeeded.
        /// </summary>
        private static CommandResult NotifyProxyChanged()
        {
            return ShellRunner.PowerShell("Add-Type -TypeDefinition 'using System;using System.Runtime.InteropServices;public class W{[DllImport(\"wininet.dll\",SetLastError=true)]public static extern bool InternetSetOption(IntPtr h,int o,IntPtr b,int l);}';if(-not [W]::InternetSetOption([IntPtr]::Zero,39,[IntPtr]::Zero,0)){exit 1};if(-not [W]::InternetSetOption([IntPtr]::Zero,37,[IntPtr]::Zero,0)){exit 1}", 8000);
        }

        private static void RestoreRegistryValue(RegistryKey key, string name, bool exists, object value, RegistryValueKind kind)
        {
            // DeleteValue with throwOnMissingValue false makes restoring an absent value a no-op
            // when it is already gone.
            if (exists) key.SetValue(name, value, kind);
            else key.DeleteValue(name, false);
        }

        /// <summary>
        /// The JSON backup is written before any registry change. If a later step throws, the catch
        /// still returns backupPath, so a partial change can be rolled back.
        /// </summary>
        private static FixOutcome FixProxy()
        {
            string backupPath = "";
            try
            {
                string regPath = @"Software\Microsoft\Windows\CurrentVersion\Internet Settings";
                ProxyBackup backup = CaptureProxyBackup(regPath);
                backupPath = CommonUtils.CreateBackupPath("proxy", ".json");
                // UTF8Encoding(true) writes a byte-order mark; RollbackProxy reads the file with
                // Encoding.UTF8, which accepts it.
                File.WriteAllText(backupPath, new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(backup), new UTF8Encoding(true));
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(regPath, true))
                {
                    if (key == null) throw new InvalidOperationException("无法打开系统代理注册表项");
                    // ProxyEnable is set to 0 rather than deleted, while the server and PAC values
                    // are removed. This matches what IsUserProxyDisabled checks.
                    key.SetValue("ProxyEnable", 0, RegistryValueKind.DWord);
                    key.DeleteValue("ProxyServer", false);
                    key.DeleteValue("AutoConfigURL", false);
                }
                // Resetting WinHTTP writes machine-wide settings. When this fails, localWinHttp is
                // false, which also sets NeedsElevation.
                CommandResult winhttp = ShellRunner.Cmd("netsh winhttp reset proxy", 8000);
                CommandResult notify = NotifyProxyChanged();
                bool userDisabled = IsUserProxyDisabled(regPath);
                bool localWinHttp = winhttp.ExitCode == 0 && IsWinHttpDirect();
                // Success needs all three: the user proxy read back as off, WinHTTP reported
                // direct, and the change notification accepted.
                bool verified = userDisabled && localWinHttp && notify.ExitCode == 0;
                return new FixOutcome {
                    Success = verified,
                    NeedsElevation = !localWinHttp,
                    Message = verified ? "系统代理和 WinHTTP 代理已关闭并验证" : "代理修改未完全生效：用户代理=" + (userDisabled ? "已关闭" : "失败") + "，WinHTTP=" + (localWinHttp ? "已关闭" : "失败") + "，通知=" + notify.ExitCode,
                    BackupPath = backupPath,
                    RollbackHint = "已保存用户代理和 WinHTTP 原始配置，可从此备份精确回滚。"
                };
            }
            catch (Exception ex) { return new FixOutcome { Success = false, Message = ex.Message, BackupPath = backupPath }; }
        }

        private static FixOutcome FixDnsSmart()
        {
            // DnsOptimizerService.SmartSwitch does the speed testing and applying. This method
            // only checks the result and verifies it afterwards.
            DnsOptimizerService.SmartSwitchResult result = DnsOptimizerService.SmartSwitch(2, 1800, null);
            string chosenPrimary = result.Picked == null ? "" : result.Picked.Ip;
            string chosenSecondary = result.StablePicked == null ? "" : result.StablePicked.Ip;
            // 应用后回读 DNS：验证所有被改的适配器确实生效且 primary 匹配
            string verifyState = "未做回读验证";
            bool verifyPass = false;
            // The read-back runs only if the switch succeeded, a primary was chosen, and at least
            // one adapter was changed. Otherwise verifyPass stays false and the whole repair
            // reports failure.
            if (result.Success && result.Apply != null && !string.IsNullOrEmpty(chosenPrimary) && result.Apply.AppliedAdapters != null && result.Apply.AppliedAdapters.Count > 0)
            {
                // Builds a PowerShell array literal from the changed adapter names, each escaped
                // with CommonUtils.PsQuote. For example, Ethernet and Wi-Fi give
                // @('Ethernet','Wi-Fi').
                StringBuilder aliasLits = new StringBuilder("@(");
                for (int i = 0; i < result.Apply.AppliedAdapters.Count; i++)
                {
                    if (i > 0) aliasLits.Append(",");
                    aliasLits.Append("'").Append(CommonUtils.PsQuote(result.Apply.AppliedAdapters[i])).Append("'");
                }
                aliasLits.Append(")");
                // Every alias is read in its own try block, so one missing adapter becomes an
                // 'ERROR:' row instead of aborting the whole script. The C# side counts those rows
                // separately. The rows go to ConvertTo-Json whole, so one adapter is still a list.
                string readScript = "$ErrorActionPreference='Stop';"
                    + "$aliases=" + aliasLits.ToString() + ";"
                    + "$results=@();"
                    + "foreach($a in $aliases){"
                    + "try{$s=Get-DnsClientServerAddress -InterfaceAlias $a -AddressFamily IPv4 -ErrorAction Stop;"
                    + "$primary='';if($null -ne $s.ServerAddresses -and $s.ServerAddresses.Count -gt 0){$primary=[string]$s.ServerAddresses[0]};"
                    + "$results+=[pscustomobject]@{Alias=$a;Primary=$primary}}"
                    + "catch{$results+=[pscustomobject]@{Alias=$a;Primary='ERROR:'+$_.Exception.Message}}"
                    + "};ConvertTo-Json -InputObject $results -Compress";
                CommandResult verifyCmd = ShellRunner.PowerShell(readScript, 15000);
                if (verifyCmd.ExitCode == 0 && !string.IsNullOrWhiteSpace(verifyCmd.Output))
                {
                    try
                    {
                        // Expects a JSON array of objects with Alias and Primary keys. Any other
                        // shape throws and is reported by the catch below.
                        System.Collections.Generic.List<System.Collections.Generic.Dictionary<string, object>> rows = new System.Web.Script.Serialization.JavaScriptSerializer().Deserialize<System.Collections.Generic.List<System.Collections.Generic.Dictionary<string, object>>>(verifyCmd.Output);
                        int allMatched = 0;
                        int total = 0;
                        int errCount = 0;
                        StringBuilder sb = new StringBuilder();
                        foreach (System.Collections.Generic.Dictionary<string, object> row in rows)
                        {
                            string a = Convert.ToString(row["Alias"]);
                            string pri = Convert.ToString(row["Primary"]);
                            // A row whose Primary starts with "ERROR:" stands for an adapter the
                            // script could not read. It is counted apart and never compared with
                            // the chosen primary.
                            if (pri.StartsWith("ERROR:"))
                            {
                                errCount++;
                                sb.Append(a).Append("=").Append(pri).Append("; ");
                                continue;
                            }
                            total++;
                            if (pri == chosenPrimary) { allMatched++; sb.Append(a).Append("=").Append(pri).Append("✓; "); }
                            else { sb.Append(a).Append("=").Append(pri).Append("(期望 ").Append(chosenPrimary).Append(")✗; "); }
                        }
                        // Passes only with no error rows, at least one readable row, and every
                        // readable primary equal to the chosen one. For example, two adapters with
                        // one match and one error row give errCount 1, so the check fails.
                        verifyPass = (errCount == 0 && total > 0 && allMatched == total);
                        verifyState = "回读 " + total + " 张网卡，全部匹配=" + allMatched + "，错误=" + errCount + " | " + sb.ToString().Trim();
                    }
                    catch (Exception je)
                    {
                        // Only the first 200 characters of the raw output are kept, which keeps
                        // the message short.
                        verifyState = "回读结果解析失败：" + je.Message + " raw=" + verifyCmd.Output.Substring(0, Math.Min(200, verifyCmd.Output.Length));
                    }
                }
                else
                {
                    verifyState = "回读 DNS 命令失败 ExitCode=" + verifyCmd.ExitCode + " " + (verifyCmd.Error ?? verifyCmd.Output ?? "").Trim();
                }
            }
            // result.Picked is checked again here, so a success reported without a chosen server
            // still fails.
            bool finalVerified = (result.Success && result.Picked != null && verifyPass);
            return new FixOutcome
            {
                Success = finalVerified,
                NeedsElevation = !finalVerified,
                Message = finalVerified
                    ? "DNS 已智能优化：主 DNS " + chosenPrimary + (chosenSecondary == "" ? "" : " / 副 DNS " + chosenSecondary) + " 并已回读 " + (result.Apply == null || result.Apply.AppliedAdapters == null ? "0" : result.Apply.AppliedAdapters.Count.ToString()) + " 张网卡确认生效"
                    : "DNS 智能优化未完全成功：切换=" + result.Message + "；回读验证：" + verifyState,
                BackupPath = result.Apply == null ? "" : result.Apply.BackupPath,
                RollbackHint = result.Message
            };
        }

        private static FixOutcome FixMtu()
        {
            // The backup path is chosen before the script runs. The script itself writes the
            // Clixml snapshot, and RollbackMtu later imports that file.
            string backupPath = CommonUtils.CreateBackupPath("mtu", ".xml");
            // Uses the same target filter as DetectMtu and exports only those interfaces before
            // changing them. It sets each one to 1500, reads each back, and throws on any
            // mismatch; the Stop preference turns that into a non-zero exit. With no targets the
            // snapshot is empty and the script prints CHANGED=0.
            string ps = "$ErrorActionPreference='Stop';$physical=@(Get-NetAdapter -ErrorAction Stop|Where-Object {$_.HardwareInterface}|ForEach-Object {$_.ifIndex});$targets=@(Get-NetIPInterface -AddressFamily IPv4|Where-Object {$_.ConnectionState -eq 'Connected' -and $physical -contains $_.InterfaceIndex -and $_.NlMtu -ne 1500 -and $_.NlMtu -ne 1492});$targets|Select-Object InterfaceIndex,InterfaceAlias,NlMtu|Export-Clixml -LiteralPath '" + CommonUtils.PsQuote(backupPath) + "';foreach($i in $targets){Set-NetIPInterface -InterfaceIndex $i.InterfaceIndex -AddressFamily IPv4 -NlMtu 1500 -ErrorAction Stop};foreach($i in $targets){$v=(Get-NetIPInterface -InterfaceIndex $i.InterfaceIndex -AddressFamily IPv4 -ErrorAction Stop).NlMtu;if($v -ne 1500){throw ('MTU 验证失败: '+$i.InterfaceAlias)}};Write-Output ('CHANGED='+$targets.Count)";
            CommandResult r = ShellRunner.PowerShell(ps, 20000);
            bool ok = r.ExitCode == 0;
            return new FixOutcome {
                Success = ok, NeedsElevation = !ok,
                Message = ok ? ((r.Output ?? "").IndexOf("CHANGED=0", StringComparison.OrdinalIgnoreCase) >= 0 ? "未发现需要修复的 MTU，未修改任何网卡" : "异常 MTU 已修正为 1500 并验证，正常的 1492/1500 未修改") : "MTU 修改或验证失败：" + (r.Output + r.Error).Trim(),
                BackupPath = backupPath,
                RollbackHint = "仅备份和修改了 MTU 异常的活动接口。"
            };
        }

        private static FixOutcome FixAdapterPower(string adapterAlias)
        {
            string backupPath = CommonUtils.CreateBackupPath("adapter_power", ".xml");
            // A blank alias applies the repair to every up hardware adapter; otherwise only the
            // adapter whose Name equals the escaped alias is targeted.
            string filter = string.IsNullOrWhiteSpace(adapterAlias) ? "" : " -and $_.Name -eq '" + CommonUtils.PsQuote(adapterAlias) + "'";
            // For each target, the script records the WMI MSPower_DeviceEnable flag (matched by an
            // InstanceName that starts with PnPDeviceID_, stored as 'True', 'False', or '' when
            // not found) plus DeviceSleep and SelectiveSuspend. It exports this snapshot before
            // any write. It then turns off only the settings that were on, counting each change,
            // waits 2 seconds if anything changed, and throws if a read-back still shows any of
            // them enabled.
            string ps = "$ErrorActionPreference='Stop';$targets=@(Get-NetAdapter -ErrorAction Stop|Where-Object {$_.Status -eq 'Up' -and $_.HardwareInterface" + filter + "});if($targets.Count -eq 0){throw '未发现活动物理网卡'};$snapshot=@();foreach($a in $targets){$pm=$a|Get-NetAdapterPowerManagement -ErrorAction Stop;$dev=Get-CimInstance -Namespace root/wmi -ClassName MSPower_DeviceEnable -ErrorAction SilentlyContinue|Where-Object {$_.InstanceName -like ($a.PnPDeviceID+'_*')}|Select-Object -First 1;$devicePower=if($null -eq $dev){''}else{[string]$dev.Enable};$snapshot+=[pscustomobject]@{Name=$a.Name;PnPDeviceID=$a.PnPDeviceID;DevicePower=$devicePower;AllowTurnOff=[string]$pm.AllowComputerToTurnOffDevice;DeviceSleep=[string]$pm.DeviceSleepOnDisconnect;SelectiveSuspend=[string]$pm.SelectiveSuspend}};$snapshot|Export-Clixml -LiteralPath '" + CommonUtils.PsQuote(backupPath) + "';$changed=0;foreach($x in $snapshot){if($x.DevicePower -eq 'True'){$dev=Get-CimInstance -Namespace root/wmi -ClassName MSPower_DeviceEnable -ErrorAction Stop|Where-Object {$_.InstanceName -like ($x.PnPDeviceID+'_*')}|Select-Object -First 1;if($null -eq $dev){throw ('无法定位网卡电源对象: '+$x.Name)};Set-CimInstance -InputObject $dev -Property @{Enable=$false} -ErrorAction Stop;$changed++};if($x.DeviceSleep -eq 'Enabled'){Disable-NetAdapterPowerManagement -Name $x.Name -DeviceSleepOnDisconnect -Confirm:$false -ErrorAction Stop;$changed++};if($x.SelectiveSuspend -eq 'Enabled'){Disable-NetAdapterPowerManagement -Name $x.Name -SelectiveSuspend -Confirm:$false -ErrorAction Stop;$changed++}};if($changed -gt 0){Start-Sleep -Seconds 2};foreach($x in $snapshot){$a=Get-NetAdapter -Name $x.Name -ErrorAction Stop;$pm=Get-NetAdapterPowerManagement -Name $x.Name -ErrorAction Stop;$dev=Get-CimInstance -Namespace root/wmi -ClassName MSPower_DeviceEnable -ErrorAction SilentlyContinue|Where-Object {$_.InstanceName -like ($a.PnPDeviceID+'_*')}|Select-Object -First 1;if(($null -ne $dev -and $dev.Enable) -or [string]$pm.DeviceSleepOnDisconnect -eq 'Enabled' -or [string]$pm.SelectiveSuspend -eq 'Enabled'){throw ('网卡省电验证失败: '+$x.Name)}};Write-Output ('CHANGED='+$changed)";
            CommandResult r = ShellRunner.PowerShell(ps, 30000);
            bool ok = r.ExitCode == 0;
            return new FixOutcome {
                Success = ok,
                NeedsElevation = !ok,
                Message = ok ? "活动物理网卡的省电断开选项已关闭并验证" : "网卡省电修复失败：" + (r.Output + r.Error).Trim(),
                BackupPath = backupPath,
                RollbackHint = ok ? "原网卡电源配置已备份，可在修复工具箱的已处理列表中右键回滚。" : "若已生成备份，可使用备份恢复原网卡电源配置。"
            };
        }

        private static FixOutcome FixTimeSync()
        {
            // The exit code of the service start is not checked; the later resync and status query
            // decide success.
            ShellRunner.Cmd("net start w32time", 10000);
            // Sets a manual peer list of two servers, each with the 0x1 flag; the /update switch
            // applies the new configuration to the service.
            ShellRunner.Cmd("w32tm /config /syncfromflags:manual /manualpeerlist:\"time.windows.com,0x1 ntp.aliyun.com,0x1\" /update", 10000);
            CommandResult result = ShellRunner.Cmd("w32tm /resync /force", 15000);
            CommandResult config = ShellRunner.Cmd("w32tm /query /configuration", 8000);
            // Counts as configured only when the configuration query succeeds and both peer names
            // appear in its output.
            bool configured = config.ExitCode == 0 && (config.Output ?? "").IndexOf("time.windows.com", StringComparison.OrdinalIgnoreCase) >= 0 && (config.Output ?? "").IndexOf("ntp.aliyun.com", StringComparison.OrdinalIgnoreCase) >= 0;
            // 回读验证：fix 后再 query 一次 status 确认刚 resync 成功
            CommandResult statusCmd = ShellRunner.Cmd("w32tm /query /status", 8000);
            // Only the exit code of the status query is checked here, not whether the text says
            // the clock is synchronized.
            bool statusOk = statusCmd.ExitCode == 0;
            bool verified = result.ExitCode == 0 && configured && statusOk;
            string verifyInfo = "resync=" + result.ExitCode + " | NTP源配置=" + (configured ? "✓" : "✗") + " | 服务状态=" + (statusOk ? "✓" : "✗");
            return new FixOutcome {
                Success = verified,
                NeedsElevation = !verified,
                Message = verified ? "时间服务已启动，强制同步成功并已验证 NTP 源配置（time.windows.com / ntp.aliyun.com）" : "时间同步未完整成功：" + verifyInfo,
                RollbackHint = "时间服务恢复：w32tm /config /syncfromflags:domhier /update"
            };
        }

        private static FixOutcome FixWinsock()
        {
            // Both resets run even if the first one fails, and each exit code is reported
            // separately.
            CommandResult r1 = ShellRunner.Cmd("netsh winsock reset", 12000);
            CommandResult r2 = ShellRunner.Cmd("netsh int ip reset", 12000);
            // 回读验证：执行一条无副作用的查询命令确认协议栈接口仍能响应
            CommandResult verify = ShellRunner.Cmd("netsh winsock show catalog", 10000);
            // A catalog listing longer than 100 characters is taken as evidence that the Winsock
            // catalog still answers. An empty or very short output fails the check.
            bool verifyOk = verify.ExitCode == 0 && !string.IsNullOrWhiteSpace(verify.Output) && verify.Output.Length > 100;
            bool reallyOk = r1.ExitCode == 0 && r2.ExitCode == 0 && verifyOk;
            return new FixOutcome {
                Success = reallyOk, NeedsElevation = !reallyOk,
                Message = reallyOk ? "Winsock/TCP-IP 均已重置，回读 catalog 验证通过（" + verify.Output.Length + " 字节）" : "重置未完整成功：winsock=" + r1.ExitCode + "，tcpip=" + r2.ExitCode + "，catalog回读=" + (verifyOk ? "OK" : "失败"),
                RollbackHint = "协议栈重置不可直接回滚，需重启后验证。"
            };
        }

        private static FixOutcome FixWlanService()
        {
            // The stop result only appears in the failure message. Stopping a service that is not
            // running fails, yet the start can still succeed.
            CommandResult stop = ShellRunner.Cmd("net stop WlanSvc", 15000);
            CommandResult start = ShellRunner.Cmd("net start WlanSvc", 15000);
            CommandResult qry = ShellRunner.Cmd("sc query WlanSvc", 8000);
            bool runningNow = qry.ExitCode == 0 && (qry.Output ?? "").IndexOf("RUNNING", StringComparison.OrdinalIgnoreCase) >= 0;
            // Needs both a successful start and a later sc query showing RUNNING.
            bool ok = start.ExitCode == 0 && runningNow;
            return new FixOutcome {
                Success = ok,
                NeedsElevation = !ok,
                Message = ok ? "WLAN AutoConfig 服务已重启并通过 sc query 验证 RUNNING" : "重启 WLAN 服务失败：stop=" + stop.ExitCode + " start=" + start.ExitCode + " 状态回读=" + (runningNow ? "RUNNING" : (qry.Output ?? "")).Trim()
            };
        }

        private static FixOutcome FixTcpAutotune()
        {
            // setter 前先回读旧值，便于回滚提示里给出确切原值
            CommandResult before = ShellRunner.Cmd("netsh int tcp show global", 8000);
            // DiagnosticEngine.ExtractTcpAutotuneLevel parses the level from the netsh text. The
            // old level is kept for the message and for the manual rollback command.
            string oldLevel = DiagnosticEngine.ExtractTcpAutotuneLevel((before.Output ?? "") + (before.Error ?? ""));
            CommandResult set = ShellRunner.Cmd("netsh int tcp set global autotuninglevel=normal", 10000);
            // 回读验证：再读一次确认已生效
            CommandResult after = ShellRunner.Cmd("netsh int tcp show global", 8000);
            string newLevel = DiagnosticEngine.ExtractTcpAutotuneLevel((after.Output ?? "") + (after.Error ?? ""));
            // Success comes from reading the level again, not from the exit code of the set
            // command alone.
            bool verified = string.Equals(newLevel, "normal", StringComparison.OrdinalIgnoreCase);
            bool ok = set.ExitCode == 0 && verified;
            return new FixOutcome {
                Success = ok,
                NeedsElevation = !(set.ExitCode == 0),
                Message = ok
                    ? (string.Equals(oldLevel, "normal", StringComparison.OrdinalIgnoreCase)
                        ? "自动调优本来就是 normal，未做变更"
                        : "TCP 接收窗口自动调优已恢复为 normal 并回读验证（原值：" + oldLevel + "），立即生效")
                    : "修复未生效：设置命令 exit=" + set.ExitCode + "，回读值=" + (newLevel ?? "(未读取到)") + "（期望 normal）",
                // 回滚提示里带上原值，万一没生效也能手动恢复
                RollbackHint = (!string.IsNullOrEmpty(oldLevel) && !string.Equals(oldLevel, "normal", StringComparison.OrdinalIgnoreCase))
                    ? "如需还原原值，执行：netsh int tcp set global autotuninglevel=" + oldLevel
                    : "无需回滚。"
            };
        }

        /// <summary>
        /// DNS 恢复自动获取：清除活动物理网卡的静态 DNS，恢复由 DHCP（光猫）自动分配。
        /// 适合有人/软件反复把 DNS 改错导致解析异常的情况。完成后回读 DNS 确认。
        /// </summary>
        private static FixOutcome FixDnsAuto(string adapterAlias)
        {
            // A blank alias resets every up hardware adapter; otherwise only the named one.
            string filter = string.IsNullOrWhiteSpace(adapterAlias) ? "" : " -and $_.Name -eq '" + CommonUtils.PsQuote(adapterAlias) + "'";
            // Resets each target's DNS servers to automatic, flushes the resolver cache, then
            // reads each adapter's IPv4 servers back as "DNS=a,b", joined with "; ". Any failing
            // cmdlet ends the script with a non-zero exit because of the Stop preference.
            string ps = "$ErrorActionPreference='Stop';$targets=@(Get-NetAdapter -ErrorAction Stop|Where-Object {$_.Status -eq 'Up' -and $_.HardwareInterface" + filter + "});if($targets.Count -eq 0){throw '未发现活动物理网卡'};$names=@($targets|ForEach-Object {$_.Name});foreach($n in $names){Set-DnsClientServerAddress -InterfaceAlias $n -ResetServerAddresses -ErrorAction Stop};ipconfig /flushdns | Out-Null;$read=@();foreach($n in $names){$s=Get-DnsClientServerAddress -InterfaceAlias $n -AddressFamily IPv4 -ErrorAction Stop;$read+=('DNS=' + [string]::Join(',', $s.ServerAddresses))};Write-Output ($read -join '; ')";
            CommandResult r = ShellRunner.PowerShell(ps, 25000);
            string info = (r.Output ?? "").Trim();
            bool ok = r.ExitCode == 0 && System.Text.RegularExpressions.Regex.IsMatch(info, @"DNS=[^\s;]");
            return new FixOutcome {
                Success = ok, NeedsElevation = !(r.ExitCode == 0),
                Message = ok ? "静态 DNS 已清除，已恢复自动获取并回读确认：" + info : "DNS 恢复自动获取未完全成功：" + (r.Output + r.Error).Trim(),
                RollbackHint = "如需改回手工 DNS，可在网络设置里填写，或使用 DNS 智能优化重新测速切换。"
            };
        }

        /// <summary>
        /// 复位网卡（禁用→启用）。适合网卡假死、IP 冲突残留、连接协商异常等。
        /// 完成后回读适配器状态，确认回到 Up。
        /// </summary>
        private static FixOutcome FixAdapterReset(string adapterAlias)
        {
            // An alias is required here, unlike the other adapter repairs, because the whole
            // adapter is disabled and a blank filter is not used.
            if (string.IsNullOrWhiteSpace(adapterAlias))
                return new FixOutcome { Success = false, Message = "未获取到当前网卡名称，请先在主界面刷新状态后重试" };
            string safeName = CommonUtils.PsQuote(adapterAlias);
            // Checks that the adapter exists, disables it, waits 2 seconds and enables it again.
            // It then polls the status up to five times, 2 seconds apart, and throws if the status
            // is still not Up after about 10 seconds. The 60-second timeout covers this whole
            // sequence.
            string ps = "$ErrorActionPreference='Stop';$n='" + safeName + "';$exist=Get-NetAdapter -Name $n -ErrorAction SilentlyContinue;if($null -eq $exist){throw ('未找到网卡: ' + $n)};Disable-NetAdapter -Name $n -Confirm:$false -ErrorAction Stop;Start-Sleep -Seconds 2;Enable-NetAdapter -Name $n -Confirm:$false -ErrorAction Stop;$st='';for($i=0;$i -lt 5;$i++){Start-Sleep -Seconds 2;$st=(Get-NetAdapter -Name $n -ErrorAction Stop).Status;if($st -eq 'Up'){break}};if($st -ne 'Up'){throw ('复位后网卡未恢复连接，当前状态: ' + $st)};Write-Output ('STATUS=' + $st)";
            CommandResult r = ShellRunner.PowerShell(ps, 60000);
            bool ok = r.ExitCode == 0;
            return new FixOutcome {
                Success = ok, NeedsElevation = !ok,
                Message = ok
                    ? "网卡已复位并验证恢复连接（期间断网数秒属正常）"
                    : "网卡复位失败：" + (r.Output + r.Error).Trim(),
                RollbackHint = "复位不修改任何配置，无需回滚。若复位后仍异常，建议重启电脑或重装网卡驱动。"
            };
        }

        /// <summary>
        /// 直播卡顿急救（组合修复）：清除 DNS 缓存 + 恢复 TCP 自动调优 + 直播域名解析回读验证。
        /// 只做无害操作（清缓存/改参数）。
        /// </summary>
        private static FixOutcome FixLiveRescue()
        {
            // All three steps run even if an earlier one fails. Each result goes into this log,
            // which becomes the message.
            StringBuilder logSb = new StringBuilder();
            // 1) 清除 DNS 缓存
            CommandResult flush = ShellRunner.Cmd("ipconfig /flushdns", 10000);
            string flushTxt = (flush.Output ?? "") + (flush.Error ?? "");
            // A flush counts only with exit 0, no timeout, and a success phrase in Chinese or
            // English in the output.
            bool flushOk = flush.ExitCode == 0 && !flush.TimedOut &&
                (flushTxt.IndexOf("成功", StringComparison.Ordinal) >= 0 ||
                 flushTxt.IndexOf("successfully", StringComparison.OrdinalIgnoreCase) >= 0);
            logSb.AppendLine("[1/3] 清除 DNS 缓存：" + (flushOk ? "成功" : "失败：" + flushTxt.Trim()));

            // 2) 恢复 TCP 接收窗口自动调优
            FixOutcome tune = FixTcpAutotune();
            logSb.AppendLine("[2/3] TCP 接收窗口自动调优：" + tune.Message);

            // 3) 直播域名解析回读验证
            CommandResult resolve = ShellRunner.PowerShell(
                "$ErrorActionPreference='Stop';$r=Resolve-DnsName -Name www.huya.com -Type A -ErrorAction Stop|Where-Object {$_.IPAddress}|Select-Object -First 1;Write-Output ('IP=' + $r.IPAddress)", 12000);
            string resolveTxt = (resolve.Output ?? "") + (resolve.Error ?? "");
            // The output must contain something shaped like an IPv4 address; an empty answer
            // prints "IP=" and fails.
            bool liveDnsOk = resolve.ExitCode == 0 && System.Text.RegularExpressions.Regex.IsMatch(resolveTxt, @"IP=(\d{1,3}\.){3}\d{1,3}");
            logSb.AppendLine("[3/3] 直播域名重新解析验证：" + (liveDnsOk ? (resolve.Output ?? "").Trim() : "失败：" + resolveTxt.Trim()));

            bool allOk = flushOk && tune.Success && liveDnsOk;
            return new FixOutcome {
                Success = allOk,
                Message = (allOk ? "直播急救完成，三步全部通过：\r\n" : "直播急救部分步骤未通过，详情：\r\n") + logSb.ToString().TrimEnd(),
                RollbackHint = "清缓存与恢复默认参数均为无害操作，无需回滚。若直播仍卡，请结合检测报告中的 Wi-Fi 干扰扫描与分段 Ping 结论进一步定位（户内换信道/换线；户外侧转后台）。"
            };
        }

        /// <summary>
        /// 游戏稳定性优化（本机设置）：切换电源计划 + 清除 DNS 缓存。
        /// 回滚提示里带上原电源计划的备份位置。
        /// </summary>
        private static FixOutcome FixGameStability()
        {
            // GameLatencyService does the power-plan switch and its backup. Here its result is
            // only mapped into a FixOutcome, and its BackupPath appears only inside the hint text.
            GameLatencyService.OptimizationResult opt = GameLatencyService.ApplyLocalOptimization();
            return new FixOutcome
            {
                Success = opt.Success,
                Message = opt.Message,
                RollbackHint = opt.Success
                    ? "原电源计划已备份（" + opt.BackupPath + "）。如需恢复平衡模式，可在游戏专项里恢复，或运行 powercfg /setactive <原GUID>。" +
                      "注意：本机优化只能减少电脑自身调度抖动，Wi-Fi 干扰或线路抖动需按检测建议处理。"
                    : opt.BackupPath == null ? "未做任何修改。" : "未完整成功，未产生需要回滚的修改。"
            };
        }

        private static FixOutcome FixDisableIpv6()
        {
            try
            {
                string path = @"SYSTEM\CurrentControlSet\Services\Tcpip6\Parameters";
                // Opening HKLM for writing throws UnauthorizedAccessException without admin
                // rights; the dedicated catch below turns that into NeedsElevation.
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(path, true))
                {
                    if (key == null) return new FixOutcome { Success = false, NeedsElevation = true, Message = "无法打开 IPv6 注册表项" };
                    object existing = key.GetValue("DisabledComponents", null);
                    // The previous value is kept as text in BackupPath, not in a file. "(none)"
                    // marks that the value did not exist, which tells RollbackDisableIpv6 to
                    // delete it.
                    string backup = existing == null ? "(none)" : Convert.ToString(existing);
                    key.SetValue("DisabledComponents", 255, RegistryValueKind.DWord);
                    object now = key.GetValue("DisabledComponents", null);
                    // Reads the value back after writing; the change itself only takes effect
                    // after a reboot.
                    bool verified = now != null && Convert.ToInt32(now) == 255;
                    return new FixOutcome
                    {
                        Success = verified,
                        NeedsElevation = !verified,
                        Message = verified ? "IPv6 已设置为关闭，重启电脑后生效" : "IPv6 关闭设置写入后验证失败",
                        BackupPath = backup,
                        RollbackHint = "已备份 DisabledComponents 原值；回滚后同样需要重启电脑。"
                    };
                }
            }
            catch (UnauthorizedAccessException)
            {
                return new FixOutcome { Success = false, NeedsElevation = true, Message = "需要管理员权限才能关闭 IPv6" };
            }
            catch (Exception ex)
            {
                return new FixOutcome { Success = false, Message = "关闭 IPv6 失败：" + ex.Message };
            }
        }

        /// <summary>组合智能修复网络异常：先释放更新 IP，再清 DNS，再尝试关代理，最后重置 Winsock。</summary>
        public static FixOutcome SmartWebFix(string alias)
        {
            // The four steps run in a fixed order and none is skipped when an earlier one fails.
            // Each result is tallied and added to the report.
            StringBuilder report = new StringBuilder();
            int okCount = 0, failCount = 0;
            FixOutcome a = RunCmd("ipconfig /release & ipconfig /renew", "刷新 IP 完成", 45000);
            Count(a, ref okCount, ref failCount); report.AppendLine("刷新 IP：" + a.Message);
            FixOutcome b = RunCmd("ipconfig /flushdns", "清除 DNS 完成", 10000);
            Count(b, ref okCount, ref failCount); report.AppendLine("清 DNS：" + b.Message);
            FixOutcome c = FixProxy();
            // The proxy backup path appears only in the report text. The combined outcome has no
            // BackupPath, and ApplyRollback has no case for this key.
            Count(c, ref okCount, ref failCount); report.AppendLine("关闭代理：" + c.Message + (string.IsNullOrEmpty(c.BackupPath) ? "" : "；备份=" + c.BackupPath));
            FixOutcome d = FixWinsock();
            Count(d, ref okCount, ref failCount); report.AppendLine("重置 Winsock：" + d.Message);
            return new FixOutcome
            {
                Success = failCount == 0,
                NeedsElevation = failCount > 0,
                Message = "组合修复完成：成功 " + okCount + " 步，失败 " + failCount + " 步",
                RollbackHint = report.ToString() + "\r\nWinsock 重置需重启生效。"
            };
        }

        /// <summary>
        /// Counts every outcome exactly once, as either a success or a failure.
        /// </summary>
        private static void Count(FixOutcome o, ref int ok, ref int fail) { if (o.Success) ok++; else fail++; }

        private static FixOutcome RunCmd(string cmd, string successMessage, int timeout)
        {
            CommandResult r = ShellRunner.Cmd(cmd, timeout);
            // A timeout is checked first, so its exit code is never read. The seconds come from
            // integer division, for example 45000 gives 45.
            if (r.TimedOut) return new FixOutcome { Success = false, Message = "命令执行超时（" + (timeout / 1000) + " 秒）已强制终止：" + cmd, RollbackHint = r.Output + r.Error };
            return new FixOutcome
            {
                Success = r.ExitCode == 0,
                NeedsElevation = r.ExitCode != 0,
                Message = r.ExitCode == 0 ? successMessage : "执行失败，exit=" + r.ExitCode,
                RollbackHint = r.Output + r.Error
            };
        }

        private static FixOutcome RunPowerShell(string ps, string successMessage, int timeout)
        {
            CommandResult r = ShellRunner.PowerShell(ps, timeout);
            // Same shape as RunCmd, but the timeout message includes the whole script text instead
            // of a short command.
            if (r.TimedOut) return new FixOutcome { Success = false, Message = "命令执行超时（" + (timeout / 1000) + " 秒）已强制终止：" + ps, RollbackHint = r.Output + r.Error };
            return new FixOutcome
            {
                Success = r.ExitCode == 0,
                NeedsElevation = r.ExitCode != 0,
                Message = r.ExitCode == 0 ? successMessage : "执行失败，exit=" + r.ExitCode,
                RollbackHint = r.Output + r.Error
            };
        }

        // ---------- 回滚 ----------

        private static FixOutcome RollbackHosts(FixOutcome original)
        {
            string backup = original.BackupPath;
            // Needs the backup path saved by FixHosts, and the file must still exist.
            if (string.IsNullOrEmpty(backup) || !File.Exists(backup))
                return new FixOutcome { Success = false, Message = "未找到 hosts 备份文件" };
            try
            {
                // Overwrites hosts with the backup. Success means the copy finished without an
                // exception; the file is not read back.
                File.Copy(backup, HostsPath, true);
                return new FixOutcome { Success = true, Message = "hosts 已从备份恢复：" + backup };
            }
            catch (Exception ex)
            {
                return new FixOutcome { Success = false, Message = ex.Message };
            }
        }

        private static FixOutcome RollbackProxy(FixOutcome original)
        {
            string backupPath = original.BackupPath ?? "";
            // Needs the JSON file written by FixProxy.
            if (backupPath.Length == 0 || !File.Exists(backupPath))
                return new FixOutcome { Success = false, Message = "未找到代理备份文件" };
            try
            {
                string regPath = @"Software\Microsoft\Windows\CurrentVersion\Internet Settings";
                // The same serializer that wrote the backup reads it. A file that parses to null
                // is rejected before any registry write.
                ProxyBackup backup = new System.Web.Script.Serialization.JavaScriptSerializer().Deserialize<ProxyBackup>(File.ReadAllText(backupPath, Encoding.UTF8));
                if (backup == null) throw new InvalidDataException("代理备份格式无效");
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(regPath, true))
                {
                    if (key == null) throw new InvalidOperationException("无法打开系统代理注册表项");
                    // Each value is written back with its original kind or deleted when it was
                    // absent at backup time, so the registry matches the snapshot and not just its
                    // defaults.
                    RestoreRegistryValue(key, "ProxyEnable", backup.ProxyEnableExists, backup.ProxyEnable, RegistryValueKind.DWord);
                    RestoreRegistryValue(key, "ProxyServer", backup.ProxyServerExists, backup.ProxyServer, RegistryValueKind.String);
                    RestoreRegistryValue(key, "AutoConfigURL", backup.AutoConfigUrlExists, backup.AutoConfigUrl, RegistryValueKind.String);
                }
                // CreateSubKey opens the machine key for writing and creates it when missing.
                // Writing there needs admin rights, and without them the catch reports the
                // failure.
                using (RegistryKey key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Internet Settings\Connections"))
                {
                    if (key == null) throw new InvalidOperationException("无法打开 WinHTTP 配置注册表项");
                    if (backup.WinHttpSettingsExists) key.SetValue("WinHttpSettings", Convert.FromBase64String(backup.WinHttpSettingsBase64), RegistryValueKind.Binary);
                    else key.DeleteValue("WinHttpSettings", false);
                }
                // Programs are notified first. The whole state is then captured again and compared
                // with the snapshot, WinHTTP bytes included.
                CommandResult notify = NotifyProxyChanged();
                bool verified = notify.ExitCode == 0 && ProxyBackupMatches(regPath, backup);
                return new FixOutcome { Success = verified, Message = verified ? "系统代理和 WinHTTP 配置已从备份恢复并验证" : "代理配置已写入，但验证未通过", RollbackHint = original.RollbackHint };
            }
            catch (Exception ex)
            {
                return new FixOutcome { Success = false, Message = "代理回滚失败：" + ex.Message, RollbackHint = original.RollbackHint };
            }
        }

        private static FixOutcome RollbackDns(FixOutcome original)
        {
            // DnsOptimizerService.RestoreDns reads the backup created during SmartSwitch. The same
            // path is passed on so that the rollback can be repeated.
            DnsOptimizerService.ApplyResult r = DnsOptimizerService.RestoreDns(original.BackupPath);
            return new FixOutcome
            {
                Success = r.Success,
                NeedsElevation = !r.Success,
                Message = r.Message,
                BackupPath = original.BackupPath
            };
        }

        private static FixOutcome RollbackMtu(FixOutcome original)
        {
            string backupPath = original.BackupPath ?? "";
            if (backupPath.Length == 0 || !File.Exists(backupPath))
                return new FixOutcome { Success = false, Message = "未找到 MTU 备份文件" };
            // Imports the snapshot written by FixMtu and sets each interface back to its saved MTU
            // by InterfaceIndex. It then reads each one back and throws on any mismatch. An empty
            // snapshot changes nothing and still succeeds.
            string ps = "$ErrorActionPreference='Stop';$snapshot=@(Import-Clixml -LiteralPath '" + CommonUtils.PsQuote(backupPath) + "');foreach($i in $snapshot){Set-NetIPInterface -InterfaceIndex $i.InterfaceIndex -AddressFamily IPv4 -NlMtu $i.NlMtu -ErrorAction Stop};foreach($i in $snapshot){$v=(Get-NetIPInterface -InterfaceIndex $i.InterfaceIndex -AddressFamily IPv4 -ErrorAction Stop).NlMtu;if($v -ne $i.NlMtu){throw ('MTU 回滚验证失败: '+$i.InterfaceAlias)}}";
            CommandResult result = ShellRunner.PowerShell(ps, 20000);
            bool ok = result.ExitCode == 0;
            return new FixOutcome {
                Success = ok, NeedsElevation = !ok,
                Message = ok ? "MTU 已按备份恢复并验证" : "MTU 回滚失败：" + (result.Output + result.Error).Trim(),
                BackupPath = backupPath
            };
        }

        private static FixOutcome RollbackAdapterPower(FixOutcome original)
        {
            string backupPath = original.BackupPath ?? "";
            if (backupPath.Length == 0 || !File.Exists(backupPath))
                return new FixOutcome { Success = false, Message = "未找到网卡电源配置备份" };
            // Restores only the values the snapshot recorded. A DevicePower of '' (WMI object not
            // found) is skipped, and DeviceSleep and SelectiveSuspend are restored only when they
            // were 'Enabled' or 'Disabled'. After a 2-second wait, it compares each restored
            // setting with the snapshot and throws on the first mismatch.
            string ps = "$ErrorActionPreference='Stop';$snapshot=@(Import-Clixml -LiteralPath '" + CommonUtils.PsQuote(backupPath) + "');foreach($x in $snapshot){if($x.DevicePower -in 'True','False'){$dev=Get-CimInstance -Namespace root/wmi -ClassName MSPower_DeviceEnable -ErrorAction Stop|Where-Object {$_.InstanceName -like ($x.PnPDeviceID+'_*')}|Select-Object -First 1;if($null -eq $dev){throw ('无法定位网卡电源对象: '+$x.Name)};Set-CimInstance -InputObject $dev -Property @{Enable=[System.Convert]::ToBoolean($x.DevicePower)} -ErrorAction Stop};if($x.DeviceSleep -eq 'Enabled'){Enable-NetAdapterPowerManagement -Name $x.Name -DeviceSleepOnDisconnect -Confirm:$false -ErrorAction Stop}elseif($x.DeviceSleep -eq 'Disabled'){Disable-NetAdapterPowerManagement -Name $x.Name -DeviceSleepOnDisconnect -Confirm:$false -ErrorAction Stop};if($x.SelectiveSuspend -eq 'Enabled'){Enable-NetAdapterPowerManagement -Name $x.Name -SelectiveSuspend -Confirm:$false -ErrorAction Stop}elseif($x.SelectiveSuspend -eq 'Disabled'){Disable-NetAdapterPowerManagement -Name $x.Name -SelectiveSuspend -Confirm:$false -ErrorAction Stop}};Start-Sleep -Seconds 2;foreach($x in $snapshot){$a=Get-NetAdapter -Name $x.Name -ErrorAction Stop;$pm=Get-NetAdapterPowerManagement -Name $x.Name -ErrorAction Stop;$dev=Get-CimInstance -Namespace root/wmi -ClassName MSPower_DeviceEnable -ErrorAction SilentlyContinue|Where-Object {$_.InstanceName -like ($a.PnPDeviceID+'_*')}|Select-Object -First 1;if($x.DevicePower -in 'True','False'){if([string]$dev.Enable -ne $x.DevicePower){throw ('AllowTurnOff回滚验证失败: '+$x.Name)}};if($x.DeviceSleep -in 'Enabled','Disabled'){if([string]$pm.DeviceSleepOnDisconnect -ne $x.DeviceSleep){throw ('DeviceSleep回滚验证失败: '+$x.Name)}};if($x.SelectiveSuspend -in 'Enabled','Disabled'){if([string]$pm.SelectiveSuspend -ne $x.SelectiveSuspend){throw ('SelectiveSuspend回滚验证失败: '+$x.Name)}}}";
            CommandResult result = ShellRunner.PowerShell(ps, 30000);
            bool ok = result.ExitCode == 0;
            return new FixOutcome {
                Success = ok, NeedsElevation = !ok,
                Message = ok ? "网卡电源配置已按备份恢复并验证" : "网卡电源配置回滚失败：" + (result.Output + result.Error).Trim(),
                BackupPath = backupPath
            };
        }

        /// <summary>恢复最近一次网卡电源修复前自动生成的备份。</summary>
        private static FixOutcome RestoreLatestAdapterPower()
        {
            try
            {
                // Looks in the Backups folder under the local application data directory, for
                // files named adapter_power_*.xml.
                string backupDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DraroLio", "Backups");
                if (!Directory.Exists(backupDir)) return new FixOutcome { Success = false, Message = "未找到网卡电源配置备份目录" };
                string[] backups = Directory.GetFiles(backupDir, "adapter_power_*.xml");
                if (backups.Length == 0) return new FixOutcome { Success = false, Message = "未找到可恢复的网卡电源配置备份" };
                // Sorts by last write time in descending order, so backups[0] is the newest file.
                Array.Sort(backups, delegate(string a, string b) { return File.GetLastWriteTimeUtc(b).CompareTo(File.GetLastWriteTimeUtc(a)); });
                // Wraps the path in a FixOutcome so that the ordinary rollback routine can be
                // reused unchanged.
                return RollbackAdapterPower(new FixOutcome { BackupPath = backups[0] });
            }
            catch (Exception ex) { return new FixOutcome { Success = false, Message = "读取网卡电源备份失败：" + ex.Message }; }
        }

        private static FixOutcome RollbackDisableIpv6(FixOutcome original)
        {
            try
            {
                string path = @"SYSTEM\CurrentControlSet\Services\Tcpip6\Parameters";
                // The text saved by FixDisableIpv6: either "(none)" or the old DWORD printed as a
                // number.
                string backup = (original != null && original.BackupPath != null) ? original.BackupPath : "";
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(path, true))
                {
                    if (key == null) return new FixOutcome { Success = false, NeedsElevation = true, Message = "无法打开注册表，需要管理员权限" };
                    // 原值是 (none) 表示当初不存在这个值，回滚时删除；否则写回原值
                    if (backup == "(none)" || string.IsNullOrEmpty(backup))
                    {
                        key.DeleteValue("DisabledComponents", false);
                        bool removed = key.GetValue("DisabledComponents", null) == null;
                        return new FixOutcome { Success = removed, Message = removed ? "已删除 DisabledComponents，IPv6 恢复默认启用，重启后生效" : "删除 DisabledComponents 后验证失败", RollbackHint = original.RollbackHint };
                    }
                    int parsed;
                    // A DWORD reads back as a signed int, so the saved text parses back to the
                    // same bits. For example, an old 0xFFFFFFFF was saved as "-1" and is written
                    // back as -1.
                    if (int.TryParse(backup, out parsed)) key.SetValue("DisabledComponents", parsed, RegistryValueKind.DWord);
                    else return new FixOutcome { Success = false, Message = "IPv6 备份值格式无效：" + backup };
                    object verify = key.GetValue("DisabledComponents", null);
                    // Reads the value back and fails if it is missing or differs from the parsed
                    // number; as with the repair, a reboot is needed before it takes effect.
                    if (verify == null || Convert.ToInt32(verify) != parsed) return new FixOutcome { Success = false, Message = "IPv6 原值写回后验证失败", RollbackHint = original.RollbackHint };
                }
                return new FixOutcome { Success = true, Message = "IPv6 已恢复原值(" + backup + ")，重启后生效", RollbackHint = original.RollbackHint };
            }
            catch (UnauthorizedAccessException)
            {
                return new FixOutcome { Success = false, NeedsElevation = true, Message = "需要管理员权限才能修改注册表" };
            }
            catch (Exception ex)
            {
                return new FixOutcome { Success = false, Message = "IPv6 回滚失败：" + ex.Message, RollbackHint = original.RollbackHint };
            }
        }
    }
}
