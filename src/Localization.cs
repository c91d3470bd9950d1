/*
 * Holds the usage and recharge page texts as string constants: usage-query labels, rate-table
 * cells, recharge and QR entries, and icon path data. Being const, each value is compiled into the
 * code that reads it, so a change here takes effect only once that code is rebuilt.
 */
namespace AIModelStudioWpf
{
    /// <summary>
    /// Texts of the usage and recharge pages. Each holds its own name, except where the code
    /// needs a value it can work with (marked). Inside this namespace it takes the place of
    /// System.Windows.Localization.
    /// </summary>
    internal static class Localization
    {
        /// <summary>
        /// Each usage key equals its own name, so no two keys are equal, and any comparison or
        /// lookup made with them tells them apart.
        /// </summary>
        public const string UsageKeyIcon = "UsageKeyIcon";
        public const string UsageKeyKind = "UsageKeyKind";
        public const string UsageKeyOptionToken = "UsageKeyOptionToken";
        // The video key item, which the usage page compares with Tx.Txt(UiText.VideoKeyType).
        public const string UsageKeyOptionSession = UiText.VideoKeyType;
        public const string UsageClickQuery = "UsageClickQuery";
        public const string UsageTokenIcon = "UsageTokenIcon";
        public const string UsageTokenName = "UsageTokenName";
        public const string UsageTotalIcon = "UsageTotalIcon";
        public const string UsageTotalCall = "UsageTotalCall";
        public const string UsageBalanceIcon = "UsageBalanceIcon";
        public const string UsageRemain = "UsageRemain";
        public const string UsageUsedIcon = "UsageUsedIcon";
        public const string UsageUsed = "UsageUsed";
        public const string UsageModelName = "UsageModelName";
        public const string UsageCount = "UsageCount";
        public const string UsageQuota = "UsageQuota";
        public const string UsageCost = "UsageCost";
        public const string UsageTime = "UsageTime";
        public const string UsageNotQueried = "UsageNotQueried";
        public const string UsageQuery = "UsageQuery";
        public const string UsagePageInitial = "UsagePageInitial";
        public const string UsagePrevious = "UsagePrevious";
        public const string UsageNext = "UsageNext";
        public const string UsageInitialHint = "UsageInitialHint";
        public const string WechatScanHint = "WechatScanHint";
        public const string RechargeGuarantee = "RechargeGuarantee";
        /// <summary>
        /// The rate-table keys come in sets that differ only in a numeric suffix, and each value is
        /// its own name, so every set stays a separate key. Together with RatioDefaultGroup and
        /// RatioGroup5, they form the rate-table group and price entries.
        /// </summary>
        public const string RatioModelName = "RatioModelName";
        public const string RatioGroup = "RatioGroup";
        public const string RatioGroupRatio = "RatioGroupRatio";
        public const string RatioInputPrice = "RatioInputPrice";
        public const string RatioOutputPrice = "RatioOutputPrice";
        public const string RatioCallPrice = "RatioCallPrice";
        public const string RatioModel13F5F11 = "RatioModel13F5F11";
        public const string RatioDefaultGroup = "RatioDefaultGroup";
        public const string RatioGroupRatio1 = "RatioGroupRatio1";
        public const string RatioInputPrice1 = "RatioInputPrice1";
        public const string RatioOutputPrice1 = "RatioOutputPrice1";
        public const string RatioCallPrice1 = "RatioCallPrice1";
        public const string RatioModel36F5F18 = "RatioModel36F5F18";
        public const string RatioGroupRatio2 = "RatioGroupRatio2";
        public const string RatioInputPrice2 = "RatioInputPrice2";
        public const string RatioOutputPrice2 = "RatioOutputPrice2";
        public const string RatioCallPrice2 = "RatioCallPrice2";
        /// <summary>
        /// The set with suffix 3, like the set with suffix 4, carries only a group ratio and a call
        /// price, with no input or output price keys. The unnumbered set and the sets ending 1, 2
        /// and 5 carry all four.
        /// </summary>
        public const string RatioModel36F0F18 = "RatioModel36F0F18";
        public const string RatioGroupRatio3 = "RatioGroupRatio3";
        public const string RatioCallPrice3 = "RatioCallPrice3";
        public const string RatioModel36F5F28 = "RatioModel36F5F28";
        public const string RatioGroupRatio4 = "RatioGroupRatio4";
        public const string RatioCallPrice4 = "RatioCallPrice4";
        public const string RatioModelSora = "RatioModelSora";
        public const string RatioGroup5 = "RatioGroup5";
        public const string RatioGroupRatio5 = "RatioGroupRatio5";
        public const string RatioInputPrice5 = "RatioInputPrice5";
        public const string RatioOutputPrice5 = "RatioOutputPrice5";
        public const string RatioCallPrice5 = "RatioCallPrice5";
        // Icon path data goes through Geometry.Parse, so these hold the plainest path that parses.
        public const string IconPersonBody = "M0,0";
        public const string IconSquareLines = "M0,0";
        public const string IconRecord = "M0,0";
        public const string IconBadge = "M0,0";
        public const string IconCameraLens = "M0,0";
        public const string IconShield = "M0,0";
        public const string IconShieldCheck = "M0,0";
        /// <summary>
        /// These two are not path data; like the text keys, each holds its own name.
        /// </summary>
        public const string RechargeQrResource = "RechargeQrResource";
        public const string RechargeQrMark = "RechargeQrMark";
        /// <summary>
        /// Holds its own name, not a dash character.
        /// </summary>
        public const string UsageDash = "UsageDash";
        /// <summary>
        /// The five usage-page icons match the seven above, so all twelve Icon constants hold the
        /// same single move-to.
        /// </summary>
        public const string IconUsageUserBody = "M0,0";
        public const string IconUsageChatLeft = "M0,0";
        public const string IconUsageChatRight = "M0,0";
        public const string IconUsageChatBottom = "M0,0";
        public const string IconUsageWallet = "M0,0";
    }
}
