/*
 * Writes timestamped diagnostic lines to one log file per run in the user's temp folder, named
 * once at construction from the current time to the second. If the temp folder cannot be resolved,
 * the path stays null and every Log call does nothing. Write failures are swallowed, so logging
 * never stops setup.
 */
using System;
using System.IO;
using System.Text;

namespace PrecastQuote.Setup
{
    // Sade dosya günlüğü. %TEMP%\PrecastQuote-Kurulum-<zaman>.log
    internal sealed class Logger
    {
        private readonly string path;
        /// <summary>
        /// Lock around the append, so calls from several threads each add one whole line at a time.
        /// </summary>
        private readonly object sync = new object();

        public Logger()
        {
            string temp = null;
            try
            {
                temp = Path.GetTempPath();
            }
            catch (Exception)
            {
                temp = null;
            }

            path = String.IsNullOrEmpty(temp)
                ? null
                : Path.Combine(temp, "PrecastQuote-Kurulum-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".log");
        }

        public string FilePath
        {
            get { return path; }
        }

        public void Log(string message)
        {
            if (path == null)
            {
                return;
            }

            try
            {
                lock (sync)
                {
                    File.AppendAllText(path, DateTime.Now.ToString("HH:mm:ss.fff") + "  " + message + Environment.NewLine, Encoding.UTF8);
                }
            }
            catch (Exception)
            {
                // Günlük yalnız tanılama içindir; yazılamazsa kurulum yine de devam eder.
            }
        }
    }
}
