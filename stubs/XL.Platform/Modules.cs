// Plain stand-in of the absent car-rental server platform: UI modules (DTO factories, tables, filters), metrics, module configs and the strategy hooks a plug-in installs.
using System.Data;
using Atis.Aquilon2.Core;
using XL.Base.Common.BaseObjects;
using XL.Base.Common.BaseObjects.Contracts;
using XL.Base.Common.Core;
using XL.Base.Flags;
using XL.Base.Modules.DtoFactory.Classes;
using XL.Base.Modules.DtoFactory.Classes.Filters;
using XL.Base.TableViewSettings;
using XL.Base.UserRoles.RoleModuleSettings;
using XL.Base.Users.Dto;

namespace XL.Base.TableViewSettings
{
    public class ColumnSettings
    {
        public ColumnSettings(string id, string title, int width, bool isDefault, string indexColumn = "") { Id = id; Title = title; Width = width; IsDefault = isDefault; IndexColumn = indexColumn; }
        public string Id { get; set; }
        public string Title { get; set; }
        public int Width { get; set; }
        public bool IsDefault { get; set; }
        public bool IsUsage { get; set; } = true;
        public string IndexColumn { get; set; }
    }
}

namespace XL.Base.Modules.DtoFactory
{
    public enum FieldType { String, Text, NumberBox, CheckBox, Checkbox = CheckBox, Combobox, DateTime, DateAndTime, CustomClass, Hide, OnlyJsonValidation, RequiredOption }
    public enum InnerSourceTypes { None, ClientAccount, LitsSchet, ContractAccount, Zalog, Predoplata, Raznica, DolgPokupatelya }

    public class ModuleDto
    {
        public string Id { get; set; } = "";
        public string Title { get; set; } = "";
        public BaseObjectTypes BaseObjectType { get; set; }
        public bool IsTableModule { get; set; }
        public bool IgnoreAccessRights { get; set; }
        public string PrimaryColor { get; set; } = "";
        public string SecondaryColor { get; set; } = "";
        public List<ColumnSettings> Columns { get; set; } = new List<ColumnSettings>();
        public string DefaultSortColumn { get; set; } = "";
        public SortModes DefaultSortDirection { get; set; }
        public List<XL.Base.Modules.DtoFactory.Classes.Kanban.KanbanViewDto> KanbanViews { get; set; } = new List<XL.Base.Modules.DtoFactory.Classes.Kanban.KanbanViewDto>();
    }

    public class ModuleGroupsDto
    {
        public string Id { get; set; } = "";
        public string Title { get; set; } = "";
        public List<ModuleDto> Modules { get; set; } = new List<ModuleDto>();
    }

    public class ModuleMetaDataDto
    {
        public List<ColumnSettings> Columns { get; set; } = new List<ColumnSettings>();
        public string DefaultSortedColumn { get; set; } = "";
        public SortModes DefaultSortedDirection { get; set; }
    }

    public class ModulesConfigurationDto
    {
        public List<ModuleGroupsDto> ModuleGroups { get; set; } = new List<ModuleGroupsDto>();
        public List<ModuleDto> AllModules { get; set; } = new List<ModuleDto>();
        public List<string> DefaultUserModules { get; set; } = new List<string>();
        public Dictionary<string, string> BaseObjectsColors { get; set; } = new Dictionary<string, string>();
        public Dictionary<string, string> BaseObjectsTypeAliases { get; set; } = new Dictionary<string, string>();
        public Dictionary<string, string> BaseObjectsTypes { get; set; } = new Dictionary<string, string>();
        public Dictionary<string, string> SystemColors { get; set; } = new Dictionary<string, string>();
        public Dictionary<string, Dictionary<long, string>> EnumDictionaries { get; set; } = new Dictionary<string, Dictionary<long, string>>();
        public Dictionary<string, List<XL.Base.Dictionaries.VirtualDictionaries.VirtualDictItem>> VirtualDictionaries { get; set; } = new Dictionary<string, List<XL.Base.Dictionaries.VirtualDictionaries.VirtualDictItem>>();
        public List<XL.Base.Dictionaries.DictionaryDto> Dictionaries { get; set; } = new List<XL.Base.Dictionaries.DictionaryDto>();
        public string DocServerUrl { get; set; } = "";
        public string RegKey { get; set; } = "";
        public XL.Base.Strategy.ProjectType SystemType { get; set; }
    }

