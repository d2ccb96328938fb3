using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using DraroLio;
using DraroLio.Services;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DraroLio.Tests
{
    /// <summary>
    /// The host a test runs on: a Windows state folder for the stand-in in stubs/windows, the
    /// account stand-in on the port that DRAROLIO_API_BASE names (set by ./test), and a sign-in.
    /// </summary>
    internal static class Host
    {
        private static Process _server;

        /// <summary>One answer file for the Windows stand-in.</summary>
        public static string Answer(string match, string body, int exit = 0)
        {
            return "match: " + match + "\n" + (exit != 0 ? "exit: " + exit + "\n" : "") + "---\n" + body + "\n";
        }

        public static string RepoRoot
        {
            get
            {
                string root = AppDomain.CurrentDomain.BaseDirectory;
                while (!Directory.Exists(Path.Combine(root, "stubs"))) root = Path.GetDirectoryName(root);
                return root;
            }
        }

        /// <summary>A new state folder holding the given answer files, named in order.</summary>
        public static string WindowsState(params string[] answers)
        {
            string dir = Path.Combine(Path.GetTempPath(), "drarolio-state-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            for (int i = 0; i < answers.Length; i++) File.WriteAllText(Path.Combine(dir, "0" + i.ToString("00") + "-answer"), answers[i]);
            Environment.SetEnvironmentVariable("DRAROLIO_WINDOWS_STATE", dir);
            return dir;
        }

        /// <summary>The example PC of stubs/windows/state, with the given answers tried first.</summary>
        public static string ExampleState(params string[] answers)
        {
            string dir = WindowsState(answers);
            foreach (string f in Directory.GetFiles(Path.Combine(RepoRoot, "stubs", "windows", "state")))
                if (!Path.GetFileName(f).StartsWith(".")) File.Copy(f, Path.Combine(dir, Path.GetFileName(f)));
            return dir;
        }

        public static void StartAccountServer()
        {
            if (_server != null) return;
            var uri = new Uri(Environment.GetEnvironmentVariable("DRAROLIO_API_BASE"));
            _server = Process.Start(new ProcessStartInfo("python3", "\"" + Path.Combine(RepoRoot, "stubs", "account-server", "server.py") + "\" " + uri.Port
                + " --tokens \"" + Path.Combine(Path.GetTempPath(), "drarolio-test-tokens-" + Guid.NewGuid().ToString("N") + ".json") + "\"")
                { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true });
            AppDomain.CurrentDomain.DomainUnload += delegate { try { _server.Kill(); } catch { } };
            for (int i = 0; i < 50; i++)
            {
                try { using (new TcpClient("127.0.0.1", uri.Port)) return; }
                catch (SocketException) { Thread.Sleep(100); }
            }
            throw new InvalidOperationException("account stand-in did not start");
        }

        /// <summary>Signs in as the users file's example account, as every job begins.</summary>
        public static void SignIn()
        {
            StartAccountServer();
            Assert.True(AppAuthService.Login("engineer01", "Demo@2026", false).Success);
            Assert.True(AuthUi.EnsureAuthenticated(null, true));
        }

        /// <summary>A DiagnosticEngine as the main window builds it, collecting what it emits.</summary>
        public static DiagnosticEngine Engine(List<DiagnosticResult> results)
        {
            return new DiagnosticEngine(delegate (DiagnosticResult r) { lock (results) results.Add(r); }, delegate { }, delegate { return false; });
        }

        public static DiagnosticResult Row(List<DiagnosticResult> results, string module, string name)
        {
            return results.Find(r => r.Module == module && r.Name == name);
        }

        /// <summary>A private instance field of a form, as the form itself holds it.</summary>
        public static T Field<T>(object owner, string name)
        {
            return (T)owner.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(owner);
        }

        /// <summary>Runs the message loop until the condition holds or the time is up.</summary>
        public static bool PumpUntil(Func<bool> condition, int seconds)
        {
            DateTime end = DateTime.Now.AddSeconds(seconds);
            while (!condition())
            {
                if (DateTime.Now > end) return false;
                Application.DoEvents();
                Thread.Sleep(20);
            }
            return true;
        }
    }
}
