// Plain stand-in of the absent car-rental server platform: tariffs, business tasks, SMS, telematics (observers, Geovisor), fines, events of providers, printing, notifications, strategies.
using System.Data;
using Atis.Aquilon2.Core;
using XL.Base.Common.BaseObjects;
using XL.Base.Common.BaseObjects.Contracts;
using XL.Base.Common.Core;
using XL.Base.Common.CoreLink;

namespace A2.Libs
{
    /// <summary>
    /// Models the platform's records as CoreValues subclasses whose properties read and write their
    /// item's fields through Get and Set. Their factories are DefaultCoreItemsFactory subclasses
    /// that fix a table id and answer most lookups by LINQ filtering over what GetAll returns. Some
    /// services keep what they receive in lists guarded by lock, such as queued SMS tasks,
    /// notification messages and applied migration names, and later lookups read those lists back.
    /// Many methods ignore most of their parameters, return a fixed value or a new filter, or do
    /// nothing. A task filter with AdditionalFilter text makes GeovisorFactory.GetByFilter throw
    /// NotSupportedException.
    /// </summary>
    public class XImage
    {
        public string Url { get; set; } = "";
        public string Title { get; set; } = "";
    }

    // The platform's HTTP helper; the stand-in makes no calls out of this machine.
    public static class SimpleHttp
    {
        public enum HttpMetod { GET, POST }
        public class SimpleResponse
        {
            public int StatusCode { get; set; }
            public string ResultHtml { get; set; } = "";
        }
        // One HTTP request to the address a setting names.
        public class SimpleRequest
        {
            private readonly string _url; private readonly HttpMetod _method;
            public SimpleRequest(string url, HttpMetod method) { _url = url; _method = method; }
            public SimpleResponse Execute()
            {
                using (var client = new System.Net.Http.HttpClient { Timeout = TimeSpan.FromSeconds(30) })
                using (var response = client.Send(new System.Net.Http.HttpRequestMessage(_method == HttpMetod.GET ? System.Net.Http.HttpMethod.Get : System.Net.Http.HttpMethod.Post, _url)))
                using (var reader = new System.IO.StreamReader(response.Content.ReadAsStream()))
                    return new SimpleResponse { StatusCode = (int)response.StatusCode, ResultHtml = reader.ReadToEnd() };
            }
        }
    }
}

namespace A2.Libs.Services.Tasks
{
    public enum TaskStates { New, Doing, Done, Error }

    // A task row of the platform (operations, statistics...): an item with an id.
    public class Task : XL.Base.Common.CoreLink.CoreValues
    {
        public Task() { }
        public Task(Atis.Aquilon2.Core.Item item) : base(item) { }
        public bool UpdateTask(System.Data.SqlClient.SqlTransaction transaction) => Update(transaction);
    }

    public class TaskFilter
    {
        public string AdditionalFilter { get; set; } = "";
        public string SelectQuery { get; set; } = "";
        public List<System.Data.SqlClient.SqlParameter> FilterParams { get; } = new List<System.Data.SqlClient.SqlParameter>();
    }
}

namespace Atis.Aquilon2.Core
{
    // A repository of module DTOs read through the platform's module API: the registered procedure named ApiMethodName runs the filter.
    public abstract class CoreDtoItemDefaultFactory<T, TResponse> where T : XL.Base.WebHelpers.IntegrationApi.JsonRpc.V100.BaseContracts.BaseContractModuleDto
    {
        protected abstract string ApiMethodName { get; }
        public IEnumerable<T> GetByFilter(Query filter, string moduleId)
        {
            var request = new XL.Base.WebHelpers.IntegrationApi.JsonRpc.V100.Core.GetCoreModuleObjectsDtoRequest { ModuleId = moduleId ?? "", Query = filter };
            var response = (XL.Base.WebHelpers.IntegrationApi.JsonRpc.V100.IBaseObjectsApiResponce<T>)XL.Base.WebHelpers.IntegrationApi.JsonRpc.CommonApi.Call(100, ApiMethodName, request);
            return response?.Items ?? new List<T>();
        }
        public T GetById(Query filter, string moduleId) => GetByFilter(filter, moduleId).FirstOrDefault();
    }
}

namespace Atis.Aquilon2.Core.BaseInfo
{
    // An additional service of the platform (insurance, child seat...) with its base price.
    public class AddServiceInfo : CoreValues
    {
        public XL.Base.AddServices.ServicePriceItemTemplate GetPriceItemTemplate() => new XL.Base.AddServices.ServicePriceItemTemplate { ServiceId = ItemID, Code = Code, CurrentBasePrice = BasePrice, BasePrice = BasePrice };
        public AddServiceInfo() { }
        public AddServiceInfo(Item item) : base(item) { }
        public string Code { get => Get<string>(); set => Set(value); }
        public string Title { get => Get<string>(); set => Set(value); }
        public string UnitType { get => Get<string>(); set => Set(value); }
        public long SortIndex { get => Get<long>(); set => Set(value); }
        public long BasePrice { get => Get<long>(); set => Set(value); }
        public bool CalcByValue { get => Get<bool>(); set => Set(value); }
        public bool FixedBasePrice { get => Get<bool>(); set => Set(value); }
        public bool IsSystem { get => Get<bool>(); set => Set(value); }
        public bool IsPrimaryService { get => Get<bool>(); set => Set(value); }
        public bool NonUse { get => Get<bool>(); set => Set(value); }
        public XL.Base.AddServices.AddCalculationEventTypes CalculationEventType { get => Get<XL.Base.AddServices.AddCalculationEventTypes>(); set => Set(value); }
        public XL.Base.AddServices.ServicePriceItem GetPriceItem() => new XL.Base.AddServices.ServicePriceItem { ServiceId = ItemID, Code = Code, ServiceTitle = Title, UnitType = UnitType, BasePrice = BasePrice };
        public bool Update(System.Data.SqlClient.SqlTransaction transaction, System.Text.StringBuilder log) => base.Update(transaction, log);
    }
}

