/*
 * Checks report export and result rules. ReportService writes HTML and text reports from rows,
 * with options for masking, detail level and header fields. FixKeyResolver maps rows to fix keys
 * by module, name and status, with earlier rules winning. ResultConfidence.Filter downgrades rows
 * in place from what a NetworkSnapshot shows, such as a missing local IP or a virtual adapter.
 */
using System;
using System.Collections.Generic;
using System.IO;
using DraroLio;
using DraroLio.Models;
using DraroLio.Services;
using Xunit;

namespace DraroLio.Tests
{
    public class ReportAndRulesTests
    {
        /// <summary>
        /// Builds a row with placeholder summary and detail unless a test needs real text.
        /// </summary>
        private static DiagnosticResult R(string module, string name, CheckStatus status, string summary = "s", string detail = "d")
        {
            return new DiagnosticResult { Time = DateTime.Now, Module = module, Name = name, Status = status, Summary = summary, Detail = detail };
        }

        [Fact]
        public void ExportWritesDetailedOrShortReportsWithMaskedAddresses()
        {
            var results = new List<DiagnosticResult>
            {
                R("光猫/路由器", "Ping 网关", CheckStatus.Ok, "网关 10.77.0.1 正常", "10.77.0.1 回复：1ms"),
                R("DNS", "解析测试", CheckStatus.Error, "可用 DNS 0/6", "223.5.5.5：失败"),
            };
            // Only the DNS row gets a high priority and a short conclusion, so the report has a
            // problem to put first.
            results[1].Priority = ResultPriority.High;
            results[1].Simple = new SimpleConclusion { ShortTitle = "DNS 解析异常", Cause = "解析失败", Solution = "切换 DNS" };
            // The "N" format gives 32 hex digits without hyphens, so each run writes into a fresh
            // directory.
            string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            string html = Path.Combine(dir, "r.html"), txt = Path.Combine(dir, "r.txt"), shortTxt = Path.Combine(dir, "s.txt");

            // Masking is left at its default here, and the assertions below expect the IPv4
            // address to show up as asterisk groups in the HTML.
            ReportService.SaveHtml(html, results, new ReportService.ReportOptions { Account = "0571-888", Bandwidth = "1000M" });
            // With masking off, the full gateway detail must survive in the text report.
            ReportService.SaveTxt(txt, results, new ReportService.ReportOptions { MaskSensitive = false });
            // Detailed set to false gives the short report, which must drop the DNS detail line
            // and come out shorter than the full one.
            ReportService.SaveTxt(shortTxt, results, new ReportService.ReportOptions { Detailed = false });

            string h = File.ReadAllText(html), t = File.ReadAllText(txt), s = File.ReadAllText(shortTxt);
            Assert.Contains("0571-888", h);
            Assert.Contains("1000M", h);
            Assert.Contains("***.***.***.***", h);
            Assert.DoesNotContain("10.77.0.1", h);
            Assert.Contains("10.77.0.1 回复：1ms", t);
            // The DNS error was added second but must be printed before the OK gateway row.
            Assert.True(t.IndexOf("DNS", StringComparison.Ordinal) < t.IndexOf("Ping 网关", StringComparison.Ordinal), "problems come first");
            Assert.DoesNotContain("223.5.5.5：失败", s);
            Assert.True(s.Length < t.Length);
        }

