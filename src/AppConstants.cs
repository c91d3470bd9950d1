// String table of log areas and formats. Each member holds its own name, except the timestamp
// format, which DateTime.ToString must read as a format (GUIDE.md, hidden strings).
namespace AIModelStudioWpf
{
    internal static class AppConstants
    {
        public const string LogAreaAI = "LogAreaAI";
        public const string LogTimestampFormat = "yyyyMMdd_HHmmss";
    }
}

