using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;
using DraroLio;
using DraroLio.Services;
using Xunit;

namespace DraroLio.Tests
{
    public class FormTests
    {
        [Fact]
        public void StartWarnsOfSuspiciousFilesBesideTheProgram()
        {
            Assert.False(AppIntegrityService.CheckLocalEnvironment().IsSuspicious);
            string planted = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "frida-gadget.dll");
            File.WriteAllText(planted, "");
            try
            {
                IntegrityCheckResult r = AppIntegrityService.CheckLocalEnvironment();
                Assert.True(r.IsSuspicious);
                Assert.Contains("frida-gadget.dll", r.Message);
            }
            finally { File.Delete(planted); }
        }

        [Fact]
        public void TourHasSevenStepsAndIsShownOnce()
        {
            using (var tour = new IntroTourForm())
            {
                tour.Show();
                Button next = Host.Field<Button>(tour, "_btnNext"), prev = Host.Field<Button>(tour, "_btnPrev");
                Label step = Host.Field<Label>(tour, "_lblStep");
                Assert.Equal("导览 1 / 7", step.Text);
                Assert.False(prev.Enabled);
                for (int i = 0; i < 6; i++) next.PerformClick();
                Assert.Equal("导览 7 / 7", step.Text);
                Assert.Equal("完成", next.Text);
                prev.PerformClick();
                Assert.Equal("导览 6 / 7", step.Text);
                Assert.False(IntroTourForm.HasToured());
                Host.Field<Button>(tour, "_btnSkip").PerformClick();
            }
            Assert.True(IntroTourForm.HasToured());
        }

        [Fact]
        public void SimpleModeDetectsAndItsResultsComeToTheResultPage()
        {
            Host.SignIn();
            Host.ExampleState();
            using (var main = new MainForm())
            {
                main.Show();
                Host.Field<Button>(main, "_btnSimpleMode").PerformClick();
                var simple = Host.Field<Form>(main, "_embeddedForm") as SimpleDiagForm;
                Assert.NotNull(simple);
                Host.Field<Button>(simple, "_btnStart").PerformClick();
                Assert.True(Host.PumpUntil(() => Host.Field<Button>(simple, "_btnReport").Enabled, 400), "simple-mode detection did not finish");
                List<DiagnosticResult> found = simple.GetResultsSnapshot();
                Assert.Contains(found, r => r.Module == "本机网络" && r.Name == "网络配置快照");
                Assert.StartsWith("检测完成：共 " + found.Count + " 项", Host.Field<Label>(simple, "_lblStatus").Text);

                Host.Field<Button>(main, "_btnBackToDiag").PerformClick();
                Assert.Null(Host.Field<Form>(main, "_embeddedForm"));
                Assert.Equal(found.Count, Host.Field<ListView>(main, "_list").Items.Count);
            }
        }
    }
}
