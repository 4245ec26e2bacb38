/*
 * Runs the ray source service end to end through its module in a Unity container. The test side
 * connects to the same PVI variables as the tube's PLC, so it can read the commands the service
 * writes and write the status the service reads. RaySourceFixture builds the container, deletes
 * the stored variables, connects as the PLC and then initializes the service once for all tests in
 * RaySourceTests, so variable values and service state carry from one test to the next. WaitUntil
 * polls because status reaches the service asynchronously. RaySourceRuleTests uses no PLC and
 * checks the progress rules and the config save and load on their own.
 */
using BR.AN.PviServices;
using MELVANOR.Common.Configs;
using MELVANOR.Common.Database.Implementations;
using MELVANOR.Common.Database.Interfaces;
using MELVANOR.Common.Localization.Implementations;
using MELVANOR.Common.Localization.Interfaces;
using MELVANOR.Common.Logging.Interfaces;
using MELVANOR.Hardware.RaySource.Abstractions.Enums;
using MELVANOR.Hardware.RaySource.Abstractions.Events;
using MELVANOR.Hardware.RaySource.Comet.Messages.Responses;
using MELVANOR.Hardware.RaySource.Config;
using MELVANOR.Hardware.RaySource.Module;
using MELVANOR.Hardware.RaySource.Services;
using Prism.Events;
using Prism.Ioc;
using Xunit;

namespace Backend.Tests.RaySource;

/// <summary>
/// The ray source as XplorePlane joins it (RaySourceModule over the container), driving the real Comet host process
/// over the PVI stand-in; the test plays the tube's PLC by writing its PVI variables (127.0.0.1, RaySource:* in App.config).
/// </summary>
public sealed class RaySourceFixture : IDisposable
{
    /// <summary>
    /// Public so tests can resolve what the module registered, such as the filament lifetime
    /// service and the event aggregator.
    /// </summary>
    public readonly UnityContainerExtension Container = new();
    public readonly IRaySourceService Service;
    public readonly RaySourceConfig Config;
    /// <summary>
    /// The PVI Cpu that PlcWrite and PlcRead use to act as the PLC.
    /// </summary>
    private readonly Cpu _plc;

    public RaySourceFixture()
    {
        // Each fixture gets a new temporary folder for logs and the SQLite file, so it works on
        // its own database file.
        var folder = Directory.CreateTempSubdirectory("raysource-tests").FullName;
        var logger = Backend.Tests.Common.CommonTests.NewLogger(folder);
        // The shared services are registered first, then the module registers its types, and
        // OnInitialized runs after that; the filament test relies on OnInitialized having started
        // the filament lifetime service.
        Container.RegisterInstance<ILoggerService>(logger);
        Container.RegisterInstance<ILocalizationService>(new LocalizationService());
        Container.RegisterInstance<IDbContext>(new SqliteContext(new SqliteConfig { DbFilePath = Path.Combine(folder, "xp.db") }, logger));
        Container.RegisterInstance<IEventAggregator>(new EventAggregator());
        var module = new RaySourceModule();
        module.RegisterTypes(Container);
        module.OnInitialized(Container);
        // The PLC address and port below come from the same RaySourceConfig the service uses.
        Config = Container.Resolve<RaySourceConfig>();

        // 清空 PLC 变量，再以 PLC 身份连接 | fresh PLC memory, then connect as the PLC
        var store = Path.Combine(Path.GetTempPath(), "BR.AN.PviServices", $"{Config.PlcIpAddress}_{Config.PlcPort}");
        // Deleting the stored variable folder for this address and port removes values left from
        // earlier runs, so the PLC side starts with fresh memory.
        if (Directory.Exists(store)) Directory.Delete(store, true);
        var pvi = new Service("plc");
        pvi.Connect();
        _plc = new Cpu(pvi, "cpu");
        // The Cpu connects over TCP/IP to the configured address and port.
        _plc.Connection.DeviceType = DeviceType.TcpIp;
        _plc.Connection.TcpIp.DestinationIpAddress = Config.PlcIpAddress;
        _plc.Connection.TcpIp.DestinationPort = Config.PlcPort;
        _plc.Connect();

        Service = Container.Resolve<IRaySourceService>();
        // The constructor blocks on the asynchronous initialization, which runs only after the PLC
        // side is connected, and keeps the outcome in InitResult for the first test to check.
        InitResult = Service.InitializeAndConnectAsync().GetAwaiter().GetResult();
        // Connection is reported asynchronously, so the fixture waits up to the default 10 seconds
        // before any test runs.
        RaySourceTests.WaitUntil(() => Service.IsConnected);
    }

