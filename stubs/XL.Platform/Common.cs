// Plain stand-in of the absent car-rental server platform: base objects, transactions, exceptions, tasks and small common helpers.
using System.Data;
using System.Data.SqlClient;
using Atis.Aquilon2.Core;
using XL.Base.Common.BaseObjects;
using XL.Base.Common.CoreLink;

namespace XL.Base.Common
{
    public enum ActionStates { Created, InUpdate, Done }
    public enum DogUserRoles { droExploitation, droClosing }
    public enum CompanyBrokerTypes { Manager, Broker }

    public class SimpleStringComparer : IEqualityComparer<string>
    {
        public static SimpleStringComparer InvariantCulture { get; } = new SimpleStringComparer();
        public bool Equals(string x, string y) => string.Equals(x?.Trim(), y?.Trim(), StringComparison.InvariantCultureIgnoreCase);
        public int GetHashCode(string obj) => (obj?.Trim().ToLowerInvariant() ?? "").GetHashCode();
    }

    public class PersonInfo
    {
        public long Id { get; set; }
        public string FIO { get; set; } = "";
        public string Relation { get; set; } = "";
    }

    public static class CommonAccountInfo
    {
        public static PersonInfo GetPersonInfoByRelation(object pseudonym, string employeeCode) => new PersonInfo { Relation = employeeCode ?? "" };
    }
}

namespace XL.Base.Common.BaseObjects
{
    public enum BaseObjectTypes
    {
        Unknown, Dogovor, Contract, Rental, Repairment, BaseXPContractModule, Client, Person, Auto, Avto, Vehicle, ObjAuto, Car, AutoCatalog, AutoModel,
        Act, XPAct, AccruedPay, CalculationInfo, PaymentOrder, PaymentRequest, MoneyMove, OperExchange, OperItem, Check, BusinessTask, Task, Request, TarifInfo, TpsEvent, VehicleFine,
        GeoVisor, SMSMessage, TelephonyCall, CallAnalisis, ChatDialog, EventLog, ArpBusinessProcess, WarehouseDocument, WarehouseMove
    }

    public static class BaseObjectTypesExtensions
    {
        public static string ToBaseViewRepresentation(this BaseObjectTypes type) => type.ToString();
        public static string ToStringEx(this BaseObjectTypes type) => type.ToString();
    }

    public enum A2ObjectTypes { DTOBJ_CAR = 11, DTOBJ_CONTRACT = 16, ACT_VIEW = 14 }
    public enum EventSlaveObjectType { Message, Comment, Notification, ChildObject, Dogovor, GPStisounEvent }
    public enum EventMasterObjectType { Client, Dogovor, Auto }
    public enum CoreObjectType { AutoItem = 11 }
    public enum BaseXPContractType { Delivery, Movement }
    public enum ObjectCreationMethods { ui, api, import }
    public enum DataValueTypes { String, Number, Date, Boolean }
    public enum CardType { Lite, Primary, Context }

    public class DictInfo : XL.Base.Dictionaries.Dictionary { }

    public class CommonMetadata
    {
        public string Title { get; set; } = "";
        public Dictionary<string, string> Values { get; set; } = new Dictionary<string, string>();
    }

    public static class BaseObjectHelper
    {
        // Appends the ordering (column, order index, direction) to the filter.
        public static Atis.Aquilon2.Core.Query ApplySortingCommon(Atis.Aquilon2.Core.Query filter, List<Tuple<string, int, int>> sorting)
        {
            foreach (var s in sorting?.OrderBy(x => x.Item2) ?? Enumerable.Empty<Tuple<string, int, int>>())
                filter.OrderBy(s.Item1, s.Item3 > 0 ? SortModes.DESC : SortModes.ASC);
            return filter;
        }
    }

    public class BaseObjectsFactory
    {
        public Task<T> GetByIdAsync<T>(long id, IDbTransaction transaction, CancellationToken ct) where T : class
        {
            if (typeof(XL.Base.Dogovors.BaseDogovor).IsAssignableFrom(typeof(T))) return Task.FromResult(new XL.Base.Dogovors.ContractItemsFactory().GetById(id, transaction) as T);
            if (typeof(XL.Base.Auto.AutoInfo).IsAssignableFrom(typeof(T))) return Task.FromResult(new XL.Base.Auto.VehicleItemsFactory().GetById(id, transaction) as T);
            if (typeof(XL.Base.Clients.ClientInfo).IsAssignableFrom(typeof(T))) return Task.FromResult(new XL.Base.Clients.ClientItemsFactory().GetById(id, transaction) as T);
            return Task.FromResult<T>(null);
        }
    }

