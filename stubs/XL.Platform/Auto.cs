// Plain stand-in of the absent car-rental server platform: vehicles (autos), their factory and the services around them.
using System.Data;
using System.Text;
using Atis.Aquilon2.Core;
using XL.Base.Common.BaseObjects;
using XL.Base.Common.BaseObjects.Contracts;
using XL.Base.Common.Core;
using XL.Base.Common.CoreLink;
using XL.Base.Tarifs;

namespace XL.Base.Auto
{
    public enum AutoDocumentStateTypes { None, Valid, SoonDeprecated, Expired }
    public enum ObserverHealthStates { Unknown, On, Off }
    // states of a model as its AutoState holds them: an active model is Accepted_Emp (0), an inactive one Archive (20)
    public enum AutoModelStates { InWork = 0, Draft = 1, Archive = 20 }
    public enum GeovisorPeriodPayment { Day, Contract }
    public enum Order { Active, Archive }
    public static class XPDictionaryMnemonics { public const string AutoClass = "dict_xp_AutoClass"; }

    public class AutoDocument
    {
        public string Number { get; set; } = "";
        public string Vin { get; set; } = "";
        public string InsuredSum { get; set; } = "";
        public string InsuredPremium { get; set; } = "";
        public string InsuredAge { get; set; } = "";
        public string InsuredExperience { get; set; } = "";
        public string InsuredFranchise { get; set; } = "";
        public string DocumentTitle { get; set; } = "";
        public DateTime DateTo { get; set; }
        public bool IsValid { get; set; }
        public bool IsExpired => DateTo < DateTime.Now;
        public bool IsEmpty => string.IsNullOrEmpty(Number);
    }

    public class EventComment
    {
        public string Description { get; set; } = "";
    }

    // A vehicle of the platform; its fields live in the item's property bag.
    public class AutoInfo : CoreValues, IBaseObject
    {
        public const string AutoStatePropertyName = "AutoState", DaysLeftGuaranteePropertyName = "DaysLeftGuarantee", KmLeftGuaranteePropertyName = "KmLeftGuarantee",
            RequestReservedInfoPropertyName = "RequestReservedInfo", TiresTypePropertyName = "TiresType";
        protected List<TarifSettingsItem> _tarifs;

        public AutoInfo() : base(new Item(VehicleItemsFactory.TableIdConst)) { }
        public AutoInfo(Item item) : base(item) { }

