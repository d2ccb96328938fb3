using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using DraroLio;
using DraroLio.Services;
using Xunit;

namespace DraroLio.Tests
{
    /// <summary>The detection jobs of the main window, through DiagnosticEngine on a state folder.</summary>
    public class EngineJobTests
    {
        private readonly List<DiagnosticResult> _results = new List<DiagnosticResult>();

        public EngineJobTests()
        {
            Host.SignIn();
        }

        private static NetworkSnapshot Wired()
        {
            return new NetworkSnapshot { AdapterName = "dl-pc0", LocalIp = "10.77.0.2", Gateway = "10.77.0.1", Dns = "10.77.0.1", LinkSpeed = "1 Gbps", WifiSsid = "(有线连接/未发现无线网卡)" };
        }

        [Fact]
        public void FullDetectionRunsEveryPartOnTheExamplePc()
        {
            Host.ExampleState(Host.Answer("DriverVersion,DriverDate", "Name                 : Ethernet\nInterfaceDescription : Realtek PCIe GbE Family Controller\nDriverVersion        : 10.1.505.2015\nDriverDate           : 2015-05-05\nDriverProvider       : Realtek"));
            Host.Engine(_results).RunFull();

            Assert.Equal("IP 10.77.0.2，网关 10.77.0.1，DNS 10.77.0.1", Host.Row(_results, "本机网络", "网络配置快照").Summary);
            Assert.Equal(CheckStatus.Ok, Host.Row(_results, "光猫/路由器", "Ping 网关").Status);
            Assert.Equal(CheckStatus.Ok, Host.Row(_results, "TCP", "全局参数体检").Status);
            Assert.Equal(CheckStatus.Ok, Host.Row(_results, "系统", "WinHTTP 代理").Status);
            DiagnosticResult driver = Host.Row(_results, "网卡", "驱动版本");
            Assert.Equal(CheckStatus.Warning, driver.Status);
            Assert.Contains("驱动超过 3 年", driver.Detail);
            Assert.NotNull(Host.Row(_results, "系统", "代理/VPN 检测"));
            Assert.Contains("ARP 条目 6", Host.Row(_results, "局域网", "广播/多播统计").Summary);
            Assert.NotNull(Host.Row(_results, "游戏专项", "游戏级延迟抖动"));
            Assert.NotNull(Host.Row(_results, "扩展检查", "检测完成"));
        }

        [Fact]
        public void AFullConeNatGetsNoSymmetricNatConclusion()
        {
            Host.WindowsState();
            string responder = System.IO.Path.Combine(Host.RepoRoot, "tests", "DraroLio.Tests", "stun_responder.py");
            using (System.Diagnostics.Process stun = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("ip", "netns exec dl-gw python3 \"" + responder + "\" 3478 60") { UseShellExecute = false }))
            {
                System.Threading.Thread.Sleep(1000);
                typeof(DiagnosticEngine).GetMethod("RunAdvancedChecks", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).Invoke(Host.Engine(_results), new object[] { Wired() });
                stun.Kill();
            }
            DiagnosticResult nat = Host.Row(_results, "NAT", "NAT 类型");
            Assert.StartsWith("非对称NAT", nat.Summary);
            Assert.Null(nat.Simple);
        }

        [Fact]
        public void LiveAndAppleSpecialStatesItsLimitsAndChecksTheLan()
        {
            Host.ExampleState();
            Host.Engine(_results).RunLiveAppleSpecial();
            Assert.NotNull(Host.Row(_results, "直播/苹果专项", "检测能力边界"));
            Assert.NotNull(Host.Row(_results, "直播/苹果专项", "苹果设备现场核实清单"));
            Assert.Equal(CheckStatus.Ok, Host.Row(_results, "光猫/路由器", "Ping 网关").Status);
            Assert.NotNull(Host.Row(_results, "直播/苹果专项", "旁路结论"));
        }

        [Fact]
        public void ScheduledFaultWithScatteredDisconnectsRaisesNoHotspotCause()
        {
            string events = string.Join("\n", new[] { "2026-12-08T03:10:00", "2026-12-10T11:20:00", "2026-12-12T19:30:00" }
                .Select(t => t + "\t8003\tMicrosoft-Windows-WLAN-AutoConfig\tInformation\tWLAN AutoConfig service has successfully disconnected from a wireless network."));
            // the event script reaches PowerShell with its double-quoted string whole
            Host.ExampleState(Host.Answer("Select-Object -First 400", events),
                Host.Answer("-First 220 .*-replace \"`r\\|`n\",' '", "2026-12-12 19:30:00|Microsoft-Windows-WLAN-AutoConfig|8003|Information|WLAN AutoConfig service has successfully disconnected from a wireless network."));
            Host.Engine(_results).RunScheduledFault();

            Assert.StartsWith("读取 1 条相关事件", Host.Row(_results, "定时掉线专项", "近 7 天网络/电源事件").Summary);

            DiagnosticResult deep = Host.Row(_results, "定时掉线专项", "深度分析(ScheduledFaultAnalysis)");
            Assert.Contains("未发现明显高发时段", deep.Detail);
            Assert.DoesNotContain("在固定时段高发掉线", deep.Detail);
            Assert.NotNull(Host.Row(_results, "定时掉线专项", "原因判定"));
        }