        [Fact]
        public void FixKeysFollowTheRuleOrder()
        {
            // hosts is excluded before the DNS rule would catch it
            Assert.Null(FixKeyResolver.GetFixKeyForResult(R("DNS", "hosts 劫持", CheckStatus.Warning)));
            // the adapter-power rule only for warnings, before the broader rules
            Assert.Equal("adapterpower", FixKeyResolver.GetFixKeyForResult(R("定时掉线专项", "网卡省电策略", CheckStatus.Warning)));
            // The same row at Info status gets no key.
            Assert.Null(FixKeyResolver.GetFixKeyForResult(R("定时掉线专项", "网卡省电策略", CheckStatus.Info)));
            Assert.Equal("proxy", FixKeyResolver.GetFixKeyForResult(R("系统", "WinHTTP 代理", CheckStatus.Warning)));
            Assert.Equal("dnsunicom", FixKeyResolver.GetFixKeyForResult(R("DNS", "解析测试", CheckStatus.Error)));
            Assert.Equal("tcpautotune", FixKeyResolver.GetFixKeyForResult(R("TCP", "全局参数体检", CheckStatus.Error)));
            // TCP rows other than the global parameter check, such as retransmission, have no fix.
            Assert.Null(FixKeyResolver.GetFixKeyForResult(R("TCP", "TCP 重传率", CheckStatus.Warning)));
            Assert.Null(FixKeyResolver.GetFixKeyForResult(R("直播专项", "直播 CDN 抖动", CheckStatus.Warning)));
            Assert.Equal("liverescue", FixKeyResolver.GetFixKeyForResult(R("直播专项", "直播平台连通性", CheckStatus.Warning)));
            // routing and dual stack stay above the IPv6 rule
            Assert.Null(FixKeyResolver.GetFixKeyForResult(R("IPv6", "IPv6 路由", CheckStatus.Warning)));
            Assert.Equal("disableipv6", FixKeyResolver.GetFixKeyForResult(R("IPv6", "IPv6 连通性", CheckStatus.Warning)));
        }

        [Fact]
        public void WithoutAnIpTheInternetAppAndDnsRowsAreDowngraded()
        {
            var rows = new List<DiagnosticResult>
            {
                R("外网连通", "外网完全不通", CheckStatus.Error),
                R("常用 APP", "HTTPS 连通性", CheckStatus.Warning),
                R("DNS", "解析测试", CheckStatus.Error),
                R("光猫/路由器", "Ping 网关", CheckStatus.Error),
            };
            rows[0].Priority = ResultPriority.High;
            // An empty snapshot has no local IP, so the internet, app and DNS rows become Info,
            // the high priority drops to Normal, and the summary gets a no-IP prefix. The gateway
            // row stays Error.
            ResultConfidence.Filter(rows, new NetworkSnapshot());
            Assert.All(rows.GetRange(0, 3), r => Assert.Equal(CheckStatus.Info, r.Status));
            Assert.Equal(ResultPriority.Normal, rows[0].Priority);
            Assert.StartsWith("未获取到本机 IP", rows[1].Summary);
            Assert.Equal(CheckStatus.Error, rows[3].Status);
        }

        [Fact]
        public void PowerSavingRowOnAVirtualAdapterIsNotApplicable()
        {
            // The IP is set so that the no-IP downgrade stays out of the way and only the virtual
            // adapter rule applies.
            var snapshot = new NetworkSnapshot { AdapterName = "vEthernet (Hyper-V Virtual)", LocalIp = "10.77.0.2" };
            var power = R("定时掉线专项", "网卡省电策略", CheckStatus.Warning);
            var dns = R("DNS", "解析测试", CheckStatus.Ok, "ok", "short");
            ResultConfidence.Filter(new List<DiagnosticResult> { power, dns }, snapshot);
            Assert.Equal(CheckStatus.Info, power.Status);
            Assert.Equal("虚拟网卡，省电检查不适用", power.Summary);
            // all lookups fine with a short detail: a hint to retest, not a pass
            Assert.Equal(CheckStatus.Info, dns.Status);

            // The same warning on a plain Ethernet adapter is left as it is.
            var real = R("定时掉线专项", "网卡省电策略", CheckStatus.Warning);
            ResultConfidence.Filter(new List<DiagnosticResult> { real }, new NetworkSnapshot { AdapterName = "Ethernet", LocalIp = "10.77.0.2" });
            Assert.Equal(CheckStatus.Warning, real.Status);
        }
    }
}
