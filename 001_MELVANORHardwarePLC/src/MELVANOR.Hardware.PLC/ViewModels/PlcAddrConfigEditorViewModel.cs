/*
 * Holds the state of an editor window for PLC connection settings and named signal groups, and
 * saves both back to disk. At construction it reads the PLC settings through ConfigLoader,
 * resolves the XML file path from AppSettings, builds the commands and then loads the groups
 * through XmlSignalParser. Each edit to a PLC setting, group or signal list sets
 * HasUnsavedChanges. Save first checks every group and signal, then writes the XML file and
 * finally the App.config settings. A successful load or a complete save clears the flag.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using Prism.Commands;
using Prism.Mvvm;
using MELVANOR.Hardware.PLC.Configs;
using MELVANOR.Hardware.PLC.Helpers;
using MELVANOR.Hardware.PLC.Models;
using MELVANOR.Common.Logging.Interfaces;
using MELVANOR.Common.Localization;
using System.IO;
using System.Configuration;
using System.Linq;

namespace MELVANOR.Hardware.PLC.ViewModels
{
    /// <summary>
    /// PLC 信号地址定义编辑器 ViewModel
    /// PLC Signal Address Definition Editor ViewModel
    /// </summary>
    public class PlcAddrConfigEditorViewModel : BindableBase
    {
        #region 字段 (Fields)

        /// <summary>
        /// Reads the group list from XmlFilePath in LoadSignals and writes it back in ExecuteSave,
        /// so the same path is used for both directions.
        /// </summary>
        private readonly XmlSignalParser _xmlParser;
        /// <summary>
        /// Used once, during construction, to fill the PLC setting fields. Saving does not use it
        /// and writes App.config directly.
        /// </summary>
        private readonly ConfigLoader _configLoader;
        /// <summary>
        /// Scoped to this view model through ForModule in the constructor.
        /// </summary>
        private readonly ILoggerService _logger;

        #endregion

        #region 属性 (Properties)

        /// <summary>
        /// 所有已加载的 Group 集合
        /// All loaded signal groups
        /// </summary>
        public ObservableCollection<SignalGroup> Groups { get; }

        /// <summary>
        /// AddSignalCommand adds to this group, and the rename and delete commands act on it.
        /// Changing the selection does not mark the editor as changed.
        /// </summary>
        private SignalGroup _selectedGroup;
        /// <summary>
        /// 当前选中的 Group（用于显示该组下的信号列表）
        /// Currently selected signal group (to display signals in that group)
        /// </summary>
        public SignalGroup SelectedGroup
        {
            get => _selectedGroup;
            set => SetProperty(ref _selectedGroup, value);
        }

        // ========== PLC 配置（全局） ==========

        private string _ipAddress;
        /// <summary>
        /// PLC IP 地址
        /// PLC IP address
        /// </summary>
        public string IpAddress
        {
            get => _ipAddress;
            set
            {
                // Prism's SetProperty returns true only when the value actually differs, so
                // assigning the same IP again leaves HasUnsavedChanges as it was. Each PLC setting
                // below follows this pattern.
                if (SetProperty(ref _ipAddress, value))
                    HasUnsavedChanges = true;
            }
        }

        private int _port;
        /// <summary>
        /// PLC 端口号
        /// PLC port number
        /// </summary>
        public int Port
        {
            get => _port;
            set
            {
                if (SetProperty(ref _port, value))
                    HasUnsavedChanges = true;
            }
        }

        private short _rack;
        /// <summary>
        /// PLC 机架号
        /// PLC rack number
        /// </summary>
        public short Rack
        {
            get => _rack;
            set
            {
                if (SetProperty(ref _rack, value))
                    HasUnsavedChanges = true;
            }
        }

        private short _slot;
        /// <summary>
        /// PLC 槽位号
        /// PLC slot number
        /// </summary>
        public short Slot
        {
            get => _slot;
            set
            {
                if (SetProperty(ref _slot, value))
                    HasUnsavedChanges = true;
            }
        }

        /// <summary>
        /// If the configuration cannot be loaded, this stays at the enum's zero value.
        /// </summary>
        private PlcType _selectedPlcType;
        /// <summary>
        /// PLC 型号
        /// PLC type
        /// </summary>
        public PlcType SelectedPlcType
        {
            get => _selectedPlcType;
            set
            {
                if (SetProperty(ref _selectedPlcType, value))
                    HasUnsavedChanges = true;
            }
        }

        /// <summary>
        /// 支持的 PLC 型号列表
        /// Supported PLC types
        /// </summary>
        public PlcType[] PlcTypes { get; } = 
            Enum.GetValues(typeof(PlcType)).Cast<PlcType>().ToArray();

        /// <summary>
        /// Stored as free text, and written to App.config as an empty string when null.
        /// </summary>
        private string _readDbBlock;
        /// <summary>
        /// 批量读取 DB 块
        /// Bulk read DB block
        /// </summary>
        public string ReadDbBlock
        {
            get => _readDbBlock;
            set
            {
                if (SetProperty(ref _readDbBlock, value))
                    HasUnsavedChanges = true;
            }
        }

        private int _readStartAddress;
        /// <summary>
        /// 批量读取起始地址
        /// Bulk read start address
        /// </summary>
        public int ReadStartAddress
        {
            get => _readStartAddress;
            set
            {
                if (SetProperty(ref _readStartAddress, value))
                    HasUnsavedChanges = true;
            }
        }

        private int _readLength;
        /// <summary>
        /// 批量读取长度
        /// Bulk read length
        /// </summary>
        public int ReadLength
        {
            get => _readLength;
            set
            {
                if (SetProperty(ref _readLength, value))
                    HasUnsavedChanges = true;
            }
        }

        /// <summary>
        /// The only setting with a non-zero initializer. If LoadPlcConfig throws, this keeps 100
        /// while the other numeric settings remain 0.
        /// </summary>
        private int _bulkReadIntervalMs = 100;
        /// <summary>
        /// 批量读取间隔（毫秒）
        /// Bulk read interval (milliseconds)
        /// </summary>
        public int BulkReadIntervalMs
        {
            get => _bulkReadIntervalMs;
            set
            {
                if (SetProperty(ref _bulkReadIntervalMs, value))
                    HasUnsavedChanges = true;
            }
        }

        private int _connectTimeoutMs;
        /// <summary>
        /// 连接超时时间（毫秒）
        /// Connection timeout (ms)
        /// </summary>
        public int ConnectTimeoutMs
        {
            get => _connectTimeoutMs;
            set
            {
                if (SetProperty(ref _connectTimeoutMs, value))
                    HasUnsavedChanges = true;
            }
        }

        private int _readTimeoutMs;
        /// <summary>
        /// 读取超时时间（毫秒）
        /// Read timeout (ms)
        /// </summary>
        public int ReadTimeoutMs
        {
            get => _readTimeoutMs;
            set
            {
                if (SetProperty(ref _readTimeoutMs, value))
                    HasUnsavedChanges = true;
            }
        }

        private int _writeTimeoutMs;
        /// <summary>
        /// 写入超时时间（毫秒）
        /// Write timeout (ms)
        /// </summary>
        public int WriteTimeoutMs
        {
            get => _writeTimeoutMs;
            set
            {
                if (SetProperty(ref _writeTimeoutMs, value))
                    HasUnsavedChanges = true;
            }
        }

        /// <summary>
        /// Saved as the bool's text form, "True" or "False".
        /// </summary>
        private bool _bReConnect;
        /// <summary>
        /// 是否自动重连
        /// Auto reconnect
        /// </summary>
        public bool BReConnect
        {
            get => _bReConnect;
            set
            {
                if (SetProperty(ref _bReConnect, value))
                    HasUnsavedChanges = true;
            }
        }

        /// <summary>
        /// Not treated as an edit and not written by SavePlcConfig. It only selects which file
        /// LoadSignals reads and ExecuteSave writes.
        /// </summary>
        private string _xmlFilePath;
        /// <summary>
        /// XML 数据文件路径
        /// XML data file path
        /// </summary>
        public string XmlFilePath
        {
            get => _xmlFilePath;
            set => SetProperty(ref _xmlFilePath, value);
        }

        /// <summary>
        /// Set by every edit. It is cleared only after LoadSignals succeeds or after ExecuteSave
        /// completes both the XML and App.config writes.
        /// </summary>
        private bool _hasUnsavedChanges;
        /// <summary>
        /// 是否有未保存的更改
        /// Whether there are unsaved changes
        /// </summary>
        public bool HasUnsavedChanges
        {
            get => _hasUnsavedChanges;
            set => SetProperty(ref _hasUnsavedChanges, value);
        }

        /// <summary>
        /// 关闭窗口的回调
        /// Callback to close window
        /// </summary>
        public Action CloseAction { get; set; }

        #endregion

        #region 命令 (Commands)

        /// <summary>
        /// All commands are created without a CanExecute predicate, so they stay enabled. Each
        /// handler checks its own preconditions, such as a selected group, and shows a message box
        /// when a check fails.
        /// </summary>
        public DelegateCommand SaveCommand { get; }
        public DelegateCommand CancelCommand { get; }
        public DelegateCommand ReloadCommand { get; }
        public DelegateCommand AddSignalCommand { get; }
        public DelegateCommand DeleteSignalCommand { get; }
        /// <summary>
        /// Read only by DeleteSignalCommand. Its OwnerCollection decides which list the signal is
        /// removed from.
        /// </summary>
        private SignalEntry _selectedSignal;
        public SignalEntry SelectedSignal
        {
            get => _selectedSignal;
            set => SetProperty(ref _selectedSignal, value);
        }
        /// <summary>
        /// 新增 Group 命令 | Add new signal group command
        /// </summary>
        public DelegateCommand AddGroupCommand { get; }

        /// <summary>
        /// 删除当前选中 Group 命令 | Delete selected group command
        /// </summary>
        public DelegateCommand DeleteGroupCommand { get; }

        /// <summary>
        /// 重命名当前选中 Group 命令 | Rename selected group command
        /// </summary>
        public DelegateCommand RenameGroupCommand { get; }
        #endregion

        #region 构造函数 (Constructor)

        /// <summary>
        /// The order matters. PLC fields are filled first, then XmlFilePath is resolved, then the
        /// commands are created, and LoadSignals runs last because it needs the path. A failed load
        /// shows an error box while the view model is still being constructed, and the window is
        /// left with no groups.
        /// </summary>
        public PlcAddrConfigEditorViewModel(
            XmlSignalParser xmlParser,
            ConfigLoader configLoader,
            ILoggerService logger)
        {
            _xmlParser = xmlParser ?? throw new ArgumentNullException(nameof(xmlParser));
            _configLoader = configLoader ?? throw new ArgumentNullException(nameof(configLoader));
            // A null logger makes the null-conditional call yield null, which triggers the throw.
            // A null result from ForModule would throw in the same way.
            _logger = logger?.ForModule<PlcAddrConfigEditorViewModel>() ?? throw new ArgumentNullException(nameof(logger));

            Groups = new ObservableCollection<SignalGroup>();

            // 加载 PLC 配置
            LoadPlcConfig();

            // 从 App.config 读取 XML 文件路径
            string configuredPath = System.Configuration.ConfigurationManager.AppSettings["PlcAddrDfnXmlPath"];
            // A blank or missing PlcAddrDfnXmlPath setting falls back to PlcAddrDfn.xml next to
            // the executable. For example, with a base directory of C:\App\, the path becomes
            // C:\App\PlcAddrDfn.xml.
            XmlFilePath = !string.IsNullOrWhiteSpace(configuredPath)
                ? configuredPath
                : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "PlcAddrDfn.xml");

            // 初始化命令
            SaveCommand = new DelegateCommand(ExecuteSave);
            CancelCommand = new DelegateCommand(ExecuteCancel);
            ReloadCommand = new DelegateCommand(ExecuteReload);
            // The new entry starts empty except for OwnerCollection. Setting that collection lets
            // DeleteSignalCommand remove it later without searching every group.
            AddSignalCommand = new DelegateCommand(() =>
            {
                if (SelectedGroup == null)
                {
                    System.Windows.MessageBox.Show(
                        LocalizationHelper.Get("PlcAddrEditor_NoGroupSelected"),
                        LocalizationHelper.Get("PlcAddrEditor_Title"),
                        System.Windows.MessageBoxButton.OK,
                        System.Windows.MessageBoxImage.Warning);
                    return;
                }
                var newSignal = new SignalEntry
                {
                    OwnerCollection = SelectedGroup.Signals,
                };
                SelectedGroup.Signals.Add(newSignal);
                HasUnsavedChanges = true;
            });
            // Removes the entry from its own OwnerCollection rather than from SelectedGroup. This
            // works even if the selected group has changed since the signal was picked.
            DeleteSignalCommand = new DelegateCommand(() =>
            {
                if (SelectedSignal == null) return;
                if (System.Windows.MessageBox.Show(
                        LocalizationHelper.Get("PlcAddrEditor_DeleteConfirm"),
                        LocalizationHelper.Get("PlcAddrEditor_Title"),
                        System.Windows.MessageBoxButton.YesNo,
                        System.Windows.MessageBoxImage.Question) == System.Windows.MessageBoxResult.Yes)
                {
                    SelectedSignal.OwnerCollection?.Remove(SelectedSignal);
                    // Clears the selection so that a second delete cannot target the removed
                    // entry.
                    SelectedSignal = null;
                    HasUnsavedChanges = true;
                }
            });
            // These group commands open dialogs and message boxes directly from the view model.
            AddGroupCommand = new DelegateCommand(ExecuteAddGroup);
            DeleteGroupCommand = new DelegateCommand(ExecuteDeleteGroup);
            RenameGroupCommand = new DelegateCommand(ExecuteRenameGroup);

            // 加载信号数据
            LoadSignals();

            _logger.Info("PLC 信号地址定义编辑器 ViewModel 初始化完成 | PlcAddrConfigEditorViewModel initialized");
        }

        #endregion

        #region 私有方法 (Private Methods)

        /// <summary>
        /// 加载 PLC 配置
        /// Load PLC configuration
        /// </summary>
        private void LoadPlcConfig()
        {
            try
            {
                // Assigns the backing fields directly instead of going through the setters. This
                // raises no change notifications and keeps HasUnsavedChanges false during
                // construction.
                var config = _configLoader.LoadPlcConfig("Plc");
                _ipAddress = config.IpAddress;
                _port = config.Port;
                _rack = config.Rack;
                _slot = config.Slot;
                _selectedPlcType = config.PlcType;
                _readDbBlock = config.ReadDbBlock;
                _readStartAddress = config.ReadStartAddress;
                _readLength = config.ReadLength;
                _bulkReadIntervalMs = config.BulkReadIntervalMs;
                _connectTimeoutMs = config.ConnectTimeoutMs;
                _readTimeoutMs = config.ReadTimeoutMs;
                _writeTimeoutMs = config.WriteTimeoutMs;
                _bReConnect = config.bReConnect;
            }
            catch (Exception ex)
            {
                // Only logs a warning, so the editor still opens with the defaults described at
                // the fields.
                _logger.Warn($"加载 PLC 配置失败，使用默认值 | Failed to load PLC config, using defaults: {ex.Message}");
            }
        }

        /// <summary>
        /// 加载信号数据
        /// Load signal data
        /// </summary>
        private void LoadSignals()
        {
            try
            {
                // The parser is called before Groups is cleared. If it throws, the catch block
                // clears Groups and shows the error.
                var loadedGroups = _xmlParser.LoadFromFile(XmlFilePath);
                Groups.Clear();
                foreach (var group in loadedGroups)
                {
                    // 每个 group 的 Signals 是独立的 ObservableCollection
                    foreach (var signal in group.Signals)
                    {
                        // Each loaded signal is linked back to its group's own collection, which
                        // DeleteSignalCommand relies on. Signals added later get the same link in
                        // AddSignalCommand.
                        signal.OwnerCollection = group.Signals;
                    }
                    Groups.Add(group);
                }

                // Selects the first group, or null when the file holds none, so the signal list
                // always shows a valid group or nothing.
                SelectedGroup = Groups.FirstOrDefault();
                HasUnsavedChanges = false;

                // 统计信息
                int totalSignals = loadedGroups.Sum(g => g.Signals.Count);
                // For example, two groups with 3 and 5 signals log a total of 8 signals from 2
                // groups.
                _logger.Info($"成功加载信号数据：共 {totalSignals} 条信号，来自 {loadedGroups.Count} 个 Group | Loaded {totalSignals} signals from {loadedGroups.Count} groups");


            }
            catch (Exception ex)
            {
                _logger.Error(ex, $"加载信号数据失败 | Failed to load signals: {ex.Message}");
                // Leaves the editor with an empty group list, and the error box shows both the
                // path and the exception message.
                Groups.Clear();
                System.Windows.MessageBox.Show(
                    $"{XmlFilePath}\n{ex.Message}",
                    LocalizationHelper.Get("PlcAddrEditor_Title"),
                    System.Windows.MessageBoxButton.OK,
                    System.Windows.MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// 新增 Group | Add new signal group
        /// </summary>
        private void ExecuteAddGroup()
        {
            // 输入 GroupId
            string groupId = Common.GeneralForm.Views.InputDialog.Show(
                LocalizationHelper.Get("PlcAddrEditor_InputGroupId"),
                LocalizationHelper.Get("PlcAddrEditor_AddGroup"),
                validator: input =>
                {
                    // The validator returns null to accept the input, or a localized message to
                    // reject it. Blank or whitespace-only ids are rejected.
                    if (string.IsNullOrWhiteSpace(input))
                        return LocalizationHelper.Get("Message_InvalidInput");
                    // The comparison is ordinal and case-sensitive, so "Main" and "main" count as
                    // two different groups.
                    if (Groups.Any(g => string.Equals(g.GroupId, input, StringComparison.Ordinal)))
                        return LocalizationHelper.Get("PlcAddrEditor_GroupIdDuplicate");
                    return null;
                });
            // A null result is treated as the user cancelling. Nothing has been added at this
            // point.
            if (groupId == null) return; // 用户取消

            // 输入 DBNumber
            string dbNumberStr = Common.GeneralForm.Views.InputDialog.Show(
                LocalizationHelper.Get("PlcAddrEditor_InputDbNumber"),
                LocalizationHelper.Get("PlcAddrEditor_AddGroup"),
                defaultValue: "0",
                validator: input =>
                {
                    // Text that does not parse, or a negative number, is rejected. For example,
                    // "abc" and "-1" fail, while "0" and "12" pass.
                    if (!int.TryParse(input, out int _) || int.Parse(input) < 0)
                        return LocalizationHelper.Get("PlcAddrEditor_InvalidDbNumber");
                    return null;
                });
            if (dbNumberStr == null) return; // 用户取消

            // This relies on the validator having rejected non-numeric text. Text that fails to
            // parse here would throw.
            int dbNumber = int.Parse(dbNumberStr);

            // The new group gets its own empty collection, which AddSignalCommand later uses as
            // each new signal's OwnerCollection.
            var newGroup = new SignalGroup
            {
                GroupId = groupId,
                DBNumber = dbNumber,
                Signals = new ObservableCollection<SignalEntry>()
            };
            Groups.Add(newGroup);
            // Selects the new group so that signals can be added to it straight away.
            SelectedGroup = newGroup;
            HasUnsavedChanges = true;
            _logger.Info($"新增 Group: ID={groupId}, DBNumber={dbNumber} | Added Group: ID={groupId}, DBNumber={dbNumber}");
        }
        /// <summary>
        /// Changes the id of SelectedGroup in place after asking for a new one. The group object
        /// and its signals stay the same, so each OwnerCollection link remains valid.
        /// </summary>
        private void ExecuteRenameGroup()
        {
            if (SelectedGroup == null)
            {
                System.Windows.MessageBox.Show(
                    LocalizationHelper.Get("PlcAddrEditor_NoGroupSelected"),
                    LocalizationHelper.Get("PlcAddrEditor_Title"),
                    System.Windows.MessageBoxButton.OK,
                    System.Windows.MessageBoxImage.Warning);
                return;
            }

            string oldId = SelectedGroup.GroupId;

            string newId = Common.GeneralForm.Views.InputDialog.Show(
                LocalizationHelper.Get("PlcAddrEditor_InputNewGroupId"),
                LocalizationHelper.Get("PlcAddrEditor_RenameGroup"),
                defaultValue: oldId,
                validator: input =>
                {
                    if (string.IsNullOrWhiteSpace(input))
                        return LocalizationHelper.Get("Message_InvalidInput");
                    // Without this early accept, the group's own current id would match itself in
                    // Groups and be rejected as a duplicate.
                    if (input == oldId) return null; // 不变，允许
                    if (Groups.Any(g => string.Equals(g.GroupId, input, StringComparison.Ordinal)))
                        return LocalizationHelper.Get("PlcAddrEditor_GroupIdDuplicate");
                    return null;
                });

            // Cancelling or keeping the same id returns here, so the editor is not marked changed.
            if (newId == null || newId == oldId) return; // 用户取消或未改名

            SelectedGroup.GroupId = newId;
            HasUnsavedChanges = true;
            _logger.Info($"重命名 Group: {oldId} → {newId} | Renamed Group: {oldId} → {newId}");
        }

        /// <summary>
        /// 删除当前选中 Group（需二次确认）| Delete selected group (with confirmation)
        /// </summary>
        private void ExecuteDeleteGroup()
        {
            // Same precondition as the other group commands: with nothing selected, it shows a
            // warning and returns.
            if (SelectedGroup == null)
            {
                System.Windows.MessageBox.Show(
                   LocalizationHelper.Get("PlcAddrEditor_NoGroupSelected"),
                    LocalizationHelper.Get("PlcAddrEditor_Title"),
                    System.Windows.MessageBoxButton.OK,
                    System.Windows.MessageBoxImage.Warning);
                return;
            }

            // The group's id is formatted into the localized confirmation text before the user
            // confirms.
            var result = System.Windows.MessageBox.Show(
                string.Format(LocalizationHelper.Get("PlcAddrEditor_DeleteGroupConfirm"), SelectedGroup.GroupId),
                LocalizationHelper.Get("PlcAddrEditor_Title"),
                System.Windows.MessageBoxButton.YesNo,
                System.Windows.MessageBoxImage.Question);

            if (result != System.Windows.MessageBoxResult.Yes) return;

            // The id is captured before removal so that it can still be logged afterwards.
            string deletedId = SelectedGroup.GroupId;
            Groups.Remove(SelectedGroup);
            // Moves the selection to the first remaining group, or null when the list is now
            // empty. Its signals are discarded along with it.
            SelectedGroup = Groups.FirstOrDefault();
            HasUnsavedChanges = true;
            _logger.Info($"删除 Group: ID={deletedId} | Deleted Group: ID={deletedId}");
        }
        /// <summary>
        /// 保存信号数据
        /// Save signal data
        /// </summary>
        private void ExecuteSave()
        {
            // Runs five checks and collects every failure before writing anything. If any check
            // fails, one message lists them all and neither the XML file nor App.config is
            // touched.
            try
            {
                // ── 预校验 1：Group ID 重复检查 | Pre-validation 1: Duplicate Group ID ──
                var validationErrors = new List<string>();
                // Finds ids shared by more than one group. For example, groups A, B and A report
                // "A" once.
                var duplicateGroupIds = Groups.GroupBy(g => g.GroupId)
                    .Where(g => g.Count() > 1)
                    .Select(g => g.Key)
                    .ToList();
                foreach (var dupId in duplicateGroupIds)
                {
                    validationErrors.Add($"Group ID 重复 | Duplicate Group ID: {dupId}");
                }

                // ── 预校验 2：DBNumber 非负检查 | Pre-validation 2: DBNumber non-negative ──
                foreach (var group in Groups)
                {
                    // AddGroup already rejects negative numbers, so this mainly catches values
                    // that came from the XML file.
                    if (group.DBNumber < 0)
                    {
                        validationErrors.Add($"Group [{group.GroupId}] 的 DBNumber 无效（必须为非负整数）| Group [{group.GroupId}] has invalid DBNumber (must be non-negative)");
                    }
                }

                // ── 预校验 3：Group 内信号名称重复 | Pre-validation 3: Duplicate signal names within group ──
                foreach (var group in Groups)
                {
                    // Signals with blank names are skipped here, so several unnamed signals in one
                    // group are not reported as duplicates.
                    var duplicateNames = group.Signals
                        .Where(s => !string.IsNullOrWhiteSpace(s.Name))
                        .GroupBy(s => s.Name)
                        .Where(g => g.Count() > 1)
                        .Select(g => g.Key)
                        .ToList();
                    foreach (var dupName in duplicateNames)
                    {
                        validationErrors.Add($"Group [{group.GroupId}] 内信号名称重复 | Duplicate signal name in Group [{group.GroupId}]: {dupName}");
                    }
                }

                // ── 预校验 4：跨 Group 信号名称重复 | Pre-validation 4: Cross-group duplicate signal names ──
                var allSignals = Groups.SelectMany(g => g.Signals.Select(s => new { Signal = s, GroupId = g.GroupId })).ToList();
                // Reports a name only when it appears in two or more distinct groups. "Start" in
                // groups A and B is reported with "A, B", while "Start" twice in A alone is left
                // to the previous check.
                var crossGroupDup = allSignals
                    .Where(x => !string.IsNullOrWhiteSpace(x.Signal.Name))
                    .GroupBy(x => x.Signal.Name)
                    .Where(g => g.Select(x => x.GroupId).Distinct().Count() > 1)
                    .ToList();
                foreach (var dup in crossGroupDup)
                {
                    var groupIds = string.Join(", ", dup.Select(x => x.GroupId).Distinct());
                    validationErrors.Add($"跨 Group 信号名称重复 | Cross-Group duplicate signal name: {dup.Key} (Groups: {groupIds})");
                }

                // ── 预校验 5：逐信号字段校验 | Pre-validation 5: Per-signal field validation ──
                foreach (var group in Groups)
                {
                    // Uses whatever message each SignalEntry reports in ValidationError. An empty
                    // or null value counts as valid.
                    foreach (var signal in group.Signals.Where(s => !string.IsNullOrEmpty(s.ValidationError)))
                    {
                        validationErrors.Add($"Group [{group.GroupId}] 信号 [{signal.Name}]: {signal.ValidationError}");
                    }
                }

                // ── 如有校验错误，中止保存 | Abort save if validation errors exist ──
                if (validationErrors.Count > 0)
                {
                    // The localized heading comes first, followed by one line per failure in check
                    // order.
                    var errorMsg = LocalizationHelper.Get("PlcAddrEditor_ValidationFailed") + "\n" + string.Join("\n", validationErrors);
                    System.Windows.MessageBox.Show(
                        errorMsg,
                        LocalizationHelper.Get("PlcAddrEditor_Title"),
                        System.Windows.MessageBoxButton.OK,
                        System.Windows.MessageBoxImage.Warning);
                    return;
                }

                // The XML file is written before App.config. If SavePlcConfig then throws, the XML
                // changes are already on disk, HasUnsavedChanges stays true, and the catch below
                // reports the failure.
                _xmlParser.SaveToFile(XmlFilePath, Groups.ToList());
                SavePlcConfig();
                HasUnsavedChanges = false;
                _logger.Info("信号数据和 PLC 配置保存成功 | Signals and PLC config saved successfully");
                System.Windows.MessageBox.Show(
                    LocalizationHelper.Get("PlcAddrEditor_SaveSuccess"),
                    LocalizationHelper.Get("PlcAddrEditor_Title"),
                    System.Windows.MessageBoxButton.OK,
                    System.Windows.MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                // Catches failures from either write, including the one rethrown by SavePlcConfig.
                _logger.Error(ex, $"保存失败 | Save failed: {ex.Message}");
                System.Windows.MessageBox.Show(
                    LocalizationHelper.Get("PlcAddrEditor_SaveFailed") + $"\n{ex.Message}",
                    LocalizationHelper.Get("PlcAddrEditor_Title"),
                    System.Windows.MessageBoxButton.OK,
                    System.Windows.MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// 取消操作
        /// Cancel operation
        /// </summary>
        private void ExecuteCancel()
        {
            // Closes through the callback supplied by the view, without checking
            // HasUnsavedChanges. Nothing happens if no callback was set.
            CloseAction?.Invoke();
        }

        /// <summary>
        /// 重新加载信号数据
        /// Reload signal data
        /// </summary>
        private void ExecuteReload()
        {
            var result = System.Windows.MessageBox.Show(
                LocalizationHelper.Get("PlcAddrEditor_ReloadConfirm"),
                LocalizationHelper.Get("PlcAddrEditor_Title"),
                System.Windows.MessageBoxButton.YesNo,
                System.Windows.MessageBoxImage.Question);

            // Only signal groups are reread. The PLC connection fields keep their current values,
            // while LoadSignals clears HasUnsavedChanges and resets the selection.
            if (result == System.Windows.MessageBoxResult.Yes)
            {
                LoadSignals();
            }
        }

        /// <summary>
        /// 保存 PLC 配置到 App.config
        /// Save PLC config to App.config
        /// </summary>
        private void SavePlcConfig()
        {
            try
            {
                // Opens the configuration file of the running executable rather than a per-user
                // file.
                var config = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
                var settings = config.AppSettings.Settings;

                // 辅助方法：设置或添加 AppSettings 项
                void SetSetting(string key, string value)
                {
                    // The settings indexer returns null for a missing key, so absent keys are
                    // added and existing ones are overwritten.
                    if (settings[key] == null)
                        settings.Add(key, value);
                    else
                        settings[key].Value = value;
                }

                // 保存 PLC 连接配置
                SetSetting("Plc:IpAddress", IpAddress ?? string.Empty);
                // Every key uses the "Plc:" prefix, matching the section name passed to
                // LoadPlcConfig. Numbers are written with ToString.
                SetSetting("Plc:Port", Port.ToString());
                SetSetting("Plc:Rack", Rack.ToString());
                SetSetting("Plc:Slot", Slot.ToString());
                SetSetting("Plc:PlcType", SelectedPlcType.ToString());

                // 保存批量读取配置
                SetSetting("Plc:ReadDbBlock", ReadDbBlock ?? string.Empty);
                SetSetting("Plc:ReadStartAddress", ReadStartAddress.ToString());
                SetSetting("Plc:ReadLength", ReadLength.ToString());
                SetSetting("Plc:BulkReadIntervalMs", BulkReadIntervalMs.ToString());

                // 保存超时与重连配置
                SetSetting("Plc:ConnectTimeoutMs", ConnectTimeoutMs.ToString());
                SetSetting("Plc:ReadTimeoutMs", ReadTimeoutMs.ToString());
                SetSetting("Plc:WriteTimeoutMs", WriteTimeoutMs.ToString());
                SetSetting("Plc:bReConnect", BReConnect.ToString());

                // Only modified entries are written. RefreshSection then makes later AppSettings
                // reads in this process see the new values instead of cached ones.
                config.Save(ConfigurationSaveMode.Modified);
                ConfigurationManager.RefreshSection("appSettings");

                _logger.Info("PLC 配置参数已保存到 App.config | PLC config saved to App.config");
            }
            catch (Exception ex)
            {
                _logger.Warn($"保存 PLC 配置到 App.config 失败 | Failed to save PLC config to App.config: {ex.Message}");
                // Rethrows after logging, so ExecuteSave shows the failure and does not clear
                // HasUnsavedChanges.
                throw;
            }
        }

        #endregion
        /// <summary>
        /// Captures SignalEntry.SupportedTypes once, when the view model is constructed, for the
        /// view to bind to.
        /// </summary>
        public string[] SupportedDataTypes { get; } = SignalEntry.SupportedTypes;
    }
}