    public MELVANOR.Hardware.RaySource.Abstractions.XRayResult InitResult { get; }

    /// <summary>
    /// Each call creates, connects, writes and disposes its own Variable, with the value given as a
    /// string such as "1" or "79.5".
    /// </summary>
    public void PlcWrite(string name, string value)
    {
        var v = new Variable(_plc, name);
        v.Connect();
        v.Value = value;
        v.WriteValue();
        v.Dispose();
    }

    /// <summary>
    /// Returns the value's string form, which is what tests compare, for example "1" for a set
    /// command flag.
    /// </summary>
    public string PlcRead(string name)
    {
        var v = new Variable(_plc, name);
        v.Connect();
        var value = v.Value.ToString()!;
        v.Dispose();
        return value;
    }

    public void Dispose() => Service.Dispose();
}

public class RaySourceTests : IClassFixture<RaySourceFixture>
{
    private readonly RaySourceFixture _f;

    public RaySourceTests(RaySourceFixture fixture) => _f = fixture;

    /// <summary>
    /// Polls every 20 ms until the condition holds or the timeout passes, then asserts it once
    /// more, so a condition still false at the deadline fails the test instead of returning
    /// silently.
    /// </summary>
    internal static void WaitUntil(Func<bool> condition, int timeoutMs = 10000)
    {
        var end = DateTime.UtcNow.AddMilliseconds(timeoutMs);
        while (!condition() && DateTime.UtcNow < end) Thread.Sleep(20);
        Assert.True(condition());
    }

    [Fact]
    public void InitializeAndConnect_StartsHostAndConnectsVariables()
    {
        Assert.True(_f.InitResult.Success, _f.InitResult.ErrorMessage);
        Assert.True(_f.Service.IsInitialized);
        Assert.True(_f.Service.IsConnected);                 // VariablesConnected + RaySourceConnected pushes
        Assert.NotEqual(RaySourceStatus.Unavailable, _f.Service.CurrentStatus);
    }

    [Fact]
    public void TurnOnOff_WritesTubeCommands_AndFilamentLifetimeAccumulatesInSqlite()
    {
        var filament = _f.Container.Resolve<IFilamentLifetimeService>();
        Assert.True(filament.IsInitialized);                 // started by the module
        // The total is taken before switching on, since earlier tests in this fixture may already
        // have added to it.
        var before = filament.GetTotalLifeSeconds();

        Assert.True(_f.Service.TurnOn().Success);
        Assert.Equal(RaySourceStatus.Opened, _f.Service.CurrentStatus);
        Assert.Equal("1", _f.PlcRead("PC_cmd.xrayON"));
        Assert.True(filament.IsFilamentOn);
        // Sleeping just over a second lets at least one second of filament time accumulate, which
        // the check after TurnOff needs.
        Thread.Sleep(1100);

        Assert.True(_f.Service.TurnOff().Success);
        Assert.Equal(RaySourceStatus.Closed, _f.Service.CurrentStatus);
        Assert.Equal("1", _f.PlcRead("PC_cmd.xrayOFF"));
        // Turning off sets the OFF command and also clears the ON command.
        Assert.Equal("0", _f.PlcRead("PC_cmd.xrayON"));
        Assert.False(filament.IsFilamentOn);
        Assert.True(filament.GetTotalLifeSeconds() - before >= 1);

        // 新服务实例从数据库读回累计值 | a new service instance reads the total back from the database
        var again = new FilamentLifetimeService(_f.Container.Resolve<IDbContext>(), _f.Config, _f.Container.Resolve<ILoggerService>());
        // A second service over the same database must report the same total to three decimals, so
        // the total is persisted and not only held in memory.
        Assert.True(again.Initialize());
        Assert.Equal(filament.GetTotalLifeSeconds(), again.GetTotalLifeSeconds(), 3);
    }

