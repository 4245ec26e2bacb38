/*
 * Runs tube commands for the host against the tube PLC through B&R PVI. Initialize creates a
 * Service and, once that connects, a Cpu over TCP/IP. ConnectVariables then creates one subscribed
 * Variable per name in VariableNames, and all writes, reads and status snapshots go through that
 * dictionary. Replies are returned from Execute, while asynchronous events leave through the push
 * callback: PVI errors, CPU connection and value changes. _lock guards the service, CPU and
 * variable fields, _pushLock orders value-change pushes, and _variablesConnected gates every
 * command that needs variables. Callers must run Initialize, wait for the ServiceConnected push,
 * and only then send ConnectVariables.
 */
using System.Globalization;
using BR.AN.PviServices;
using MELVANOR.Hardware.RaySource.Comet.Messages.Commands;
using MELVANOR.Hardware.RaySource.Comet.Messages.Responses;

namespace MELVANOR.Hardware.RaySource.Comet.Host
{
    /// <summary>
    /// 射线管控制：经 B&amp;R PVI（Service → Cpu → Variable）读写射线源 PLC 变量，执行 Host 命令并推送状态
    /// Tube control: reads/writes the tube PLC's variables through B&amp;R PVI, executes the host commands and pushes status
    /// </summary>
    public sealed class TubeController
    {
        // PLC 变量名（与 RaySourceTest 演示程序一致）| PLC variable names (as the RaySourceTest demo uses them)
        private const string SetKv = "PC_cmd.r32_TubeVoltage_kV";
        private const string ActKv = "PLC_stat.r32_TubeVoltage_kV_ist";
        private const string SetUa = "PC_cmd.r32_TubeCurrent_uA";
        private const string ActUa = "PLC_stat.r32_TubeCurrent_uA_ist";
        private const string WarmUpCmd = "PC_cmd.warmUP";
        private const string WarmUpStat = "PLC_stat.u32_warmup";
        private const string StartUpCmd = "PC_cmd.startUP";
        private const string StartUpStat = "PLC_stat.u32_startup";
        private const string VacuumStat = "PLC_stat.u32_vacuum";
        private const string Interlock = "Di_Interlock";
        private const string XrayOnCmd = "PC_cmd.xrayON";
        private const string XrayOffCmd = "PC_cmd.xrayOFF";
        private const string XrayOnStat = "PLC_stat.bo_Xray_on";
        private const string Watchdog = "PLC_stat.bo_Watchdog";
        // 自动定心与灯丝校准：PLC 在命令变量中回写状态码 | auto-center and filament adjust: the PLC writes the status code back into the command variable
        private const string AutoCenterCmd = "PC_cmd.autocentALL";
        private const string FilamentAdjustCmd = "PC_cmd.filamentadjust";
        /// <summary>
        /// Order matters: BuildErrors maps indices 0 to 3 onto SystemError, HSGError, TubeError and
        /// TubeVacError.
        /// </summary>
        private static readonly string[] ErrorVariables = { "Sys_error[0]", "HSG_error[0]", "Tube_error[0]", "TubeVac_error[0]" };

        /// <summary>
        /// Write indexes the dictionary directly, so writing a name missing here throws and Execute
        /// turns that into a failure reply. Read returns "0" for a missing name.
        /// </summary>
        private static readonly string[] VariableNames =
        {
            SetKv, ActKv, SetUa, ActUa, WarmUpCmd, WarmUpStat, "Vacon", VacuumStat, Interlock, XrayOnCmd, XrayOffCmd, XrayOnStat,
            StartUpCmd, StartUpStat, "Vac.ist_mbar", "Sys_error[0]", "Sys_errorquit", "HSG_error[0]", "HSG_errorquit",
            "Tube_error[0]", "Tube_errorquit", "TubeVac_error[0]", "Vac_errorquit", Watchdog, AutoCenterCmd, FilamentAdjustCmd
        };

