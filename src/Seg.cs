/*
 * Maps short method names to strings: every member is a parameterless static method that returns a
 * literal, so the class holds no state and its members may be called in any order from any thread.
 * Most return their own name; only Cl and SK hold slashes, and a handful hold a JSON text, media
 * type, format or blank. C# names are case-sensitive, so members such as SK, Sk and sK are
 * distinct and return distinct strings.
 */
namespace AIModelStudioWpf
{
    /// <summary>
    /// String table of AccountClient. Each member returns its own name, except those whose use needs
    /// a working value (a path, media type, format or the empty string).
    /// </summary>
    internal static class Seg
    {
        /// <summary>Path prefix of every account action; the action name follows it directly.</summary>
        public static string Cl() { return "/Cl/"; }
        /// <summary>
        /// hy and hZ return their names as written, so Seg.hy() yields the same two-character
        /// string as the literal "hy".
        /// </summary>
        public static string hy() { return "hy"; }
        public static string hZ() { return "hZ"; }
        /// <summary>Path of the config call that names the video and forced models.</summary>
        public static string SK() { return "/SK"; }
        /// <summary>
        /// SK just above returns "/SK" with a leading slash, while Sj here returns only its name.
        /// </summary>
        public static string Sj() { return "Sj"; }
        /// <summary>Media type of the JSON bodies.</summary>
        public static string Sa() { return "application/json"; }
        /// <summary>
        /// Sk, SK and sK differ only in letter case: Sk() gives "Sk", SK() gives "/SK" and sK()
        /// gives "sK", so a rename that changes only the case would pick up another member's value.
        /// </summary>
        public static string Sk() { return "Sk"; }
        public static string SL() { return "SL"; }
        public static string r() { return "r"; }
        public static string Sl() { return "Sl"; }
        public static string G() { return "G"; }
        public static string g() { return "g"; }
        public static string RP() { return "RP"; }
        public static string SM() { return "SM"; }
        /// <summary>Stands in for a blank response body, which is then parsed as JSON.</summary>
        public static string Sm() { return "{}"; }
        /// <summary>
        /// Sm just above returns the two characters {}, which parse as a JSON object with no
        /// members.
        /// </summary>
        public static string SN() { return "SN"; }
        public static string Sn() { return "Sn"; }
        public static string SO() { return "SO"; }
        public static string T() { return "T"; }
        public static string ax() { return "ax"; }
        public static string So() { return "So"; }
        public static string SP() { return "SP"; }
        public static string Sp() { return "Sp"; }
        public static string SQ() { return "SQ"; }
        public static string Sq() { return "Sq"; }
        public static string SR() { return "SR"; }
        public static string Sr() { return "Sr"; }
        public static string SS() { return "SS"; }
        public static string Ss() { return "Ss"; }
        /// <summary>
        /// IB and Ib return their own names; string literals are interned, so repeated calls hand
        /// back the same string instance without allocating.
        /// </summary>
        public static string IB() { return "IB"; }
        public static string Ib() { return "Ib"; }
        /// <summary>The empty value: blank defaults and missing fields read as empty.</summary>
        public static string a() { return ""; }
        /// <summary>
        /// hz here and hZ near the top are separate members that differ only by case.
        /// </summary>
        public static string hz() { return "hz"; }
        public static string IA() { return "IA"; }
        public static string Ia() { return "Ia"; }
        public static string Ij() { return "Ij"; }
        public static string ST() { return "ST"; }
        public static string St() { return "St"; }
        public static string SU() { return "SU"; }
        public static string Su() { return "Su"; }
        public static string SV() { return "SV"; }
        public static string Ih() { return "Ih"; }
        public static string II() { return "II"; }
        public static string Sv() { return "Sv"; }
        public static string SW() { return "SW"; }
        public static string In() { return "In"; }
        /// <summary>The image balance type, as BillingUsageRecordStore names it.</summary>
        public static string EZ() { return "IMAGE"; }
        /// <summary>
        /// EZ just above returns IMAGE in capitals, not its name; its video counterpart is aW
        /// further down.
        /// </summary>
        public static string Iq() { return "Iq"; }
        public static string IN() { return "IN"; }
        public static string Sw() { return "Sw"; }
        public static string SX() { return "SX"; }
        public static string hV() { return "hV"; }
        public static string Sx() { return "Sx"; }
        public static string SY() { return "SY"; }
        public static string IE() { return "IE"; }
        public static string Im() { return "Im"; }
        public static string pM() { return "pM"; }
        public static string Ir() { return "Ir"; }
        public static string Ic() { return "Ic"; }
        public static string Id() { return "Id"; }
        public static string IC() { return "IC"; }
        public static string ID() { return "ID"; }
        /// <summary>The video balance type, as BillingUsageRecordStore names it.</summary>
        public static string aW() { return "VIDEO"; }
        /// <summary>
        /// aW above returns VIDEO, spelled in capitals like EZ's IMAGE, unlike the short names
        /// around it.
        /// </summary>
        public static string Sy() { return "Sy"; }
        public static string SZ() { return "SZ"; }
        public static string Qf() { return "Qf"; }
        public static string Sz() { return "Sz"; }
        public static string sA() { return "sA"; }
        public static string sa() { return "sa"; }
        /// <summary>Content type of an upload whose caller names none.</summary>
        public static string HJ() { return "application/octet-stream"; }
        /// <summary>
        /// HJ above and sC below return the same media type text, and as interned literals the very
        /// same string instance; they are still separate methods, so changing one leaves the other
        /// as it is.
        /// </summary>
        public static string sB() { return "sB"; }
        public static string sb() { return "sb"; }
        /// <summary>Content type of an upload whose caller names none.</summary>
        public static string sC() { return "application/octet-stream"; }
        /// <summary>
        /// sc follows sC but returns only its own lower-case name, not the media type.
        /// </summary>
        public static string sc() { return "sc"; }
        public static string sD() { return "sD"; }
        public static string sd() { return "sd"; }
        public static string sE() { return "sE"; }
        public static string se() { return "se"; }
        public static string cx() { return "cx"; }
        public static string sF() { return "sF"; }
        public static string sf() { return "sf"; }
        public static string sG() { return "sG"; }
        public static string sg() { return "sg"; }
        public static string ar() { return "ar"; }
        public static string sH() { return "sH"; }
        public static string sh() { return "sh"; }
        public static string sI() { return "sI"; }
        public static string si() { return "si"; }
        public static string sJ() { return "sJ"; }
        public static string sj() { return "sj"; }
        public static string sK() { return "sK"; }
        public static string sk() { return "sk"; }
        public static string sL() { return "sL"; }
        public static string pI() { return "pI"; }
        public static string sl() { return "sl"; }
        public static string sM() { return "sM"; }
        public static string sm() { return "sm"; }
        public static string sN() { return "sN"; }
        public static string sn() { return "sn"; }
        public static string pl() { return "pl"; }
        public static string sO() { return "sO"; }
        public static string so() { return "so"; }
        public static string sP() { return "sP"; }
        public static string sp() { return "sp"; }
        /// <summary>
        /// The I-prefixed members from Ie to It return only their own names.
        /// </summary>
        public static string Ie() { return "Ie"; }
        public static string IF() { return "IF"; }
        public static string If() { return "If"; }
        public static string IG() { return "IG"; }
        public static string Ig() { return "Ig"; }
        public static string IH() { return "IH"; }
        public static string Ii() { return "Ii"; }
        public static string IJ() { return "IJ"; }
        public static string IK() { return "IK"; }
        public static string Ik() { return "Ik"; }
        public static string IL() { return "IL"; }
        public static string Il() { return "Il"; }
        public static string IM() { return "IM"; }
        public static string IO() { return "IO"; }
        public static string Io() { return "Io"; }
        public static string IP() { return "IP"; }
        public static string Ip() { return "Ip"; }
        public static string IQ() { return "IQ"; }
        public static string IR() { return "IR"; }
        public static string Is() { return "Is"; }
        public static string IS() { return "IS"; }
        /// <summary>
        /// Ee is the one E-prefixed member that returns its name; EZ and Ez return working values.
        /// </summary>
        public static string Ee() { return "Ee"; }
        public static string IT() { return "IT"; }
        public static string It() { return "It"; }
        /// <summary>Number format of a usage record's cost, as the usage page writes amounts.</summary>
        public static string Ez() { return "0.000#"; }
        /// <summary>
        /// Ez above always writes three decimals and a fourth only when it is not zero, rounding
        /// anything beyond it: 1.5 becomes 1.500 and 1.23456 becomes 1.2346.
        /// </summary>
        public static string eA() { return "eA"; }
        /// <summary>Date format of a usage record's time, as the usage page writes times.</summary>
        public static string eB() { return "yyyy-MM-dd HH:mm:ss"; }
        /// <summary>
        /// eB above writes zero-padded fields on a 24-hour clock (HH); upper-case MM is the month
        /// and lower-case mm the minute, so 9:05:07 in the morning shows as 09:05:07 after the
        /// date.
        /// </summary>
        public static string IU() { return "IU"; }
        public static string Iu() { return "Iu"; }
        public static string IV() { return "IV"; }
        public static string Iv() { return "Iv"; }
        public static string IW() { return "IW"; }
        public static string Iw() { return "Iw"; }
        public static string IX() { return "IX"; }
        public static string Ix() { return "Ix"; }
        public static string IY() { return "IY"; }
        public static string Iy() { return "Iy"; }
        public static string IZ() { return "IZ"; }
        public static string Iz() { return "Iz"; }
        /// <summary>
        /// iA and ia close the table and, like most members, return only their own names.
        /// </summary>
        public static string iA() { return "iA"; }
        public static string ia() { return "ia"; }
    }
}