namespace XL.Base
{
    public class NotificationManager
    {
        public List<string> Notifications { get; } = new List<string>();
        public void UpdateEventNotification(object eventObject, object slaveObject, object client, string message, object p4, object p5, List<long> roleIds, DateTime date, XL.Base.Modules.Configs.TpsEvents.NotificationEventTypes type, IDbTransaction transaction = null)
        { lock (Notifications) Notifications.Add(message ?? ""); }
    }

    // The session of the running server: who acts.
    public class ClientSession
    {
        public static ClientSession Instance { get; } = new ClientSession();
        public long CurrentUserId { get; set; } = -1;
        public string CurrentUserName { get; set; } = "system";
        public long CurrentFilial { get; set; } = -1;
        public string CurrentFilialTitle { get; set; } = "";
        public string PartnerCode { get; set; } = "";
        public NotificationManager NotificationManager { get; } = new NotificationManager();
    }
}

namespace XL.Base.AccountsReceivable
{
    public class AccountsReceivable : CoreValues
    {
        public long AccountContractId { get => Get<long>(); set => Set(value); }
        public long AccountClientId { get => Get<long>(); set => Set(value); }
        public long FilialId { get => Get<long>(); set => Set(value); }
        public string AccountsReceivableStringNumber { get => Get<string>(); set => Set(value); }
        public AccountsReceivable() { }
        public AccountsReceivable(Item item) : base(item) { }
        public long ContractId { get => Get<long>(); set => Set(value); }
        public decimal Sum { get => Get<decimal>(); set => Set(value); }
    }

    public class AccountsReceivableFactory : DefaultCoreItemsFactory<AccountsReceivable>
    {
        public AccountsReceivableFactory() { TableId = 41; }
    }
}

namespace XL.Base.Acts
{
    // An accepted act is "modified" (ActProcessor.AcceptAct), which contracts read as filled (saved for deliveries): one state.
    public enum ActStates { NotInitedState, EmptyActState, ActEmpty, Default, Added, AssignedNew, AssignedToDriver, Filled, FillingIn, Saved = Filled, Modify = Filled, Diagnosering, Downloaded, Imported, Performed, RepairOut, WaitingSign, Signed, Agreed, Accept, NotRequired, Completed, ContractStateComplete, Cancelled, Aborted, Removed }
    public enum ActSignState { Any, NotSigned, ProviderSigned, ClientDigitized, Synchronized }
    public enum AutoCleanStatus { None, Clean, Normal, Dirty }
    public enum XPContractTypes { Regular }
    public enum ContractCustomStates { Open, ClosedBuhBalanced }
    public enum EventSourceObjectTypes { User, Timer }
    public enum Gender { Undefined, Male, Female }

    public class FieldChange
    {
        public string FiledGroupName { get; set; } = "";
        public string FiledName { get; set; } = "";
        public string OldValue { get; set; } = "";
        public string NewValue { get; set; } = "";
        public string OldShortValue { get; set; } = "";
        public string NewShortValue { get; set; } = "";
    }

    public class ChangesHistoryItemMessage
    {
        public List<FieldChange> Changes { get; set; } = new List<FieldChange>();
        public bool IsActive => Changes.Count > 0;
    }

    public static class VehiclesModuleInfo
    {
        public const long ModuleId = 11;
    }

    public interface IDescriptionsHolder
    {
        string BaseObjectCode1 { get; }
        string BaseObjectCode2 { get; }
        string BaseObjectDescriptor1 { get; }
        string BaseObjectDescriptor2 { get; }
    }

    public interface IAnnotationHolder
    {
        string Annotation { get; set; }
    }

    public class RequestsConfig
    {
        public static RequestsConfig Instance { get; } = new RequestsConfig();
        public bool NONAutoSetSuccessState { get; set; }
    }

    public static class DogItemProps
    {
        public const string FieldNumber = "StringNumber";
    }
}

namespace XL.Base.AddServices
{
    public enum AddCalculationEventTypes { Default, Manual, Shown, Offered, RentCalculation, RentDayCalculation, RentOverDay, RentAndTransferDays, TransferCountDays, CalculationOutOfTime, ValueConfig }
    public enum ContractStates { Opened, Closed }
    public enum ChangeCheckStateFlags { Nothing, One, All }
    public enum RequestsOrderColumns { CreationDate, State }

