// Plain stand-in of the absent car-rental server platform: clients, users, requests, filials, dictionaries, flags, events and the user log.
using System.Data;
using Atis.Aquilon2.Core;
using XL.Base.Common.BaseObjects;
using XL.Base.Common.BaseObjects.Contracts;
using XL.Base.Common.Core;
using XL.Base.Common.CoreLink;
using XL.Base.Contacts;

namespace XL.Base.Contacts
{
    public enum ClientLegalStatusTypes { Unknown, Person, Individual = Person, Ip, UL, LegalEntity = UL, Organization = UL, ForeignLegalEntity }
    public enum ClientLoyaltyStatusTypes { Undefined, UNINITIALIZED = Undefined, NON_CLIENT, With_Notify_Enabled, SILVER, GOLD, PREMIUM }
    public enum DepositStates { None, Payd, Overpaid, Overdraft }

    public static class ContactsExtensions
    {
        public static string ToBaseViewRepresentation(this ClientLegalStatusTypes type) => type.ToString();
        public static string ToBaseViewRepresentation(this ClientLoyaltyStatusTypes type) => type.ToString();
    }
}

namespace XL.Base.Classes
{
    public class PhoneInfo
    {
        public string OriginalPhone { get; set; } = "";
        public string ClearingPhone => new string((OriginalPhone ?? "").Where(char.IsDigit).ToArray());
        public bool IsValid => ClearingPhone.Length >= 10;
    }
    // The vehicle chosen in a form field: kept as its id, loaded when asked.
    public class AutoField : BD.Fields.JsonObject
    {
        private XL.Base.Auto.AutoInfo _autoInfo;
        [Newtonsoft.Json.JsonIgnore] public XL.Base.Auto.AutoInfo AutoInfo { get => _autoInfo; set { _autoInfo = value; AutoId = value?.ItemID ?? -1; } }
        public long AutoId { get; set; } = -1;
        public double AutoDiscount { get; set; }
        public override bool IsEmpty => AutoId <= 0;
        public override string ShortValue => AutoInfo?.TitleSt ?? "";
        public override void LoadData(IDbTransaction tran) { if (AutoId > 0) _autoInfo = new XL.Base.Auto.VehicleItemsFactory().GetById(AutoId, tran); }
    }
    public class Address
    {
        public string source { get; set; } = "";
        public string geo_lat { get; set; } = "";
        public string geo_lon { get; set; } = "";
        public string DisplayAddress => source;
        public bool IsEmpty => string.IsNullOrWhiteSpace(source);
    }

    public class ESign
    {
        public XL.Base.WebHelpers.IntegrationApi.JsonRpc.V0.Dto.ESignOutputDto GetDto() => new XL.Base.WebHelpers.IntegrationApi.JsonRpc.V0.Dto.ESignOutputDto { SignDate = SignDate, ContractUrl = ContractUrl };
        public long CompanyId { get; set; }
        public string ContractUrl { get; set; } = "";
        public string ContractVersion { get; set; } = "";
        public string KeyTransport { get; set; } = "";
        public string SignDate { get; set; } = "";
        public string UserSignHash { get; set; } = "";
        public string UserSignKey { get; set; } = "";
    }

    public interface IContractSimpleInfo
    {
        bool IsFullyCompleted { get; }
    }
}

namespace XL.Base.Clients
{

    public class PhoneNumber
    {
        public string Number { get; set; } = "";
        public string ClearingPhone => new string((Number ?? "").Where(char.IsDigit).ToArray());
        public string FormattedPhone => ClearingPhone.Length == 11 ? $"+{ClearingPhone[0]} ({ClearingPhone.Substring(1, 3)}) {ClearingPhone.Substring(4, 3)}-{ClearingPhone.Substring(7, 2)}-{ClearingPhone.Substring(9)}" : Number;
        public override string ToString() => Number;
    }

    public class ClientPhones
    {
        public PhoneNumber MainPhone { get; set; } = new PhoneNumber();
        public PhoneNumber FirstPhone => MainPhone;
        public string MainClearingNumber => MainPhone?.ClearingPhone ?? "";
        public string NotificationClearingNumber => MainClearingNumber;
    }

    public class PersonFio
    {
        public string FullName { get; set; } = "";
        public string FirstName => FullName.Split(' ').Skip(1).FirstOrDefault() ?? "";
        public string MiddleName => FullName.Split(' ').Skip(2).FirstOrDefault() ?? "";
        public string Result => FullName;
        public XL.Base.Acts.Gender Gender { get; set; }
        public override string ToString() => FullName;
    }

