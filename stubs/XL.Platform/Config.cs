// Plain stand-in of the absent car-rental server platform: its configuration (settings kept in memory) and the configs of its modules.
using System.Data;
using Newtonsoft.Json;

namespace XL.Base
{
    // The platform's configuration: named settings read with a default, formats, hooks.
    public class Config
    {
        public static Dictionary<string, string> Settings { get; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        public static string DefaultDateFormat { get; set; } = "dd.MM.yyyy";
        public static string NotYearDateFormat { get; set; } = "dd.MM";
        public static string DefaultTimeFormat { get; set; } = "HH:mm";
        public static string OnlyTimeDateFormat { get; set; } = "HH:mm";
        public static string DefaultTimeMediumFormat { get; set; } = "dd.MM.yyyy HH:mm";
        public static string NotYearTimeMediumFormat { get; set; } = "dd.MM HH:mm";
        public static string ShortYearTimeMediumFormat { get; set; } = "dd.MM.yy HH:mm";
        public static JsonSerializerSettings JsonDateFormatSettings { get; set; } = new JsonSerializerSettings { DateFormatString = "yyyy-MM-ddTHH:mm:ss" };
        public static XL.Base.Strategy.ProjectType CurrentProjectType { get; set; }
        public static string RegKey { get; set; } = "";
        public static string DocServerUrl { get; set; } = "";
        public static string KPITitle_1 { get; set; } = "";
        public static string KPITitle_2 { get; set; } = "";
        public static string LocalResourcesFolder { get; set; } = "";
        public static string ServiceResourcesPath { get; set; } = "";
        public static string AutoTitleFormat { get; set; } = "";
        public static Type ContractSimpleInfoType { get; set; }
        public static XL.Base.Operations.IOperationCurrentDataFactory OperationsCurrentDataFactory { get; set; }
        public static Atis.Aquilon2.Core.User CurrentUser { get; private set; }

        public static bool Init(Atis.Aquilon2.Core.User currentUser, out string exception) { CurrentUser = currentUser; exception = ""; return true; }
        public static bool InitConfigurationValue(string key, out string value, string defaultValue, out string error)
        {
            error = "";
            if (!Settings.TryGetValue(key, out value)) Settings[key] = value = defaultValue;
            return true;
        }
        public static string GetConfigurationValue(string key) => Settings.TryGetValue(key, out var v) ? v : "";
        public static bool SetConfigurationValue(string key, string value, IDbTransaction transaction = null) { Settings[key] = value; return true; }
        // Whether the old version of a piece of code is to be used: a setting "UseOldVersion:<class>.<method>" says so, else the default.
        public static bool UseOldVersion(DateTime until, string className, string methodName, bool defaultValue)
            => Settings.TryGetValue($"UseOldVersion:{className}.{methodName}", out var v) ? v == "1" : defaultValue;
    }
}

namespace XL.Base.Strategy
{
    public enum ProjectType { Base, XP }
}

namespace XL.Base.Security
{
    public static class Config
    {
        public static string EnableAPILog { get; set; } = "0";
        public static string ClientsHideContacts { get; set; } = "0";
        public static string HidePhoneInRequests { get; set; } = "0";
    }
}

namespace XL.Base.Integration
{
    public static class Config
    {
        public static string Modules_Roistat_Enabled { get; set; } = "0";
        public static string Modules_YandexMetric_Enabled { get; set; } = "0";
        public static string Wazzap24_Enabled { get; set; } = "0";
    }
}

namespace XL.Base.Money
{
    public class ImportPaymentRule
    {
        public string RuleId { get; set; } = "";
    }

    public static class Config
    {
        public static string CreateAutoPayments { get; set; } = "0";
        public static string DivideAutoPaymentsForPeriods { get; set; } = "0";
        public static string LinkSecondaryObjectWithDeposit { get; set; } = "0";
        public static string SplitClientAccountForCompany { get; set; } = "0";
        public static string PartnerPaymentCategoryId { get; set; } = "";
        public static RoundTypes RoundTypeValue { get; set; } = RoundTypes.None;
        public static List<ImportPaymentRule> MoneyImportPaymentsRules { get; set; } = new List<ImportPaymentRule>();
        public static bool UpdateImportPaymentsRules(List<ImportPaymentRule> rules, out string error) { MoneyImportPaymentsRules = rules; error = ""; return true; }
    }
}

namespace XL.Base.PaymentCategories
{
    public static partial class Config
    {
        public static Dictionary<long, XL.Base.Clients.FinCategory> CategoriesBuffer { get; } = new Dictionary<long, XL.Base.Clients.FinCategory>();
        public static long PaysCategoryAcquiringCommission { get; set; } = 105;
    }
}

namespace XL.Base.Payments
{
    public class InterfaceSettings
    {
        public string AutoAttributeTitle1 { get; set; } = "Атрибут 1";
        public string AutoAttributeTitle2 { get; set; } = "Атрибут 2";
        public string AutoAttributeTitle3 { get; set; } = "Атрибут 3";
        public string AutoAttributeTitle4 { get; set; } = "Атрибут 4";
    }

