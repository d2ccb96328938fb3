/*
 * Runs a Windows network diagnosis. It shells out to system commands (netsh, ping, nslookup, arp,
 * route, w32tm, powercfg, PowerShell) and also uses .NET Ping, sockets, DNS and HTTP requests.
 * Each finding becomes a DiagnosticResult that is passed to the caller's emit delegate and echoed
 * as one line to the log delegate. The public sequences (RunFull, RunLiveAppleSpecial,
 * RunScheduledFault) take one NetworkSnapshot first and pass it to the checks that need the
 * gateway, adapter or Wi-Fi fields; Repair and WebsiteSpeedCheck run on their own. Every check
 * sets its own status, priority and optional plain-language conclusion from thresholds in its body
 * and blocks the calling thread for its pings, downloads and command timeouts.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using DraroLio.Models;

namespace DraroLio.Services
{
    /// <summary>
    /// Keeps no per-run state. The three delegates are its only fields, and every check reports
    /// solely through them, so results reach the caller in the order the checks run.
    /// </summary>
    public sealed class DiagnosticEngine
    {
        /// <summary>
        /// Receives every finished result, called synchronously on whichever thread is running the
        /// check.
        /// </summary>
        private readonly Action<DiagnosticResult> _emit;
        /// <summary>
        /// Receives progress text. Emit writes a status line here after each result, and the long
        /// checks also announce their start and their sub-steps through it.
        /// </summary>
        private readonly Action<string> _log;
        /// <summary>
        /// Read on every Emit rather than once, so a change to the caller's setting applies from
        /// the next result on. When it returns false, details longer than 6000 characters are cut.
        /// </summary>
        private readonly Func<bool> _verbose;

        /// <summary>
        /// Stores the delegates as given. Emit invokes _verbose, _emit and _log directly, so all
        /// three must be non-null before any check runs.
        /// </summary>
        public DiagnosticEngine(Action<DiagnosticResult> emit, Action<string> log, Func<bool> verbose)
        {
            _emit = emit;
            _log = log;
            _verbose = verbose;
        }

        /// <summary>
        /// Collects adapter, gateway, DNS, MAC, link and Wi-Fi details through NetworkInfoService
        /// and emits them as one result. It returns the same snapshot so later checks reuse it
        /// instead of collecting again. publicIp is passed straight to the collector;
        /// RunScheduledFault passes false, and the other two sequences pass true.
        /// </summary>
        public NetworkSnapshot Snapshot(bool publicIp)
        {
            var s = NetworkInfoService.Collect(publicIp);
            // An empty local IPv4 is the only condition that makes this result an Error. A missing
            // gateway or DNS still counts as Ok here and is reported later by GatewayPing.
            var status = string.IsNullOrEmpty(s.LocalIp) ? CheckStatus.Error : CheckStatus.Ok;
            // The summary shows IP, gateway and DNS, with Blank filling any gaps, and the detail
            // lists every snapshot field. Only the Error case gets High priority and a conclusion
            // telling the user to reconnect, restart the router or renew the IP.
            Emit("本机网络", "网络配置快照", status,
                string.IsNullOrEmpty(s.LocalIp) ? "未获取到有效 IPv4 地址" : "IP " + s.LocalIp + "，网关 " + Blank(s.Gateway) + "，DNS " + Blank(s.Dns),
                "网卡：" + s.AdapterName + "\r\n描述：" + s.AdapterDescription + "\r\nIPv4：" + s.LocalIp + "\r\n掩码：" + s.Mask + "\r\n网关：" + s.Gateway + "\r\nDHCP：" + s.Dhcp + "\r\nDNS：" + s.Dns + "\r\nMAC：" + s.Mac + "\r\n协商速率：" + s.LinkSpeed + "\r\n双工/高级属性：\r\n" + s.Duplex + "\r\n公网 IP：" + s.PublicIp + "\r\nNAT 提示：" + s.NatHint + "\r\nWi-Fi：" + NetworkInfoService.FormatWifiStatus(s.WifiSsid, s.WifiBand) + " / " + s.WifiBssid + " / CH " + s.WifiChannel + " / " + s.WifiSignal, status == CheckStatus.Error ? ResultPriority.High : ResultPriority.Normal,
                status == CheckStatus.Error ? new SimpleConclusion { ShortTitle = "电脑没有拿到 IP", Cause = "网卡没有获得有效 IPv4 地址，可能是网线、Wi-Fi、DHCP 或网卡驱动异常。", Solution = "1. 检查网线或重新连接 Wi-Fi\r\n2. 重启光猫/路由器\r\n3. 使用一键修复刷新 IP" } : null);
            return s;
        }

        /// <summary>
        /// Runs every general check in a fixed order on the calling thread, with RunAdvancedChecks
        /// last. The snapshot is taken once and handed to the checks that read the gateway, adapter
        /// name, link speed, Wi-Fi fields or public IP.
        /// </summary>
        public void RunFull()
        {
            // Public-IP lookup is enabled because IspLocationCheck and the NAT probe in
            // RunAdvancedChecks both read s.PublicIp.
            var s = Snapshot(true);
            GatewayPing(s);
            ProbeOnt(s);
            InternetPingTrace();
            DnsCheck();
            WifiAnalysis();
            WifiChannelScan(s);
            LanScan(s);
            PortAndMtu();
            SpeedEstimate();
            TcpRetransmissionCheck();
            TcpGlobalCheck();
            LinkSpeedCheck(s);
            BandwidthCheck(s);
            ArpGatewayCheck(s);
            Ipv6ConnectivityCheck();
            AppConnectivityCheck();
            NicErrorStatsCheck(s);
            RouteTableCheck();
            FirewallStatusCheck();
            NetworkProfileCheck();
            // Only the snapshot's public IP is passed, so this result restates what Snapshot
            // already collected.
            IspLocationCheck(s.PublicIp);
            TimeSkewCheck();
            HostsFileCheck();
            WinHttpProxyCheck();
            // SteadyPingCheck, LiveStreamCheck and the earlier BandwidthCheck are the longest
            // blocking steps. The steady test alone sends up to 45 pings about one second apart.
            SteadyPingCheck(s);
            LiveStreamCheck();
            GameLatencyCheck(s);
            RunAdvancedChecks(s);
        }

        /// <summary>
        /// Sequence for a phone on the same Wi-Fi that drops while streaming. It first emits what
        /// this PC can and cannot observe, then runs the gateway, internet, Wi-Fi, DNS, dual-stack
        /// and streaming-host checks. It ends with a checklist and a fixed Info result stating the
        /// limits of the inference.
        /// </summary>
        public void RunLiveAppleSpecial()
        {
            var s = Snapshot(true);
            Emit("直播/苹果专项", "检测能力边界", CheckStatus.Info, "Windows 只能做同 Wi-Fi 旁路推断，不能直接确认苹果手机直播 App 掉线", BuildAppleCapabilityText(s));
            GatewayPing(s);
            InternetPingTrace();
            WifiAnalysis();
            DnsCheck();
            // Ipv4Ipv6Compare, LivePlatformTrace and AppleChecklist run only in this sequence;
            // RunFull does not call them.
            Ipv4Ipv6Compare();
            LivePlatformTrace();
            AppleChecklist();
            // Always Info, whatever the earlier checks found, because it only frames how those
            // results may be read.
            Emit("直播/苹果专项", "旁路结论", CheckStatus.Info,
                "若本机网关/外网/DNS 都正常，只能说明同 Wi-Fi 环境当前未复现明显异常，不能证明苹果手机没有掉线",
                "判断逻辑：\r\n" +
                "1. 笔记本同 Wi-Fi 正常，只能证明“笔记本这台设备当前到网关/外网正常”。\r\n" +
                "2. 苹果手机直播掉线可能来自手机自身 Wi-Fi 漫游、省电、App、iCloud 私有中继、AirDrop/AWDL、蓝牙/热点、直播平台策略、手机到 AP 的单独信号质量。\r\n" +
                "3. Windows 默认无法读取苹果手机的每秒 RSSI、漫游记录、直播 App 连接状态、iOS 系统日志或 AP 上该手机的重传率。\r\n" +
                "4. 要把原因坐实，需要在掉线当时同步记录：手机现象、笔记本网关 Ping、外网 Ping、路由/AP 后台客户端日志。");
        }

        /// <summary>
        /// Builds fixed text on what this PC can and cannot check, then appends its own SSID,
        /// BSSID, channel, band and signal. An SSID that IsRealWifiSsid rejects is printed as not
        /// connected instead of its raw value.
        /// </summary>
        private string BuildAppleCapabilityText(NetworkSnapshot s)
        {
            var text = new StringBuilder();
            text.AppendLine("实事求是结论：");
            text.AppendLine("能检测：");
            text.AppendLine("- 这台 Windows 笔记本自己的 Wi-Fi 信号、信道、网关延迟、外网延迟、DNS、IPv6、直播平台 HTTPS 连通性。");
            text.AppendLine("- 如果笔记本和手机同一 Wi-Fi，且笔记本也同时出现网关丢包/外网丢包，可以推断 Wi-Fi、路由器、光猫或外网链路存在共同问题。");
            text.AppendLine();
            text.AppendLine("不能直接检测：");
            text.AppendLine("- 苹果手机是否真的掉线。");
            text.AppendLine("- 苹果手机直播 App 是否断流、重连、被平台限流。");
            text.AppendLine("- 苹果手机自己的 Wi-Fi RSSI、漫游、空口重传率、iOS 私有中继/AWDL/AirDrop 干扰。");
            text.AppendLine("- 路由器/AP 对该苹果手机的客户端日志，除非接入路由器后台或抓包/镜像。");
            text.AppendLine();
            text.AppendLine("当前笔记本 Wi-Fi 信息：");
            text.AppendLine("SSID：" + (NetworkInfoService.IsRealWifiSsid(s.WifiSsid) ? s.WifiSsid : "未连接"));
            text.AppendLine("BSSID：" + Blank(s.WifiBssid));
            text.AppendLine("信道/频段：" + Blank(s.WifiChannel) + " / " + Blank(s.WifiBand));
            text.AppendLine("信号：" + Blank(s.WifiSignal));
            return text.ToString();
        }

        /// <summary>
        /// Gathers evidence for drops that recur at fixed times: recent System event-log entries,
        /// short gateway and internet ping series, wake sources, adapter power-saving flags and
        /// scheduled tasks. It then adds the ScheduledFaultAnalysis report and emits one verdict.
        /// The verdict must stay last because it combines the event list, both ping series and the
        /// power flag from the earlier steps. The snapshot is taken without a public-IP lookup.
        /// </summary>
        public void RunScheduledFault()
        {
            // 先做 Info 级的"专项说明"，让用户看到这个工具跟普通 RunFull 的区别
            var s = Snapshot(false);
            Emit("定时掉线专项", "专项说明", CheckStatus.Info,
                "开始做证据链分析",
                "会综合：系统网络事件、故障时间集中度、网关/外网短时稳定性、Wi-Fi 状态、电源唤醒、网卡省电、任务计划、DHCP/DNS 配置。注意：本机工具无法百分百读取运营商侧光功率瞬变、OLT 侧告警和光猫内部重启日志，因此结论会给出“最可能原因”和证据等级。");

            // 1) 系统事件统计（默认扩到 7 天）
            var evt = ShellRunner.PowerShell("$start=(Get-Date).AddDays(-7);Get-WinEvent -FilterHashtable @{LogName='System'; StartTime=$start} -ErrorAction SilentlyContinue | Where-Object {$_.ProviderName -match 'WLAN|Dhcp|Tcpip|Netwtw|e1|Ndis|NetBT|Power|Kernel-Power|Microsoft-Windows-WLAN-AutoConfig'} | Select-Object -First 220 TimeCreated,ProviderName,Id,LevelDisplayName,Message | ForEach-Object { $_.TimeCreated.ToString('yyyy-MM-dd HH:mm:ss') + '|' + $_.ProviderName + '|' + $_.Id + '|' + $_.LevelDisplayName + '|' + (($_.Message -replace \"`r|`n\",' ') -replace '\\|','/') }", 30000);
            // Standard error is appended to the output, so PowerShell error text also reaches the
            // parser, which drops anything that is not five pipe-separated fields with a leading
            // time. The script prints each event as time|provider|id|level|message and turns line
            // breaks and pipes in the message into spaces and slashes, so each event stays on one
            // line.
            var eventText = evt.Output + evt.Error;
            // hits holds every parsed event, at most 220 because of the query. Only the subset
            // that passes IsScheduledDisconnectEvidence feeds the summary, the status and the
            // final verdict.
            var hits = ParseScheduledEvents(eventText);
            var disconnectEvents = hits.Where(e => IsScheduledDisconnectEvidence(e)).ToList();
            // The status is Info whenever any event was parsed, even if none of them counts as
            // disconnect evidence; it is Ok only when nothing was read. The detail puts the
            // evidence summary first and the raw text after it.
            Emit("定时掉线专项", "近 7 天网络/电源事件", hits.Count > 0 ? CheckStatus.Info : CheckStatus.Ok,
                hits.Count > 0 ? string.Concat("读取 ", hits.Count, " 条相关事件，其中明确断链/失败证据 ", disconnectEvents.Count, " 条") : "本机系统日志未发现明显网络/电源事件",
                BuildEventSummary(disconnectEvents) + "\r\n\r\n说明：普通连接、唤醒和信息事件不会参与故障归因。\r\n\r\n原始事件：\r\n" + (eventText.Length == 0 ? "没有读取到相关事件。" : eventText));

            // 2) 网关短时稳定性（25 次）
            var gw = string.IsNullOrEmpty(s.Gateway) ? null : PingMany(s.Gateway, 25, 900, 120);
            // The gateway series is 25 pings with a 900 ms timeout and a 120 ms pause, about 3 s
            // when every reply arrives. Any loss, or a single reply above 80 ms, gives a Warning,
            // but only loss raises priority to High. With no gateway, gw stays null, and every
            // later helper reads null as 'no first-hop evidence' rather than as a failure.
            if (gw != null) Emit("定时掉线专项", "网关短时稳定性", (gw.LossPercent > 0 || gw.MaxMs > 80) ? CheckStatus.Warning : CheckStatus.Ok, FormatPing(gw), gw.Raw, gw.LossPercent > 0 ? ResultPriority.High : ResultPriority.Normal);
            else Emit("定时掉线专项", "网关短时稳定性", CheckStatus.Warning, "未获取到网关，无法做第一跳稳定性采样", "", ResultPriority.High);

            // 3) 外网稳定性（25 次）
            var net = PingMany("223.5.5.5", 25, 1000, 120);
            // The internet series warns on an average above 120 ms, not on the maximum, so one
            // slow reply alone does not warn here. As with the gateway, only loss makes the result
            // High.
            Emit("定时掉线专项", "外网短时稳定性", (net.LossPercent > 0 || net.AvgMs > 120) ? CheckStatus.Warning : CheckStatus.Ok, FormatPing(net), net.Raw, net.LossPercent > 0 ? ResultPriority.High : ResultPriority.Normal);

            // 4) 系统唤醒和电源
            var lastWake = ShellRunner.Cmd("powercfg /lastwake & powercfg /waketimers", 12000);
            // Info only. The wake source and wake timers are listed so a person can compare them
            // with drop times; they play no part in the verdict.
            Emit("定时掉线专项", "电源唤醒/定时器", CheckStatus.Info, "已读取系统唤醒来源和唤醒定时器", lastWake.Output + lastWake.Error);

            // 5) 网卡省电
            var power = ShellRunner.PowerShell("$ErrorActionPreference='SilentlyContinue';Get-NetAdapter | Where-Object {$_.Status -eq 'Up' -and $_.HardwareInterface} | ForEach-Object {$a=$_;$pm=$a|Get-NetAdapterPowerManagement -ErrorAction SilentlyContinue;if($null -ne $pm){Write-Output ('Name='+$a.Name+'|AllowTurnOff='+$pm.AllowComputerToTurnOffDevice+'|DeviceSleep='+$pm.DeviceSleepOnDisconnect+'|SelectiveSuspend='+$pm.SelectiveSuspend)}}", 12000);
            var powerText = power.Output + power.Error;
            // Needs both exit code 0 and non-blank output. It only changes the wording when no
            // risk is found, separating 'no risky option' from 'could not read'.
            bool powerReadable = power.ExitCode == 0 && !string.IsNullOrWhiteSpace(power.Output);
            // Decided by CommonUtils.HasEnabledAdapterPowerRisk from the
            // Name=…|AllowTurnOff=…|DeviceSleep=…|SelectiveSuspend=… lines. The script prints one
            // such line per up hardware adapter that returned power-management data. This flag is
            // the only power evidence the verdict uses.
            bool maySleep = CommonUtils.HasEnabledAdapterPowerRisk(power.Output);
            Emit("定时掉线专项", "网卡省电策略", maySleep ? CheckStatus.Warning : CheckStatus.Info,
                maySleep ? "活动物理网卡允许省电断开，可执行修复后复测" : powerReadable ? "未发现会导致断链的网卡省电选项" : "未能读取网卡省电状态，不据此判定故障",
                powerText);

            // 6) 任务计划概览
            var tasks = ShellRunner.PowerShell("Get-ScheduledTask | Where-Object {$_.State -ne 'Disabled'} | Select-Object -First 80 TaskName,TaskPath,State | Format-Table -AutoSize", 12000);
            // Lists up to 80 tasks that are not disabled, for manual comparison with drop times.
            // The table is not parsed.
            Emit("定时掉线专项", "任务计划概览", CheckStatus.Info, "已读取启用状态的任务计划，排查固定时间备份/同步/更新任务", tasks.Output + tasks.Error);

            // 7) 路由/时间/WLAN 补充诊断（已有函数）
            RouteTableCheck();
            // Like the route-table call before it, these general checks emit under their own
            // module names rather than the scheduled-fault one.
            TimeSkewCheck();
            WifiAnalysis();

            // 8) 多维度归因分析（ScheduledFaultAnalysis 引擎）
            try
            {
                // Analyze(7) runs its own seven-day analysis. The whole block is wrapped so that
                // an exception there becomes an Info result and the final verdict below still
                // runs.
                var rep = ScheduledFaultAnalysis.Analyze(7);
                var sb = new StringBuilder();
                // Empty hotspot and clue lists print a placeholder. The DHCP and uptime lines
                // appear only when the report filled them.
                sb.AppendLine("时间热点(小时)：" + (rep.HourHotspots.Count == 0 ? "无" : string.Join(", ", rep.HourHotspots.ToArray())));
                sb.AppendLine("时间热点(星期)：" + (rep.WeekdayHotspots.Count == 0 ? "无" : string.Join(", ", rep.WeekdayHotspots.ToArray())));
                sb.AppendLine("任务计划线索：" + (rep.TaskClues.Count == 0 ? "无" : string.Join("; ", rep.TaskClues.ToArray())));
                if (!string.IsNullOrEmpty(rep.DhcpLeaseLine)) sb.AppendLine("DHCP 租约：" + rep.DhcpLeaseLine);
                if (!string.IsNullOrEmpty(rep.DhcpRenewalNote)) sb.AppendLine("DHCP 续约：" + rep.DhcpRenewalNote);
                if (!string.IsNullOrEmpty(rep.OntUptimeNote)) sb.AppendLine("光猫运行时长：" + rep.OntUptimeNote);
                sb.AppendLine();
                sb.AppendLine("原因排级：");
                foreach (var c in rep.RankedCauses) sb.AppendLine("  - " + c);
                sb.AppendLine();
                sb.AppendLine("排查步骤：");
                foreach (var step in rep.SuggestedSteps) sb.AppendLine("  " + step);

                // Warning and High only when the report lists at least one cause. This result does
                // not feed BuildScheduledStatus, which uses only the values gathered in steps 1 to
                // 5.
                Emit("定时掉线专项", "深度分析(ScheduledFaultAnalysis)", rep.CauseCount > 0 ? CheckStatus.Warning : CheckStatus.Info,
                    rep.CauseCount > 0 ? "深度分析发现 " + rep.CauseCount + " 条有证据支持的可能原因" : "深度分析未发现有证据支持的固定掉线规律",
                    sb.ToString(), rep.CauseCount > 0 ? ResultPriority.High : ResultPriority.Normal);
            }
            catch (Exception depEx) { Emit("定时掉线专项", "深度分析", CheckStatus.Info, "深度分析异常", depEx.Message); }

            // 9) 综合判定（最后）
            var status = BuildScheduledStatus(disconnectEvents, gw, net, maySleep);
            // The summary and the conclusion are built by separate calls with the same arguments,
            // and the conclusion repeats the summary at its top. The priority test matches the
            // status test except that maySleep alone gives a Warning but not High.
            Emit("定时掉线专项", "原因判定", status, BuildScheduledSummary(disconnectEvents, gw, net, maySleep), BuildScheduledConclusion(disconnectEvents, gw, net, maySleep), HasHighPriorityScheduledEvidence(disconnectEvents, gw, net) ? ResultPriority.High : ResultPriority.Normal,
                new SimpleConclusion { ShortTitle = "定时掉线原因分析", Cause = BuildScheduledSummary(disconnectEvents, gw, net, maySleep), Solution = "1. 对照用户反馈的掉线时间，看报告里的高发小时是否一致\r\n2. 若网关也丢包，优先查 Wi-Fi/网线/光猫/路由器\r\n3. 若网关正常但外网丢包，优先查运营商线路或上联\r\n4. 若电源/网卡省电有证据，关闭网卡省电并复测\r\n5. 若仍无法复现，需要在故障发生时再次检测并结合光猫/运营商后台日志" });
        }

        /// <summary>
        /// Splits the text into lines, then each line into at most five fields, so any pipe still
        /// inside the message stays in the last field. Lines with fewer fields, or whose first
        /// field does not parse as a date, are skipped; blank output or pure error text therefore
        /// gives an empty list. Example: 'T|Microsoft-Windows-Dhcp-Client|1001|Error|Lease failed',
        /// with T a parseable time, gives Provider 'Microsoft-Windows-Dhcp-Client', Id '1001' and
        /// Message 'Lease failed'.
        /// </summary>
        private List<ScheduledEventHit> ParseScheduledEvents(string text)
        {
            var hits = new List<ScheduledEventHit>();
            foreach (var line in (text ?? "").Split(new [] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries))
            {
                var p = line.Split(new [] { '|' }, 5);
                if (p.Length < 5) continue;
                DateTime dt;
                if (!DateTime.TryParse(p[0], out dt)) continue;
                hits.Add(new ScheduledEventHit { Time = dt, Provider = p[1], Id = p[2], Level = p[3], Message = p[4] });
            }
            return hits;
        }

        /// <summary>
        /// Treats an event as disconnect evidence when its provider substring matches one of the
        /// listed families and either its numeric ID is in that family's list or its lower-cased
        /// message contains a failure or disconnect word in English or Chinese. The last rule
        /// matches the unexpected-disconnect phrases from any provider. Example: provider
        /// 'Microsoft-Windows-Dhcp-Client' with message 'Lease renewal timeout' matches through
        /// 'timeout'.
        /// </summary>
        private static bool IsScheduledDisconnectEvidence(ScheduledEventHit e)
        {
            if (e == null) return false;
            string provider = (e.Provider ?? "").ToLowerInvariant();
            string msg = (e.Message ?? "").ToLowerInvariant();
            // A failed parse leaves id at 0, which none of the ID lists contain, so such events
            // can match only through the message rules.
            int id; int.TryParse(e.Id, out id);
            if (provider.Contains("networkprofile") && (id == 10001 || id == 10003)) return true;
            if (provider.Contains("wlan") && (id == 8002 || id == 8003 || id == 11005)) return true;
            if ((provider.Contains("dhcp") || provider.Contains("tcpip")) && (msg.Contains("fail") || msg.Contains("denied") || msg.Contains("timeout") || msg.Contains("失败") || msg.Contains("拒绝") || msg.Contains("超时"))) return true;
            // The e1 test is a prefix match on the lower-cased provider, while every other
            // provider test is a substring match.
            if ((provider.Contains("ndis") || provider.Contains("netwtw") || provider.StartsWith("e1")) && (msg.Contains("disconnect") || msg.Contains("link down") || msg.Contains("media disconnected") || msg.Contains("断开") || msg.Contains("链路中断"))) return true;
            if (provider.Contains("kernel-power") && id == 41) return true;
            if (msg.Contains("意外断开") || msg.Contains("unexpected disconnect") || msg.Contains("network link is disconnected")) return true;
            return false;
        }

        /// <summary>
        /// Counts events per hour of day and per provider. The hour with the most events is
        /// reported; on a tie the earliest hour is kept, because only a strictly larger count
        /// replaces it. Example: events at 03:10, 03:40 and 21:05 give 03:00-03:59 with 2. Provider
        /// keys compare case-insensitively, and blank providers are grouped under one placeholder.
        /// </summary>
        private string BuildEventSummary(List<ScheduledEventHit> events)
        {
            // Returns before any counting when the list is empty, so the report never shows hour
            // 00 with a count of zero.
            if (events.Count == 0) return "未发现本机网络/电源相关事件。若用户仍固定时段掉线，更可能需要运营商侧光猫/OLT/线路日志配合确认。";
            var hours = new int[24]; var providers = new Dictionary<string,int>(StringComparer.OrdinalIgnoreCase);
            foreach (var e in events) { hours[e.Time.Hour]++; string key = string.IsNullOrEmpty(e.Provider) ? "未知" : e.Provider; providers[key] = providers.ContainsKey(key) ? providers[key] + 1 : 1; }
            int worstHour = 0; for (int i = 1; i < hours.Length; i++) if (hours[i] > hours[worstHour]) worstHour = i;
            var sb = new StringBuilder();
            sb.AppendLine("事件总数：" + events.Count);
            sb.AppendLine("最高发小时：" + worstHour.ToString("00") + ":00-" + worstHour.ToString("00") + ":59，共 " + hours[worstHour] + " 条。");
            sb.AppendLine("主要来源：");
            foreach (var kv in TopProviders(providers, 8)) sb.AppendLine("  " + kv.Key + "：" + kv.Value + " 条");
            return sb.ToString();
        }

        /// <summary>
        /// Copies the counts into a list, sorts it by count in descending order and yields at most
        /// take entries. List.Sort is not stable, so providers with equal counts may come out in
        /// any order.
        /// </summary>
        private IEnumerable<KeyValuePair<string,int>> TopProviders(Dictionary<string,int> providers, int take)
        {
            var list = new List<KeyValuePair<string, int>>(providers);
            list.Sort((a, b) => b.Value.CompareTo(a.Value));
            for (int i = 0; i < list.Count && i < take; i++) yield return list[i];
        }

        /// <summary>
        /// Warning when either ping series lost packets, when there are at least five evidence
        /// events, or when an adapter power risk was found; otherwise Info. It never returns Ok or
        /// Error. internet must be non-null because it is read without a guard; RunScheduledFault
        /// always measures it.
        /// </summary>
        private CheckStatus BuildScheduledStatus(List<ScheduledEventHit> events, PingStats gateway, PingStats internet, bool maySleep)
        {
            if ((gateway != null && gateway.LossPercent > 0) || internet.LossPercent > 0 || events.Count >= 5 || maySleep) return CheckStatus.Warning;
            return CheckStatus.Info;
        }

        /// <summary>
        /// The same tests as the status, minus maySleep, with a null guard on every argument.
        /// </summary>
        private static bool HasHighPriorityScheduledEvidence(List<ScheduledEventHit> events, PingStats gateway, PingStats internet)
        {
            return (gateway != null && gateway.LossPercent > 0) || (internet != null && internet.LossPercent > 0) || (events != null && events.Count >= 5);
        }

        /// <summary>
        /// Picks one sentence by fixed precedence: gateway loss, then internet loss with a clean or
        /// missing gateway, then adapter power risk, then five or more events, then 'not enough
        /// evidence'. Example: 0% gateway loss and 4% internet loss gives the carrier-side sentence
        /// even when ten events were found.
        /// </summary>
        private string BuildScheduledSummary(List<ScheduledEventHit> events, PingStats gateway, PingStats internet, bool maySleep)
        {
            if (gateway != null && gateway.LossPercent > 0) return "最可能原因：用户侧第一跳不稳定。网关 Ping 已丢包，优先查 Wi-Fi、网线、路由器或光猫。";
            // Reached only when the gateway showed no loss or was missing, so a missing gateway
            // combined with internet loss is still blamed on the carrier side.
            if ((gateway == null || gateway.LossPercent == 0) && internet.LossPercent > 0) return "最可能原因：外网/运营商侧链路不稳定。网关正常但外网丢包，优先查宽带线路、上联或运营商后台。";
            if (maySleep) return "发现可修复风险：活动物理网卡允许省电断开；该配置可能造成睡眠/唤醒后断网，但不能仅凭配置认定它就是定时掉线原因。";
            if (events.Count >= 5) return "最可能原因：本机网络驱动、WLAN、DHCP 或电源事件在近 7 天多次出现，需要对照用户掉线时间。";
            return "本机证据不足：当前没有抓到明确掉线原因。建议在故障发生的时间点立即复测，并结合光猫/运营商侧日志。";
        }

        /// <summary>
        /// Wraps the summary with the event count, both ping summaries and the power flag, then a
        /// fixed list of things the PC cannot observe. A null gateway prints a 'no gateway' line
        /// instead of calling FormatPing.
        /// </summary>
        private string BuildScheduledConclusion(List<ScheduledEventHit> events, PingStats gateway, PingStats internet, bool maySleep)
        {
            var sb = new StringBuilder();
            sb.AppendLine(BuildScheduledSummary(events, gateway, internet, maySleep));
            sb.AppendLine();
            sb.AppendLine("证据：");
            sb.AppendLine("- 系统相关事件：" + events.Count + " 条。");
            if (gateway != null) sb.AppendLine("- 网关短时采样：" + FormatPing(gateway)); else sb.AppendLine("- 网关短时采样：未获取到网关，无法验证第一跳。");
            sb.AppendLine("- 外网短时采样：" + FormatPing(internet));
            sb.AppendLine("- 网卡省电风险：" + (maySleep ? "发现疑似开启/允许省电的配置。" : "未发现明确证据。"));
            sb.AppendLine();
            sb.AppendLine("不能百分百确认的部分：光猫内部重启、光功率瞬时波动、OLT/BRAS 侧告警、运营商出口拥塞，需要后台日志或故障时现场复测。");
            return sb.ToString();
        }

        /// <summary>
        /// Reads 'netsh wlan show interfaces' and picks the signal and channel lines, trying the
        /// English label first and then the Chinese one. A signal from 1 to 44 percent is a High
        /// warning with a conclusion, a reading of 45 or more is Ok, and an unreadable or zero
        /// value stays Info.
        /// </summary>
        public void WifiAnalysis()
        {
            var r = ShellRunner.Cmd("netsh wlan show interfaces", 8000);
            var text = r.Output + r.Error;
            // PickValue matches by line prefix, so the first line starting with 'Signal' wins.
            // When no such line exists, the Chinese label is tried.
            var signal = PickValue(text, "Signal");
            if (signal == "") signal = PickValue(text, "信号");
            var channel = PickValue(text, "Channel");
            if (channel == "") channel = PickValue(text, "信道");
            int percent = ParsePercent(signal);
            CheckStatus status = CheckStatus.Info;
            ResultPriority priority = ResultPriority.Normal;
            SimpleConclusion simple = null;
            // Because && binds tighter than ||, this reads: netsh said there is no wireless
            // interface, or the output lacks the Chinese word for wireless and no signal was read.
            // Either case ends the check as Info.
            if (text.IndexOf("There is no wireless interface", StringComparison.OrdinalIgnoreCase) >= 0 || text.IndexOf("无线", StringComparison.Ordinal) < 0 && signal == "")
            {
                Emit("Wi-Fi", "无线网卡状态", CheckStatus.Info, "未检测到正在连接的 Wi-Fi，可能当前使用有线网络", text);
                return;
            }
            // Example: 'Signal : 38%' gives percent 38 and a warning; '80%' gives Ok. A percent of
            // 0 covers both a missing value and a real 0%.
            if (percent > 0 && percent < 45) { status = CheckStatus.Warning; priority = ResultPriority.High; simple = new SimpleConclusion { ShortTitle = "Wi-Fi 信号弱", Cause = "当前 Wi-Fi 信号约 " + percent + "%，距离远、隔墙或干扰会导致卡顿掉线。", Solution = "1. 靠近路由器\r\n2. 优先连接 5G Wi-Fi\r\n3. 调整路由器位置或改用网线" }; }
            else if (percent > 0) status = CheckStatus.Ok;
            Emit("Wi-Fi", "无线信号检测", status, signal == "" ? "未读取到 Wi-Fi 信号" : "信号 " + signal + "，信道 " + Blank(channel), text, priority, simple);
        }

        /// <summary>扫描周围 Wi-Fi，统计与本机同信道(2.4G 同组/5G 同频)的邻居数量，定位干扰</summary>
        private void WifiChannelScan(NetworkSnapshot s)
        {
            // Lists the visible networks with one block per BSSID, which the state machine below
            // reads line by line. The 15 s limit is longer than the other netsh calls get.
            var r = ShellRunner.Cmd("netsh wlan show networks mode=bssid", 15000);
            var text = r.Output + r.Error;
            // English and Chinese messages for a missing interface or a stopped WLAN AutoConfig
            // service all end the scan as Info with the raw text.
            if (text.IndexOf("no wireless interface", StringComparison.OrdinalIgnoreCase) >= 0 ||
                text.IndexOf("没有无线接口", StringComparison.Ordinal) >= 0 ||
                text.IndexOf("AutoConfig Service is not running", StringComparison.OrdinalIgnoreCase) >= 0 ||
                text.IndexOf("自动配置服务未运行", StringComparison.Ordinal) >= 0)
            {
                Emit("Wi-Fi", "同信道干扰扫描", CheckStatus.Info, "无可用无线网卡，跳过信道扫描", text);
                return;
            }

            // Parallel lists: index i of apChannels and of apSignals describe the same
            // neighbouring BSSID. Flush adds to both or to neither, so they always have the same
            // length.
            var apChannels = new List<int>();
            var apSignals = new List<int>();
            // 逐行状态机：遇到 "BSSIDn : aa:bb:..." 起新 AP，后续取 Signal/Channel
            string curBssid = null;
            string curSignal = null;
            string curChannel = null;
            // Commits the BSSID block being read, then clears the three fields. A block is kept
            // only if it has a BSSID, a channel containing a positive number, and a BSSID
            // different from the one this PC is connected to (compared without case). An absent
            // signal is recorded as 0. It runs at each new BSSID line and once after the loop.
            Action Flush = () =>
            {
                if (curBssid != null && curChannel != null)
                {
                    int ch;
                    // Takes the first run of digits in the channel text, so '6' and '6 (2.4 GHz)'
                    // both give 6.
                    if (int.TryParse(System.Text.RegularExpressions.Regex.Match(curChannel, @"\d+").Value, out ch) && ch > 0)
                    {
                        // 跳过本机自己连的那个 AP
                        if (string.IsNullOrEmpty(s.WifiBssid) || !string.Equals(curBssid, s.WifiBssid, StringComparison.OrdinalIgnoreCase))
                        {
                            apChannels.Add(ch);
                            apSignals.Add(ParsePercent(curSignal ?? ""));
                        }
                    }
                }
                curBssid = null; curSignal = null; curChannel = null;
            };

            // StringSplitOptions.None keeps blank lines; they match none of the prefixes, so they
            // are ignored.
            foreach (var line in text.Split(new[] { "\r\n", "\n" }, StringSplitOptions.None))
            {
                var trimmed = line.Trim();
                // BSSID 行：以 BSSID 开头(忽略编号后的空格) + ":" + MAC
                var mb = System.Text.RegularExpressions.Regex.Match(trimmed, @"^BSSID\s*\d+\s*:\s*([0-9a-fA-F\-:]+)");
                if (mb.Success)
                {
                    Flush();
                    curBssid = mb.Groups[1].Value;
                    continue;
                }
                // 不在 BSSID 块内则跳过
                if (curBssid == null) continue;

                // Signal and channel lines count only inside a BSSID block. A repeated label in
                // the same block overwrites the earlier value, and the value is everything after
                // the first colon.
                if (trimmed.StartsWith("Signal", StringComparison.OrdinalIgnoreCase) || trimmed.StartsWith("信号", StringComparison.Ordinal))
                {
                    int p = trimmed.IndexOf(':');
                    if (p > 0) curSignal = trimmed.Substring(p + 1).Trim();
                }
                else if (trimmed.StartsWith("Channel", StringComparison.OrdinalIgnoreCase) || trimmed.StartsWith("信道", StringComparison.Ordinal))
                {
                    int p = trimmed.IndexOf(':');
                    if (p > 0) curChannel = trimmed.Substring(p + 1).Trim();
                }
            }
            // Commits the last block, which has no following BSSID line to trigger Flush.
            Flush();

            // Zero neighbours after filtering, including the case where the only visible BSSID is
            // this PC's own, ends as Info with the raw scan.
            if (apChannels.Count == 0)
            {
                Emit("Wi-Fi", "同信道干扰扫描", CheckStatus.Info, "未扫描到周围 Wi-Fi 网络", text);
                return;
            }

            // 本机当前信道(可能是 "Channel : 6" 或空)
            int myChannel = 0;
            // Parses the first number in the snapshot's channel field. If there is no number,
            // myChannel stays 0, meaning there is no Wi-Fi channel to compare against.
            int.TryParse(System.Text.RegularExpressions.Regex.Match(s.WifiChannel ?? "", @"\d+").Value, out myChannel);

            // 2.4G 频段：信道 1-14；同组干扰范围 ±4(相邻信道有重叠即算附近干扰)
            bool is24 = myChannel >= 1 && myChannel <= 14;

            // Overlap rule: on 2.4 GHz a neighbour counts when its channel is within 4 of ours, so
            // channel 6 counts neighbours on 2 through 10; otherwise only an identical channel
            // counts. With myChannel 0, is24 is false and only channel-0 neighbours could match,
            // which Flush already dropped, so both counts stay 0.
            int sameChannel = 0;
            // Strong means a parsed signal of 60 percent or more; only strong overlapping
            // neighbours drive the warning below.
            int strongSameChannel = 0;
            for (int i = 0; i < apChannels.Count; i++)
            {
                bool overlap = is24
                    ? Math.Abs(apChannels[i] - myChannel) <= 4
                    : apChannels[i] == myChannel;
                if (!overlap) continue;
                sameChannel++;
                if (apSignals[i] >= 60) strongSameChannel++;
            }

            // 各信道/信道组统计(用于推荐)
            // 2.4G 按 1/6/11 三个不重叠组汇总；5G 按单信道号汇总
            var channelGroupCounts = new Dictionary<int, int>();
            // 2.4 GHz neighbours are bucketed by Group24 into the keys 1, 6 and 11, while other
            // channels keep their own number as the key. Since only 1-14 goes through Group24, a 5
            // GHz key never collides with a 2.4 GHz group.
            for (int i = 0; i < apChannels.Count; i++)
            {
                int ch = apChannels[i];
                int g = (ch >= 1 && ch <= 14) ? Group24(ch) : ch;
                if (!channelGroupCounts.ContainsKey(g)) channelGroupCounts[g] = 0;
                channelGroupCounts[g]++;
            }

            var sb = new StringBuilder();
            sb.AppendLine("周围可见 AP 总数：" + apChannels.Count);
            // The band label comes from the channel number alone: 1-14 is 2.4G, 36 and above is
            // 5G, and anything else gets no label.
            sb.AppendLine("本机信道：" + (myChannel == 0 ? "未获取（可能有线连接）" : myChannel.ToString()) + (is24 ? "（2.4G）" : myChannel >= 36 ? "（5G）" : ""));
            if (myChannel > 0)
            {
                sb.AppendLine("与本机信道重叠的邻居：" + sameChannel + " 个，其中强信号（≥60%）：" + strongSameChannel + " 个");
            }
            // Keys are printed in ascending order with their counts, so 2.4 GHz groups come before
            // 5 GHz channels.
            sb.Append("各信道组占用：" + string.Join("，", channelGroupCounts.OrderBy(kv => kv.Key).Select(kv => kv.Key + "号组 " + kv.Value + " 个").ToArray()));
            sb.AppendLine();
            sb.AppendLine("原始扫描：");
            sb.AppendLine(text);

            // Without a channel of our own only the inventory is reported; no recommendation or
            // interference verdict is made.
            if (myChannel == 0)
            {
                // 有 AP 列表但没连 Wi-Fi：给 AP 数量概览
                Emit("Wi-Fi", "同信道干扰扫描", CheckStatus.Info, "已扫描周围 " + apChannels.Count + " 个 Wi-Fi（当前未用 Wi-Fi，无本机信道可比对）", sb.ToString());
                return;
            }

            // 推荐信道：2.4G 优先推荐 1/6/11 中被占用最少的一组
            string suggest = "";
            if (is24)
            {
                // Picks, among groups 1, 6 and 11, the one with the fewest neighbours; a tie keeps
                // the earlier candidate because only a strictly smaller count replaces it. A
                // suggestion is made only if that group is not our own and is strictly less
                // crowded. Example: counts {1:2, 6:5, 11:2} with our channel 7 (group 6) suggests
                // 1 with 2 APs.
                int bestCh = 0; int bestCount = int.MaxValue;
                foreach (int candidate in new[] { 1, 6, 11 })
                {
                    int c = channelGroupCounts.ContainsKey(candidate) ? channelGroupCounts[candidate] : 0;
                    if (c < bestCount) { bestCount = c; bestCh = candidate; }
                }
                if (bestCh > 0 && bestCh != Group24(myChannel) && bestCount < (channelGroupCounts.ContainsKey(Group24(myChannel)) ? channelGroupCounts[Group24(myChannel)] : 0))
                    suggest = "建议把路由器 2.4G 信道改到 " + bestCh + "（该信道组当前仅 " + bestCount + " 个 AP，你所在信道组更拥挤）";
            }
            else
            {
                // 5 GHz candidates are compared by exact channel number, not by group, so a
                // neighbour on 40 does not count against 36.
                int[] candidates = { 36, 44, 149, 157 };
                int bestCh = 0; int bestCount = int.MaxValue;
                foreach (int candidate in candidates)
                {
                    int c = channelGroupCounts.ContainsKey(candidate) ? channelGroupCounts[candidate] : 0;
                    if (c < bestCount) { bestCount = c; bestCh = candidate; }
                }
                // Same rule as on 2.4 GHz: the chosen candidate must differ from our channel and
                // have strictly fewer APs. If no neighbour shares our channel, nothing can be
                // fewer than 0 and no suggestion is made.
                if (bestCh > 0 && bestCh != myChannel && bestCount < (channelGroupCounts.ContainsKey(myChannel) ? channelGroupCounts[myChannel] : 0))
                    suggest = "建议把路由器 5G 信道改到 " + bestCh + "（该信道当前仅 " + bestCount + " 个 AP）";
            }

            CheckStatus status = CheckStatus.Ok;
            ResultPriority priority = ResultPriority.Normal;
            SimpleConclusion simple = null;
            // Three or more strong overlapping neighbours give a Warning, and six or more raise it
            // to High. Fewer than three stays Ok, and the summary only appends the suggestion if
            // there is one.
            if (strongSameChannel >= 3)
            {
                status = CheckStatus.Warning;
                if (strongSameChannel >= 6) priority = ResultPriority.High;
                // When no suggestion was computed, the conclusion falls back to the usual channel
                // list for the band.
                simple = new SimpleConclusion { ShortTitle = "Wi-Fi 同信道干扰", Cause = "周围有 " + strongSameChannel + " 个强信号 Wi-Fi 与本机信道重叠，互相抢占无线空口时间，是 Wi-Fi 卡顿掉线的最常见根因。", Solution = "1. 登录路由器后台改信道：" + (suggest.Length > 0 ? suggest : is24 ? "2.4G 优先选 1/6/11" : "5G 优先选 36/44/149/157") + "\r\n2. 终端优先连 5G Wi-Fi\r\n3. 路由器远离微波炉/蓝牙设备" };
            }

            Emit("Wi-Fi", "同信道干扰扫描", status,
                strongSameChannel >= 3 ? "同信道强干扰 " + strongSameChannel + " 个，建议换信道" : "同信道干扰在正常范围（强干扰 " + strongSameChannel + " 个）" + (suggest.Length > 0 ? "；" + suggest : ""),
                sb.ToString(), priority, simple);
        }

        /// <summary>
        /// Called only with channels already known to lie in 1-14. A value below 1 would also map
        /// to 1, and anything above 8 maps to 11.
        /// </summary>
        private static int Group24(int ch)
        {
            // 2.4G 常用不重叠三组：1-3 归 1、4-8 归 6、9-14 归 11
            if (ch <= 3) return 1;
            if (ch <= 8) return 6;
            return 11;
        }

        /// <summary>
        /// 从 netsh int tcp show global 输出中提取接收窗口自动调优级别。
        /// 提取到具体值后在流程里做大小写不敏感比较，语言无关。
        /// 输入可能跨行，需逐行搜索。
        /// </summary>
        internal static string ExtractTcpAutotuneLevel(string netshOutput)
        {
            // Returns the text after the first colon on the first line that mentions the
            // auto-tuning label in English or Chinese, or null if no such line has a value. A null
            // input behaves like empty text. Example: 'Receive Window Auto-Tuning Level    :
            // normal' returns 'normal'.
            foreach (var raw in (netshOutput ?? "").Split(new[] { "\r\n", "\n" }, StringSplitOptions.None))
            {
                var l = raw.Trim();
                if (l.IndexOf("Auto-Tuning", StringComparison.OrdinalIgnoreCase) < 0 &&
                    l.IndexOf("自动调节", StringComparison.Ordinal) < 0)
                    continue;
                var colon = l.IndexOf(':');
                // A labelled line with no colon, or with the colon at position 0, is skipped and
                // the search goes on.
                if (colon <= 0) continue;
                var v = l.Substring(colon + 1).Trim();
                if (v.Length > 0) return v;
            }
            return null;
        }

        /// <summary>TCP 全局参数体检：自动调优 / RSS 等，自动调优被禁用/限制是下载限速的典型根因</summary>
        private void TcpGlobalCheck()
        {
            var r = ShellRunner.Cmd("netsh int tcp show global", 8000);
            var text = r.Output + r.Error;
            // null means neither language's label was found with a value; the caller reports that
            // as unreadable rather than as a fault.
            var autotune = ExtractTcpAutotuneLevel(text);
            if (autotune == null)
            {
                Emit("TCP", "全局参数体检", CheckStatus.Info, "未能读取 TCP 全局参数", text);
                return;
            }

            // normal：大小写不敏感比较，覆盖"normal"、"正常"、"NORMAL"等写法
            bool isNormal = string.Equals(autotune, "normal", StringComparison.OrdinalIgnoreCase)
                         || autotune.IndexOf("正常", StringComparison.Ordinal) >= 0;
            CheckStatus status; ResultPriority prio = ResultPriority.Normal; SimpleConclusion conc = null;
            string info;
            if (isNormal)
            {
                status = CheckStatus.Ok;
                info = "接收窗口自动调优级别为 normal，正常";
            }
            else
            {
                // disabled = 硬限速(自动调优被关)，其他非 normal = 受限但仍可用
                status = string.Equals(autotune, "disabled", StringComparison.OrdinalIgnoreCase) ? CheckStatus.Error : CheckStatus.Warning;
                // Priority follows status: only the exact word 'disabled', in any case, is an
                // Error with High priority. Any other level that is not normal is a Warning at
                // Normal priority.
                prio = status == CheckStatus.Error ? ResultPriority.High : ResultPriority.Normal;
                info = "接收窗口自动调优级别为 " + autotune + "（正常应为 normal），会限制下载速率";
                conc = new SimpleConclusion { ShortTitle = status == CheckStatus.Error ? "TCP 自动调优被禁用（限速根因）" : "TCP 自动调优被限制", Cause = "接收窗口自动调优被改为 " + autotune + "，Windows 无法按带宽动态扩大接收窗口，千兆宽带下载可能只剩几 MB/s。常见于『优化软件』或提速教程改坏。", Solution = "1. 使用一键修复恢复 TCP 自动调优为 normal\r\n2. 修复后无需重启立即生效\r\n3. 卸载声称能\"优化网络\"的第三方工具" };
            }
            Emit("TCP", "全局参数体检", status, info, text, prio, conc);
        }

        /// <summary>
        /// Measures the home segment (30 pings to the gateway) and the outside segment (15 pings to
        /// a fixed public address), about one second apart, to tell which side a stutter is on. The
        /// gateway verdict is checked first, so when both sides are bad the summary names only the
        /// home side.
        /// </summary>
        private void SteadyPingCheck(NetworkSnapshot s)
        {
            bool hasGw = !string.IsNullOrEmpty(s.Gateway);
            // The announced time is 30 s for a gateway series plus 15 s, matching the counts with
            // a 1 s pause; timeouts can make the run longer.
            if (_log != null) _log("卡顿分段定位：开始连续 Ping（约 " + ((hasGw ? 30 : 0) + 15) + " 秒，请稍候）...");
            var gw = hasGw ? PingMany(s.Gateway, 30, 1000, 1000) : null;
            var net = PingMany("223.5.5.5", 15, 1000, 1000);
            var sb = new StringBuilder();
            if (gw != null) sb.AppendLine("【户内段：本机 → 网关 " + s.Gateway + "】").AppendLine(FormatPing(gw)).AppendLine(gw.Raw).AppendLine();
            sb.AppendLine("【户外段：本机 → 223.5.5.5（阿里 DNS）】").AppendLine(FormatPing(net)).AppendLine(net.Raw);
            // The gateway is bad on any loss, a mean deviation above 10 ms, or a single reply
            // above 100 ms. The outside segment uses an average above 60 ms instead of the
            // maximum. Example: gateway replies of 2, 2, 3 and 150 ms give a maximum of 150 and
            // flag the home side.
            bool gwBad = gw != null && (gw.LossPercent > 0 || gw.JitterMs > 10 || gw.MaxMs > 100);
            bool netBad = net.LossPercent > 0 || net.JitterMs > 10 || net.AvgMs > 60;
            CheckStatus stat = CheckStatus.Ok; ResultPriority prio = ResultPriority.Normal; SimpleConclusion conc = null;
            string info;
            if (gwBad)
            {
                // Only the home-side finding is High; an outside-only finding keeps Normal
                // priority.
                stat = CheckStatus.Warning; prio = ResultPriority.High;
                info = "户内段（到网关）不稳定：" + FormatPing(gw) + "；卡顿在户内";
                conc = new SimpleConclusion { ShortTitle = "卡顿在户内段", Cause = "本机到光猫/路由器这一段存在丢包或延迟抖动（" + FormatPing(gw) + "），问题在 Wi-Fi、网线、路由器或光猫，与运营商线路无关。", Solution = "1. 有线用户：换网线/换路由器 LAN 口\r\n2. Wi-Fi 用户：先做同信道干扰扫描，必要时换信道\r\n3. 重启路由器和光猫\r\n4. 用修复工具箱复位网卡" };
            }
            else if (netBad)
            {
                stat = CheckStatus.Warning;
                info = "户内段稳定，但外网段异常：" + FormatPing(net) + "；卡顿在户外/运营商侧";
                conc = new SimpleConclusion { ShortTitle = "卡顿在户外段", Cause = "本机到网关稳定，但到外网基准 IP 存在丢包或延迟偏高（" + FormatPing(net) + "），问题在光猫上行、运营商线路或对端。", Solution = "1. 重启光猫（观察 LOS 告警灯）\r\n2. 核查光猫收光功率是否达标\r\n3. 持续异常请联系后台核查线路/端口" };
            }
            else
            {
                info = (gw != null ? "户内段 " + FormatPing(gw) + "；" : "") + "外网段 " + FormatPing(net) + "；链路稳定";
            }
            Emit("卡顿定位", "分段连续 Ping 测试", stat, info, sb.ToString(), prio, conc);
        }

        /// <summary>
        /// Resolves four live-streaming hosts and times one TCP connect to port 443 on each
        /// resolved address. A host counts as failed when resolution fails or the connect fails,
        /// times out after 3 s, or takes more than 800 ms. Three or more failures are an Error
        /// blamed on this line, and fewer are blamed on those hosts. The fastest passing host then
        /// gets a 15-ping jitter test.
        /// </summary>
        private void LiveStreamCheck()
        {
            // platforms and names pair by index and must keep the same length and order; the fixed
            // 4 used in the messages below matches their length.
            var platforms = new[] { "www.douyu.com", "www.huya.com", "live.bilibili.com", "live.douyin.com" };
            var names = new[] { "斗鱼", "虎牙", "B站直播", "抖音直播" };
            var details = new List<string>();
            int bad = 0; var failNames = new List<string>();
            string fastestHost = null; string fastestName = null; int fastestMs = int.MaxValue;
            for (int i = 0; i < platforms.Length; i++)
            {
                // ResolveHostMs returns null when the lookup throws and an empty string when it
                // returns no addresses. Both count as unresolved here, and connMs then stays -1.
                int resolveMs; var ip = ResolveHostMs(platforms[i], out resolveMs);
                int connMs = string.IsNullOrEmpty(ip) ? -1 : TcpConnectMs(ip, 443, 3000);
                // 异常判定收紧：解析成功且 TCP 443 一次连接 <=800ms 算正常
                bool ok = !string.IsNullOrEmpty(ip) && connMs >= 0 && connMs <= 800;
                // Only a passing host can become the fastest, and on a tie the earlier host is
                // kept.
                if (!ok) { bad++; failNames.Add(names[i]); }
                else if (connMs < fastestMs) { fastestMs = connMs; fastestHost = ip; fastestName = names[i]; }
                details.Add(names[i] + "（" + platforms[i] + "）：解析 " + (resolveMs < 0 ? "失败" : resolveMs + "ms") + "，连接 " + (connMs < 0 ? "失败/超时" : connMs + "ms") + (string.IsNullOrEmpty(ip) ? "" : "，CDN=" + ip));
            }
            // The ping series announced here is 15 echoes with a 400 ms pause, so about 6 s plus
            // the reply times.
            if (_log != null) _log("直播专项：" + (4 - bad) + "/4 平台可达" + (fastestHost != null ? "，正在对 " + fastestName + " CDN 做抖动测试（约 8 秒）..." : ""));
            var dsb = new StringBuilder();
            dsb.AppendLine("判定口径：解析成功且 TCP 443 连接 ≤800ms 为正常；≥3 个平台异常视为本线路问题。");
            dsb.Append(string.Join("\r\n", details.ToArray()));
            CheckStatus pStat = CheckStatus.Ok; ResultPriority pPrio = ResultPriority.Normal; SimpleConclusion pConc = null;
            string pInfo;
            if (bad >= 3)
            { pStat = CheckStatus.Error; pPrio = ResultPriority.High; pInfo = "4 个直播平台中 " + bad + " 个连接异常，问题指向本机/线路侧";
              pConc = new SimpleConclusion { ShortTitle = "直播平台普遍连接异常", Cause = "多个直播平台都解析失败或连接超时，通常是本机 DNS、代理/加速器残留或线路问题，不是单一平台的故障。", Solution = "1. 使用一键修复执行“直播急救”\r\n2. 若装有加速器/VPN，先退出后重测\r\n3. 修复后重新检测确认" }; }
            else pInfo = bad > 0 ? (4 - bad) + "/4 平台正常；" + string.Join("、", failNames.ToArray()) + " 异常，属该平台 CDN 侧问题（本线路正常）" : "斗鱼/虎牙/B站/抖音 4 个直播平台连接全部正常";
            Emit("直播专项", "直播平台连通性", pStat, pInfo, dsb.ToString(), pPrio, pConc);

            // 对连接最快的平台 CDN 做抖动测试
            if (fastestHost == null) return;
            // Pinged by IP, so DNS time is excluded; each echo has a 1 s timeout. Any loss, or a
            // mean deviation above 15 ms, gives a High warning with a conclusion.
            var cdn = PingMany(fastestHost, 15, 1000, 400);
            bool cdnBad = cdn.LossPercent > 0 || cdn.JitterMs > 15;
            var jsb = new StringBuilder();
            jsb.AppendLine("对 " + fastestName + " CDN（" + fastestHost + "）连续 Ping 15 次：");
            jsb.AppendLine(FormatPing(cdn));
            jsb.AppendLine(cdn.Raw);
            Emit("直播专项", "直播 CDN 抖动", cdnBad ? CheckStatus.Warning : CheckStatus.Ok,
                cdnBad ? "直播 CDN 链路抖动偏大（抖动 " + cdn.JitterMs.ToString("0.0") + "ms，丢包 " + cdn.LossPercent.ToString("0.0") + "%），直播可能转圈卡顿" : "直播 CDN 链路稳定（抖动 " + cdn.JitterMs.ToString("0.0") + "ms，无丢包）",
                jsb.ToString(), cdnBad ? ResultPriority.High : ResultPriority.Normal,
                cdnBad ? new SimpleConclusion { ShortTitle = "直播链路抖动偏大", Cause = "到直播 CDN 的延迟抖动超过 15ms 或存在丢包。直播是持续流传输，对抖动/丢包极其敏感——网页浏览无感、直播必卡。", Solution = "1. Wi-Fi 用户：查看“同信道干扰扫描”结果，按推荐信道调整或改连 5G\r\n2. 有线用户：换网线或路由器 LAN 口\r\n3. 对照“分段连续 Ping”结果定界户内/户外" } : null);
        }

        /// <summary>
        /// Uses GameLatencyService.Test for the gateway (10 samples) and for a public address (15)
        /// with stricter limits than SteadyPingCheck. A side is bad on gateway jitter above 5 ms or
        /// public jitter above 8 ms, any loss, or a failed test. When both sides are bad the
        /// wording names the home side. A null snapshot is tolerated and only skips the gateway.
        /// </summary>
        private void GameLatencyCheck(NetworkSnapshot s)
        {
            var gwIp = s != null ? (s.Gateway ?? "") : "";
            var gw = string.IsNullOrEmpty(gwIp) ? null : GameLatencyService.Test(gwIp, 10, null);
            var net = GameLatencyService.Test("223.5.5.5", 15, null);
            // A gateway test that reports failure counts as bad even before loss or jitter is
            // looked at; the same holds for the public test below.
            bool gwBad = gw != null && (!gw.Success || gw.LossPercent > 0 || gw.JitterMs > 5);
            bool netBad = !net.Success || net.LossPercent > 0 || net.JitterMs > 8;
            var sb = new StringBuilder();
            sb.AppendLine("判定口径（游戏级，比日常上网严格）：网关抖动 >5ms 或丢包即户内异常；公网基准抖动 >8ms 或丢包即线路异常。");
            if (gw != null) sb.AppendLine("网关 " + gwIp + "：平均 " + gw.AvgMs.ToString("0.0") + "ms，抖动 " + gw.JitterMs.ToString("0.0") + "ms，丢包 " + gw.LossPercent.ToString("0") + "%");
            else sb.AppendLine("网关：未获取到，跳过");
            if (net.Success) sb.AppendLine("公网基准 223.5.5.5：平均 " + net.AvgMs.ToString("0.0") + "ms，抖动 " + net.JitterMs.ToString("0.0") + "ms，丢包 " + net.LossPercent.ToString("0") + "%");
            else sb.AppendLine("公网基准 223.5.5.5：测试失败");
            sb.AppendLine("说明：此检测反映当前网络打游戏的流畅度；具体游戏延迟还与游戏服务器距离和运营商互联有关。");
            CheckStatus st; string info;
            ResultPriority prio = ResultPriority.Normal; SimpleConclusion conc = null;
            if (gwBad || netBad)
            {
                st = CheckStatus.Warning; prio = ResultPriority.High;
                // Example: gateway jitter 6.2 ms with public jitter 3 ms gives the home-side
                // wording; a clean gateway with 9 ms public jitter gives the external-line
                // wording.
                var where = gwBad ? "户内（Wi-Fi/网线/路由器）" : "外部线路";
                info = "游戏体验检测：网络抖动偏大（" + where + "），打游戏会不跟手";
                conc = new SimpleConclusion { ShortTitle = "游戏网络抖动偏大", Cause = "游戏对延迟抖动最敏感：抖动超过 5ms 或有任何丢包，操作就会有延迟感。问题出在" + where + "，网页浏览通常无感。", Solution = "1. 先点“② 一键修复”做本机稳定性优化（高性能电源+清缓存，可回滚）\r\n2. Wi-Fi 用户：按“同信道干扰扫描”推荐信道调整或改连 5G\r\n3. 有线用户：换网线或路由器 LAN 口\r\n4. 只在晚高峰抖动：属运营商拥塞，转后台核查" };
            }
            else
            {
                st = CheckStatus.Ok;
                // gw is null when no gateway was known, and its jitter then prints as '-'.
                info = "游戏体验检测：延迟抖动达标（网关抖动 " + (gw == null ? "-" : gw.JitterMs.ToString("0.0")) + "ms，公网抖动 " + net.JitterMs.ToString("0.0") + "ms），打游戏流畅";
            }
            Emit("游戏专项", "游戏级延迟抖动", st, info, sb.ToString(), prio, conc);
        }

        /// <summary>
        /// Times Dns.GetHostEntry and returns the first IPv4 address, otherwise the first address
        /// of any family, otherwise an empty string. When the lookup throws, ms stays -1 and null
        /// is returned, so callers can tell a failure from an empty answer.
        /// </summary>
        private string ResolveHostMs(string host, out int ms)
        {
            ms = -1;
            try
            {
                var sw = System.Diagnostics.Stopwatch.StartNew();
                var entry = System.Net.Dns.GetHostEntry(host);
                sw.Stop(); ms = (int)sw.ElapsedMilliseconds;
                foreach (var a in entry.AddressList) if (a.AddressFamily == AddressFamily.InterNetwork) return a.ToString();
                return entry.AddressList.Length > 0 ? entry.AddressList[0].ToString() : "";
            }
            catch { return null; }
        }

        /// <summary>
        /// Returns the connect time in milliseconds, or -1 if the connect does not finish within
        /// timeoutMs or throws. EndConnect rethrows a refused or failed connect, which the catch
        /// turns into -1. The stopwatch starts before BeginConnect, so name resolution is included
        /// when host is a name.
        /// </summary>
        private int TcpConnectMs(string host, int port, int timeoutMs)
        {
            try
            {
                using (var tcp = new TcpClient())
                {
                    var sw = System.Diagnostics.Stopwatch.StartNew();
                    var ar = tcp.BeginConnect(host, port, null, null);
                    // Closing on timeout drops the pending connect; the result is -1 and no
                    // elapsed time is reported.
                    if (!ar.AsyncWaitHandle.WaitOne(timeoutMs)) { tcp.Close(); return -1; }
                    tcp.EndConnect(ar); sw.Stop(); return (int)sw.ElapsedMilliseconds;
                }
            }
            catch { return -1; }
        }

        /// <summary>
        /// Tries the gateway first, then four common private management addresses. Each address
        /// gets one 700 ms ping and 900 ms connects to ports 80 and 443. A single success at any
        /// address makes the whole result Ok; if nothing answers, the result is a High warning with
        /// a conclusion.
        /// </summary>
        public void ProbeOnt(NetworkSnapshot s)
        {
            var candidates = new List<string>();
            if (!string.IsNullOrEmpty(s.Gateway)) candidates.Add(s.Gateway);
            candidates.AddRange(new[] { "192.168.1.1", "192.168.0.1", "192.168.100.1", "192.168.18.1" });
            var results = new List<string>();
            bool any = false;
            // Unique keeps the first occurrence and drops empties, so a gateway equal to one of
            // the fixed addresses is probed only once.
            foreach (var host in Unique(candidates))
            {
                var ping = PingOnce(host, 700);
                var http = TestTcp(host, 80, 900);
                var https = TestTcp(host, 443, 900);
                if (ping || http || https) any = true;
                results.Add(host + "：Ping " + (ping ? "可达" : "不可达") + "，HTTP " + (http ? "可访问" : "不可访问") + "，HTTPS " + (https ? "可访问" : "不可访问"));
            }
            Emit("光猫/路由器", "管理地址探测", any ? CheckStatus.Ok : CheckStatus.Warning, any ? "发现可达的光猫/路由器管理地址" : "未发现可达的常见管理地址", string.Join("\r\n", results.ToArray()), any ? ResultPriority.Normal : ResultPriority.High, any ? null : new SimpleConclusion { ShortTitle = "光猫/路由器不可达", Cause = "常见光猫/路由器管理地址都 Ping 不通，可能是网线、Wi-Fi 或设备故障。", Solution = "1. 检查网线/Wi-Fi 连接\r\n2. 重启光猫和路由器\r\n3. 确认光猫电源和指示灯" });
        }

        /// <summary>
        /// Runs one named repair. renew, flushdns, arp, winsock and proxy go through cmd and share
        /// the result code below. adapter is handled entirely inside its case with PowerShell and
        /// returns early. An unknown kind emits an Error and runs nothing. A non-zero cmd exit code
        /// is a Warning, since the wording allows that it may only mean missing admin rights.
        /// </summary>
        public void Repair(string kind, string adapter)
        {
            string cmd;
            int timeout = 20000;
            switch (kind)
            {
                case "renew":
                    // release 会短暂断网，给足超时
                    cmd = "ipconfig /release & ipconfig /renew"; timeout = 45000; break;
                case "flushdns":
                    cmd = "ipconfig /flushdns"; break;
                case "arp":
                    cmd = "arp -d *"; break;
                case "winsock":
                    // '&' runs the second command whether or not the first succeeded, so the exit
                    // code seen below is that of the last command.
                    cmd = "netsh winsock reset & netsh int ip reset"; break;
                case "proxy":
                    cmd = "netsh winhttp reset proxy"; break;
                case "adapter":
                    if (string.IsNullOrEmpty(adapter))
                    {
                        Emit("网络修复", "重启网卡", CheckStatus.Error, "未获取到当前网卡名称", "请先刷新状态后重试。", ResultPriority.High);
                        return;
                    }
                    // Single quotes in the adapter name are doubled for the PowerShell
                    // single-quoted strings. The adapter is disabled, given two seconds, then
                    // enabled, all within 45 s.
                    var r0 = ShellRunner.PowerShell("Disable-NetAdapter -Name '" + adapter.Replace("'", "''") + "' -Confirm:$false; Start-Sleep -Seconds 2; Enable-NetAdapter -Name '" + adapter.Replace("'", "''") + "' -Confirm:$false", 45000);
                    Emit("网络修复", "重启网卡", r0.ExitCode == 0 ? CheckStatus.Ok : CheckStatus.Error, r0.ExitCode == 0 ? "已重启网卡" : "重启网卡失败", r0.Output + r0.Error, r0.ExitCode == 0 ? ResultPriority.Normal : ResultPriority.High);
                    return;
                default:
                    Emit("网络修复", "未知修复项", CheckStatus.Error, "未知修复项：" + kind, "", ResultPriority.High);
                    return;
            }
            var r = ShellRunner.Cmd(cmd, timeout);
            // kind becomes the result name, so these results are titled with the raw key such as
            // 'flushdns'.
            Emit("网络修复", kind, r.ExitCode == 0 ? CheckStatus.Ok : CheckStatus.Warning,
                r.ExitCode == 0 ? "命令已执行" : "命令执行失败或需要管理员权限", r.Output + r.Error, r.ExitCode == 0 ? ResultPriority.Normal : ResultPriority.High);
        }

        /// <summary>
        /// Pings the gateway ten times with a 1 s timeout and an 80 ms pause. No replies is an
        /// Error with High priority; any loss or a reply above 50 ms is a Warning at Normal
        /// priority; otherwise the result is Ok with no conclusion. A missing gateway is reported
        /// as a High warning and nothing is pinged.
        /// </summary>
        private void GatewayPing(NetworkSnapshot s)
        {
            if (string.IsNullOrEmpty(s.Gateway)) { Emit("光猫/路由器", "网关 Ping", CheckStatus.Warning, "未获取到默认网关", "无法测试第一跳。", ResultPriority.High, new SimpleConclusion { ShortTitle = "找不到光猫/路由器", Cause = "电脑没有拿到默认网关，通常是网线、Wi-Fi 或 DHCP 异常。", Solution = "1. 检查网线/Wi-Fi\r\n2. 重启光猫和路由器\r\n3. 刷新 IP 地址" }); return; }
            var ps = PingMany(s.Gateway, 10, 1000, 80);
            // Example: 9 of 10 replies, all under 5 ms, gives 10% loss and a Warning; 0 of 10
            // gives an Error.
            var status = ps.Received == 0 ? CheckStatus.Error : (ps.LossPercent > 0 || ps.MaxMs > 50 ? CheckStatus.Warning : CheckStatus.Ok);
            var priority = status == CheckStatus.Error ? ResultPriority.High : ResultPriority.Normal;
            Emit("光猫/路由器", "Ping 网关", status, FormatPing(ps), ps.Raw, priority, status == CheckStatus.Ok ? null : new SimpleConclusion { ShortTitle = "连接光猫不稳定", Cause = "网关 Ping 丢包或延迟偏高，问题多在网线、Wi-Fi、路由器或光猫侧。", Solution = "1. 换网线/靠近路由器\r\n2. 重启光猫和路由器\r\n3. 仍异常请检查光猫指示灯" });
        }

        /// <summary>
        /// Pings two public IPs and two host names five times each and emits one result per target.
        /// A target with no replies, any loss, or an average above 150 ms is a Warning. Only when
        /// all four targets got zero replies is an extra Error result added.
        /// </summary>
        private void InternetPingTrace()
        {
            var targets = new[] { "223.5.5.5", "114.114.114.114", "www.baidu.com", "www.qq.com" };
            int failed = 0;
            foreach (var t in targets)
            {
                var ps = PingMany(t, 5, 1200, 120);
                var status = ps.Received == 0 ? CheckStatus.Warning : (ps.LossPercent > 0 || ps.AvgMs > 150 ? CheckStatus.Warning : CheckStatus.Ok);
                // 只有 5 次全丢(Received==0)才算失败：丢包/高延迟仍有连通，不应计入"完全不通"
                if (ps.Received == 0) failed++;
                // failed grows as the loop runs, so High can appear only on the last target, and
                // only when every earlier target also got no reply.
                var priority = failed == targets.Length ? ResultPriority.High : ResultPriority.Normal;
                var summary = FormatPing(ps);
                if (ps.Received == 0) summary += "（单个公网目标不回 ICMP 不一定代表断网，请结合其他目标）";
                Emit("外网连通", "Ping " + t, status, summary, ps.Raw, priority);
            }
            if (failed == targets.Length) Emit("外网连通", "外网完全不通", CheckStatus.Error, "所有外网目标均 Ping 失败", "可能是光猫未拨号、欠费停机、线路故障或本机网络配置异常。", ResultPriority.High, new SimpleConclusion { ShortTitle = "完全上不了网", Cause = "所有外网目标均不可达。", Solution = "1. 看光猫 LOS/PON 指示灯\r\n2. 重启光猫\r\n3. 确认宽带是否欠费\r\n4. 联系后台排障" });
        }

        private void DnsCheck()
        {
            // 本地运营商 DNS 与公共 DNS
            var dns = new[] { "221.12.33.227", "221.12.1.227", "123.123.123.123", "223.5.5.5", "114.114.114.114", "119.29.29.29" };
            var details = new List<string>();
            int ok = 0;
            var hijack = new List<string>(); // 可疑：公网域名被解析到回环/私网
            foreach (var d in dns)
            {
                var sw = System.Diagnostics.Stopwatch.StartNew();
                var r = ShellRunner.Cmd("nslookup www.qq.com " + d, 7000);
                sw.Stop();
                var text = r.Output + r.Error;
                var ips = new List<string>();
                // Every dotted-quad in the output counts except the queried server's own address,
                // and repeats are dropped, so order follows first appearance.
                foreach (System.Text.RegularExpressions.Match m in System.Text.RegularExpressions.Regex.Matches(text, @"(\d{1,3}\.){3}\d{1,3}"))
                {
                    var ip = m.Value;
                    if (ip == d) continue;
                    if (!ips.Contains(ip)) ips.Add(ip);
                }
                bool success = ips.Count > 0;
                if (success) ok++;
                foreach (var ip in ips)
                {
                    var a = ip;
                    if (a.StartsWith("127.") || a == "0.0.0.0" || NetworkInfoService.IsPrivateIp(a))
                    {
                        var tag = d + " -> " + a;
                        if (!hijack.Contains(tag)) hijack.Add(tag);
                    }
                }
                details.Add(d + "：" + (success ? "成功" : "失败") + "，耗时 " + sw.ElapsedMilliseconds + "ms，解析结果：" + (ips.Count == 0 ? "无" : string.Join(", ", ips.ToArray())) + "\r\n" + text);
            }
            // Error when no server worked; Warning below half, where the integer 6 / 2 is 3, so 1
            // or 2 working servers; Ok otherwise. Example: 3 of 6 working is Ok.
            var status = ok == 0 ? CheckStatus.Error : (ok < dns.Length / 2 ? CheckStatus.Warning : CheckStatus.Ok);
            Emit("DNS", "解析测试", status, "可用 DNS " + ok + "/" + dns.Length, string.Join("\r\n----------------\r\n", details.ToArray()), status == CheckStatus.Error ? ResultPriority.High : ResultPriority.Normal, status == CheckStatus.Ok ? null : new SimpleConclusion { ShortTitle = "DNS 解析异常", Cause = "多个 DNS 服务器解析失败，会导致网页打不开或 App 连接慢。", Solution = "1. 清除 DNS 缓存\r\n2. 切换 DNS\r\n3. 重启光猫/路由器" });
            // Independent of the status above: even with every server working, a single loopback
            // or private answer adds a High warning.
            if (hijack.Count > 0)
                Emit("DNS", "劫持疑点", CheckStatus.Warning, "公网域名被解析到回环/私网地址（" + hijack.Count + " 处）", "可疑映射：\r\n" + string.Join("\r\n", hijack.ToArray()) + "\r\n常见于路由器/光猫 DNS 劫持、运营商缓存或本机 hosts 被改。", ResultPriority.High, new SimpleConclusion { ShortTitle = "疑似 DNS 劫持", Cause = "www.qq.com 这类公网域名被解析到回环或私网地址，正常应解析到公网 IP。", Solution = "1. 检查光猫/路由器的 DNS 设置\r\n2. 使用修复工具箱切换 DNS\r\n3. 检查 hosts 文件是否被改" });
        }

        /// <summary>
        /// Dumps the whole ARP cache as an Info result; skipped when there is no gateway.
        /// </summary>
        private void LanScan(NetworkSnapshot s)
        {
            if (string.IsNullOrEmpty(s.Gateway)) { Emit("局域网", "ARP 表", CheckStatus.Info, "无网关，跳过局域网扫描", ""); return; }
            var r = ShellRunner.Cmd("arp -a", 8000);
            Emit("局域网", "ARP 表", CheckStatus.Info, "已读取局域网邻居缓存", r.Output + r.Error, ResultPriority.Normal, new SimpleConclusion { ShortTitle = "局域网设备列表", Cause = "显示当前局域网内已知设备的 IP 和 MAC 地址。", Solution = "如设备过多或异常，可清除 ARP 缓存或检查是否有陌生设备接入。" });
        }

        /// <summary>
        /// Combines two readings: the MTU of connected IPv4 interfaces from a PowerShell table, and
        /// a 1472-byte ping with don't-fragment set. An interface MTU other than 1500 or 1492 is a
        /// High warning. Otherwise a fragmentation reply is Info, because the limit lies upstream.
        /// If neither applies, the result is Ok.
        /// </summary>
        private void PortAndMtu()
        {
            var mtu = ShellRunner.PowerShell("Get-NetIPInterface -AddressFamily IPv4 | Where-Object {$_.ConnectionState -eq 'Connected'} | Select-Object InterfaceAlias,NlMtu | Format-Table -AutoSize", 8000);
            var mtuText = mtu.Output + mtu.Error;
            var mtuOdd = false;
            int mtuValue = 0;
            // Takes every 3-4 digit number with whitespace on both sides and keeps those from 68
            // to 9216. The first that is neither 1500 nor 1492 ends the scan and marks MTU as odd.
            // Otherwise mtuValue ends as the last valid number. Example: values 1500 then 1400
            // give mtuOdd with 1400.
            var mtuMatches = System.Text.RegularExpressions.Regex.Matches(mtuText, @"\s(\d{3,4})\s");
            foreach (System.Text.RegularExpressions.Match m in mtuMatches)
            {
                int v;
                if (int.TryParse(m.Groups[1].Value, out v) && v >= 68 && v <= 9216)
                {
                    mtuValue = v;
                    if (v != 1500 && v != 1492) { mtuOdd = true; break; }
                }
            }
            // 1472 data bytes plus 28 bytes of IPv4 and ICMP headers make exactly a 1500-byte
            // packet, which is why this size is probed.
            var ping = ShellRunner.Cmd("ping www.baidu.com -f -l 1472 -n 2", 8000);
            var pingText = ping.Output + ping.Error;
            // DF 置位的 1472 字节大包提示需要分片 → 上游路径 MTU 小于 1500
            bool wideMtuPathOk = pingText.IndexOf("Packet needs to be fragmented", StringComparison.OrdinalIgnoreCase) >= 0
                                 || pingText.IndexOf("需要拆分", StringComparison.Ordinal) >= 0;
            var detail = "本机网卡 MTU：\r\n" + mtuText.Trim() + "\r\n\r\n大包测试：\r\n" + pingText;
            CheckStatus status;
            SimpleConclusion simple = null;
            if (mtuOdd)
            {
                status = CheckStatus.Warning;
                simple = new SimpleConclusion { ShortTitle = "本机 MTU 异常(" + mtuValue + ")", Cause = "本机网卡 MTU 设置为 " + mtuValue + "，非标准值(1500/1492)，可能导致部分网页打不开或图片加载不全。", Solution = "1. 使用一键修复恢复 MTU 为 1500\r\n2. PPPoE 拨号用户可尝试 1492\r\n3. 重启网络设备" };
            }
            else if (wideMtuPathOk)
            {
                // 本机 MTU 已正常但 1472 大包仍需分片 → 上游网络路径限制(常见: PPPoE/运营商设备 MTU 不是 1500)，属正常现象
                status = CheckStatus.Info;
                simple = new SimpleConclusion { ShortTitle = "路径 MTU 受限(非本机问题)", Cause = "本机网卡 MTU 已是标准值(" + (mtuValue > 0 ? mtuValue.ToString() : "1500") + ")，但 1472 字节大包经过网络时仍需分片。这通常是光猫/路由器的 PPPoE 拨号 MTU 为 1492 所致，属于正常现象，不影响上网。", Solution = "1. 本机 MTU 已正常，无需修复\r\n2. 如网页仍打不开，检查光猫/路由器 MTU 设置\r\n3. PPPoE 拨号环境下大包分片是正常的" };
            }
            else
            {
                status = CheckStatus.Ok;
            }
            Emit("MTU", "大包测试", status, status == CheckStatus.Warning ? "本机 MTU 异常" : wideMtuPathOk ? "大包需分片(上游限制，非本机问题)" : "MTU 正常", detail, status == CheckStatus.Warning ? ResultPriority.High : ResultPriority.Normal, simple);
        }

        /// <summary>
        /// Eight pings to a public address. The result is a Warning when none return, the average
        /// exceeds 120 ms or the mean deviation exceeds 50 ms; the same limits decide priority and
        /// whether a conclusion is attached.
        /// </summary>
        private void SpeedEstimate()
        {
            var ps = PingMany("223.5.5.5", 8, 1000, 80);
            Emit("体验估算", "延迟/抖动", ps.Received == 0 || ps.AvgMs > 120 || ps.JitterMs > 50 ? CheckStatus.Warning : CheckStatus.Ok, "平均 " + ps.AvgMs.ToString("0.0") + "ms，抖动 " + ps.JitterMs.ToString("0.0") + "ms，丢包 " + ps.LossPercent.ToString("0.0") + "%", ps.Raw, ps.Received > 0 && ps.AvgMs <= 120 && ps.JitterMs <= 50 ? ResultPriority.Normal : ResultPriority.High, ps.Received > 0 && ps.AvgMs <= 120 && ps.JitterMs <= 50 ? null : new SimpleConclusion { ShortTitle = "网络延迟高", Cause = "延迟或抖动偏高，可能导致网页慢、视频卡顿、游戏掉线。", Solution = "1. 检查网线/Wi-Fi 信号\r\n2. 重启光猫/路由器\r\n3. 联系运营商检查线路" });
        }

        /// <summary>
        /// TCP 重传率诊断：检测系统 TCP 统计中的重传比例。
        /// 重传率过高是 TCP 慢/卡顿的直接原因之一。
        /// 正常重传率<1%，>2%即异常，>5%严重。
        /// </summary>
        public void TcpRetransmissionCheck()
        {
            // PowerShell 读取 TCPv4 重传统计
            var retransCmd = ShellRunner.PowerShell("(Get-Counter -Counter '\\TCPv4\\Segments Retransmitted/sec' -ErrorAction SilentlyContinue).CounterSamples.CookedValue", 8000);

            // 间隔 2 秒后采样发送速率并再次采样重传速率
            Thread.Sleep(2000);
            // Each Get-Counter call returns one per-second rate. The retransmission rate is read
            // before and after a two-second wait and averaged, while the sent rate is read once in
            // between. Example: 3 and 5 retransmissions per second with 200 segments sent per
            // second give an average of 4 and a ratio of 2.00%, which is not above 2 and stays Ok.
            var sentCmd = ShellRunner.PowerShell("(Get-Counter -Counter '\\TCPv4\\Segments Sent/sec' -ErrorAction SilentlyContinue).CounterSamples.CookedValue", 8000);
            var retransCmd2 = ShellRunner.PowerShell("(Get-Counter -Counter '\\TCPv4\\Segments Retransmitted/sec' -ErrorAction SilentlyContinue).CounterSamples.CookedValue", 8000);

            double retrans = ParseDouble(retransCmd.Output + retransCmd.Error);
            double sent = ParseDouble(sentCmd.Output + sentCmd.Error);
            double retrans2 = ParseDouble(retransCmd2.Output + retransCmd2.Error);

            double avgRetrans = (retrans + retrans2) / 2.0;
            // With nothing sent, the ratio is forced to 0, so an idle link always reports Ok.
            double retransRatio = sent > 0 ? (avgRetrans / sent) * 100.0 : 0;

            var sb = new StringBuilder();
            sb.AppendLine("重传采样1：" + retrans + " /sec");
            sb.AppendLine("发送速率：" + sent + " /sec");
            sb.AppendLine("重传采样2：" + retrans2 + " /sec");
            sb.AppendLine("平均重传：" + avgRetrans.ToString("0.00") + " /sec");
            sb.AppendLine("重传率：" + retransRatio.ToString("0.00") + "%");

            CheckStatus status = CheckStatus.Ok;
            ResultPriority priority = ResultPriority.Normal;
            SimpleConclusion simple = null;

            // Both thresholds are strict: above 5% is High with a conclusion, and above 2% is a
            // warning at Normal priority.
            if (retransRatio > 5.0)
            {
                status = CheckStatus.Warning;
                priority = ResultPriority.High;
                simple = new SimpleConclusion
                {
                    ShortTitle = "TCP重传率过高",
                    Cause = "TCP 重传率约 " + retransRatio.ToString("0.00") + "%，超过 5%，网络质量较差，可能导致网页慢、视频卡顿。",
                    Solution = "1. 检查网线/Wi-Fi 信号\r\n2. 重启光猫/路由器\r\n3. 联系运营商检查线路\r\n4. 必要时重置 TCP/IP 协议栈"
                };
            }
            else if (retransRatio > 2.0)
            {
                status = CheckStatus.Warning;
                simple = new SimpleConclusion
                {
                    ShortTitle = "TCP重传率偏高",
                    Cause = "TCP 重传率约 " + retransRatio.ToString("0.00") + "%，超过 2%，存在一定网络抖动。",
                    Solution = "1. 观察是否持续\r\n2. 检查网线/Wi-Fi 信号\r\n3. 重启网络设备"
                };
            }

            Emit("TCP", "TCP 重传率", status,
                "重传率 " + retransRatio.ToString("0.00") + "% (阈值 2%/5%)",
                sb.ToString(), priority, simple);
        }

        /// <summary>
        /// Returns the first number in the text, allowing a leading minus and a decimal dot, or 0
        /// when there is none. Example: '12.5\r\n' gives 12.5. Empty or error-only text also gives
        /// 0, the same value as a real zero rate.
        /// </summary>
        private static double ParseDouble(string text)
        {
            if (string.IsNullOrEmpty(text)) return 0;
            var m = System.Text.RegularExpressions.Regex.Match(text, @"-?\d+\.?\d*");
            double v;
            if (m.Success && double.TryParse(m.Value, out v)) return v;
            return 0;
        }

        /// <summary>
        /// Flags a low rate only when the text is in Mbps and starts with none of '1000', '2.',
        /// '5.' or '10 '; a Gbps string is never low. Example: '100 Mbps' is low and '1000 Mbps' is
        /// not. s.LinkSpeed is read without a null guard, so the snapshot must supply a value.
        /// </summary>
        private void LinkSpeedCheck(NetworkSnapshot s)
        {
            bool low = s.LinkSpeed.IndexOf("Mbps", StringComparison.OrdinalIgnoreCase) >= 0 && !s.LinkSpeed.StartsWith("1000") && !s.LinkSpeed.StartsWith("2.") && !s.LinkSpeed.StartsWith("5.") && !s.LinkSpeed.StartsWith("10 ");
            Emit("网卡", "协商速率", low ? CheckStatus.Warning : CheckStatus.Ok, "当前协商速率：" + Blank(s.LinkSpeed), s.Duplex, low ? ResultPriority.High : ResultPriority.Normal, low ? new SimpleConclusion { ShortTitle = "网口速率偏低", Cause = "网卡协商速率不是千兆，可能是网线、接口或路由器端口限制。", Solution = "1. 换六类/超五类网线\r\n2. 换光猫/路由 LAN 口\r\n3. 检查网卡速率设置" } : null);
        }

        /// <summary>
        /// 带宽达标检测：检测线路带宽是否达标，定位网线故障导致的降级
        /// 常见问题：网卡支持千兆但协商到百兆(网线4芯/网口配置)，下载上传跑不满
        /// </summary>
        public void BandwidthCheck(NetworkSnapshot s)
        {
            var sb = new StringBuilder();
            sb.AppendLine("===== 带宽达标检测 =====");
            sb.AppendLine("时间：" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
            sb.AppendLine();
            
            _log("带宽测速开始：正在分析网卡信息...");
            
            // 1. 网卡协商速率分析
            long linkSpeedMbps = 0;
            // The bracketed placeholder of a wired PC is no SSID, so only a real one counts as Wi-Fi.
            bool isWifi = NetworkInfoService.IsRealWifiSsid(s.WifiSsid);
            // Converts the snapshot rate to Mbps: a Gbps value is multiplied by 1000 and
            // truncated, and an Mbps value is truncated. Text that does not parse leaves 0.
            // Example: '2.5 Gbps' gives 2500 and '100 Mbps' gives 100.
            try
            {
                // 解析协商速率，如 "100 Mbps" 或 "1 Gbps"
                var speedStr = (s.LinkSpeed ?? "").Trim();
                if (speedStr.IndexOf("Gbps", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    double g;
                    if (double.TryParse(speedStr.Replace("Gbps", "").Trim(), out g))
                        linkSpeedMbps = (long)(g * 1000);
                }
                else if (speedStr.IndexOf("Mbps", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    double m;
                    if (double.TryParse(speedStr.Replace("Mbps", "").Trim(), out m))
                        linkSpeedMbps = (long)m;
                }
            }
            catch { }
            
            sb.AppendLine("网卡协商速率：" + Blank(s.LinkSpeed) + " (" + linkSpeedMbps + " Mbps)");
            sb.AppendLine("连接类型：" + (isWifi ? "Wi-Fi (" + (NetworkInfoService.IsRealWifiSsid(s.WifiSsid) ? s.WifiSsid : "未连接") + ")" : "有线"));
            if (!string.IsNullOrEmpty(s.Duplex)) sb.AppendLine("双工模式：" + s.Duplex);
            
            // 网卡实际能力(NetworkInterface API)
            long maxSpeedBps = 0;
            string maxSpeedAdapter = "";
            // Takes the highest Speed of any interface that is up and not loopback. That may be a
            // different adapter from the snapshot's, and the value is in bits per second.
            try
            {
                var nis = NetworkInterface.GetAllNetworkInterfaces();
                foreach (var ni in nis)
                {
                    if (ni.OperationalStatus != OperationalStatus.Up) continue;
                    if (ni.NetworkInterfaceType == NetworkInterfaceType.Loopback) continue;
                    long spd = ni.Speed;
                    if (spd > maxSpeedBps)
                    {
                        maxSpeedBps = spd;
                        maxSpeedAdapter = ni.Name + " (" + ni.Description + ")";
                    }
                }
                sb.AppendLine("网卡最高速率：" + (maxSpeedBps / 1000000) + " Mbps (" + maxSpeedAdapter + ")");
            }
            catch (Exception ex)
            {
                sb.AppendLine("网卡能力检测异常：" + ex.Message);
            }
            
            // 2. 千兆网卡降级诊断(网线故障核心)
            bool supportsGigabit = linkSpeedMbps > 0 && linkSpeedMbps <= 100;
            // supportsGigabit above is true for a parsed rate from 1 to 100 Mbps. Together with a
            // hardware maximum of at least 1,000,000,000 bps it picks out a gigabit-capable
            // adapter linked at 100 or less. Example: '100 Mbps' on an adapter whose highest Speed
            // is 1000000000 matches; a 1000 Mbps link sets negotiatedGigabit instead.
            bool negotiatedGigabit = linkSpeedMbps >= 1000;
            bool isHardwareGigabit = maxSpeedBps >= 1000000000;
            
            sb.AppendLine();
            sb.AppendLine("===== 线序/降级分析 =====");
            
            // Wi-Fi skips the cable analysis entirely. A wired link between 101 and 999 Mbps
            // matches none of the branches and adds nothing here.
            if (isWifi)
            {
                sb.AppendLine("当前使用 Wi-Fi，速率受信号和频段影响");
                sb.AppendLine("Wi-Fi 信号：" + Blank(s.WifiSignal));
                sb.AppendLine("Wi-Fi 频段：" + Blank(s.WifiBand));
                if (!string.IsNullOrEmpty(s.WifiBand) && s.WifiBand.IndexOf("2.4", StringComparison.Ordinal) >= 0)
                {
                    sb.AppendLine("提示：使用 2.4G Wi-Fi，理论速率上限约 300-450 Mbps，实际通常 50-100 Mbps");
                }
            }
            else
            {
                if (supportsGigabit && !negotiatedGigabit && isHardwareGigabit)
                {
                    sb.AppendLine("严重提示：网卡支持千兆但只协商到百兆！");
                    sb.AppendLine("  这是典型的网线故障：网线 8 芯中只有 1236 四芯连通");
                    sb.AppendLine("  百兆只使用 1236 线序，千兆必须 8 芯全通");
                    sb.AppendLine("  原因：网线质量差/水晶头压接不良/某芯断裂");
                }
                else if (supportsGigabit && !negotiatedGigabit && !isHardwareGigabit)
                {
                    sb.AppendLine("提示：网卡本身只支持百兆，无法跑千兆");
                    sb.AppendLine("  需要更换千兆网卡(USB 千兆网卡约 30-50 元)");
                }
                else if (negotiatedGigabit)
                {
                    sb.AppendLine("✓ 网卡协商速率已达千兆，网线 8 芯正常");
                }
            }
            
            // 3. 实测速度下载测试
            sb.AppendLine();
            sb.AppendLine("===== 实测下载速度 =====");
            
            double totalKBps = 0;
            string bestServer = "";
            
            // Three fixed download URLs are tried one after another, and only the fastest result
            // is kept.
            var servers = new[] {
                "https://cdn.npmmirror.com/binaries/python/3.12.0/python-3.12.0-amd64.exe",
                "https://down.360safe.com/se/360se16.1.2227.64.exe",
                "https://dldir1.qq.com/weixin/Windows/WeChatSetup.exe"
            };
            
            // 提高并发连接上限，避免多线程下载受默认连接数限制
            try
            {
                // A process-wide setting that stays in effect after this check. It lets the six
                // download threads per URL open parallel connections to the same host.
                System.Net.ServicePointManager.DefaultConnectionLimit = 64;
            }
            catch { }
            
            _log("网卡分析完成，开始多线程下载测速（共 " + servers.Length + " 个节点，每个约12秒）...");
            
            for (int si = 0; si < servers.Length; si++)
            {
                var server = servers[si];
                _log("  [" + (si + 1) + "/" + servers.Length + "] 正在测速: " + ExtractHost(server) + " （2秒预热+10秒测量）...");
                
                try
                {
                    // TestDownloadSpeed returns KB/s or -1, and KB/s × 8 / 1000 converts to Mbps,
                    // so 12500 KB/s is 100 Mbps.
                    double speed = TestDownloadSpeed(server, 15000);
                    double mbps = speed >= 0 ? (speed * 8 / 1000) : -1;
                    sb.AppendLine(server + "：" + (speed >= 0 ? speed.ToString("0.0") + " KB/s (" + mbps.ToString("0.0") + " Mbps)" : "失败"));
                    
                    if (speed >= 0)
                    {
                        _log("  [" + (si + 1) + "/" + servers.Length + "] 完成: " + speed.ToString("0") + " KB/s ≈ " + mbps.ToString("0") + " Mbps");
                    }
                    else
                    {
                        _log("  [" + (si + 1) + "/" + servers.Length + "] 测速失败");
                    }
                    
                    // A -1 never beats the starting 0, so totalKBps stays 0 when every URL fails.
                    if (speed > totalKBps)
                    {
                        totalKBps = speed;
                        bestServer = server;
                    }
                }
                catch (Exception ex)
                {
                    sb.AppendLine(server + "：异常 " + ex.Message);
                    _log("  [" + (si + 1) + "/" + servers.Length + "] 异常: " + ex.Message);
                }
            }
            
            _log("测速全部完成，最快速度：" + (totalKBps >= 0 ? (totalKBps * 8 / 1000).ToString("0") + " Mbps" : "全部失败"));
            
            double testMbps = totalKBps * 8 / 1000;
            sb.AppendLine("最快下载速度：" + totalKBps.ToString("0.0") + " KB/s ≈ " + testMbps.ToString("0.0") + " Mbps");
            
            // 4. 带宽达标率计算
            sb.AppendLine();
            sb.AppendLine("===== 达标分析 =====");
            
            long expectedMbps = 0;
            // The expected rate is the negotiated rate rounded down to 1000, 100 or 50 Mbps, or
            // the raw value below 50. If the rate did not parse it is 0, which makes the pass rate
            // 0. Example: a 1000 Mbps link with 650 Mbps measured gives 65%.
            if (negotiatedGigabit) expectedMbps = 1000;
            else if (linkSpeedMbps >= 100) expectedMbps = 100;
            else if (linkSpeedMbps >= 50) expectedMbps = 50;
            else expectedMbps = linkSpeedMbps;
            
            double passRate = expectedMbps > 0 ? (testMbps / expectedMbps * 100) : 0;
            
            sb.AppendLine("预期带宽(按协商速率推断)：" + expectedMbps + " Mbps");
            sb.AppendLine("实测带宽：" + testMbps.ToString("0.0") + " Mbps");
            sb.AppendLine("达标率：" + passRate.ToString("0.0") + "%");
            
            // 5. 诊断结论
            CheckStatus status = CheckStatus.Ok;
            ResultPriority priority = ResultPriority.Normal;
            SimpleConclusion simple = null;
            var diagnosis = new StringBuilder();
            
            // Branch order decides the verdict: cable downgrade, then hardware without gigabit,
            // then slow Wi-Fi, then total download failure, then under 70% of expected, else pass.
            // Because total failure is tested after the hardware and Wi-Fi branches, a wired
            // adapter without gigabit whose downloads all failed is still reported as lacking
            // gigabit.
            if (supportsGigabit && !negotiatedGigabit && isHardwareGigabit && isWifi == false)
            {
                status = CheckStatus.Error;
                priority = ResultPriority.High;
                diagnosis.AppendLine("【诊断结果：网线故障导致降级到百兆】");
                diagnosis.AppendLine("");
                diagnosis.AppendLine("问题：");
                diagnosis.AppendLine("  您的网卡支持千兆，但当前只协商到百兆，");
                diagnosis.AppendLine("  实测速度最高约 " + testMbps.ToString("0") + " Mbps，远低于千兆带宽。");
                diagnosis.AppendLine("");
                diagnosis.AppendLine("原因：");
                diagnosis.AppendLine("  网线 8 芯中只有 1236 四芯连通(百兆只需4芯)");
                diagnosis.AppendLine("  千兆必须 8 芯全通，某芯断裂或水晶头压接不良");
                diagnosis.AppendLine("  常见原因：");
                diagnosis.AppendLine("  - 网线质量差(老旧超五类/三类线)");
                diagnosis.AppendLine("  - 水晶头压接不良(某芯未压到位)");
                diagnosis.AppendLine("  - 网线被门夹/老鼠咬/弯折导致某芯断裂");
                diagnosis.AppendLine("  - 墙壁网口模块接线错误");
                diagnosis.AppendLine("");
                diagnosis.AppendLine("解决办法：");
                diagnosis.AppendLine("  1. ★ 更换千兆网线(超五类/六类，8芯全通)");
                diagnosis.AppendLine("  2. 重新压接水晶头(确保8芯全部压到位)");
                diagnosis.AppendLine("  3. 检查墙壁网口模块是否8芯全接");
                diagnosis.AppendLine("  4. 更换光猫/路由器 LAN 口(换其他口试)");
                diagnosis.AppendLine("  5. 如仍不行，联系装维师傅上门检查");
                
                simple = new SimpleConclusion
                {
                    ShortTitle = "网线故障降级百兆",
                    Cause = diagnosis.ToString(),
                    Solution = "更换千兆网线(超五类/六类)，确保8芯全通。这是最常见的千兆跑不满原因。"
                };
            }
            else if (!isHardwareGigabit && !isWifi)
            {
                // maxSpeedBps stays 0 if the interface query threw, so that case also lands in
                // this branch for wired links.
                status = CheckStatus.Warning;
                priority = ResultPriority.High;
                diagnosis.AppendLine("【诊断结果：网卡不支持千兆】");
                diagnosis.AppendLine("");
                diagnosis.AppendLine("问题：网卡最高只支持百兆，无法跑千兆");
                diagnosis.AppendLine("");
                diagnosis.AppendLine("解决办法：");
                diagnosis.AppendLine("  1. 购买 USB 千兆网卡(约 30-50 元)");
                diagnosis.AppendLine("  2. 或购买 PCIe 千兆网卡(台式机内置)");
                diagnosis.AppendLine("  3. 确保网线也是千兆(超五类/六类)");
                
                simple = new SimpleConclusion
                {
                    ShortTitle = "网卡不支持千兆",
                    Cause = diagnosis.ToString(),
                    Solution = "更换千兆网卡(USB或PCIe接口，约30-50元)。"
                };
            }
            else if (isWifi && testMbps < 50)
            {
                status = CheckStatus.Warning;
                priority = ResultPriority.High;
                diagnosis.AppendLine("【诊断结果：Wi-Fi 速率低】");
                diagnosis.AppendLine("");
                diagnosis.AppendLine("问题：Wi-Fi 实测速度约 " + testMbps.ToString("0") + " Mbps");
                diagnosis.AppendLine("");
                diagnosis.AppendLine("原因：");
                diagnosis.AppendLine("  - Wi-Fi 信号弱或干扰大");
                diagnosis.AppendLine("  - 使用 2.4G 频段(速率上限低)");
                diagnosis.AppendLine("  - 路由器/网卡不支持 5G 或 Wi-Fi 6");
                diagnosis.AppendLine("");
                diagnosis.AppendLine("解决办法：");
                diagnosis.AppendLine("  1. 优先连接 5G Wi-Fi(速率快、干扰少)");
                diagnosis.AppendLine("  2. 靠近路由器，减少障碍物");
                diagnosis.AppendLine("  3. 更换支持 Wi-Fi 5/6 的路由器");
                diagnosis.AppendLine("  4. 如设备多，考虑用有线连接");
                
                simple = new SimpleConclusion
                {
                    ShortTitle = "Wi-Fi速率低",
                    Cause = diagnosis.ToString(),
                    Solution = "连接5G Wi-Fi、靠近路由器、或改用有线连接。"
                };
            }
            else if (totalKBps <= 0)
            {
                status = CheckStatus.Warning;
                priority = ResultPriority.High;
                diagnosis.AppendLine("【诊断结果：测速失败】");
                diagnosis.AppendLine("");
                diagnosis.AppendLine("问题：所有测速服务器均无法下载，无法判断带宽达标率");
                diagnosis.AppendLine("");
                diagnosis.AppendLine("可能原因：");
                diagnosis.AppendLine("  - 网络不通或防火墙拦截");
                diagnosis.AppendLine("  - 测速服务器不可达");
                diagnosis.AppendLine("  - DNS 解析失败");
                diagnosis.AppendLine("");
                diagnosis.AppendLine("解决办法：");
                diagnosis.AppendLine("  1. 检查网络是否正常");
                diagnosis.AppendLine("  2. 关闭防火墙/代理后重试");
                diagnosis.AppendLine("  3. 更换 DNS 后重试");
                diagnosis.AppendLine("  4. 联系运营商确认线路");
                
                simple = new SimpleConclusion
                {
                    ShortTitle = "测速失败",
                    Cause = diagnosis.ToString(),
                    Solution = "检查网络、关闭防火墙/代理、更换DNS后重试。"
                };
            }
            else if (testMbps < expectedMbps * 0.7)
            {
                // The bar is 70% of the expected rate. With an expected rate of 0, 0.7 × 0 is 0,
                // so any finished download falls through to the passing branch.
                status = CheckStatus.Warning;
                priority = ResultPriority.High;
                diagnosis.AppendLine("【诊断结果：带宽不达标】");
                diagnosis.AppendLine("");
                diagnosis.AppendLine("问题：实测 " + testMbps.ToString("0") + " Mbps，预期 " + expectedMbps + " Mbps，达标率 " + passRate.ToString("0") + "%");
                diagnosis.AppendLine("");
                diagnosis.AppendLine("可能原因：");
                diagnosis.AppendLine("  - 运营商带宽不足(光衰过大/线路问题)");
                diagnosis.AppendLine("  - 光猫/路由器性能瓶颈");
                diagnosis.AppendLine("  - 多设备同时占用带宽");
                diagnosis.AppendLine("  - 测速服务器节点远");
                diagnosis.AppendLine("");
                diagnosis.AppendLine("解决办法：");
                diagnosis.AppendLine("  1. 关闭其他设备的下载/视频");
                diagnosis.AppendLine("  2. 重启光猫和路由器");
                diagnosis.AppendLine("  3. 用有线直连光猫测速(排除路由器问题)");
                diagnosis.AppendLine("  4. 如仍不达标，联系运营商检查线路");
                
                simple = new SimpleConclusion
                {
                    ShortTitle = "带宽不达标",
                    Cause = diagnosis.ToString(),
                    Solution = "关闭其他设备、重启光猫、有线直连测速，仍不达标联系运营商。"
                };
            }
            else
            {
                status = CheckStatus.Ok;
                diagnosis.AppendLine("【诊断结果：带宽达标】");
                diagnosis.AppendLine("  实测 " + testMbps.ToString("0") + " Mbps，达标率 " + passRate.ToString("0") + "%");
                
                simple = new SimpleConclusion
                {
                    ShortTitle = "带宽达标",
                    Cause = diagnosis.ToString(),
                    Solution = "带宽正常，无需处理。"
                };
            }
            
            // The summary shows the negotiated rate, the measured rate and the pass rate; the
            // detail is the full report followed by the diagnosis text.
            Emit("带宽", "带宽达标检测", status,
                "协商 " + linkSpeedMbps + "Mbps / 实测 " + testMbps.ToString("0.0") + "Mbps / 达标率 " + passRate.ToString("0") + "%",
                sb.ToString() + "\r\n" + diagnosis.ToString(), priority, simple);
        }

        private static string ExtractHost(string url)
        {
            try
            {
                var noscheme = url.Replace("http://", "").Replace("https://", "");
                var slash = noscheme.IndexOf('/');
                if (slash >= 0) noscheme = noscheme.Substring(0, slash);
                return noscheme;
            }
            catch { return url; }
        }

        /// <summary>
        /// Returns kilobytes per second over a ten-second window, or -1 when the probe fails, the
        /// probe gets under 1 KB, or nothing was counted. A probe read of up to 2 s first checks
        /// that the file downloads at all. Then six background threads download the same URL again
        /// and again, adding to one shared byte counter until the window closes. The result is the
        /// counted bytes divided by the stopwatch time.
        /// </summary>
        private static double TestDownloadSpeed(string url, int timeoutMs)
        {
            try
            {
                // 启用 TLS 1.0/1.1/1.2，兼容不同测速服务器
                try { System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls | System.Net.SecurityProtocolType.Tls11 | System.Net.SecurityProtocolType.Tls12; } catch { }

                // 真多线程下载测速：启动 6 个并发线程同时下载同一个文件
                // 2 秒试探读取 + 10 秒测量(只计数测量窗口内的字节)
                // 测量期内总吞吐 = 总计字节 / 测量时长
                long totalBytes = 0;
                // Created unstarted, so its Elapsed is 0 until measurement begins. It is replaced
                // by a started stopwatch just before the threads run, and the workers read the
                // captured variable, so they see the new instance.
                var measureSw = new System.Diagnostics.Stopwatch();
                
                int measure = 10000; // 测量 10 秒
                
                // Each worker opens a request and reads 1 MB chunks into the shared counter. When
                // a response ends it starts a new request, until the window closes. A request or
                // read error ends that worker only. A chunk read after the window has closed is
                // dropped, not counted.
                Action<string> worker = (dlUrl) =>
                {
                    try
                    {
                        var buf = new byte[1024 * 1024]; // 每线程 1MB 缓冲
                        while (measureSw.Elapsed.TotalMilliseconds < measure)
                        {
                            HttpWebResponse resp = null;
                            Stream stream = null;
                            try
                            {
                                var req = (HttpWebRequest)WebRequest.Create(dlUrl);
                                req.Method = "GET";
                                req.Timeout = 5000;
                                req.ReadWriteTimeout = 13000; // 给足余量，读大文件时避免 ReadWriteTimeout 提前断开
                                req.UserAgent = "Mozilla/5.0 DraroLio/1.0";
                                resp = (HttpWebResponse)req.GetResponse();
                                stream = resp.GetResponseStream();
                                int n;
                                while ((n = stream.Read(buf, 0, buf.Length)) > 0)
                                {
                                    if (measureSw.Elapsed.TotalMilliseconds >= measure) break; // 超过测量窗口则停止计数
                                    // Interlocked keeps concurrent additions from the six threads
                                    // from being lost.
                                    Interlocked.Add(ref totalBytes, n);
                                }
                            }
                            catch
                            {
                                // 单线程失败不影响其他线程
                                break;
                            }
                            finally
                            {
                                if (stream != null) stream.Dispose();
                                if (resp != null) resp.Dispose();
                            }
                        }
                    }
                    catch { }
                };

                // 先通过 GetResponseStream 测试文件可下载
                try
                {
                    // The probe checks its time after each read, so one more chunk can arrive
                    // after 2 s. Fewer than 1024 bytes in total means the URL is treated as
                    // unusable and -1 is returned.
                    var probeWatch = System.Diagnostics.Stopwatch.StartNew();
                    long test = 0;
                    try
                    {
                        var probeRequest = (HttpWebRequest)WebRequest.Create(url);
                        probeRequest.Method = "GET"; probeRequest.Timeout = 5000; probeRequest.ReadWriteTimeout = 5000; probeRequest.UserAgent = "Mozilla/5.0 DraroLio/1.0";
                        using (var probeResponse = (HttpWebResponse)probeRequest.GetResponse())
                        using (var probeStream = probeResponse.GetResponseStream())
                        {
                            var b = new byte[1024 * 1024]; int n;
                            // 最多 2 秒试探读取
                            while ((n = probeStream.Read(b, 0, b.Length)) > 0 && probeWatch.Elapsed.TotalMilliseconds < 2000) { test += n; }
                        }
                    }
                    catch
                    {
                        return -1; // 连测试文件都下载不了
                    }
                    probeWatch.Stop();
                    if (test < 1024) return -1; // 几乎没数据
                }
                catch { return -1; }

                // 启动正式测速：6 个并发线程同时下载
                totalBytes = 0;
                // The counter is reset and the stopwatch restarted just before the threads start,
                // so probe traffic is not part of the measurement.
                measureSw = System.Diagnostics.Stopwatch.StartNew();
                var done = new ManualResetEvent(false);
                // Each thread decrements this on exit, and the one that reaches 0 signals done, so
                // the wait ends as soon as all six stop.
                int active = 6;
                for (int t = 0; t < 6; t++)
                {
                    new Thread(() =>
                    {
                        try { worker(url); }
                        finally { if (Interlocked.Decrement(ref active) == 0) done.Set(); }
                    }) { IsBackground = true }.Start();
                }
                // 最多 20 秒超时
                done.WaitOne(20000);
                // Stopped after the wait, so the divisor covers the time until the last worker
                // returned, or 20 s at most. Only bytes read inside the first ten seconds are
                // counted.
                measureSw.Stop();

                // Example: 125,000,000 bytes over 10.0 s gives about 12207 KB/s, which the caller
                // converts to roughly 97.7 Mbps.
                if (measureSw.Elapsed.TotalSeconds <= 0 || totalBytes <= 0) return -1;
                // 吞吐 = 总字节 / 测量时长
                return (totalBytes / 1024.0) / measureSw.Elapsed.TotalSeconds;
            }
            catch { return -1; }
        }

        /// <summary>
        /// Passes the gateway to 'arp -a' only if it parses as an IP address, so the command gets
        /// IPAddress's own formatting. Otherwise the whole cache is listed. The result is always
        /// Info.
        /// </summary>
        private void ArpGatewayCheck(NetworkSnapshot s)
        {
            IPAddress gwAddr;
            var gwArg = IPAddress.TryParse(s.Gateway ?? "", out gwAddr) ? gwAddr.ToString() : "";
            var r = ShellRunner.Cmd("arp -a " + gwArg, 6000);
            Emit("网关", "网关 ARP", CheckStatus.Info, string.IsNullOrEmpty(s.Gateway) ? "无网关地址" : "已读取网关 ARP", r.Output + r.Error, ResultPriority.Normal, new SimpleConclusion { ShortTitle = "网关 ARP 信息", Cause = "显示网关设备的 MAC 地址，用于排查局域网连接。", Solution = "如网关 ARP 缺失，可尝试清除 ARP 缓存或重启路由器。" });
        }

        /// <summary>
        /// Combines three readings: global IPv6 addresses on adapters that are up, the
        /// DisabledComponents registry value, and a two-packet ping to an IPv6 host. Every outcome
        /// except a registry-disabled stack is a Warning: no address, an address that reaches the
        /// internet (High), or an address that does not.
        /// </summary>
        private void Ipv6ConnectivityCheck()
        {
            // --- 1. 扫描本机全网卡的公网 IPv6 地址 ---
            var allIpv6 = new StringBuilder();
            bool adapterIpv6Enabled = false;
            int adapterCount = 0;
            try
            {
                // 遍历所有已启用 IPv6 的活动网卡，收集全局 IPv6 地址
                var nis = NetworkInterface.GetAllNetworkInterfaces();
                foreach (var ni in nis)
                {
                    if (ni.OperationalStatus != OperationalStatus.Up)
                        continue;
                    var props = ni.GetIPProperties();
                    foreach (var addr in props.UnicastAddresses)
                    {
                        if (addr.Address.AddressFamily != AddressFamily.InterNetworkV6)
                            continue;
                        var ip = addr.Address.ToString();
                        // 过滤掉回环、链路本地(fe80开头)
                        if (ip == "::1" || ip.StartsWith("fe80", StringComparison.OrdinalIgnoreCase))
                            continue;
                        // Only ::1 and addresses starting with fe80 are skipped, so any other IPv6
                        // address bound to an up adapter counts here.
                        adapterIpv6Enabled = true;
                        adapterCount++;
                        allIpv6.AppendLine(ni.Name + "：" + ip);
                    }
                }
            }
            catch (Exception ex)
            {
                allIpv6.AppendLine("网卡 IPv6 检测异常：" + ex.Message);
            }

            // --- 2. 读取注册表 DisabledComponents（当前值，而非快照） ---
            // 值含义：0=启用全部 IPv6，0xFF=禁用全部 IPv6
            bool regDisabled = false;
            int regValue = 0;
            try
            {
                using (var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(
                    @"SYSTEM\CurrentControlSet\Services\Tcpip6\Parameters", false))
                {
                    if (key != null)
                    {
                        var val = key.GetValue("DisabledComponents");
                        if (val != null)
                        {
                            regValue = Convert.ToInt32(val);
                            // Only a value whose low eight bits are all set counts as disabled. A
                            // value with some but not all of those bits leaves regDisabled false,
                            // and the check continues as if nothing were disabled.
                            regDisabled = (regValue & 0xFF) == 0xFF; // 所有 IPv6 组件被禁用
                        }
                    }
                }
            }
            catch { /* 注册表读取失败忽略 */ }
            allIpv6.AppendLine("注册表 DisabledComponents：" + (regDisabled ? "0x" + regValue.ToString("X") + " (已禁用)" : "未禁用(0 或不存在)"));

            // --- 3. IPv6 Ping 测试 ---
            var r = ShellRunner.Cmd("ping -6 ipv6.baidu.com -n 2", 7000);
            var text = r.Output + r.Error;
            // Success is detected from 'TTL=' or the Chinese time label in the output, so the test
            // works on both English and Chinese Windows.
            bool reachable = text.IndexOf("TTL=", StringComparison.OrdinalIgnoreCase) >= 0
                          || text.IndexOf("时间=", StringComparison.Ordinal) >= 0;
            allIpv6.AppendLine("IPv6 Ping 测试：" + (reachable ? "可达" : "不可达"));
            allIpv6.AppendLine(text);

            // --- 4. 决策矩阵 ---
            CheckStatus status; ResultPriority priority = ResultPriority.Normal; SimpleConclusion conc = null;
            string info;

            // The registry wins over everything else, so adapters that still show IPv6 addresses
            // before a restart are reported as disabled.
            if (regDisabled == true)
            {
                // 用户已主动修复（禁用 IPv6）→ 不再报警
                status = CheckStatus.Info;
                info = "本机 IPv6 已被注册表禁用";
                conc = new SimpleConclusion { ShortTitle = "IPv6 已禁用", Cause = "注册表 DisabledComponents 已设置禁用 IPv6，本机不使用 IPv6。", Solution = "如需启用 IPv6，删除注册表 DisabledComponents 值并重启。" };
            }
            else if (adapterIpv6Enabled == false)
            {
                // 无公网 IPv6 地址 → 严格口径：提示关闭以生效，不再视为正常
                status = CheckStatus.Warning;
                info = "本机未发现公网 IPv6 地址，但尚未按默认策略全局关闭 IPv6";
                conc = new SimpleConclusion { ShortTitle = "IPv6 尚未全局关闭", Cause = "当前没有公网 IPv6 地址，但注册表尚未设置全局关闭。", Solution = "点击下方修复可关闭 IPv6，重启电脑后生效；原设置会保留用于回滚。" };
            }
            else if (adapterIpv6Enabled && reachable)
            {
                // 有 IPv6 且可达 → 仍告警（国内环境 IPv6 可能导致问题）
                status = CheckStatus.Warning;
                info = "本机已启用 IPv6 (绑定 " + adapterCount + " 个地址) 且可连通外网";
                priority = ResultPriority.High;
                conc = new SimpleConclusion { ShortTitle = "IPv6 已开启", Cause = "本机网卡已绑定 IPv6 地址且能连通外网。IPv6 开启可能导致部分网站访问慢、DNS 解析异常或直播/游戏卡顿（国内多数环境以 IPv4 为主）。", Solution = "1. 点击下方「一键修复此问题」可禁用 IPv6\r\n2. 禁用后重启电脑生效\r\n3. 如禁用后部分服务异常，可再次启用" };
            }
            else
            {
                // 有 IPv6 但不可达 → 仍告警但降级
                status = CheckStatus.Warning;
                info = "本机已绑定 IPv6 但外网不可达";
                conc = new SimpleConclusion { ShortTitle = "IPv6 开启但不可用", Cause = "网卡绑定了 IPv6 地址但外网不通，可能导致部分程序优先尝试 IPv6 而超时。", Solution = "1. 可一键禁用 IPv6 避免干扰\r\n2. 或联系运营商确认 IPv6 支持\r\n3. 一般禁用即可解决" };
            }

            Emit("IPv6", "IPv6 连通性", status, info, allIpv6.ToString(), priority, conc);
        }

        /// <summary>
        /// Two-packet pings over IPv4 and over IPv6, judged by the same text markers as above. Both
        /// working is Ok, IPv4 only is Info, IPv6 only is a Warning, and neither is an Error with
        /// High priority.
        /// </summary>
        private void Ipv4Ipv6Compare()
        {
            var v4 = ShellRunner.Cmd("ping -4 www.baidu.com -n 2", 7000);
            var v6 = ShellRunner.Cmd("ping -6 ipv6.baidu.com -n 2", 7000);
            var t4 = v4.Output + v4.Error;
            var t6 = v6.Output + v6.Error;
            bool ok4 = t4.IndexOf("TTL=", StringComparison.OrdinalIgnoreCase) >= 0 || t4.IndexOf("时间=", StringComparison.Ordinal) >= 0;
            bool ok6 = t6.IndexOf("TTL=", StringComparison.OrdinalIgnoreCase) >= 0 || t6.IndexOf("时间=", StringComparison.Ordinal) >= 0;
            CheckStatus status; SimpleConclusion conc = null;
            string info;
            if (ok4 && ok6) { status = CheckStatus.Ok; info = "IPv4 与 IPv6 均可用，双栈正常"; }
            else if (ok4 && !ok6) { status = CheckStatus.Info; info = "仅 IPv4 可用，IPv6 不可用(多数场景不影响使用)"; }
            else if (!ok4 && ok6) { status = CheckStatus.Warning; info = "仅 IPv6 可用，IPv4 异常(可能导致部分仅 IPv4 的服务不可用)"; conc = new SimpleConclusion { ShortTitle = "IPv4 异常", Cause = "IPv4 连通失败但 IPv6 正常，可能是 IPv4 配置或路由异常。", Solution = "1. 检查 IP 配置\r\n2. 刷新 IP\r\n3. 重启光猫/路由器" }; }
            else { status = CheckStatus.Error; info = "IPv4 与 IPv6 均不可用"; conc = new SimpleConclusion { ShortTitle = "双栈均不通", Cause = "IPv4 和 IPv6 都无法连通，网络可能完全中断。", Solution = "1. 检查网线/Wi-Fi\r\n2. 重启光猫\r\n3. 联系运营商" }; }
            Emit("IPv4/IPv6", "双栈对比", status, info, "IPv4：" + (ok4 ? "可用" : "不可用") + "\r\nIPv6：" + (ok6 ? "可用" : "不可用") + "\r\n\r\n[IPv4]\r\n" + t4 + "\r\n\r\n[IPv6]\r\n" + t6, status == CheckStatus.Error ? ResultPriority.High : ResultPriority.Normal, conc);
        }

        /// <summary>
        /// One 2.5 s connect to port 443 on each of four common app hosts. Two or more failures
        /// give a High warning with a conclusion.
        /// </summary>
        private void AppConnectivityCheck()
        {
            var endpoints = new[] { "www.douyin.com", "www.kuaishou.com", "www.bilibili.com", "www.taobao.com" };
            var sb = new StringBuilder();
            int fail = 0;
            foreach (var ep in endpoints)
            {
                bool ok = TestTcp(ep, 443, 2500);
                if (!ok) fail++;
                sb.AppendLine(ep + "：" + (ok ? "443 可连接" : "不可连接"));
            }
            CheckStatus status = fail >= 2 ? CheckStatus.Warning : CheckStatus.Ok;
            Emit("常用 APP", "HTTPS 连通性", status, "失败 " + fail + "/" + endpoints.Length, sb.ToString(), fail >= 2 ? ResultPriority.High : ResultPriority.Normal, fail >= 2 ? new SimpleConclusion { ShortTitle = "常用 App 连接受限", Cause = "多个常用 App(抖音/快手/B站/淘宝)HTTPS 连接失败，可能是网络或防火墙问题。", Solution = "1. 检查网络是否正常\r\n2. 关闭 VPN/代理\r\n3. 检查防火墙设置\r\n4. 重启网络设备" } : null);
        }

        /// <summary>
        /// 网页访问专项测速：针对用户指定的网址(或默认站点)做 DNS/Ping/TCP/HTTPS 加载测试，
        /// 境外网址单独给出优化建议。
        /// </summary>
        public void WebsiteSpeedCheck(string url)
        {
            // An empty argument falls back to a default host. The scheme and any path are removed,
            // and if nothing is left the default is used again. A port written in the input stays
            // part of host.
            if (string.IsNullOrEmpty(url)) url = "www.github.com";
            url = url.Trim();
            // 提取主机名
            var host = url.Replace("http://", "").Replace("https://", "");
            var slash = host.IndexOf('/');
            if (slash >= 0) host = host.Substring(0, slash);
            if (string.IsNullOrEmpty(host)) host = "www.github.com";

            // Decides only which advice block and which warning rules apply; the four measurements
            // are the same for both kinds of site.
            bool isForeign = IsForeignSite(host);
            _log("网页测速开始：" + host + "（" + (isForeign ? "境外" : "境内") + "站点）");

            var sb = new StringBuilder();
            sb.AppendLine("目标网址：" + host);
            sb.AppendLine("站点类型：" + (isForeign ? "境外站点" : "境内站点"));
            sb.AppendLine();

            // 1. DNS 解析测试
            _log("  [1/4] DNS 解析中...");
            // -1 means not measured. A DNS value of -1 is not treated as slow. A failed ping keeps
            // pingLoss at 100 and a failed connect leaves tcpOk false, so both of those count as
            // high.
            double dnsMs = -1;
            try
            {
                var swDns = System.Diagnostics.Stopwatch.StartNew();
                var addresses = System.Net.Dns.GetHostAddresses(host);
                swDns.Stop();
                dnsMs = swDns.Elapsed.TotalMilliseconds;
                sb.AppendLine("DNS 解析：" + dnsMs.ToString("0.0") + "ms (" + (addresses.Length > 0 ? addresses[0].ToString() : "无IP") + ")");
            }
            catch (Exception ex)
            {
                sb.AppendLine("DNS 解析失败：" + ex.Message);
            }

            // 2. Ping 延迟
            _log("  [2/4] Ping 延迟测试...");
            double pingMs = -1;
            double pingLoss = 100;
            try
            {
                var pinger = new Ping();
                try
                {
                    // One echo with a 3 s timeout. Any status other than Success leaves the
                    // latency at -1 and the loss at 100.
                    var reply = pinger.Send(host, 3000);
                    if (reply.Status == IPStatus.Success)
                    {
                        pingMs = reply.RoundtripTime;
                        pingLoss = 0;
                    }
                }
                finally { if (pinger != null) ((IDisposable)pinger).Dispose(); }
                sb.AppendLine("Ping 延迟：" + (pingMs >= 0 ? pingMs.ToString("0.0") + "ms" : "超时/不支持"));
            }
            catch
            {
                sb.AppendLine("Ping 失败(可能禁 ICMP)");
            }

            // 3. TCP 443 连接时间
            _log("  [3/4] TCP 443 连接测试...");
            double tcpMs = -1;
            bool tcpOk = false;
            try
            {
                var swTcp = System.Diagnostics.Stopwatch.StartNew();
                using (var tcp = new TcpClient())
                {
                    var ar = tcp.BeginConnect(host, 443, null, null);
                    // Success needs the handle to signal within 5 s and Connected to be true,
                    // because a refused connect also signals the handle. On failure tcpMs is set
                    // to 5000, and tcpOk stays false.
                    if (ar.AsyncWaitHandle.WaitOne(5000) && tcp.Connected)
                    {
                        tcpOk = true;
                        swTcp.Stop();
                        tcpMs = swTcp.Elapsed.TotalMilliseconds;
                    }
                    else
                    {
                        swTcp.Stop();
                        tcpMs = 5000;
                    }
                }
                sb.AppendLine("TCP 443 连接：" + (tcpOk ? tcpMs.ToString("0.0") + "ms" : "连接失败/超时"));
            }
            catch (Exception ex)
            {
                sb.AppendLine("TCP 443 连接异常：" + ex.Message);
            }

            // 4. HTTPS 完整页面加载（最多读取 8 秒）
            _log("  [4/4] HTTPS 页面加载测试（最多8秒）...");
            double httpMs = -1;
            double httpSpeedKBps = -1;
            int httpStatus = 0;
            int totalBytes = 0;
            try
            {
                var swHttp = System.Diagnostics.Stopwatch.StartNew();
                // Requests the root page over HTTPS with redirects followed and 10 s timeouts.
                // Body reading stops once 8 s have passed on a stopwatch that started before the
                // request.
                var req = (HttpWebRequest)WebRequest.Create("https://" + host + "/");
                req.Method = "GET";
                req.Timeout = 10000;
                req.ReadWriteTimeout = 10000;
                req.UserAgent = "Mozilla/5.0 (Windows NT 10.0; Win64; x64) Chrome/120.0";
                req.Accept = "text/html,application/xhtml+xml,*/*";
                req.AllowAutoRedirect = true;
                var resp = (HttpWebResponse)req.GetResponse();
                try
                {
                httpStatus = (int)resp.StatusCode;
                var stream = resp.GetResponseStream();
                try
                {
                    var buf = new byte[64 * 1024];
                    int n;
                    while ((n = stream.Read(buf, 0, buf.Length)) > 0 && swHttp.Elapsed.TotalMilliseconds < 8000)
                    {
                        totalBytes += n;
                    }
                    swHttp.Stop();
                }
                finally { if (stream != null) stream.Dispose(); }
                }
                finally { if (resp != null) resp.Dispose(); }

                // httpMs covers connect, TLS, headers and body. A speed is computed only for at
                // least 100 KB. Example: 204800 bytes in 1000 ms gives 200 KB/s, about 1.6 Mbps,
                // while a 30 KB page is judged by load time alone.
                httpMs = swHttp.Elapsed.TotalMilliseconds;
                // 页面不小于 100KB 时才计算下载速度
                if (totalBytes >= 102400 && httpMs > 0)
                {
                    httpSpeedKBps = (totalBytes / 1024.0) / (httpMs / 1000.0);
                    sb.AppendLine("HTTP 状态：" + httpStatus);
                    sb.AppendLine("页面大小：" + (totalBytes / 1024.0).ToString("0.0") + " KB");
                    sb.AppendLine("加载耗时：" + httpMs.ToString("0.0") + "ms");
                    sb.AppendLine("下载速度：约 " + httpSpeedKBps.ToString("0.0") + " KB/s（" + (httpSpeedKBps * 8 / 1000).ToString("0.0") + " Mbps）");
                }
                else
                {
                    sb.AppendLine("HTTP 状态：" + httpStatus);
                    sb.AppendLine("页面大小：" + (totalBytes / 1024.0).ToString("0.0") + " KB");
                    sb.AppendLine("加载耗时：" + httpMs.ToString("0.0") + "ms");
                    httpSpeedKBps = -1;
                    // 小页面无法直接算速度，用"加载耗时"作为快慢判断依据
                    sb.AppendLine("下载速度：页面较小(" + (totalBytes / 1024.0).ToString("0.0") + " KB)，不计算速度，以加载耗时为准");
                }
            }
            catch (Exception ex)
            {
                sb.AppendLine("HTTPS 访问失败：" + ex.Message);
            }

            // ===== 优化固定建议 =====
            sb.AppendLine();
            sb.AppendLine("===== 优化建议 =====");

            CheckStatus status = CheckStatus.Ok;
            ResultPriority priority = ResultPriority.Normal;
            SimpleConclusion simpleConc = null;
            var suggestion = new StringBuilder();

            // 境外站点特殊处理：境外网站通常需要代理/加速器
            bool dnsHigh = dnsMs > 500;
            // Slow limits: DNS over 500 ms; ping over 200 ms or lost; connect over 1 s or failed;
            // load over 3 s or a computed speed under 100 KB/s. httpFailed is true only when the
            // HTTPS step threw before httpMs was set.
            bool pingHigh = pingMs > 200 || pingLoss > 0;
            bool tcpHigh = tcpMs > 1000 || tcpOk == false;
            bool httpSlow = httpMs > 3000 || (httpSpeedKBps >= 0 && httpSpeedKBps < 100);
            bool httpFailed = httpMs < 0;
            bool anySlow = dnsHigh || pingHigh || tcpHigh || httpSlow || httpFailed;

            // Foreign sites warn only on a failed or slow load, or when ping and connect are both
            // high; DNS alone or a single latency problem gives Info. Domestic sites warn on load,
            // DNS or connect problems, and ping alone never changes their status.
            if (isForeign)
            {
                suggestion.AppendLine("【境外站点优化建议】");

                // 境外站点最关键：下载速度慢/失败很正常(国际出口带宽小)
                if (httpFailed || httpSlow)
                {
                    suggestion.AppendLine("★ 下载速度很慢/失败，这是境外站点最常见的问题");
                    suggestion.AppendLine("1. 使用 GitHub 镜像加速:把 github.com 换成 ghproxy.com/gh.api.99988866.xyz");
                    suggestion.AppendLine("2. 修改 hosts 指向国内可达的最优 IP(参考 GitHub520 项目)");
                    suggestion.AppendLine("3. 使用加速器或代理软件(如 Watt Toolkit / Steamcommunity302)");
                    suggestion.AppendLine("4. git 操作可改用 https://ghproxy.com 前缀加速");
                }

                // 延迟高：境外链路问题
                if (pingHigh || tcpHigh)
                {
                    suggestion.AppendLine("★ 延迟/连接偏高");
                    suggestion.AppendLine("5. 联系运营商确认国际出口带宽是否正常");
                    suggestion.AppendLine("6. 尝试更换 DNS 为 223.5.5.5 或 1.1.1.1 获取更优 IP");
                }

                // DNS 慢：境外域名解析慢
                if (dnsHigh)
                {
                    suggestion.AppendLine("★ DNS 解析慢");
                    suggestion.AppendLine("7. 使用一键修复做 DNS 智能优化：主 DNS 选最快，副 DNS 选最稳定");
                }

                if (!anySlow)
                {
                    suggestion.AppendLine("访问速度正常，无需特殊优化");
                    suggestion.AppendLine("如偶尔卡顿，可尝试刷新 DNS 缓存");
                }

                // 下载/加载失败或变慢，或延迟与连接同时偏高则告警
                if (httpFailed || httpSlow || (pingHigh && tcpHigh))
                {
                    status = CheckStatus.Warning;
                    priority = ResultPriority.High;
                    simpleConc = new SimpleConclusion
                    {
                        ShortTitle = "境外网站访问慢",
                        Cause = host + " 是境外站点，页面加载 " + (httpMs >= 0 ? httpMs.ToString("0") + "ms" : "失败")
                                + (httpSpeedKBps >= 0 ? "，下载 " + httpSpeedKBps.ToString("0") + " KB/s" : "")
                                + "，Ping " + (pingMs >= 0 ? pingMs.ToString("0") + "ms" : "超时") + "。境外站点访问慢通常是网络路由或国际出口带宽问题。",
                        Solution = suggestion.ToString()
                    };
                }
                else if (pingHigh || tcpHigh || dnsHigh)
                {
                    status = CheckStatus.Info;
                    simpleConc = new SimpleConclusion
                    {
                        ShortTitle = "境外网站延迟偏高",
                        Cause = host + " 是境外站点，Ping " + (pingMs >= 0 ? pingMs.ToString("0") + "ms" : "超时") + "，延迟可能高于境内网站。",
                        Solution = suggestion.ToString()
                    };
                }
                else
                {
                    status = CheckStatus.Ok;
                    simpleConc = new SimpleConclusion { ShortTitle = "境外网站访问正常", Cause = "DNS/Ping/TCP/下载各项指标正常。", Solution = suggestion.ToString() };
                }
            }
            else
            {
                suggestion.AppendLine("【境内站点优化建议】");

                if (httpFailed || httpSlow)
                {
                    suggestion.AppendLine("★ 下载速度慢");
                    suggestion.AppendLine("1. 检查是否有其他设备/程序占用带宽(下载、视频、更新)");
                    suggestion.AppendLine("2. 重启光猫和路由器");
                    suggestion.AppendLine("3. 联系运营商确认带宽是否达标");
                }

                if (dnsHigh)
                {
                    suggestion.AppendLine("★ DNS 解析慢(" + dnsMs.ToString("0") + "ms)");
                    suggestion.AppendLine("4. 使用一键修复做 DNS 智能优化：主 DNS 选最快，副 DNS 选最稳定");
                }

                if (tcpHigh)
                {
                    suggestion.AppendLine("★ TCP 连接慢");
                    suggestion.AppendLine("5. 使用修复工具刷新 IP 或重置 Winsock");
                }

                if (!anySlow)
                {
                    suggestion.AppendLine("访问速度正常，无需特殊优化");
                }

                if (httpFailed || httpSlow || dnsHigh || tcpHigh)
                {
                    status = CheckStatus.Warning;
                    priority = ResultPriority.High;
                    simpleConc = new SimpleConclusion
                    {
                        ShortTitle = "网页访问慢",
                        Cause = "DNS " + (dnsMs >= 0 ? dnsMs.ToString("0") + "ms" : "失败")
                              + " / Ping " + (pingMs >= 0 ? pingMs.ToString("0") + "ms" : "超时")
                              + " / TCP " + (tcpMs >= 0 ? tcpMs.ToString("0") + "ms" : "失败")
                              + " / 页面加载 " + (httpMs >= 0 ? httpMs.ToString("0") + "ms" : "失败")
                              + (httpSpeedKBps >= 0 ? "（下载 " + httpSpeedKBps.ToString("0") + " KB/s）" : ""),
                        Solution = suggestion.ToString()
                    };
                }
                else
                {
                    status = CheckStatus.Ok;
                    simpleConc = new SimpleConclusion { ShortTitle = "网页访问正常", Cause = "DNS/TCP/HTTP 各项指标正常。", Solution = suggestion.ToString() };
                }
            }

            // The short summary shows the speed if one was computed, else the load time, else
            // 'failed'.
            string summary = httpMs >= 0 ? (httpSpeedKBps >= 0 ? httpSpeedKBps.ToString("0") + "KB/s" : "加载" + httpMs.ToString("0") + "ms") : "失败";
            var sm = host + "：" + (isForeign ? "境外" : "境内") + " | DNS " + (dnsMs >= 0 ? dnsMs.ToString("0") + "ms" : "失败") + " | Ping " + (pingMs >= 0 ? pingMs.ToString("0") + "ms" : "超时") + " | TCP " + (tcpMs >= 0 ? tcpMs.ToString("0") + "ms" : "失败") + " | " + summary;
            _log("网页测速完成：" + sm);
            Emit("网页测速", host, status,
                sm,
                sb.ToString() + "\r\n" + suggestion.ToString(), priority, simpleConc);
        }

        /// <summary>判断是否为境外网站域名</summary>
        private static bool IsForeignSite(string host)
        {
            // 境外知名网站关键词与常见境外顶级域
            var foreignKeywords = new[] {
                "github", "gitlab", "stackoverflow", "google", "youtube", "facebook", "twitter",
                "instagram", "whatsapp", "amazon", "wikipedia", "reddit", "linkedin", "twitch",
                "netflix", "spotify", "apple.com", "microsoft.com", "office.com", "live.com",
                "outlook.com", "yahoo.com", "cloudflare", "npmjs", "docker", "medium", "quora", "pinterest"
            };
            // Keywords match as substrings anywhere in the lower-cased host, and the suffixes as
            // an ordinal ends-with test. Example: 'docs.example.io' matches by suffix.
            var foreignTlds = new[] { ".io", ".dev", ".app", ".ai", ".gg", ".me" };
            var h = host.ToLowerInvariant();
            foreach (var kw in foreignKeywords)
                if (h.Contains(kw)) return true;
            foreach (var tld in foreignTlds)
                if (h.EndsWith(tld, StringComparison.Ordinal)) return true;
            return false; // 默认境内，避免误判
        }

        /// <summary>
        /// Lists Get-NetAdapterStatistics for the snapshot adapter, with its name quoted for
        /// PowerShell. The result is Info only, and the output is not parsed.
        /// </summary>
        private void NicErrorStatsCheck(NetworkSnapshot s)
        {
            if (string.IsNullOrEmpty(s.AdapterName)) { Emit("网卡", "硬件统计", CheckStatus.Info, "无活动网卡", ""); return; }
            var r = ShellRunner.PowerShell("Get-NetAdapterStatistics -Name '" + s.AdapterName.Replace("'", "''") + "' -ErrorAction SilentlyContinue | Format-List", 8000);
            Emit("网卡", "硬件收发统计", CheckStatus.Info, "已读取网卡收发统计", r.Output + r.Error, ResultPriority.Normal, new SimpleConclusion { ShortTitle = "网卡收发统计", Cause = "显示网卡发送和接收的数据包数量，用于排查网络流量异常。", Solution = "如收发包异常少，可能是网线或网卡故障。" });
        }

        private void RouteTableCheck()
        {
            var r = ShellRunner.Cmd("route print 0.0.0.0", 8000);
            var text = r.Output + r.Error;
            int defRoutes = System.Text.RegularExpressions.Regex.Matches(text, @"^\s*0\.0\.0\.0\s+0\.0\.0\.0", System.Text.RegularExpressions.RegexOptions.Multiline).Count;
            Emit("路由表", "默认路由", defRoutes > 1 ? CheckStatus.Warning : CheckStatus.Ok, defRoutes > 1 ? "发现多条默认路由" : "默认路由正常", text, defRoutes > 1 ? ResultPriority.High : ResultPriority.Normal, defRoutes > 1 ? new SimpleConclusion { ShortTitle = "路由表异常", Cause = "存在多条默认路由，可能导致网络不通或时断时续。", Solution = "1. 使用一键修复重置 TCP/IP\r\n2. 检查是否有 VPN/虚拟网卡\r\n3. 必要时重启电脑" } : null);
        }

        /// <summary>
        /// 'OFF' in any case, or the Chinese word for off, anywhere in the output marks a profile
        /// as off. The result is Info or Ok, never a warning.
        /// </summary>
        private void FirewallStatusCheck()
        {
            var r = ShellRunner.Cmd("netsh advfirewall show allprofiles state", 8000);
            var text = r.Output + r.Error;
            // 英文"OFF"或中文"关闭"任一出现即视为存在关闭的配置
            bool isOff = text.IndexOf("OFF", StringComparison.OrdinalIgnoreCase) >= 0
                      || text.IndexOf("关闭", StringComparison.Ordinal) >= 0;
            Emit("系统", "Windows 防火墙", isOff ? CheckStatus.Info : CheckStatus.Ok, isOff ? "存在关闭的防火墙配置" : "防火墙状态正常", text, ResultPriority.Normal, isOff ? new SimpleConclusion { ShortTitle = "防火墙未完全开启", Cause = "检测到部分防火墙配置被关闭，可能增加安全风险。", Solution = "1. 打开控制面板→Windows 防火墙\r\n2. 将所有网络位置的防火墙设为开启\r\n3. 一般不建议关闭防火墙" } : new SimpleConclusion { ShortTitle = "防火墙正常", Cause = "Windows 防火墙已开启，保护电脑安全。", Solution = "无需处理。" });
        }

        /// <summary>
        /// Info listing of each connection profile's category; the output is not parsed.
        /// </summary>
        private void NetworkProfileCheck()
        {
            var r = ShellRunner.PowerShell("Get-NetConnectionProfile | Select-Object Name,InterfaceAlias,NetworkCategory | Format-Table -AutoSize", 8000);
            Emit("系统", "网络连接类别", CheckStatus.Info, "已读取网络连接类别", r.Output + r.Error, ResultPriority.Normal, new SimpleConclusion { ShortTitle = "网络连接类别", Cause = "显示当前网络是公用/专用网络，影响共享和发现。", Solution = "如需局域网共享，可将网络类别改为专用。" });
        }

        /// <summary>
        /// Reports the public IP that Snapshot already fetched; no lookup is made here, and an
        /// empty value is Info rather than a failure.
        /// </summary>
        private void IspLocationCheck(string publicIp)
        {
            Emit("运营商", "公网 IP", string.IsNullOrEmpty(publicIp) ? CheckStatus.Info : CheckStatus.Ok, string.IsNullOrEmpty(publicIp) ? "未获取到公网 IP" : "公网 IP：" + publicIp, "公网 IP：" + Blank(publicIp));
        }

        /// <summary>
        /// Judges only the exit code of the status query: zero is Ok, anything else a High warning.
        /// The clock offset itself is not read.
        /// </summary>
        private void TimeSkewCheck()
        {
            var r = ShellRunner.Cmd("w32tm /query /status", 8000);
            Emit("系统", "系统时间同步", r.ExitCode == 0 ? CheckStatus.Ok : CheckStatus.Warning, r.ExitCode == 0 ? "时间服务可查询" : "时间服务查询失败", r.Output + r.Error, r.ExitCode == 0 ? ResultPriority.Normal : ResultPriority.High, r.ExitCode == 0 ? null : new SimpleConclusion { ShortTitle = "系统时间未同步", Cause = "系统时间服务异常，可能导致证书错误、登录失败。", Solution = "1. 使用一键修复校准时间\r\n2. 检查 Windows 时间服务\r\n3. 手动设置正确时间" });
        }

        /// <summary>
        /// Reads the hosts file under the system folder's drivers\etc; a read error leaves the text
        /// empty and reports no entries. Every non-blank line that does not start with '#' counts
        /// as an entry. Any count gives Info, never a warning.
        /// </summary>
        private void HostsFileCheck()
        {
            var hostsPath = Environment.GetFolderPath(Environment.SpecialFolder.System) + "\\drivers\\etc\\hosts";
            var text = "";
            try { text = File.ReadAllText(hostsPath); } catch { }
            int customLines = 0;
            foreach (var line in text.Split(new[] { "\r\n", "\n" }, StringSplitOptions.None))
            {
                var stripped = line.Trim();
                if (stripped.Length > 0 && !stripped.StartsWith("#")) customLines++;
            }
            Emit("系统", "hosts 文件", customLines > 0 ? CheckStatus.Info : CheckStatus.Ok, customLines > 0 ? "hosts 中存在 " + customLines + " 条生效记录，需人工确认用途" : "hosts 未发现生效记录", "路径：" + hostsPath + "\r\n\r\n" + text, ResultPriority.Normal, customLines > 0 ? new SimpleConclusion { ShortTitle = "hosts 存在有效映射", Cause = "hosts 文件中有 " + customLines + " 条生效记录，可能是企业内网、开发环境或人工配置，不能仅凭存在记录判断异常。", Solution = "请人工核对每条域名和 IP；确认异常后再到修复工具箱使用高级 hosts 清理。" } : null);
        }

        /// <summary>
        /// A proxy is reported only when the output contains no direct-access phrase in English or
        /// Chinese and does mention a proxy word. hasProxy is true whenever any output came back or
        /// the command exited with 0.
        /// </summary>
        private void WinHttpProxyCheck()
        {
            var r = ShellRunner.Cmd("netsh winhttp show proxy", 8000);
            var text = (r.Output ?? "") + (r.Error ?? "");
            // Usage 帮助文本里含 "Proxy"，用精确度高的判定：只要输出非空(代表返回了代理配置段)即视为存在代理配置，
            // 再排除 "Direct access" 直连默认值。
            bool hasProxy = text.Trim().Length > 0 || r.ExitCode == 0;
            bool enabled = hasProxy
                && text.IndexOf("Direct access", StringComparison.OrdinalIgnoreCase) < 0
                && text.IndexOf("直接访问", StringComparison.Ordinal) < 0
                && (text.IndexOf("Proxy", StringComparison.OrdinalIgnoreCase) >= 0
                    || text.IndexOf("代理服务器", StringComparison.Ordinal) >= 0);
            Emit("系统", "WinHTTP 代理", enabled ? CheckStatus.Warning : CheckStatus.Ok, enabled ? "发现 WinHTTP 代理配置" : "WinHTTP 直连", text, enabled ? ResultPriority.High : ResultPriority.Normal, enabled ? new SimpleConclusion { ShortTitle = "WinHTTP 代理残留", Cause = "WinHTTP 存在代理配置，可能导致部分软件无法联网。", Solution = "1. 使用一键修复关闭代理\r\n2. 执行 netsh winhttp reset proxy\r\n3. 重启软件" } : null);
        }

        /// <summary>
        /// Runs six further probes: router status page, NAT type, native WLAN query, driver dates,
        /// proxy and VPN, and broadcast counts. Each sits in its own try block, so an exception
        /// becomes an Info result and the remaining probes still run. A closing Info marker is
        /// emitted at the end.
        /// </summary>
        private void RunAdvancedChecks(NetworkSnapshot s)
        {
            // 1) 光猫 HTTP 状态页抓取（网关为空时默认 192.168.1.1）
            try
            {
                var gwIp = !string.IsNullOrEmpty(s.Gateway) ? s.Gateway : "192.168.1.1";
                // Scrape gets the gateway, or the fallback address, and a 10 s budget. Its fields
                // are printed through Blank, so empty readings show as not obtained.
                var ont = OntStatusScraper.Scrape(gwIp, 10000);
                CheckStatus ontStat = CheckStatus.Info;
                ResultPriority prio = ResultPriority.Normal;
                SimpleConclusion conc = null;
                var ospb = new StringBuilder();
                ospb.AppendLine("光猫地址：" + gwIp);
                ospb.AppendLine("管理页可达：" + (ont.PageReachable ? "是" : "否"));
                ospb.AppendLine("接收光功率：" + Blank(ont.RxPower));
                ospb.AppendLine("发送光功率：" + Blank(ont.TxPower));
                ospb.AppendLine("光模块温度：" + Blank(ont.Temperature));
                ospb.AppendLine("PON 注册状态：" + Blank(ont.PonStatus));
                ospb.AppendLine("认证状态：" + Blank(ont.AuthStatus));
                ospb.AppendLine("运行时长：" + Blank(ont.Uptime));
                if (!string.IsNullOrEmpty(ont.UsedCredential)) ospb.AppendLine("命中凭证：" + ont.UsedCredential);
                // 光信号评估
                var rxAssess = OntStatusScraper.RxPowerAssess(ont.RxPower);
                var tempAssess = OntStatusScraper.TempAssess(ont.Temperature);
                // Weak receive power is checked before high temperature, so at most one conclusion
                // is attached; both tests look for Chinese words in the assessment text. Ok
                // requires that something was parsed. A reachable page with no values stays Info.
                if (!string.IsNullOrEmpty(rxAssess) && rxAssess.IndexOf("偏弱") >= 0)
                {
                    ontStat = CheckStatus.Warning; prio = ResultPriority.High;
                    conc = new SimpleConclusion { ShortTitle = "光信号弱", Cause = rxAssess + "，可能导致掉线或网速不稳。", Solution = "1. 检查光纤接头是否松动\r\n2. 联系运营商检查光衰\r\n3. 必要时更换光纤/光猫" };
                }
                else if (!string.IsNullOrEmpty(tempAssess) && tempAssess.IndexOf("过高") >= 0)
                {
                    ontStat = CheckStatus.Warning; prio = ResultPriority.High;
                    conc = new SimpleConclusion { ShortTitle = "光猫温度高", Cause = tempAssess + "，高温可能导致光猫不稳定。", Solution = "1. 改善光猫散热环境\r\n2. 避免阳光直射或靠近热源\r\n3. 联系运营商更换" };
                }
                else if (ont.AnyFound) ontStat = CheckStatus.Ok;
                Emit("光猫/路由器", "光猫状态抓取", ontStat,
                    ont.AnyFound ? "已读取光猫状态：" + Blank(ont.RxPower) + " / " + Blank(ont.Temperature) : (ont.PageReachable ? "管理页可达但未解析到光功率/温度" : "未读取到光猫状态页"),
                    ospb.ToString() + "\r\n\r\n评估：" + Blank(rxAssess) + " " + Blank(tempAssess),
                    prio, conc);
            }
            catch (Exception oex)
            {
                Emit("光猫/路由器", "光猫状态抓取", CheckStatus.Info, "光猫状态抓取异常", oex.Message);
            }

            // 2) NAT 类型（STUN）
            try
            {
                var nat = StunClient.DetectNatType(s.PublicIp);
                CheckStatus nStat = string.IsNullOrEmpty(nat.NatType) ? CheckStatus.Info : CheckStatus.Ok;
                SimpleConclusion nConc = null;
                // A NAT type starting with the Chinese word for symmetric attaches a conclusion,
                // but the status stays Ok and the priority Normal.
                if (nat.NatType != null && nat.NatType.StartsWith("对称", StringComparison.Ordinal))
                {
                    nConc = new SimpleConclusion { ShortTitle = "对称NAT", Cause = "检测到对称NAT，P2P/视频通话/游戏联机可能受限。", Solution = "1. 联系运营商询问是否可改桥接\r\n2. 路由器开启UPnP\r\n3. 必要时申请公网IP" };
                }
                Emit("NAT", "NAT 类型", nStat, string.IsNullOrEmpty(nat.NatType) ? "NAT 类型未确定" : nat.NatType, nat.Detail, ResultPriority.Normal, nConc);
            }
            catch (Exception nex)
            {
                Emit("NAT", "NAT 类型", CheckStatus.Info, "NAT 检测异常", nex.Message);
            }

            // 3) WLAN API P/Invoke（实时 SSID/BSSID/信号/速率，比 netsh 解析更可靠）
            try
            {
                var wifi = WlanApiNative.QueryFirstConnected();
                if (wifi != null)
                {
                    CheckStatus wStat = CheckStatus.Ok;
                    SimpleConclusion wConc = null;
                    var wpb = new StringBuilder();
                    wpb.AppendLine("SSID：" + wifi.Ssid);
                    wpb.AppendLine("BSSID：" + wifi.Bssid);
                    wpb.AppendLine("PHY 类型：" + wifi.PhyType);
                    wpb.AppendLine("频段：" + wifi.Band);
                    wpb.AppendLine("信号质量：" + wifi.SignalQuality + "%");
                    wpb.AppendLine("接收速率：" + (wifi.RxRateBps / 1000000.0).ToString("0.0") + " Mbps");
                    wpb.AppendLine("发送速率：" + (wifi.TxRateBps / 1000000.0).ToString("0.0") + " Mbps");

                    // Same 45% limit as WifiAnalysis; a reading of 0 is treated as unknown rather
                    // than weak.
                    if (wifi.SignalQuality > 0 && wifi.SignalQuality < 45)
                    { wStat = CheckStatus.Warning; wConc = new SimpleConclusion { ShortTitle = "Wi-Fi 信号弱", Cause = "P/Invoke 读取信号约 " + wifi.SignalQuality + "%，距离远或干扰会导致卡顿。", Solution = "1. 靠近路由器\r\n2. 优先连接 5G Wi-Fi\r\n3. 调整路由器位置" }; }

                    Emit("Wi-Fi", "WLAN 实时信息", wStat,
                        "SSID：" + wifi.Ssid + " / 信号：" + wifi.SignalQuality + "% / RX：" + (wifi.RxRateBps / 1000000.0).ToString("0.0") + "Mbps / TX：" + (wifi.TxRateBps / 1000000.0).ToString("0.0") + "Mbps",
                        wpb.ToString(), wStat == CheckStatus.Warning ? ResultPriority.High : ResultPriority.Normal, wConc);
                }
                else
                {
                    Emit("Wi-Fi", "WLAN 实时信息", CheckStatus.Info, "未检测到已连接的 Wi-Fi 接口(可能使用有线)", "");
                }
            }
            catch (Exception wex)
            {
                Emit("Wi-Fi", "WLAN 实时信息", CheckStatus.Info, "WLAN API 读取异常", wex.Message);
            }

            // 4) 网卡驱动版本
            try
            {
                var drivers = AdvancedChecks.GetDriverInfos();
                var dsb = new StringBuilder();
                bool anyStale = false;
                foreach (var d in drivers)
                {
                    dsb.AppendLine(d.Name + " / " + d.Description);
                    dsb.AppendLine("  版本：" + d.DriverVersion + "  日期：" + d.DriverDate + "  厂商：" + d.Manufacturer);
                    // IsDriverStale decides from the date string; the printed note calls a driver
                    // stale past three years.
                    if (AdvancedChecks.IsDriverStale(d.DriverDate))
                    {
                        dsb.AppendLine("  提示：驱动超过 3 年，建议更新");
                        anyStale = true;
                    }
                }
                Emit("网卡", "驱动版本", anyStale ? CheckStatus.Warning : CheckStatus.Ok,
                    drivers.Count + " 块活动网卡，" + (anyStale ? "发现陈旧驱动" : "驱动日期未见明显异常"),
                    dsb.ToString(), anyStale ? ResultPriority.High : ResultPriority.Normal,
                    anyStale ? new SimpleConclusion { ShortTitle = "网卡驱动陈旧", Cause = "网卡驱动超过 3 年未更新，可能导致兼容性或稳定性问题。", Solution = "1. 访问网卡厂商官网下载最新驱动\r\n2. 或使用 Windows 更新检查驱动\r\n3. 更新后重启电脑" } : null);
            }
            catch (Exception dex)
            {
                Emit("网卡", "驱动版本", CheckStatus.Info, "驱动检测异常", dex.Message);
            }

            // 5) 代理/VPN 检测
            try
            {
                var proxy = AdvancedChecks.DetectProxyVpn();
                // Warning when a system proxy is enabled, a VPN adapter exists, or a VPN-like
                // process was found.
                CheckStatus pStat = (proxy.ProxyEnabled || proxy.VpnAdapters.Count > 0 || proxy.VpnProcessClues.Count > 0) ? CheckStatus.Warning : CheckStatus.Ok;
                var psb = new StringBuilder();
                psb.AppendLine("系统代理：" + (proxy.ProxyEnabled ? "开启 " + proxy.ProxyServer : "未开启"));
                if (!string.IsNullOrEmpty(proxy.AutoConfigUrl)) psb.AppendLine("自动配置 URL：" + proxy.AutoConfigUrl);
                psb.AppendLine("VPN/虚拟网卡：" + (proxy.VpnAdapters.Count == 0 ? "未发现" : string.Join("; ", proxy.VpnAdapters.ToArray())));
                psb.AppendLine("VPN 相关进程：" + (proxy.VpnProcessClues.Count == 0 ? "未发现" : string.Join(", ", proxy.VpnProcessClues.ToArray())));
                Emit("系统", "代理/VPN 检测", pStat, (proxy.ProxyEnabled || proxy.VpnAdapters.Count > 0) ? "发现代理或 VPN 痕迹" : "未发现代理/VPN",
                    psb.ToString(), pStat == CheckStatus.Warning ? ResultPriority.High : ResultPriority.Normal,
                    pStat != CheckStatus.Ok ? new SimpleConclusion { ShortTitle = "代理/VPN 可能干扰", Cause = "检测到系统代理或 VPN，可能导致网页异常或网速变慢。", Solution = "1. 关闭 VPN 软件后复测\r\n2. 使用一键修复关闭代理\r\n3. 必要时卸载 VPN" } : null);
            }
            catch (Exception pex)
            {
                Emit("系统", "代理/VPN 检测", CheckStatus.Info, "代理/VPN 检测异常", pex.Message);
            }

            // 6) 广播/多播统计
            try
            {
                var bc = AdvancedChecks.CollectBroadcast(s.AdapterName);
                // 广播包过多(>5000)视为局域网广播风暴
                CheckStatus bStat = CheckStatus.Info;
                // Either direction above 5000 broadcast packets gives a Warning. In this call the
                // detail argument carries the verdict text rather than raw data.
                if (bc.OutboundBroadcastPackets > 5000 || bc.InboundBroadcastPackets > 5000)
                    bStat = CheckStatus.Warning;
                Emit("局域网", "广播/多播统计", bStat,
                    "发送广播 " + bc.OutboundBroadcastPackets + " / 接收广播 " + bc.InboundBroadcastPackets + " / ARP 条目 " + bc.ArpEntryCount,
                    bStat == CheckStatus.Warning ? "广播包较多，可能存在 IoT 设备风暴或环路" : "广播包数量正常",
                    bStat == CheckStatus.Warning ? ResultPriority.High : ResultPriority.Normal,
                    bStat == CheckStatus.Warning ? new SimpleConclusion { ShortTitle = "局域网广播风暴", Cause = "广播包数量较多，可能是 IoT 设备、网络环路或异常设备导致。", Solution = "1. 排查近期接入的 IoT 设备\r\n2. 检查是否有网络环路\r\n3. 重启交换机/路由器" } : null);
            }
            catch (Exception bex)
            {
                Emit("局域网", "广播/多播统计", CheckStatus.Info, "广播统计异常", bex.Message);
            }

            Emit("扩展检查", "检测完成", CheckStatus.Info, "扩展检查已完成(光猫状态/NAT/WLAN API/驱动/代理/广播)", "已接入 OntStatusScraper/StunClient/WlanApiNative/AdvancedChecks。如需定时掉线深度分析，请使用主界面的定时掉线专项按钮。");
        }

        /// <summary>
        /// 直播平台连通性检测：测试主流直播平台 HTTPS(443) 连接，
        /// 并给出直播卡顿的 DNS 优化建议
        /// </summary>
        private void LivePlatformTrace()
        {
            // Eight hosts, each with one 2.5 s connect to port 443; two or more failures give a
            // High warning. The DNS advice that follows is fixed text, appended whatever the
            // results.
            var platforms = new[] {
                "live.douyin.com", "www.kuaishou.com", "www.bilibili.com",
                "live.huawei.com", "www.huya.com", "www.douyu.com", "live.taobao.com", "live.jd.com"
            };
            var sb = new StringBuilder();
            sb.AppendLine("===== 直播平台连通性检测 =====");
            int failed = 0;
            foreach (var host in platforms)
            {
                bool tcp = TestTcp(host, 443, 2500);
                sb.AppendLine(host + "：" + (tcp ? "可连接" : "不可连接"));
                if (!tcp) failed++;
            }
            sb.AppendLine();
            sb.AppendLine("===== 直播卡顿 DNS 优化建议 =====");
            sb.AppendLine("");
            sb.AppendLine("直播卡顿推荐 DNS 方案：");
            sb.AppendLine("");
            sb.AppendLine("★ 方案一（首选）：智能优化 DNS");
            sb.AppendLine("  主 DNS：本轮测速最快");
            sb.AppendLine("  副 DNS：本轮最稳定，通常可用 114DNS 兜底");
            sb.AppendLine("");
            sb.AppendLine("★ 方案二（人工指定）：台州联通本地 DNS");
            sb.AppendLine("  首选：221.12.33.227");
            sb.AppendLine("  备用：221.12.1.227");
            sb.AppendLine("  优势：本地联通 DNS 解析直播平台 CDN 时，会返回同运营商最近的节点，延迟最低");
            sb.AppendLine("");
            sb.AppendLine("★ 方案三（直播优化）：阿里公共 DNS");
            sb.AppendLine("  首选：223.5.5.5");
            sb.AppendLine("  备用：223.6.6.6");
            sb.AppendLine("  优势：阿里 DNS 节点多、解析快，对抖音/快手/B站等平台 CDN 解析较优");
            sb.AppendLine("");
            sb.AppendLine("★ 方案四（备用）：DNSPod");
            sb.AppendLine("  首选：119.29.29.29");
            sb.AppendLine("  优势：腾讯旗下，对腾讯系直播平台(虎牙/斗鱼/微信视频号)解析较优");
            sb.AppendLine("");
            sb.AppendLine("各直播平台 DNS 推荐优先级：");
            sb.AppendLine("  抖音直播：台州联通 > 阿里 > DNSPod");
            sb.AppendLine("  快手直播：台州联通 > 阿里 > DNSPod");
            sb.AppendLine("  B站直播：台州联通 > 阿里 > 114DNS");
            sb.AppendLine("  虎牙直播：台州联通 > DNSPod > 阿里");
            sb.AppendLine("  斗鱼直播：台州联通 > DNSPod > 阿里");
            sb.AppendLine("  淘宝直播：台州联通 > 阿里 > DNSPod");
            sb.AppendLine("");
            sb.AppendLine("注意：DNS 更换后需执行 ipconfig /flushdns 清除缓存");
            sb.AppendLine("     如直播仍卡顿，还需检查：上行带宽、Wi-Fi 5G频段、路由器 QoS 设置");
            // pStatus is already Warning whenever the branch below runs; that branch only adds the
            // failure conclusion, and the passing case also gets a conclusion with tips.
            var pStatus = failed >= 2 ? CheckStatus.Warning : CheckStatus.Ok;
            SimpleConclusion pConc = null;
            if (failed >= 2)
            {
                pStatus = CheckStatus.Warning;
                pConc = new SimpleConclusion { ShortTitle = "直播平台连接受限", Cause = failed + " 个直播平台 HTTPS 连接失败，可能导致直播卡顿、推流断开、拉花屏。", Solution = "1. 使用一键修复做 DNS 智能优化（主 DNS 选最快，副 DNS 选最稳定）\r\n2. 如仍卡，可人工尝试阿里 DNS 223.5.5.5 或 DNSPod 119.29.29.29\r\n3. 副 DNS 建议保留稳定公共 DNS，如 114.114.114.114\r\n4. 检查上行带宽是否充足（直播需 5Mbps 以上上行）\r\n5. 优先连接 5G Wi-Fi\r\n6. 关闭其他设备下载/视频" };
            }
            else
            {
                pConc = new SimpleConclusion { ShortTitle = "直播平台连通正常", Cause = "主流直播平台(抖音/快手/B站/虎牙/斗鱼)HTTPS 连接正常。", Solution = "如直播仍卡顿，建议：\r\n1. 使用 DNS 智能优化：主 DNS 选最快，副 DNS 选最稳定\r\n2. 虎牙/斗鱼卡顿可尝试 DNSPod 119.29.29.29，副 DNS 可用 114.114.114.114\r\n3. 检查上行带宽和 Wi-Fi 5G 信号" };
            }
            Emit("直播/苹果专项", "直播平台连通性", pStatus,
                failed >= 2 ? failed + " 个平台不可连接" : "直播平台连通正常",
                sb.ToString(), failed >= 2 ? ResultPriority.High : ResultPriority.Normal, pConc);
        }

        /// <summary>
        /// Fixed Info checklist; nothing is measured.
        /// </summary>
        private void AppleChecklist()
        {
            Emit("直播/苹果专项", "苹果设备现场核实清单", CheckStatus.Info, "已生成苹果设备核实清单",
                "建议现场核实：\r\n1. 手机和笔记本是否同一个 SSID、同一个频段、同一个路由/AP。\r\n2. 手机掉线时，笔记本网关 Ping 是否同步丢包。\r\n3. 关闭隔空投送/AirDrop、接力/Handoff、iCloud 私有中继后复测。\r\n4. 优先让手机连接 5G Wi-Fi，避免 2.4G 干扰。\r\n5. 如果只有手机直播掉线而笔记本全程正常，优先查手机端、App、平台、AP 对该手机的客户端日志。");
        }

        // ---------------- 工具方法 ----------------
        private PingStats PingMany(string target, int count, int timeout, int delayMs)
        {
            // Sends count echoes with the given timeout, pausing delayMs between echoes but not
            // after the last one. Every reply or failure is written as a line into Raw. An
            // exception from Send is recorded as text and counts as a lost echo.
            var ps = new PingStats();
            ps.Target = target;
            ps.Sent = count;
            var raw = new StringBuilder();
            using (var ping = new Ping())
            {
                for (int i = 0; i < count; i++)
                {
                    try
                    {
                        var reply = ping.Send(target, timeout);
                        if (reply.Status == IPStatus.Success)
                        {
                            ps.Received++;
                            ps.Samples.Add(reply.RoundtripTime);
                            raw.AppendLine(target + " 回复：" + reply.RoundtripTime + "ms");
                        }
                        else raw.AppendLine(target + " " + reply.Status);
                    }
                    catch (Exception ex) { raw.AppendLine(target + " " + ex.Message); }
                    if (i < count - 1) Thread.Sleep(delayMs);
                }
            }
            // Minimum, maximum and average come from successful replies only. JitterMs is the mean
            // absolute deviation from the average, not the change between consecutive replies.
            // Example: replies of 10, 12 and 20 ms give an average of 14, deviations of 4, 2 and
            // 6, and a jitter of 4.0. With no replies, these fields keep their PingStats defaults.
            if (ps.Samples.Count > 0)
            {
                ps.MinMs = long.MaxValue;
                long sum = 0; long min = long.MaxValue; long max = 0; double jitterSum = 0;
                foreach (var x in ps.Samples) { if (x < min) min = x; if (x > max) max = x; sum += x; }
                ps.MinMs = min; ps.MaxMs = max; ps.AvgMs = sum * 1.0 / ps.Samples.Count;
                foreach (var x in ps.Samples) jitterSum += Math.Abs(x - ps.AvgMs);
                ps.JitterMs = jitterSum / ps.Samples.Count;
            }
            // Loss uses the requested count, so 3 replies out of 4 gives 25%; a count of 0 gives 0
            // instead of dividing by zero.
            ps.LossPercent = count == 0 ? 0 : (count - ps.Received) * 100.0 / count;
            ps.Raw = raw.ToString();
            return ps;
        }

        /// <summary>
        /// True only for a Success reply within the timeout; any exception, including a name that
        /// does not resolve, gives false.
        /// </summary>
        private bool PingOnce(string host, int timeout)
        {
            try { using (var ping = new Ping()) { return ping.Send(host, timeout).Status == IPStatus.Success; } }
            catch { return false; }
        }

        /// <summary>
        /// Same pattern as TcpConnectMs but without timing: false on a timeout, on a connect error
        /// rethrown by EndConnect, or on any other exception.
        /// </summary>
        private bool TestTcp(string host, int port, int timeout)
        {
            try
            {
                using (var tcp = new TcpClient())
                {
                    var ar = tcp.BeginConnect(host, port, null, null);
                    if (!ar.AsyncWaitHandle.WaitOne(timeout)) return false;
                    tcp.EndConnect(ar);
                    return true;
                }
            }
            catch { return false; }
        }

        /// <summary>
        /// Yields values in first-seen order and skips nulls, empties and repeats that differ only
        /// in case. It is lazy, so it runs as the caller enumerates.
        /// </summary>
        private static IEnumerable<string> Unique(IEnumerable<string> values)
        {
            var seen = new System.Collections.Generic.Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
            foreach (var v in values) { if (string.IsNullOrEmpty(v)) continue; if (seen.ContainsKey(v)) continue; seen[v] = true; yield return v; }
        }

        /// <summary>
        /// Example: 9 of 10 replies with an average of 3.5 prints 9/10, loss 10.0% and average 3.5.
        /// MaxMs is printed as a whole number, and the other values keep one decimal.
        /// </summary>
        private string FormatPing(PingStats ps)
        {
            return ps.Received + "/" + ps.Sent + " 成功，丢包 " + ps.LossPercent.ToString("0.0") + "%，平均 " + ps.AvgMs.ToString("0.0") + "ms，最大 " + ps.MaxMs + "ms，抖动 " + ps.JitterMs.ToString("0.0") + "ms";
        }

        /// <summary>
        /// Replaces null or empty with a placeholder; whitespace-only text is shown as it is.
        /// </summary>
        private string Blank(string s) { return string.IsNullOrEmpty(s) ? "未获取" : s; }

        /// <summary>
        /// Returns the text after the first colon on the first line that starts with key (ignoring
        /// case), or an empty string if none does. Example: key 'Channel' on '    Channel : 36'
        /// gives '36'.
        /// </summary>
        private string PickValue(string text, string key)
        {
            foreach (var line in text.Split(new[] { "\r\n", "\n" }, StringSplitOptions.None))
            {
                var trimmed = line.Trim();
                // 防止 "SSID：" 误匹配到 "BSSID："（两者都以 SSID 结尾）
                if (key == "SSID" && trimmed.StartsWith("BSSID", StringComparison.OrdinalIgnoreCase)) continue;
                if (trimmed.StartsWith(key, StringComparison.OrdinalIgnoreCase) && trimmed.IndexOf(":", StringComparison.Ordinal) > 0)
                    return trimmed.Substring(trimmed.IndexOf(":") + 1).Trim();
            }
            return "";
        }

        /// <summary>
        /// Returns the first run of digits as an int, else 0. '72%' gives 72, and a number too
        /// large for int also gives 0.
        /// </summary>
        private int ParsePercent(string text)
        {
            var m = System.Text.RegularExpressions.Regex.Match(text ?? "", @"\d+");
            if (!m.Success) return 0;
            int v;
            return int.TryParse(m.Value, out v) ? v : 0;
        }

        /// <summary>
        /// The shorter overloads fill in Normal priority and no conclusion.
        /// </summary>
        private void Emit(string module, string name, CheckStatus status, string summary, string detail)
        {
            Emit(module, name, status, summary, detail, ResultPriority.Normal, null);
        }

        private void Emit(string module, string name, CheckStatus status, string summary, string detail, ResultPriority priority)
        {
            Emit(module, name, status, summary, detail, priority, null);
        }

        /// <summary>
        /// Every result passes through here. Long details are cut unless verbose is on, null
        /// summary and detail become empty strings, the local time is stamped, and the result goes
        /// to _emit before the log line is written. Example: a 9000-character detail in non-verbose
        /// mode keeps its first 6000 characters plus a truncation note.
        /// </summary>
        private void Emit(string module, string name, CheckStatus status, string summary, string detail, ResultPriority priority, SimpleConclusion simple)
        {
            if (!_verbose() && detail != null && detail.Length > 6000) detail = detail.Substring(0, 6000) + "\r\n... 详情已截断，勾选“显示原始命令输出”可保留更多内容 ...";
            _emit(new DiagnosticResult { Time = DateTime.Now, Module = module, Name = name, Status = status, Priority = priority, Summary = summary ?? "", Detail = detail ?? "", Simple = simple });
            // The log line shows the status, marks High priority, and names the module, check and
            // summary.
            _log("[" + status + (priority == ResultPriority.High ? "/高优先" : "") + "] " + module + " - " + name + "：" + summary);
        }

        // 系统事件记录(定时掉线专项用)
        private sealed class ScheduledEventHit
        {
            /// <summary>
            /// Holds the five pipe-separated parts of one event line. Id stays text and is parsed
            /// only when the event is classified.
            /// </summary>
            public DateTime Time;
            public string Provider;
            public string Id;
            public string Level;
            public string Message;
        }
    }
}