    // Reading of filter values and checks of typed fields of the UI.
    public static class DtoUtils
    {
        public static T ParseEnum<T>(int value) where T : struct, Enum => (T)Enum.ToObject(typeof(T), value);
        public static bool TryParseEnum<T>(int value, out T result) where T : struct, Enum { result = (T)Enum.ToObject(typeof(T), value); return Enum.IsDefined(typeof(T), result); }
        public static Tuple<bool, string> ValidateEnum<T>(object value) where T : struct, Enum
            => int.TryParse(value?.ToString(), out var i) && Enum.IsDefined(typeof(T), Enum.ToObject(typeof(T), i)) || Enum.TryParse<T>(value?.ToString(), out _) ? Tuple.Create(true, "") : Tuple.Create(false, "недопустимое значение");
        public static Tuple<bool, string> ValidateDeserializeObject<T>(object value)
        {
            try { Newtonsoft.Json.JsonConvert.DeserializeObject<T>(value?.ToString() ?? ""); return Tuple.Create(true, ""); }
            catch (Exception ex) { return Tuple.Create(false, ex.Message); }
        }
        public static long? RestoreLongValue(string value) => long.TryParse(value, out var l) ? l : (long?)null;
        public static bool? RestoreBoolValue(string value) => value == "1" || value == "true" ? true : value == "0" || value == "false" ? false : (bool?)null;
        public static bool RestoreBoolValueWithDefault(string value) => RestoreBoolValue(value) ?? false;
        public static DateTime? RestoreDate(string value) => DateTime.TryParse(value, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var d) ? d : (DateTime?)null;
        public static List<long> RestoreLongCollection(string value) => Split(value).Select(x => long.TryParse(x, out var l) ? l : (long?)null).Where(x => x.HasValue).Select(x => x.Value).ToList();
        public static List<string> RestoreStringCollection(string value) => Split(value).ToList();
        public static List<string> RestoreFlags(string value) => RestoreStringCollection(value);
        public static List<long> RestoreFilials(string value, List<long> aviableUserFilials, long currentUserFilial) { var l = RestoreLongCollection(value); return l.Count > 0 ? l : (aviableUserFilials ?? new List<long>()); }
        public static List<long> RestoreCompanies(string value, List<long> aviableUserCompanies) { var l = RestoreLongCollection(value); return l.Count > 0 ? l : (aviableUserCompanies ?? new List<long>()); }
        private static IEnumerable<string> Split(string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return Enumerable.Empty<string>();
            var v = value.Trim();
            if (v.StartsWith("[")) return (Newtonsoft.Json.JsonConvert.DeserializeObject<List<object>>(v) ?? new List<object>()).Select(x => x?.ToString() ?? "");
            return v.Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries).Select(x => x.Trim());
        }
    }

    // Base of a module's DTO factory: the platform asks it for columns, rows, filters and object views.
    public abstract class BaseDtoFactory
    {
        public virtual string DefaultSortColumn => "";
        public virtual SortModes DefaultSortDirection => SortModes.ASC;
        public virtual List<ColumnSettings> GetColumns() => new List<ColumnSettings>();
        public virtual TableRowDto RenderTableRow(User currentUser, CommonPermitionLevels personalDataAccessLevel, IBaseObject obj, out IEnumerable<FlagInfo> userFlags) { userFlags = new List<FlagInfo>(); return new TableRowDto(); }
        public virtual FilterDto GetFilter(Dictionary<string, string> currentValues, List<XL.Base.Filials.FilialSimpleDTO> currentFilials, List<XL.Base.Companies.CompanySimpleDTO> currentCompanies) => new FilterDto();
        public virtual BaseObjectViewDto GetDtoObject(DtoObjectViewType dtoViewType, string customViewName, Dictionary<string, string> filter, IBaseObject item, UserProfileDto userProfile) => null;

        public static System.Drawing.Color GetColor(string colorCode) => XL.Base.Utils.ColorUtils.ConvertToColor(colorCode, System.Drawing.SystemColors.Window);
        public string RenderFlags(User currentUser, string moduleId, List<FlagInfo> flags, out IEnumerable<FlagInfo> userFlags) { userFlags = flags ?? new List<FlagInfo>(); return string.Join(", ", userFlags.Select(f => f.Title)); }
        public string RenderPhone(CommonPermitionLevels level, string phone) => level == CommonPermitionLevels.NotSet ? "" : phone;
        private static FilterFieldDto Multi(string id, string title, IEnumerable<FilterFieldValueDto> values, Dictionary<string, string> currentValues)
            => new FilterFieldDto { FieldId = id, FieldTitle = title, FieldType = FilterFieldTypes.ManySelect, Values = values.ToList(), DefaultValue = currentValues != null && currentValues.TryGetValue(id, out var v) ? v : "" };
        public FilterFieldDto GetFlagsMultySelect(string id, string title, BaseObjectTypes type, Dictionary<string, string> currentValues, bool withEmpty = false)
            => Multi(id, title, XL.Base.Flags.Config.FlagsCache.Values.Select(f => new FilterFieldValueDto { Value = f.Code, Title = f.Title }), currentValues);
        public FilterFieldDto GetClientLegalTypeMultySelect(string id, string title, BaseObjectTypes type, Dictionary<string, string> currentValues)
            => Multi(id, title, Enum.GetValues(typeof(XL.Base.Contacts.ClientLegalStatusTypes)).Cast<int>().Distinct().Select(i => new FilterFieldValueDto { Value = i.ToString(), Title = ((XL.Base.Contacts.ClientLegalStatusTypes)i).ToString() }), currentValues);
        public FilterFieldDto GetClientLoyaltyStatusMultySelect(string id, string title, BaseObjectTypes type, Dictionary<string, string> currentValues)
            => Multi(id, title, Enum.GetValues(typeof(XL.Base.Contacts.ClientLoyaltyStatusTypes)).Cast<int>().Distinct().Select(i => new FilterFieldValueDto { Value = i.ToString(), Title = ((XL.Base.Contacts.ClientLoyaltyStatusTypes)i).ToString() }), currentValues);
        public FilterFieldDto GetUserCheckedFilialsField(string id, string title, List<XL.Base.Filials.FilialSimpleDTO> filials, Dictionary<string, string> currentValues)
            => Multi(id, title, (filials ?? new List<XL.Base.Filials.FilialSimpleDTO>()).Select(f => new FilterFieldValueDto { Value = f.Id.ToString(), Title = f.Title }), currentValues);
        public FilterFieldDto GetCompanyComboBox(string id, string title, List<XL.Base.Companies.CompanySimpleDTO> companies)
            => new FilterFieldDto { FieldId = id, FieldTitle = title, FieldType = FilterFieldTypes.Combobox, Values = (companies ?? new List<XL.Base.Companies.CompanySimpleDTO>()).Select(c => new FilterFieldValueDto { Value = c.Id.ToString(), Title = c.Title }).ToList() };
    }

    public class OperationsExchangeItemsFactory : DefaultCoreItemsFactory<XL.Base.Calculations.OperationsExchangeItem>
    {
        public OperationsExchangeItemsFactory() { TableId = 36; }
        public XL.Base.Calculations.OperationsExchangeItem GetLastOperationsExchangeItem(long filialId, XL.Base.Calculations.OperationsExchangeTypes type, System.Data.SqlClient.SqlTransaction transaction) => GetAll(transaction).LastOrDefault();
    }
}