        public string TitleSt { get => DBItem.Title; set => DBItem.Title = value ?? ""; } // the item's title (Title_St)
        public XL.Base.Acts.AutoCleanStatus BodyStatus { get => Get<XL.Base.Acts.AutoCleanStatus>(); set => Set(value); }
        public XL.Base.Acts.AutoCleanStatus SalonStatus { get => Get<XL.Base.Acts.AutoCleanStatus>(); set => Set(value); }
        public string GosNumber { get => Get<string>(); set => Set(value); }
        public string CustomCode1 { get => Get<string>(); set => Set(value); }
        public string CustomCode2 { get => Get<string>(); set => Set(value); }
        public string Attr1 { get => Get<string>(); set => Set(value); }
        public string Attr2 { get => Get<string>(); set => Set(value); }
        public string Attr3 { get => Get<string>(); set => Set(value); }
        public string Attr4 { get => Get<string>(); set => Set(value); }
        public string AutoBodyWashCode { get => Get<string>(); set => Set(value); }
        public string AutoSalonWashCode { get => Get<string>(); set => Set(value); }
        public long AutoYearSt { get => Get<long>(); set => Set(value); }
        public long FilialId { get => Get<long>(); set => Set(value); }
        public XL.Base.Filials.Filial Filial => XL.Base.Filials.FilialsFactory.GetFilialByIdFromBuffer(FilialId);
        public virtual long Milleage { get => Get<long>(); set => Set(value); }
        public virtual long NextTOMilleage { get => Get<long>(); set => Set(value); }
        public long MilleageBeforeNextTO => NextTOMilleage - Milleage;
        public long FuelCount { get => Get<long>(); set => Set(value); }
        public long DefaultPrice { get => Get<long>(); set => Set(value); }
        public decimal DefaultPriceWithDiscountSt { get => Get<decimal>(); set => Set(value); }
        public decimal CalculatedPrice { get => Get<decimal>(); set => Set(value); }
        public decimal CurrentCost { get => Get<decimal>(); set => Set(value); }
        public decimal Discount { get => Get<decimal>(); set => Set(value); }
        public bool DiscountApplyOnlyRentToday { get => Get<bool>(); set => Set(value); }
        public DateTime TarifDiscountBeforeDate { get => Get<DateTime>(); set => Set(value); }
        public decimal CurrentCalculatedBonusPercent { get => Get<decimal>(); set => Set(value); }
        public DateTime CurrentCalculatedBonusPercentBeforeDate { get => Get<DateTime>(); set => Set(value); }
        public decimal FinesGBDDBalanceSt { get => Get<decimal>(); set => Set(value); }
        public long CurrentDogovorId { get => Get<long>(); set => Set(value); }
        public long CurrentClientId { get => Get<long>(); set => Set(value); }
        public long LastClosedContractId { get => Get<long>(); set => Set(value); }
        public DateTime LastContractDateTimeTo { get => Get<DateTime>(); set => Set(value); }
        public string ClientFioSt { get => Get<string>(); set => Set(value); }
        public string ClientPhoneSt { get => Get<string>(); set => Set(value); }
        public string ContractNumberSt { get => Get<string>(); set => Set(value); }
        public XL.Base.Dogovors.BaseDogovor CurrentDogovor => CurrentDogovorId > 0 ? new XL.Base.Dogovors.ContractItemsFactory().GetById(CurrentDogovorId) : null;
        public long PartnerOwnerCode { get => Get<long>(); set => Set(value); }
        public string PartnerOwnerName { get => Get<string>(); set => Set(value); }
        public string OwnerDisplayName { get => Get<string>(); set => Set(value); }
        public string CompanyViewNameSt { get => Get<string>(); set => Set(value); }
        public int OwnerType { get => Get<int>(); set => Set(value); }
        public DateTime DateGarantEnd { get => Get<DateTime>(); set => Set(value); }
        public int MileageGarantEnd { get => Get<int>(); set => Set(value); }
        public int DaysLeftGuarantee { get => Get<int>(); set => Set(value); }
        public int KmLeftGuarantee => MileageGarantEnd > 0 ? (int)(MileageGarantEnd - Milleage) : 0;
        public int WithotRentCountDays { get => Get<int>(); set => Set(value); }
        public bool DisableAPIExport { get => Get<bool>(); set => Set(value); }
        public AutoDocument OSAGO { get; set; }
        public AutoDocument KASKO { get; set; }
        public AutoDocument Pts { get; set; }
        public AutoDocument Sts { get; set; }
        public AutoDocument DiagnosticCard { get; set; }
        public AutoDocument LeaseContract { get; set; } = new AutoDocument();
        public AutoDocumentStateTypes OSAGOState { get => Get<AutoDocumentStateTypes>(); set => Set(value); }
        public AutoDocumentStateTypes KASKOState { get => Get<AutoDocumentStateTypes>(); set => Set(value); }
        public DateTime OsagoDateTo => OSAGO?.DateTo ?? A2.Libs.DateTime2.MinSystemDate;
        public DateTime KaskoDateTo => KASKO?.DateTo ?? A2.Libs.DateTime2.MinSystemDate;
        public DateTime DiagnosticCardDateTo => DiagnosticCard?.DateTo ?? A2.Libs.DateTime2.MinSystemDate;
        public EventComment LastEventTapeComment { get; set; }
        public XL.Spec.Classes.ModificationInfo ModInfo { get => Get<XL.Spec.Classes.ModificationInfo>(); set => Set(value); }
        public XL.Images.Dom.XImagesContainer Images { get; set; } = new XL.Images.Dom.XImagesContainer();
        public List<XL.Base.Dictionaries.SimpleEvent> AutoTOEvents { get; set; } = new List<XL.Base.Dictionaries.SimpleEvent>();
        public List<XL.Base.Flags.FlagInfo> Flags { get; set; } = new List<XL.Base.Flags.FlagInfo>();
        public List<XL.Base.BusinessTasks.BusinessTaskInfo> TasksInfo { get; set; } = new List<XL.Base.BusinessTasks.BusinessTaskInfo>();
        public virtual List<TarifSettingsItem> Tarifs { get => _tarifs ?? (_tarifs = new List<TarifSettingsItem>()); set => _tarifs = value; }
        public virtual string StringState => "";