    public class DriverLicence
    {
        public string LicenceInfoSrting { get; set; } = "";
    }

    public class BankCard
    {
        public string FormattedNumber { get; set; } = "";
    }

    public class SignInfoValue
    {
        public string Result { get; set; } = "";
    }

    public class ClientSignInfo
    {
        public int ClientId { get; set; }
        public SignInfoValue SignerFio { get; set; } = new SignInfoValue();
    }

    public class ContactPersons
    {
        public List<XL.Base.Acts.ContactPerson> List { get; set; } = new List<XL.Base.Acts.ContactPerson>();
    }

    // A client of the platform; its fields live in the item's property bag.
    public class ClientInfo : CoreValues, IBaseObject
    {
        public PersonFio FIO => new PersonFio { FullName = DisplayName ?? "" };
        public void RecalcClientValues(IDbTransaction transaction, bool recalcBalance) { }
        public void SetClientValues(IDbTransaction transaction, bool recalcBalance) => RecalcClientValues(transaction, recalcBalance);
        public XL.Base.Acts.ShortClientInfo GetShortInfo() => new XL.Base.Acts.ShortClientInfo { Id = ID, FIO = DisplayName };
        public ClientInfo() : base(new Item(ClientItemsFactory.TableIdConst)) { }
        public ClientInfo(Item item) : base(item) { }
        public string DisplayName { get => Get<string>(); set => Set(value); }
        public string DisplayShortName => DisplayName;
        public ClientLegalStatusTypes ClientLegalStatus { get => Get<ClientLegalStatusTypes>(); set => Set(value); }
        public ClientLegalStatusTypes? LegalClientType { get => ClientLegalStatus; set => ClientLegalStatus = value ?? ClientLegalStatusTypes.Unknown; }
        public ClientLoyaltyStatusTypes ClientLoyaltyStatus { get => Get<ClientLoyaltyStatusTypes>(); set => Set(value); }
        public string ClientCategory { get => Get<string>(); set => Set(value); }
        public string SingleContractNumber { get => Get<string>(); set => Set(value); }
        public string WebUiIntegrationCodeRedundancy { get => Get<string>(); set => Set(value); }
        public DateTime Birthday { get => Get<DateTime>(); set => Set(value); }
        public XL.Base.Acts.Gender Sex { get => Get<XL.Base.Acts.Gender>(); set => Set(value); }
        public double Discount { get => Get<double>(); set => Set(value); }
        public int CountContracts { get => Get<int>(); set => Set(value); }
        public long LastContractFilialId { get => Get<long>(); set => Set(value); }
        public bool IsBanned { get => Get<bool>(); set => Set(value); }
        public bool IsCitizenshipRF { get => Get<bool>(); set => Set(value); }
        public bool MobileAppExists { get => Get<bool>(); set => Set(value); }
        public decimal TotalBalanceSumSt { get => Get<decimal>(); set => Set(value); }
        public decimal ClientAccountBalanceSumSt { get => Get<decimal>(); set => Set(value); }
        public decimal AveragePoint { get => Get<decimal>(); set => Set(value); }
        public decimal NormalTotalPoint { get => Get<decimal>(); set => Set(value); }
        public decimal TotalPoint { get => Get<decimal>(); set => Set(value); }
        public decimal SecondRentalContractPerYear { get => Get<decimal>(); set => Set(value); }
        public ClientPhones Phones { get; set; } = new ClientPhones();
        public DriverLicence DriverLicenceInfo { get; set; }
        public ContactPersons ContactPersons { get; set; } = new ContactPersons();
        public List<BankCard> BankCards { get; set; } = new List<BankCard>();
        public List<ClientSignInfo> SignInfoValues { get; set; } = new List<ClientSignInfo>();
        public List<string> AppliedPromoCodes { get; set; } = new List<string>();
        public Dictionary<string, DateTime> PromoCodeProposeDates { get; } = new Dictionary<string, DateTime>();

        public long BaseObjectId => ItemID;
        public string BaseObjectName => DisplayName;
        public BaseObjectTypes BaseObjectType => BaseObjectTypes.Client;

