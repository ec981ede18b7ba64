/*
 * Checks MainForm's welcome and terms pages through their named controls. The tests cover the
 * title and the version and publisher line, the install location under the test profile, and the
 * already-installed note when Update.exe is in the root. They check that Install follows the
 * accept box, including across Back and Next. They also check that a cancel requested on the
 * form's own engine ends the run back on the terms page with Install and Cancel enabled.
 */
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace PrecastQuote.Setup.Tests
{
    public sealed class WizardTests
    {
        [Fact]
        public void WelcomeShowsVersionPublisherAndInstallFolder()
        {
            using (TestProfile profile = new TestProfile())
            using (MainForm form = Wizard.Open())
            {
                Assert.Equal("PrecastQuote Kurulumu", form.Text);
                // The label must match exactly, including the two spaces on each side of the
                // middle dot.
                Assert.Equal("Sürüm 1.0.0-rc.96  ·  Northwind Building Materials Ltd.",
                    Wizard.Find<Label>(form, "lblVersionPublisher").Text);
                string body = Wizard.Find<Label>(form, "lblWelcomeBody").Text;
                Assert.Contains("Yayıncı: Northwind Building Materials Ltd.", body);
                Assert.Contains("Sürüm: 1.0.0-rc.96", body);
                Assert.Contains("Kurulum konumu: " + profile.Root, body);
                // A fresh profile has no Update.exe in the root, so the already-installed note is
                // absent.
                Assert.DoesNotContain("zaten kurulu", body);
                Assert.True(Wizard.Find<Button>(form, "btnNext").Enabled);
            }
        }

        [Fact]
        public void WelcomeSaysWhenAlreadyInstalled()
        {
            using (TestProfile profile = new TestProfile())
            {
                Directory.CreateDirectory(profile.Root);
                // An empty Update.exe in the root is enough to make the welcome page report an
                // existing install.
                File.WriteAllText(Path.Combine(profile.Root, "Update.exe"), "");
                using (MainForm form = Wizard.Open())
                {
                    Assert.Contains("Bu bilgisayarda PrecastQuote zaten kurulu.", Wizard.Find<Label>(form, "lblWelcomeBody").Text);
                }
            }
        }

        [Fact]
        public void TermsShowTheTextAndInstallFollowsTheBox()
        {
            using (TestProfile profile = new TestProfile())
            using (MainForm form = Wizard.Open())
            {
                Wizard.Click(form, "btnNext");
                Assert.True(Wizard.Find<Panel>(form, "pageTerms").Visible);
                Assert.Contains("sales@vendor.example", Wizard.Find<TextBox>(form, "txtTerms").Text);
                Assert.Equal("Koşullar sürümü: 2026-10-v1", Wizard.Find<Label>(form, "lblTermsVersion").Text);

                CheckBox accept = Wizard.Find<CheckBox>(form, "chkAccept");
                Button install = Wizard.Find<Button>(form, "btnInstall");
                // Install starts disabled until the terms are accepted.
                Assert.False(install.Enabled);
                accept.Checked = true;
                Assert.True(install.Enabled);

                // Going back to the welcome page and forward again keeps the box checked, so
                // Install stays enabled.
                Wizard.Click(form, "btnBack");
                Assert.True(Wizard.Find<Panel>(form, "pageWelcome").Visible);
                Wizard.Click(form, "btnNext");
                Assert.True(install.Enabled);

                accept.Checked = false;
                Assert.False(install.Enabled);
                // An unchecked box also survives Back and Next, so Install stays disabled.
                Wizard.Click(form, "btnBack");
                Wizard.Click(form, "btnNext");
                Assert.False(install.Enabled);
            }
        }

        [Fact]
        public void CancelledRunReturnsToTermsWithCancelEnabled()
        {
            using (TestProfile profile = new TestProfile())
            using (MainForm form = Wizard.Open())
            {
                // The engine field is private; reflection reaches the instance the form will run,
                // so the cancel applies to that run.
                InstallEngine engine = (InstallEngine)typeof(MainForm)
                    .GetField("engine", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
                // The cancel is requested before Install is clicked, and the run still ends as
                // cancelled, on the terms page.
                engine.RequestCancel();
                Assert.Equal("pageTerms", Wizard.Install(form).Name);
                Assert.True(Wizard.Find<Button>(form, "btnInstall").Enabled);
                Assert.True(Wizard.Find<Button>(form, "btnCancel").Enabled);
                Wizard.Click(form, "btnBack");
                // Cancel stays enabled after going back to the welcome page.
                Assert.True(Wizard.Find<Button>(form, "btnCancel").Enabled);
            }
        }
    }
}
