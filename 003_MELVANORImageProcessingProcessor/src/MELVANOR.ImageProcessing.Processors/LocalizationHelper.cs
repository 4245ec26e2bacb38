using System.Globalization;
using System.Resources;

namespace MELVANOR.ImageProcessing.Processors;

/// <summary>
/// 本地化辅助类 - 从XP.Common的Resources中获取字符串
/// </summary>
public static class LocalizationHelper
{
    /// <summary>
    /// 资源管理器实例（从XP.Common的Resources中获取）
    /// </summary>
    private static ResourceManager? _resourceManager;

    /// <summary>
    /// 获取资源管理器
    /// </summary>
    private static ResourceManager ResourceManager
    {
        get
        {
            if (_resourceManager == null)
            {
                // 使用XP.Common中的Resources作为资源源
                _resourceManager = new ResourceManager(
                    "MELVANOR.Common.Resources.Resources",
                    typeof(MELVANOR.Common.Resources.Resources).Assembly);
            }
            return _resourceManager;
        }
    }

    /// <summary>
    /// 根据键获取本地化字符串
    /// </summary>
    /// <param name="key">资源键</param>
    /// <returns>本地化后的字符串</returns>
    public static string GetString(string key)
    {
        try
        {
            // 使用当前UI文化（由XP.Common统一管理）
            var value = ResourceManager.GetString(key, CultureInfo.CurrentUICulture);
            return value ?? key;
        }
        catch
        {
            return key;
        }
    }
}
