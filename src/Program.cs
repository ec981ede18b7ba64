/*
 * Allows one setup instance per session: a named mutex guards the entry point, a second launch
 * shows a notice and exits, and the first runs MainForm on the UI thread.
 */
using System;
using System.Threading;
using System.Windows.Forms;

namespace PrecastQuote.Setup
{
    internal static class Program
    {
        [STAThread]
        private static int Main()
        {
            bool createdNew;
            // The Local\ prefix scopes the mutex to the current session, so other sessions can run
            // their own copy.
            using (Mutex single = new Mutex(true, @"Local\PrecastQuoteSetupBootstrapper", out createdNew))
            {
                if (!createdNew)
                {
                    MessageBox.Show("PrecastQuote kurulumu zaten çalışıyor.", "PrecastQuote Kurulumu", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return 0;
                }

                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                Application.Run(new MainForm());
                return 0;
            }
        }
    }

    internal enum Stage
    {
        Precheck,
        Extract,
        Install,
        Verify,
        Done
    }
}