namespace XL.Base.Modules.DtoFactory.Classes
{
    public enum TableCellTypes { String, Text, Number, Link, Label, PlainHTML, ItemDescriptionWithoutPrefix }

    public enum DtoObjectViewType { View, Edit, Editor, List, Lite, LiteView, LiteRepresentation, PrimaryView, PrimaryRepresentation, ContextView, ContextCard, ItemGridView, ItemObjectView, ItemTileView }

    public class TableCellDto
    {
        public string ColumnId { get; set; } = "";
        public string Value { get; set; } = "";
        public string BackColor { get; set; } = "";
        public TableCellTypes CellType { get; set; }
    }

    public class TableRowDto
    {
        public long Id { get; set; }
        public string Title { get; set; } = "";
        public List<TableCellDto> Cells { get; set; } = new List<TableCellDto>();
    }

    // Base of the views of an object the UI shows.
    public class BaseObjectViewDto
    {
        public BaseObjectViewDto() { }
        public BaseObjectViewDto(IBaseObject item, DtoObjectViewType viewType, UserProfileDto userProfile)
        {
            if (item != null) { BaseObjectId = item.BaseObjectId; BaseObjectName = item.BaseObjectName; BaseObjectType = item.BaseObjectType; }
            ViewType = viewType;
        }
        public long BaseObjectId { get; set; }
        public string BaseObjectName { get; set; } = "";
        public BaseObjectTypes BaseObjectType { get; set; }
        public DtoObjectViewType ViewType { get; set; }
    }
}

