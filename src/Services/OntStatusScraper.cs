/*
 * Reads an optical network terminal's status by sending plain GETs to a fixed list of page paths,
 * without logging in, and pulling fields out of the HTML with loose regular expressions. Scrape
 * walks the paths in order, and each page body goes through ParseInto into one shared OntStatus.
 * It stops at the first page after which the accumulated fields satisfy AnyFound, or when the time
 * budget runs out. Every request's URL, size or exception type is appended to a log kept in
 * RawSnippet. RxPowerAssess and TempAssess turn the extracted strings into short verdicts.
 */
using System;
using System.Globalization;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;

namespace DraroLio.Services
{
    /// <summary>
    /// ONT 状态页抓取：尝试访问局域网内光猫/ONT 的"状态页"，提取光功率、温度、PON 注册状态等关键字段。
    /// 仅做"状态读取"，绝不执行任何"重置/重启/改密码"操作。
    /// 抓取方式：只尝试未登录就能读到的公开状态页，不做任何登录尝试。
    /// 任何一步失败都返回已经拿到的字段集合，不会抛异常卡死诊断流程。
    /// </summary>
    public static class OntStatusScraper
    {
        /// <summary>
        /// Tried strictly in this order, so an earlier path that yields parseable fields stops the
        /// scan before later ones are requested.
        /// </summary>
        private static readonly string[] StatusPaths = new[]
        {
            "/", "/cgi-bin/luci", "/html/amp/status.html", "/getpage.gch", "/status.cgi",
            "/usr_status.html"
        };

        public sealed class OntStatus
        {
            public string Host;
            public bool PageReachable;
            public string RxPower;
            public string TxPower;
            public string Temperature;
            public string PonStatus;
            public string AuthStatus;
            public string Uptime;
            public string UsedCredential;
            public string RawSnippet;

            /// <summary>
            /// Only receive power, temperature, PON status or uptime count. A page yielding just
            /// TxPower or AuthStatus keeps the scan going, though those values stay stored.
            /// </summary>
            public bool AnyFound
            {
                get { return !(string.IsNullOrEmpty(RxPower) && string.IsNullOrEmpty(Temperature)
                            && string.IsNullOrEmpty(PonStatus)) || !string.IsNullOrEmpty(Uptime); }
            }
        }

        /// <summary>依次直接 GET 各个状态页（无需登录也可能读到），解析出字段即返回。</summary>
        public static OntStatus Scrape(string host, int timeoutMs)
        {
            OntStatus st = new OntStatus();
            st.Host = host;
            StringBuilder raw = new StringBuilder();

            // Each request is capped at 1500 ms, so a caller passing 5000 still gets 1500 per
            // page, while 800 stays 800.
            int shortTimeout = Math.Min(timeoutMs, 1500);
            long t0 = Environment.TickCount;
            int budget = 15000; // 总体预算 15 秒，避免 ONT 无响应时卡住诊断
            foreach (string path in StatusPaths)
            {
                // The 15-second budget is checked only before each request, so a request already
                // under way can finish past it.
                if (ElapsedMs(t0) > budget) break;
                string body = TryGet(host, path, shortTimeout, raw);
                if (!string.IsNullOrEmpty(body))
                {
                    st.PageReachable = true;
                    // ParseInto fills only empty fields, so values from earlier pages that didn't
                    // meet AnyFound carry into this check.
                    if (ParseInto(body, st))
                    {
                        // Only the request log is kept, never the page bodies themselves, cut to
                        // 4000 characters.
                        st.RawSnippet = Trunc(raw.ToString(), 4000);
                        return st;
                    }
                }
            }

            // 默认凭证探测默认关闭，避免触发现场设备告警或锁定。
            raw.AppendLine(">>> 默认凭证探测已关闭，仅读取未登录可见状态页。");

            st.RawSnippet = Trunc(raw.ToString(), 4000);
            return st;
        }