    [Fact]
    public void SetVoltage_ReachesTube_AndReadsBack()
    {
        Assert.True(_f.Service.SetVoltage(80).Success);
        Assert.Equal("80", _f.PlcRead("PC_cmd.r32_TubeVoltage_kV"));
        // The status reports the set voltage only after the service reads it back, hence the wait.
        WaitUntil(() => ((SystemStatusData)_f.Service.ReadSystemStatus().Data).SetVoltage == 80);

        // Acting as the PLC, the test sets the measured voltage that ReadVoltage must return.
        _f.PlcWrite("PLC_stat.r32_TubeVoltage_kV_ist", "79.5");
        WaitUntil(() => _f.Service.ReadVoltage().GetFloat() == 79.5f);
    }

    [Fact]
    public void SetVoltageOrCurrent_OutOfRange_Refused()
    {
        // Setting the current command to 0 first makes any write from the refused calls visible
        // below.
        _f.PlcWrite("PC_cmd.r32_TubeCurrent_uA", "0");
        var result = _f.Service.SetCurrent(_f.Config.MaxCurrent + 1);
        Assert.False(result.Success);
        Assert.Contains("超出范围", result.ErrorMessage);
        Assert.False(_f.Service.SetVoltage(_f.Config.MinVoltage - 1).Success);
        // The pause gives a write that should not happen time to arrive before the variable is
        // checked.
        Thread.Sleep(100);
        Assert.Equal("0", _f.PlcRead("PC_cmd.r32_TubeCurrent_uA"));
    }

    [Fact]
    public void ReadStatusAndErrors_FromTubeVariables()
    {
        string? pushedError = null;
        _f.Container.Resolve<IEventAggregator>().GetEvent<ErrorOccurredEvent>().Subscribe(e => pushedError = e);
        _f.PlcWrite("Di_Interlock", "1");
        _f.PlcWrite("PLC_stat.u32_vacuum", "2");
        // 6152 is 0x1808, so the tube error is expected back as the four hex digits 1808.
        _f.PlcWrite("Tube_error[0]", "6152");

        WaitUntil(() => _f.Service.ReadSystemStatus().Data is SystemStatusData { IsInterlockActive: true, VacuumStatus: "2" });
        WaitUntil(() => ((ErrorDataResponse)_f.Service.CheckErrors().Data).TubeError == "1808");
        // No system error was written, and it reads as 0000.
        Assert.Equal("0000", ((ErrorDataResponse)_f.Service.CheckErrors().Data).SystemError);
        // The pushed ErrorOccurredEvent message names the variable and the hex code.
        WaitUntil(() => pushedError?.Contains("Tube_error[0] = 1808") == true);
        // Clearing the error keeps it out of later tests that share this fixture.
        _f.PlcWrite("Tube_error[0]", "0");
    }

    [Fact]
    public void WarmUp_ProgressCompletes_WhenTubeStatusSaysDone()
    {
        // PLC：暖机中，电压 40 kV（先于订阅，免得其他用例留下的电压进入计算）| PLC: warming up at 40 kV, seen before subscribing
        _f.PlcWrite("PLC_stat.u32_warmup", "1");
        // The test waits until the service sees 40 kV before subscribing, so voltages left by
        // earlier tests do not enter the calculation.
        _f.PlcWrite("PLC_stat.r32_TubeVoltage_kV_ist", "40");
        WaitUntil(() => _f.Service.ReadSystemStatus().Data is SystemStatusData { ActualVoltage: 40 });
        // OnStatus feeds every StatusUpdatedEvent to the calculator, so last holds the progress
        // for the most recent status.
        var calculator = new OperationProgressCalculator(OperationType.WarmUp, _f.Config);
        ProgressResult? last = null;
        var evt = _f.Container.Resolve<IEventAggregator>().GetEvent<StatusUpdatedEvent>();
        void OnStatus(SystemStatusData d) => last = calculator.Calculate(d);
        evt.Subscribe(OnStatus);

        Assert.True(_f.Service.WarmUp().Success);
        Assert.Equal("1", _f.PlcRead("PC_cmd.warmUP"));
        // At 40 kV, with warm-up still in progress, the calculator reports 20 and not complete.
        WaitUntil(() => last is { Progress: 20, IsCompleted: false });
        // 然后完成，电压 220 kV | then done at 220 kV
        _f.PlcWrite("PLC_stat.r32_TubeCurrent_uA_ist", "100");
        _f.PlcWrite("PLC_stat.r32_TubeVoltage_kV_ist", "220");
        // The done code is written last, after current and voltage, so a status that carries it
        // already shows 220 kV.
        _f.PlcWrite("PLC_stat.u32_warmup", "2");
        WaitUntil(() => last is { Progress: 100, IsCompleted: true });
        // Unsubscribing stops the calculator from receiving status during later tests.
        evt.Unsubscribe(OnStatus);
    }
}