namespace XL.Base.Modules.DtoFactory.Classes.Filters
{
    public enum FilterFieldTypes { TextBox, Number, Date, DateInterval, DateTimeSimple, CheckBox, Checkbox = CheckBox, Combobox, DropDownList, List, SelectList, ManySelect, MultySelect, YesNoList }

    public class FilterFieldValueDto
    {
        public string Value { get; set; } = "";
        public string Title { get; set; } = "";
    }

    public class FilterFieldDto
    {
        public string FieldId { get; set; } = "";
        public string FieldTitle { get; set; } = "";
        public FilterFieldTypes FieldType { get; set; }
        public string DefaultValue { get; set; } = "";
        public bool Disabled { get; set; }
        public List<FilterFieldValueDto> Values { get; set; } = new List<FilterFieldValueDto>();
        public List<FilterFieldDto> SubItems { get; set; } = new List<FilterFieldDto>();
    }

    public class FilterDto
    {
        public List<FilterFieldDto> PrimaryFields { get; set; } = new List<FilterFieldDto>();
        public List<FilterFieldDto> SecondaryFields { get; set; } = new List<FilterFieldDto>();
    }
}

namespace XL.Base.Modules.DtoFactory.Classes.Kanban
{
    public class KanbanViewDto
    {
        public string Id { get; set; } = "";
        public string Title { get; set; } = "";
    }

    public class KanbanProcessor
    {
        public static Dictionary<string, KanbanViewDto> Templates { get; } = new Dictionary<string, KanbanViewDto>();
        public KanbanViewDto GetViewTemplateById(string id) => Templates.TryGetValue(id ?? "", out var t) ? t : null;
    }
}

namespace XL.Base.Modules.ModuleListSettngs
{
    public class ModuleListSettings : XL.Base.Common.CoreLink.CoreValues
    {
        public string ModuleId { get => Get<string>(); set => Set(value); }
        public string Description { get => Get<string>(); set => Set(value); }
        public string Data { get => Get<string>(); set => Set(value); }
        public ModuleListSettings() { }
        public ModuleListSettings(Item item) : base(item) { }
        public string ListId { get => Get<string>(); set => Set(value); }
        public string Settings { get => Get<string>(); set => Set(value); }
    }

