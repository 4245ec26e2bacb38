using MELVANOR.Common.Localization.Interfaces;

namespace MELVANOR.Hardware.RaySource.Services
{
    /// <summary>
    /// 设备状态码 → 本地化文本（状态码表同 RaySourceTest 演示程序）
    /// Device status code → localized text (code tables as in the RaySourceTest demo)
    /// </summary>
    public static class StatusCodeMapper
    {
        public static string MapWarmUpStatus(string? code, ILocalizationService localization) => Map("WarmUp", code, localization, "1", "2", "3", "33");

        public static string MapVacuumStatus(string? code, ILocalizationService localization) => Map("Vacuum", code, localization, "1", "2", "22", "30", "40");

        public static string MapStartUpStatus(string? code, ILocalizationService localization) => Map("StartUp", code, localization, "1", "2", "3");

        public static string MapAutoCenterStatus(string? code, ILocalizationService localization) => Map("AutoCenter", code, localization, "1", "2", "3");

        public static string MapFilamentAdjustStatus(string? code, ILocalizationService localization) => Map("FilamentAdjust", code, localization, "1", "2", "3", "33");

        /// <summary>功率模式：1 = 微焦点，2 = 大功率 | power mode: 1 = micro focus, 2 = high power</summary>
        public static string MapPowerMode(string? code, ILocalizationService localization) => Map("PowerMode", code, localization, "1", "2");

        /// <summary>TXI：0 = 关闭，1 = 开启 | TXI: 0 = off, 1 = on</summary>
        public static string MapTxiStatus(string? code, ILocalizationService localization) => Map("Txi", code, localization, "0", "1");

        /// <summary>
        /// 无状态码显示 "--"；"0" 为初始状态（TXI 除外）；未知码显示 "未知状态"
        /// no code shows "--"; "0" is the initial state (except TXI); an unknown code shows "unknown"
        /// </summary>
        private static string Map(string kind, string? code, ILocalizationService localization, params string[] knownCodes)
        {
            if (string.IsNullOrWhiteSpace(code)) return "--";
            code = code.Trim();

            string key;
            if (Array.IndexOf(knownCodes, code) >= 0) key = $"RaySource_{kind}_{code}";
            else if (code == "0") key = "RaySource_Status_Initial";
            else key = "RaySource_Status_Unknown";

            return localization.GetString(key) ?? key;
        }
    }
}
