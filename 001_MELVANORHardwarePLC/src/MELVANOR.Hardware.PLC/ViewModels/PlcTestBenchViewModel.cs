/*
 * Backs a PLC test bench screen: it fills the connection fields from configuration, connects
 * through a PlcService it creates over the injected client, and runs typed single-point reads,
 * writes and Bool toggles, raw byte reads shown as hex, and a 250 ms timer that re-reads one
 * point. Each result and error becomes a timestamped LogEntry rather than an exception reaching
 * the view. Setters of inputs the commands depend on call RefreshCommandStates, and the service's
 * IsConnected and StatusText changes are forwarded as this object's own notifications. Button
 * availability therefore follows both user input and connection state. Cleanup ends the lifetime
 * by stopping the timer, cancelling and disposing the token source, and disposing the service.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Threading;
using Prism.Commands;
using Prism.Mvvm;
using MELVANOR.Common.Logging.Interfaces;
using MELVANOR.Hardware.Plc.Abstractions;
using MELVANOR.Hardware.Plc.Exceptions;
using MELVANOR.Hardware.Plc.Services;
using MELVANOR.Hardware.PLC.Configs;
using MELVANOR.Hardware.PLC.Helpers;

namespace MELVANOR.Hardware.PLC.ViewModels
{
    /// <summary>
    /// PLC 通用测试台主 ViewModel | Main ViewModel for PLC generic test bench
    /// </summary>
    public class PlcTestBenchViewModel : BindableBase
    {
        // ===== 私有字段依赖注入 | Private Dependency Fields =====
        private readonly PlcService _plcService;
        /// <summary>
        /// Used directly only by BatchReadAsync for raw byte reads; typed reads and writes go
        /// through _plcService, which is built over this same client.
        /// </summary>
        private readonly IPlcClient _plcClient;
        private readonly ConfigLoader _configLoader;
        private readonly ILoggerService _logger;
        private CancellationTokenSource _cts;
        /// <summary>
        /// Ticks every 250 ms while continuous reading is on; it is started by StartContinuousRead
        /// and stopped only through StopContinuousRead.
        /// </summary>
        private DispatcherTimer _continuousReadTimer;

        // ===== 状态字段 | State Fields =====
        private bool _isConnecting;
        private string _pointAddress;
        /// <summary>
        /// Must be one of the DataTypes strings, because the read, write and conversion switches
        /// compare these exact, case-sensitive names; the default "Int" makes a fresh bench read
        /// and write 32-bit integers.
        /// </summary>
        private string _selectedDataType = "Int";
        private string _readResult;
        private string _writeValue;
        /// <summary>
        /// Length passed, cast to ushort, to the string read and write calls; it only matters when
        /// the selected type is "String".
        /// </summary>
        private int _stringLength = 10;
        private bool _isContinuousReading;
        private string _batchAddress;
        private string _batchLength;
        private string _hexViewerContent;

        // ===== 数据类型列表 | Data Types List =====
        private readonly string[] _dataTypes = { "Bool", "Byte", "Short", "Int", "Float", "Double", "String" };

        /// <summary>
        /// Exposes the same names the switches below rely on. A name added here also needs a case
        /// in ReadPointAsync, WritePointAsync, ConvertToType and ContinuousReadTickAsync. Without
        /// one, reads throw InvalidOperationException and ConvertToType returns null, so a write
        /// stops before reaching the PLC.
        /// </summary>
        public string[] DataTypes => _dataTypes;

        // ===== 连接配置属性 | Connection Configuration Properties =====
        private string _ipAddress = "127.0.0.1";
        /// <summary>
        /// These initial values are the same ones LoadConfig falls back to when loading fails, so
        /// the bench shows identical settings with or without a loaded configuration.
        /// </summary>
        private int _port = 502;
        private short _rack = 0;
        private short _slot = 1;
        private PlcType _selectedPlcType = PlcType.S1200;

        /// <summary>
        /// IP 地址 | IP Address
        /// </summary>
        public string IpAddress
        {
            get => _ipAddress;
            set => SetProperty(ref _ipAddress, value);
        }

        /// <summary>
        /// 端口号 | Port Number
        /// </summary>
        public int Port
        {
            get => _port;
            set => SetProperty(ref _port, value);
        }

        /// <summary>
        /// Rack 号 | Rack Number
        /// </summary>
        public short Rack
        {
            get => _rack;
            set => SetProperty(ref _rack, value);
        }

        /// <summary>
        /// Slot 号 | Slot Number
        /// </summary>
        public short Slot
        {
            get => _slot;
            set => SetProperty(ref _slot, value);
        }

        /// <summary>
        /// PLC 类型 | PLC Type
        /// </summary>
        public PlcType SelectedPlcType
        {
            get => _selectedPlcType;
            set => SetProperty(ref _selectedPlcType, value);
        }

        /// <summary>
        /// PLC 类型列表 | PLC Types List
        /// </summary>
        public PlcType[] PlcTypes => Enum.GetValues(typeof(PlcType)).Cast<PlcType>().ToArray();

        // ===== PlcService 代理属性 | PlcService Delegated Properties =====

        /// <summary>
        /// 是否已连接 | Whether connected
        /// </summary>
        public bool IsConnected => _plcService.IsConnected;

        /// <summary>
        /// 连接状态文本 | Connection status text
        /// </summary>
        public string StatusText => _plcService.StatusText;

        /// <summary>
        /// 是否正在连接 | Whether connecting
        /// </summary>
        public bool IsConnecting
        {
            get => _isConnecting;
            // SetProperty returns false for an unchanged value, so commands are only refreshed on
            // a real change; CanConnect reads this flag, which keeps Connect disabled while
            // ConnectAsync runs.
            set { if (SetProperty(ref _isConnecting, value)) RefreshCommandStates(); }
        }

        // ===== 单点读写属性 | Single Point Read/Write Properties =====

        /// <summary>
        /// 点位地址 | Point address
        /// </summary>
        public string PointAddress
        {
            get => _pointAddress;
            // Address edits re-evaluate the read, write, toggle and continuous-read commands,
            // which all require a non-blank address.
            set { if (SetProperty(ref _pointAddress, value)) RefreshCommandStates(); }
        }

        /// <summary>
        /// 选中的数据类型 | Selected data type
        /// </summary>
        public string SelectedDataType
        {
            get => _selectedDataType;
            set
            {
                if (SetProperty(ref _selectedDataType, value))
                {
                    // IsBoolType and IsStringType are computed from this property and have no
                    // setter, so the view only learns they changed through these explicit
                    // notifications; ToggleBoolCommand also depends on IsBoolType.
                    RaisePropertyChanged(nameof(IsBoolType));
                    RaisePropertyChanged(nameof(IsStringType));
                    RefreshCommandStates();
                }
            }
        }

        /// <summary>
        /// 读取结果 | Read result
        /// </summary>
        public string ReadResult
        {
            get => _readResult;
            set => SetProperty(ref _readResult, value);
        }

        /// <summary>
        /// 写入值 | Write value
        /// </summary>
        public string WriteValue
        {
            get => _writeValue;
            // WriteCommand stays disabled while this is blank; the text is only parsed into the
            // selected type when the write actually runs.
            set { if (SetProperty(ref _writeValue, value)) RefreshCommandStates(); }
        }

        /// <summary>
        /// 是否为 Bool 类型 | Whether data type is Bool
        /// </summary>
        public bool IsBoolType => SelectedDataType == "Bool";

        /// <summary>
        /// 是否为 String 类型 | Whether data type is String
        /// </summary>
        public bool IsStringType => SelectedDataType == "String";

        /// <summary>
        /// 字符串长度 | String length
        /// </summary>
        public int StringLength
        {
            get => _stringLength;
            set => SetProperty(ref _stringLength, value);
        }

        /// <summary>
        /// 是否正在连续读取 | Whether continuously reading
        /// </summary>
        public bool IsContinuousReading
        {
            get => _isContinuousReading;
            set
            {
                if (SetProperty(ref _isContinuousReading, value))
                {
                    // The inverse property must be raised by hand, like IsBoolType; the Start and
                    // Stop continuous-read commands swap availability here.
                    RaisePropertyChanged(nameof(IsNotContinuousReading));
                    RefreshCommandStates();
                }
            }
        }

        public bool IsNotContinuousReading => !IsContinuousReading;

        // ===== 批量地址属性 | Batch Address Properties =====

        /// <summary>
        /// 批量读取起始地址 | Batch read start address
        /// </summary>
        public string BatchAddress
        {
            get => _batchAddress;
            // Kept as free text; BatchReadAsync checks it against the DB{N}.{offset} shape before
            // any read.
            set { if (SetProperty(ref _batchAddress, value)) RefreshCommandStates(); }
        }

        /// <summary>
        /// 批量读取字节长度 | Batch read byte length
        /// </summary>
        public string BatchLength
        {
            get => _batchLength;
            // Kept as text so anything can be typed; BatchReadAsync parses it and rejects anything
            // that is not a positive integer.
            set { if (SetProperty(ref _batchLength, value)) RefreshCommandStates(); }
        }

        /// <summary>
        /// Hex 查看器内容 | Hex viewer content
        /// </summary>
        public string HexViewerContent
        {
            get => _hexViewerContent;
            set => SetProperty(ref _hexViewerContent, value);
        }

        // ===== 日志集合 | Log Collection =====
        public ObservableCollection<LogEntry> LogEntries { get; } = new ObservableCollection<LogEntry>();

        // ===== DelegateCommand 属性 | DelegateCommand Properties =====
        public DelegateCommand ConnectCommand { get; }
        public DelegateCommand DisconnectCommand { get; }
        public DelegateCommand ReadCommand { get; }
        public DelegateCommand WriteCommand { get; }
        public DelegateCommand ToggleBoolCommand { get; }
        public DelegateCommand BatchReadCommand { get; }
        public DelegateCommand ClearLogCommand { get; }
        public DelegateCommand StartContinuousReadCommand { get; }
        public DelegateCommand StopContinuousReadCommand { get; }

        /// <summary>
        /// 是否可连接 | Whether can connect
        /// </summary>
        public bool CanConnect => !IsConnecting && !IsConnected;

        // ===== 构造函数 | Constructor =====

        /// <summary>
        /// 构造函数，通过 DI 注入依赖
        /// Constructor, injects dependencies via DI
        /// </summary>
        /// <param name="plcClient">PLC 客户端 | PLC client</param>
        /// <param name="logger">日志服务 | Logger service</param>
        public PlcTestBenchViewModel(IPlcClient plcClient, ILoggerService logger)
        {
            // Both dependencies are required and a null one throws at once.
            _plcClient = plcClient ?? throw new ArgumentNullException(nameof(plcClient));
            // If logger is null the ?. yields null and the ?? throws, so ForModule is only ever
            // called on a real logger; the unscoped logger is what PlcService and ConfigLoader
            // receive below.
            _logger = logger?.ForModule<PlcTestBenchViewModel>() ?? throw new ArgumentNullException(nameof(logger));
            // The view model creates and owns this service, which is why it disposes it itself in
            // Disconnect and Cleanup.
            _plcService = new PlcService(plcClient, logger, new XmlSignalParser());
            _configLoader = new ConfigLoader(logger);
            _cts = new CancellationTokenSource();

            // 订阅 PlcService 的 PropertyChanged，转发到本 VM 的 BindableBase 通知
            // Subscribe to PlcService PropertyChanged, forward to BindableBase
            _plcService.PropertyChanged += (s, e) =>
            {
                // Only these two service properties are forwarded; IsConnected also refreshes
                // commands, since nearly every command needs a live connection.
                if (e.PropertyName == nameof(PlcService.IsConnected))
                {
                    RaisePropertyChanged(nameof(IsConnected));
                    RefreshCommandStates();
                }
                else if (e.PropertyName == nameof(PlcService.StatusText))
                {
                    RaisePropertyChanged(nameof(StatusText));
                }
            };

            // 初始化 DelegateCommand
            ConnectCommand = new DelegateCommand(async () => await ConnectAsync())
                .ObservesCanExecute(() => CanConnect);
            // ObservesCanExecute makes Prism re-query the condition when the observed property
            // raises PropertyChanged, so Connect and Disconnect follow CanConnect and IsConnected
            // notifications rather than RaiseCanExecuteChanged calls.
            DisconnectCommand = new DelegateCommand(Disconnect)
                .ObservesCanExecute(() => IsConnected);
            // Commands built with a plain predicate only re-evaluate when RefreshCommandStates
            // calls RaiseCanExecuteChanged on them.
            ReadCommand = new DelegateCommand(async () => await ReadPointAsync(),
                () => IsConnected && !string.IsNullOrWhiteSpace(PointAddress));
            WriteCommand = new DelegateCommand(async () => await WritePointAsync(),
                () => IsConnected && !string.IsNullOrWhiteSpace(PointAddress) && !string.IsNullOrWhiteSpace(WriteValue));
            ToggleBoolCommand = new DelegateCommand(async () => await ToggleBoolAsync(),
                () => IsConnected && !string.IsNullOrWhiteSpace(PointAddress) && IsBoolType);
            BatchReadCommand = new DelegateCommand(async () => await BatchReadAsync(),
                () => IsConnected && !string.IsNullOrWhiteSpace(BatchAddress) && !string.IsNullOrWhiteSpace(BatchLength));
            // Always enabled; clearing only empties the on-screen list.
            ClearLogCommand = new DelegateCommand(() => LogEntries.Clear());
            StartContinuousReadCommand = new DelegateCommand(StartContinuousRead,
                () => IsConnected && !string.IsNullOrWhiteSpace(PointAddress) && !IsContinuousReading);
            StopContinuousReadCommand = new DelegateCommand(StopContinuousRead,
                () => IsContinuousReading);

            // 初始化 DispatcherTimer 用于连续读取
            _continuousReadTimer = new DispatcherTimer
            {
                Interval = TimeSpan.FromMilliseconds(250)
            };
            // DispatcherTimer raises Tick on the UI thread, so the handler may set ReadResult and
            // add to LogEntries directly; the async lambda has no caller to receive exceptions,
            // which is why ContinuousReadTickAsync catches them itself.
            _continuousReadTimer.Tick += async (s, e) => await ContinuousReadTickAsync();

            // LoadConfig catches every exception, so a failed load never throws out of the
            // constructor; it only logs and applies defaults.
            LoadConfig();
        }

        /// <summary>
        /// 加载配置 | Load configuration
        /// </summary>
        private void LoadConfig()
        {
            try
            {
                // Reads the section named "Plc"; these values only fill the connection fields and
                // take effect when ConnectAsync builds its config.
                var config = _configLoader.LoadPlcConfig("Plc");
                IpAddress = config.IpAddress;
                Port = config.Port;
                Rack = config.Rack;
                Slot = config.Slot;
                SelectedPlcType = config.PlcType;
                AddLog(TestBenchLogLevel.INFO, "配置加载成功 | Configuration loaded successfully");
            }
            catch (Exception ex)
            {
                // 使用默认值 | Use default values
                IpAddress = "127.0.0.1";
                Port = 502;
                Rack = 0;
                Slot = 1;
                SelectedPlcType = PlcType.S1200;
                AddLog(TestBenchLogLevel.ERROR, $"配置加载失败，使用默认值 | Configuration load failed, using defaults: {ex.Message}");
            }
        }

        /// <summary>
        /// 添加日志条目 | Add log entry
        /// </summary>
        /// <param name="level">日志级别 | Log level</param>
        /// <param name="message">日志消息 | Log message</param>
        public void AddLog(TestBenchLogLevel level, string message)
        {
            // Timestamp is preformatted text with millisecond precision and no date, for example
            // 14:03:07.042.
            var entry = new LogEntry
            {
                Timestamp = DateTime.Now.ToString("HH:mm:ss.fff"),
                Level = level,
                Message = message
            };
            // LogEntries is bound to the view, so entries are added on the UI thread; the awaits
            // in this class do not use ConfigureAwait(false), so commands started from the UI
            // resume there before logging.
            LogEntries.Add(entry);
        }

        /// <summary>
        /// 刷新命令可执行状态 | Refresh command enabled states
        /// </summary>
        private void RefreshCommandStates()
        {
            // CanConnect is computed and observed by ConnectCommand, so raising it here re-enables
            // or disables Connect; DisconnectCommand tracks IsConnected through its own
            // observation and is not listed.
            RaisePropertyChanged(nameof(CanConnect));
            ReadCommand.RaiseCanExecuteChanged();
            WriteCommand.RaiseCanExecuteChanged();
            ToggleBoolCommand.RaiseCanExecuteChanged();
            BatchReadCommand.RaiseCanExecuteChanged();
            StartContinuousReadCommand.RaiseCanExecuteChanged();
            StopContinuousReadCommand.RaiseCanExecuteChanged();
        }

        /// <summary>
        /// 连接 PLC | Connect PLC
        /// </summary>
        private async Task ConnectAsync()
        {
            // Set first so Connect is disabled for the whole attempt; the finally block clears it
            // after success, failure or exception.
            IsConnecting = true;
            try
            {
                // Built from the current field values, so edits made after LoadConfig are what the
                // connection uses.
                var config = new Configs.PlcConfig
                {
                    IpAddress = IpAddress,
                    Port = Port,
                    Rack = Rack,
                    Slot = Slot,
                    PlcType = SelectedPlcType
                };

                AddLog(TestBenchLogLevel.INFO, $"正在连接 PLC {IpAddress}:{Port} ... | Connecting to PLC...");
                // A false return is logged as a warning, while exceptions become errors;
                // PlcException is caught separately to label it as a connection failure.
                var success = await _plcService.InitializeAsync(config);
                if (success)
                {
                    AddLog(TestBenchLogLevel.INFO, "PLC 连接成功 | PLC connected successfully");
                }
                else
                {
                    AddLog(TestBenchLogLevel.WARN, "PLC 连接失败 | PLC connection failed");
                }
            }
            catch (PlcException ex)
            {
                AddLog(TestBenchLogLevel.ERROR, $"连接失败: {ex.Message} | Connection failed: {ex.Message}");
            }
            catch (Exception ex)
            {
                AddLog(TestBenchLogLevel.ERROR, $"连接异常: {ex.Message} | Connection exception: {ex.Message}");
            }
            finally
            {
                IsConnecting = false;
            }
        }

        /// <summary>
        /// 断开 PLC 连接 | Disconnect PLC
        /// </summary>
        private void Disconnect()
        {
            try
            {
                // Disposes the service created in the constructor; any exception is only logged.
                _plcService.Dispose();
                AddLog(TestBenchLogLevel.INFO, "PLC 已断开 | PLC disconnected");
            }
            catch (Exception ex)
            {
                AddLog(TestBenchLogLevel.ERROR, $"断开失败: {ex.Message} | Disconnect failed: {ex.Message}");
            }
        }

        /// <summary>
        /// 读取单点值 | Read single point value
        /// </summary>
        private async Task ReadPointAsync()
        {
            // Repeats the command's own guard so a direct call with a blank address logs an error
            // instead of reaching the PLC.
            if (string.IsNullOrWhiteSpace(PointAddress))
            {
                AddLog(TestBenchLogLevel.ERROR, "地址不能为空 | Address cannot be empty");
                return;
            }

            try
            {
                object result;
                // Each case awaits a typed read and boxes the value into object; the String case
                // instead passes StringLength, 10 by default, as a ushort.
                switch (SelectedDataType)
                {
                    case "Bool":
                        result = await _plcService.ReadValueAsync<bool>(PointAddress);
                        break;
                    case "Byte":
                        result = await _plcService.ReadValueAsync<byte>(PointAddress);
                        break;
                    case "Short":
                        result = await _plcService.ReadValueAsync<short>(PointAddress);
                        break;
                    case "Int":
                        result = await _plcService.ReadValueAsync<int>(PointAddress);
                        break;
                    case "Float":
                        result = await _plcService.ReadValueAsync<float>(PointAddress);
                        break;
                    case "Double":
                        result = await _plcService.ReadValueAsync<double>(PointAddress);
                        break;
                    case "String":
                        result = await _plcService.ReadStringAsync(PointAddress, (ushort)StringLength);
                        break;
                    default:
                        // An unknown type name throws here and is caught by the general handler
                        // below, which logs it as a read exception.
                        throw new InvalidOperationException($"不支持的数据类型: {SelectedDataType}");
                }

                // A null result is shown as the text "null" instead of leaving the previous value
                // on screen.
                ReadResult = result?.ToString() ?? "null";
                AddLog(TestBenchLogLevel.INFO, $"读取成功: 地址={PointAddress}, 类型={SelectedDataType}, 值={ReadResult} | Read success");
            }
            catch (PlcException ex)
            {
                AddLog(TestBenchLogLevel.ERROR, $"读取失败: 地址={PointAddress}, 错误={ex.Message} | Read failed");
            }
            catch (Exception ex)
            {
                AddLog(TestBenchLogLevel.ERROR, $"读取异常: {ex.Message} | Read exception");
            }
        }

        /// <summary>
        /// 写入单点值 | Write single point value
        /// </summary>
        private async Task WritePointAsync()
        {
            if (string.IsNullOrWhiteSpace(PointAddress))
            {
                AddLog(TestBenchLogLevel.ERROR, "地址不能为空 | Address cannot be empty");
                return;
            }

            if (string.IsNullOrWhiteSpace(WriteValue))
            {
                AddLog(TestBenchLogLevel.ERROR, "写入值不能为空 | Write value cannot be empty");
                return;
            }

            try
            {
                // 按目标类型转换输入值 | Convert input value by target type
                var converted = ConvertToType(WriteValue, SelectedDataType);
                // Null means no value was produced; format and overflow failures were already
                // logged by ConvertToType, so this returns without a second entry.
                if (converted == null) return; // 转换失败，已记录错误

                bool result;
                // The unboxing casts below need the exact boxed type; they hold because
                // ConvertToType switches on the same name, so "Short" always yields a boxed short.
                switch (SelectedDataType)
                {
                    case "Bool":
                        result = await _plcService.WriteValueAsync<bool>(PointAddress, (bool)converted);
                        break;
                    case "Byte":
                        result = await _plcService.WriteValueAsync<byte>(PointAddress, (byte)converted);
                        break;
                    case "Short":
                        result = await _plcService.WriteValueAsync<short>(PointAddress, (short)converted);
                        break;
                    case "Int":
                        result = await _plcService.WriteValueAsync<int>(PointAddress, (int)converted);
                        break;
                    case "Float":
                        result = await _plcService.WriteValueAsync<float>(PointAddress, (float)converted);
                        break;
                    case "Double":
                        result = await _plcService.WriteValueAsync<double>(PointAddress, (double)converted);
                        break;
                    case "String":
                        result = await _plcService.WriteStringAsync(PointAddress, (string)converted, (ushort)StringLength);
                        break;
                    default:
                        result = false;
                        break;
                }

                if (result)
                {
                    // The log shows the text that was typed, not the converted value.
                    AddLog(TestBenchLogLevel.INFO, $"写入成功: 地址={PointAddress}, 类型={SelectedDataType}, 值={WriteValue} | Write success");
                }
                else
                {
                    AddLog(TestBenchLogLevel.ERROR, $"写入失败: 地址={PointAddress} | Write failed");
                }
            }
            catch (PlcException ex)
            {
                AddLog(TestBenchLogLevel.ERROR, $"写入失败: 地址={PointAddress}, 错误={ex.Message} | Write failed");
            }
            catch (Exception ex)
            {
                AddLog(TestBenchLogLevel.ERROR, $"写入异常: {ex.Message} | Write exception");
            }
        }

        /// <summary>
        /// 根据数据类型将输入字符串转换为对应类型的值
        /// Convert input string to corresponding type value based on data type
        /// </summary>
        /// <param name="value">输入的字符串值 | Input string value</param>
        /// <param name="dataType">目标数据类型 | Target data type</param>
        /// <returns>转换后的值，失败返回 null | Converted value, null on failure</returns>
        private object ConvertToType(string value, string dataType)
        {
            // Float and Double parse with the current culture; bool.Parse accepts "true" or
            // "false" in any letter case but not "1" or "0".
            try
            {
                switch (dataType)
                {
                    case "Bool":
                        return bool.Parse(value);
                    // For example "300" as Byte throws OverflowException and "abc" throws
                    // FormatException; both are caught and logged below.
                    case "Byte":
                        return byte.Parse(value);
                    case "Short":
                        return short.Parse(value);
                    case "Int":
                        return int.Parse(value);
                    case "Float":
                        return float.Parse(value);
                    case "Double":
                        return double.Parse(value);
                    case "String":
                        // String input passes through unchanged; StringLength is applied later by
                        // WriteStringAsync.
                        return value;
                    default:
                        // An unknown type returns null without any log entry.
                        return null;
                }
            }
            catch (FormatException)
            {
                AddLog(TestBenchLogLevel.ERROR, $"类型转换失败: 无法将 '{value}' 转换为 {dataType} | Type conversion failed");
                return null;
            }
            catch (OverflowException)
            {
                AddLog(TestBenchLogLevel.ERROR, $"类型转换失败: '{value}' 超出 {dataType} 范围 | Value overflow");
                return null;
            }
        }

        /// <summary>
        /// 切换 Bool 值 | Toggle Bool value
        /// </summary>
        private async Task ToggleBoolAsync()
        {
            if (string.IsNullOrWhiteSpace(PointAddress))
            {
                AddLog(TestBenchLogLevel.ERROR, "地址不能为空 | Address cannot be empty");
                return;
            }

            try
            {
                // 读取当前值后取反 | Read current value then invert
                var currentValue = await _plcService.ReadValueAsync<bool>(PointAddress);
                var newValue = !currentValue;
                var result = await _plcService.WriteValueAsync<bool>(PointAddress, newValue);

                if (result)
                {
                    // ReadResult is only updated after a successful write; reading False writes
                    // true and shows "True".
                    ReadResult = newValue.ToString();
                    AddLog(TestBenchLogLevel.INFO, $"切换成功: 地址={PointAddress}, {currentValue} → {newValue} | Toggle success");
                }
                else
                {
                    AddLog(TestBenchLogLevel.ERROR, $"切换失败: 地址={PointAddress} | Toggle failed");
                }
            }
            catch (PlcException ex)
            {
                AddLog(TestBenchLogLevel.ERROR, $"切换失败: 地址={PointAddress}, 错误={ex.Message} | Toggle failed");
            }
            catch (Exception ex)
            {
                AddLog(TestBenchLogLevel.ERROR, $"切换异常: {ex.Message} | Toggle exception");
            }
        }

        /// <summary>
        /// 批量读取字节数据 | Batch read byte data
        /// </summary>
        private async Task BatchReadAsync()
        {
            if (string.IsNullOrWhiteSpace(BatchAddress))
            {
                AddLog(TestBenchLogLevel.ERROR, "起始地址不能为空 | Start address cannot be empty");
                return;
            }

            // TryParse rejects non-numeric text and the second test rejects zero and negatives, so
            // "0", "-4" and "ten" all log an invalid length.
            if (!int.TryParse(BatchLength, out var length) || length <= 0)
            {
                AddLog(TestBenchLogLevel.ERROR, $"字节长度无效: {BatchLength} | Invalid byte length");
                return;
            }

            // 解析批量地址格式 DB{N}.{StartAddress} | Parse batch address format
            var parsed = ParseBatchAddress(BatchAddress);
            // ParseBatchAddress returns null for text not shaped like DB1.100, so malformed input
            // never reaches the client.
            if (parsed == null)
            {
                AddLog(TestBenchLogLevel.ERROR, $"地址格式错误: {BatchAddress}，正确格式为 DB{{N}}.{{StartAddress}} | Invalid address format");
                return;
            }

            try
            {
                var (dbBlock, startAddress) = parsed.Value;
                // Bypasses PlcService and calls the client with the block name, start offset and
                // byte count, for example ("DB1", 100, 16).
                var data = await _plcClient.ReadBytesAsync(dbBlock, startAddress, length);
                // The start address goes to the formatter together with the bytes, so it receives
                // the same offset that was read from.
                HexViewerContent = HexFormatter.Format(data, startAddress);
                AddLog(TestBenchLogLevel.INFO, $"批量读取成功: {dbBlock}.{startAddress}, 长度={length} 字节 | Batch read success");
            }
            catch (PlcException ex)
            {
                AddLog(TestBenchLogLevel.ERROR, $"批量读取失败: {ex.Message} | Batch read failed");
            }
            catch (Exception ex)
            {
                AddLog(TestBenchLogLevel.ERROR, $"批量读取异常: {ex.Message} | Batch read exception");
            }
        }

        /// <summary>
        /// 解析批量地址格式 DB{N}.{StartAddress} | Parse batch address format
        /// </summary>
        /// <param name="address">地址字符串 | Address string</param>
        /// <returns>DB块名和起始地址的元组，解析失败返回 null | Tuple of DB block and start address, null on failure</returns>
        private (string DbBlock, int StartAddress)? ParseBatchAddress(string address)
        {
            if (string.IsNullOrWhiteSpace(address))
                return null;

            // Splits at the first dot; a dot at index 0 or as the last character returns null, so
            // ".5" and "DB1." both fail.
            var dotIndex = address.IndexOf('.');
            if (dotIndex <= 0 || dotIndex >= address.Length - 1)
                return null;

            // For "DB1.100": dotIndex is 3, the block is "DB1" and the offset "100", giving
            // ("DB1", 100). Only the "DB" prefix is checked, case-insensitively, so "db1" passes
            // and is kept as typed.
            var dbBlock = address.Substring(0, dotIndex);
            var offsetPart = address.Substring(dotIndex + 1);

            // 验证 DB 块格式 | Validate DB block format
            if (!dbBlock.StartsWith("DB", StringComparison.OrdinalIgnoreCase))
                return null;

            // Everything after the first dot must parse as an int, so "DB1.2.3" fails because
            // "2.3" is not one.
            if (!int.TryParse(offsetPart, out var startAddress))
                return null;

            return (dbBlock, startAddress);
        }

        /// <summary>
        /// 开始连续读取 | Start continuous reading
        /// </summary>
        private void StartContinuousRead()
        {
            if (string.IsNullOrWhiteSpace(PointAddress))
            {
                AddLog(TestBenchLogLevel.ERROR, "地址不能为空 | Address cannot be empty");
                return;
            }

            // The flag is set before the timer starts so Start disables and Stop enables at once,
            // before the first tick 250 ms later.
            IsContinuousReading = true;
            _continuousReadTimer.Start();
            AddLog(TestBenchLogLevel.INFO, $"开始连续读取: 地址={PointAddress}, 类型={SelectedDataType}, 间隔=250ms | Continuous read started");
        }

        /// <summary>
        /// 停止连续读取 | Stop continuous reading
        /// </summary>
        private void StopContinuousRead()
        {
            // Shared stop path for the Stop command, the tick handler and Cleanup; stopping the
            // timer first means no new tick begins once the flag is cleared.
            _continuousReadTimer.Stop();
            IsContinuousReading = false;
            AddLog(TestBenchLogLevel.INFO, "连续读取已停止 | Continuous read stopped");
        }

        /// <summary>
        /// 连续读取定时器回调 | Continuous read timer tick handler
        /// </summary>
        private async Task ContinuousReadTickAsync()
        {
            // Each tick rechecks the preconditions, since the connection can drop or the address
            // be cleared while the timer runs; either case ends continuous reading.
            if (!IsConnected || string.IsNullOrWhiteSpace(PointAddress))
            {
                StopContinuousRead();
                return;
            }

            try
            {
                object result;
                // Reads SelectedDataType and PointAddress afresh on every tick, so changing either
                // while reading takes effect on the next tick.
                switch (SelectedDataType)
                {
                    case "Bool":
                        result = await _plcService.ReadValueAsync<bool>(PointAddress);
                        break;
                    case "Byte":
                        result = await _plcService.ReadValueAsync<byte>(PointAddress);
                        break;
                    case "Short":
                        result = await _plcService.ReadValueAsync<short>(PointAddress);
                        break;
                    case "Int":
                        result = await _plcService.ReadValueAsync<int>(PointAddress);
                        break;
                    case "Float":
                        result = await _plcService.ReadValueAsync<float>(PointAddress);
                        break;
                    case "Double":
                        result = await _plcService.ReadValueAsync<double>(PointAddress);
                        break;
                    case "String":
                        result = await _plcService.ReadStringAsync(PointAddress, (ushort)StringLength);
                        break;
                    default:
                        throw new InvalidOperationException($"不支持的数据类型: {SelectedDataType}");
                }

                // Successful ticks only update ReadResult and add no log entry, so at four ticks
                // per second the log grows only on start, stop and errors.
                ReadResult = result?.ToString() ?? "null";
            }
            catch (Exception ex)
            {
                // Any failure, including an unknown type, logs once and stops the timer, so a
                // failing address does not add an entry every 250 ms.
                AddLog(TestBenchLogLevel.ERROR, $"连续读取异常: {ex.Message} | Continuous read exception");
                StopContinuousRead();
            }
        }

        /// <summary>
        /// 清理资源 | Cleanup resources
        /// </summary>
        public void Cleanup()
        {
            try
            {
                // Each step has its own try so one failure does not skip the rest; the timer is
                // stopped before the service is disposed so no later tick reads through it.
                StopContinuousRead();
            }
            catch { }

            try
            {
                // Cancelled before it is disposed, because calling Cancel on a disposed
                // CancellationTokenSource throws ObjectDisposedException.
                _cts?.Cancel();
            }
            catch { }

            try
            {
                // Exceptions from disposal are swallowed so Cleanup still reaches the token source
                // disposal below.
                _plcService?.Dispose();
            }
            catch { }

            try
            {
                _cts?.Dispose();
            }
            catch { }
        }
    }
}