    public class ServicePriceItemDto
    {
        public long ServiceId { get; set; }
        public string Code { get; set; } = "";
        public string Title { get; set; } = "";
        public string UnitType { get; set; } = "";
        public decimal Count { get; set; }
        public decimal BasePrice { get; set; }
        public decimal UpperPrice { get; set; }
        public decimal Summ { get; set; }
    }

    // A priced additional service of a contract.
    public class ServicePriceItem
    {
        public long OriginalBasePrice { get; set; }
        public bool FixedBasePrice { get; set; }
        public ChangeCheckStateFlags NeedChangeCheckState { get; set; }
        public long ServiceId { get; set; }
        public string Code { get; set; } = "";
        public string ServiceTitle { get; set; } = "";
        public string UnitType { get; set; } = "";
        public decimal Count { get; set; }
        public long BasePrice { get; set; }
        public long UpperPrice { get; set; }
        public long Summ => (long)Math.Round(Count * BasePrice);
        public ServicePriceItem Clone() => (ServicePriceItem)MemberwiseClone();
        public static ServicePriceItem FromDto(ServicePriceItemDto dto) => new ServicePriceItem { ServiceId = dto.ServiceId, Code = dto.Code, ServiceTitle = dto.Title, UnitType = dto.UnitType, Count = dto.Count, BasePrice = (long)dto.BasePrice, UpperPrice = (long)dto.UpperPrice };
    }

    public class ServicePriceItemTemplate
    {
        public long BasePrice { get; set; }
        public long ServiceId { get; set; }
        public string Code { get; set; } = "";
        public long CurrentBasePrice { get; set; }
        public ServicePriceItemTemplate GetCopy() => (ServicePriceItemTemplate)MemberwiseClone();
    }

    public class VehicleFineItemsFactory : DefaultCoreItemsFactory<XL.Base.VehicleFines.VehicleFine>
    {
        public VehicleFineItemsFactory() { TableId = 42; }
        // the client's fines ordered by the column named (a "...Dt" column is the date property of that name)
        public List<XL.Base.VehicleFines.VehicleFine> GetByClientId(long clientId, string orderColumn, System.Data.SqlClient.SortOrder order)
        {
            var alias = orderColumn != null && orderColumn.EndsWith("Dt") ? orderColumn.Substring(0, orderColumn.Length - 2) : orderColumn ?? "";
            var fines = GetAll().Where(f => f.ClientCode == clientId);
            return (order == System.Data.SqlClient.SortOrder.Descending ? fines.OrderByDescending(f => f.DBItem.GetItemProperty(alias)) : fines.OrderBy(f => f.DBItem.GetItemProperty(alias))).ToList();
        }
        public List<XL.Base.VehicleFines.VehicleFine> GetFinesReadyToBindToContracts(DateTime from, DateTime to, long vehicleCode, IDbTransaction transaction)
            => GetAll(transaction).Where(f => f.VehicleCode == vehicleCode && f.ContractCode <= 0 && f.ExternalCreationDateTime >= from && f.ExternalCreationDateTime <= to).ToList();
        public void SetContractStateForFines(long contractId, bool opened, IDbTransaction transaction) { }
    }

    public class RequestBigDataFactory : DefaultCoreItemsFactory<XL.Base.Requests.RequestBigData>
    {
        public RequestBigDataFactory() { TableId = 43; }
    }
}

namespace XL.Base.Analytics
{
    public enum PaymentDocumentTypes { SalesCashPoint = 1, RepairCashPoint, ADYDocument }
    public enum SortOrder { ASC, DESC }

    public interface IGlobalVars
    {
        List<string> GetNames();
        decimal Calculate(string variableName, DateTime beginDate, DateTime endDate, IDbTransaction transaction);
    }

    // Global variables of the analytics (named sums over a period), cached by name and period.
    public abstract class GlobalVarsBase : IGlobalVars
    {
        private readonly Dictionary<(string, DateTime, DateTime), decimal> _cache = new Dictionary<(string, DateTime, DateTime), decimal>();
        public virtual List<string> GetNames() => new List<string>();
        public abstract decimal Calculate(string variableName, DateTime beginDate, DateTime endDate, IDbTransaction transaction);
        public void AddToCache(string name, DateTime begin, DateTime end, decimal value) => _cache[(name, begin, end)] = value;
        public decimal? GetFromCache(string name, DateTime begin, DateTime end) => _cache.TryGetValue((name, begin, end), out var v) ? v : (decimal?)null;
    }

    public class MarketPrice
    {
        public DateTime Date { get; set; }
        public decimal Price { get; set; }
    }
}

namespace XL.Base.AutoDamages
{
    public class DamageItemsFactory : DefaultCoreItemsFactory<XL.Base.Acts.DamageInfo>
    {
        public DamageItemsFactory() { TableId = 44; }
        public List<XL.Base.Acts.DamageInfo> GetDamagesByAutoAtTheMoment(long autoId, DateTime date) => GetAll().Where(d => d.AutoId == autoId && d.CreationDate <= date).ToList();
    }

    public static class AutoDamagesConfig
    {
        public static bool Initialized { get; private set; }
        public static void Init(IDbTransaction transaction = null) => Initialized = true;
    }
}

