using System.Resources;

namespace MELVANOR.Common.Localization.Interfaces
{
    /// <summary>
    /// 多语言服务接口：各模块注册自己的资源，按键查找字符串
    /// </summary>
    public interface ILocalizationService
    {
        /// <summary>
        /// 注册资源来源（模块名 + 资源管理器）
        /// </summary>
        void RegisterResourceSource(string sourceName, ResourceManager resourceManager);

        /// <summary>
        /// 按键获取当前界面语言的字符串，找不到时返回 null
        /// </summary>
        string? GetString(string key);
    }
}
