/*
 * Runs an X-ray source test window over the PVI Services library. ConnectPlc creates and connects
 * a Service, and its Connected event creates and connects a Cpu over TCP/IP. The PLC variables are
 * created only when X-ray ON is pressed, so the Cpu must already be in place by then. Static
 * Service, Cpu and Variable fields are shared by every instance of the view model. Set commands
 * copy bound text into command variables and write it, and ValueChanged handlers turn PLC values
 * into feedback text, mapping status codes to Chinese labels. X-ray OFF releases the variables;
 * DisposeAllResources also releases the Cpu and Service, children before parents.
 */
using System;
using BR.AN.PviServices;
using Prism.Commands;
using Prism.Mvvm;

namespace MELVANOR.Hardware.RaySourceTest.ViewModels
{
    /// <summary>
    /// Properties use Prism's SetProperty, which stores the value and raises PropertyChanged only
    /// when the new value differs from the old one.
    /// </summary>
    public class MainWindowViewModel : BindableBase
    {
        /// <summary>
        /// Window title bound by the view; it holds the tool's name in Chinese.
        /// </summary>
        private string _title = "射线源测试工具";

        // 静态变量，保证页面切换后连接保留
        private static Service? _pviService;
        /// <summary>
        /// Created once in OnServiceConnected, so it is non-null only after the Service has raised
        /// Connected; DisposeAllResources sets it back to null.
        /// </summary>
        private static Cpu? _cpu;
        /// <summary>
        /// PLC variables built from symbol names in ConnectVariables. They stay null until XrayOn
        /// runs and return to null after XrayOff, and every Set command checks its variable for
        /// null, so setpoint writes outside that window do nothing.
        /// </summary>
        private static Variable varKVS, varKVR, varMAS, varMAR,
                                varWarmUpS, varWarmUpR, varVaconS, varVaconR, varVaconRV,
                                varInterLockR, varXonS, varXoffS, varXonR,
                                varStartUpS, varStartUpR,
                                sysErrR, sysErrS, HSGErrR, HSGErrS,
                                tubeErrR, tubeErrS, tubeACErrR, tubeACErrS,
                                varWatchingDog,CurrentKVAutoCenter,ALLKVCenter,FilamentAdjust;



        public string Title
        {
            get => _title;
            set => SetProperty(ref _title, value);
        }

        /// <summary>
        /// Text typed by the user for each setpoint; the matching Set method hands it to the PLC
        /// variable as-is, with no parsing or range check in this class.
        /// </summary>
        private string? _voltageSetValue;
        private string? _currentSetValue;
        private string? _warmUpSetValue;
        private string? _vacuumSetValue;
        private string? _startUpSetValue;
        private string? _filamentAdjustSetValue;
        private string? _autoCenterSetValue;
        /// <summary>
        /// Display text written by the ValueChanged handlers and reset to empty when the variables
        /// are released.
        /// </summary>
        private string? _voltageFeedback;
        private string? _currentFeedback;
        private string? _warmUpFeedback;
        private string? _vacuumFeedback;
        private string? _startUpFeedback;
        private string? _filamentAdjustFeedback;
        private string? _autoCenterFeedback;


        public string? VoltageSetValue { get => _voltageSetValue; set => SetProperty(ref _voltageSetValue, value); }
        public string? CurrentSetValue { get => _currentSetValue; set => SetProperty(ref _currentSetValue, value); }
        public string? WarmUpSetValue { get => _warmUpSetValue; set => SetProperty(ref _warmUpSetValue, value); }
        public string? VacuumSetValue { get => _vacuumSetValue; set => SetProperty(ref _vacuumSetValue, value); }
        public string? StartUpSetValue { get => _startUpSetValue; set => SetProperty(ref _startUpSetValue, value); }
        public string? FilamentAdjustSetValue { get => _filamentAdjustSetValue; set => SetProperty(ref _filamentAdjustSetValue, value); }
        public string? AutoCenterSetValue { get => _autoCenterSetValue; set => SetProperty(ref _autoCenterSetValue, value); }