        [Fact]
        public void ScheduledFaultAnalysisNamesAFixedHourHotspot()
        {
            string events = string.Join("\n", new[] { "2026-12-08T21:05:00", "2026-12-09T21:10:00", "2026-12-10T21:15:00", "2026-12-11T08:00:00" }
                .Select(t => t + "\t8003\tMicrosoft-Windows-WLAN-AutoConfig\tInformation\tdisconnected from a wireless network."));
            // a backup task named in English, and a Chinese Windows's ipconfig in its code page
            string state = Host.WindowsState(Host.Answer("Select-Object -First 400", events),
                Host.Answer("^schtasks /query", "\"\\NightlyBackup\",\"2026/12/15 2:00:00\",\"Ready\""));
            System.IO.File.WriteAllText(System.IO.Path.Combine(state, "002-answer"), Host.Answer("^ipconfig /all$",
                "   获得租约的时间  . . . . . . . . . : 2026年12月14日 8:00:00\n   租约过期的时间  . . . . . . . . . : 2026年12月14日 8:30:00"), System.Text.Encoding.GetEncoding(936));
            var culture = System.Threading.Thread.CurrentThread.CurrentCulture;
            System.Threading.Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo("zh-CN");
            ScheduledFaultAnalysis.ScheduledFaultReport report;
            try { report = ScheduledFaultAnalysis.Analyze(7); }
            finally { System.Threading.Thread.CurrentThread.CurrentCulture = culture; }
            Assert.StartsWith("21:00 时段断开 3 次", report.HourHotspots[0]);
            Assert.Contains(report.RankedCauses, c => c.StartsWith("高。在固定时段高发掉线"));
            Assert.Contains(report.RankedCauses, c => c.StartsWith("中。存在定时备份/同步/上传/下载类任务"));
            Assert.StartsWith("DHCP 租期约 0.5 小时", report.DhcpRenewalNote);
        }

        [Fact]
        public void WifiCheckWarnsOfAWeakSignal()
        {
            Host.WindowsState(Host.Answer("^netsh wlan show interfaces", "There is 1 interface on the system:\n\n    Name                   : WLAN\n    State                  : connected\n    SSID                   : HomeNet\n    BSSID                  : 3c:52:a1:10:20:30\n    Channel                : 6\n    Signal                 : 30%"));
            Host.Engine(_results).WifiAnalysis();
            DiagnosticResult wifi = _results.Find(r => r.Module == "Wi-Fi" && r.Status == CheckStatus.Warning);
            Assert.NotNull(wifi);
            Assert.Equal("Wi-Fi 信号弱", wifi.Simple.ShortTitle);
        }

        [Fact]
        public void WebsiteSpeedTimesTheSiteAndReadsThePageSize()
        {
            Host.WindowsState();
            Host.Engine(_results).WebsiteSpeedCheck("https://www.qq.com/");
            DiagnosticResult row = Host.Row(_results, "网页测速", "www.qq.com");
            Assert.NotNull(row);
            Assert.Matches(new Regex(@"页面大小：\d+\.\d KB"), row.Detail);
            Assert.Matches(new Regex(@"页面较小\(\d+\.\d KB\)"), row.Detail);
        }

        [Fact]
        public void BandwidthTestOfAWiredPcTakesTheWiredBranch()
        {
            Host.WindowsState();
            Host.Engine(_results).BandwidthCheck(Wired());
            DiagnosticResult row = Host.Row(_results, "带宽", "带宽达标检测");
            Assert.Contains("连接类型：有线", row.Detail);
            Assert.DoesNotContain("Wi-Fi (未连接)", row.Detail);
        }

        [Fact]
        public void OntProbeFindsTheGateway()
        {
            Host.WindowsState();
            Host.Engine(_results).ProbeOnt(Wired());
            DiagnosticResult row = Host.Row(_results, "光猫/路由器", "管理地址探测");
            Assert.Equal(CheckStatus.Ok, row.Status);
            Assert.Contains("10.77.0.1：Ping 可达", row.Detail);
        }

        [Fact]
        public void QuickRepairRunsTheCommandAndReportsAFailure()
        {
            Host.WindowsState(Host.Answer("^ipconfig /flushdns$", "Windows IP Configuration\n\nSuccessfully flushed the DNS Resolver Cache."));
            DiagnosticEngine engine = Host.Engine(_results);
            engine.Repair("flushdns", "Ethernet");
            engine.Repair("winsock", "Ethernet");
            Assert.Equal(CheckStatus.Ok, Host.Row(_results, "网络修复", "flushdns").Status);
            DiagnosticResult winsock = Host.Row(_results, "网络修复", "winsock");
            Assert.Equal(CheckStatus.Warning, winsock.Status);
            Assert.Contains("is not recognized", winsock.Detail);
        }
    }
}
