/*
 * Writes diagnostic results as a plain-text or styled HTML report, file encoded as UTF-8 with a
 * byte-order mark. Both writers follow the same sequence: they take a sorted copy from
 * SortResults, build the plain-language summary with GeneratePlainSummary, and pass every
 * free-text field through Clean, which optionally masks IPv4 addresses. The HTML writer also
 * escapes text with Esc. SaveAutoHtml picks a folder through GetAutoReportDirectory, builds a
 * timestamped file name and delegates to SaveHtml. No state is kept between calls.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;

namespace DraroLio.Services
{
    /// <summary>
    /// 报告生成：TXT / HTML。
    /// - 可选"脱敏"（隐藏 IP 地址）
    /// - 顶部白话结论，逐项给出状态、优先级和结论
    /// </summary>
    public static class ReportService
    {
        /// <summary>
        /// Defaults give a detailed, masked report with no account or bandwidth lines.
        /// </summary>
        public sealed class ReportOptions
        {
            public bool Detailed = true;      // 是否输出详细排障记录
            public string Account = "";       // 用户账号（报告头部）
            public string Bandwidth = "";     // 签约带宽
            public bool MaskSensitive = true; // 报告文本中的 IP 地址脱敏
        }

        /// <summary>保存 TXT 报告。</summary>
        public static void SaveTxt(string path, IList<DiagnosticResult> results, ReportOptions options)
        {
            if (options == null) options = new ReportOptions();
            StringBuilder sb = new StringBuilder();
            // Copies into a new list before sorting, so the caller's collection order is left as
            // is. A null results argument makes the List constructor throw.
            List<DiagnosticResult> list = SortResults(results);
            // GeneratePlainSummary sorts again internally. Passing the already sorted list yields
            // the same order.
            string summary = GeneratePlainSummary(list);

            sb.AppendLine(AppBrand.WithContact("联通智家工程师一键诊断工具 - 诊断报告"));
            sb.AppendLine("生成时间：" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
            if (options.Account != "") sb.AppendLine("用户账号：" + options.Account);
            if (options.Bandwidth != "") sb.AppendLine("签约带宽：" + options.Bandwidth);
            // The problem count covers Error and Warning only. Info results are listed but not
            // counted.
            sb.AppendLine("诊断项：" + list.Count + "，问题：" + CountProblems(list));
            sb.AppendLine(new string('=', 72));
            sb.AppendLine("【白话结论】");
            sb.AppendLine(Clean(summary, options));
            sb.AppendLine(new string('=', 72));

            foreach (DiagnosticResult r in list)
            {
                // Produces lines like "[14:03:22] [高优先] [异常] Module - Name"; the high-priority tag
                // is omitted for normal priority.
                sb.AppendLine("[" + r.Time.ToString("HH:mm:ss") + "] " + (r.Priority == ResultPriority.High ? "[高优先] " : "")
                              + "[" + Text(r.Status) + "] " + r.Module + " - " + r.Name);
                sb.AppendLine("结论：" + Clean(r.Summary, options));
                if (options.Detailed && !string.IsNullOrEmpty(r.Detail))
                {
                    sb.AppendLine("详情：");
                    sb.AppendLine(Clean(r.Detail, options));
                }
                sb.AppendLine(new string('-', 72));
            }
            // The byte-order mark lets editors that check for it detect UTF-8 and display the
            // Chinese text correctly.
            System.IO.File.WriteAllText(path, sb.ToString(), new UTF8Encoding(true));
        }

        /// <summary>保存带样式的 HTML 报告。</summary>
        public static void SaveHtml(string path, IList<DiagnosticResult> results, ReportOptions options)
        {
            if (options == null) options = new ReportOptions();
            List<DiagnosticResult> list = SortResults(results);
            int problems = CountProblems(list);
            string summary = GeneratePlainSummary(list);
            StringBuilder h = new StringBuilder();
            h.AppendLine("<!doctype html><html><head><meta charset=\"utf-8\"><title>" + Esc(AppBrand.WithContact("联通网络诊断报告")) + "</title>");
            h.AppendLine("<style>");
            h.AppendLine("body{font-family:'Microsoft YaHei',Segoe UI,Arial,sans-serif;margin:20px;color:#222;max-width:1080px}");
            h.AppendLine("h1{font-size:24px;color:#1265d6;margin:0 0 8px}");
            h.AppendLine(".meta{color:#5b6b87;font-size:13px;margin-bottom:12px}");
            h.AppendLine(".summary{background:#eff6ff;border-left:6px solid #1265d6;padding:10px 12px;margin:12px 0}");
            h.AppendLine(".item{border:1px solid #ddd;border-left-width:7px;border-radius:4px;margin:10px 0;padding:10px 12px}");
            // These selectors are the CheckStatus member names, because the item div gets
            // r.Status's enum name as its class. A status without a rule here gets only the
            // default grey border.
            h.AppendLine(".Ok{border-left-color:#16833a}.Warning{border-left-color:#d89b00}.Error{border-left-color:#c72c2c}.Info{border-left-color:#3676c8}");
            h.AppendLine(".item h3{margin:0 0 6px;font-size:15px}.badge{display:inline-block;padding:2px 7px;border-radius:10px;color:#fff;font-size:12px;margin-left:6px}");
            h.AppendLine(".b-Ok{background:#16833a}.b-Warning{background:#d89b00}.b-Error{background:#c72c2c}.b-Info{background:#3676c8}.b-High{background:#1265d6}");
            h.AppendLine("pre{white-space:pre-wrap;background:#f6f8fa;padding:10px;border-radius:4px;overflow:auto;font-size:12px}");
            h.AppendLine(".foot{color:#999;font-size:12px;margin-top:20px;border-top:1px solid #eee;padding-top:8px}");
            h.AppendLine("</style></head><body>");
            h.AppendLine("<h1>" + Esc(AppBrand.WithContact("联通网络诊断报告")) + "</h1>");
            h.AppendLine("<div class=\"meta\">生成时间：" + Esc(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")) +
                         (options.Account != "" ? "　|　用户账号：" + Esc(options.Account) : "") +
                         (options.Bandwidth != "" ? "　|　签约带宽：" + Esc(options.Bandwidth) : "") + "</div>");
            h.AppendLine("<div class=\"summary\">诊断项 " + list.Count + " 项，发现问题 " + problems + " 个，高优先问题 " + CountHigh(list) + " 个。</div>");
            // Masking runs before escaping so the IP pattern sees raw text. Escaping runs before
            // the newline-to-<br> replacement so the inserted tags are not escaped themselves.
            h.AppendLine("<div class=\"summary\"><strong>白话结论：</strong><br>" + Esc(Clean(summary, options)).Replace("\r\n", "<br>").Replace("\n", "<br>") + "</div>");
            foreach (DiagnosticResult r in list)
            {
                h.AppendLine("<div class=\"item " + r.Status + "\">");
                h.AppendLine("<h3>" + Esc(r.Module + " - " + r.Name) + " <span class=\"badge b-" + r.Status + "\">" + Esc(Text(r.Status)) + "</span>"
                             + (r.Priority == ResultPriority.High ? " <span class=\"badge b-High\">高优先</span>" : "") + "</h3>");
                h.AppendLine("<div class=\"meta\">" + Esc(r.Time.ToString("HH:mm:ss")) + "</div>");
                h.AppendLine("<strong>结论：</strong>" + Esc(Clean(r.Summary, options)));
                // Details go in a pre block styled with pre-wrap, so their own line breaks survive
                // without conversion.
                if (options.Detailed && !string.IsNullOrEmpty(r.Detail))
                    h.AppendLine("<pre>" + Esc(Clean(r.Detail, options)) + "</pre>");
                h.AppendLine("</div>");
            }
            h.AppendLine("<div class=\"foot\">本报告由" + Esc(AppBrand.WithContact("联通智家工程师一键诊断工具")) + "自动生成，结论仅供排障参考。</div>");
            h.AppendLine("</body></html>");
            System.IO.File.WriteAllText(path, h.ToString(), new UTF8Encoding(true));
        }

        /// <summary>
        /// 自动保存 HTML 报告到桌面的"联通检测报告"文件夹（不弹窗），返回完整文件路径。
        /// 桌面路径从系统读取（兼容桌面被重定向到 OneDrive 的情况），读不到再回落到本地应用数据目录。
        /// </summary>
        public static string SaveAutoHtml(IList<DiagnosticResult> results, ReportOptions options, string prefix)
        {
            string dir = GetAutoReportDirectory();
            System.IO.Directory.CreateDirectory(dir);
            // An empty prefix falls back to "网络诊断". Otherwise invalid file-name characters are
            // replaced first.
            string baseName = string.IsNullOrEmpty(prefix) ? "网络诊断" : SanitizeFileName(prefix);
            // Produces names like "网络诊断_yyyyMMdd_HHmmss.html". Timestamps resolve only to the
            // second.
            string path = System.IO.Path.Combine(dir, baseName + "_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".html");
            // A null options is replaced here, although SaveHtml would also replace it.
            SaveHtml(path, results, options ?? new ReportOptions());
            return path;
        }

        /// <summary>自动报告保存目录：优先读取系统级"桌面"路径（含 OneDrive 桌面重定向），兜底用本地应用数据目录。</summary>
        public static string GetAutoReportDirectory()
        {
            string desktop = "";
            try
            {
                // GetFolderPath 返回桌面的实际所在位置（含重定向）
                desktop = System.Environment.GetFolderPath(System.Environment.SpecialFolder.DesktopDirectory);
            }
            catch { }
            // An empty path from GetFolderPath, or an exception from it, leads to a DraroLio
            // folder under local application data instead.
            if (string.IsNullOrEmpty(desktop))
                desktop = System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData), "DraroLio");
            // A fixed report subfolder is appended in either case. Creating it is left to the
            // caller, as SaveAutoHtml does.
            return System.IO.Path.Combine(desktop, "联通检测报告");
        }

        /// <summary>
        /// 生成非技术用户可读的白话摘要：点明最重要的问题及可能原因、建议处理方式。
        /// </summary>
        public static string GeneratePlainSummary(IList<DiagnosticResult> results)
        {
            // Counts run over every result, but only the first five qualifying results in sorted
            // order are detailed.
            int problems = 0;
            int warnings = 0;
            int high = 0;
            List<DiagnosticResult> topList = new List<DiagnosticResult>();
            foreach (DiagnosticResult r in SortResults(results))
            {
                if (r.Status == CheckStatus.Error) problems++;
                if (r.Status == CheckStatus.Warning) warnings++;
                if (r.Priority == ResultPriority.High) high++;
                // High-priority results qualify even when their status is Ok or Info. They are
                // counted in high but not in the problems-plus-warnings total shown in the
                // heading.
                if ((r.Status == CheckStatus.Error || r.Status == CheckStatus.Warning || r.Priority == ResultPriority.High) && topList.Count < 5)
                    topList.Add(r);
            }
            StringBuilder sb = new StringBuilder();
            // With no Error or Warning, the no-fault text is returned even if some results are
            // high priority.
            if (problems == 0 && warnings == 0)
            {
                sb.AppendLine("这次检测没有发现明显故障。若用户仍反馈卡顿/掉线，建议在故障发生的时间点重新检测，或重点观察光猫指示灯、Wi-Fi 信号和后台线路质量。");
                return sb.ToString().Trim();
            }
            sb.AppendLine("这次检测发现 " + (problems + warnings) + " 个需要关注的问题，其中高优先级 " + high + " 个。优先处理下面几项：");
            int idx = 1;
            foreach (DiagnosticResult r in topList)
            {
                sb.Append(idx + ". ");
                if (r.Simple != null && !string.IsNullOrEmpty(r.Simple.ShortTitle)) sb.Append(r.Simple.ShortTitle + "：");
                else sb.Append(r.Module + " - " + r.Name + "：");
                // Summary text is not masked here. Each report writer applies Clean to the whole
                // returned string.
                sb.AppendLine(r.Summary);
                if (r.Simple != null)
                {
                    if (!string.IsNullOrEmpty(r.Simple.Cause)) sb.AppendLine("   可能原因：" + OneLine(r.Simple.Cause));
                    if (!string.IsNullOrEmpty(r.Simple.Solution)) sb.AppendLine("   建议处理：" + OneLine(r.Simple.Solution));
                }
                idx++;
            }
            // Trim drops the trailing newline left by the last AppendLine.
            return sb.ToString().Trim();
        }

        public static List<DiagnosticResult> SortResults(IList<DiagnosticResult> results)
        {
            List<DiagnosticResult> list = new List<DiagnosticResult>(results);
            // Example: a normal-priority Error sorts after a high-priority Ok, because priority is
            // compared before severity.
            list.Sort(delegate(DiagnosticResult a, DiagnosticResult b)
            {
                // 高优先在前
                int aH = a.Priority == ResultPriority.High ? 0 : 1;
                int bH = b.Priority == ResultPriority.High ? 0 : 1;
                if (aH != bH) return aH.CompareTo(bH);
                // 同优先下：异常 → 警告 → 信息 → 正常
                int aSeverity = Severity(a.Status);
                int bSeverity = Severity(b.Status);
                // Arguments are reversed so a higher severity number comes first: Error 3, Warning
                // 2, Info 1, anything else 0.
                if (aSeverity != bSeverity) return bSeverity.CompareTo(aSeverity);
                // 同优先同状态下按时间顺序
                return a.Time.CompareTo(b.Time);
            });
            return list;
        }

        private static int CountProblems(IList<DiagnosticResult> results)
        {
            int n = 0;
            foreach (DiagnosticResult r in results)
                if (r.Status == CheckStatus.Error || r.Status == CheckStatus.Warning) n++;
            return n;
        }

        private static int CountHigh(IList<DiagnosticResult> results)
        {
            int n = 0;
            foreach (DiagnosticResult r in results) if (r.Priority == ResultPriority.High) n++;
            return n;
        }

        private static int Severity(CheckStatus s)
        {
            if (s == CheckStatus.Error) return 3;
            if (s == CheckStatus.Warning) return 2;
            if (s == CheckStatus.Info) return 1;
            return 0;
        }

        private static string Text(CheckStatus s)
        {
            // Any status other than Ok, Warning or Error is labelled "信息".
            return s == CheckStatus.Ok ? "正常" : (s == CheckStatus.Warning ? "警告" : (s == CheckStatus.Error ? "异常" : "信息"));
        }

        private static string Clean(string text, ReportOptions options)
        {
            if (text == null) return "";
            // options must be non-null here. Both report writers replace a null options before
            // calling.
            if (!options.MaskSensitive) return text;
            // 抹掉 IP（可能是用户地址或外网 IP）
            return Regex.Replace(text, @"\b(\d{1,3}\.){3}\d{1,3}\b", "***.***.***.***");
        }

        private static string Esc(string s)
        {
            if (s == null) return "";
            // '&' is replaced first so the entities added by later replacements are not escaped a
            // second time.
            return s.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;").Replace("\"", "&quot;");
        }

        private static string SanitizeFileName(string s)
        {
            char[] invalid = System.IO.Path.GetInvalidFileNameChars();
            // Each character the platform forbids in file names becomes '_', so "A/B" becomes
            // "A_B".
            foreach (char c in invalid) s = s.Replace(c, '_');
            return s;
        }

        /// <summary>把多行文本压成一行，避免白话摘要里出现意外换行破坏段落。</summary>
        private static string OneLine(string s)
        {
            if (s == null) return "";
            // A "\r\n" pair becomes two spaces, and Trim removes only the ends.
            return s.Replace("\r", " ").Replace("\n", " ").Trim();
        }
    }
}