public class RaySourceRuleTests
{
    [Fact]
    public void ProgressCalculator_NeverGoesBack_CompletesOnlyWithDoneCodeAndTarget()
    {
        // Each calculator keeps state between calls, so the order of the calls below matters.
        var config = new RaySourceConfig();   // MaxVoltage 225
        var warm = new OperationProgressCalculator(OperationType.WarmUp, config);
        Assert.Equal(25, warm.Calculate(new SystemStatusData { ActualVoltage = 50, ActualCurrent = 0 }).Progress);
        Assert.Equal(75, warm.Calculate(new SystemStatusData { ActualVoltage = 60, ActualCurrent = 100 }).Progress);
        // Progress stays at the highest value seen, so a lower voltage still reports 75.
        Assert.Equal(75, warm.Calculate(new SystemStatusData { ActualVoltage = 10 }).Progress);                // never back
        Assert.False(warm.Calculate(new SystemStatusData { ActualVoltage = 150, ActualCurrent = 100, WarmUpStatus = "2" }).IsCompleted);
        // The done code alone is not enough: warm-up is not complete at 150 kV but is at 210 kV.
        Assert.True(warm.Calculate(new SystemStatusData { ActualVoltage = 210, ActualCurrent = 100, WarmUpStatus = "2" }).IsCompleted);

        // 训机：状态码 2 但未到第 6 阶段 → 未完成 | training: code 2 before phase 6 is not done
        var training = new OperationProgressCalculator(OperationType.Training, config);
        // A training done code seen at only 50 kV does not count as complete.
        Assert.False(training.Calculate(new SystemStatusData { ActualVoltage = 50, StartUpStatus = "2" }).IsCompleted);

        var filament = new OperationProgressCalculator(OperationType.FilamentCalibration, config);
        // Filament calibration follows current and FilamentAdjustStatus: 440 with status 1 reports
        // 50, and 850 with status 2 completes.
        Assert.Equal(50, filament.Calculate(new SystemStatusData { ActualCurrent = 440, FilamentAdjustStatus = "1" }).Progress);
        Assert.True(filament.Calculate(new SystemStatusData { ActualCurrent = 850, FilamentAdjustStatus = "2" }).IsCompleted);

        var center = new OperationProgressCalculator(OperationType.AutoCenter, config);
        Assert.False(center.Calculate(new SystemStatusData { ActualVoltage = 150, AutoCenterStatus = "2" }).IsCompleted);
        // Auto-centre also needs the voltage as well as status 2, and at 201 kV progress reaches
        // 100.
        Assert.Equal(100, center.Calculate(new SystemStatusData { ActualVoltage = 201, AutoCenterStatus = "2" }).Progress);
    }

    [Fact]
    public void ConfigLoader_SaveThenLoad_KeepsValuesIncludingHostExePath()
    {
        // With no path, LoadConfig reads the tests' App.config.
        Assert.Equal("Host/MELVANOR.Hardware.RaySource.Comet.Host", ConfigLoader.LoadConfig().HostExePath);

        var path = Path.Combine(Directory.CreateTempSubdirectory("raysource-config").FullName, "app.config");
        // The file starts with an empty appSettings block, so every value read back must have been
        // written by SaveConfig.
        File.WriteAllText(path, "<?xml version=\"1.0\" encoding=\"utf-8\"?><configuration><appSettings /></configuration>");
        ConfigLoader.SaveConfig(new RaySourceConfig { HostExePath = "/opt/host", PlcIpAddress = "127.0.0.1", MaxVoltage = 160.5f, SerialNumber = "SN-1" }, path);

        var loaded = ConfigLoader.LoadConfig(path);
        Assert.Equal("/opt/host", loaded.HostExePath);
        Assert.Equal("127.0.0.1", loaded.PlcIpAddress);
        Assert.Equal(160.5f, loaded.MaxVoltage);
        Assert.Equal("SN-1", loaded.SerialNumber);
        Assert.Equal(30000, loaded.InitializationTimeout);   // untouched default written and read back
    }
}