    public static class Config
    {
        public static InterfaceSettings InterafaceSettings { get; set; } = new InterfaceSettings();
    }
}

namespace XL.Base.Dogovors
{
    public static class Config
    {
        public static ContractItemsFactory ContractFactory { get; set; } = new ContractItemsFactory();
        public static object ContractDtoFactory { get; set; }
        public static string DogNumberType { get; set; } = "0";
    }
}

namespace XL.Base.Acts
{
    public static class Config
    {
        public static Type ActsFactoryType { get; set; } = typeof(ActItemsFactory);
    }
}

namespace XL.Base.AddServices
{
    public class ItemsGroup
    {
        public long ID { get; set; }
        public string Title { get; set; } = "";
    }

    public static class Config
    {
        public static ItemsGroup AddServicesBaseGroup { get; set; } = new ItemsGroup { ID = 1, Title = "Дополнительные услуги" };
        public static Dictionary<long, Atis.Aquilon2.Core.BaseInfo.AddServiceInfo> AddServicesCache { get; } = new Dictionary<long, Atis.Aquilon2.Core.BaseInfo.AddServiceInfo>();
        public static List<Atis.Aquilon2.Core.BaseInfo.AddServiceInfo> GetSortedAddSeviceList(bool onlyActive = false, IEnumerable<AddCalculationEventTypes> eventTypes = null)
            => AddServicesCache.Values.Where(s => (!onlyActive || !s.NonUse) && (eventTypes == null || eventTypes.Contains(s.CalculationEventType))).OrderBy(s => s.SortIndex).ToList();
    }
}

namespace XL.Base.Tarifs
{
    // The platform's tariffs: the tariff item type and the calculator the plug-in installs, and the tariffs loaded.
    public static class Config
    {
        public static Type TarifType { get; private set; } = typeof(TarifSettingsItem);
        public static XL.Base.Auto.ICalc Calculator { get; private set; }
        public static XL.Base.AddServices.ItemsGroup TarifsBaseGroup { get; private set; }
        public static Dictionary<long, TarifSettingsItem> TarifsCache { get; } = new Dictionary<long, TarifSettingsItem>();
        public static bool Init(Type tarifType, XL.Base.Auto.ICalc calculator, string baseGroupCode)
        {
            TarifType = tarifType; Calculator = calculator; TarifsBaseGroup = new XL.Base.AddServices.ItemsGroup { ID = 17, Title = baseGroupCode };
            return true;
        }
    }
}

namespace XL.Base.Auto.Equipment
{
    public static class Config
    {
        public static bool Initialized { get; private set; }
        public static void Init() => Initialized = true;
    }
}

namespace XL.Base.Observers
{
    public class ObserverProviderConfig
    {
        public string Key { get; set; } = "";
        public XL.Base.Auto.IObserverProvider Provider { get; set; }
    }

    public static class Config
    {
        public static List<ObserverProviderConfig> CurrentProviderConfigs { get; set; } = new List<ObserverProviderConfig>();
        public static string DadataToken { get; set; } = "";
        public static string DadataSecret { get; set; } = "";
        public static XL.Base.Auto.IObserverProvider GetProviderByKey(string key) => CurrentProviderConfigs.FirstOrDefault(c => c.Key == key)?.Provider;
    }
}

namespace XL.Base.Geovisor
{
    public static class Config
    {
        public static string PaymentCategoryId { get; set; } = "";
        public static string EnableAutoCreateFine { get; set; } = "0";
        public static string IsInCity { get; set; } = "0";
        public static string IsUpSRBallValue { get; set; } = "0";
        public static string UpSRBallValue { get; set; } = "0";
        public static string IsUpSRVectorValue { get; set; } = "0";
        public static string UpSRVectorValue { get; set; } = "0";
        public static string AmountFineUp20 { get; set; } = "0";
        public static string AmountFineUp40 { get; set; } = "0";
        public static string AmountFineUp60 { get; set; } = "0";
        public static string IncreaseAmountFine { get; set; } = "0";
        public static string MultiplierUpTo20 { get; set; } = "1";
        public static string MultiplierUpTo40 { get; set; } = "1";
        public static string MultiplierUpTo60 { get; set; } = "1";
        public static string MultiplierFrom60 { get; set; } = "1";
        public static int MaxSpeedInCity { get; set; } = 60;
        public static string MethodOfUseValues { get; set; } = "";
        public static string Period { get; set; } = "0";
        public static string CountViolationPerDay { get; set; } = "1";
    }
}