namespace XL.Base.BusinessTasks
{
    public enum BusinessTaskStatuses { New, Open, Processing, Doing, Completed, Cancelled }
    public enum BusinessTaskCompletionStatuses { Undefined, Done }
    public enum BusinessTaskSmartStates { All, Actual, Overdue, Completed }

    public interface IBusinessTask { }

    public class BusinessTaskInfo
    {
        public string ColorCode { get; set; } = "";
        public string Title { get; set; } = "";
        public string CustomString { get; set; } = "";
        public long BusinessTaskId { get; set; }
        public string TaskItemCode { get; set; } = "";
        public DateTime? MinDeadline { get; set; }
        public string Address { get; set; } = "";
    }

    // A business task of the platform (delivery, return, inspection...) linked to a primary and a secondary object.
    public class BusinessTask : CoreValues
    {
        public BusinessTask() : base(new Item(BusinessTaskItemsFactory.TableIdConst)) { }
        public BusinessTask(Item item) : base(item) { }
        public string TaskName { get => Get<string>(); set => Set(value); }
        public string TaskTypeCode { get => Get<string>(); set => Set(value); }
        public string TaskTypeName { get => Get<string>(); set => Set(value); }
        public BusinessTaskStatuses Status { get => Get<BusinessTaskStatuses>(); set => Set(value); }
        public BusinessTaskCompletionStatuses CompletionStatus { get => Get<BusinessTaskCompletionStatuses>(); set => Set(value); }
        public string CompletionDescription { get => Get<string>(); set => Set(value); }
        public string CommonDescription { get => Get<string>(); set => Set(value); }
        public DateTime? AvaliabilityDateTime { get => Get<DateTime?>(); set => Set(value); }
        public DateTime? ExpectedСompletionDateTime { get => Get<DateTime?>(); set => Set(value); }
        public bool ExistStartDeadline { get => Get<bool>(); set => Set(value); }
        public bool ChangeTimeManually { get => Get<bool>(); set => Set(value); }
        public int ExecutorCode { get => Get<int>(); set => Set(value); }
        public XL.Base.Users.UserInfo Executor { get; set; }
        public object Author { get; set; }
        public XL.Base.Dictionaries.DictValue PrimaryDictValue { get => Get<XL.Base.Dictionaries.DictValue>(); set => Set(value); }
        public XL.Base.Dictionaries.DictValue SecondaryDictValue { get => Get<XL.Base.Dictionaries.DictValue>(); set => Set(value); }
        public object PrimaryObject { get; set; }
        public long PrimaryObjectCode { get => Get<long>(); set => Set(value); }
        public long SecondaryObjectCode { get => Get<long>(); set => Set(value); }
        public string SecondaryObjectName { get => Get<string>(); set => Set(value); }
        public BaseObjectTypes SecondaryObjectType { get => Get<BaseObjectTypes>(); set => Set(value); }
        public List<long> TargetBranchCodes { get; set; } = new List<long>();
        public List<long> TargetRoles { get; set; } = new List<long>();
    }

    public class BusinessTaskItemsFactory : DefaultCoreItemsFactory<BusinessTask>
    {
        public const long TableIdConst = 50;
        public BusinessTaskItemsFactory() { TableId = TableIdConst; }
        public static void AppendFilter(object filter, System.Text.StringBuilder sql, string p2, object p3, object p4, string column, string value) { }
        public Query GetItemsFilter(object p0, string orderColumn, System.Data.SqlClient.SortOrder order, object p3, object p4, object p5, object p6, object p7, List<BusinessTaskSmartStates> states, object p9, long userId, List<long> roleIds, string textFilter,
            object p13, object p14, object p15, object p16, object p17, object p18, List<string> taskTypes, bool p20, bool p21)
            => CreateNewFilter();
        public List<BusinessTask> GetObjectsTasks(BaseObjectTypes objectType, long objectId, object p2, bool withCompleted, IDbTransaction transaction)
            => GetAll(transaction).Where(t => (t.PrimaryObjectCode == objectId || t.SecondaryObjectCode == objectId) && (withCompleted || t.Status != BusinessTaskStatuses.Completed)).ToList();
        public List<BusinessTask> GetObjectsTasks(IBaseObject obj, object p1, bool withCompleted, IDbTransaction transaction)
            => GetObjectsTasks(obj?.BaseObjectType ?? BaseObjectTypes.Unknown, obj?.BaseObjectId ?? -1, p1, withCompleted, transaction);
        public void SetTaskInfoFields(BusinessTask task, IBaseObject primary, IBaseObject secondary, IDbTransaction transaction)
        {
            if (primary != null) task.PrimaryObjectCode = primary.BaseObjectId;
            if (secondary != null) { task.SecondaryObjectCode = secondary.BaseObjectId; task.SecondaryObjectName = secondary.BaseObjectName; task.SecondaryObjectType = secondary.BaseObjectType; }
        }
        public void ClearTaskInfoFields(BusinessTask task, IBaseObject primary, IBaseObject secondary) { }
        public void ModifyOrAddTaskWithLinkedObject(BusinessTask task, IDbTransaction transaction) => ModifyOrAdd(task, transaction);
        public void DeleteTaskWithLinkedObject(BusinessTask task, IDbTransaction transaction) => Delete(task, transaction);
    }
}

