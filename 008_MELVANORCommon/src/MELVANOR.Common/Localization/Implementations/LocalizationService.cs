/*
 * Looks up localized text across named resource managers in the order they were registered, and
 * returns the first match for the current UI culture. A lock on the source list keeps registration
 * and lookup from overlapping.
 */
using System.Globalization;
using System.Resources;
using MELVANOR.Common.Localization.Interfaces;

namespace MELVANOR.Common.Localization.Implementations
{
    /// <summary>
    /// 多语言服务：按注册顺序在各模块资源中查找
    /// </summary>
    public class LocalizationService : ILocalizationService
    {
        private readonly List<(string Name, ResourceManager Manager)> _sources = new();

        public void RegisterResourceSource(string sourceName, ResourceManager resourceManager)
        {
            lock (_sources)
            {
                // Registering a name again replaces the old entry and moves it to the end of the
                // search order.
                _sources.RemoveAll(s => s.Name == sourceName);
                _sources.Add((sourceName, resourceManager));
            }
        }

        public string? GetString(string key)
        {
            lock (_sources)
            {
                foreach (var (_, manager) in _sources)
                {
                    try
                    {
                        var value = manager.GetString(key, CultureInfo.CurrentUICulture);
                        if (value != null) return value;
                    }
                    catch (MissingManifestResourceException)
                    {
                        // 该模块未嵌入资源，继续查找下一个
                    }
                }
            }
            // Null when no registered source holds the key.
            return null;
        }
    }
}