        public long BaseObjectId => ItemID;
        public string BaseObjectName => TitleSt;
        public string BaseObjectCode1 => GosNumber;
        public BaseObjectTypes BaseObjectType => BaseObjectTypes.Auto;

        protected virtual void SetCustomFields() { }
        public virtual void FixAutoState(IDbTransaction transaction, StringBuilder operationLog = null) { }
        public override bool Update(IDbTransaction transaction = null, StringBuilder operationLog = null)
        {
            if (DBItem.TableId <= 0) DBItem.TableId = VehicleItemsFactory.TableIdConst;
            // the stored tariffs set on the vehicle are kept as the JSON list of their ids in the description
            if (_tarifs != null) DBItem.Description = Newtonsoft.Json.JsonConvert.SerializeObject(_tarifs.Where(t => t != null && t.ItemID > 0).Select(t => t.ItemID));
            SetCustomFields(); return base.Update(transaction, operationLog);
        }

        public static readonly Dictionary<(int, string), Tuple<long, string>> ExternalBindings = new Dictionary<(int, string), Tuple<long, string>>();
        public static Task<Tuple<long, string>> GetAutoBindingInfoByExternalIdAsync(int serviceType, string externalId, IDbTransaction transaction, CancellationToken ct)
            => Task.FromResult(ExternalBindings.TryGetValue((serviceType, externalId ?? ""), out var b) ? b : null);
    }

    public class VehicleItemsFactory : DefaultCoreItemsFactory<AutoInfo>
    {
        public const long TableIdConst = 11;
        public VehicleItemsFactory() { TableId = TableIdConst; }
        public override AutoInfo Create(Item item) => (AutoInfo)Activator.CreateInstance(Config.AutoType ?? typeof(AutoInfo), item);
        public void SimpleUpdate(AutoInfo item, IDbTransaction transaction) => Modify(item, transaction);
    }

    public static class Config
    {
        public static VehicleItemsFactory AutoItemsFactory { get; set; } = new VehicleItemsFactory();
        public static Type AutoType { get; set; } = typeof(AutoInfo);
    }

    public class BooleanResponse
    {
        public bool OperationResult { get; set; }
        public string Message { get; set; } = "";
    }

    // Settings of the acts (inspection sheets) by contract type, kept in memory.
    public static class ActsConfig
    {
        public static readonly Dictionary<object, object> ActConfigs = new Dictionary<object, object>();
        public static void Init(IDbTransaction transaction) { }
        public static void Save(IDbTransaction transaction) { }
        public static void SetActConfigByType(object contractType, object config) => ActConfigs[contractType] = config;
    }

    public static class ValidErrorCodes
    {
        public const int WrongVal = 1, ExtentedValidation = 2;
    }

    public static class FinesBinder
    {
        public static void CreateCalculationAndSendSms(XL.Base.VehicleFines.VehicleFine fine, XL.Base.Dogovors.BaseDogovor contract, XL.Base.Clients.ClientInfo client, object category, IDbTransaction transaction) { }
        public static void CreateCalculationGeovisor(XL.Base.Geovisor.Kenejda.KenejdaSrv item, XL.Base.Dogovors.BaseDogovor contract, XL.Base.Clients.ClientInfo client, XL.Base.Clients.FinCategory category, double sum, IDbTransaction transaction) { }
    }

    public interface IObserverProvider
    {
        void Start(string externalId, XL.Base.Observers.ObserverItem item, long filialId, long clientId, string clientName);
        void Stop(string externalId, XL.Base.Observers.ObserverItem item, long filialId, long clientId, string clientName);
    }

    public interface ICalc
    {
        double Calc(int contractCountDays, int tarifCountDays, object tarif, double customCurrentPrice, out double currentPrice, out object tarifValue);
    }