namespace XL.Base.Geovisor
{
    public class GeovisorViolation : CoreValues
    {
        public GeovisorViolation() { }
        public GeovisorViolation(Item item) : base(item) { }
        public long AutoId { get => Get<long>(); set => Set(value); }
        public long ContractId { get => Get<long>(); set => Set(value); }
        public DateTime BeginTime { get => Get<DateTime>(); set => Set(value); }
    }

    public class GeovisorFactory : DefaultCoreItemsFactory<XL.Base.Geovisor.Kenejda.KenejdaSrv>
    {
        public GeovisorFactory() { TableId = 45; }
        public List<XL.Base.Geovisor.Kenejda.KenejdaSrv> GetViolationsWithoutAuto(int days) => GetAll().Where(v => v.AutoId <= 0 && v.BeginTime >= DateTime.Now.AddDays(-days)).ToList();
        public List<XL.Base.Geovisor.Kenejda.KenejdaSrv> GetViolationsWithAutoAndWithoutContract(int days) => GetAll().Where(v => v.AutoId > 0 && v.ContractId <= 0 && v.BeginTime >= DateTime.Now.AddDays(-days)).ToList();
        public decimal GetCountSecondsContractsPerYear(long clientId) => 0;
        public bool TryModify(XL.Base.Geovisor.Kenejda.KenejdaSrv item) { Modify(item); return true; }
        public new A2.Libs.Services.Tasks.TaskFilter CreateFilter() => new A2.Libs.Services.Tasks.TaskFilter();
        // a task filter's AdditionalFilter is T-SQL: only SQL Server applies it
        public IEnumerable<XL.Base.Geovisor.Kenejda.KenejdaSrv> GetByFilter(A2.Libs.Services.Tasks.TaskFilter filter, IDbTransaction transaction = null)
            => string.IsNullOrEmpty(filter?.AdditionalFilter) ? GetAll(transaction) : throw new NotSupportedException("a T-SQL filter needs SQL Server: " + filter.AdditionalFilter);
        public long GetCountByFilter(A2.Libs.Services.Tasks.TaskFilter filter, IDbTransaction transaction = null) => GetByFilter(filter, transaction).Count();
    }
}

namespace XL.Base.Geovisor.Kenejda
{
    public class KenejdaJObject
    {
        public string Address { get; set; } = "";
        public string Url { get; set; } = "";
        public string Monitoring { get; set; } = "";
    }

    // A speeding record of the Geovisor telematics service.
    public class KenejdaSrv : CoreValues
    {
        public KenejdaSrv() : base(new Item(45)) { }
        public KenejdaSrv(Item item) : base(item) { }
        public string Title { get => Get<string>(); set => Set(value); }
        public string MonitoringId { get => Get<string>(); set => Set(value); }
        public long AutoId { get => Get<long>(); set => Set(value); }
        public string AutoTitle { get => Get<string>(); set => Set(value); }
        public long ContractId { get => Get<long>(); set => Set(value); }
        public string ContractTitle { get => Get<string>(); set => Set(value); }
        public long ContractClientId { get => Get<long>(); set => Set(value); }
        public string ContractClientFio { get => Get<string>(); set => Set(value); }
        public DateTime BeginTime { get => Get<DateTime>(); set => Set(value); }
        public int MaxSpeed { get => Get<int>(); set => Set(value); }
        public int MaxLimitSpeed { get => Get<int>(); set => Set(value); }
        public int DifferenceSpeed { get => Get<int>(); set => Set(value); }
        public bool IsInCity { get => Get<bool>(); set => Set(value); }
        public bool IsSetBinding { get => Get<bool>(); set => Set(value); }
        public long CalculationId { get => Get<long>(); set => Set(value); }
        public decimal CalculationSum { get => Get<decimal>(); set => Set(value); }
        public decimal PaymentSum { get => Get<decimal>(); set => Set(value); }
        public decimal ClientPoint { get => Get<decimal>(); set => Set(value); }
        public XL.Base.VehicleFines.PaymentInternalStatuses PaymentInternalStatus { get => Get<XL.Base.VehicleFines.PaymentInternalStatuses>(); set => Set(value); }
        public string JsonBodyResponse { get => Get<string>(); set => Set(value); }
    }
}

namespace XL.Base.Notifications
{
    public class Notification : CoreValues
    {
        public string TargetOLDRolesString { get => Get<string>(); set => Set(value); }
        public List<string> TargetCustomRoles { get; set; } = new List<string>();
        public Notification() { }
        public Notification(Item item) : base(item) { }
        public List<long> TargetRoles { get; set; } = new List<long>();
        public bool IsFinished { get => Get<bool>(); set => Set(value); }
    }

    public class NotificationsFactory : DefaultCoreItemsFactory<Notification>
    {
        public NotificationsFactory() { TableId = 46; }
        public List<Notification> GetUnfinishedWithOldTargetRoles(IDbTransaction transaction) => GetAll(transaction).Where(n => !n.IsFinished).ToList();
    }
}

namespace XL.Base.Observers
{
    public enum ObserverLocationUsingTerritory
    {
        Unknown, OK, InCurrentFilial, MayBeUsable, MayBeOutOfUsing, OutOfUsing, OutOfCurrentFilialTerritory, OutOfCurrentCompanyTerritory, OutOfCurrentPartnerTerritory, OutOfCountry,
        UnknownInTerritory, UnknownOutOfTerritory, NoDataInTerritory, NoDataOutOfTerritory
    }
    public enum ObserverTotalStates { Undefined, NoObservers, NoData, On, OnSome, Off, Broken, Suspicious, ViewAll }

