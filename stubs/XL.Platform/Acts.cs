// Plain stand-in of the absent car-rental server platform: small services of acts, promo codes, analytics and raw SQL helpers.
using System.Data;
using System.Data.SqlClient;
using Atis.Aquilon2.Core;
using XL.Base.Common.BaseObjects;
using XL.Base.Common.BaseObjects.Contracts;
using XL.Base.Common.Core;
using XL.Base.Common.CoreLink;

namespace XL.Base.Acts
{
    public enum ActTypes { None, In, Incoming = In, Input = In, IntakeAct, Out, Outgoing = Out, Output = Out, ExtraditionAct, Prepare, PreParationToRelease, Periodical, PeriodicExamination, Delivery, Return, Sale, Validation, Maintenance, Inventory, Client, ClientAcceptance, ClientReturn, ProviderRegular }
    public static class ActsExtention
    {
        public static string ToBaseViewRepresentation(this ActTypes type) => type.ToString();
    }
    public static class ActSignStateExtention
    {
        public static string ToBaseViewRepresentation(this ActSignState state) => state.ToString();
    }
    public static class ContractCodes
    {
        public const string ADDITIONAL_DRIVERS = "additionalDrivers", AUTO_CODE = "autoId", CLIENT_ID_CODE = "ClientId", DELIVERY_ADDRESS_CODE = "deliveryAddress", FILIAL_ID_CODE = "FilialId",
            IN_ACT_PROPERTY_CODE = "inActInfo", OUT_ACT_PROPERTY_CODE = "outActInfo", OPENED_INFO_CODE = "openedInfo", PROPERTY_BEGIN_MILLEAGE = "beginMilleage", PROPERTY_END_MILLEAGE = "endMilleage",
            RESERVE_USER_ID = "reserveUserId", TARIF_CODE = "tarifId";
        public const int DOGOVOR_STATE_CLIENT_INDENTIFIED = 4;
    }
    public class ShortClientInfo
    {
        public long Id { get; set; }
        public string FIO { get; set; } = "";
    }
    public static class ClonnableJsonObject
    {
        public static object RestoreObject(this string json, Type type, bool throwOnError = false) => string.IsNullOrEmpty(json) ? null : Newtonsoft.Json.JsonConvert.DeserializeObject(json, type);
    }
    public class DamageInfo : CoreValues
    {
        public long Number { get => Get<long>(); set => Set(value); }
        public long ActId { get => Get<long>(); set => Set(value); }
        public long DogId { get => Get<long>(); set => Set(value); }
        public long RemoveUserId { get => Get<long>(); set => Set(value); }
        public string RemoveUserName { get => Get<string>(); set => Set(value); }
        public string RemoveDamagesComment { get => Get<string>(); set => Set(value); }
        public string Detalization { get => Get<string>(); set => Set(value); }
        public bool ViewInAct { get => Get<bool>(); set => Set(value); }
        public string DamageComment { get => Get<string>(); set => Set(value); }
        public string DamageDetailName { get => Get<string>(); set => Set(value); }
        public string DamageDetailCode { get => Get<string>(); set => Set(value); }
        public string DamageTypeName { get => Get<string>(); set => Set(value); }
        public string DamageTypeCode { get => Get<string>(); set => Set(value); }
        public string RepairTypeName { get => Get<string>(); set => Set(value); }
        public string RepairTypeCode { get => Get<string>(); set => Set(value); }
        public DateTime RemoveTime { get => Get<DateTime>(); set => Set(value); }
        public DateTime AddingTime { get => Get<DateTime>(); set => Set(value); }
        public long AddUserId { get => Get<long>(); set => Set(value); }
        public string AddUserName { get => Get<string>(); set => Set(value); }
        public double СoordinateX { get => Get<double>(); set => Set(value); }
        public double СoordinateY { get => Get<double>(); set => Set(value); }
        public object DamageDto => new { ID, Number, DamageTypeCode, DamageDetailCode, RepairTypeCode };
        public DamageInfo() { }
        public DamageInfo(Item item) : base(item) { }
        public long AutoId { get => Get<long>(); set => Set(value); }
        public string Description { get => Get<string>(); set => Set(value); }
        public XL.Images.Dom.XImagesContainer Images { get; set; }
        public void DeleteTask(System.Data.SqlClient.SqlTransaction transaction) { }
    }
    public class LowPriceParams { }
    public class ActInfo : CoreValues, XL.Base.Common.BaseObjects.Contracts.IBaseObject
    {
        public long BaseObjectId => ItemID;
        public virtual string BaseObjectName => DBItem.Title;
        public BaseObjectTypes BaseObjectType => BaseObjectTypes.Act;
        public DateTime ClientTime { get => Get<DateTime>(); set => Set(value); }
        public ActInfo() { }
        public ActInfo(Item item) : base(item) { }
    }
    public class ActItemsFactory : DefaultCoreItemsFactory<ActInfo>
    {
        public Query GetActsFilter(long? userId, List<ActStates> states, List<ActTypes> types, List<long> contractTypes, DateTime? plannedTimeMin, DateTime? plannedTimeMax,
            DateTime? clientTimeMin, DateTime? clientTimeMax, IEnumerable<long> contractIds = null, string smartFilter = "", long autoId = -1, IEnumerable<long> filialCodes = null)
        {
            var q = CreateNewFilter();
            if (userId != null) q.Condition("UserId", userId.Value);
            if (states?.Count > 0) q.Condition("ActState", SearchSign.In, states);
            if (types?.Count > 0) q.Condition("ActType", SearchSign.In, types);
            if (contractIds != null) q.Condition("ContractId", SearchSign.In, contractIds.ToList());
            if (contractTypes?.Count > 0) q.Condition("СontractCustomType", SearchSign.In, contractTypes);
            if (plannedTimeMin != null) q.Condition("PlannedTime", SearchSign.GreaterOrEqual, plannedTimeMin.Value);
            if (plannedTimeMax != null) q.Condition("PlannedTime", SearchSign.LessOrEqual, plannedTimeMax.Value);
            if (clientTimeMin != null) q.Condition("ClientTime", SearchSign.GreaterOrEqual, clientTimeMin.Value);
            if (clientTimeMax != null) q.Condition("ClientTime", SearchSign.LessOrEqual, clientTimeMax.Value);
            if (autoId > 0) q.Condition("AutoId", autoId);
            if (!string.IsNullOrEmpty(smartFilter)) q.Condition(DbItemField.Title_St, SearchSign.Contains, smartFilter);
            if (filialCodes != null) q.Condition("FilialId", SearchSign.In, filialCodes.ToList());
            return q;
        }
        public IEnumerable<ActInfo> GetActsByAuto(long autoId, IDbTransaction transaction = null) => GetByFilter(CreateNewFilter().Condition("AutoId", autoId), transaction);
        public const long TableIdConst = 14;
        public ActItemsFactory() { TableId = TableIdConst; }
        public ActInfo GetItemByFilter(Query filter, IDbTransaction transaction = null) => GetByFilter(filter, transaction).FirstOrDefault();
        public void SimpleUpdate(ActInfo item, IDbTransaction transaction) => Modify(item, transaction);
    }
    public class DamageDto
    {
        public long ID { get; set; }
        public long StringNumber { get; set; }
        public string DetailName { get; set; } = "";
        public string DetailCode { get; set; } = "";
        public string DamageTypeCode { get; set; } = "";
        public string DamageTypeName { get; set; } = "";
        public string RepairTypeCode { get; set; } = "";
        public string RepairTypeName { get; set; } = "";
        public double X { get; set; }
        public double Y { get; set; }
        public string Comment { get; set; } = "";
        public List<A2.Libs.XImage> Images { get; set; } = new List<A2.Libs.XImage>();
    }
    public class ActResultDto
    {
        public List<DamageDto> Damages { get; set; } = new List<DamageDto>();
        public List<A2.Libs.XImage> Images { get; set; } = new List<A2.Libs.XImage>();
    }
    public class InvoicesFactory
    {
        private static long _last;
        public long GetNextInvoceIndex(long companyId, IDbTransaction transaction) => Interlocked.Increment(ref _last);
        public void SetInvoiceNumberForOperation(long invoiceId, long operationId, IDbTransaction transaction) { }
    }
    public class BaseObjectProxy : IBaseObject
    {
        public BaseObjectProxy(long id, BaseObjectTypes type, string name) { BaseObjectId = id; BaseObjectType = type; BaseObjectName = name; }
        public long BaseObjectId { get; set; }
        public string BaseObjectName { get; set; }
        public BaseObjectTypes BaseObjectType { get; set; }
    }
    public class StateLogItemsFactory
    {
        public void AddStateLogItem(long userId, string userName, long requestId, object workingState, DateTime date, long contractId, string contractNumber, double sum, double profit, IDbTransaction transaction) { }
    }
    public class ContactPerson
    {
        public long ClientCode => Client?.ID ?? -1;
        public XL.Base.Clients.ClientInfo Client { get; set; }
        public string Type { get; set; } = "";
    }