        /// <summary>
        /// Each feedback property is written by two handlers, one for the commanded value and one
        /// for the readback; VoltageFeedback, for example, is set by both varKVS and varKVR, so it
        /// shows whichever changed last.
        /// </summary>
        public string? VoltageFeedback { get => _voltageFeedback; set => SetProperty(ref _voltageFeedback, value); }
        public string? CurrentFeedback { get => _currentFeedback; set => SetProperty(ref _currentFeedback, value); }
        public string? WarmUpFeedback { get => _warmUpFeedback; set => SetProperty(ref _warmUpFeedback, value); }
        public string? VacuumFeedback { get => _vacuumFeedback; set => SetProperty(ref _vacuumFeedback, value); }
        public string? StartUpFeedback { get => _startUpFeedback; set => SetProperty(ref _startUpFeedback, value); }
        public string? FilamentAdjustFeedback { get => _filamentAdjustFeedback; set => SetProperty(ref _filamentAdjustFeedback, value); }
        public string? AutoCenterFeedback { get => _autoCenterFeedback; set => SetProperty(ref _autoCenterFeedback, value); }

        /// <summary>
        /// No CanExecute delegate is given when these are built, so the view never disables them;
        /// each target method does its own null checks instead.
        /// </summary>
        public DelegateCommand ConnectPlcCommand { get; }
        public DelegateCommand XrayOnCommand { get; }
        public DelegateCommand XrayOffCommand { get; }
        public DelegateCommand SetVoltageCommand { get; }
        public DelegateCommand SetCurrentCommand { get; }
        public DelegateCommand SetWarmUpCommand { get; }
        public DelegateCommand SetVacuumCommand { get; }
        public DelegateCommand SetStartUpCommand { get; }
        public DelegateCommand SetFilamentAdjustCommand { get; }
        public DelegateCommand CurrentKVAutoCenterCommand { get; }
        public DelegateCommand AllKVAutoCenterCommand { get; }

        #region 构造函数
        /// <summary>
        /// Only wires commands to methods; nothing talks to the PLC until ConnectPlcCommand runs.
        /// </summary>
        public MainWindowViewModel()
        {
            ConnectPlcCommand = new DelegateCommand(ConnectPlc);
            XrayOnCommand = new DelegateCommand(XrayOn);
            XrayOffCommand = new DelegateCommand(XrayOff);
            SetVoltageCommand = new DelegateCommand(SetVoltage);
            SetCurrentCommand = new DelegateCommand(SetCurrent);
            SetWarmUpCommand = new DelegateCommand(SetWarmUp);
            SetVacuumCommand = new DelegateCommand(SetVacuum);
            SetStartUpCommand = new DelegateCommand(SetStartUp);
            SetFilamentAdjustCommand = new DelegateCommand(SetFilamentAdjust);
            CurrentKVAutoCenterCommand = new DelegateCommand(ExecuteCurrentKVAutoCenter);
            AllKVAutoCenterCommand = new DelegateCommand(ExecuteAllKVAutoCenter);

        }
        #endregion

        #region PLC连接
        /// <summary>
        /// First step of the connection chain. The Service is built and its handlers are attached
        /// only once, so repeated clicks reuse it without stacking handlers, but every click calls
        /// Connect again. The next step waits for the Service's Connected event in
        /// OnServiceConnected.
        /// </summary>
        private void ConnectPlc()
        {
            try
            {
                // Because the field is static, a view model created later finds the Service
                // already present and reuses it.
                if (_pviService == null)
                {
                    _pviService = new Service("service");
                    _pviService.Connected += OnServiceConnected;
                    _pviService.Error += OnServiceError;
                }

                _pviService.Connect();
                Console.WriteLine("[Info] 正在连接 PLC...");
            }
            catch (Exception ex)
            {
                // A failed connect is only written to the console; no bound property reports it to
                // the view.
                Console.WriteLine("[Error] PLC 连接失败：" + ex.Message);
            }
        }