    public class ModuleListSettingsFactory : DefaultCoreItemsFactory<ModuleListSettings>
    {
        public ModuleListSettingsFactory() { TableId = 37; }
        public ModuleListSettings GetSettingsByList(string listId, IDbTransaction transaction = null) => GetAll(transaction).FirstOrDefault(s => s.ListId == listId);
    }
}

namespace XL.Base.ModuleFilter
{
    public class ModuleFilter : XL.Base.Common.CoreLink.CoreValues
    {
        public Dictionary<string, string> GetFilterValues() => Filter.Length == 0 ? new Dictionary<string, string>() : Newtonsoft.Json.JsonConvert.DeserializeObject<Dictionary<string, string>>(Filter);
        public void SetData(Dictionary<string, string> values) => Filter = Newtonsoft.Json.JsonConvert.SerializeObject(values);
        public ModuleFilter() { }
        public ModuleFilter(Item item) : base(item) { }
        public string ModuleId { get => Get<string>(); set => Set(value); }
        public long UserId { get => Get<long>(); set => Set(value); }
        public string Filter { get => Get<string>(); set => Set(value); }
    }

    public class ModuleFilterFactory : DefaultCoreItemsFactory<ModuleFilter>
    {
        public ModuleFilterFactory() { TableId = 38; }
        public List<ModuleFilter> GetItems(long? userId, string moduleId, object p2, IDbTransaction transaction) => GetAll(transaction).Where(f => f.ModuleId == moduleId && (userId == null || f.UserId == userId)).ToList();
    }

    public class ModuleFilterState
    {
        public Dictionary<string, string> CurrentFilterData { get; set; } = new Dictionary<string, string>();
        public string CurrentFilterDataString
        {
            get => Newtonsoft.Json.JsonConvert.SerializeObject(CurrentFilterData);
            set => CurrentFilterData = string.IsNullOrEmpty(value) ? new Dictionary<string, string>() : Newtonsoft.Json.JsonConvert.DeserializeObject<Dictionary<string, string>>(value);
        }
    }

    public class ModuleStateInfo : XL.Base.Common.CoreLink.CoreValues
    {
        public ModuleFilterState FilterState { get; set; } = new ModuleFilterState();
        public ModuleStateInfo() { }
        public ModuleStateInfo(Item item) : base(item) { }
        public string ParentModule { get => Get<string>(); set => Set(value); }
        public long UserId { get => Get<long>(); set => Set(value); }
        public string State { get => Get<string>(); set => Set(value); }
    }

    public class ModuleStateInfoFactory : DefaultCoreItemsFactory<ModuleStateInfo>
    {
        public ModuleStateInfoFactory() { TableId = 39; }
        public List<ModuleStateInfo> GetStatesByParentModule(long? userId, string moduleId, IDbTransaction transaction) => GetAll(transaction).Where(s => s.ParentModule == moduleId && (userId == null || s.UserId == userId)).ToList();
    }
}

namespace XL.Base.Common.BaseObjects
{
    using XL.Base.Modules.DtoFactory;

    // The platform's registry of UI modules; a plug-in replaces it with its own manager.
    public class BaseDtoModuleManager
    {
        public static BaseDtoModuleManager Instance { get; set; } = new BaseDtoModuleManager();
        public Dictionary<string, BaseDtoFactory> Factories { get; } = new Dictionary<string, BaseDtoFactory>();
        public Dictionary<string, ModuleMetaDataDto> MetaData { get; } = new Dictionary<string, ModuleMetaDataDto>();
        public ModulesConfigurationDto ModulesConfiguration { get; set; } = new ModulesConfigurationDto();
        public virtual void InitModules() { }
        public virtual BaseDtoFactory GetFactory(string moduleId, IBaseObject baseObject) => moduleId != null && Factories.TryGetValue(moduleId, out var f) ? f : null;
        public string GetModuleIdByBaseObjectType(BaseObjectTypes type) => type.ToString();
        public ModuleMetaDataDto GetModuleMetaData(string moduleId) => MetaData.TryGetValue(moduleId ?? "", out var m) ? m : new ModuleMetaDataDto();
        public void InitTableSettings() { }
    }
}

