using System;
using System.Collections.Generic;
using System.Threading;

namespace DraroLio.Services
{
    /// <summary>
    /// The DNS optimizer's monitor: a background thread that times the current system DNS every
    /// interval. A timeout or a slow answer is an alert; with auto switch on, repeated alerts run
    /// SmartSwitch. The events are static, and the owning form stops the monitor when it closes.
    /// </summary>
    public static class DnsMonitorState
    {
        /// <summary>An answer slower than this is an alert (the list's 较慢).</summary>
        private const double SlowMs = 200;
        /// <summary>Consecutive alerts before auto switch acts.</summary>
        private const int AlertsBeforeSwitch = 3;
        private const string ProbeDomain = "www.baidu.com";

        private static readonly object Sync = new object();
        private static Thread _thread;
        private static ManualResetEvent _stop;
        private static volatile bool _autoSwitch;
        private static volatile string _dnsIp;
        private static int _alerts;

        public static event Action<DnsOptimizerService.DnsMonitorSample, bool, string> OnSample;
        public static event Action<string, string> OnAutoSwitched;

        public static bool IsRunning
        {
            get { lock (Sync) { return _thread != null; } }
        }

        /// <summary>Starts the monitor; when it already runs, it starts over with these settings.</summary>
        public static void Start(int intervalSeconds, bool autoSwitch)
        {
            Stop();
            lock (Sync)
            {
                _autoSwitch = autoSwitch;
                _alerts = 0;
                RefreshMonitoredDns();
                var stop = new ManualResetEvent(false);
                int intervalMs = Math.Max(1, intervalSeconds) * 1000;
                _stop = stop;
                _thread = new Thread(delegate ()
                {
                    do { Sample(_dnsIp); } while (!stop.WaitOne(intervalMs));
                }) { IsBackground = true, Name = "DnsMonitor" };
                _thread.Start();
            }
        }

        public static void Stop()
        {
            Thread thread;
            lock (Sync)
            {
                thread = _thread;
                if (thread == null) return;
                _stop.Set();
                _thread = null;
                _stop = null;
            }
            // The sample under way (at most one DNS timeout, or a switch) is left to finish.
            if (thread != Thread.CurrentThread) thread.Join(3000);
        }

        public static void SetAutoSwitch(bool enabled)
        {
            _autoSwitch = enabled;
            if (!enabled) _alerts = 0;
        }

        /// <summary>Reads the system's first DNS again, for example after the form applied one.</summary>
        public static void RefreshMonitoredDns()
        {
            List<string> current = DnsOptimizerService.GetCurrentDns();
            _dnsIp = current.Count > 0 ? current[0] : "";
            _alerts = 0;
        }

        /// <summary>One round: time the DNS, raise OnSample, and switch after repeated alerts.</summary>
        internal static void Sample(string dnsIp)
        {
            var sample = new DnsOptimizerService.DnsMonitorSample { Time = DateTime.Now, DnsIp = dnsIp, RttMs = -1 };
            string alert = null;
            if (string.IsNullOrEmpty(dnsIp)) alert = "未获取到系统 DNS";
            else
            {
                sample.RttMs = DnsOptimizerService.QueryDnsRtt(dnsIp, ProbeDomain, 2000);
                if (sample.RttMs <= 0) alert = "告警：DNS 解析超时";
                else if (sample.RttMs > SlowMs) alert = "告警：DNS 响应慢（>" + SlowMs + " ms）";
            }
            sample.Note = alert ?? "正常";
            _alerts = alert == null ? 0 : _alerts + 1;
            var onSample = OnSample;
            if (onSample != null) onSample(sample, alert != null, alert);

            if (alert == null || !_autoSwitch || _alerts < AlertsBeforeSwitch) return;
            string reason = "当前 DNS " + (string.IsNullOrEmpty(dnsIp) ? "(无)" : dnsIp) + " 连续 " + _alerts + " 次异常（" + alert + "）";
            _alerts = 0;
            DnsOptimizerService.SmartSwitchResult r = DnsOptimizerService.SmartSwitch(2, 1800, null);
            if (r.Success && r.Picked != null)
            {
                _dnsIp = r.Picked.Ip;
                var onSwitched = OnAutoSwitched;
                if (onSwitched != null) onSwitched(r.Picked.Ip, reason);
            }
            else if (onSample != null)
            {
                onSample(new DnsOptimizerService.DnsMonitorSample { Time = DateTime.Now, DnsIp = dnsIp, RttMs = -1, Note = r.Message }, true, "自动切换失败：" + r.Message);
            }
        }
    }
}