        public BankCard GetDefaultBankCard() => BankCards.FirstOrDefault();
        public IEnumerable<ClientSignInfo> GetSignInfoValues() => SignInfoValues;
        // The client's account: its payments of the client-deposit category, in plus and out minus (of the given company when the account is split by company).
        public decimal GetClientAccountCurrentBalance(long accountId, IDbTransaction transaction) => (decimal)new XL.Base.Payments.PaymentItemsFactory().GetAll(transaction)
            .Where(p => p.PaymentClientId == ID && p.CategoryId == XL.Base.PaymentCategories.Config.PaysCategoryClientsDeposit && (accountId <= 0 || p.CompanyId == accountId))
            .Sum(p => XL.Base.Contracts.ContractMoneyInfo.Signed(p.Direction, p.Sum));
        public DateTime? GetPromoCodeProposeDate(string promoCode, long requestId) => PromoCodeProposeDates.TryGetValue(promoCode ?? "", out var d) ? d : (DateTime?)null;
        public bool PromocodeWasApplied(string promoCode) => AppliedPromoCodes.Contains(promoCode);
        public void PromocodeUpdateHistory(string promoCode, bool removed, long contractId, long requestId) { if (!removed) AppliedPromoCodes.Add(promoCode); else AppliedPromoCodes.Remove(promoCode); }
        public void RecalcMoneyBalance(IDbTransaction transaction) { }
    }

    public class ClientItemsFactory : DefaultCoreItemsFactory<ClientInfo>
    {
        public const long TableIdConst = 12;
        public ClientItemsFactory() { TableId = TableIdConst; }
        public List<ClientInfo> GetByIds(List<long> ids, IDbTransaction transaction = null) => base.GetByIds(ids, transaction).ToList();
    }

    public class FinCategory : CoreValues
    {
        public FinCategory() { }
        public FinCategory(Item item) : base(item) { }
        public string Title { get => Get<string>(); set => Set(value); }
        public bool IsExcluded { get => Get<bool>(); set => Set(value); }
        public bool Update() => base.Update();
    }
}

namespace XL.Base.Requests
{
    public enum RequestState { New, InWork, Finished, Archive }
    public enum RequestWorkingState { None, InWork, Success, Refuse }
    public enum RequestTypes { Rent, Sale }

    public class SalesSteps : List<BD.Fields.FieldGroup>
    {
        public SalesSteps CloneInfo() { var c = new SalesSteps(); c.AddRange(Newtonsoft.Json.JsonConvert.DeserializeObject<List<BD.Fields.FieldGroup>>(Newtonsoft.Json.JsonConvert.SerializeObject(this))); return c; }
        private IEnumerable<BD.Fields.Field> Fields => this.SelectMany(g => g.Fields);
        public List<BD.Fields.Field> SummaryFields { get; private set; } = new List<BD.Fields.Field>();
        public void ResetSummaryInfo() => SummaryFields = Fields.Where(f => f.Value != null && f.Value.ToString() != "").ToList();
        public object GetValueByFieldCode(string code, bool complex) { var f = Fields.FirstOrDefault(x => x.Code == code); return complex ? f?.GetCompexObject(true) : f?.Value; }
        public List<BD.Fields.Field> GetValuesByComplexFieldType(Type type) => Fields.Where(f => f.ComplexType == type || f.ComplexValue?.GetType() == type).ToList();
        public void SetStepValue(string code, object value) { foreach (var f in Fields.Where(x => x.Code == code)) { f.Value = value; f.ComplexValue = null; f.IsChanged = true; } }
        public void LoadFieldsData(IDbTransaction transaction = null) { foreach (var f in Fields) f.GetCompexObject(true); }
        public void SetStepsCurrentState(BD.Fields.FieldGroup group)
        {
            foreach (var f in group?.Fields ?? new List<BD.Fields.Field>())
                foreach (var own in Fields.Where(x => x.Code == f.Code)) { own.Value = f.Value; own.ComplexValue = f.ComplexValue; own.IsChanged = true; }
        }
    }

    public class DealType
    {
        public RequestTypes DealTypeBaseType { get; set; }
        public SalesSteps SalesSteps { get; set; } = new SalesSteps();
    }

    public static class Config
    {
        public static Dictionary<long, DealType> DealTypesBuffer { get; } = new Dictionary<long, DealType>();
    }

    public class RequestBigData : CoreValues
    {
        public RequestBigData() { }
        public RequestBigData(Item item) : base(item) { }
    }

