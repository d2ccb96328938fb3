/*
 * Maps one diagnostic result to the key of a one-click fix button, or to null when no button
 * applies, by matching substrings of its module and name, and in one case its summary. The checks
 * run in a fixed order and the first match wins, so moving a rule earlier changes which key a
 * result gets. Only the adapter-power rule looks at the status; every other rule matches whatever
 * the status is.
 */
using System;
using System.Reflection;
using System.Security.Cryptography;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace DraroLio
{
    /// <summary>把诊断结果映射到「一键修复」按钮键名。</summary>
    internal static class FixKeyResolver
    {
        internal static string GetFixKeyForResult(DiagnosticResult r)
        {
            // Null module or name become empty strings so the IndexOf calls below never throw.
            string mod = r.Module ?? "";
            string nm = r.Name ?? "";
            // Anything mentioning hosts is excluded first, so a hosts item inside a DNS module
            // gets null rather than "dnsunicom".
            if (mod.IndexOf("hosts", StringComparison.OrdinalIgnoreCase) >= 0 || nm.IndexOf("hosts", StringComparison.OrdinalIgnoreCase) >= 0)
                return null;
            // Requires Warning or Error, so a passing power-saving check in this module falls
            // through to the later rules.
            if ((r.Status == CheckStatus.Warning || r.Status == CheckStatus.Error) && mod.IndexOf("定时掉线", StringComparison.Ordinal) >= 0 &&
                (nm.IndexOf("网卡省电", StringComparison.Ordinal) >= 0 || (r.Summary ?? "").IndexOf("网卡允许省电", StringComparison.Ordinal) >= 0))
                return "adapterpower";
            // Runs before the DNS rule, so a name containing both "WinHTTP" and "DNS" gets
            // "proxy".
            if (mod.IndexOf("代理", StringComparison.Ordinal) >= 0 || nm.IndexOf("代理", StringComparison.Ordinal) >= 0 || nm.IndexOf("WinHTTP", StringComparison.OrdinalIgnoreCase) >= 0)
                return "proxy";
            if (mod.IndexOf("DNS", StringComparison.OrdinalIgnoreCase) >= 0 || nm.IndexOf("DNS", StringComparison.OrdinalIgnoreCase) >= 0 || nm.IndexOf("解析", StringComparison.Ordinal) >= 0)
                return "dnsunicom";
            if (mod.IndexOf("MTU", StringComparison.OrdinalIgnoreCase) >= 0 || nm.IndexOf("MTU", StringComparison.OrdinalIgnoreCase) >= 0 || nm.IndexOf("大包", StringComparison.Ordinal) >= 0)
                return "mtu";
            if (mod.IndexOf("TCP", StringComparison.OrdinalIgnoreCase) >= 0 && (nm.IndexOf("自动调优", StringComparison.Ordinal) >= 0 || nm.IndexOf("全局参数", StringComparison.Ordinal) >= 0))
                return "tcpautotune";
            if (mod.IndexOf("直播", StringComparison.Ordinal) >= 0)
            {
                // Jitter items in this module get no button; every other item here returns
                // "liverescue" before the time and IPv6 rules are reached.
                if (nm.IndexOf("抖动", StringComparison.Ordinal) >= 0)
                    return null;
                return "liverescue";
            }
            if (mod.IndexOf("游戏", StringComparison.Ordinal) >= 0)
            {
                return "gamestability";
            }
            if (mod.IndexOf("时间", StringComparison.Ordinal) >= 0 || nm.IndexOf("时间", StringComparison.Ordinal) >= 0)
                return "timesync";
            // Routing and dual-stack results return null ahead of the IPv6 rule, so a dual-stack
            // item that mentions IPv6 still gets no button.
            if (mod.IndexOf("路由表", StringComparison.Ordinal) >= 0 || nm.IndexOf("路由", StringComparison.Ordinal) >= 0)
                return null;
            if (mod.IndexOf("双栈", StringComparison.Ordinal) >= 0 || nm.IndexOf("双栈", StringComparison.Ordinal) >= 0)
                return null;
            if (mod.IndexOf("IPv6", StringComparison.OrdinalIgnoreCase) >= 0 || nm.IndexOf("IPv6", StringComparison.OrdinalIgnoreCase) >= 0)
                return "disableipv6";
            // Both conditions must hold: the module must mention the adapter and the name must
            // mention hardware.
            if (mod.IndexOf("网卡", StringComparison.Ordinal) >= 0 && nm.IndexOf("硬件", StringComparison.Ordinal) >= 0)
                return "winsock";
            if (mod.IndexOf("常用 APP", StringComparison.Ordinal) >= 0 || nm.IndexOf("HTTPS", StringComparison.OrdinalIgnoreCase) >= 0)
                return null;
            if (mod.IndexOf("网页测速", StringComparison.Ordinal) >= 0)
                return null;
            return null;
        }
    }
}