        /// <summary>
        /// Supplied by CometHostServer, which forwards each message to the current session's
        /// response pipe.
        /// </summary>
        private readonly Action<RaySourceResponse, string> _push;
        private readonly object _lock = new object();
        /// <summary>
        /// OnValueChanged takes _pushLock and then, inside Read, _lock. Code already holding _lock
        /// must not wait for _pushLock.
        /// </summary>
        private readonly object _pushLock = new object();
        private readonly Dictionary<string, Variable> _variables = new Dictionary<string, Variable>();
        private Service? _service;
        private Cpu? _cpu;
        /// <summary>
        /// Volatile because PVI event threads and the session thread read it without taking _lock.
        /// </summary>
        private volatile bool _variablesConnected;

        // TXI 与功率模式没有已知的 PLC 变量，由 Host 记录最后设置的值 | no PLC variable is known for TXI and power mode: the host keeps the last value set
        private string? _txiStatus;
        private string? _powerMode;

        public TubeController(Action<RaySourceResponse, string> push)
        {
            _push = push;
        }

        /// <summary>
        /// 执行命令，返回应答；afterReply 在应答发出后执行（连接完成推送）
        /// Execute a command and return its reply; afterReply runs once the reply is sent (connection pushes)
        /// </summary>
        public RaySourceResponse Execute(RaySourceCommand command, out Action? afterReply)
        {
            // Only Disconnect and ConnectVariables set a follow-up; every other command pushes
            // nothing after its reply.
            afterReply = null;
            try
            {
                switch (command)
                {
                    case InitializeCommand init: return Initialize(init);
                    case ConnectVariablesCommand: return ConnectVariables(out afterReply);
                    case DisconnectCommand:
                        Disconnect();
                        // The Disconnected push is sent after the OK reply.
                        afterReply = () => PushConnectionState("Disconnected");
                        return Ok();
                    // Sets the on bit and clears the off bit in one locked pass; TurnOff does the
                    // reverse.
                    case TurnOnCommand: return Write((XrayOnCmd, "1"), (XrayOffCmd, "0"));
                    case TurnOffCommand: return Write((XrayOffCmd, "1"), (XrayOnCmd, "0"));
                    // Invariant culture writes 80.5 as "80.5" on every system locale.
                    case SetVoltageCommand c: return Write((SetKv, c.Voltage.ToString(CultureInfo.InvariantCulture)));
                    case SetCurrentCommand c: return Write((SetUa, c.Current.ToString(CultureInfo.InvariantCulture)));
                    case ReadVoltageCommand: return _variablesConnected ? Ok(ReadFloat(ActKv)) : NotConnected();
                    case ReadCurrentCommand: return _variablesConnected ? Ok(ReadFloat(ActUa)) : NotConnected();
                    case ReadSystemStatusCommand: return _variablesConnected ? BuildStatus() : NotConnected();
                    case ReadErrorsCommand: return _variablesConnected ? BuildErrors() : NotConnected();
                    // TXI and power mode only change host fields, but they still require connected
                    // variables and push a fresh status.
                    case TxiOnCommand: return SetHostState(() => _txiStatus = "1");
                    case TxiOffCommand: return SetHostState(() => _txiStatus = "0");
                    case SetPowerModeCommand c: return SetHostState(() => _powerMode = c.Mode.ToString(CultureInfo.InvariantCulture));
                    case WarmUpCommand: return Write((WarmUpCmd, "1"));
                    case TrainingCommand: return Write((StartUpCmd, "1"));
                    case FilamentCalibrationCommand: return Write((FilamentAdjustCmd, "1"));
                    case AutoCenterCommand: return Write((AutoCenterCmd, "1"));
                    default: return Fail($"未知命令：{command.CommandType} | unknown command");
                }
            }
            catch (Exception ex)
            {
                // Any exception, such as a missing variable key, becomes a failure reply, so the
                // session loop keeps running.
                return Fail($"{command.CommandType} 执行异常：{ex.Message}");
            }
        }