namespace XL.Base.Dictionaries.VirtualDictionaries
{
    public class VirtualDictItem
    {
        public string Code { get; set; } = "";
        public string Title { get; set; } = "";
    }

    public static class VirtualDictItemListFactory
    {
        public static Dictionary<string, List<VirtualDictItem>> Lists { get; } = new Dictionary<string, List<VirtualDictItem>>();
        public static class AvailableLists
        {
            public const string Oksm = "Oksm";
        }
        public static List<VirtualDictItem> GetListByType(string type) => Lists.TryGetValue(type ?? "", out var l) ? l : new List<VirtualDictItem>();
    }
}

namespace XL.Base.Modules.Configs.CallAnalysis
{
    using XL.Base.Modules.DtoFactory;
    public class CallAnalysisConfig
    {
        public static CallAnalysisConfig Instance { get; } = new CallAnalysisConfig();
        public bool Enabled { get; set; }
    }
}

namespace XL.Base.Modules.Configs.Common
{
    public class CommonConfig
    {
        public static CommonConfig Instance { get; } = new CommonConfig();
        public List<long> MechanicRoleIds { get; set; } = new List<long>();
        public bool Init(out string exception) { exception = ""; return true; }
    }
}

namespace XL.Base.Modules.Configs.Smses
{
    public class SmsesConfig
    {
        public static SmsesConfig Instance { get; } = new SmsesConfig();
        public bool Enabled { get; set; }
    }
}

namespace XL.Base.Modules.Configs.Telephony
{
    public class TelephonyConfig
    {
        public static TelephonyConfig Instance { get; } = new TelephonyConfig();
        public bool Enabled { get; set; }
        public List<string> ManagerUserRoleIds { get; private set; } = new List<string>();
        public void SetManagerUserRoleIds(IEnumerable<string> ids, IDbTransaction transaction = null) => ManagerUserRoleIds = ids?.ToList() ?? new List<string>();
    }
}

namespace XL.Base.Modules.Configs.TpsEvents
{
    public enum NotificationEventTypes { GPSTracking, OutOfUsingTerritory }

    public interface ITpsEventsBinder
    {
        Task BindAsync(CancellationToken ct);
    }

    public class TpsEventsConfig
    {
        public static TpsEventsConfig Instance { get; } = new TpsEventsConfig();
        public ITpsEventsBinder EventsBinder { get; set; }
        public List<long> ProcessorRoleIds { get; set; } = new List<long>();
    }
}

namespace XL.Base.Modules.Configs.VehicleFines
{
    public class VehicleFinesConfig
    {
        public static VehicleFinesConfig Instance { get; } = new VehicleFinesConfig();
        public bool Enabled { get; set; }
        public bool SendNotification { get; set; }
        public bool AutoPaymentEnabled { get; set; }
        public bool AutoPaymentOpenedState_FromClientAccount { get; set; }
        public bool AutoPaymentOpenedState_FromDeposit { get; set; }
        public bool AutoPaymentClosedState_FromClientAccount { get; set; }
        public bool AutoPaymentClosedState_FromDeposit { get; set; }
        public long CalculationCategoryId { get; set; } = 201;
        public long PaidTravelsCalculationCategoryId { get; set; } = 202;
    }
}

namespace XL.Base.Metrics.Periods
{
    public enum TimeSpanPeriodType { Unknown, Day, Week, Month, Quarter, Year }

    public enum SqlRoundTypes { Day = 1, Week, Month, Quarter, Year }

    public static class TimeSpanPeriodTypeExtensions
    {
        public static Tuple<SqlRoundTypes, int> ToSqlRoundTypes(this TimeSpanPeriodType type) => Tuple.Create(type == TimeSpanPeriodType.Unknown ? SqlRoundTypes.Day : (SqlRoundTypes)(int)type, 1);
    }