    public class ObserverState
    {
        public bool StateChanged { get; set; }
        public bool ValuesChanged { get; set; }
        public string ProviderKey { get; set; } = "";
        public XL.Base.Auto.ObserverHealthStates State { get; set; }
        public decimal Latitude { get; set; }
        public decimal Longitude { get; set; }
    }

    public class ObserverLocation
    {
        public decimal PreviousLatitude { get; set; }
        public decimal PreviousLongitude { get; set; }
        public long CurrentCodeOkato { get; set; }
        public ObserverLocationUsingTerritory ObserverLocationUsingTerritory { get; set; }
        public DateTime LastTimeCheckLocation { get; set; }
    }

    public class ObserverItem
    {
        public string IMEI { get; set; } = "";
        public string SerialNumber { get; set; } = "";
        public string ExternalID { get; set; } = "";
        public string Provider { get; set; } = "";
        public ObserverState OState { get; set; } = new ObserverState();
        public ObserverLocation ObserverLocation { get; set; } = new ObserverLocation();
    }
}

namespace XL.Base.Print
{
    public class PrintArgs
    {
        public string DocumentTitle { get; set; } = "";
        public int DocumentNumber { get; set; }
        public string Text1 { get; set; } = "";
        public long ClientId { get; set; }
        public long FilialId { get; set; }
        public string AdditionalParams { get; set; } = "";
        public string StructTitle { get; set; } = "";
        public string Kassir { get; set; } = "";
        public PrintArgs() { }
        public PrintArgs(int documentId) { DocumentId = documentId; }
        public int DocumentId { get; set; }
        public long DogovorId { get; set; }
        public string DogovorStringNumber { get; set; } = "";
        public string CompanyName { get; set; } = "";
        public string CompanyShortName { get; set; } = "";
        public string FilialTitle { get; set; } = "";
        public string Director { get; set; } = "";
        public string Accountant { get; set; } = "";
        public double Summ { get; set; }
    }
}

namespace XL.Base.Smses
{
    public class SmsTaskItemsFactory
    {
        public static readonly List<XL.Base.Common.OldTasks.SmsTask> Tasks = new List<XL.Base.Common.OldTasks.SmsTask>();
        public XL.Base.Common.OldTasks.SmsTask AddTask(long userId, string userName, long filialId, long toFilialId, long companyId, string phone, string text, long clientId, string clientName, long contractId,
            SmsTaskTypes type, int operationType, IDbTransaction transaction, bool send, DateTime sendTime, bool toWhatsapp = false, string smsUserId = "")
        {
            var task = new XL.Base.Common.OldTasks.SmsTask { Phone = phone ?? "", Text = text ?? "", ContractId = contractId, Type = type, OperationType = operationType };
            lock (Tasks) Tasks.Add(task);
            return task;
        }
        public TaskFilterSms GetTaskFilter(object p0, object p1, object p2, object p3, SmsTaskTypes type, object p5, string p6, int p7, int p8, long contractId, int operationType)
            => new TaskFilterSms { Type = type, ContractId = contractId, OperationType = operationType };
        // The tasks of the filter's contract and operation type (a negative value matching any), of its type (All matching any).
        public List<XL.Base.Common.OldTasks.SmsTask> GetByFilter(TaskFilterSms filter)
        {
            lock (Tasks) return Tasks.Where(t => (filter.Type == SmsTaskTypes.All || t.Type == filter.Type) && (filter.ContractId < 0 || t.ContractId == filter.ContractId)
                && (filter.OperationType < 0 || t.OperationType == filter.OperationType)).ToList();
        }
        public List<XL.Base.Common.OldTasks.SmsTask> GetTasks(DateTime from, DateTime to, object p2, string phone, SmsTaskTypes type, List<A2.Libs.Services.Tasks.TaskStates> states)
        {
            lock (Tasks) return Tasks.Where(t => t.Phone == phone && t.CreationTime.Date >= from.Date && t.CreationTime.Date <= to.Date && (type == SmsTaskTypes.All || t.Type == type)
                && (states == null || states.Contains(t.State))).ToList();
        }
        public void Modify(XL.Base.Common.OldTasks.SmsTask task, IDbTransaction transaction) { }
    }

    public class TaskFilterSms
    {
        public SmsTaskTypes Type { get; set; }
        public long ContractId { get; set; } = -1;
        public int OperationType { get; set; } = -1;
    }
    public enum SmsTaskTypes { All, Task, Notification, ClientNotification }
}

namespace XL.Base.Smses.Templates
{
    public class SmsTemplatesManager
    {
        public static SmsTemplatesManager Instance { get; } = new SmsTemplatesManager();
        public string RenderSmsText(object client, string firstName, string middleName, object gender, object filial, object contract, object p6, int p7, string template, bool p9, bool p10, IDbTransaction transaction)
            => (template ?? "").Replace("%клиент:имя%", firstName ?? "").Replace("%клиент:отчество%", middleName ?? "");
    }
}