        /// <summary>
        /// 初始化：连接 PVI Service，再按参数连接 CPU；CPU 连接后推送 ServiceConnected（不阻塞应答）
        /// Initialize: connect the PVI service, then the CPU with the given parameters; pushes ServiceConnected once the CPU is connected
        /// </summary>
        private RaySourceResponse Initialize(InitializeCommand init)
        {
            // A re-Initialize first tears down the previous variables, CPU and service.
            Disconnect();
            var service = new Service("service");
            service.Error += (s, e) =>
            {
                var text = service.GetErrorText(service.ErrorCode);
                _push(new OperationResponse { Success = false, ErrorMessage = $"PVI 错误：错误码={service.ErrorCode}，{text}" }, "ErrorOccurred");
            };
            service.Connected += (s, e) =>
            {
                // A missing CPU name falls back to "cpu" and a missing IP address to an empty
                // string.
                var cpu = new Cpu(service, init.CpuName ?? "cpu");
                cpu.Connection.DeviceType = DeviceType.TcpIp;
                cpu.Connection.TcpIp.DestinationIpAddress = init.IpAddress ?? "";
                cpu.Connection.TcpIp.DestinationPort = init.Port;
                cpu.Connection.TcpIp.SourcePort = init.SourcePort;
                cpu.Connection.TcpIp.SourceStation = init.StationNumber;
                // ServiceConnected is pushed only from here, once the CPU link is up;
                // ConnectVariables fails until then.
                cpu.Connected += (s2, e2) =>
                {
                    cpu.ReadDateTime();
                    Log("Info", "PVI CPU 已连接：{Ip}:{Port} | PVI CPU connected", init.IpAddress ?? "", init.Port.ToString(CultureInfo.InvariantCulture));
                    PushConnectionState("ServiceConnected");
                };
                // The CPU is stored before Connect, so ConnectVariables can find it but rejects it
                // while IsConnected is false.
                lock (_lock) _cpu = cpu;
                cpu.Connect();
            };
            lock (_lock) _service = service;
            service.Connect();
            // Returns immediately; the outcome of the connection arrives later as pushes.
            return Ok();
        }

        /// <summary>
        /// 创建、激活并订阅全部 PLC 变量 | create, activate and subscribe all PLC variables
        /// </summary>
        private RaySourceResponse ConnectVariables(out Action? afterReply)
        {
            afterReply = null;
            lock (_lock)
            {
                if (_cpu == null || !_cpu.IsConnected)
                    return Fail("PLC CPU 未连接，请先初始化 | PLC CPU not connected, initialize first");

                // Clearing first stops a repeated ConnectVariables from leaving old variables
                // subscribed with duplicate handlers.
                DisposeVariables();
                foreach (var name in VariableNames)
                {
                    // Active = true makes PVI monitor the value so ValueChanged fires.
                    var variable = new Variable(_cpu, name) { Active = true };
                    variable.Connect();
                    variable.ValueChanged += OnValueChanged;
                    _variables[name] = variable;
                }
                _variablesConnected = true;
            }

            // Runs after the reply. It pushes both connection states, pushes XRayStateChanged only
            // when X-ray is on, and then pushes one full status snapshot.
            afterReply = () =>
            {
                PushConnectionState("VariablesConnected");
                PushConnectionState("RaySourceConnected");
                if (ReadBool(XrayOnStat)) _push(new OperationResponse { Success = true, Data = true }, "XRayStateChanged");
                _push(BuildStatus(), "StatusChanged");
            };
            return Ok();
        }

        /// <summary>断开变量、CPU 与 Service | disconnect variables, CPU and service</summary>
        public void Disconnect()
        {
            lock (_lock)
            {
                // Cleared first, so value events during teardown return early and gated commands
                // answer NotConnected.
                _variablesConnected = false;
                DisposeVariables();
                // Teardown goes from variables to CPU to service, each disposed and nulled, so a
                // second call does nothing.
                _cpu?.Disconnect();
                _cpu?.Dispose();
                _cpu = null;
                _service?.Disconnect();
                _service?.Dispose();
                _service = null;
            }
        }

        private void DisposeVariables()
        {
            foreach (var variable in _variables.Values)
            {
                // The handler is detached before deactivating, so a disposed variable pushes
                // nothing more.
                variable.ValueChanged -= OnValueChanged;
                variable.Active = false;
                variable.Disconnect();
                variable.Dispose();
            }
            _variables.Clear();
        }