        /// <summary>
        /// Second step, run on the Service's Connected event. The Cpu and its TCP/IP settings are
        /// set up only when _cpu is null, so a changed app setting has no effect until
        /// DisposeAllResources clears _cpu and the chain is run again.
        /// </summary>
        private void OnServiceConnected(object sender, PviEventArgs e)
        {
            try
            {
                if (_cpu == null)
                {
                    _cpu = new Cpu(_pviService!, "cpu");
                    _cpu.Connected += OnCpuConnected;

                    _cpu.Connection.DeviceType = DeviceType.TcpIp;
                    // The PLC address comes from the app config key RaySource:PlcIpAddress; when
                    // the key is missing, a built-in default address is used.
                    _cpu.Connection.TcpIp.DestinationIpAddress = System.Configuration.ConfigurationManager.AppSettings["RaySource:PlcIpAddress"] ?? "192.168.12.10";
                    _cpu.Connection.TcpIp.DestinationPort = 11159;
                    _cpu.Connection.TcpIp.SourcePort = 11;
                    _cpu.Connection.TcpIp.SourceStation = 1;
                }

                // Called on every Service Connected event, including for an existing Cpu.
                _cpu.Connect();
                Console.WriteLine("[Info] PVI Service 连接成功，正在连接 CPU...");
            }
            catch (Exception ex)
            {
                Console.WriteLine("[Error] CPU 创建失败：" + ex.Message);
            }
        }

        /// <summary>
        /// Logs only when ErrorCode is non-zero; an Error event that leaves the code at zero is
        /// ignored.
        /// </summary>
        private void OnServiceError(object sender, PviEventArgs e)
        {
            if (_pviService != null)
            {
                int err = _pviService.ErrorCode;
                if (err != 0)
                {
                    string errText = _pviService.GetErrorText(err);
                    Console.WriteLine($"[Warn] PVI Service 错误：错误码={err}，信息={errText}");
                }
            }
        }

        /// <summary>
        /// Last step of the chain; it only reads the PLC clock and logs. Variables are not created
        /// here and wait for XrayOn.
        /// </summary>
        private void OnCpuConnected(object sender, PviEventArgs e)
        {
            _cpu!.ReadDateTime();
            Console.WriteLine("[Info] CPU 连接成功");
        }
        #endregion