    public class Request : CoreValues
    {
        public long DogovorId { get => Get<long>(); set => Set(value); }
        public bool NeedUploadedToExternalSystem { get => Get<bool>(); set => Set(value); }
        public bool NeedUploadedToExternalSystem2 { get => Get<bool>(); set => Set(value); }
        public bool TrySetDealParams(IDbTransaction transaction) => true;
        public Request() : base(new Item(RequestItemsFactory.TableIdConst)) { }
        public Request(Item item) : base(item) { }
        public long RequestId { get => ItemID; set => ItemID = value; }
        public string RequestStringNumber { get => Get<string>(); set => Set(value); }
        public RequestState State { get => Get<RequestState>(); set => Set(value); }
        public RequestWorkingState WorkingState { get => Get<RequestWorkingState>(); set => Set(value); }
        public long FilialId { get => Get<long>(); set => Set(value); }
        public long ManagerId { get => Get<long>(); set => Set(value); }
        public long LastManagerId { get => Get<long>(); set => Set(value); }
        public long ClientId { get => Get<long>(); set => Set(value); }
        public long BigDataId { get => Get<long>(); set => Set(value); }
        public decimal DealSum { get => Get<decimal>(); set => Set(value); }
        public decimal DealProfit { get => Get<decimal>(); set => Set(value); }
        public string DealTypeTitleSt { get => Get<string>(); set => Set(value); }
        public string RefuseState { get => Get<string>(); set => Set(value); }
        public string Source { get => Get<string>(); set => Set(value); }
        public string AggregatedSecurityStatusString { get => Get<string>(); set => Set(value); }
        public string ProposedPromoCode { get => Get<string>(); set => Set(value); }
        public long DealTypeId { get => Get<long>(); set => Set(value); }
        public SalesSteps SalesSteps { get => Get<SalesSteps>() ?? (SalesSteps = new SalesSteps()); set => Set(value); }
        // the sales steps with their complex values restored
        public SalesSteps GetSalesSteps(IDbTransaction transaction = null) { SalesSteps.LoadFieldsData(transaction); return SalesSteps; }
        public void SetSalesSteps(SalesSteps steps) => SalesSteps = steps ?? new SalesSteps();
        public List<BD.Fields.Field> SummaryFields { get; set; } = new List<BD.Fields.Field>();
        public RequestBigData BigData { get; private set; }
        public void InitBigDataItem(IDbTransaction transaction = null, Dictionary<long, RequestBigData> buffer = null)
            => BigData = buffer != null && buffer.TryGetValue(BigDataId, out var b) ? b : new XL.Base.AddServices.RequestBigDataFactory().GetById(BigDataId, transaction);
        public void UpdateBigData(IDbTransaction transaction, bool force) { }
    }

    public class RequestItemsFactory : DefaultCoreItemsFactory<Request>
    {
        public const long TableIdConst = 15;
        public RequestItemsFactory() { TableId = TableIdConst; }
        public List<Request> GetRequestsListByIds(IEnumerable<long> ids, IDbTransaction transaction = null) => GetByIds(ids, transaction).ToList();
        // the client's requests of the deal types, states and working states given (null: any), in the order asked
        public List<Request> GetClientRequests(long clientId, List<long> dealTypeIds, List<RequestState> states, List<RequestWorkingState> workingStates, XL.Base.AddServices.RequestsOrderColumns orderColumn, SortModes sort, IDbTransaction transaction = null)
        {
            var requests = GetAll(transaction).Where(r => r.ClientId == clientId && (dealTypeIds == null || dealTypeIds.Contains(r.DealTypeId)) && (states == null || states.Contains(r.State)) && (workingStates == null || workingStates.Contains(r.WorkingState)));
            Func<Request, object> key = r => orderColumn == XL.Base.AddServices.RequestsOrderColumns.State ? (object)r.State : r.CreationDate;
            return (sort == SortModes.DESC ? requests.OrderByDescending(key) : requests.OrderBy(key)).ToList();
        }
    }
}

namespace XL.Base.Users
{
    public class UserInfo : Atis.Aquilon2.Core.User
    {
        public new List<string> RoleIds { get; set; } = new List<string>();
        public Dictionary<long, string> OldRoles { get; set; } = new Dictionary<long, string>();
        public int MigrationVersion { get; set; }
        public long LinkedClientId { get; set; } = -1;
        public string LinkedClientName { get; set; } = "";
        public XL.Base.Clients.ClientPhones Phones { get; set; } = new XL.Base.Clients.ClientPhones();
        public Atis.Aquilon2.Core.Item CurrentItem { get; set; } = new Atis.Aquilon2.Core.Item();
        public new IEnumerable<string> GetUserRoleIds() => RoleIds;
        public Dictionary<long, string> GetAllRoles(IDbTransaction transaction) => OldRoles;
        public void SetUserRoleIds(IEnumerable<string> ids) => RoleIds = ids.ToList();
        public void SetUserMigrationVersion(int version) => MigrationVersion = version;
        public long GetLinkedClientId() => LinkedClientId;
        public string GetLinkedClientName() => LinkedClientName;
        public XL.Base.Clients.ClientPhones GetPhones() => Phones;
        public string FistName { get; set; } = "";
    }

