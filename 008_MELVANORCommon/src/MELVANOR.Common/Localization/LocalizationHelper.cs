/*
 * Static lookup through the service passed to Initialize. Before Initialize runs, or for a missing
 * key, Get returns the key itself and formats any arguments into it.
 */
using MELVANOR.Common.Localization.Interfaces;

namespace MELVANOR.Common.Localization
{
    /// <summary>
    /// 静态多语言帮助类（供无法注入服务的代码使用），找不到键时返回键本身
    /// </summary>
    public static class LocalizationHelper
    {
        private static ILocalizationService? _service;

        public static void Initialize(ILocalizationService service) => _service = service;

        public static string Get(string key) => _service?.GetString(key) ?? key;

        public static string Get(string key, params object[] args) => string.Format(Get(key), args);
    }
}