        #region 变量连接
        /// <summary>
        /// Builds each variable on _cpu, then activates and connects them, then attaches handlers.
        /// It depends on _cpu having been created by OnServiceConnected. XrayOn calls it on every
        /// press, so each press assigns new Variable objects to the static fields. An exception
        /// skips all remaining steps and is only logged, so later variables may be left unconnected
        /// or without handlers.
        /// </summary>
        private void ConnectVariables()
        {
            try
            {
                varKVS = new Variable(_cpu!, "PC_cmd.r32_TubeVoltage_kV");
                varKVR = new Variable(_cpu!, "PLC_stat.r32_TubeVoltage_kV_ist");
                varMAS = new Variable(_cpu!, "PC_cmd.r32_TubeCurrent_uA");
                varMAR = new Variable(_cpu!, "PLC_stat.r32_TubeCurrent_uA_ist");
                varWarmUpS = new Variable(_cpu!, "PC_cmd.warmUP");
                varWarmUpR = new Variable(_cpu!, "PLC_stat.u32_warmup");
                varVaconS = new Variable(_cpu!, "Vacon");
                varVaconR = new Variable(_cpu!, "PLC_stat.u32_vacuum");
                varInterLockR = new Variable(_cpu!, "Di_Interlock");
                varXonS = new Variable(_cpu!, "PC_cmd.xrayON");
                varXoffS = new Variable(_cpu!, "PC_cmd.xrayOFF");
                varXonR = new Variable(_cpu!, "PLC_stat.bo_Xray_on");
                varStartUpS = new Variable(_cpu!, "PC_cmd.startUP");
                varStartUpR = new Variable(_cpu!, "PLC_stat.u32_startup");
                varVaconRV = new Variable(_cpu!, "Vac.ist_mbar");
                sysErrR = new Variable(_cpu!, "Sys_error[0]");
                sysErrS = new Variable(_cpu!, "Sys_errorquit");
                HSGErrR = new Variable(_cpu!, "HSG_error[0]");
                HSGErrS = new Variable(_cpu!, "HSG_errorquit");
                tubeErrR = new Variable(_cpu!, "Tube_error[0]");
                tubeErrS = new Variable(_cpu!, "Tube_errorquit");
                tubeACErrR = new Variable(_cpu!, "TubeVac_error[0]");
                tubeACErrS = new Variable(_cpu!, "Vac_errorquit");
                varWatchingDog = new Variable(_cpu!, "PLC_stat.bo_Watchdog");
                ALLKVCenter = new Variable(_cpu!, "PC_cmd.autocentALL");
                FilamentAdjust = new Variable(_cpu!, "PC_cmd.filamentadjust");



                // 激活
                varKVS.Active = true; varKVS.Connect();
                varKVR.Active = true; varKVR.Connect();
                varMAS.Active = true; varMAS.Connect();
                varMAR.Active = true; varMAR.Connect();
                varWarmUpS.Active = true; varWarmUpS.Connect();
                varWarmUpR.Active = true; varWarmUpR.Connect();
                varVaconS.Active = true; varVaconS.Connect();
                varVaconR.Active = true; varVaconR.Connect();
                varInterLockR.Active = true; varInterLockR.Connect();
                varXonS.Active = true; varXonS.Connect();
                varXoffS.Active = true; varXoffS.Connect();
                varXonR.Active = true; varXonR.Connect();
                varStartUpS.Active = true; varStartUpS.Connect();
                varStartUpR.Active = true; varStartUpR.Connect();
                varVaconRV.Active = true; varVaconRV.Connect();
                sysErrR.Active = true; sysErrR.Connect();
                sysErrS.Active = true; sysErrS.Connect();
                HSGErrR.Active = true; HSGErrR.Connect();
                HSGErrS.Active = true; HSGErrS.Connect();
                tubeErrR.Active = true; tubeErrR.Connect();
                tubeErrS.Active = true; tubeErrS.Connect();
                tubeACErrR.Active = true; tubeACErrR.Connect();
                tubeACErrS.Active = true; tubeACErrS.Connect();
                varWatchingDog.Active = true; varWatchingDog.Connect();
                ALLKVCenter.Active = true; ALLKVCenter.Connect();
                FilamentAdjust.Active = true; FilamentAdjust.Connect();


                //订阅
                varKVS.ValueChanged += varKVS_ValueChanged;
                // Twelve variables get handlers. The interlock, X-ray state, vacuum value, error,
                // error-acknowledge and watchdog variables are connected but have none, so their
                // values never reach the view.
                varKVR.ValueChanged += varKVR_ValueChanged;
                varMAS.ValueChanged += varMAS_ValueChanged;
                varMAR.ValueChanged += varMAR_ValueChanged;
                varWarmUpS.ValueChanged += varWarmUpS_ValueChanged;
                varWarmUpR.ValueChanged += varWarmUpR_ValueChanged;
                varVaconS.ValueChanged += varVaconS_ValueChanged;
                varVaconR.ValueChanged += varVaconR_ValueChanged;
                varStartUpS.ValueChanged += varStartUpS_ValueChanged;
                varStartUpR.ValueChanged += varStartUpR_ValueChanged;
                // AutoCenterFeedback is updated only here, from the all-kV auto-centre variable;
                // the handler's name refers to current-kV centring.
                ALLKVCenter.ValueChanged += CurrentKVAutoCenter_ValueChanged;
                FilamentAdjust.ValueChanged += FilamentAdjust_ValueChanged;


                // Reached only when every step above succeeded.
                Console.WriteLine("[Info] 所有 PLC 变量已注册并订阅");
            }
            catch (Exception ex)
            {
                Console.WriteLine("[Error] PLC 变量注册失败：" + ex.Message);
            }
        }
        #endregion

        #region 变量反馈更新
        /// <summary>
        /// Handlers read the new value from the sender's Value and convert it with ToString. If a
        /// handler throws, the error is logged and the feedback keeps its previous text.
        /// </summary>
        private void varKVS_ValueChanged(object sender, VariableEventArgs e)
        {
            try
            {
                VoltageFeedback = ((Variable)sender).Value.ToString();
            }
            catch (Exception ex) { Console.WriteLine("[Error] 电压设定反馈更新失败：" + ex.Message); }
        }

        /// <summary>
        /// Shares VoltageFeedback with varKVS, so a readback arriving after a setpoint write
        /// replaces the setpoint text.
        /// </summary>
        private void varKVR_ValueChanged(object sender, VariableEventArgs e)
        {
            try
            {
                VoltageFeedback = ((Variable)sender).Value.ToString();
            }
            catch (Exception ex) { Console.WriteLine("[Error] 电压反馈更新失败：" + ex.Message); }
        }