    // Profit and costs of an object by day: sums of its payments (in) and charges (out).
    public class BaseObjectProfitBalance
    {
        private readonly long _objectId; private readonly DateTime _from, _to;
        public BaseObjectProfitBalance(long objectId, BaseObjectTypes type, object options, DateTime from, DateTime to) { _objectId = objectId; _from = from; _to = to; }
        public Dictionary<DateTime, Tuple<decimal, decimal>> CalculateByDays(IDbTransaction transaction)
        {
            var pays = new XL.Base.Payments.PaymentItemsFactory().GetPaymentsForObject(_objectId, BaseObjectTypes.Auto, _from, _to, transaction);
            var result = new Dictionary<DateTime, Tuple<decimal, decimal>>();
            for (var d = _from.Date; d <= _to.Date; d = d.AddDays(1))
                result[d] = Tuple.Create((decimal)pays.Where(p => p.AccountingDate.Date == d && p.Sum > 0).Sum(p => p.Sum), (decimal)pays.Where(p => p.AccountingDate.Date == d && p.Sum < 0).Sum(p => -p.Sum));
            return result;
        }
    }
}

namespace XL.Base.Common.BaseObjects.Contracts
{
    public interface IBaseObject
    {
        long BaseObjectId { get; }
        string BaseObjectName { get; }
        BaseObjectTypes BaseObjectType { get; }
    }

    public interface IContractItemsFactory
    {
        XL.Base.Dogovors.BaseDogovor CreateContractInstance(Item item);
    }

    public class ContractActionInfo
    {
        public string ActionId { get; set; } = "";
        public XL.Base.Common.ActionStates state { get; set; }
        public List<string> pseudonyms { get; set; } = new List<string>();
        public List<XL.Base.Common.DogUserRoles> Roles { get; set; } = new List<XL.Base.Common.DogUserRoles>();
    }

    public interface IMoveToContractActions
    {
        List<ContractActionInfo> actions { get; }
    }

    public class BaseObserverData
    {
        public XL.Base.Observers.ObserverItem Observer { get; set; }
    }


    public class VehicleMovementContractItemsFactory : XL.Base.Dogovors.ContractItemsFactory { }

    public class ContractAction : CoreValues
    {
        public ContractAction() { }
        public ContractAction(Item item) : base(item) { }
        public void SetItemPropertyWithoutValidate(string alias, object value) => SetProperty(alias, value);
    }

    public class ContractActionItemsFactory : XL.Base.Common.Core.DefaultCoreItemsFactory<ContractAction>
    {
        public ContractActionItemsFactory() { TableId = 35; }
        public ContractAction CreateNewItem() => new ContractAction(new Item(TableId));
        public List<ContractAction> Select(Atis.Aquilon2.Core.Query query) => GetByFilter(query).ToList();
    }

    public class ContractActionsHolder
    {
        public string ActionId { get; set; } = "";
        public string EmployeeCode { get; set; } = "";
        public string Pseudonym { get; set; } = "";
    }

    public class ContractActionsHolderFactory
    {
        public List<ContractActionsHolder> Holders { get; } = new List<ContractActionsHolder>();
        public List<ContractActionInfo> GetActionRoles(IEnumerable<ContractActionInfo> actions) => actions?.ToList() ?? new List<ContractActionInfo>();
        public List<ContractActionsHolder> GetEmployeePseudonyms(long objectId, IEnumerable<string> pseudonyms) => Holders.Where(h => pseudonyms?.Contains(h.Pseudonym) ?? false).ToList();
    }

    public static class DelegatePresentersFactory
    {
        public static XL.Base.Common.Core.IPresenter CreatePresenter<T>() => new XL.Base.Common.Core.Presenter<T>();
    }
}

namespace XL.Base.Common.Core
{
    public interface IPresenter
    {
        string Present(object value);
    }

