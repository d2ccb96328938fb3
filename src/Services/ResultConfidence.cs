/*
 * Adjusts diagnostic results before reporting by downgrading those judged unreliable from the
 * network snapshot. The three checks run in order on the same entries, so a result changed by an
 * earlier check can affect a later one. A new list is returned holding the same result entries,
 * and changed fields are written through those entries.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace DraroLio.Services
{
    /// <summary>
    /// 结果置信度检查：降级"不确定"或"可能误判"的结果，避免报告中出现虚假告警。
    /// </summary>
    public static class ResultConfidence
    {
        /// <summary>对诊断结果做置信度修正，返回修正后的结果列表。</summary>
        public static IList<DiagnosticResult> Filter(IList<DiagnosticResult> input, NetworkSnapshot snapshot)
        {
            // A null input comes back as null rather than an empty list.
            if (input == null) return input;
            List<DiagnosticResult> results = new List<DiagnosticResult>(input);

            // 1. 无 IP 时跳过依赖网络的测试
            bool noIp = snapshot == null || string.IsNullOrEmpty(snapshot.LocalIp);
            if (noIp)
            {
                foreach (DiagnosticResult r in results)
                {
                    // Only these three module names are affected. Each summary keeps its original
                    // text inside the parentheses.
                    if (r.Module == "DNS" || r.Module == "外网连通" || r.Module == "常用 APP")
                    {
                        r.Status = CheckStatus.Info;
                        r.Summary = "未获取到本机 IP，跳过此项（" + r.Summary + "）";
                        r.Priority = ResultPriority.Normal;
                    }
                }
            }

            // 2. 缓存命中误判：如果域名解析全部成功且详情很短，可能是 DNS 缓存或 hosts
            // 这里只改为提示，不删除结果
            List<DiagnosticResult> dnsLookups = results.Where(r => r.Module == "DNS" && r.Name == "解析测试").ToList();
            // If the no-IP step has already turned any DNS lookup into Info, All fails and this
            // step does nothing.
            if (dnsLookups.Count > 0 && dnsLookups.All(r => r.Status == CheckStatus.Ok))
            {
                // Only the first lookup's Detail length is checked and only that entry is
                // relabelled. For example, a 150-character detail qualifies and a 250-character
                // one does not.
                if (dnsLookups[0].Detail != null && dnsLookups[0].Detail.Length < 200)
                {
                    dnsLookups[0].Status = CheckStatus.Info;
                    dnsLookups[0].Summary = "DNS 全部成功（可能命中本地缓存或 hosts，建议复测）";
                }
            }

            // 3. 省电检测：虚拟网卡可能误判
            if (snapshot != null)
            {
                foreach (DiagnosticResult r in results.Where(x => x.Module == "定时掉线专项" && x.Name.Contains("省电")))
                {
                    // Matching is case-insensitive, so "virtual" or "HYPER-V" anywhere in the
                    // adapter name counts.
                    if (snapshot.AdapterName.IndexOf("Virtual", StringComparison.OrdinalIgnoreCase) >= 0
                        || snapshot.AdapterName.IndexOf("Hyper-V", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        r.Status = CheckStatus.Info;
                        r.Summary = "虚拟网卡，省电检查不适用";
                    }
                }
            }

            return results;
        }
    }
}
