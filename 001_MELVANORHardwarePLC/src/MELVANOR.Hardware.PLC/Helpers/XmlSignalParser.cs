/*
 * Loads and saves a point table held in XML, where the root contains Group elements and each Group
 * contains Signal elements. Loading is strict about groups: a missing ID, or a missing or
 * non-integer DBNumber, throws XmlException with the element's line number. It is lenient about
 * signals, turning missing attributes into empty strings and a bad StartAddr into 0. Each signal
 * is stamped with its group's ID and DB number. Saving writes the same shape under a root named
 * Config, so a saved file loads back.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Linq;
using MELVANOR.Hardware.PLC.Abstractions;
using MELVANOR.Hardware.PLC.Models;

// 在 MELVANOR.Hardware.PLC.Helpers 命名空间下创建 XmlSignalParser 类
namespace MELVANOR.Hardware.PLC.Helpers
{
    /// <summary>
    /// PLC 点表 XML 解析辅助类
    /// PLC Point Table XML Parser Helper
    /// </summary>
    public class XmlSignalParser : IXmlSignalParser
    {
        /// <summary>
        /// 从指定 XML 文件路径解析 PLC 点表
        /// Parses the PLC point table from the specified XML file path
        /// </summary>
        /// <param name="filePath">XML 文件路径 | XML file path</param>
        /// <returns>解析后的点表分组列表 | Parsed point table group list</returns>
        public List<SignalGroup> LoadFromFile(string filePath)
        {
            // 1. 文件存在性校验
            if (!File.Exists(filePath))
            {
                // Checking the file up front gives the caller a FileNotFoundException that carries
                // the path.
                throw new FileNotFoundException(
                    $"XML 配置文件不存在 | XML config file not found: {filePath}",
                    filePath);
            }

            XDocument doc;
            // SetLineInfo is required for the IXmlLineInfo casts below. Without it, every reported
            // line number would be 0.
            try
            {
                // 开启行号保留，用于格式错误精准定位
                doc = XDocument.Load(filePath, LoadOptions.SetLineInfo);
            }
            catch (XmlException ex)
            {
                // The parse error is rethrown with a bilingual prefix. The original exception is
                // kept as the inner exception and still carries its own line and position.
                throw new XmlException(
                    $"XML 格式错误 | XML format error: {ex.Message}",
                    ex);
            }

            var groups = new List<SignalGroup>();

            // 2. 遍历解析 Group 分组节点
            var groupElements = doc.Root?.Elements("Group") ?? Enumerable.Empty<XElement>();
            // The root element's name is not checked, and only direct children named Group are
            // read. A document with no groups returns an empty list.
            foreach (var g in groupElements)
            {
                var idAttr = g.Attribute("ID");
                if (idAttr == null)
                {
                    var lineInfo = (IXmlLineInfo)g;
                    throw new XmlException(
                        $"Group 节点缺少 ID 属性 | Group node missing ID attribute. " +
                        $"位置 | Position: Line {lineInfo.LineNumber}");
                }

                var dbNumAttr = g.Attribute("DBNumber");
                if (dbNumAttr == null)
                {
                    var lineInfo = (IXmlLineInfo)g;
                    throw new XmlException(
                        $"Group 节点缺少 DBNumber 属性 | Group node missing DBNumber attribute. " +
                        $"Group ID: {idAttr.Value}, " +
                        $"位置 | Position: Line {lineInfo.LineNumber}");
                }

                // int.TryParse means DBNumber="1" is accepted, while "DB1" throws.
                if (!int.TryParse(dbNumAttr.Value, out var dbNum))
                {
                    var lineInfo = (IXmlLineInfo)g;
                    throw new XmlException(
                        $"Group 节点 DBNumber 属性值无效（非整数）| Group node DBNumber attribute value is invalid (not an integer). " +
                        $"Group ID: {idAttr.Value}, DBNumber: {dbNumAttr.Value}, " +
                        $"位置 | Position: Line {lineInfo.LineNumber}");
                }

                var groupId = idAttr.Value;
                // Signals go into an ObservableCollection, the collection type SignalGroup.Signals
                // takes.
                var signals = new ObservableCollection<SignalEntry>();

                // 3. 遍历解析 Signal 点位节点
                foreach (var s in g.Elements("Signal"))
                {
                    // Missing attributes become empty strings, and a missing or non-numeric
                    // StartAddr becomes 0. Only IndexOrLength is trimmed, so " 4 " loads as "4".
                    var signalEntry = new SignalEntry
                    {
                        Name = s.Attribute("Name")?.Value ?? string.Empty,
                        Type = s.Attribute("Type")?.Value ?? string.Empty,
                        StartAddr = int.TryParse(s.Attribute("StartAddr")?.Value, out var addr)
                            ? addr : 0,
                        IndexOrLength = (s.Attribute("IndexOrLength")?.Value ?? string.Empty).Trim(),
                        Remark = s.Attribute("Remark")?.Value ?? string.Empty,
                        GroupId = groupId,
                        DBNumber = dbNum
                    };

                    signals.Add(signalEntry);
                }

                // 4. 构建分组对象
                var group = new SignalGroup
                {
                    GroupId = groupId,
                    DBNumber = dbNum,
                    Signals = signals
                };

                // Groups keep document order. Duplicate IDs or DB numbers are not detected.
                groups.Add(group);
            }

            return groups;
        }

        /// <summary>
        /// 将 PLC 点表数据序列化为 XML 结构并保存至指定文件
        /// Serializes the PLC point table data into an XML structure and saves it to the specified file
        /// </summary>
        /// <param name="filePath">保存文件路径 | Save file path</param>
        /// <param name="groups">待保存的分组列表 | Group list to be saved</param>
        public void SaveToFile(string filePath, List<SignalGroup> groups)
        {
            // Null group IDs and null signal fields are written as empty attributes. A null groups
            // list, or a group with null Signals, makes the LINQ query throw.
            var doc = new XDocument(
                new XDeclaration("1.0", "utf-8", "yes"),
                new XElement("Config",
                    from @group in groups
                    select new XElement("Group",
                        new XAttribute("ID", @group.GroupId ?? string.Empty),
                        new XAttribute("DBNumber", @group.DBNumber),
                        from signal in @group.Signals
                        select new XElement("Signal",
                            new XAttribute("Name", signal.Name ?? string.Empty),
                            new XAttribute("Type", signal.Type ?? string.Empty),
                            new XAttribute("StartAddr", signal.StartAddr.ToString()),
                            new XAttribute("IndexOrLength", signal.IndexOrLength ?? string.Empty),
                            new XAttribute("Remark", signal.Remark ?? string.Empty)
                        )
                    )
                )
            );

            // Any existing file at filePath is overwritten. IndexOrLength is saved untrimmed, and
            // LoadFromFile trims it when reading back.
            doc.Save(filePath);
        }
    }
}
