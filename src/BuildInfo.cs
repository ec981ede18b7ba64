/*
 * Holds the fixed build metadata for the setup bootstrapper: product identity, two spellings of
 * the release version, terms-approval details and the embedded payload file names with their
 * expected SHA-256 digests.
 */
using System;

namespace PrecastQuote.Setup
{
    internal static class BuildInfo
    {
        public const string ProductName = "PrecastQuote"; // must equal Squirrel package id (RELEASES)
        public const string Version = "1.0.0-rc.96";
        /// <summary>
        /// Same release as Version but with the prerelease dot removed, which is the spelling used
        /// in the payload package file name below.
        /// </summary>
        public const string SquirrelVersion = "1.0.0-rc96";
        public const string Publisher = "Northwind Building Materials Ltd.";
        public const string SupportEmail = "sales@vendor.example";
        public const string UatOnlyUser = "";
        /// <summary>
        /// Label of the trial button on the installed application's first-run activation screen.
        /// </summary>
        public const string TrialLabel = "Demoyu Başlat";

        public const string TermsVersion = "2026-10-v1";
        public const string TermsApprovalRef = "Kemal’in 19.10.2026 tarihli bildirimi";
        public const string TermsSha256 = "805d95cd026b32842de5c51145ec57d381d9051bfe42f4fffd9799b6c9d5c5f5";

        public static readonly bool TermsApproved = true;

        // Embedded payload (name, sha256).
        public static readonly string[] PayloadFiles = new string[] { "Update.exe", "PrecastQuote-1.0.0-rc96-full.nupkg", "RELEASES" };
        /// <summary>
        /// Parallel to PayloadFiles: entry i is the hex SHA-256 of file i, so both arrays must keep
        /// the same order and length.
        /// </summary>
        public static readonly string[] PayloadSha256 = new string[] { "34b33f7dde45a885c57ba2d463b5b1781d493491e2ad8b556f3286b04f59475f", "03462bcf253753df11580e508dbee94a89d6c6fae1dadd6545a61a7a44abd052", "e9a9c6a0c993540f47b9ec2ede7d4aeae8fad783a549df6a0c6f656b949fdbfc" };
    }
}
