using System.Collections.ObjectModel;
using Prism.Mvvm;

namespace MELVANOR.Hardware.PLC.Models
{
    /// <summary>
    /// PLC 信号定义条目（PlcAddrDfn.xml 中的一个 Signal 节点）
    /// PLC signal definition entry (one Signal node of PlcAddrDfn.xml)
    /// </summary>
    public class SignalEntry : BindableBase
    {
        /// <summary>
        /// 支持的信号数据类型（与 SignalDataService 的类型名一致）| Supported signal types (as SignalDataService names them)
        /// </summary>
        public static string[] SupportedTypes { get; } = { "bool", "byte", "short", "int", "single", "double", "string" };

        private string _name = string.Empty;
        private string _type = string.Empty;
        private int _startAddr;
        private string _indexOrLength = string.Empty;
        private string _remark = string.Empty;

        /// <summary>信号名称（全局唯一）| Signal name (unique)</summary>
        public string Name
        {
            get => _name;
            set { if (SetProperty(ref _name, value)) RaisePropertyChanged(nameof(ValidationError)); }
        }

        /// <summary>数据类型 | Data type</summary>
        public string Type
        {
            get => _type;
            set { if (SetProperty(ref _type, value)) RaisePropertyChanged(nameof(ValidationError)); }
        }

        /// <summary>DB 块内起始字节地址 | Start byte address in the DB</summary>
        public int StartAddr
        {
            get => _startAddr;
            set { if (SetProperty(ref _startAddr, value)) RaisePropertyChanged(nameof(ValidationError)); }
        }

        /// <summary>bool 为位索引，string 为长度 | Bit index for bool, length for string</summary>
        public string IndexOrLength
        {
            get => _indexOrLength;
            set { if (SetProperty(ref _indexOrLength, value)) RaisePropertyChanged(nameof(ValidationError)); }
        }

        /// <summary>备注 | Remark</summary>
        public string Remark
        {
            get => _remark;
            set => SetProperty(ref _remark, value);
        }

        /// <summary>所属 Group ID | Owning group ID</summary>
        public string GroupId { get; set; } = string.Empty;

        /// <summary>所属 DB 块号 | DB number</summary>
        public int DBNumber { get; set; }

        /// <summary>所属集合（编辑器删除信号用）| Owning collection (used by the editor to delete)</summary>
        public ObservableCollection<SignalEntry> OwnerCollection { get; set; }

        /// <summary>
        /// 字段校验错误，无错误时为空 | Field validation error, empty when valid
        /// </summary>
        public string ValidationError
        {
            get
            {
                if (string.IsNullOrWhiteSpace(Name))
                    return "名称不能为空 | Name is required";
                var type = Type?.ToLowerInvariant();
                if (Array.IndexOf(SupportedTypes, type) < 0)
                    return $"不支持的类型 | Unsupported type: {Type}";
                if (StartAddr < 0)
                    return "起始地址不能为负 | StartAddr must not be negative";
                if (type == "bool" && !(int.TryParse(IndexOrLength, out var bit) && bit >= 0 && bit <= 7))
                    return "bool 的位索引须为 0-7 | Bit index of a bool must be 0-7";
                if (type == "string" && !(int.TryParse(IndexOrLength, out var len) && len >= 1 && len <= 254))
                    return "string 的长度须为 1-254 | Length of a string must be 1-254";
                return string.Empty;
            }
        }
    }
}
