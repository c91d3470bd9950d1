namespace AIModelStudioWpf
{
    /// <summary>
    /// Texts of the usage, settings and generator pages. Each returns its own name, and Txt the
    /// id it is given, except where the code needs a value it can work with (marked).
    /// </summary>
    internal static class Tx
    {
        public static string Txt(string id) { return id; }
        // The empty fallback of the SKU boxes and the blank usage figures.
        public static string T65536() { return ""; }
        // The image balance type; BillingUsageRecordStore reads any value but "image" as video.
        public static string T393216() { return "image"; }
        // The video generator name and balance type, compared with "Video" and, ignoring case, "video".
        public static string T327680() { return "Video"; }
        public static string T131072() { return "T131072"; }
        public static string T262144() { return "T262144"; }
        public static string T458752() { return "T458752"; }
        public static string T524288() { return "T524288"; }
        public static string T589824() { return "T589824"; }
        public static string T655360() { return "T655360"; }
        public static string T720896() { return "T720896"; }
        public static string T786432() { return "T786432"; }
        // The detail generator name that session restore and the task checks compare with.
        public static string T917504() { return "Detail"; }
        // The main-image generator name that session restore and the task checks compare with.
        public static string T983040() { return "MainImage"; }
        public static string T65537() { return "T65537"; }
        public static string T65538() { return "T65538"; }
    }
}
