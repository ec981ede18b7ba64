/*
 * Installs the application for the current user by copying Squirrel artifacts embedded in the
 * assembly into a fresh work folder and running Update.exe silently from there. Run wraps RunCore,
 * which goes through a fixed order of steps: account, elevation, running-app and payload-manifest
 * prechecks; hash-verified extraction; a second running-app check; a snapshot of folders that look
 * like installs in the wrong place; Update.exe itself; and verification against its log, the files
 * on disk, the uninstall registry entry and a second snapshot. Every failure becomes an
 * InstallResult through Fail, which logs the full detail and keeps a short summary for the user.
 * The workDir and extractStartedUtc fields carry state from extraction into verification, and
 * Run's finally block removes the work folder on every path.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;

namespace PrecastQuote.Setup
{
    /// <summary>
    /// Extracts the embedded Squirrel artifacts and runs Update.exe --install --silent.
    /// Hardening:
    ///  - the working folder is a FRESH unique directory whose derived Squirrel root is checked
    ///    against the expected install root before anything is extracted;
    ///  - after install, the root Update.exe logged, the version directory and the uninstall
    ///    registry entry are all verified against the expected root — never OR-checked;
    ///  - concurrency is detected from the installed tree (%LOCALAPPDATA%\PrecastQuote);
    ///  - wrong-root-looking folders are SNAPSHOTTED before install and only then reported, so a
    ///    stray folder left by THIS run is distinguishable from a pre-existing artifact of another
    ///    install — and nothing is ever deleted;
    ///  - diagnostics are logged in full. The only thing the user sees is a sanitised summary.
    /// </summary>
    internal sealed class InstallEngine
    {
        /// <summary>
        /// Sink for all diagnostics; Fail, Cancelled and every step of RunCore write here, while
        /// only the InstallResult summary is meant for the user.
        /// </summary>
        private readonly Logger log;
        /// <summary>
        /// Volatile so that a set made by RequestCancel on another thread is seen by the extraction
        /// loop, which reads it once per buffer, and by RunCore right after extraction.
        /// </summary>
        private volatile bool cancelRequested;
        /// <summary>
        /// Null until RunCore has checked that the candidate folder's derived Squirrel root is the
        /// install root. ExtractPayload, RunUpdateExe, ReadUpdateLogRoot and ReadSquirrelLogTail
        /// all resolve their files against it, and CleanupWorkDir deletes it and sets it back to
        /// null.
        /// </summary>
        private string workDir;
        /// <summary>
        /// Captured just before the work folder is created. VerifyInstalledRoot rejects an
        /// installed Update.exe whose write time is more than two seconds earlier than this.
        /// </summary>
        private DateTime extractStartedUtc;
        // Shown when PrecastQuote is running from the installed tree; the installer never closes it.
        private const string RunningMessage =
            "PrecastQuote şu anda açık. Kaydedilmemiş çalışmanız kaybolmasın diye " +
            "kurulum uygulamayı kapatmaz ve devam etmez. PrecastQuote'u kapatın ve " +
            "\"Tekrar Dene\"ye basın.";

        /// <summary>
        /// The engine keeps no other constructor state; each Run builds its own work folder.
        /// </summary>
        public InstallEngine(Logger log)
        {
            this.log = log;
        }

        /// <summary>
        /// Takes effect only at the next buffer read in ExtractPayload or at the check right after
        /// extraction; once Update.exe has started, this flag is no longer read.
        /// </summary>
        public void RequestCancel()
        {
            cancelRequested = true;
        }

        // ------------------------------------------------------------------ paths

        /// <summary>Where PrecastQuote must be installed: the current user's own folder.</summary>
        public static string InstallRoot()
        {
            // Recomputed on every call from the LocalApplicationData folder; every root comparison
            // in this class is made against this value.
            return Path.Combine(LocalAppDataBase(), "PrecastQuote");
        }

        private static string LocalAppDataBase()
        {
            // The shared base for both the install root and the work folder's parent, which is
            // what makes DerivedRoot of the work folder land on InstallRoot.
            return Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        }

        private static string CurrentUserName()
        {
            return Environment.UserName;
        }

        /// <summary>
        /// Non-null is the refusal text when this run is not under the one allowed account;
        /// returns null when no allow-list is compiled (the release build).
        /// </summary>
        public static string CheckAllowedAccount()
        {
            // An empty or null allow-list turns the whole gate off, so no account or path check
            // follows.
            string allowed = BuildInfo.UatOnlyUser;
            if (string.IsNullOrEmpty(allowed)) return null;   // gate disabled for the release build

            string user = CurrentUserName();
            // The account name is compared ordinally and without regard to case; a mismatch
            // returns the refusal text, which names both the allowed and the current account.
            if (!string.Equals(user, allowed, StringComparison.OrdinalIgnoreCase))
                return "Bu PROTOTİP kurucu yalnızca \"" + allowed + "\" Windows hesabında çalışır " +
                       "(geçerli hesap: \"" + user + "\"). Hiçbir şey kurulmadı.";

            string profiled = Path.Combine(LocalAppDataBase(), "PrecastQuote");
            string root = InstallRoot();
            // Requires the allowed name as a whole path segment, wrapped in backslashes, so a root
            // such as C:\Users\<allowed>\AppData\Local\... passes, while a folder whose name
            // merely contains the allowed name does not.
            bool underProfile = root.IndexOf("\\" + allowed + "\\", StringComparison.OrdinalIgnoreCase) >= 0;
            // Both paths are made absolute and stripped of trailing backslashes before a
            // case-insensitive compare; a mismatch here, or a missing profile segment, returns the
            // second refusal text.
            if (!string.Equals(Path.GetFullPath(root).TrimEnd('\\'),
                               Path.GetFullPath(profiled).TrimEnd('\\'), StringComparison.OrdinalIgnoreCase)
                || !underProfile)
                return "Kurulum yolu \"" + allowed + "\" hesabının kendi klasörü değil: " + root +
                       ". Hiçbir şey kurulmadı.";
            return null;
        }

        public static bool IsAlreadyInstalled()
        {
            // Only the presence of Update.exe in the root is checked; no version or file contents
            // are examined.
            return File.Exists(Path.Combine(InstallRoot(), "Update.exe"));
        }

        public static bool IsElevated()
        {
            // Any failure while reading the token or its role is reported as not elevated, so
            // RunCore then proceeds as for a normal user.
            try
            {
                using (WindowsIdentity identity = WindowsIdentity.GetCurrent())
                {
                    WindowsPrincipal principal = new WindowsPrincipal(identity);
                    return principal.IsInRole(WindowsBuiltInRole.Administrator);
                }
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Detects a running PrecastQuote in this session that could hold the install tree:
        /// a PrecastQuote.exe inside the installed tree (%LOCALAPPDATA%\PrecastQuote), or one whose
        /// path cannot be read (treated as running).
        /// </summary>
        public static bool IsAppRunning(out string detail)
        {
            detail = null;
            string rootNorm = NormalizePath(InstallRoot());
            // The trailing backslash makes this a folder prefix, so an executable in a sibling
            // folder whose name only starts with the root's folder name is not matched.
            string rootPrefix = rootNorm.TrimEnd('\\') + "\\";
            int mySession;
            using (Process self = Process.GetCurrentProcess())
            {
                // Only processes in this logon session are considered; a copy running in another
                // session is skipped by the loop below.
                mySession = self.SessionId;
            }

            // GetProcessesByName matches the process name without the .exe extension; each
            // returned Process is disposed in the finally block.
            foreach (Process p in Process.GetProcessesByName("PrecastQuote"))
            {
                try
                {
                    if (p.SessionId != mySession) { continue; }
                    string path = null;
                    // Reading MainModule can throw, for example on access denied or when the
                    // process has just exited; that leaves path null, which is then counted as
                    // running.
                    try { path = p.MainModule.FileName; }
                    catch (Exception) { path = null; }
                    if (path == null)
                    {
                        detail = "Yolu okunamayan bir PrecastQuote süreci var (pid " + p.Id + "); açık kabul edildi.";
                        return true;
                    }
                    // Both sides are normalised with NormalizePath, so an 8.3 short spelling of
                    // the install folder still matches the prefix.
                    if (NormalizePath(path).StartsWith(rootPrefix, StringComparison.OrdinalIgnoreCase))
                    {
                        detail = "Çalışan PrecastQuote.exe (pid " + p.Id + "): " + path;
                        return true;
                    }
                }
                catch (Exception) { /* a process can exit between listing and inspection */ }
                finally { p.Dispose(); }
            }
            return false;
        }

        // ------------------------------------------------------------------ run

        public InstallResult Run(Action<Stage, string> onStage, Action<int> onExtractPercent)
        {
            try
            {
                // Every return from RunCore, whether success, failure or cancellation, passes
                // through the finally below.
                return RunCore(onStage, onExtractPercent);
            }
            catch (Exception ex)
            {
                // Any exception that escapes RunCore is logged in full and reported as an
                // Install-stage failure with exit code -1 and no retry.
                log.Log("BEKLENMEYEN HATA: " + ex);
                return Fail(Stage.Install,
                    "Kurulum beklenmeyen bir hatayla durdu.",
                    ex.GetType().Name + ": " + ex.Message, -1, false);
            }
            finally
            {
                // Runs after success as well, so the extracted copy never outlives the run unless
                // all three delete attempts fail.
                CleanupWorkDir();
            }
        }

        private InstallResult RunCore(Action<Stage, string> onStage, Action<int> onExtractPercent)
        {
            log.Log("Kurulum başladı. Sürüm " + BuildInfo.Version + ", kök " + InstallRoot());

            onStage(Stage.Precheck, "Ön kontroller yapılıyor");
            // Account gate — see CheckAllowedAccount. Runs before every other check and before any
            // extraction, so a refused run never touches anything.
            {
                // A non-null result is the user-facing refusal; the detail line records the
                // current user and the root for the log.
                string notAllowed = CheckAllowedAccount();
                if (notAllowed != null)
                    return Fail(Stage.Precheck, notAllowed,
                        "UatOnlyUser= kullanıcı=" + CurrentUserName() + " kök=" + InstallRoot(),
                        -1, false);
            }
            // An elevated token is refused before anything is extracted, and the result is marked
            // as not retryable.
            if (IsElevated())
            {
                return Fail(Stage.Precheck,
                    "Kurulum yönetici olarak çalıştırılmamalı. PrecastQuote yalnızca sizin kullanıcı " +
                    "hesabınıza kurulur. Bu pencereyi kapatın ve kurulum dosyasına normal şekilde " +
                    "çift tıklayın.",
                    "Süreç yükseltilmiş (yönetici) belirteçle çalışıyor.", -1, false);
            }

            string runningDetail;
            // Unlike most prechecks, this failure allows a retry, since closing the app is enough
            // to clear it.
            if (IsAppRunning(out runningDetail))
            {
                return Fail(Stage.Precheck, RunningMessage, runningDetail, -1, true);
            }

            // Checks the build record and the embedded resource list before anything is written to
            // disk.
            string payloadError = ValidatePayloadSet();
            if (payloadError != null)
            {
                return Fail(Stage.Precheck,
                    "Kurulum paketi beklenen içerikte değil. Hiçbir şey çalıştırılmadı. " +
                    "Kurulum dosyasını resmi kaynaktan yeniden indirin.",
                    payloadError, -1, false);
            }

            // ---- copy + hash-verify the embedded artifacts (into a fresh work folder) ----
            onStage(Stage.Extract, "Kurulum dosyaları hazırlanıyor");
            // Example: a GUID formatted with "N" has 32 hex digits and no hyphens, so the folder
            // becomes <LocalAppData>\<app>-SetupTemp- followed by its first 8 hex digits.
            string candidate = Path.Combine(WorkDirParent(),
                "PrecastQuote-SetupTemp-" + Guid.NewGuid().ToString("N").Substring(0, 8));
            // Squirrel takes the sibling folder of Update.exe's folder as the install root, so
            // that folder is computed here and checked before the directory is even created.
            string derived = DerivedRoot(candidate);
            if (!SamePath(derived, InstallRoot()))
            {
                return Fail(Stage.Precheck,
                    "Kurulum klasörü doğru kök klasörüne çıkmıyor; hiçbir şey kurulmadı. Bu bir kurulum " +
                    "aracı hatasıdır — ayrıntıları destek ekibine iletin.",
                    "Update.exe klasörü=" + candidate + " → Squirrel kökü=" + derived + " ; beklenen kök="
                    + InstallRoot(), -1, false);
            }
            // workDir is assigned only after the derived-root check passes, so a refused candidate
            // is never created or cleaned up.
            workDir = candidate;
            extractStartedUtc = DateTime.UtcNow;
            Directory.CreateDirectory(workDir);
            log.Log("Çalışma klasörü (Squirrel kökü " + derived + " türetilecek): " + workDir);

            // A non-null result is an extraction failure or a cancellation raised inside the loop;
            // the check below covers a cancel requested after the last buffer.
            InstallResult extractErr = ExtractPayload(onExtractPercent);
            if (extractErr != null) { return extractErr; }
            if (cancelRequested) { return Cancelled(); }

            // PrecastQuote may have been opened while the artifacts were being extracted; recheck
            // immediately before Squirrel runs.
            if (IsAppRunning(out runningDetail))
            {
                return Fail(Stage.Precheck, RunningMessage,
                    runningDetail + " (kurulum aracı başlatılmadan hemen önce algılandı)", -1, true);
            }

            // ---- snapshot pre-existing wrong-root artifacts BEFORE the engine touches anything ----
            Dictionary<string, string> strayBefore = SnapshotStrayRoots();
            foreach (KeyValuePair<string, string> kv in strayBefore)
            {
                log.Log("Kurulum ÖNCESİ artık kök (eski kalıntı): " + kv.Key);
            }

            // ---- run Update.exe, silent ----
            onStage(Stage.Install, "PrecastQuote kuruluyor");
            string updateExe = Path.Combine(workDir, "Update.exe");
            // A non-null result means the process could not start or exited with a non-zero code.
            InstallResult installErr = RunUpdateExe(updateExe);
            if (installErr != null) { return installErr; }

            // ---- verify the install landed in the correct user-owned folder ----
            onStage(Stage.Verify, "Kurulum denetleniyor");
            string notes;
            // notes may be set even on success, to report unchanged leftover folders.
            InstallResult verifyErr = VerifyInstalledRoot(strayBefore, out notes);
            if (verifyErr != null) { return verifyErr; }

            log.Log("Kurulum BEKLENEN kökte doğrulandı: " + InstallRoot());
            onStage(Stage.Done, "Tamamlandı");
            InstallResult ok = new InstallResult();
            // ExitCode 0 here reflects that Update.exe exited with 0; Summary and Detail stay
            // unset.
            ok.Success = true; ok.Stage = Stage.Done; ok.ExitCode = 0; ok.Notes = notes;
            return ok;
        }

        // ------------------------------------------------------------------ helpers

        private static string WorkDirParent()
        {
            // Must share its base with InstallRoot; RunCore refuses to extract when the derived
            // root of a folder here is not InstallRoot.
            return LocalAppDataBase();
        }

        /// <summary>
        /// Squirrel's derivation of the install root from the Update.exe folder: the sibling
        /// "PrecastQuote" folder, returned as a canonical full path.
        /// </summary>
        private static string DerivedRoot(string updateExeFolder)
        {
            // Example: <LocalAppData>\<app>-SetupTemp-1a2b3c4d combined with ".." and the app
            // folder name, then passed through GetFullPath, collapses to <LocalAppData>\<app>.
            return Path.GetFullPath(Path.Combine(updateExeFolder, "..", "PrecastQuote"));
        }

        /// <summary>
        /// Returns 0 on failure; when the buffer is too small it returns the size needed including
        /// the terminating null; on success it returns the length without the null.
        /// </summary>
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern uint GetLongPathName(string shortPath, StringBuilder longPath, uint bufferLength);

        /// <summary>Canonical full path; resolves Windows 8.3 short aliases (e.g. PROGRA~1) to long
        /// names so differently-spelled but equal paths compare equal.</summary>
        private static string NormalizePath(string path)
        {
            // Trailing backslashes are removed so that "C:\a\" and "C:\a" compare equal;
            // GetLongPathName fails for a path that does not exist, and the syntactic form below
            // is used instead.
            string full = Path.GetFullPath(path).TrimEnd('\\');
            try
            {
                StringBuilder sb = new StringBuilder(1024);
                uint n = GetLongPathName(full, sb, (uint)sb.Capacity);
                // n below the capacity means the long name fit; 0, or a required size at or above
                // 1024, falls back to the path from GetFullPath.
                if (n > 0 && n < sb.Capacity)
                    return sb.ToString().TrimEnd('\\');
            }
            catch (Exception) { /* use the syntactically normalized path */ }
            return full;
        }

        /// <summary>Canonical, case-insensitive path equality — the ONLY way these roots are ever
        /// compared (never IndexOf/string containment).</summary>
        private static bool SamePath(string a, string b)
        {
            // A null or empty side is never equal to anything, so a missing logged or registry
            // root fails verification rather than matching.
            if (string.IsNullOrEmpty(a) || string.IsNullOrEmpty(b)) return false;
            return string.Equals(NormalizePath(a), NormalizePath(b), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The root Update.exe itself records in its newest install log ("About to install to: ...").
        /// </summary>
        private string ReadUpdateLogRoot()
        {
            try
            {
                // Only logs in the work folder are read, which is where Update.exe runs with its
                // working directory set.
                string[] logs = Directory.GetFiles(workDir, "Squirrel-Install*.log");
                if (logs.Length == 0) { return null; }
                // The comparer takes y before x, so the list is sorted newest-first by last write
                // time and logs[0] is the most recent log.
                Array.Sort(logs, delegate (string x, string y)
                    { return File.GetLastWriteTimeUtc(y).CompareTo(File.GetLastWriteTimeUtc(x)); });
                string root = null;
                // The loop does not stop at the first hit, so the last "About to install to:" line
                // in the file wins; everything after the marker, trimmed, is the root.
                foreach (string line in File.ReadAllLines(logs[0]))
                {
                    int i = line.IndexOf("About to install to:", StringComparison.Ordinal);
                    if (i >= 0) { root = line.Substring(i + "About to install to:".Length).Trim(); }
                }
                return root;
            }
            catch (Exception) { return null; }
        }

        /// <summary>The per-user uninstall record Squirrel writes on install.</summary>
        private static bool ReadUninstallEntry(out string location, out string command)
        {
            location = null; command = null;
            try
            {
                // Squirrel's per-user uninstall key under HKCU; a missing key returns false with
                // both outputs null.
                using (Microsoft.Win32.RegistryKey key =
                    Microsoft.Win32.Registry.CurrentUser.OpenSubKey(
                        @"Software\Microsoft\Windows\CurrentVersion\Uninstall\PrecastQuote"))
                {
                    if (key == null) { return false; }
                    location = key.GetValue("InstallLocation") as string;
                    command = key.GetValue("UninstallString") as string;
                    // True only when InstallLocation is a string value; UninstallString may still
                    // be null, and the caller checks that separately.
                    return location != null;
                }
            }
            catch (Exception) { return false; }
        }

        private static string[] SafeDirs(string path, string pattern)
        {
            // Any error, such as a missing folder or access denied, yields an empty array, so the
            // folder counts as having no app-* directories.
            try { return Directory.GetDirectories(path, pattern); }
            catch (Exception) { return new string[0]; }
        }

        /// <summary>
        /// Folders that look like a pre-existing PrecastQuote artifact but are NOT the correct
        /// install root and NOT this run's temp folder. Snapshotted BEFORE install so only folders
        /// that appear (or change) DURING install are ever reported — and never with
        /// delete / move-to-Desktop instructions.
        /// </summary>
        private static Dictionary<string, string> SnapshotStrayRoots()
        {
            // Keyed by the normalised path, compared without regard to case; the value is a
            // fingerprint string that lets the second snapshot tell whether a folder changed.
            Dictionary<string, string> found = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            string good = NormalizePath(InstallRoot());

            List<string> candidates = new List<string>();
            // Candidates are the temp folder's app folder, LocalAppData\Temp\<app>, any direct
            // LocalAppData subfolder with the app's name, and an app-named folder inside each
            // other subfolder, which includes the work folder.
            candidates.Add(Path.Combine(Path.GetTempPath(), "PrecastQuote"));
            string localAppData = LocalAppDataBase();
            candidates.Add(Path.Combine(localAppData, "Temp", "PrecastQuote"));
            try
            {
                foreach (string sub in Directory.GetDirectories(localAppData))
                {
                    try
                    {
                        // Junctions and symbolic links under LocalAppData are skipped, so the scan
                        // does not follow them elsewhere.
                        if ((File.GetAttributes(sub) & FileAttributes.ReparsePoint) != 0) { continue; }
                        if (string.Equals(Path.GetFileName(sub), "PrecastQuote", StringComparison.OrdinalIgnoreCase))
                            candidates.Add(sub);
                        else
                            candidates.Add(Path.Combine(sub, "PrecastQuote"));
                    }
                    catch (Exception) { /* vanished */ }
                }
            }
            catch (Exception) { /* no LocalAppData listing */ }

            foreach (string c in candidates)
            {
                string n;
                try { n = NormalizePath(c); } catch (Exception) { continue; }
                // The real install root is never a stray folder, whatever it contains.
                if (string.Equals(n, good, StringComparison.OrdinalIgnoreCase)) continue;
                if (found.ContainsKey(n)) continue;
                if (!Directory.Exists(n)) continue;

                string updateExe = Path.Combine(n, "Update.exe");
                bool hasUpdate = File.Exists(updateExe);
                int appCount = SafeDirs(n, "app-*").Length;
                // A folder counts only if it holds an Update.exe or at least one app-* directory;
                // an empty or unrelated folder is ignored.
                if (!hasUpdate && appCount == 0) continue;
                // Fingerprint is folderWriteTicks|updateExeWriteTicks|appCount, with 0 for a
                // missing Update.exe; e.g. "T1|0|1" becoming "T1|0|2" after a new app-* folder
                // marks that folder as changed.
                found[n] = Directory.GetLastWriteTimeUtc(n).Ticks + "|" +
                           (hasUpdate ? File.GetLastWriteTimeUtc(updateExe).Ticks : 0L) + "|" + appCount;
            }
            return found;
        }

        /// <summary>
        /// The install is complete only if Update.exe — which knows where it installed — and the
        /// derived Squirrel root agree with the value computed before installing, the version
        /// directory exists there, and the uninstall registry entry points at the same root.
        /// </summary>
        private InstallResult VerifyInstalledRoot(Dictionary<string, string> strayBefore, out string notes)
        {
            notes = null;
            // All four checks compare against this single value; the first check that fails
            // returns, and later ones do not run.
            string expectedRoot = InstallRoot();

            // (1) What Update.exe ITSELF logged as the install root.
            string logged = ReadUpdateLogRoot();
            // Without a root line in the log, the install is rejected even if the files exist; the
            // exit code is recorded as 0 because Update.exe succeeded.
            if (logged == null)
                return Fail(Stage.Verify,
                    "Kurulumun hangi klasöre yapıldığı doğrulanamadı (Update.exe günlüğünde kök satırı " +
                    "yok). Uygulama AÇILMADI; ayrıntıları destek ekibine iletin.",
                    "Squirrel-Install.log içinde 'About to install to:' satırı bulunamadı; beklenen kök="
                    + expectedRoot, 0, false);
            if (!SamePath(logged, expectedRoot))
                return Fail(Stage.Verify,
                    "PrecastQuote beklenen klasöre kurulmadı (yanlış kurulum kökü). Uygulama AÇILMADI ve " +
                    "hiçbir klasör silinmedi. Ayrıntıları destek ekibine iletin; yeniden denemeyin.",
                    "Update.exe günlüğü: kök=" + logged + " ; beklenen kök=" + expectedRoot, 0, false);

            string updateTarget = Path.Combine(expectedRoot, "Update.exe");
            string currentExe = Path.Combine(expectedRoot, "PrecastQuote.exe");
            string appExe = Path.Combine(expectedRoot, "app-" + BuildInfo.SquirrelVersion, "PrecastQuote.exe");
            // The stub in the root, the Update.exe beside it and the app-<SquirrelVersion> copy
            // must all exist; this failure alone among the verification failures allows a retry.
            if (!File.Exists(updateTarget) || !File.Exists(currentExe) || !File.Exists(appExe))
            {
                return Fail(Stage.Verify,
                    "Kurulum aracı tamamlandı dediği hâlde uygulama dosyaları bulunamadı. Lütfen " +
                    "\"Tekrar Dene\"yi deneyin; sürerse ayrıntıları destek ekibine iletin.",
                    "Update.exe çıkış kodu 0 ama beklenen dosyalar yok: " + updateTarget + " / "
                    + currentExe + " / " + appExe, 0, true);
            }

            // (2) The Update.exe installed right now, not some other/earlier artifact.
            DateTime updateWrittenUtc = File.GetLastWriteTimeUtc(updateTarget);
            // Allows a two-second margin; e.g. with extraction starting at t=100 s, a write time
            // of 98.5 s passes while 97.9 s is treated as an older file.
            if (updateWrittenUtc < extractStartedUtc.AddSeconds(-2))
                return Fail(Stage.Verify,
                    "PrecastQuote beklenen klasöre kurulmadı (yanlış kurulum kökü). Uygulama AÇILMADI ve " +
                    "hiçbir klasör silinmedi. Ayrıntıları destek ekibine iletin; yeniden denemeyin.",
                    "Beklenen kökteki Update.exe bu kurulumdan DEĞİL (yazım zamanı "
                    + updateWrittenUtc.ToString("o") + " < kurulum başlangıcı "
                    + extractStartedUtc.ToString("o") + "): " + updateTarget, 0, false);

            // (3) The uninstall registry entry Squirrel recorded must exist and use the canonical
            //     quoted root path; it must never point anywhere else.
            string reRoot, reCommand;
            // False when the key or its InstallLocation value is missing; reRoot and reCommand are
            // read only after this succeeds.
            bool hasReg = ReadUninstallEntry(out reRoot, out reCommand);
            if (!hasReg)
                return Fail(Stage.Verify,
                    "Kaldırma kaydı bulunamadı; kurulum tamamlanmış sayılmadı. Uygulama AÇILMADI; " +
                    "ayrıntıları destek ekibine iletin.",
                    "HKCU Uninstall kaydı okunamadı: PrecastQuote", 0, false);
            // The quoted full path of the installed Update.exe; the containment test below lets
            // arguments follow it in UninstallString.
            string expectedCmd = "\"" + Path.Combine(expectedRoot, "Update.exe") + "\"";
            // InstallLocation must equal the root under NormalizePath, and UninstallString must be
            // present and contain the quoted path, compared without regard to case.
            if (!SamePath(reRoot, expectedRoot)
                || reCommand == null
                || reCommand.IndexOf(expectedCmd, StringComparison.OrdinalIgnoreCase) < 0)
            {
                return Fail(Stage.Verify,
                    "PrecastQuote beklenen klasöre kurulmadı (yanlış kurulum kökü). Uygulama AÇILMADI ve " +
                    "hiçbir klasör silinmedi. Ayrıntıları destek ekibine iletin; yeniden denemeyin.",
                    "Kaldırma kaydı: InstallLocation=" + reRoot + " UninstallString=" + reCommand
                    + " ; beklenen kök=" + expectedRoot, 0, false);
            }

            // (4) Stray artifacts are evaluated relative to the PRE-install snapshot — a folder that
            //     existed unchanged before this run is reported as an old leftover, and new or changed
            //     wrong-root-looking folders that appear DURING install are an installer bug: the
            //     install is not accepted and nothing is deleted.
            Dictionary<string, string> strayAfter = SnapshotStrayRoots();
            List<string> introduced = new List<string>();
            List<string> preexisting = new List<string>();
            // A folder counts as pre-existing only if it was in the first snapshot with an
            // identical fingerprint; new folders and changed fingerprints both count as
            // introduced.
            foreach (KeyValuePair<string, string> kv in strayAfter)
            {
                string before;
                if (strayBefore.TryGetValue(kv.Key, out before) && before == kv.Value)
                    preexisting.Add(kv.Key);
                else
                    introduced.Add(kv.Key);
            }

            // Any introduced folder rejects the install and is listed in the detail; nothing is
            // moved or removed.
            if (introduced.Count > 0)
            {
                return Fail(Stage.Verify,
                    "PrecastQuote beklenen klasöre kurulmadı (yanlış kurulum kökü). Uygulama AÇILMADI ve " +
                    "hiçbir klasör silinmedi. Ayrıntıları destek ekibine iletin; yeniden denemeyin.",
                    "Kurulum sırasında yeni/değişmiş artık kök: " + string.Join(" ; ", introduced.ToArray())
                    + " ; beklenen kök=" + expectedRoot, 0, false);
            }

            // Unchanged leftovers do not block success; they are only reported through notes and
            // the log.
            if (preexisting.Count > 0)
            {
                notes = "Not: önceki bir hatalı kurulumdan kalan klasör bulundu ("
                    + string.Join(" ; ", preexisting.ToArray())
                    + "). Bu kurulumu ETKİLEMEDİ ve silinmedi; destek ekibi kenara taşıyacak.";
                log.Log("ESKİ KALINTI (kurulum sonrası DEĞİŞMEDİ, silinmedi): " + string.Join(" ; ", preexisting.ToArray()));
            }

            return null;
        }

        // The three payload file names and their pinned hashes come from the generated build record.
        private static string[] ExpectedNames()
        {
            // Names and their SHA-256 values are parallel arrays, matched by index in
            // ExtractPayload.
            return BuildInfo.PayloadFiles;
        }

        private static string NupkgName()
        {
            // Used both to require this file in the build record and to match the single RELEASES
            // entry by exact, case-sensitive name.
            return "PrecastQuote-1.0.0-rc96-full.nupkg";
        }

        /// <summary>
        /// Cross-checks the generated build record itself (three names, known shapes) and that the
        /// installer's embedded payload contains exactly those three files — no half-complete or
        /// unexpected artifacts.
        /// </summary>
        private static string ValidatePayloadSet()
        {
            string[] names = ExpectedNames();
            string[] hashes = BuildInfo.PayloadSha256;
            // Exactly three names and three hashes are required before any other check; the
            // message reports both counts.
            if (names.Length != 3 || hashes.Length != 3)
            {
                return "Derleme kaydında beklenen 3 yük dosyası yok (" + names.Length + " ad, "
                    + hashes.Length + " özet).";
            }
            List<string> known = new List<string>(names);
            // The three names must be Update.exe, RELEASES and the nupkg; with exactly three
            // entries, a duplicate among them leaves one of the three missing and fails here.
            if (!known.Contains("Update.exe") || !known.Contains("RELEASES") || !known.Contains(NupkgName()))
            {
                return "Derleme kaydındaki yük adları beklenen üçlü değil: " + string.Join(", ", names);
            }
            foreach (string n in names)
            {
                // Each name must be a bare file name with no separator, drive colon, ".." or root,
                // so Path.Combine with the work folder stays inside it.
                if (n.IndexOfAny(new char[] { '\\', '/', ':' }) >= 0 || n.Contains("..")
                    || Path.IsPathRooted(n))
                    return "Güvensiz yük dosya adı: " + n;
            }
            foreach (string h in hashes)
            {
                // Only the length is checked: 64 characters, the hex length of a SHA-256 digest;
                // the content is compared later against the computed hash.
                if (h == null || h.Length != 64)
                    return "Geçersiz SHA-256 kaydı.";
            }

            Assembly asm = Assembly.GetExecutingAssembly();
            List<string> embeddedPayload = new List<string>();
            // Apart from resources with the payload/ prefix, only these three names may be
            // embedded; any other resource fails the check.
            List<string> embeddedExtra = new List<string>(new string[] { "terms.txt", "app.ico", "logo.png" });
            foreach (string res in asm.GetManifestResourceNames())
            {
                // The prefix match is ordinal and case-sensitive, and the stripped remainder is
                // what must match a build-record name.
                if (res.StartsWith("payload/", StringComparison.Ordinal))
                    embeddedPayload.Add(res.Substring("payload/".Length));
                else if (!embeddedExtra.Contains(res))
                    return "Beklenmeyen gömülü kaynak: " + res;
            }
            // The two loops check both directions: nothing is embedded that the record lacks, and
            // nothing in the record is missing from the embedded payload.
            foreach (string e in embeddedPayload)
            {
                if (!known.Contains(e)) return "Beklenmeyen gömülü yük dosyası: " + e;
            }
            foreach (string k in names)
            {
                if (!embeddedPayload.Contains(k)) return "Gömülü yükte eksik dosya: " + k;
            }
            // Catches a count mismatch that the two containment loops alone would not detect.
            if (embeddedPayload.Count != names.Length)
                return "Gömülü yük sayısı (" + embeddedPayload.Count + ") derleme kaydıyla ("
                    + names.Length + ") uyuşmuyor.";
            return null;
        }

        /// <summary>
        /// Cross-checks the extracted RELEASES against the nupkg it references (no delta on this
        /// path): same file name, same byte size as the nupkg, and the nupkg's SHA-1, which is
        /// Squirrel's own algorithm for that entry.
        /// </summary>
        private static string ValidateReleases(string releasesPath, long nupkgSize, string nupkgSha1)
        {
            // Blank and whitespace-only lines are dropped and the rest trimmed; exactly one entry
            // must remain, so a delta line as well makes this fail.
            string[] lines = File.ReadAllLines(releasesPath, Encoding.UTF8);
            List<string> entries = new List<string>();
            foreach (string l in lines) { if (l.Trim().Length > 0) entries.Add(l.Trim()); }
            if (entries.Count != 1)
                return "RELEASES tek satır olmalı (delta yok), bulundu: " + entries.Count;
            string[] parts = entries[0].Split(new char[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length != 3)
                return "RELEASES satırı çözümlenemedi: " + entries[0];
            if (!string.Equals(parts[1], NupkgName(), StringComparison.Ordinal))
                return "RELEASES beklenen paketi göstermiyor: " + parts[1] + " ≠ " + NupkgName();
            long size;
            // The size must parse as a long and equal the byte count written for the nupkg; a
            // non-numeric field fails the same way as a wrong size.
            if (!long.TryParse(parts[2], out size) || size != nupkgSize)
                return "RELEASES boyutu nupkg ile uyuşmuyor: " + parts[2] + " ≠ " + nupkgSize;
            // The SHA-1 is compared without regard to case against the lowercase hex computed
            // during extraction.
            if (!string.Equals(parts[0], nupkgSha1, StringComparison.OrdinalIgnoreCase))
                return "RELEASES SHA-1 değeri nupkg ile uyuşmuyor.";
            return null;
        }

        private InstallResult ExtractPayload(Action<int> onExtractPercent)
        {
            Assembly asm = Assembly.GetExecutingAssembly();
            string[] names = ExpectedNames();
            // Expected hashes are the pinned, generated release record — never derived from the
            // embedded resources themselves.
            string[] hashes = BuildInfo.PayloadSha256;

            // A first pass only sums resource lengths, so progress can be reported as a share of
            // all three files.
            long total = 0;
            for (int i = 0; i < names.Length; i++)
            {
                using (Stream res = asm.GetManifestResourceStream("payload/" + names[i]))
                {
                    // A missing resource fails before anything is written; the second pass below
                    // opens each stream again.
                    if (res == null)
                        return Fail(Stage.Extract, "Kurulum paketi eksik veya bozuk. Kurulum dosyasını " +
                            "yeniden indirin.", "Gömülü kaynak yok: " + names[i], -1, false);
                    total += res.Length;
                }
            }

            long read = 0;
            int lastPct = -1;
            long nupkgSize = 0;
            string nupkgSha1 = null;
            // One 1 MiB buffer is reused for all files; each chunk is written to disk and fed to
            // the hashes in the same iteration.
            byte[] buffer = new byte[1048576];
            for (int i = 0; i < names.Length; i++)
            {
                string target = Path.Combine(workDir, names[i]);
                bool isNupkg = string.Equals(names[i], NupkgName(), StringComparison.Ordinal);
                using (SHA256 sha = SHA256.Create())
                using (SHA1 sha1 = SHA1.Create())
                using (Stream res = asm.GetManifestResourceStream("payload/" + names[i]))
                {
                    long written = 0;
                    try
                    {
                        // CreateNew throws an IOException if the file already exists, which the
                        // catch below reports as a write failure that can be retried.
                        using (FileStream outFs = new FileStream(target, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                        {
                            int n;
                            while ((n = res.Read(buffer, 0, buffer.Length)) > 0)
                            {
                                // Returning mid-file leaves a partial file in the work folder;
                                // Run's finally deletes the whole folder.
                                if (cancelRequested) { return Cancelled(); }
                                outFs.Write(buffer, 0, n);
                                sha.TransformBlock(buffer, 0, n, null, 0);
                                // SHA-1 is fed only for the nupkg, since RELEASES records that
                                // hash for the nupkg alone.
                                if (isNupkg) sha1.TransformBlock(buffer, 0, n, null, 0);
                                written += n;
                                read += n;
                                // Example: 3 MiB read out of 12 MiB in total gives 25; the
                                // callback fires only when the integer value changes, and an empty
                                // payload reports 100.
                                int pct = total == 0 ? 100 : (int)(read * 100 / total);
                                if (pct != lastPct) { lastPct = pct; onExtractPercent(pct); }
                            }
                        }
                    }
                    catch (IOException ioEx)
                    {
                        return Fail(Stage.Extract, "Kurulum dosyaları geçici klasöre yazılamadı. Diskte " +
                            "yeterli boş alan olduğundan ve geçici klasöre yazma izniniz olduğundan emin " +
                            "olup tekrar deneyin.", ioEx.GetType().Name + ": " + ioEx.Message + " (" + target + ")", -1, true);
                    }
                    catch (UnauthorizedAccessException uaEx)
                    {
                        return Fail(Stage.Extract, "Kurulum dosyaları geçici klasöre yazılamadı (erişim " +
                            "engellendi). Güvenlik yazılımınız engelliyor olabilir.",
                            uaEx.GetType().Name + ": " + uaEx.Message + " (" + target + ")", -1, true);
                    }
                    // An empty final block finishes the hash over the bytes already fed; the
                    // digest is compared only after the file is fully written.
                    sha.TransformFinalBlock(new byte[0], 0, 0);
                    // Lowercase hex with the hyphens from BitConverter removed, giving the
                    // 64-character form checked in ValidatePayloadSet.
                    string got = BitConverter.ToString(sha.Hash).Replace("-", "").ToLowerInvariant();
                    if (!string.Equals(got, hashes[i], StringComparison.OrdinalIgnoreCase))
                    {
                        return Fail(Stage.Extract, "Kurulum dosyaları doğrulanamadı (bozuk veya " +
                            "değiştirilmiş olabilir). Hiçbir şey çalıştırılmadı. Kurulum dosyasını resmi " +
                            "kaynaktan yeniden indirin.",
                            "SHA-256 uyuşmuyor: " + names[i] + " beklenen " + hashes[i] + " bulunan " + got, -1, false);
                    }
                    if (isNupkg)
                    {
                        sha1.TransformFinalBlock(new byte[0], 0, 0);
                        nupkgSha1 = BitConverter.ToString(sha1.Hash).Replace("-", "").ToLowerInvariant();
                        // written counts the bytes of this file only, unlike read, which runs
                        // across all files.
                        nupkgSize = written;
                    }
                    log.Log("Çıkarıldı ve doğrulandı: " + names[i]);
                }
            }
            // Identity of what is actually on disk: the engine must be a PE image, and RELEASES must
            // advertise the nupkg's real size and SHA-1.
            byte[] magic = new byte[2];
            // A file shorter than two bytes leaves both bytes zero, so it fails the check below.
            using (FileStream fs = File.OpenRead(Path.Combine(workDir, "Update.exe")))
                if (fs.Read(magic, 0, 2) != 2) magic = new byte[2];
            // 0x4D 0x5A is the "MZ" signature that starts every Windows executable image.
            if (magic[0] != 0x4D || magic[1] != 0x5A)
            {
                return Fail(Stage.Extract, "Kurulum aracı dosyası geçerli bir program değil. Hiçbir " +
                    "şey çalıştırılmadı. Kurulum dosyasını yeniden indirin.",
                    "Update.exe MZ başlığı yok.", -1, false);
            }
            // This must run after the loop, because nupkgSize and nupkgSha1 are only set
            // once the nupkg has been hashed.
            string releasesError = ValidateReleases(Path.Combine(workDir, "RELEASES"), nupkgSize, nupkgSha1);
            if (releasesError != null)
            {
                return Fail(Stage.Extract, "Kurulum paketinin RELEASES kaydı tutarsız. Hiçbir şey " +
                    "çalıştırılmadı. Kurulum dosyasını yeniden indirin.",
                    releasesError, -1, false);
            }
            // Reached only when all three hashes, the executable header and RELEASES have all
            // passed.
            log.Log("RELEASES tutarlı: " + NupkgName() + " " + nupkgSize + " bayt");
            return null;
        }

        private InstallResult RunUpdateExe(string updateExe)
        {
            // --install does NOT pass --setupIcon.
            ProcessStartInfo psi = new ProcessStartInfo(updateExe, "--install . --silent");
            psi.WorkingDirectory = workDir;
            psi.UseShellExecute = false;
            psi.CreateNoWindow = true;
            // Both streams are redirected and appended to one buffer under a lock, because their
            // event handlers can run on different threads.
            psi.RedirectStandardOutput = true;
            psi.RedirectStandardError = true;
            StringBuilder captured = new StringBuilder();
            object capturedSync = new object();
            log.Log("Çalıştırılıyor: Update.exe " + psi.Arguments);

            using (Process process = new Process())
            {
                process.StartInfo = psi;
                process.OutputDataReceived += delegate (object s, DataReceivedEventArgs e)
                    { if (e.Data != null) { lock (capturedSync) { captured.AppendLine(e.Data); } } };
                process.ErrorDataReceived += delegate (object s, DataReceivedEventArgs e)
                    { if (e.Data != null) { lock (capturedSync) { captured.AppendLine(e.Data); } } };
                try { process.Start(); }
                catch (Exception x)
                {
                    return Fail(Stage.Install, "Kurulum aracı başlatılamadı. Güvenlik yazılımınız " +
                        "çalıştırmayı engelliyor olabilir.", x.GetType().Name + ": " + x.Message, -1, true);
                }
                // Asynchronous reading must start after Start and before waiting, or output events
                // would not be raised.
                process.BeginOutputReadLine();
                process.BeginErrorReadLine();
                process.WaitForExit();
                process.WaitForExit();                // drains the async stdout/stderr queue
                int code = process.ExitCode;
                log.Log("Update.exe çıkış kodu: " + code);
                string output;
                // Read under the same lock as the handlers, after the waits, so the text is
                // complete.
                lock (capturedSync) { output = captured.ToString().Trim(); }

                // Read whatever the exit code, so even a successful run leaves Squirrel's last
                // lines in the log.
                string squirrelLog = ReadSquirrelLogTail();
                if (output.Length > 0) log.Log("Update.exe çıktısı:" + Environment.NewLine + output);
                if (squirrelLog.Length > 0) log.Log("Squirrel-Install.log (kuyruk):" + Environment.NewLine + squirrelLog);

                // Only a non-zero exit code fails here; a zero code still has to pass
                // VerifyInstalledRoot.
                if (code != 0)
                {
                    StringBuilder det = new StringBuilder();
                    det.AppendLine("Update.exe çıkış kodu: " + code);
                    // Truncate keeps the end of the text, where the final error lines are, capped
                    // at 1500 characters for output and 2500 for the log.
                    if (output.Length > 0) det.AppendLine("Çıktı: " + Truncate(output, 1500));
                    if (squirrelLog.Length > 0) det.AppendLine("Squirrel günlüğü (kuyruk):" + Environment.NewLine + Truncate(squirrelLog, 2500));
                    return Fail(Stage.Install, "PrecastQuote kurulamadı. Kurulum aracı bir hata bildirdi. " +
                        "\"Tekrar Dene\"yi deneyin; sürerse aşağıdaki ayrıntıları kopyalayıp destek ekibine iletin.",
                        det.ToString().TrimEnd(), code, true);
                }
            }
            return null;
        }

        private string ReadSquirrelLogTail()
        {
            try
            {
                // The fixed name Squirrel-Install.log in the work folder; a missing file or any
                // read error yields an empty string.
                string p = Path.Combine(workDir, "Squirrel-Install.log");
                if (!File.Exists(p)) return string.Empty;
                string[] lines = File.ReadAllLines(p);
                // Keeps at most the last 25 lines; a 10-line log is returned whole, since start is
                // clamped at 0.
                int start = Math.Max(0, lines.Length - 25);
                StringBuilder sb = new StringBuilder();
                for (int i = start; i < lines.Length; i++) sb.AppendLine(lines[i]);
                return sb.ToString().Trim();
            }
            catch (Exception) { return string.Empty; }
        }

        /// <summary>
        /// The summary and detail go to the log together; the returned result carries them apart,
        /// with exit code -1 used for failures that occur before or outside Update.exe.
        /// </summary>
        private InstallResult Fail(Stage stage, string summary, string detail, int exitCode, bool canRetry)
        {
            log.Log("HATA [" + stage + "]: " + summary + " | " + detail);
            InstallResult r = new InstallResult();
            r.Success = false; r.Stage = stage; r.Summary = summary; r.Detail = detail;
            r.ExitCode = exitCode; r.CanRetry = canRetry;
            return r;
        }

        private InstallResult Cancelled()
        {
            log.Log("Kullanıcı kurulumu iptal etti.");
            InstallResult r = new InstallResult();
            // Always reported at the Extract stage, since the flag is only read during and right
            // after extraction; a retry is allowed.
            r.Success = false; r.Cancelled = true; r.Stage = Stage.Extract;
            r.Summary = "Kurulum iptal edildi."; r.Detail = string.Empty; r.CanRetry = true;
            return r;
        }

        private void CleanupWorkDir()
        {
            // Null when RunCore returned before a work folder was created, or when an earlier
            // cleanup has already run.
            if (workDir == null) { return; }
            // Never open or delete the user's installed application tree. The fresh work folder is a
            // sibling created by this process; cleanup simply removes that sibling.
            for (int attempt = 0; attempt < 3; attempt++)
            {
                try
                {
                    // Recursive delete of the work folder only; if it is already gone, the loop
                    // ends at once.
                    if (Directory.Exists(workDir)) { Directory.Delete(workDir, true); }
                    break;
                }
                catch (Exception) { System.Threading.Thread.Sleep(300); }
            }
            // Cleared even when every attempt failed, so later calls do not try that folder again.
            workDir = null;
        }

        private static string Truncate(string text, int max)
        {
            // Keeps the tail, not the head: a 2000-character text with max 1500 returns characters
            // 500 to 1999.
            return text.Length <= max ? text : text.Substring(text.Length - max);
        }

        /// <summary>Launches the installed app through its Update.exe.</summary>
        public static bool LaunchInstalledApp(out string error)
        {
            error = null;
            try
            {
                string updateExe = Path.Combine(InstallRoot(), "Update.exe");
                if (!File.Exists(updateExe)) { error = "Update.exe bulunamadı: " + updateExe; return false; }
                Process.Start(new ProcessStartInfo(updateExe, "--processStart PrecastQuote.exe")
                    { UseShellExecute = false, WorkingDirectory = InstallRoot() });
                return true;
            }
            catch (Exception ex) { error = ex.GetType().Name + ": " + ex.Message; return false; }
        }
    }
}