        private static long ElapsedMs(long start)
        {
            return Environment.TickCount - start;
        }

        private static string TryGet(string host, string path, int timeoutMs, StringBuilder raw)
        {
            try
            {
                string url = "http://" + host + path;
                HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
                req.Timeout = timeoutMs;
                req.ReadWriteTimeout = timeoutMs;
                req.AllowAutoRedirect = true;
                req.KeepAlive = false;
                req.UserAgent = "Mozilla/5.0 (DraroLio)";
                using (WebResponse resp = req.GetResponse())
                using (Stream s = resp.GetResponseStream())
                using (StreamReader reader = new StreamReader(s, GetEncoding(resp)))
                {
                    string body = reader.ReadToEnd();
                    raw.AppendLine(">>> " + url + " [" + body.Length + "B]");
                    return body;
                }
            }
            catch (Exception ex)
            {
                // Any failure, including timeouts and non-2xx statuses raised by GetResponse, is
                // logged by exception type and returns "", which Scrape treats as an unreachable
                // page.
                raw.AppendLine(">>> http://" + host + path + " 失败：" + ex.GetType().Name);
                return "";
            }
        }

        private static Encoding GetEncoding(WebResponse resp)
        {
            try
            {
                string ct = resp.ContentType ?? "";
                // Takes the charset token from Content-Type, e.g. "text/html; charset=GBK" gives
                // "GBK". Unknown names or a missing charset fall back to UTF-8.
                Match m = Regex.Match(ct, @"charset=([\w-]+)", RegexOptions.IgnoreCase);
                if (m.Success)
                {
                    try { return Encoding.GetEncoding(m.Groups[1].Value); } catch { }
                }
            }
            catch { }
            return Encoding.UTF8;
        }

        /// <summary>
        /// 从 HTML 中用正则提取常见字段。多数光猫的状态页会把字段名大写或带冒号，
        /// 这里采用宽松匹配：在关键词附近少量字符内找数字+单位。
        /// 任何一个字段抓取失败都不影响其他字段。
        /// </summary>
        private static bool ParseInto(string body, OntStatus st)
        {
            if (string.IsNullOrEmpty(body)) return false;

            // 光功率（dBm 负数）；联通标识光猫常见写法
            if (string.IsNullOrEmpty(st.RxPower))
            {
                // Keyword, then up to 15 characters that are neither digits nor '-', then the
                // value. "RX Power: -19.50 dBm" gives "-19.50 dBm". The unit may be "dB" or "dBm".
                Match m = Regex.Match(body, @"(接收光功率|RX Power|RxPower|Optical Receive|收光功率)[^\d-]{0,15}(-?\d{1,2}\.?\d*)\s*dBm?",
                                      RegexOptions.IgnoreCase);
                if (m.Success) st.RxPower = m.Groups[2].Value + " dBm";
                else
                {
                    // 退级：任意位置的 dBm 数字
                    Match m2 = Regex.Match(body, @"(-2[0-9]\.?\d*|-1[0-9]\.?\d*|-8\.?\d*|-9\.?\d*)\s*dBm", RegexOptions.IgnoreCase);
                    if (m2.Success) st.RxPower = m2.Groups[1].Value + " dBm";
                }
            }
            if (string.IsNullOrEmpty(st.TxPower))
            {
                Match m = Regex.Match(body, @"(发送光功率|TX Power|TxPower|Optical Transmit|发光功率)[^\d-]{0,15}(-?\d{1,2}\.?\d*)\s*dBm?",
                                      RegexOptions.IgnoreCase);
                if (m.Success) st.TxPower = m.Groups[2].Value + " dBm";
            }
            // 温度
            if (string.IsNullOrEmpty(st.Temperature))
            {
                // Up to three digits with a ℃ or °C unit, e.g. "Temperature: 45.2 °C" becomes
                // "45.2 ℃". Because "Temp" and "温度" are alternatives, any labelled temperature
                // qualifies.
                Match m = Regex.Match(body, @"(光模块温度|温度|Temperature|Temp)[^\d-]{0,15}(-?\d{1,3}\.?\d*)\s*(?:℃|°C)",
                                      RegexOptions.IgnoreCase);
                if (m.Success) st.Temperature = m.Groups[2].Value + " ℃";
            }
            // PON 注册
            if (string.IsNullOrEmpty(st.PonStatus))
            {
                // The separator allows only non-word characters, and .NET counts Chinese
                // characters as word characters. So "注册状态：已注册" matches, but any label text between
                // keyword and value blocks it.
                Match m = Regex.Match(body, @"(PON\s*注册|注册状态|PON Register|Registration)[^\w]{0,15}(已注册|注册成功|注册|运行中|Registered|Success|失败|未注册|Failed)",
                                      RegexOptions.IgnoreCase);
                if (m.Success) st.PonStatus = m.Groups[2].Value;
            }
            // 认证
            if (string.IsNullOrEmpty(st.AuthStatus))
            {
                Match m = Regex.Match(body, @"(认证状态|LOID|认证|Authentication)[^\w]{0,15}(已认证|认证成功|成功|失败|未认证|Auth Success|Auth Fail)",
                                      RegexOptions.IgnoreCase);
                if (m.Success) st.AuthStatus = m.Groups[2].Value;
            }
            // 运行时长
            if (string.IsNullOrEmpty(st.Uptime))
            {
                // The value must start with digits, then continue with the listed unit characters,
                // spaces, colons or digits. "Uptime: 3天 4小时" yields "3天 4小时".
                Match m = Regex.Match(body, @"(运行时长|System Up|Uptime|系统运行)[^\d]{0,15}(\d+\s*[天小时hH分m秒s: \d]+)",
                                      RegexOptions.IgnoreCase);
                if (m.Success) st.Uptime = m.Groups[2].Value.Trim();
            }

            return st.AnyFound;
        }

