using System;
using System.Collections.Generic;
using System.Threading;
using System.Windows.Forms;
using DraroLio.Services;
using Xunit;

namespace DraroLio.Tests
{
    public class DnsOptimizerTests : IDisposable
    {
        private readonly List<string> _alerts = new List<string>();
        private readonly List<DnsOptimizerService.DnsMonitorSample> _samples = new List<DnsOptimizerService.DnsMonitorSample>();
        private readonly List<string> _switches = new List<string>();

        public DnsOptimizerTests()
        {
            Host.SignIn();
            Host.WindowsState(Host.Answer("Set-DnsClientServerAddress", ""));
            foreach (DnsOptimizerService.DnsServerEntry e in DnsOptimizerService.GetServers()) DnsOptimizerService.RemoveServer(e.Ip);
            DnsOptimizerService.AddServer("10.77.0.1", "路由器 DNS");
            DnsOptimizerService.AddServer("10.77.0.9", "失效 DNS");
            DnsMonitorState.OnSample += OnSample;
            DnsMonitorState.OnAutoSwitched += OnSwitched;
        }

        public void Dispose()
        {
            DnsMonitorState.OnSample -= OnSample;
            DnsMonitorState.OnAutoSwitched -= OnSwitched;
            DnsMonitorState.Stop();
        }

        private void OnSample(DnsOptimizerService.DnsMonitorSample s, bool isAlert, string message)
        {
            lock (_samples) { _samples.Add(s); if (isAlert) _alerts.Add(message); }
        }

        private void OnSwitched(string ip, string reason)
        {
            lock (_switches) _switches.Add(ip + " " + reason);
        }

        [Fact]
        public void ListTestAndSwitchPickTheDnsThatAnswers()
        {
            Assert.Throws<ArgumentException>(() => DnsOptimizerService.AddServer("10.77.0.300", ""));
            Assert.True(DnsOptimizerService.TestSingle("10.77.0.1", 1, 2000) > 0);
            DnsOptimizerService.SmartSwitchResult r = DnsOptimizerService.SmartSwitch(1, 1000, null);
            Assert.True(r.Success, r.Message);
            Assert.Equal("10.77.0.1", r.Picked.Ip);
            Assert.Null(r.StablePicked);
        }

        [Fact]
        public void SmartFixOfTheOneAdapterReadsBackItsDns()
        {
            // what PowerShell prints for one adapter: a bare object from the pipe, a list from -InputObject
            const string row = "{\"Alias\":\"dl-pc0\",\"Primary\":\"10.77.0.1\"}";
            Host.WindowsState(Host.Answer("Set-DnsClientServerAddress", ""),
                Host.Answer("\\$results\\|ConvertTo-Json", row), Host.Answer("ConvertTo-Json -InputObject \\$results", "[" + row + "]"));
            OneClickFixService.FixOutcome outcome = OneClickFixService.ApplyFix("dnsunicom", "");
            Assert.True(outcome.Success, outcome.Message);
            Assert.StartsWith("DNS 已智能优化：主 DNS 10.77.0.1", outcome.Message);
        }

        [Fact]
        public void LeavingTheDnsWindowDuringATestDoesNotEndTheProgram()
        {
            DnsOptimizerService.RemoveServer("10.77.0.1");
            var form = new DnsOptimizerForm();
            form.Show();
            ListView list = Host.Field<ListView>(form, "_lvDns");
            list.Items[0].Selected = true;
            Host.Field<Button>(form, "_btnTestSel").PerformClick();
            form.Close();
            Assert.True(form.IsDisposed);
            Assert.True(Host.PumpUntil(() => DnsOptimizerService.GetServers()[0].FailCount > 0, 60));
            Thread.Sleep(1000);
        }

        [Fact]
        public void MonitorSamplesTheSystemDnsUntilStopped()
        {
            DnsMonitorState.Start(1, false);
            Assert.True(DnsMonitorState.IsRunning);
            for (int i = 0; i < 50 && _samples.Count < 2; i++) Thread.Sleep(100);
            DnsMonitorState.Stop();
            Assert.False(DnsMonitorState.IsRunning);
            Assert.True(_samples.Count >= 2);
            Assert.Equal("10.77.0.1", _samples[0].DnsIp);
            Assert.True(_samples[0].RttMs > 0);
            Assert.Empty(_alerts);
        }

        [Fact]
        public void RepeatedTimeoutsSwitchOnlyWithAutoSwitchOn()
        {
            DnsMonitorState.SetAutoSwitch(false);
            DnsMonitorState.Sample("10.77.0.9");
            DnsMonitorState.Sample("10.77.0.9");
            Assert.Equal(2, _alerts.Count);
            Assert.Equal("告警：DNS 解析超时", _alerts[0]);
            Assert.Empty(_switches);

            DnsMonitorState.SetAutoSwitch(true);
            DnsMonitorState.Sample("10.77.0.1");
            DnsMonitorState.Sample("10.77.0.9");
            DnsMonitorState.Sample("10.77.0.9");
            Assert.Empty(_switches);
            DnsMonitorState.Sample("10.77.0.9");
            Assert.Single(_switches);
            Assert.StartsWith("10.77.0.1 当前 DNS 10.77.0.9 连续 3 次异常", _switches[0]);
        }
    }
}
