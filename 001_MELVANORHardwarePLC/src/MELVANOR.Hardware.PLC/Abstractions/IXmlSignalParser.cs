using System.Collections.Generic;
using MELVANOR.Hardware.PLC.Models;

namespace MELVANOR.Hardware.PLC.Abstractions
{
    /// <summary>
    /// XML 信号解析器接口，负责读取写入从站 XML 文件
    /// </summary>
    public interface IXmlSignalParser
    {
        /// <summary>
        /// 从文件加载信号链表（按 Signal_Group 索引）
        /// </summary>
        List<SignalGroup> LoadFromFile(string filePath);

        /// <summary>
        /// 保存信号链表到文件
        /// </summary>
        void SaveToFile(string filePath, List<SignalGroup> groups);
    }
}
