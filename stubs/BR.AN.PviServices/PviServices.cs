// Plain stand-in of B&R PVI (BR.AN.PviServices), the device SDK that talks to the tube's B&R PLC.
// Service -> Cpu -> Variable as the callers use them. A CPU's variables are kept as one small text file per variable
// in a folder named by the CPU's TCP/IP address (temp folder), so that every process that connects to the same
// address (the Comet host, the 007 demo, a test playing the PLC) sees the same values; a connected variable polls
// its file and raises ValueChanged when the value differs. Values are the invariant-culture text of the PLC value.
using System.Globalization;

namespace BR.AN.PviServices
{
    public delegate void PviEventHandler(object sender, PviEventArgs e);

    public delegate void VariableEventHandler(object sender, VariableEventArgs e);

    public class PviEventArgs : EventArgs
    {
        public PviEventArgs(string name) => Name = name;

        public string Name { get; }
    }

    public class VariableEventArgs : PviEventArgs
    {
        public VariableEventArgs(string name) : base(name) { }
    }

    public enum DeviceType
    {
        None,
        TcpIp
    }

    public class TcpIpSettings
    {
        public string DestinationIpAddress { get; set; } = "";
        public int DestinationPort { get; set; }
        public int SourcePort { get; set; }
        public int SourceStation { get; set; }
    }

    public class Connection
    {
        public DeviceType DeviceType { get; set; }
        public TcpIpSettings TcpIp { get; } = new TcpIpSettings();
    }

    public class Service : IDisposable
    {
        public Service(string name) { Name = name; }

        public string Name { get; }
        public bool IsConnected { get; private set; }
        public int ErrorCode { get; private set; }

        public event PviEventHandler? Connected;
        public event PviEventHandler? Error;

        public void Connect()
        {
            IsConnected = true;
            ErrorCode = 0;
            ThreadPool.QueueUserWorkItem(_ => Connected?.Invoke(this, new PviEventArgs(Name)));
        }

        public void Disconnect() => IsConnected = false;

        public string GetErrorText(int errorCode) => errorCode switch
        {
            0 => "",
            4808 => "Connection to the device is not possible (no TCP/IP destination)",
            _ => $"PVI error {errorCode}"
        };

        internal void RaiseError(int errorCode, string name)
        {
            ErrorCode = errorCode;
            Error?.Invoke(this, new PviEventArgs(name));
        }

        public void Dispose() => Disconnect();
    }

    public class Cpu : IDisposable
    {
        public Cpu(Service service, string name)
        {
            Service = service ?? throw new ArgumentNullException(nameof(service));
            Name = name;
        }

        public Service Service { get; }
        public string Name { get; }
        public Connection Connection { get; } = new Connection();
        public bool IsConnected { get; private set; }

        // 变量存放目录（按 CPU 的 TCP/IP 地址区分）| variable folder of this CPU, by its TCP/IP address
        internal string? StorePath { get; private set; }

        public event PviEventHandler? Connected;

        public void Connect()
        {
            var tcp = Connection.TcpIp;
            if (!Service.IsConnected || Connection.DeviceType != DeviceType.TcpIp || string.IsNullOrWhiteSpace(tcp.DestinationIpAddress) || tcp.DestinationPort <= 0)
            {
                ThreadPool.QueueUserWorkItem(_ => Service.RaiseError(4808, Name));
                return;
            }

            StorePath = Path.Combine(Path.GetTempPath(), "BR.AN.PviServices", $"{tcp.DestinationIpAddress}_{tcp.DestinationPort}");
            Directory.CreateDirectory(StorePath);
            IsConnected = true;
            ThreadPool.QueueUserWorkItem(_ => Connected?.Invoke(this, new PviEventArgs(Name)));
        }

        public DateTime ReadDateTime()
        {
            if (!IsConnected) throw new InvalidOperationException("CPU not connected");
            return DateTime.Now;
        }

        public void Disconnect() => IsConnected = false;

        public void Dispose() => Disconnect();
    }

    public class Variable : IDisposable
    {
        private const int PollIntervalMs = 50;
        private readonly Cpu _cpu;
        private Timer? _pollTimer;
        private string? _lastRead;

        public Variable(Cpu cpu, string name)
        {
            _cpu = cpu ?? throw new ArgumentNullException(nameof(cpu));
            Name = name;
        }

        public string Name { get; }
        public bool Active { get; set; }
        public bool IsConnected { get; private set; }

        /// <summary>变量值（PLC 值的文本）| value (text of the PLC value); assign, then WriteValue()</summary>
        public object Value { get; set; } = "0";

        public event VariableEventHandler? ValueChanged;

        private string FilePath => Path.Combine(_cpu.StorePath ?? throw new InvalidOperationException("CPU not connected"), Name);

        public void Connect()
        {
            if (!_cpu.IsConnected) throw new InvalidOperationException($"CPU '{_cpu.Name}' not connected");
            IsConnected = true;
            Value = ReadFile() ?? "0";
            _lastRead = null;   // 首次轮询引发一次 ValueChanged | the first poll raises ValueChanged once
            _pollTimer = new Timer(_ => Poll(), null, 0, PollIntervalMs);
        }

        public void WriteValue()
        {
            if (!IsConnected) throw new InvalidOperationException($"Variable '{Name}' not connected");
            var text = Convert.ToString(Value, CultureInfo.InvariantCulture) ?? "";
            var tmp = FilePath + "." + Environment.ProcessId + "." + Environment.CurrentManagedThreadId + ".tmp";
            File.WriteAllText(tmp, text);
            for (var attempt = 1; ; attempt++)
            {
                try
                {
                    File.Move(tmp, FilePath, true);
                    return;
                }
                catch (IOException) when (attempt < 20)
                {
                    Thread.Sleep(5);   // 另一进程正在读取（Windows）| another process is reading it (Windows)
                }
            }
        }

        private void Poll()
        {
            if (!IsConnected || !Active) return;
            var text = ReadFile();
            if (text == null) return;
            lock (this)
            {
                if (text == _lastRead) return;
                _lastRead = text;
                Value = text;
            }
            ValueChanged?.Invoke(this, new VariableEventArgs(Name));
        }

        private string? ReadFile()
        {
            try
            {
                return File.Exists(FilePath) ? File.ReadAllText(FilePath) : "0";
            }
            catch (IOException)
            {
                return null;
            }
        }

        public void Disconnect()
        {
            IsConnected = false;
            _pollTimer?.Dispose();
            _pollTimer = null;
        }

        public void Dispose() => Disconnect();
    }
}