    public enum AccessLevel { NoAccess, LimitedAccess, FullAccess }

    public static class CarTypes
    {
        public static List<string> Marks { get; } = new List<string>();
        // Car makes whose name contains the searched text.
        public static List<string> GetMarkaPatterns(string search) => Marks.Where(m => !string.IsNullOrEmpty(search) && m.IndexOf(search, StringComparison.OrdinalIgnoreCase) >= 0).Select(m => m.ToLower()).ToList();
    }

    public static class Roistat
    {
        public static readonly List<long> SentOrders = new List<long>();
        public static void AddOrder(XL.Base.Dogovors.BaseDogovor contract, XL.Base.Clients.ClientInfo client, double sum) { lock (SentOrders) SentOrders.Add(contract?.ItemID ?? -1); }
    }

    public static class ActivatePromoCode
    {
        public static void Execute(long userId, string userName, string promoCode, long clientId, long filialId, long companyId, out string result, IDbTransaction transaction) => result = "";
    }

    [AttributeUsage(AttributeTargets.Property)]
    public sealed class BaseObjectCustomPropertyAttribute : Attribute
    {
        public BaseObjectCustomPropertyAttribute(string CustomObjectTitle = "", string CustomObjectTypeAsString = "", XL.Base.Common.BaseObjects.BaseObjectTypes CustomObjectType = default)
        { this.CustomObjectTitle = CustomObjectTitle; this.CustomObjectTypeAsString = CustomObjectTypeAsString; this.CustomObjectType = CustomObjectType; }
        public string CustomObjectTitle { get; }
        public string CustomObjectTypeAsString { get; }
        public XL.Base.Common.BaseObjects.BaseObjectTypes CustomObjectType { get; }
        public string PropertyId { get; set; } = "";
    }
}