        private void varMAS_ValueChanged(object sender, VariableEventArgs e)
        {
            try
            {
                // Shares CurrentFeedback with varMAR; the last of the two to change is displayed.
                CurrentFeedback = ((Variable)sender).Value.ToString();
            }
            catch (Exception ex) { Console.WriteLine("[Error] 电流设定反馈更新失败：" + ex.Message); }
        }

        private void varMAR_ValueChanged(object sender, VariableEventArgs e)
        {
            try
            {
                CurrentFeedback = ((Variable)sender).Value.ToString();
            }
            catch (Exception ex) { Console.WriteLine("[Error] 电流反馈更新失败：" + ex.Message); }
        }
        private void varWarmUpS_ValueChanged(object sender, VariableEventArgs e)
        {
            try
            {
                // Passes through MapWarmUpStatus; for example the code "33" is shown as "需要训机".
                WarmUpFeedback = MapWarmUpStatus(((Variable)sender).Value.ToString());
            }
            catch (Exception ex) { Console.WriteLine("[Error] 暖机设定反馈更新失败：" + ex.Message); }
        }

        private void varWarmUpR_ValueChanged(object sender, VariableEventArgs e)
        {
            try
            {
                WarmUpFeedback = MapWarmUpStatus(((Variable)sender).Value.ToString());
            }
            catch (Exception ex) { Console.WriteLine("[Error] 暖机反馈更新失败：" + ex.Message); }
        }

        private void varVaconS_ValueChanged(object sender, VariableEventArgs e)
        {
            try
            {
                // Passes through MapVacuumStatus; for example "2" is shown as "真空准备好", and any
                // unlisted code is shown as "未知状态".
                VacuumFeedback = MapVacuumStatus(((Variable)sender).Value.ToString());
            }
            catch (Exception ex) { Console.WriteLine("[Error] 真空设定反馈更新失败：" + ex.Message); }
        }

        private void varVaconR_ValueChanged(object sender, VariableEventArgs e)
        {
            try
            {
                VacuumFeedback = MapVacuumStatus(((Variable)sender).Value.ToString());
            }
            catch (Exception ex) { Console.WriteLine("[Error] 真空反馈更新失败：" + ex.Message); }
        }

        private void varStartUpS_ValueChanged(object sender, VariableEventArgs e)
        {
            try
            {
                // Start-up codes use MapStartUpStatus, which has no entry for "33", so that code
                // is shown as unknown.
                StartUpFeedback = MapStartUpStatus(((Variable)sender).Value.ToString());
            }
            catch (Exception ex) { Console.WriteLine("[Error] 训机设定反馈更新失败：" + ex.Message); }
        }

        private void varStartUpR_ValueChanged(object sender, VariableEventArgs e)
        {
            try
            {
                StartUpFeedback = MapStartUpStatus(((Variable)sender).Value.ToString());
            }
            catch (Exception ex) { Console.WriteLine("[Error] 训机反馈更新失败：" + ex.Message); }
        }

        private void CurrentKVAutoCenter_ValueChanged(object sender, VariableEventArgs e)
        {
            try
            {
                // Subscribed only to ALLKVCenter in ConnectVariables, not to the
                // CurrentKVAutoCenter field.
                AutoCenterFeedback = MapAutoCenterStatus(((Variable)sender).Value.ToString());
            }
            catch (Exception ex) { Console.WriteLine("[Error] 自动定心反馈更新失败：" + ex.Message); }
        }
        private void FilamentAdjust_ValueChanged(object sender, VariableEventArgs e)
        {
            try
            {
                // The filament value is both written by SetFilamentAdjust and shown here through
                // MapFilamentAdjustStatus.
                FilamentAdjustFeedback = MapFilamentAdjustStatus(((Variable)sender).Value.ToString());
            }
            catch (Exception ex) { Console.WriteLine("[Error] 灯丝校准反馈更新失败：" + ex.Message); }
        }


        #endregion