    public class UserInfoProxy
    {
        public UserInfoProxy(long userId) { UserId = userId; }
        public long UserId { get; set; }
    }

    public class UserItemsFactory
    {
        public static UserItemsFactory Instance { get; } = new UserItemsFactory();
        public Dictionary<long, UserInfo> Users { get; } = new Dictionary<long, UserInfo>();
        public UserInfo GetUser(long userId, bool fromCache = true, IDbTransaction transaction = null) => Users.TryGetValue(userId, out var u) ? u : null;
    }
}

namespace XL.Base.Users.Dto
{
    public class UserModuleManager
    {
        public Dictionary<BaseObjectTypes, XL.Base.Acts.AccessLevel> ModificationAccess { get; } = new Dictionary<BaseObjectTypes, XL.Base.Acts.AccessLevel>();
        public XL.Base.Acts.AccessLevel GetDataModificationAccessLevel(BaseObjectTypes type) => ModificationAccess.TryGetValue(type, out var l) ? l : XL.Base.Acts.AccessLevel.FullAccess;
    }

    public class UserProfileDto
    {
        public long UserId { get; set; }
        public string FIO { get; set; } = "";
        public UserModuleManager UserModuleManager { get; set; } = new UserModuleManager();
    }
}

namespace XL.Base.UserRoles
{
    public static class UserExtension
    {
        public static List<XL.Base.Users.UserInfo> GetUsersByVersion(int version, IDbTransaction transaction) => XL.Base.Users.UserItemsFactory.Instance.Users.Values.ToList();
    }
}

namespace XL.Base.UserRoles.RoleModuleSettings
{
    public enum CommonPermitionLevels { NotSet, UnitsOnly, AllByUnit }

    public static class ModuleIds
    {
        public static List<string> All { get; } = new List<string> { "ClientsModule", "RequestsModule", "BusinessTasksModule", "TelephonyModule", "VehicleFinesModule" };
    }

    public class RoleModuleSetting : CoreValues
    {
        public RoleModuleSetting() { }
        public RoleModuleSetting(Item item) : base(item) { }
        public string RoleId { get => Get<string>(); set => Set(value); }
        public string ModuleId { get => Get<string>(); set => Set(value); }
        public CommonPermitionLevels DataReadingAccessLevel { get => Get<CommonPermitionLevels>(); set => Set(value); }
        public CommonPermitionLevels DataAddingAccessLevel { get => Get<CommonPermitionLevels>(); set => Set(value); }
        public CommonPermitionLevels DataModificationAccessLevel { get => Get<CommonPermitionLevels>(); set => Set(value); }
        public CommonPermitionLevels DataOutloadingAccessLevel { get => Get<CommonPermitionLevels>(); set => Set(value); }
        public CommonPermitionLevels DataReportsAccessLevel { get => Get<CommonPermitionLevels>(); set => Set(value); }
        public CommonPermitionLevels FinancialDataAccessLevel { get => Get<CommonPermitionLevels>(); set => Set(value); }
        public CommonPermitionLevels FlagsAccessLevel { get => Get<CommonPermitionLevels>(); set => Set(value); }
        public CommonPermitionLevels ModuleFunctionsAccessLevel { get => Get<CommonPermitionLevels>(); set => Set(value); }
        public CommonPermitionLevels PersonalDataAccessLevel { get => Get<CommonPermitionLevels>(); set => Set(value); }
    }

    public class RoleModuleSettingItemsFactory : DefaultCoreItemsFactory<RoleModuleSetting>
    {
        public RoleModuleSettingItemsFactory() { TableId = 31; }
    }

    public class UserRole : CoreValues
    {
        public string RoleName { get => Get<string>(); set => Set(value); }
        public string CommonDescription { get => Get<string>(); set => Set(value); }
        public CommonPermitionLevels AllFilialsAccessLevel { get => Get<CommonPermitionLevels>(); set => Set(value); }
        public bool AllModulesAccessPermitted { get => Get<bool>(); set => Set(value); }
        public bool SettingsManagmentPermitted { get => Get<bool>(); set => Set(value); }
        public bool UsersManagmentPermitted { get => Get<bool>(); set => Set(value); }
        public bool NotificationsManagmentPermitted { get => Get<bool>(); set => Set(value); }
        public void SetId(string id) => Code = id;
        public UserRole() { }
        public UserRole(Item item) : base(item) { }
        public string Title { get => Get<string>(); set => Set(value); }
        public string Code { get => Get<string>(); set => Set(value); }
    }

