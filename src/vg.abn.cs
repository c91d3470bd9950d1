namespace vg
{
    /// <summary>
    /// The window's string table. Each member returns its own name, except where the code needs
    /// a value it can work with (marked).
    /// </summary>
    internal static class abn
    {
        // The updater exe that ConfirmStartupUpdateAsync looks for; LaunchUpdater starts "updater.exe".
        public static string Bf() { return "updater.exe"; }
        // The running version sent to UpdateClient.CheckAsync and the account calls: MainWindow.AppVersion.
        public static string Rw() { return AIModelStudioWpf.MainWindow.AppVersion; }
        public static string RX() { return "RX"; }
        public static string RZ() { return "RZ"; }
        // The empty fallback of text boxes, paths and fields.
        public static string a() { return ""; }
        public static string Rz() { return "Rz"; }
        public static string rA() { return "rA"; }
        public static string ra() { return "ra"; }
        public static string rb() { return "rb"; }
        public static string rB() { return "rB"; }
        public static string rC() { return "rC"; }
        public static string rc() { return "rc"; }
        public static string rd() { return "rd"; }
        public static string rD() { return "rD"; }
        public static string Ry() { return "Ry"; }
        public static string Rx() { return "Rx"; }
        public static string RY() { return "RY"; }
        public static string df() { return "df"; }
        public static string EZ() { return "EZ"; }
        public static string ci() { return "ci"; }
        public static string re() { return "re"; }
        // A Guid format, as the other Guid ids of the code.
        public static string BB() { return "N"; }
        public static string rF() { return "rF"; }
        public static string hV() { return "hV"; }
        // The balance type of the video script and grid charges; CurrentBalance compares it with "video".
        public static string aW() { return "video"; }
        public static string uX() { return "uX"; }
        public static string ux() { return "ux"; }
        public static string FT() { return "FT"; }
        public static string uW() { return "uW"; }
        public static string FS() { return "FS"; }
        public static string uw() { return "uw"; }
        public static string uZ() { return "uZ"; }
        public static string uz() { return "uz"; }
        public static string VA() { return "VA"; }
        public static string Va() { return "Va"; }
        public static string uY() { return "uY"; }
        public static string uy() { return "uy"; }
        // A status of the video card's rows, which TaskProgressCard compares with its own texts.
        public static string Fq() { return "生成中..."; }
        public static string VB() { return "VB"; }
        // A status of the video card's rows, which TaskProgressCard compares with its own texts.
        public static string hL() { return "生成成功"; }
        public static string Vb() { return "Vb"; }
        public static string VC() { return "VC"; }
        // A status of the video card's rows, which TaskProgressCard compares with its own texts.
        public static string gC() { return "生成失败"; }
        public static string Vc() { return "Vc"; }
        public static string VD() { return "VD"; }
        public static string Vd() { return "Vd"; }
        public static string VE() { return "VE"; }
        public static string Ve() { return "Ve"; }
        public static string rQ() { return "rQ"; }
        public static string dr() { return "dr"; }
        // A status of the video card's rows, which TaskProgressCard compares with its own texts.
        public static string Gz() { return "提交成功..."; }
        public static string VF() { return "VF"; }
        public static string Vf() { return "Vf"; }
        public static string Ct() { return "Ct"; }
        public static string CU() { return "CU"; }
        public static string Cu() { return "Cu"; }
        public static string CV() { return "CV"; }
        public static string Cv() { return "Cv"; }
        // The default video ratio item, which ClearVideoInputs selects as "9:16 竖屏".
        public static string bB() { return "9:16 竖屏"; }
        public static string CW() { return "CW"; }
        public static string Cw() { return "Cw"; }
        public static string CX() { return "CX"; }
        public static string Cx() { return "Cx"; }
        // The default video resolution item, which ClearVideoInputs selects and SubmitVideoAsync prices as "720P".
        public static string CY() { return "720P"; }
        public static string bd() { return "bd"; }
        public static string Cy() { return "Cy"; }
        public static string CZ() { return "CZ"; }
        public static string Cz() { return "Cz"; }
        public static string cA() { return "cA"; }
        public static string aA() { return "aA"; }
        public static string ca() { return "ca"; }
        public static string cB() { return "cB"; }
        public static string cb() { return "cb"; }
        public static string cC() { return "cC"; }
        public static string cc() { return "cc"; }
        public static string cD() { return "cD"; }
        public static string cd() { return "cd"; }
        public static string cE() { return "cE"; }
        public static string ce() { return "ce"; }
        public static string cF() { return "cF"; }
        public static string cf() { return "cf"; }
        public static string cG() { return "cG"; }
        public static string cg() { return "cg"; }
        public static string cH() { return "cH"; }
        public static string ch() { return "ch"; }
        // A date format in a file name, as the other file names of the code.
        public static string cI() { return "yyyyMMdd_HHmmss"; }
        // The extension of the jpg reference file.
        public static string cJ() { return ".jpg"; }
        public static string cj() { return "cj"; }
        public static string cK() { return "cK"; }
        public static string ck() { return "ck"; }
        public static string c() { return "c"; }
        public static string cL() { return "cL"; }
        public static string cl() { return "cl"; }
        public static string cM() { return "cM"; }
        public static string cm() { return "cm"; }
        public static string cN() { return "cN"; }
        public static string ax() { return "ax"; }
        public static string cn() { return "cn"; }
        public static string cO() { return "cO"; }
        public static string CB() { return "CB"; }
        // The letter size mode, which IsDetailLetterSize must recognise.
        public static string co() { return "S"; }
        // Joins the detail colours that RestoreDetailColors splits on '/'.
        public static string Cl() { return "/"; }
        // The model generator name that session restore and the generator checks compare with.
        public static string z() { return "Model"; }
        public static string aa() { return "aa"; }
        public static string aB() { return "aB"; }
        public static string ab() { return "ab"; }
        public static string aC() { return "aC"; }
        public static string ac() { return "ac"; }
        public static string aD() { return "aD"; }
        public static string ad() { return "ad"; }
        public static string aE() { return "aE"; }
        public static string ae() { return "ae"; }
        public static string aF() { return "aF"; }
        public static string af() { return "af"; }
        public static string aG() { return "aG"; }
        public static string ag() { return "ag"; }
        public static string aH() { return "aH"; }
        public static string ah() { return "ah"; }
        public static string aI() { return "aI"; }
        public static string ai() { return "ai"; }
        public static string t() { return "t"; }
    }
}