    public class Presenter<T> : IPresenter
    {
        public string Present(object value) => Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture) ?? "";
    }

    public enum CoreFields { ObjectIdField, Created, Modified, Filial, DateTimeFrom, DateTimeTo }
    // ids of contract fields, apart from the analytics property ids; a query reads each as the contract property it names
    public enum ContractFields { Code = 101, ClientName, Discount, SingleContractNumber, ContractCustomState }

    // Checks of identifier fields: a value that parses to an id (> 0, or also empty/-1 for the "WithEmpty" forms).
    public static class CommonValidator
    {
        private static Tuple<bool, string> Id(object value, bool allowEmpty)
        {
            var s = value?.ToString();
            if (string.IsNullOrEmpty(s) || s == "-1") return Tuple.Create(allowEmpty, allowEmpty ? "" : "значение не задано");
            return long.TryParse(s, out var id) && id > 0 ? Tuple.Create(true, "") : Tuple.Create(false, "неверное значение");
        }
        public static Tuple<bool, string> ValidateFilial(object value) => Id(value, false);
        public static Tuple<bool, string> ValidateFilialWithEmpty(object value) => Id(value, true);
        public static Tuple<bool, string> ValidateCompany(object value) => Id(value, false);
        public static Tuple<bool, string> ValidateSourceWithEmpty(object value) => Id(value, true);
    }
}

namespace XL.Base.Common.Transactions
{
    // A transaction of the in-memory platform, used when no SQL Server connection is configured.
    public sealed class MemoryTransaction : IDbTransaction
    {
        public IDbConnection Connection => null;
        public IsolationLevel IsolationLevel => IsolationLevel.ReadCommitted;
        public void Commit() { }
        public void Rollback() { }
        public void Dispose() { }
    }

    // Runs an action in the given transaction, or in a new one (SQL Server when a connection string is set, else in memory).
    public static class TransactionHelper
    {
        private static T Run<T>(Func<IDbTransaction, T> func, IDbTransaction transaction)
        {
            if (transaction != null) return func(transaction);
            var cs = Atis.Aquilon2.Core.BaseInfo.ConfigSettings.ConnectionString;
            if (string.IsNullOrEmpty(cs)) return func(new MemoryTransaction());
            using (var connection = new SqlConnection(cs))
            {
                connection.Open();
                using (var t = connection.BeginTransaction())
                {
                    try { var r = func(t); t.Commit(); return r; }
                    catch { t.Rollback(); throw; }
                }
            }
        }
        public static void InTransaction(Action<IDbTransaction> action, IDbTransaction transaction = null) => Run(t => { action(t); return true; }, transaction);
        public static T InTransaction<T>(Func<IDbTransaction, T> func, IDbTransaction transaction = null) => Run(func, transaction);
        public static Task InTransactionAsync(Func<IDbTransaction, CancellationToken, Task> func, IDbTransaction transaction, CancellationToken ct) => Run(t => func(t, ct), transaction);
        public static Task<T> InTransactionAsync<T>(Func<IDbTransaction, CancellationToken, Task<T>> func, IDbTransaction transaction, CancellationToken ct) => Run(t => func(t, ct), transaction);
    }
}

namespace XL.Base.Common.Utils.Exceptions
{
    public class SimpleErrorMessageException : Exception
    {
        public SimpleErrorMessageException(string message) : base(message) { }
    }

    public class AquilonErrorMessageException : Exception
    {
        public AquilonErrorMessageException(string message) : base(message) { }
    }

    public static class ExceptionsEater
    {
        public static bool TryCallDefault(Action action, out Exception exception)
        {
            exception = null;
            try { action(); return true; }
            catch (Exception ex) { exception = ex; return false; }
        }
        public static async Task CallDefaultAsync(Func<CancellationToken, Task> action, CancellationToken ct)
        {
            try { await action(ct); }
            catch (Exception ex) { XL.Base.UserLogs.UserLogManager.Instance.AddErrorLog("ExceptionsEater", ex); }
        }
    }

    public enum ClientLegalTypes { Individual, IndividualEntrepreneur, LegalEntity }

    public class ApiError
    {
        public int Code { get; set; }
        public string Message { get; set; } = "";
        public Exception Exception { get; set; }
    }

    public class CommonRequest
    {
        public string ApiKey { get; set; } = "";
        public string ApiVersion { get; set; } = "";
        public string Method { get; set; } = "";
        public string Serialize() => Newtonsoft.Json.JsonConvert.SerializeObject(this);
    }

    public class CommonRequest<T> : CommonRequest
    {
        public T Parameters { get; set; }
    }

    public class CommonResponse
    {
        public List<ApiError> Errors { get; set; } = new List<ApiError>();
    }

    public class CommonResponse<T> : CommonResponse
    {
        public T Result { get; set; }
    }
}

