using System;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using Xunit;

// The tests change process-wide state (the profile folder, BuildInfo's record), so they run one
// at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PrecastQuote.Setup.Tests
{
    /// <summary>
    /// Points LocalApplicationData ($XDG_DATA_HOME under Mono) at a fresh temp folder for one test.
    /// </summary>
    internal sealed class TestProfile : IDisposable
    {
        private readonly string previous = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
        public readonly string Folder = Path.Combine(Path.GetTempPath(), "pq-tests-" + Guid.NewGuid().ToString("N"));

        public TestProfile()
        {
            Directory.CreateDirectory(Folder);
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Folder);
        }

        public string Root
        {
            get { return Path.Combine(Folder, "PrecastQuote"); }
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", previous);
            Directory.Delete(Folder, true);
        }
    }

    /// <summary>Drives MainForm as a user does: by its named controls.</summary>
    internal static class Wizard
    {
        public static MainForm Open()
        {
            MainForm form = new MainForm();
            form.Show();
            Application.DoEvents();
            return form;
        }

        public static T Find<T>(Form form, string name) where T : Control
        {
            return (T)form.Controls.Find(name, true)[0];
        }

        public static void Click(Form form, string name)
        {
            Find<Button>(form, name).PerformClick();
            Application.DoEvents();
        }

        /// <summary>Welcome → İleri → accept → Kur, then waits for the page that ends the run.</summary>
        public static Panel Install(MainForm form)
        {
            Click(form, "btnNext");
            Find<CheckBox>(form, "chkAccept").Checked = true;
            Click(form, "btnInstall");
            return WaitForEnd(form);
        }

        /// <summary>A run ends on the done or error page, or back on the terms page when cancelled.</summary>
        public static Panel WaitForEnd(MainForm form)
        {
            Panel done = Find<Panel>(form, "pageDone");
            Panel error = Find<Panel>(form, "pageError");
            Panel terms = Find<Panel>(form, "pageTerms");
            DateTime deadline = DateTime.UtcNow.AddSeconds(60);
            while (!done.Visible && !error.Visible && !terms.Visible && DateTime.UtcNow < deadline)
            {
                Application.DoEvents();
                Thread.Sleep(20);
            }
            return done.Visible ? done : error.Visible ? error : terms.Visible ? terms : null;
        }
    }
}