    public class UserRoleItemsFactory : DefaultCoreItemsFactory<UserRole>
    {
        public UserRoleItemsFactory() { TableId = 30; }
        public UserRole GetById(string code, IDbTransaction transaction = null) => GetAll(transaction).FirstOrDefault(r => r.Code == code);
    }
}

namespace XL.Base.UserLogs
{
    public enum UserActionType { Something, System, SystemInfo, SystemResult, Error, Add, Edit, Modify, Update, EditProperties, RunTask, EndTask, COMMON_QueryExecuted, COMMON_QueryFinished, UpdateEmptyRowsTaskStart, UpdateEmptyRowsTaskFinish }
    public enum UserEventTypes { Dogovor, ModifyEntity, SpecialEvent, UpdateLogItem, ClientMakeInAction, PromoCodeMakeInAction }

    public class UserLogEntry
    {
        public UserActionType Action { get; set; }
        public string Title { get; set; } = "";
        public string Message { get; set; } = "";
    }

    // The platform's user log, kept in memory.
    public class UserLogManager
    {
        public static UserLogManager Instance { get; } = new UserLogManager();
        public List<UserLogEntry> Entries { get; } = new List<UserLogEntry>();
        private void Add(UserActionType action, string title, string message) { lock (Entries) Entries.Add(new UserLogEntry { Action = action, Title = title ?? "", Message = message ?? "" }); }
        public void AddMessageLog(string title, UserActionType action, string message = "", string details = "", string p4 = "", string p5 = "", IDbTransaction transaction = null) => Add(action, title, message);
        public void AddErrorLog(string title, Exception ex, string details = "") => Add(UserActionType.Error, title, ex?.Message);
        public void AddErrorLog(string title, string message, string details = "", string p3 = "", bool p4 = false) => Add(UserActionType.Error, title, message);
        public void AddLogAction(UserEventTypes eventType, UserActionType action, string title, IBaseObject obj, string actionName, string description, XL.Base.Users.UserInfoProxy user, IDbTransaction transaction) => Add(action, title, description);
        public void AddLogAction(UserEventTypes eventType, UserActionType action, string title, IBaseObject obj, string actionName, long userId, string userName, string oldData = "", string newData = "", string details = "", IDbTransaction transaction = null) => Add(action, title, newData);
        public void AddLogActionSafe(UserEventTypes eventType, UserActionType action, string title, IBaseObject obj, string actionName, long userId, string userName, string oldData, string newData, string details, out Exception error, IDbTransaction transaction = null) { error = null; Add(action, title, newData); }
    }
}

namespace XL.Base.Filials
{
    public class FilialSettings
    {
        public bool NotViewFilialInLists { get; set; }
    }

    public class Filial
    {
        public string City { get; set; } = "";
        public string StructName { get; set; } = "";
        public FilialSettings AdditionalSettings { get; set; } = new FilialSettings();
        public Filial() { }
        public Filial(long id) { ID = id; }
        public long ID { get; set; }
        public string Title { get; set; } = "";
        public string Prefix { get; set; } = "";
        public string Address { get; set; } = "";
        public string Phone { get; set; } = "";
        public long CompanyId { get; set; }
    }

    public class FilialSimpleDTO
    {
        public long Id { get; set; }
        public string Title { get; set; } = "";
    }

    public static class Config
    {
        public static Dictionary<long, Filial> FilialsBuffer { get; } = new Dictionary<long, Filial>();
    }

    public static class FilialsFactory
    {
        public static Filial GetFilialByIdFromBuffer(long id) => Config.FilialsBuffer.TryGetValue(id, out var f) ? f : null;
        public static string GetFilialTitleFromBuffer(long id) => GetFilialByIdFromBuffer(id)?.Title ?? "";
        public static string GetFilialPrefixFromBuffer(long id) => GetFilialByIdFromBuffer(id)?.Prefix ?? "";
    }
}

namespace XL.Base.Companies
{
    public class CompanyInfo
    {
        public string CompanyShortName { get; set; } = "";
        public string StructTitle { get; set; } = "";
        public string DirectorFIO { get; set; } = "";
        public string BuxFIO { get; set; } = "";
        public long ItemID { get; set; }
        public long ID { get => ItemID; set => ItemID = value; }
        public string CompanyName { get; set; } = "";
        public string Title { get => CompanyName; set => CompanyName = value; }
    }