namespace XL.Base.Auto
{
    public static class LowPriceCalculator
    {
        // The price when no market prices are known: nothing to apply.
        public static double CalculatePrice(List<XL.Base.Acts.LowPriceParams> items, DateTime date, out List<XL.Base.Analytics.MarketPrice> marketPrices) { marketPrices = new List<XL.Base.Analytics.MarketPrice>(); return 0; }
    }
}

namespace XL.Base.Services.VehicleFinesServices.Shtrafovnet.Dto
{
    public class Picture
    {
        public string Code { get; set; } = "";
        public string Url { get; set; } = "";
    }
}

namespace A2.Libs.DB
{
    // Raw SQL helpers of the platform, run over the given SQL Server transaction.
    public class Exec
    {
        public bool ExecuteNoQuery(string sql, SqlTransaction transaction)
        {
            using (var cmd = new SqlCommand(sql, transaction.Connection, transaction)) cmd.ExecuteNonQuery();
            return true;
        }
        public List<long> GetIdsList(string sql, SqlTransaction transaction)
        {
            var ids = new List<long>();
            using (var cmd = new SqlCommand(sql, transaction.Connection, transaction))
            using (var r = cmd.ExecuteReader()) while (r.Read()) ids.Add(Convert.ToInt64(r[0]));
            return ids;
        }
        public static long ExecuteScalar(SqlCommand command) => Convert.ToInt64(command.ExecuteScalar() ?? 0L);
    }

    public static class DB
    {
        public static Exec Exec { get; } = new Exec();
    }
}

namespace XL.Base.Acts.View
{
    public static class ActsExtention
    {
        public static string ToBaseViewRentRepresentation(this XL.Base.Acts.ActStates state) => state.ToString();
        public static string ToBaseViewRentRepresentation(this XL.Base.Acts.AutoCleanStatus status) => status.ToString();
    }
}