        #region 断开变量
        /// <summary>
        /// Releases the variables in a fixed order, then blanks every feedback string.
        /// DeactivateAndDispose catches its own errors, so one failing variable does not stop the
        /// rest; the outer catch covers the feedback setters and logging.
        /// </summary>
        private void DisconnectAndDisposeVariables()
        {
            try
            {
                DeactivateAndDispose(ref varKVS);
                DeactivateAndDispose(ref varKVR);
                DeactivateAndDispose(ref varMAS);
                DeactivateAndDispose(ref varMAR);
                DeactivateAndDispose(ref varWarmUpS);
                DeactivateAndDispose(ref varWarmUpR);
                DeactivateAndDispose(ref varVaconS);
                DeactivateAndDispose(ref varVaconR);
                DeactivateAndDispose(ref varVaconRV);
                DeactivateAndDispose(ref varInterLockR);
                DeactivateAndDispose(ref varStartUpS);
                DeactivateAndDispose(ref varStartUpR);
                DeactivateAndDispose(ref FilamentAdjust);
                // Passed like the rest; when the field is null, the null check in
                // DeactivateAndDispose makes this a no-op.
                DeactivateAndDispose(ref CurrentKVAutoCenter);


                DeactivateAndDispose(ref ALLKVCenter);
                DeactivateAndDispose(ref varXonS);
                DeactivateAndDispose(ref varXoffS);
                DeactivateAndDispose(ref varXonR);
                DeactivateAndDispose(ref sysErrR);
                DeactivateAndDispose(ref sysErrS);
                DeactivateAndDispose(ref HSGErrR);
                DeactivateAndDispose(ref HSGErrS);
                DeactivateAndDispose(ref tubeErrR);
                DeactivateAndDispose(ref tubeErrS);
                DeactivateAndDispose(ref tubeACErrR);
                DeactivateAndDispose(ref tubeACErrS);
                DeactivateAndDispose(ref varWatchingDog);

                // Cleared so the view shows no values left over from the released variables.
                VoltageFeedback = string.Empty;
                CurrentFeedback = string.Empty;
                WarmUpFeedback = string.Empty;
                VacuumFeedback = string.Empty;
                StartUpFeedback = string.Empty;
                FilamentAdjustFeedback = string.Empty;
                AutoCenterFeedback = string.Empty;
                Console.WriteLine("[Info] 所有 PLC 变量已断开并释放");
            }
            catch (Exception ex)
            {
                Console.WriteLine("[Error] PLC 变量断开失败：" + ex.Message);
            }
        }

        /// <summary>
        /// Takes the field by ref so that setting it to null clears the static field itself. The
        /// steps run in order: deactivate, disconnect, dispose, then clear. If any step throws, a
        /// warning is logged and the field keeps its old reference, so a later call tries the
        /// release again.
        /// </summary>
        private void DeactivateAndDispose(ref Variable variable)
        {
            if (variable != null)
            {
                try
                {
                    variable.Active = false;
                    variable.Disconnect();
                    variable.Dispose();
                    variable = null!;
                }
                catch (Exception ex)
                {
                    Console.WriteLine("[Warn] 变量释放异常：" + ex.Message);
                }
            }
        }

        /// <summary>
        /// Public teardown that releases variables first, then the Cpu, then the Service. Unlike
        /// XrayOff, it also nulls _cpu and _pviService, so ConnectPlc must run again and rebuilds
        /// both using the current config.
        /// </summary>
        public void DisposeAllResources()
        {
            // Variables are built on the Cpu, so they are released before it.
            DisconnectAndDisposeVariables();

            try
            {
                if (_cpu != null)
                {
                    _cpu.Disconnect();
                    _cpu.Dispose();
                    _cpu = null;
                }
                // The Cpu is built on the Service, so the Service is released last.
                if (_pviService != null)
                {
                    _pviService.Disconnect();
                    _pviService.Dispose();
                    _pviService = null;
                }
                Console.WriteLine("[Info] 所有 PVI 资源已释放");
            }
            catch (Exception ex)
            {
                Console.WriteLine("[Error] PVI 资源释放失败：" + ex.Message);
            }
        }
        #endregion





        #region 控制方法
        /// <summary>
        /// Creates and connects the variables, then commands X-ray on.
        /// </summary>
        private void XrayOn()
        {
            try
            {

                // Creating the variables here is what makes the Set commands active; until this
                // runs, each of them finds a null variable and returns.
                ConnectVariables(); // 先连接所有变量
                // Guards against ConnectVariables failing before these two were assigned.
                if (varXonS != null && varXoffS != null)
                {
                    // 与 Comet Host 相同：置 xrayON，复位 xrayOFF | as the Comet host does: set xrayON, clear xrayOFF
                    varXonS.Value = true;
                    // The two writes are separate calls: ON is written true before OFF is cleared,
                    // and a failure between them leaves only the first write done.
                    varXonS.WriteValue();
                    varXoffS.Value = false;
                    varXoffS.WriteValue();
                }
                // Printed even if ConnectVariables failed, since that method catches and logs its
                // own errors.
                Console.WriteLine("[Info] 射线源 ON：所有变量已连接");
            }
            catch (Exception ex) { Console.WriteLine("[Error] 射线源 ON 失败：" + ex.Message); }
        }