    public class CompanySimpleDTO
    {
        public long Id { get; set; }
        public string Title { get; set; } = "";
    }

    public static class Config
    {
        public static Dictionary<long, CompanyInfo> CompaniesBuffer { get; } = new Dictionary<long, CompanyInfo>();
    }
}

namespace XL.Base.Dictionaries
{
    public class DictValue
    {
        public long ItemID { get; set; }
        public string Code { get; set; } = "";
        public DictValue StaticValue => this;
        public string Title { get; set; } = "";
        public long? Value1 { get; set; }
        public string ColorCode { get; set; } = "";
        public string Color { get => ColorCode; set => ColorCode = value; }
        public int LeftBorder { get; set; }
        public int RightBorder { get; set; }
        public int SortIndex { get; set; }
        public string ResourceUrl { get; set; } = "";
    }

    // An event of a dictionary value as the platform stores it.
    public class ExtendedValue : SimpleEvent { }

    public class SimpleEvent
    {
        public string DictionaryName { get; set; } = "";
        public string Value { get; set; } = "";
        public string ValueCode { get; set; } = "";
        public string Comment { get; set; } = "";
        public string ColorCode { get; set; } = "";
        public DateTime EventTime { get; set; }
        public static SimpleEvent CreateEvent(string dictionaryName, string valueCode, DateTime time) => new ExtendedValue { DictionaryName = dictionaryName, ValueCode = valueCode, EventTime = time };
        public string Serialize() => Newtonsoft.Json.JsonConvert.SerializeObject(this);
    }

    public class DictionaryDto
    {
        public string Code { get; set; } = "";
        public string Title { get; set; } = "";
        public List<DictValue> Items { get; set; } = new List<DictValue>();
    }

    public class Dictionary
    {
        public void DeleteValueIfExist(string code) => Items.RemoveAll(i => i.Code == code);
        public DictionaryDto ToDto() => new DictionaryDto { Code = Code, Title = Title, Items = Items.ToList() };
        public string Code { get; set; } = "";
        public string Title { get; set; } = "";
        public List<DictValue> Items { get; set; } = new List<DictValue>();
        public Dictionary<string, DictValue> Values => Items.GroupBy(i => i.Code).ToDictionary(g => g.Key, g => g.First());
        public bool CodeExists(string code) => Items.Any(i => i.Code == code);
        public DictValue GetValue(string code, bool withDeleted = false) => Items.FirstOrDefault(i => i.Code == code);
        public void AddValueIfNotExists(string title, string code, int sortIndex, string color, object p4 = null, bool p5 = false)
        { if (!CodeExists(code)) Items.Add(new DictValue { Title = title, Code = code, SortIndex = sortIndex, Color = color ?? "", ItemID = Items.Count + 1 }); }
    }

    // The platform's dictionaries, kept in memory.
    public static class Config
    {
        public static Dictionary<string, DictInfo> Dicts { get; } = new Dictionary<string, DictInfo>();
        private static readonly Dictionary<BaseObjectTypes, string> TaskDicts = new Dictionary<BaseObjectTypes, string>
            { { BaseObjectTypes.Contract, "user_dicts_tasks_on_the_contract" }, { BaseObjectTypes.BaseXPContractModule, "user_dicts_tasks_on_the_contract" } };
        // Older names the platform keeps for the same object types.
        private static BaseObjectTypes Canonical(BaseObjectTypes t)
            => t == BaseObjectTypes.Dogovor ? BaseObjectTypes.Contract : t == BaseObjectTypes.Avto || t == BaseObjectTypes.Vehicle || t == BaseObjectTypes.ObjAuto || t == BaseObjectTypes.Car ? BaseObjectTypes.Auto : t;
        public static void Init(IDbTransaction transaction = null) { }
        public static DictInfo UserRolesDictionary => GetDictionary("user_roles");
        public static DictInfo GetDictionary(string code) => Dicts.TryGetValue(code ?? "", out var d) ? d : null;
        public static DictInfo AddDictIfNotExist(string title, string code, bool p2 = false, bool p3 = false)
        { if (!Dicts.TryGetValue(code, out var d)) Dicts[code] = d = new DictInfo { Code = code, Title = title }; return d; }
        public static DictValue GetValue(string dictCode, string valueCode, bool ignoreActive = true) => GetDictionary(dictCode)?.GetValue(valueCode, ignoreActive);
        public static List<DictValue> GetValuesByNames(string dictCode, List<string> names) => GetDictionary(dictCode)?.Items.Where(i => names.Contains(i.Code) || names.Contains(i.Title)).ToList() ?? new List<DictValue>();
        public static DictInfo GetTaskDictOnTheObjectCode(BaseObjectTypes objectType, bool primary = true)
        {
            string code;
            lock (TaskDicts) if (!TaskDicts.TryGetValue(Canonical(objectType), out code)) return null;
            return GetDictionary(code) ?? AddDictIfNotExist(objectType.ToString(), code);
        }
        public static void AddSpecificTaskDictionaries(Dictionary<BaseObjectTypes, Tuple<string, string>> dicts)
        {
            foreach (var d in dicts) { lock (TaskDicts) TaskDicts[Canonical(d.Key)] = d.Value.Item2; AddDictIfNotExist(d.Value.Item1, d.Value.Item2); }
        }
        public static void AddSpecificValuesToDict(string dictCode, List<Tuple<string, string, long, string, bool>> values)
        { var d = GetDictionary(dictCode); if (d != null) foreach (var v in values) d.AddValueIfNotExists(v.Item1, v.Item2, (int)v.Item3, v.Item4); }
    }
}

