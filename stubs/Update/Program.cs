// Stand-in for Squirrel.Windows' Update.exe, a Windows program that no registry here serves.
// It does only what the setup's InstallEngine asks of it: "--install <dir> [--silent]" and
// "--processStart <exe>".
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace PrecastQuote.Stubs.Update
{
    internal static class Program
    {
        /// <summary>
        /// In this stub, --silent is not read and any other verb, --uninstall included, prints
        /// usage and returns 2, unlike Squirrel's Update.exe, which handles --uninstall.
        /// </summary>
        private static int Main(string[] args)
        {
            string self = typeof(Program).Assembly.Location;
            string here = Path.GetDirectoryName(self);
            if (args.Length >= 2 && args[0] == "--install")
            {
                return Install(self, here, Path.GetFullPath(args[1]));
            }
            if (args.Length >= 2 && args[0] == "--processStart")
            {
                return ProcessStart(here, args[1]);
            }
            Console.Error.WriteLine("Usage: Update.exe --install <dir> [--silent] | --processStart <exe>");
            return 2;
        }

        /// <summary>
        /// Installs the one package RELEASES names into the sibling folder named by its id:
        /// lib/net45 into app-&lt;version&gt;, this program and the launcher into the root, and
        /// the per-user uninstall entry.
        /// </summary>
        private static int Install(string self, string here, string source)
        {
            string log = Path.Combine(here, "Squirrel-Install.log");
            try
            {
                // RELEASES: "SHA1 <id>-<version>-full.nupkg size"
                string[] entry = File.ReadAllText(Path.Combine(source, "RELEASES"))
                    .Split(new char[] { ' ', '\t', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
                // The stub accepts only a RELEASES with exactly one entry, while Squirrel's
                // Update.exe reads a list of releases.
                Match name = Regex.Match(entry.Length == 3 ? entry[1] : "", @"^(.+?)-(\d.*)-full\.nupkg$");
                if (!name.Success)
                {
                    throw new InvalidDataException("RELEASES does not name one full package.");
                }
                string id = name.Groups[1].Value;
                string version = name.Groups[2].Value;
                // The stub installs beside its own folder, while Squirrel's Update.exe installs
                // under the user's local application data folder.
                string root = Path.GetFullPath(Path.Combine(here, "..", id));
                Log(log, "About to install to: " + root);

                string app = Path.Combine(root, "app-" + version);
                if (Directory.Exists(app))
                {
                    Directory.Delete(app, true);
                }
                Directory.CreateDirectory(app);
                using (ZipArchive package = ZipFile.OpenRead(Path.Combine(source, entry[1])))
                {
                    foreach (ZipArchiveEntry file in package.Entries)
                    {
                        if (file.FullName.StartsWith("lib/net45/", StringComparison.Ordinal) && file.Name.Length > 0)
                        {
                            file.ExtractToFile(Path.Combine(app, file.Name));
                        }
                    }
                }
                File.Copy(self, Path.Combine(root, "Update.exe"), true);
                File.Copy(Path.Combine(app, id + ".exe"), Path.Combine(root, id + ".exe"), true);

                using (RegistryKey key = Registry.CurrentUser.CreateSubKey(
                    @"Software\Microsoft\Windows\CurrentVersion\Uninstall\" + id))
                {
                    key.SetValue("InstallLocation", root);
                    key.SetValue("UninstallString", "\"" + Path.Combine(root, "Update.exe") + "\" --uninstall");
                }
                Log(log, "Installed " + id + " " + version);
                return 0;
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine(ex.GetType().Name + ": " + ex.Message);
                Log(log, "Install failed: " + ex);
                return 1;
            }
        }

        /// <summary>Starts exe from the newest app-* folder beside this program.</summary>
        private static int ProcessStart(string here, string exe)
        {
            string[] apps = Directory.GetDirectories(here, "app-*");
            if (apps.Length == 0)
            {
                Console.Error.WriteLine("No app-* folder in " + here);
                return 1;
            }
            // The stub starts from the folder written last, while Squirrel's Update.exe picks the
            // highest version.
            Array.Sort(apps, delegate (string x, string y)
                { return Directory.GetLastWriteTimeUtc(y).CompareTo(Directory.GetLastWriteTimeUtc(x)); });
            Process.Start(new ProcessStartInfo(Path.Combine(apps[0], exe))
                { UseShellExecute = false, WorkingDirectory = apps[0] });
            return 0;
        }

        private static void Log(string path, string line)
        {
            try
            {
                File.AppendAllText(path, DateTime.Now.ToString("HH:mm:ss.fff") + "  " + line + Environment.NewLine);
            }
            catch (Exception)
            {
                // The log is diagnostic only.
            }
        }
    }
}