    public static class TimeSpanPeriod
    {
        // The start of the period after the one that contains the date.
        public static DateTime Next(DateTime date, TimeSpanPeriodType type)
        {
            switch (type)
            {
                case TimeSpanPeriodType.Day: return date.Date.AddDays(1);
                case TimeSpanPeriodType.Week: return date.Date.AddDays(7 - ((int)date.DayOfWeek + 6) % 7);
                case TimeSpanPeriodType.Month: return new DateTime(date.Year, date.Month, 1).AddMonths(1);
                case TimeSpanPeriodType.Quarter: return new DateTime(date.Year, (date.Month - 1) / 3 * 3 + 1, 1).AddMonths(3);
                case TimeSpanPeriodType.Year: return new DateTime(date.Year + 1, 1, 1);
                default: return DateTime.MaxValue;
            }
        }
    }
}

namespace XL.Base.Metrics.ModuleMetrics
{
    // A metric of a module: the plug-in describes columns, groupings and filters; the platform computes it over its tables.
    public abstract class CoreModuleMetric<TFilter> where TFilter : BaseCoreFilter, new()
    {
        public abstract string Id { get; }
        public abstract string PresentationName { get; }
        public virtual string AppliableModuleId => "";
        public virtual string ModuleListId => "";
        protected virtual long TableId => 0;
        protected virtual string TableNameString => "";
        protected virtual string MetricSourceKey => "";
        protected virtual bool IsMetricSourceUtc => true;
        public virtual Dictionary<string, Tuple<string, Type, IPresenter>> AppliableColumnScalars => new Dictionary<string, Tuple<string, Type, IPresenter>>();
        public virtual Dictionary<string, string> AppliableDateTimeMetricFields => new Dictionary<string, string>();
        public virtual Dictionary<string, string> AppliableGroupings => new Dictionary<string, string>();
        public virtual Dictionary<string, string> MapMetricFilterToModuleFilter => new Dictionary<string, string>();
        public virtual Dictionary<string, string> UserFilterFields => new Dictionary<string, string>();
        public virtual Dictionary<Tuple<string, string>, Dictionary<string, string>> AppliableContextFilterMapRules => new Dictionary<Tuple<string, string>, Dictionary<string, string>>();
        public virtual Func<IBaseObject, IBaseObject> ToDtoExtractor => x => x;
        protected virtual string MapGroupPresentation(string key, object group) => group?.ToString() ?? "";
        public TFilter CreateFilter() => new TFilter();
    }

    public class PaysModuleMetric { }
    public class CalculationsModuleMetric { }
    public class RequestInstantModuleMetric { }
    public class RequestWorkingTimeChangedModuleMetric { }

    public class MetricsManager
    {
        public static MetricsManager Instance { get; } = new MetricsManager();
        public List<object> Metrics { get; } = new List<object>();
        public void RegisterMetric(object metric) { lock (Metrics) Metrics.Add(metric); }
    }
}

namespace XL.Base.Metrics.ModuleMetrics.PhoneCalls
{
    public class PhoneCallModuleMetric { }
}

namespace XL.Controls.Colors
{
    // Background colours the UI marks rows and cells with.
    public static class AlterColors
    {
        public static readonly System.Drawing.Color Normal = System.Drawing.SystemColors.Window, CurrentItem = System.Drawing.Color.LightBlue, Success = System.Drawing.Color.LightGreen,
            Warning = System.Drawing.Color.LightYellow, Danger = System.Drawing.Color.LightPink, Disabled = System.Drawing.Color.LightGray;
    }

    public static class DefaultColors
    {
        public static System.Drawing.Color GetColorByDataType(XL.Base.Common.BaseObjects.DataValueTypes type) => type == XL.Base.Common.BaseObjects.DataValueTypes.Number ? System.Drawing.Color.RoyalBlue : System.Drawing.Color.Black;
    }
}
