/*
 * Holds the outcome of one install run: success, failing stage, messages, Update.exe exit code,
 * cancel and retry flags.
 */
namespace PrecastQuote.Setup
{
    internal sealed class InstallResult
    {
        public bool Success;
        public Stage Stage;
        public string Summary;
        public string Detail;
        public int ExitCode;
        public bool Cancelled;
        public bool CanRetry;
        public string Notes;
    }
}