namespace XL.Base.Common.Utils.Reflection
{
    public static class ReflectionUtils
    {
        public static IEnumerable<T> GetConstantsOfType<T>(Type type)
            => type.GetFields(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.FlattenHierarchy)
                .Where(f => f.IsLiteral && f.FieldType == typeof(T)).Select(f => (T)f.GetRawConstantValue());
    }
}

namespace XL.Base.Common.OldTasks
{
    using XL.Base.Auto;

    using TaskFilter = A2.Libs.Services.Tasks.TaskFilter;

    public enum Conditions { START, INTERVAL, FINISH, Equal, NotEqual }

    // A task row of the platform's task tables (a2_tasks), read and written over SQL Server.
    // Kept in memory like every item; over SQL Server its own fields are also written by the SQL the task builds.
    public abstract class SmartTask : A2.Libs.Services.Tasks.Task
    {
        protected SmartTask() { }
        protected SmartTask(Item item) : base(item) { }
        protected SmartTask(long id) { Id = id; }
        protected SmartTask(long id, IDbTransaction transaction) { Id = id; }
        protected SmartTask(A2.Libs.Services.Tasks.Task task) : base(task?.DBItem) { }
        protected virtual string GetTableName() => "a2_tasks";
        protected virtual void AddAdditionalFields(SqlCommand cmd) { }
        protected virtual void LoadAdditionalFields(SqlDataReader reader) { }
        protected virtual void UpdateAdditionalFields(SqlCommand cmd) { }
        public override bool Update(IDbTransaction transaction = null, System.Text.StringBuilder operationLog = null)
        {
            if (transaction is SqlTransaction t)
                using (var cmd = new SqlCommand("", t.Connection, t)) { UpdateAdditionalFields(cmd); if (cmd.CommandText.Length > 0) cmd.ExecuteNonQuery(); }
            return base.Update(transaction, operationLog);
        }
        public bool Add(IDbTransaction transaction)
        {
            if (transaction is SqlTransaction t)
                using (var cmd = new SqlCommand("", t.Connection, t)) { AddAdditionalFields(cmd); if (cmd.CommandText.Length > 0) cmd.ExecuteNonQuery(); }
            return base.Update(transaction);
        }
        public void DeleteTask(SqlTransaction transaction) => DeleteCoreItem(DBItem, transaction);
    }

    public class SmsTask
    {
        public DateTime CreationTime { get; set; } = DateTime.Now;
        public string Message => Text;
        public string Phone { get; set; } = "";
        public string Text { get; set; } = "";
        public string SmsSendError { get; set; } = "";
        public long ContractId { get; set; } = -1;
        public XL.Base.Smses.SmsTaskTypes Type { get; set; }
        public int OperationType { get; set; } = -1;
        public A2.Libs.Services.Tasks.TaskStates State { get; set; }
        // No SMS gateway is reachable from the stand-in: nothing is sent.
        public bool SendSms(IDbTransaction transaction) { SmsSendError = "SMS gateway is not available"; State = A2.Libs.Services.Tasks.TaskStates.Error; return false; }
    }

    public class DefaultTaskItemsFactory<T> where T : SmartTask
    {
        public DefaultTaskItemsFactory(string tableName) { TableName = tableName; }
        public string TableName { get; }
        public TaskFilter CreateFilter() => new TaskFilter();
        public void AppendFilter(TaskFilter filter, System.Text.StringBuilder sql, DateTime? date, object value, Conditions condition, string column, string prefix) { }
        public void AppendFilter(TaskFilter filter, System.Text.StringBuilder sql, List<long> values, Conditions condition, string column, string prefix) { }
        // The tasks stored under this table, kept in memory.
        private static readonly Dictionary<string, List<T>> Stored = new Dictionary<string, List<T>>();
        private List<T> Items { get { lock (Stored) { if (!Stored.TryGetValue(TableName, out var l)) Stored[TableName] = l = new List<T>(); return l; } } }
        public IEnumerable<T> GetByFilter(TaskFilter filter, IDbTransaction transaction = null) { lock (Stored) return Items.ToList(); }
        public void ModifyOrAdd(T item, IDbTransaction transaction)
        {
            item.Add(transaction);
            lock (Stored) if (!Items.Contains(item)) Items.Add(item);
        }
    }
}

namespace XL.Base.Common.MyTasks
{
    public class DefaultMyTaskItemsFactory<T, TKey>
    {
        public static void AppendFilter(object filter, System.Text.StringBuilder sql, int p2, object p3, int p4, string column, params string[] values) { }
    }
}