        /// <summary>
        /// Commands X-ray off and then releases the variables. When the variables are already null
        /// (never switched on, or already off), nothing is written, but the release and the log
        /// still run.
        /// </summary>
        private void XrayOff()
        {
            try
            {

                if (varXoffS != null && varXonS != null)
                {
                    // 与 Comet Host 相同：置 xrayOFF，复位 xrayON | as the Comet host does: set xrayOFF, clear xrayON
                    varXoffS.Value = true;
                    varXoffS.WriteValue();
                    varXonS.Value = false;
                    varXonS.WriteValue();
                }
                // After this, every Set command does nothing until the next XrayOn.
                DisconnectAndDisposeVariables(); // 射线源关闭时断开连接释放静态变量
                Console.WriteLine("[Info] 射线源 OFF：所有变量已断开");
            }
            catch (Exception ex) { Console.WriteLine("[Error] 射线源 OFF 失败：" + ex.Message); }
        }

        /// <summary>
        /// Copies VoltageSetValue into the setpoint variable and writes it. Null or empty text is
        /// passed unchanged, and converting it to the PLC's type is left to the library. The
        /// success log means only that WriteValue returned; the PLC's view comes back through
        /// VoltageFeedback.
        /// </summary>
        private void SetVoltage()
        {
            try
            {
                if (varKVS != null)
                {
                    varKVS.Value = VoltageSetValue;
                    varKVS.WriteValue();
                    Console.WriteLine("[Info] 电压设置成功：" + VoltageSetValue + " kV");
                }
            }
            catch (Exception ex) { Console.WriteLine("[Error] 电压写入失败：" + ex.Message); }
        }

        /// <summary>
        /// Same pattern for the current setpoint, with the log line naming μA.
        /// </summary>
        private void SetCurrent()
        {
            try
            {
                if (varMAS != null)
                {
                    varMAS.Value = CurrentSetValue;
                    varMAS.WriteValue();
                    Console.WriteLine("[Info] 电流设置成功：" + CurrentSetValue + " μA");
                }
            }
            catch (Exception ex) { Console.WriteLine("[Error] 电流写入失败：" + ex.Message); }
        }

        /// <summary>
        /// Writes VacuumSetValue to the vacuum command variable; progress comes back as mapped text
        /// in VacuumFeedback.
        /// </summary>
        private void SetVacuum()
        {
            try
            {
                if (varVaconS != null)
                {
                    varVaconS.Value = VacuumSetValue;
                    varVaconS.WriteValue();
                    Console.WriteLine("[Info] 真空设置成功：" + VacuumSetValue);
                }
            }
            catch (Exception ex) { Console.WriteLine("[Error] 真空写入失败：" + ex.Message); }
        }

        /// <summary>
        /// Writes WarmUpSetValue; the warm-up readback is mapped through MapWarmUpStatus.
        /// </summary>
        private void SetWarmUp()
        {
            try
            {
                if (varWarmUpS != null)
                {
                    varWarmUpS.Value = WarmUpSetValue;
                    varWarmUpS.WriteValue();
                    Console.WriteLine("[Info] 暖机设置成功：" + WarmUpSetValue);
                }
            }
            catch (Exception ex) { Console.WriteLine("[Error] 暖机写入失败：" + ex.Message); }
        }

        /// <summary>
        /// Writes StartUpSetValue; the result is shown through MapStartUpStatus.
        /// </summary>
        private void SetStartUp()
        {
            try
            {
                if (varStartUpS != null)
                {
                    varStartUpS.Value = StartUpSetValue;
                    varStartUpS.WriteValue();
                    Console.WriteLine("[Info] 训机设置成功：" + StartUpSetValue);
                }
            }
            catch (Exception ex) { Console.WriteLine("[Error] 训机写入失败：" + ex.Message); }
        }