namespace XL.Base.Flags
{
    public class FlagInfo
    {
        public long TemplateId { get; set; }
        public string Code { get; set; } = "";
        public string Title { get; set; } = "";
        public string Color { get; set; } = "";
        public string Comment { get; set; } = "";
        public long UserId { get; set; }
        public string UserName { get; set; } = "";
        public DateTime AddingTime { get; set; }
        // A flag set on an object from this template.
        public FlagInfo GetFlagInfo() => (FlagInfo)MemberwiseClone();
    }

    public static class Config
    {
        public static Dictionary<long, FlagInfo> FlagsCache { get; } = new Dictionary<long, FlagInfo>();
        // Registers the system flag once; returns its template id.
        public static long CheckSystemFlag(string code, string title, string color, XL.Base.Common.BaseObjects.BaseObjectTypes objectType = default, object p4 = null)
        { lock (FlagsCache) { var f = FlagsCache.Values.FirstOrDefault(x => x.Code == code); if (f == null) FlagsCache[FlagsCache.Count + 1] = f = new FlagInfo { Code = code, Title = title, Color = color, TemplateId = FlagsCache.Count + 1 }; return f.TemplateId; } }
    }
}

namespace XL.Base.Events
{
    using XL.Base.Acts;

    public class EventRecord
    {
        public BaseObjectTypes ObjectType { get; set; }
        public long ObjectId { get; set; }
        public string EventType { get; set; } = "";
        public string Message { get; set; } = "";
        public DateTime Date { get; set; }
    }

    // The platform's event tape of objects, kept in memory.
    public static class EventsFactory
    {
        public static readonly List<EventRecord> Events = new List<EventRecord>();
        public static bool AddEvent(EventSourceObjectTypes sourceType, BaseObjectTypes objectType, long objectId, EventSlaveObjectType slaveType, string slaveId, long eventUserId, string eventUserName,
            string eventType, string eventMessage, DateTime eventDate, out Exception error, bool notify = false, IDbTransaction transaction = null)
        {
            error = null;
            lock (Events) Events.Add(new EventRecord { ObjectType = objectType, ObjectId = objectId, EventType = eventType ?? "", Message = eventMessage ?? "", Date = eventDate });
            return true;
        }
        public static bool AddEvent(EventSourceObjectTypes sourceType, BaseObjectTypes objectType, long objectId, EventSlaveObjectType slaveType, string slaveId, string eventType, string eventMessage, DateTime eventDate, out Exception error, IDbTransaction transaction)
            => AddEvent(sourceType, objectType, objectId, slaveType, slaveId, -1, "system", eventType, eventMessage, eventDate, out error, false, transaction);
        public static bool AddEvent(EventMasterObjectType masterType, BaseObjectTypes objectType, long objectId, EventSlaveObjectType slaveType, string slaveId, long eventUserId, string eventUserName,
            string eventType, string eventMessage, DateTime eventDate, out Exception error, bool notify, IDbTransaction transaction, bool p13)
            => AddEvent(default(EventSourceObjectTypes), objectType, objectId, slaveType, slaveId, eventUserId, eventUserName, eventType, eventMessage, eventDate, out error, notify, transaction);
        public static void DeleteEventsByObject(BaseObjectTypes objectType, long objectId, IDbTransaction transaction) { lock (Events) Events.RemoveAll(e => e.ObjectType == objectType && e.ObjectId == objectId); }
    }
}
