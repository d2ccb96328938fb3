/*
 * Looks for a daily or weekly pattern in network drops and ranks likely causes. Analyze runs five
 * steps in a fixed order, and each step fills fields of one shared ScheduledFaultReport. The steps
 * are: read the System event log through ShellRunner, find hour and weekday hotspots among
 * disconnect events, scan scheduled tasks for backup or sync jobs, read DHCP lease times and
 * failures, and try to read an uptime figure from a local gateway web page. RankCauses runs last
 * because it reads what every earlier step wrote. It turns those fields into weighted cause lines
 * and a fixed checklist.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;

namespace DraroLio.Services
{
    /// <summary>
    /// 定时/规律性掉线（“每天12:32断一次”）专用分析器。
    /// 把网络事件日志里有时间戳的断开事件、计划任务清单、DHCP 租约、
    /// 光猫“运行时长”放在一起做横向比对，用来判断断网应该先修什么。
    /// </summary>
    public static class ScheduledFaultAnalysis
    {
        /// <summary>
        /// One event-log entry parsed from a tab-separated line. IsDisconnect is computed once at
        /// parse time by LooksLikeDisconnect, and the later steps only read that flag.
        /// </summary>
        public sealed class FaultEvent
        {
            public DateTime Time;
            public string Provider;
            public int EventId;
            public string Level;
            public string Message;
            public bool IsDisconnect;
        }

        /// <summary>
        /// Result object that each step of Analyze writes into. Text notes start as empty strings,
        /// and RankCauses searches them for marker words.
        /// </summary>
        public sealed class ScheduledFaultReport
        {
            public List<FaultEvent> Events;
            public List<string> HourHotspots;
            public List<string> WeekdayHotspots;
            public List<string> TaskClues;
            public string DhcpLeaseLine;
            public string DhcpRenewalNote;
            public string OntUptimeNote;
            public bool OntUptimeRead;
            public bool OntUptimeLooksShort;
            public List<string> RankedCauses;
            public List<string> SuggestedSteps;
            /// <summary>
            /// Number of real causes found, counted before RankCauses adds its single
            /// low-confidence placeholder line. A value of 0 therefore means no cause was found,
            /// even though RankedCauses still holds one line.
            /// </summary>
            public int CauseCount;

            /// <summary>
            /// Every list and note starts empty rather than null. This lets later steps call Add,
            /// Contains and IndexOf without null checks, even when an earlier step failed.
            /// </summary>
            public ScheduledFaultReport()
            {
                Events = new List<FaultEvent>();
                HourHotspots = new List<string>();
                WeekdayHotspots = new List<string>();
                TaskClues = new List<string>();
                DhcpLeaseLine = "";
                DhcpRenewalNote = "";
                OntUptimeNote = "";
                RankedCauses = new List<string>();
                SuggestedSteps = new List<string>();
            }
        }

        /// <summary>
        /// daysBack is written into the PowerShell date filter as-is. The order of the calls
        /// matters: ExtractTimePattern needs Events, and RankCauses needs every other field. The
        /// failing steps are caught one by one, so a partial report is still returned. If the
        /// event-log read fails, its error text goes into OntUptimeNote. BuildOntUptimeNote keeps
        /// that text unless a gateway page matches, because its fallback only fills an empty note.
        /// </summary>
        public static ScheduledFaultReport Analyze(int daysBack)
        {
            var report = new ScheduledFaultReport();

            // —— 1) 网络事件日志 ——
            try { report.Events = ReadNetworkEvents(daysBack); } catch (Exception ex) { report.Events = new List<FaultEvent>(); report.OntUptimeNote = "事件日志读取异常：" + ex.Message; }

            // —— 2) 时段规律 ——
            ExtractTimePattern(report);

            // —— 3) 定时任务清单 ——
            try { report.TaskClues = ScanScheduledTasks(); } catch (Exception ex) { report.TaskClues = new List<string> { "计划任务扫描失败：" + ex.Message }; }

            // —— 4) DHCP 续租 / 租约到期（定时掉一次的常见隐藏原因）——
            try { CollectDhcpClues(report); } catch (Exception ex) { report.DhcpRenewalNote = "DHCP信息获取失败：" + ex.Message; }

            // —— 5) 光猫运行时长 ——
            BuildOntUptimeNote(report);

            // —— 6) 综合判断 ——
            RankCauses(report);
            return report;
        }

        /// <summary>
        /// Builds one PowerShell pipeline. It keeps the 400 newest matching System events and
        /// re-sorts them oldest first. Each event becomes one line: time in sortable 's' format,
        /// id, provider, level and message, separated by tabs. CR and LF are turned into spaces so
        /// that a message never splits a line.
        /// </summary>
        private static List<FaultEvent> ReadNetworkEvents(int daysBack)
        {
            var list = new List<FaultEvent>();
            // 读 System 日志里 WLAN/网络配置相关的事件
            string psCmd = "$ErrorActionPreference='SilentlyContinue';$since=(Get-Date).AddDays(-" + daysBack.ToString(CultureInfo.InvariantCulture) + ");" +
                "$ev=Get-WinEvent -FilterHashtable @{LogName='System'; StartTime=$since} -ErrorAction SilentlyContinue;" +
                "$ev | Where-Object { $_.ProviderName -match 'Network|WLAN|Dhcp|Tcpip|NSCI|NetBT|WFP|Ndu' -or $_.Id -in 10000,10001,10003,8001,8002,8003,4201,4202,11001,50032,50033,1001 } | " +
                "Sort-Object TimeCreated -Descending | Select-Object -First 400 TimeCreated,Id,ProviderName,LevelDisplayName,Message | Sort-Object TimeCreated | " +
                "ForEach-Object { \"$($_.TimeCreated.ToString('s'))`t$($_.Id)`t$($_.ProviderName)`t$($_.LevelDisplayName)`t$(($_.Message -replace \"`r\",\" \" -replace \"`n\",\" \").Trim())\" }";

            CommandResult r = ShellRunner.PowerShell(psCmd, 25000);
            // Stderr is appended to stdout. Lines that are not event rows fail ParseEventLine and
            // are dropped.
            string text = (r.Output ?? "") + (r.Error ?? "");
            foreach (var line in text.Split(new[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries))
            {
                FaultEvent fe = ParseEventLine(line);
                if (fe != null) list.Add(fe);
            }
            return list;
        }

        private static FaultEvent ParseEventLine(string line)
        {
            // Only the fifth field is kept as the message. If a message holds a tab, the text
            // after that tab is lost.
            var parts = line.Split(new[] { '\t' });
            if (parts.Length < 4) return null;
            var fe = new FaultEvent();
            DateTime t;
            // The timestamp is parsed with the current culture. A line whose first field is not a
            // date, such as an error line, returns null and is skipped.
            if (!DateTime.TryParse(parts[0], out t)) return null;
            fe.Time = t;
            // An unparsable id leaves EventId at 0, which matches none of the id checks in
            // LooksLikeDisconnect.
            int id; int.TryParse(parts[1], out id); fe.EventId = id;
            fe.Provider = parts[2]; fe.Level = parts[3];
            fe.Message = parts.Length > 4 ? parts[4] : "";
            fe.IsDisconnect = LooksLikeDisconnect(fe.Provider, fe.EventId, fe.Message);
            return fe;
        }

        /// <summary>
        /// The provider name is compared in lower case, but the message keywords are matched
        /// case-sensitively. For example, "Disconnected" does not match "disconnect". The checks
        /// run top to bottom and the first hit returns true.
        /// </summary>
        private static bool LooksLikeDisconnect(string provider, int id, string message)
        {
            if (string.IsNullOrEmpty(provider)) return false;
            string p = provider.ToLowerInvariant();
            // 网络位置变更：断网后重连关键 ID
            if (p.Contains("networkprofile") && (id == 10001 || id == 10003)) return true;
            // Wi‑Fi 断开
            if (p.Contains("wlan") && (id == 8002 || id == 8003 || id == 11005)) return true;
            if (p.Contains("dhcp") && message != null && (message.Contains("denied") || message.Contains("失败") || message.Contains("拒绝"))) return true;
            // 其它含关键词的事件
            if (message != null && (message.Contains("断开") || message.Contains("disconnect") || message.Contains("掉线"))) return true;
            return false;
        }

        /// <summary>
        /// Percentages are taken over disconnect events only. The lists are sorted by count in
        /// descending order, so the busiest hour comes first.
        /// </summary>
        private static void ExtractTimePattern(ScheduledFaultReport report)
        {
            var disc = report.Events.Where(e => e.IsDisconnect).ToList();
            // Fewer than three disconnects gives one "too few samples" entry and no weekday
            // entries. RankCauses relies on that entry not containing "高发集中".
            if (disc.Count < 3) { report.HourHotspots.Add("仅" + disc.Count + "次断开记录，样本不足，无法判断时段规律。"); return; }

            int total = disc.Count;
            var byHour = disc.GroupBy(e => e.Time.Hour)
                             .Select(g => new { Hour = g.Key, Count = g.Count() })
                             .OrderByDescending(x => x.Count).ToList();

            foreach (var h in byHour)
            {
                double pct = (double)h.Count / total;
                // An hour needs at least 2 events and at least 30% of the total. Example with 10
                // drops: 4 at 12:xx gives 40% and 3 at 18:xx gives 30%, so both are listed with
                // 12:00 first; 2 at 09:xx gives 20% and is left out.
                if (h.Count >= 2 && pct >= 0.30)
                    report.HourHotspots.Add(string.Format("{0:00}:00 时段断开 {1} 次，占 {2:0%}，高发集中，定时特征。", h.Hour, h.Count, pct));
            }
            // The scattered-events message is added only when no hour qualified, so HourHotspots
            // is never empty after this method.
            if (report.HourHotspots.Count == 0)
                report.HourHotspots.Add("断开记录分布零散（共" + total + "次），未发现明显高发时段。");

            // 星期/工作日
            var byDow = disc.GroupBy(e => e.Time.DayOfWeek)
                            .Select(g => new { Dow = g.Key, Count = g.Count() })
                            .OrderByDescending(x => x.Count).ToList();
            foreach (var d in byDow)
            {
                double pct = (double)d.Count / total;
                // A weekday needs at least 3 events and at least 35% of the total. WeekdayHotspots
                // may stay empty.
                if (d.Count >= 3 && pct >= 0.35)
                    report.WeekdayHotspots.Add(string.Format("{0} 断开 {1} 次，占 {2:0%}。", TranslateDow(d.Dow), d.Count, pct));
            }
        }

        /// <summary>
        /// DayOfWeek counts from Sunday as 0, which is why the array starts with Sunday's name.
        /// </summary>
        private static string TranslateDow(DayOfWeek d)
        {
            string[] map = { "周日", "周一", "周二", "周三", "周四", "周五", "周六" };
            return map[(int)d];
        }

        /// <summary>
        /// schtasks prints CSV without a header, one task per line, with the task path in the first
        /// quoted field.
        /// </summary>
        private static List<string> ScanScheduledTasks()
        {
            var clues = new List<string>();
            // 输出介绍名/任务名，后面按关键词匹配
            CommandResult r = ShellRunner.Cmd("schtasks /query /fo csv /nh", 20000);
            string text = (r.Output ?? "") + (r.Error ?? "");
            if (string.IsNullOrEmpty(text))
            {
                clues.Add("计划任务查询为空，可能需要权限。");
                return clues;
            }

            var seen = new HashSet<string>();
            foreach (var line in text.Split(new[] { "\r\n", "\n" }, StringSplitOptions.None))
            {
                if (string.IsNullOrWhiteSpace(line)) continue;
                string lower = line.ToLowerInvariant();
                // Removing the leading quote makes the task path start with a backslash, so the
                // built-in folders can be skipped by prefix. Rows that mention disabled, in either
                // language, are skipped as well.
                string name = lower.TrimStart('"');
                // 跳过微软/厂商自带内置任务
                if (name.StartsWith("\\microsoft\\windows\\", StringComparison.Ordinal) || name.StartsWith("\\microsoftedgeupdate", StringComparison.Ordinal) || name.StartsWith("\\nvidia", StringComparison.Ordinal) || lower.Contains("已禁用") || lower.Contains("disabled")) continue;
                // The first keyword that matches adds the whole row once and then stops the
                // keyword loop, so a row is never added twice.
                foreach (var kw in HotTaskKeywords)
                {
                    if (lower.Contains(kw.ToLowerInvariant()))
                    {
                        string item = line.Trim().Trim('"');
                        // Rows are de-duplicated on their full text before they are cut to 120
                        // characters.
                        if (item.Length > 0 && seen.Add(item))
                        {
                            if (item.Length > 120) item = item.Substring(0, 120) + "...";
                            clues.Add(item);
                        }
                        break;
                    }
                }
                // The scan stops after 30 clues.
                if (clues.Count >= 30) break;
            }
            if (clues.Count == 0) clues.Add("未发现可疑的备份/同步/下载类定时任务。");
            return clues;
        }

        private static readonly string[] HotTaskKeywords = { "backup", "sync", "upload", "cloud", "百度网盘", "阿里云盘", "同步", "备份", "上传", "OneDrive", "Dropbox", "迅雷", "qBittorrent", "aria2", "网盘" };

        /// <summary>
        /// Lines from ipconfig /all that mention a lease or DHCP are collected for display. The
        /// full text is then searched for the obtained and expiry dates.
        /// </summary>
        private static void CollectDhcpClues(ScheduledFaultReport report)
        {
            // 当前 ipconfig /all 里有租约起止时间
            CommandResult r = ShellRunner.Cmd("ipconfig /all", 10000);
            string text = (r.Output ?? "") + (r.Error ?? "");
            var sb = new StringBuilder();
            foreach (var line in text.Split(new[] { "\r\n", "\n" }, StringSplitOptions.None))
            {
                string t = line.Trim();
                if (t.IndexOf("租约", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    t.IndexOf("Lease", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    t.IndexOf("DHCP", StringComparison.OrdinalIgnoreCase) >= 0)
                    sb.AppendLine(t);
            }
            report.DhcpLeaseLine = sb.ToString().Trim();

            // 尝试匹配“租约获得 / 租约过期”
            DateTime obtained = DateTime.MinValue, expires = DateTime.MinValue;
            bool hasObtained = TryFindLeaseDate(text, new[] { "租约获得", "租约获取", "获得租约", "Lease Obtained" }, out obtained);
            bool hasExpires = TryFindLeaseDate(text, new[] { "租约过期", "租约到期", "Lease Expires" }, out expires);
            // A lease is judged only when both dates parse and the expiry comes after the obtained
            // time. Example: obtained 08:00, expires 20:00 gives 12 hours, which is not flagged. A
            // span under 1 hour is flagged as too short.
            if (hasObtained && hasExpires && expires > obtained)
            {
                TimeSpan span = expires - obtained;
                report.DhcpRenewalNote = "DHCP 租期约 " + span.TotalHours.ToString("0.##") + " 小时（" + obtained.ToString("yyyy-MM-dd HH:mm") + " 至 " + expires.ToString("yyyy-MM-dd HH:mm") + "）。";
                if (span.TotalHours < 1) report.DhcpRenewalNote += "租期短于 1 小时，频繁续租可能造成短暂瞬断。";
                else report.DhcpRenewalNote += "未发现租期过短。";
            }
            else
            {
                report.DhcpRenewalNote = "未能同时解析 DHCP 租约获得和到期时间，无法判断租期是否过短。";
            }

            // 事件日志里 DHCP 类异常
            string psCmd = "$ErrorActionPreference='SilentlyContinue';Get-WinEvent -FilterHashtable @{LogName='System'; StartTime=(Get-Date).AddDays(-7)} -MaxEvents 300 -ErrorAction SilentlyContinue | " +
                "Where-Object {$_.ProviderName -match 'Dhcp'} | Select-Object -First 30 | " +
                "ForEach-Object { \"$($_.TimeCreated.ToString('s'))`t$($_.Id)`t$(($_.Message -replace \"`r\",\" \" -replace \"`n\",\" \").Trim())\" }";
            CommandResult r2 = ShellRunner.PowerShell(psCmd, 12000);
            string t2 = (r2.Output ?? "") + (r2.Error ?? "");
            int badCount = 0;
            foreach (var line in t2.Split(new[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries))
            {
                // Each line that contains "fail" (in any case) or 失败 counts once. The note added
                // here is the only DHCP text with 异常, the word RankCauses looks for.
                if (line.IndexOf("fail", StringComparison.OrdinalIgnoreCase) >= 0 || line.IndexOf("失败", StringComparison.OrdinalIgnoreCase) >= 0) badCount++;
            }
            if (badCount > 0)
                report.DhcpRenewalNote += "\r\n近7天 DHCP 事件记录中出现 " + badCount + " 次失败/拒绝，租约异常可能导致间歇性掉线。";
        }

        /// <summary>
        /// Returns the first line that carries a label and whose text after the first colon parses
        /// as a date in the current culture. In ipconfig output the label is padded with dots
        /// before that colon, so the remainder is the date.
        /// </summary>
        private static bool TryFindLeaseDate(string text, string[] labels, out DateTime value)
        {
            value = DateTime.MinValue;
            foreach (var line in text.Split(new[] { "\r\n", "\n" }, StringSplitOptions.None))
            {
                string t = line.Trim();
                bool hasLabel = false;
                foreach (var lb in labels)
                {
                    if (t.IndexOf(lb, StringComparison.OrdinalIgnoreCase) >= 0) { hasLabel = true; break; }
                }
                if (!hasLabel) continue;
                int colon = t.IndexOf(':');
                if (colon >= 0)
                {
                    string rest = t.Substring(colon + 1).Trim();
                    if (DateTime.TryParse(rest, out value)) return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Tries each gateway address in turn, waiting at most 2 s for each and not following
        /// redirects. An error status or a network failure throws, is swallowed, and moves on to
        /// the next address.
        /// </summary>
        private static void BuildOntUptimeNote(ScheduledFaultReport report)
        {
            // 依次尝试常见光猫地址，每个最多等 2s
            // 失败就按“读不到”处理
            try
            {
                string[] gateways = { "192.168.1.1", "192.168.0.1", "192.168.100.1" };
                foreach (string gw in gateways)
                {
                    try
                    {
                        HttpWebRequest req = (HttpWebRequest)WebRequest.Create("http://" + gw + "/");
                        req.Timeout = 2000;
                        req.AllowAutoRedirect = false;
                        using (var resp = (HttpWebResponse)req.GetResponse())
                        using (var sr = new System.IO.StreamReader(resp.GetResponseStream()))
                        {
                            string html = sr.ReadToEnd();
                            // Only the first 20000 characters of the page are searched.
                            if (html.Length > 20000) html = html.Substring(0, 20000);
                            // Group 2 is the number and group 3 the optional unit. Between the
                            // keyword and the number, up to 20 non-digit characters may appear.
                            var m = Regex.Match(html, @"(uptime|运行时长|系统运行|System Up)[^\d]{0,20}(\d+(?:\.\d+)?)\s*(day|days|天|hour|hours|小时|分钟|minute|minutes|min|h)?", RegexOptions.IgnoreCase);
                            if (m.Success)
                            {
                                report.OntUptimeRead = true;
                                double val; double.TryParse(m.Groups[2].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out val);
                                string unit = m.Groups[3].Value.ToLowerInvariant();
                                // Values are turned into hours: days are multiplied by 24, minutes
                                // are divided by 60, and an hour unit or a missing unit is taken
                                // as hours. For example, "运行时长 3 天" gives 72 hours, which is not
                                // short, while "uptime: 5 hours" gives 5 hours, which is short.
                                double hours = val;
                                if (unit.Contains("day") || unit.Contains("天")) hours = val * 24;
                                else if (unit.Contains("分钟") || unit.Contains("minute") || unit == "min") hours = val / 60;
                                // A reading counts as short only when a unit was found and the
                                // value lies between 0 and 24 hours. A bare number is never judged
                                // short.
                                report.OntUptimeLooksShort = unit.Length > 0 && hours > 0 && hours < 24;
                                report.OntUptimeNote = "光猫(" + gw + ")页面解析到运行时长字段：" + m.Value + "，若时长很短（<1天）且掉线规律与光猫启动时间重合，则原因应从光猫侧排查。";
                                // The first page that matches ends the search.
                                return;
                            }
                        }
                    }
                    catch { }
                }
            }
            catch { }

            // The fallback advice is written only if no earlier text was already stored in the
            // note.
            if (string.IsNullOrEmpty(report.OntUptimeNote))
                report.OntUptimeNote = "无法自动获取光猫运行时长，请在光猫管理页面查看 System Up Time / 运行时长等项目；若用户报告的掉线周期与光猫启动时间/重启时间吻合，则为定时掉线规律与光猫有关，可从电源排查：空调/取暖器等大功率电器同时启用导致电源波动，检查电源稳定性。";
        }

        /// <summary>
        /// Each rule adds its line on its own, so several causes can appear together, each starting
        /// with a weight of 高 or 中.
        /// </summary>
        private static void RankCauses(ScheduledFaultReport report)
        {
            var causes = new List<string>();
            var disc = report.Events.Where(e => e.IsDisconnect).ToList();

            // Only the first hour entry is checked, and it is the busiest hotspot. Only a hotspot
            // entry says "高发集中"; the scattered-events message says "未发现明显高发时段".
            if (report.HourHotspots.Count > 0 && report.HourHotspots[0].Contains("高发集中"))
                causes.Add("高。在固定时段高发掉线：" + report.HourHotspots[0] + "，优先排查时段性家电（微波炉2.4G干扰、空调/取暖器等大功率电源启停）、定时抢单/定时同步任务、ISP定时维护等。");

            // Only the DHCP failure count sentence adds 异常 to the note, so short leases or parse
            // failures alone do not trigger this cause.
            if (report.DhcpRenewalNote.IndexOf("异常", StringComparison.OrdinalIgnoreCase) >= 0)
                causes.Add("中。DHCP租约或续租瞬间：" + report.DhcpRenewalNote);

            if (report.OntUptimeRead && report.OntUptimeLooksShort)
                causes.Add("高。光猫运行时长异常偏短：" + report.OntUptimeNote);

            bool taskFound = false;
            foreach (var t in report.TaskClues)
            {
                // Placeholder lines from ScanScheduledTasks, meaning none found, empty query or
                // scan failed, are skipped so they are not taken as real tasks.
                if (string.IsNullOrWhiteSpace(t) || t.IndexOf("未发现", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    t.IndexOf("查询为空", StringComparison.OrdinalIgnoreCase) >= 0 || t.IndexOf("扫描失败", StringComparison.OrdinalIgnoreCase) >= 0) continue;
                // HotTaskKeywords already holds 备份, 同步 and upload; 下载 is counted here too.
                if (t.IndexOf("下载", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    HotTaskKeywords.Any(k => t.IndexOf(k, StringComparison.OrdinalIgnoreCase) >= 0))
                { taskFound = true; break; }
            }
            if (taskFound)
                causes.Add("中。存在定时备份/同步/上传/下载类任务，可能在该时段占用带宽导致掉线。详情见任务清单。");

            // Five or more disconnects add a frequency cause, whether or not an hour hotspot
            // exists.
            if (disc.Count >= 5)
                causes.Add("中。掉线记录频率较高：" + disc.Count + "次，若无明显时段规律，检查路由/光猫/电源，可联系装维师傅上门。");

            report.CauseCount = causes.Count;
            if (report.CauseCount == 0) causes.Add("低。未发现明显定时掉线规律或高发时段，建议在用户反映掉线时段实时进行标记记录、排查时段故障。");

            report.RankedCauses = causes;
            // The suggested steps are the same fixed list for every report.
            report.SuggestedSteps = new List<string> {
                "1. 确认掉线是否在固定时间点，对比本次高发时段。",
                "2. 询问用户在该时段是否使用微波炉/空调/取暖器/定时设备等2.4G干扰或大功率电源启停。",
                "3. 检查计划任务中是否有备份/同步/下载任务在该时段运行。",
                "4. 在光猫管理页面核对运行时长是否远小于预期（即近期重启/断电）。",
                "5. 查看DHCP租约时间，过短或续租失败会导致短暂瞬断。",
                "6. 在用户现场进行 Ping + Wi-Fi 监测，记录掉线时刻与对应异常。"
            };
        }
    }
}