        /// <summary>
        /// Writes FilamentAdjustSetValue to the same variable whose changes fill
        /// FilamentAdjustFeedback.
        /// </summary>
        private void SetFilamentAdjust()
        {
            try
            {
                if (FilamentAdjust != null)
                {
                    FilamentAdjust.Value = FilamentAdjustSetValue;
                    FilamentAdjust.WriteValue();
                    Console.WriteLine("[Info] 灯丝校准设置成功：" + FilamentAdjustSetValue);
                }
            }
            catch (Exception ex) { Console.WriteLine("[Error] 灯丝校准写入失败：" + ex.Message); }
        }
        /// <summary>
        /// Writes AutoCenterSetValue to the CurrentKVAutoCenter variable when that field is
        /// non-null. It shares its input text with ExecuteAllKVAutoCenter.
        /// </summary>
        private void ExecuteCurrentKVAutoCenter()
        {
            try
            {
                if (CurrentKVAutoCenter != null)
                {
                    CurrentKVAutoCenter.Value = AutoCenterSetValue;
                    CurrentKVAutoCenter.WriteValue();
                    Console.WriteLine("[Info] 当前电压自动定心设置成功：" + AutoCenterSetValue);
                }
            }
            catch (Exception ex) { Console.WriteLine("[Error] 当前电压自动定心写入失败：" + ex.Message); }
        }

        /// <summary>
        /// Writes the same AutoCenterSetValue to the all-kV auto-centre variable; that variable's
        /// changes come back through AutoCenterFeedback.
        /// </summary>
        private void ExecuteAllKVAutoCenter()
        {
            try
            {
                if (ALLKVCenter != null)
                {
                    ALLKVCenter.Value = AutoCenterSetValue;
                    ALLKVCenter.WriteValue();
                    Console.WriteLine("[Info] 全部电压自动定心设置成功：" + AutoCenterSetValue);
                }
            }
            catch (Exception ex) { Console.WriteLine("[Error] 全部电压自动定心写入失败：" + ex.Message); }
        }
        #endregion




        #region 状态码映射方法
        /// <summary>
        /// Each map compares the exact string from Value.ToString with its listed codes. Any other
        /// text, including an empty string, yields "未知状态".
        /// </summary>
        internal static string MapVacuumStatus(string code)
        {
            return code switch
            {
                "0" => "初始状态",
                "1" => "抽真空中",
                "2" => "真空准备好",
                "22" => "真空值<1e-5mbar",
                "30" => "真空泵未使能",
                "40" => "真空泵通风能",
                _ => "未知状态"
            };
        }

        /// <summary>
        /// Codes 0 to 3 plus "33"; the labels use the same wording as the start-up map.
        /// </summary>
        internal static string MapWarmUpStatus(string code)
        {
            return code switch
            {
                "0" => "初始状态",
                "1" => "训机中",
                "2" => "训机完成到最大电压",
                "3" => "训机因故障失败",
                "33" => "需要训机",
                _ => "未知状态"
            };
        }

        /// <summary>
        /// Codes 0 to 3 only; "33", which the warm-up and filament maps accept, falls through to
        /// "未知状态" here.
        /// </summary>
        internal static string MapStartUpStatus(string code)
        {
            return code switch
            {
                "0" => "初始状态",
                "1" => "训机中",
                "2" => "训机完成",
                "3" => "训机因故障失败",
                _ => "未知状态"
            };
        }
        /// <summary>
        /// Same code set as the warm-up map, 0 to 3 plus "33", with filament-adjust labels.
        /// </summary>
        internal static string MapFilamentAdjustStatus(string code)
        {
            return code switch
            {
                "0" => "初始状态",
                "1" => "灯丝校准中",
                "2" => "灯丝校准完成",
                "3" => "灯丝校准因故障失败",
                "33" => "需要灯丝校准",
                _ => "未知状态"
            };
        }
        /// <summary>
        /// Codes 0 to 3 only; its result is used by the handler wired to the all-kV auto-centre
        /// variable.
        /// </summary>
        internal static string MapAutoCenterStatus(string code)
        {
            return code switch
            {
                "0" => "初始状态",
                "1" => "自动定心中",
                "2" => "自动定心完成",
                "3" => "定心因故障失败",
                _ => "未知状态"
            };
        }
        #endregion
    }
}
