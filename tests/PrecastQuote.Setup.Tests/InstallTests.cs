/*
 * Runs InstallEngine directly against a TestProfile's temp folder and records every stage and
 * percent it reports. The tests check the installed files, the per-user uninstall key and the
 * removal of temp folders. They also cover a changed payload, a leftover root elsewhere and a
 * failing Update.exe. One test launches the installed app and finds its process by reading /proc
 * command lines, so it depends on a Linux /proc.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Microsoft.Win32;
using Xunit;

namespace PrecastQuote.Setup.Tests
{
    public sealed class InstallTests
    {
        private static InstallResult Run(List<Stage> stages, List<int> percents)
        {
            // The stage callback adds its stage and the progress callback adds its percent, so
            // tests can check order and repeats; the stage text is dropped.
            return new InstallEngine(new Logger()).Run(
                delegate (Stage stage, string text) { stages.Add(stage); },
                delegate (int percent) { percents.Add(percent); });
        }

        private static InstallResult Run()
        {
            return Run(new List<Stage>(), new List<int>());
        }

        [Fact]
        public void InstallPutsTheApplicationUnderTheUsersRoot()
        {
            using (TestProfile profile = new TestProfile())
            {
                List<Stage> stages = new List<Stage>();
                List<int> percents = new List<int>();
                InstallResult result = Run(stages, percents);

                Assert.True(result.Success, result.Summary + " | " + result.Detail);
                Assert.Null(result.Notes);
                // Each stage is reported exactly once, in this order, with Done last.
                Assert.Equal(new[] { Stage.Precheck, Stage.Extract, Stage.Install, Stage.Verify, Stage.Done }, stages.ToArray());
                Assert.Equal(100, percents[percents.Count - 1]);
                // Equal counts mean no percent was reported twice; for example 10, 10 gives a set
                // of one and fails.
                Assert.Equal(percents.Count, new HashSet<int>(percents).Count);

                Assert.True(File.Exists(Path.Combine(profile.Root, "Update.exe")));
                Assert.True(File.Exists(Path.Combine(profile.Root, "PrecastQuote.exe")));
                // The folder name comes from the package file name, not the displayed version:
                // "PrecastQuote-1.0.0-rc96-full.nupkg" yields version "1.0.0-rc96", hence
                // app-1.0.0-rc96.
                Assert.True(File.Exists(Path.Combine(profile.Root, "app-1.0.0-rc96", "PrecastQuote.exe")));
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\PrecastQuote"))
                {
                    Assert.Equal(profile.Root, key.GetValue("InstallLocation"));
                    Assert.Equal("\"" + Path.Combine(profile.Root, "Update.exe") + "\" --uninstall", key.GetValue("UninstallString"));
                }
                // Temp folders named PrecastQuote-SetupTemp-* under the profile are gone after a
                // successful run.
                Assert.Empty(Directory.GetDirectories(profile.Folder, "PrecastQuote-SetupTemp-*"));

                // A second run over an existing install must also succeed.
                Assert.True(Run().Success);
            }
        }

        [Fact]
        public void OpenStartsTheInstalledApplication()
        {
            using (TestProfile profile = new TestProfile())
            {
                string error;
                // Before any install, launching fails and the error names the Update.exe path it
                // expected.
                Assert.False(InstallEngine.LaunchInstalledApp(out error));
                Assert.Contains(Path.Combine(profile.Root, "Update.exe"), error);

                Assert.True(Run().Success);
                Assert.True(InstallEngine.LaunchInstalledApp(out error), error);
                // Under Mono the process name is mono, so the process is found by this exe path in
                // its command line, then killed so it does not outlive the test.
                Process app = WaitForProcess(Path.Combine(profile.Root, "app-1.0.0-rc96", "PrecastQuote.exe"));
                Assert.NotNull(app);
                app.Kill();
                app.WaitForExit();
            }
        }

        [Fact]
        public void ChangedPayloadStopsBeforeAnythingIsInstalled()
        {
            using (TestProfile profile = new TestProfile())
            {
                string pinned = BuildInfo.PayloadSha256[1];
                // Index 1 is the pinned hash of the nupkg, as the expected detail text shows.
                BuildInfo.PayloadSha256[1] = new string('0', 64);
                try
                {
                    InstallResult result = Run();
                    Assert.False(result.Success);
                    Assert.Equal(Stage.Extract, result.Stage);
                    Assert.False(result.CanRetry);
                    Assert.Contains("SHA-256 uyuşmuyor: PrecastQuote-1.0.0-rc96-full.nupkg", result.Detail);
                }
                finally
                {
                    BuildInfo.PayloadSha256[1] = pinned;
                }
                // A hash failure leaves no install root, and temp folders are removed on failure
                // as well.
                Assert.False(Directory.Exists(profile.Root));
                Assert.Empty(Directory.GetDirectories(profile.Folder, "PrecastQuote-SetupTemp-*"));
            }
        }

        [Fact]
        public void EarlierLeftoverRootIsReportedAndKept()
        {
            using (TestProfile profile = new TestProfile())
            {
                // A PrecastQuote folder with an Update.exe under another parent must appear in
                // Notes and be left untouched, both its content and its write time.
                string leftover = Path.Combine(profile.Folder, "Other", "PrecastQuote");
                Directory.CreateDirectory(leftover);
                string leftoverExe = Path.Combine(leftover, "Update.exe");
                File.WriteAllText(leftoverExe, "old");
                DateTime written = File.GetLastWriteTimeUtc(leftoverExe);

                InstallResult result = Run();

                Assert.True(result.Success, result.Summary + " | " + result.Detail);
                Assert.Contains(leftover, result.Notes);
                Assert.Equal("old", File.ReadAllText(leftoverExe));
                Assert.Equal(written, File.GetLastWriteTimeUtc(leftoverExe));
            }
        }

        [Fact]
        public void FailingUpdateExeIsReportedWithItsExitCodeAndOutput()
        {
            using (TestProfile profile = new TestProfile())
            {
                // A file at the root path makes Update.exe fail at Install with exit code 1, and
                // the run stays retriable.
                File.WriteAllText(profile.Root, "not a folder");

                InstallResult result = Run();

                Assert.False(result.Success);
                Assert.Equal(Stage.Install, result.Stage);
                Assert.Equal(1, result.ExitCode);
                Assert.True(result.CanRetry);
                Assert.Contains("Update.exe çıkış kodu: 1", result.Detail);
                // Update.exe's error output, which starts with the exception type name, is carried
                // into Detail.
                Assert.Contains("Çıktı: IOException", result.Detail);
            }
        }

        /// <summary>Mono lists every managed program as mono, so the command lines are read.</summary>
        private static Process WaitForProcess(string exe)
        {
            // Polls every 100 ms for up to 30 seconds and returns null if no match appears.
            DateTime deadline = DateTime.UtcNow.AddSeconds(30);
            while (DateTime.UtcNow < deadline)
            {
                foreach (string dir in Directory.GetDirectories("/proc"))
                {
                    int pid;
                    // Only numeric /proc entries are processes.
                    if (!int.TryParse(Path.GetFileName(dir), out pid)) continue;
                    try
                    {
                        // A process can exit between the listing and this read, so a failed read
                        // only skips that entry.
                        if (File.ReadAllText(Path.Combine(dir, "cmdline")).Contains(exe)) return Process.GetProcessById(pid);
                    }
                    catch (Exception) { /* the process ended */ }
                }
                Thread.Sleep(100);
            }
            return null;
        }
    }
}