namespace XL.Base.Services.Interaction.VehicleFines
{
    public enum FinesProviderTypes { GIBDD, Shtrafovnet }
}

namespace XL.Base.VehicleFines
{
    public enum FinesDocumentType { GIBDD, AhurShtraf }
    public enum PaymentInternalStatuses { NotPaid, InProcess, Paid }

    // The fines service Shtrafovnet: kinds of its fines.
    public static class Shtrafovnet
    {
        public static class Dto
        {
            public enum FineType { Fine, TransportTax, RoadTax }
        }
    }

    public class FineData
    {
        public string KoapCode { get; set; } = "";
        public string KoapText { get; set; } = "";
        public string LocationDescription { get; set; } = "";
        public List<XL.Base.Services.VehicleFinesServices.Shtrafovnet.Dto.Picture> Pictures { get; set; } = new List<XL.Base.Services.VehicleFinesServices.Shtrafovnet.Dto.Picture>();
    }

    // A traffic fine of a vehicle.
    public class VehicleFine : CoreValues
    {
        public VehicleFine() : base(new Item(42)) { }
        public VehicleFine(Item item) : base(item) { }
        public string UniqueFineIdString { get => Get<string>(); set => Set(value); }
        public string DocumentNumberString { get => Get<string>(); set => Set(value); }
        public FinesDocumentType DocumentType { get => Get<FinesDocumentType>(); set => Set(value); }
        public Shtrafovnet.Dto.FineType FineType { get => Get<Shtrafovnet.Dto.FineType>(); set => Set(value); }
        public DateTime? ExternalCreationDateTime { get => Get<DateTime?>(); set => Set(value); }
        public DateTime? ExternalFoundationDateTime { get => Get<DateTime?>(); set => Set(value); }
        public DateTime? ExternalPaymentDueDateTime { get => Get<DateTime?>(); set => Set(value); }
        public string ExternalGosNumberString { get => Get<string>(); set => Set(value); }
        public decimal FineTotalAmount { get => Get<decimal>(); set => Set(value); }
        public XL.Base.Dogovors.PaidStatuses? PaidStatus { get => Get<XL.Base.Dogovors.PaidStatuses?>(); set => Set(value); }
        public bool IsHidden { get => Get<bool>(); set => Set(value); }
        public PaymentInternalStatuses PaymentInternalStatus { get => Get<PaymentInternalStatuses>(); set => Set(value); }
        public bool? IsCompanyPaid { get; set; }
        public long PaymentCode { get => Get<long>(); set => Set(value); }
        public long VehicleCode { get => Get<long>(); set => Set(value); }
        public string VehicleName { get => Get<string>(); set => Set(value); }
        public string VehicleOwnerName { get => Get<string>(); set => Set(value); }
        public long ContractCode { get => Get<long>(); set => Set(value); }
        public string ContractName { get => Get<string>(); set => Set(value); }
        public long ClientCode { get => Get<long>(); set => Set(value); }
        public string ClientName { get => Get<string>(); set => Set(value); }
        public XL.Base.Contacts.ClientLegalStatusTypes ClientLegalType { get => Get<XL.Base.Contacts.ClientLegalStatusTypes>(); set => Set(value); }
        public XL.Base.Contacts.ClientLoyaltyStatusTypes ClientLoyaltyType { get => Get<XL.Base.Contacts.ClientLoyaltyStatusTypes>(); set => Set(value); }
        public FineData FineData { get => Get<FineData>() ?? (FineData = new FineData()); set => Set(value); }
    }
}

namespace XL.Base.TpsEvents
{
    public enum TpsEventProviders { Stels }

    public static class TpsEventSettingGroups
    {
        public static class TpsEvents
        {
            public const string ModulesTpsEventsProviderType = "Modules_TpsEvents_ProviderType", ModulesTpsEventsStelsEnabled = "Modules_TpsEvents_Stels_Enabled";
        }
    }

    // An event of a telematics provider (GPS tracker) bound to a vehicle and a contract.
    public class TpsEvent : CoreValues
    {
        public TpsEvent() : base(new Item(47)) { }
        public TpsEvent(Item item) : base(item) { }
        public int ServiceType { get => Get<int>(); set => Set(value); }
        public string ExternalVehicleIdString { get => Get<string>(); set => Set(value); }
        public string ExternalDescriptionString { get => Get<string>(); set => Set(value); }
        public DateTime? ExternalDateTime { get; set; }
        public DateTime ActualTime { get => Get<DateTime>(); set => Set(value); }
        public long VehicleCode { get => Get<long>(); set => Set(value); }
        public string VehicleName { get => Get<string>(); set => Set(value); }
        public long ContractCode { get => Get<long>(); set => Set(value); }
        public string ContractName { get => Get<string>(); set => Set(value); }
        public long ClientCode { get => Get<long>(); set => Set(value); }
        public string ClientName { get => Get<string>(); set => Set(value); }
        public string ClientCategory { get => Get<string>(); set => Set(value); }
        public XL.Base.Clients.ClientInfo Client { get; set; }
        public XL.Base.Contacts.ClientLegalStatusTypes ClientLegalType { get => Get<XL.Base.Contacts.ClientLegalStatusTypes>(); set => Set(value); }
        public XL.Base.Contacts.ClientLoyaltyStatusTypes ClientLoyaltyType { get => Get<XL.Base.Contacts.ClientLoyaltyStatusTypes>(); set => Set(value); }
    }

