using System;
using System.Security.Cryptography;

namespace PrecastQuote.Setup
{
    internal static class BuildInfo
    {
        public const string ProductName = "PrecastQuote"; // must equal Squirrel package id (RELEASES)
        public const string Version = "1.0.0-rc.96";
        /// <summary>
        /// Squirrel form of Version without the dot in the prerelease tag; it must match the
        /// version inside the nupkg file name in PayloadFiles.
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
        /// <summary>
        /// Lowercase hex SHA-256 of the approved terms text.
        /// </summary>
        public const string TermsSha256 = "805d95cd026b32842de5c51145ec57d381d9051bfe42f4fffd9799b6c9d5c5f5";

        public static readonly bool TermsApproved = true;

        // Embedded payload (name, sha256).
        public static readonly string[] PayloadFiles = new string[] { "Update.exe", "PrecastQuote-1.0.0-rc96-full.nupkg", "RELEASES" };
        /// <summary>
        /// Entries pair by index with PayloadFiles, so both arrays must keep the same length and
        /// order when a file is added or removed.
        /// </summary>
        public static readonly string[] PayloadSha256 = new string[] { "aada9a1062410ea1c9e6013932af0df6ad7835c38a8dea48db955c3f41556ace", "831a9080286abfe475641d2439ebdc88aff52f7d59abcd9777a5d5a4c30799f4", "2ea5fee190b7adcb71d3b009422396c4b5aef276b462db47297f8d3e5f2c03cb" };
    }
}