        /// <summary>PLC 变量变化：推送 X 射线状态、错误与完整状态 | variable changed: push X-ray state, errors and the full status</summary>
        private void OnValueChanged(object sender, VariableEventArgs e)
        {
            if (!_variablesConnected) return;
            // 各变量在各自的轮询线程上变化：依次取快照并推送，最后一次推送即最新状态 | one snapshot-and-push at a time, so the last push is the newest state
            lock (_pushLock)
            {
                var variable = (Variable)sender;
                if (variable.Name == XrayOnStat)
                {
                    _push(new OperationResponse { Success = true, Data = ReadBool(XrayOnStat) }, "XRayStateChanged");
                }
                else if (Array.IndexOf(ErrorVariables, variable.Name) >= 0 && ToHex(Read(variable.Name)) != "0000")
                {
                    _push(new OperationResponse { Success = false, ErrorMessage = $"射线源错误 {variable.Name} = {ToHex(Read(variable.Name))} | X-ray source error" }, "ErrorOccurred");
                }
                // Every variable change ends with a full status push, including after the X-ray or
                // error pushes above.
                _push(BuildStatus(), "StatusChanged");
            }
        }

        private RaySourceResponse Write(params (string Name, string Value)[] values)
        {
            // The flag is checked before locking, and names are written in the order given.
            if (!_variablesConnected) return NotConnected();
            lock (_lock)
            {
                foreach (var (name, value) in values)
                {
                    var variable = _variables[name];
                    variable.Value = value;
                    variable.WriteValue();
                }
            }
            return Ok();
        }

        private RaySourceResponse SetHostState(Action set)
        {
            if (!_variablesConnected) return NotConnected();
            set();
            _push(BuildStatus(), "StatusChanged");
            return Ok();
        }

        /// <summary>
        /// Each field is read through Read, so before variables connect the floats come out as 0
        /// and the bools as false.
        /// </summary>
        private StatusResponse BuildStatus() => new StatusResponse
        {
            Success = true,
            SetVoltage = ReadFloat(SetKv),
            ActualVoltage = ReadFloat(ActKv),
            SetCurrent = ReadFloat(SetUa),
            ActualCurrent = ReadFloat(ActUa),
            IsXRayOn = ReadBool(XrayOnStat),
            WarmUpStatus = Read(WarmUpStat),
            VacuumStatus = Read(VacuumStat),
            StartUpStatus = Read(StartUpStat),
            AutoCenterStatus = Read(AutoCenterCmd),
            FilamentAdjustStatus = Read(FilamentAdjustCmd),
            IsInterlockActive = ReadBool(Interlock),
            WatchdogStatus = Read(Watchdog),
            PowerMode = _powerMode,
            TxiStatus = _txiStatus
        };

        private ErrorDataResponse BuildErrors() => new ErrorDataResponse
        {
            Success = true,
            SystemError = ToHex(Read(ErrorVariables[0])),
            HSGError = ToHex(Read(ErrorVariables[1])),
            TubeError = ToHex(Read(ErrorVariables[2])),
            TubeVacError = ToHex(Read(ErrorVariables[3]))
        };

        private string Read(string name)
        {
            lock (_lock)
            {
                // Under _lock because Disconnect can clear the dictionary concurrently. A missing
                // variable or a null value both read as "0".
                return _variables.TryGetValue(name, out var variable) ? variable.Value?.ToString() ?? "0" : "0";
            }
        }

        private float ReadFloat(string name) =>
            float.TryParse(Read(name), NumberStyles.Float, CultureInfo.InvariantCulture, out var value) ? value : 0f;

        private bool ReadBool(string name)
        {
            var text = Read(name);
            // Accepts "1" or "true" in any case, so "True" from a boxed bool counts.
            return text == "1" || string.Equals(text, "true", StringComparison.OrdinalIgnoreCase);
        }

        private static string ToHex(string value) =>
            long.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var code) ? code.ToString("X4") : value;

        private void PushConnectionState(string state) => _push(new OperationResponse { Success = true, Data = state }, "ConnectionStateChanged");

        private void Log(string level, string template, params string[] args) =>
            _push(new LogResponse { Success = true, Level = level, Message = "[Host] " + template, Args = args }, "Log");

        private static OperationResponse Ok(object? data = null) => new OperationResponse { Success = true, Data = data };

        private static OperationResponse Fail(string message) => new OperationResponse { Success = false, ErrorMessage = message };

        private static OperationResponse NotConnected() => Fail("PVI 变量未连接 | PVI variables not connected");
    }
}
