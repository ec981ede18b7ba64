/*
 * Drives the setup wizard onto its error page and checks what that page shows. The first test puts
 * a file where the install root goes, so Update.exe fails at the Install stage. It then checks the
 * summary, the detail, the copy to the clipboard and the Retry and log buttons. After removing the
 * file, it checks that Retry reaches the done page. The second test replaces a pinned payload hash
 * so the run fails at Extract, where Retry is hidden.
 */
using System.IO;
using System.Windows.Forms;
using Xunit;

namespace PrecastQuote.Setup.Tests
{
    public sealed class ErrorPageTests
    {
        [Fact]
        public void FailedInstallShowsDetailsCopiesThemAndRetries()
        {
            using (TestProfile profile = new TestProfile())
            using (MainForm form = Wizard.Open())
            {
                // A plain file at the root path makes Update.exe's folder creation under it throw,
                // so it exits with 1.
                File.WriteAllText(profile.Root, "not a folder");
                Assert.Equal("pageError", Wizard.Install(form).Name);

                string summary = Wizard.Find<Label>(form, "lblErrorSummary").Text;
                string detail = Wizard.Find<TextBox>(form, "txtErrorDetail").Text;
                Assert.StartsWith("PrecastQuote kurulamadı.", summary);
                Assert.StartsWith("Aşama: Install   Sürüm: 1.0.0-rc.96\r\n", detail);
                Assert.Contains("Update.exe çıkış kodu: 1\r\n", detail);
                Assert.Contains("Günlük: " + Path.GetTempPath(), detail);
                Assert.True(Wizard.Find<Button>(form, "btnRetry").Visible);
                Assert.True(Wizard.Find<Button>(form, "btnLog").Enabled);

                Wizard.Click(form, "btnCopy");
                // Copy puts the summary, one blank line and the detail on the clipboard as a
                // single text.
                Assert.Equal(summary + "\r\n\r\n" + detail, Clipboard.GetText());

                // With the blocking file gone, Retry runs the whole install again and ends on the
                // done page.
                File.Delete(profile.Root);
                Wizard.Click(form, "btnRetry");
                Assert.Equal("pageDone", Wizard.WaitForEnd(form).Name);
            }
        }

        [Fact]
        public void FailureThatCannotBeRetriedHidesRetry()
        {
            using (TestProfile profile = new TestProfile())
            using (MainForm form = Wizard.Open())
            {
                string pinned = BuildInfo.PayloadSha256[0];
                // The pinned record is process-wide, so the finally restores it even when the
                // assertion fails.
                BuildInfo.PayloadSha256[0] = new string('0', 64);
                try
                {
                    Assert.Equal("pageError", Wizard.Install(form).Name);
                }
                finally
                {
                    BuildInfo.PayloadSha256[0] = pinned;
                }
                Assert.StartsWith("Aşama: Extract", Wizard.Find<TextBox>(form, "txtErrorDetail").Text);
                // A payload mismatch is not retriable, so Retry stays hidden.
                Assert.False(Wizard.Find<Button>(form, "btnRetry").Visible);
            }
        }
    }
}