    public class Logger
    {
        public static Logger Instance { get; } = new Logger();
        public readonly List<string> Messages = new List<string>();
        public void Info(string message) { lock (Messages) Messages.Add(message); }
    }

    // Region code (OKATO) of a location: the platform asks an address service for it; none is reachable here.
    public static class Api
    {
        public static long GetRegionByLocation(decimal latitude, decimal longitude, out string error, string token, string secret) { error = "address service is not available"; return -1; }
    }

    public class ObserverStateFactory
    {
        public void UpdateStateObservers(object providerConfigs, IEnumerable<XL.Base.Common.BaseObjects.Contracts.BaseObserverData> observers) { }
    }

    public static class CategoriesFactory
    {
        public static List<XL.Base.Clients.FinCategory> Categories { get; } = new List<XL.Base.Clients.FinCategory>();
        public static List<XL.Base.Clients.FinCategory> GetSortedCategoryList(bool onlyActive, bool withExcluded, bool sorted) => Categories.OrderBy(c => c.ItemID).ToList();
    }
}

namespace XL.Base.Common.Utils.TaskManagment
{
    public interface ITask
    {
        Task Run(CancellationToken ct);
        bool CanRun { get; }
        bool NeedRun { get; }
    }

    // A task run by the platform's scheduler once a day, within its hours.
    public abstract class ScheduledRangeTask : ITask
    {
        private readonly Func<CancellationToken, Task> _action;
        protected ScheduledRangeTask(Func<CancellationToken, Task> action, TimeSpan from, TimeSpan to) { _action = action; From = from; To = to; }
        public TimeSpan From { get; }
        public TimeSpan To { get; }
        public DateTime LastLaunchTime { get; set; } = A2.Libs.DateTime2.MinSystemDate;
        public bool Laucnhed { get; set; }
        public virtual bool CanRun => DateTime.UtcNow.TimeOfDay >= From && DateTime.UtcNow.TimeOfDay <= To;
        public virtual bool NeedRun => CanRun && LastLaunchTime.Date != DateTime.UtcNow.Date;
        public virtual Task Run(CancellationToken ct) => _action?.Invoke(ct) ?? Task.CompletedTask;
    }
}

namespace System.Device.Location
{
    // Stand-in of .NET Framework's GeoCoordinate: distance on the sphere (haversine), in metres.
    public class GeoCoordinate
    {
        /// <summary>
        /// The parameterless constructor leaves Latitude and Longitude at 0 in this stub, unlike
        /// .NET Framework's GeoCoordinate, whose parameterless constructor gives an unknown
        /// location with both values NaN.
        /// </summary>
        public GeoCoordinate() { }
        public GeoCoordinate(double latitude, double longitude) { Latitude = latitude; Longitude = longitude; }
        /// <summary>
        /// Latitude and Longitude take any value in this stub, both here and through the
        /// two-argument constructor, unlike .NET Framework, which throws
        /// ArgumentOutOfRangeException for a latitude outside -90 to 90 or a longitude outside -180
        /// to 180.
        /// </summary>
        public double Latitude { get; set; }
        public double Longitude { get; set; }
        /// <summary>
        /// Points with a NaN latitude or longitude are not checked in this stub: NaN goes through
        /// the formula and the distance comes out NaN, unlike .NET Framework, which throws
        /// ArgumentException when either point's latitude or longitude is NaN.
        /// </summary>
        public double GetDistanceTo(GeoCoordinate other)
        {
            const double r = 6376500.0;
            double lat1 = Latitude * (Math.PI / 180.0), lon1 = Longitude * (Math.PI / 180.0), lat2 = other.Latitude * (Math.PI / 180.0), lon2 = other.Longitude * (Math.PI / 180.0);
            double haversine = Math.Pow(Math.Sin((lat2 - lat1) / 2.0), 2.0) + Math.Cos(lat1) * Math.Cos(lat2) * Math.Pow(Math.Sin((lon2 - lon1) / 2.0), 2.0);
            return r * (2.0 * Math.Atan2(Math.Sqrt(haversine), Math.Sqrt(1.0 - haversine)));
        }
    }
}