    public class TpsEventItemsFactory : DefaultCoreItemsFactory<TpsEvent>
    {
        public TpsEventItemsFactory() { TableId = 47; }
        public Task<List<TpsEvent>> GetByBindingsAsync(DateTime from, bool vehicleBound, bool? contractBound, bool? clientBound, object p4, CancellationToken ct)
            => Task.FromResult(GetAll().Where(e => e.ActualTime >= from && (e.VehicleCode > 0) == vehicleBound && (!contractBound.HasValue || (e.ContractCode > 0) == contractBound.Value)).ToList());
        public Task ModifyAsync(TpsEvent item, IDbTransaction transaction, CancellationToken ct) { Modify(item, transaction); return Task.CompletedTask; }
    }
}

namespace XL.Base.Tarifs
{
    // A tariff item of the platform (a tariff of a vehicle with its settings as JSON in the description).
    public class TarifSettingsItem : CoreValues
    {
        public TarifSettingsItem() : base(new Item(17)) { }
        public TarifSettingsItem(Item item) : base(item) { }
        public virtual string Title { get => DBItem.Title; set => DBItem.Title = value; }
        public virtual string FullTitle => Title;
        public virtual long TarifId => ItemID;
        public long BaseObjectId => ItemID;
        public string TarifGroup { get => Get<string>(); set => Set(value); }
    }

    public static class TarifsFactory
    {
        public static TarifSettingsItem GetTarif(long id) => Config.TarifsCache.TryGetValue(id, out var t) ? t : null;
        // Tariffs stored as a JSON list of tariff ids in an item's description.
        public static List<TarifSettingsItem> DeserializeTarifs(string json, bool onlyExisting)
        {
            if (string.IsNullOrWhiteSpace(json)) return new List<TarifSettingsItem>();
            try { return (Newtonsoft.Json.JsonConvert.DeserializeObject<List<long>>(json) ?? new List<long>()).Select(GetTarif).Where(t => t != null || !onlyExisting).ToList(); }
            catch (Newtonsoft.Json.JsonException) { return new List<TarifSettingsItem>(); }
        }
    }
}

namespace XL.Base.DbMigrations.Modules
{
    public static class Actual
    {
        public static readonly List<string> Applied = new List<string>();
        public static void UpdateComboboxesToCheckBoxComboboxes(List<string> moduleIds, List<string> comboboxesIds, IDbTransaction transaction = null)
        { lock (Applied) Applied.Add(nameof(UpdateComboboxesToCheckBoxComboboxes)); }
    }
}

namespace XL.Base.Analytics
{
    // Aliases of stored properties the analytics read.
    public enum ItemProperties { ClientBalanceSt = 1, ClientAccountBalanceSumSt, CurrentClientId, ContractClientId, ParentClientId, ParentClientName, BaseDogovorState, XPContractBaseType }
}

namespace XL.Base.Documents
{
    // The printed document packs offered for contracts.
    public static class DocumentsFactory
    {
        public static List<Atis.Aquilon2.Core.DocumentsPack> Packs { get; set; } = new List<Atis.Aquilon2.Core.DocumentsPack>();
        public static void UpdateDocumentPackTitle(string alias, string title, bool hideIfEmpty = false)
        {
            var pack = Packs.FirstOrDefault(p => p.Alias == alias);
            if (pack == null) return;
            if (string.IsNullOrEmpty(title) && hideIfEmpty) Packs.Remove(pack); else pack.Title = title;
        }
    }
}

namespace XL.Base.Common.BaseObjects.CustomProperties
{
    public static class CustomPropertiesFactory
    {
        // The custom properties a type declares with BaseObjectCustomProperty.
        public static List<Atis.Aquilon2.Core.CustomPropertyContainer> GetCustomProperties(Type type)
            => type.GetProperties().Select(p => (p, a: (XL.Base.Acts.BaseObjectCustomPropertyAttribute)Attribute.GetCustomAttribute(p, typeof(XL.Base.Acts.BaseObjectCustomPropertyAttribute), true)))
                .Where(x => x.a != null).Select(x => { if (x.a.PropertyId.Length == 0) x.a.PropertyId = x.p.Name; return new Atis.Aquilon2.Core.CustomPropertyContainer { Attribute = x.a }; }).ToList();
    }
}

namespace XL.Base.Auto
{
    public static class VehicleConfig
    {
        public static string MethodOfUseDictionaryCode { get; set; } = "auto_methodOfUse";
    }

    public static class BaseAutoHelper
    {
        public static string ToBaseViewRepresentation(this XL.Base.Observers.ObserverLocationUsingTerritory territory) => territory.ToString();
    }
}

namespace A2.Libs
{
    public static class BaseInfo
    {
        public static class ConfigSettings
        {
            public static string DefaultLanguage => Atis.Aquilon2.Core.BaseInfo.ConfigSettings.DefaultLanguage;
            public static string ConnectionString => Atis.Aquilon2.Core.BaseInfo.ConfigSettings.ConnectionString;
        }
    }
}
