using System;
using System.Diagnostics;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace DraroLio.Services
{
    /// <summary>
    /// 同步执行 cmd / powershell，等进程结束（或超时）后返回输出。
    /// </summary>
    public static class ShellRunner
    {
        public static CommandResult Run(string fileName, string args, int timeoutMs)
        {
            var result = new CommandResult();
            // Both output streams are buffered separately and joined into the result after the
            // process ends, whether it finished, timed out or threw.
            using (var p = new Process())
            {
                var stdoutB = new StringBuilder();
                var stderrB = new StringBuilder();
                // Set when each stream ends; left undisposed, as a late end may still set them.
                var stdoutDone = new ManualResetEvent(false);
                var stderrDone = new ManualResetEvent(false);
                var watch = Stopwatch.StartNew();
                try
                {
                    var encoding = GetOemEncoding();
                    p.StartInfo.FileName = fileName;
                    p.StartInfo.Arguments = args;
                    p.StartInfo.UseShellExecute = false;
                    p.StartInfo.RedirectStandardOutput = true;
                    p.StartInfo.RedirectStandardError = true;
                    p.StartInfo.CreateNoWindow = true;
                    p.StartInfo.StandardOutputEncoding = encoding;
                    p.StartInfo.StandardErrorEncoding = encoding;
                    p.OutputDataReceived += delegate(object sender, DataReceivedEventArgs e) { if (e.Data != null) stdoutB.AppendLine(e.Data); else stdoutDone.Set(); };
                    p.ErrorDataReceived += delegate(object sender, DataReceivedEventArgs e) { if (e.Data != null) stderrB.AppendLine(e.Data); else stderrDone.Set(); };
                    p.Start();
                    p.BeginOutputReadLine();
                    p.BeginErrorReadLine();
                    // On timeout, ExitCode is -1 and the process is killed. Output already read is
                    // still returned.
                    if (!p.WaitForExit(timeoutMs))
                    {
                        result.TimedOut = true;
                        result.ExitCode = -1;
                        try { p.Kill(); p.WaitForExit(1000); } catch { }
                    }
                    else
                    {
                        // Waiting until the redirected streams reach end of file keeps the last
                        // output lines. A child process left running holds the streams open, so
                        // the wait ends with the timeout, with what was read by then.
                        stdoutDone.WaitOne(Math.Max(0, timeoutMs - (int)watch.ElapsedMilliseconds)); // 让异步读取线程把最后一段缓冲排空
                        stderrDone.WaitOne(Math.Max(0, timeoutMs - (int)watch.ElapsedMilliseconds));
                        result.ExitCode = p.ExitCode;
                    }
                }
                catch (Exception ex)
                {
                    result.ExitCode = -1;
                    // Error holds the exception text first, and stderr is appended after it.
                    result.Error = ex.ToString();
                }
                result.Output = stdoutB.ToString();
                result.Error += stderrB.ToString();
            }
            return result;
        }

        public static CommandResult Cmd(string command, int timeoutMs)
        {
            return Run("cmd.exe", "/c " + command, timeoutMs);
        }

        public static CommandResult PowerShell(string command, int timeoutMs)
        {
            // The whole command goes inside one double-quoted argument. Inner double quotes are
            // escaped as the command-line parser reads them: a backslash before each quote, with
            // the backslashes before a quote or before the closing quote doubled.
            return Run("powershell.exe", "-NoProfile -ExecutionPolicy Bypass -Command \"" + Regex.Replace(Regex.Replace(command, @"(\\*)""", @"$1$1\"""), @"(\\+)$", "$1$1") + "\"", timeoutMs);
        }

        /// <summary>按当前区域的 OEM 代码页解码控制台输出，取不到时退回系统默认编码。</summary>
        private static Encoding GetOemEncoding()
        {
            try
            {
                // Console tools write in the OEM code page, so decoding with the ANSI page would
                // garble Chinese output.
                return Encoding.GetEncoding(CultureInfo.CurrentCulture.TextInfo.OEMCodePage);
            }
            catch
            {
                return Encoding.Default;
            }
        }
    }
}
