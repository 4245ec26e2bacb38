using System.Collections.ObjectModel;
using Prism.Mvvm;

namespace MELVANOR.Hardware.PLC.Models
{
    /// <summary>
    /// PLC 信号分组（PlcAddrDfn.xml 中的一个 Group 节点，对应一个 DB 块）
    /// PLC signal group (one Group node of PlcAddrDfn.xml, one DB block)
    /// </summary>
    public class SignalGroup : BindableBase
    {
        private string _groupId = string.Empty;
        private int _dbNumber;
        private ObservableCollection<SignalEntry> _signals = new ObservableCollection<SignalEntry>();

        /// <summary>Group ID</summary>
        public string GroupId
        {
            get => _groupId;
            set => SetProperty(ref _groupId, value);
        }

        /// <summary>DB 块号 | DB number</summary>
        public int DBNumber
        {
            get => _dbNumber;
            set => SetProperty(ref _dbNumber, value);
        }

        /// <summary>组内信号 | Signals of the group</summary>
        public ObservableCollection<SignalEntry> Signals
        {
            get => _signals;
            set => SetProperty(ref _signals, value);
        }
    }
}