        /// <summary>根据光功率给白话结论：正常通常在 -8 ~ -27 dBm 之间。</summary>
        public static string RxPowerAssess(string rxPower)
        {
            if (string.IsNullOrEmpty(rxPower)) return "";
            // The first numeric run is taken, so "-19.5 dBm" gives -19.5. Its "." is read as the
            // decimal point whatever the current culture.
            Match m = Regex.Match(rxPower, @"-?\d{1,2}\.?\d*");
            if (!m.Success) return "";
            double v = double.Parse(m.Value, CultureInfo.InvariantCulture);
            // The normal band is -8 to -27 inclusive. Examples: -7.5 is high, -28.1 is weak, -19.5
            // is normal.
            if (v > -8) return "光功率偏高(" + rxPower + ")，可能发送功率过强";
            if (v < -27) return "光功率偏弱(" + rxPower + ")，光衰过大，请检查接头/弯曲半径/分光器";
            return "光功率正常(" + rxPower + ")";
        }

        public static string TempAssess(string temp)
        {
            if (string.IsNullOrEmpty(temp)) return "";
            // Takes the first run of up to three digits, so "45.2 ℃" gives 45.2.
            Match m = Regex.Match(temp, @"-?\d{1,3}\.?\d*");
            if (!m.Success) return "";
            double v = double.Parse(m.Value, CultureInfo.InvariantCulture);
            // Only an upper limit exists. 65 itself counts as normal, and any low reading is
            // reported as normal.
            if (v > 65) return "光模块温度过高(" + temp + ")，请加强散热";
            return "温度正常(" + temp + ")";
        }

        private static string Trunc(string s, int max)
        {
            if (s == null) return "";
            // The truncation marker is added after the cut, so the result can be slightly longer
            // than max.
            return s.Length <= max ? s : s.Substring(0, max) + "\r\n... 已截断 ...";
        }
    }
}
