using System;
using System.Diagnostics;
using System.Globalization;
using System.Text;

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
                    p.OutputDataReceived += delegate(object sender, DataReceivedEventArgs e) { if (e.Data != null) stdoutB.AppendLine(e.Data); };
                    p.ErrorDataReceived += delegate(object sender, DataReceivedEventArgs e) { if (e.Data != null) stderrB.AppendLine(e.Data); };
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
                        // Calling the overload with no timeout waits until the redirected streams
                        // reach end of file. Without it, the last output lines can be lost.
                        p.WaitForExit(); // 让异步读取线程把最后一段缓冲排空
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
            // escaped with a backtick, which is PowerShell's escape character.
            return Run("powershell.exe", "-NoProfile -ExecutionPolicy Bypass -Command \"" + command.Replace("\"", "`\"") + "\"", timeoutMs);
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
