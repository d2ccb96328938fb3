/*
 * Shared helpers: one builds a timestamped file path in a backup folder under local app data, one
 * escapes text for a PowerShell single-quoted string, and one scans "key=value" text for network
 * adapter power-saving settings that are switched on.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Security.Principal;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace DraroLio.Services
{
    internal static class CommonUtils
    {
        internal static string CreateBackupPath(string kind, string extension)
        {
            string root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DraroLio", "Backups");
            Directory.CreateDirectory(root);
            // Example: kind "net" and extension ".reg" give net_<yyyyMMdd>_<HHmmss>_<fff>.reg. The
            // millisecond part keeps calls made in the same second apart.
            return Path.Combine(root, kind + "_" + DateTime.Now.ToString("yyyyMMdd_HHmmss_fff") + extension);
        }

        internal static string PsQuote(string value)
        {
            // Doubling quotes is how a single-quoted PowerShell literal holds one, so "it's"
            // becomes "it''s"; null becomes "".
            return (value ?? "").Replace("'", "''");
        }

        /// <summary>
        /// Each line may hold several "key=value" parts joined by "|". Only AllowTurnOff,
        /// DeviceSleep and SelectiveSuspend are checked, and the first enabled-looking value
        /// returns true.
        /// </summary>
        internal static bool HasEnabledAdapterPowerRisk(string text)
        {
            string[] lines = (text ?? "").Split(new string[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries);
            foreach (string line in lines)
            {
                string[] parts = line.Split('|');
                foreach (string part in parts)
                {
                    int eq = part.IndexOf('=');
                    // Skips parts with no "=" and parts starting with "=", which would give an
                    // empty key.
                    if (eq <= 0) continue;
                    string key = part.Substring(0, eq).Trim();
                    string val = part.Substring(eq + 1).Trim();
                    if (key != "AllowTurnOff" && key != "DeviceSleep" && key != "SelectiveSuspend") continue;
                    if (val.Equals("Enabled", StringComparison.OrdinalIgnoreCase) || val.Equals("True", StringComparison.OrdinalIgnoreCase) || val == "1" || val == "启用" || val == "已启用") return true;
                }
            }
            return false;
        }
    }
}
