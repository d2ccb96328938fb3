/*
 * Checks the program's own folder for a fixed set of file names linked to debugging or injection
 * tools. It reports whether any were found and lists the names found. Only existence by name is
 * checked, and any exception during the scan counts as a clean result.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Security.Principal;
using System.Windows.Forms;

namespace DraroLio.Services
{
    public sealed class IntegrityCheckResult
    {
        public bool IsSuspicious { get; set; }
        public string Message { get; set; }

        public IntegrityCheckResult()
        {
            // An empty default lets callers show Message without a null check.
            Message = "";
        }
    }

    public static class AppIntegrityService
    {
        /// <summary>
        /// Matched only directly in the base directory; subfolders are not searched.
        /// </summary>
        private static readonly string[] SuspiciousLocalFiles = new string[]
        {
            "dnspy.dll",
            "de4dot.exe",
            "frida-agent.dll",
            "frida-gadget.dll",
            "easyhook.dll",
            "cheatengine-x86_64.exe",
            "winmm.dll",
            "version.dll"
        };

        public static IntegrityCheckResult CheckLocalEnvironment()
        {
            List<string> found = new List<string>();
            try
            {
                string baseDir = AppDomain.CurrentDomain.BaseDirectory;
                foreach (string fileName in SuspiciousLocalFiles)
                {
                    string p = Path.Combine(baseDir, fileName);
                    if (File.Exists(p)) found.Add(fileName);
                }
            }
            catch
            {
                return new IntegrityCheckResult { IsSuspicious = false, Message = "" };
            }

            if (found.Count == 0)
                return new IntegrityCheckResult { IsSuspicious = false, Message = "" };

            // Found names are joined with ", " in the order of SuspiciousLocalFiles.
            return new IntegrityCheckResult
            {
                IsSuspicious = true,
                Message = "程序目录存在可疑调试或注入相关文件：" + string.Join(", ", found.ToArray())
            };
        }
    }
}
