// Plain stand-in of the absent car-rental server platform: contracts (dogovors), their money, operations, calculations and payments.
using System.Data;
using System.Text;
using Atis.Aquilon2.Core;
using XL.Base.Acts;
using XL.Base.Calculations;
using XL.Base.Clients;
using XL.Base.Common.BaseObjects;
using XL.Base.Common.BaseObjects.Contracts;
using XL.Base.Common.Core;
using XL.Base.Common.CoreLink;
using XL.Base.Contacts;
using XL.Base.Contracts;
using XL.Base.Money;
using XL.Base.Operations;

namespace XL.Base.Dogovors
{
    public enum DogovorFamily { Prokat, Rental }
    public enum DogovorState
    {
        Unknown, Draft, Saved, Reserved, ClientIdentifyed, Opened, InWork, Perezaklyu, Closing, Completed, ContractClosed, Archiv, ArchiveClosed,
        Cancel, CanceledByClient, Decline, Deleted, PrepareFailed, Resused, CarAcceptedByClient, CarReturnedToClient, RestoredFromClosedState, RewriteAfterClosWithMove
    }

    public enum PaidStatuses { NotPaid, PartiallyPaid, Paid }

    public class SourceObject
    {
        public long Code { get; set; }
        public string Title { get; set; } = "";
        public bool CreateCashPointDoucments { get; set; }
        public double SourceDiscountPercent { get; set; }
    }

    public class ContractBalanceInfo
    {
        public long ContractId { get; set; }
        public string Title { get; set; } = "";
        public DateTime ContractDate { get; set; }
        public DogovorState ContractState { get; set; }
        public string ContractStringState { get; set; } = "";
        public long ContractCustomState { get; set; }
        public decimal OperationBalanceSum { get; set; }
        public decimal TotalBalanceSum { get; set; }
    }

    public class ContractUser
    {
        public long ID { get; set; }
        public string FIO { get; set; } = "";
        public string FistName { get; set; } = "";
    }

    // A contract of the platform; its fields live in the item's property bag.
    public class BaseDogovor : CoreValues, IBaseObject
    {
        public long ObjectId => ItemID;
        public DateTime ClientBirthday { get => Get<DateTime>(); set => Set(value); }
        public XL.Base.Acts.Gender ClientGender { get => Get<XL.Base.Acts.Gender>(); set => Set(value); }
        public List<Operation> Operations => GetContractOperations(true, null);
        public BaseDogovor() : base(new Item(ContractItemsFactory.TableIdConst)) { }
        public BaseDogovor(Item item) : base(item) { }

        public virtual DogovorState State { get => Get<DogovorState>(); set => Set(value); }
        public int StateNumber { get => (int)State; set => State = (DogovorState)value; }
        public virtual string StateString => State.ToString();
        public string StateStringSt => StateString;
        public virtual string DetailedStateString => StateString;
        public virtual DogovorFamily Family { get => (DogovorFamily)FamilyCode; set => FamilyCode = (long)value; }
        public string FamilyTitle => Family.ToString();
        public long FamilyCode { get => Get<long>(); set => Set(value); }
        public string ContractTypeName { get => Get<string>(); set => Set(value); }
        public string StringNumber { get => Get<string>(); set => Set(value); }
        public string SingleContractNumber { get => Get<string>(); set => Set(value); }
        public long DogovorIndex { get => Get<long>(); set => Set(value); }
        public string Annotation { get => Get<string>(); set => Set(value); }
        public string Comment { get => Get<string>(); set => Set(value); }
        public long ClientId { get => Get<long>(); set => Set(value); }
        public string ClientFIO { get => Get<string>("fullClientFIO"); set => Set(value, "fullClientFIO"); } // the contract's fullClientFIO
        public string MainClientPhone { get => Get<string>(); set => Set(value); }
        public string InformPhoneNumber { get => Get<string>(); set => Set(value); }
        public string ClientCardNumber { get => Get<string>(); set => Set(value); }
        public string ClientCategory { get => Get<string>(); set => Set(value); }
        public string ClientPrimaryComment { get => Get<string>(); set => Set(value); }
        public ClientLegalStatusTypes ClientLegalStatus { get => Get<ClientLegalStatusTypes>(); set => Set(value); }
        public ClientLoyaltyStatusTypes ClientLoyaltyStatus { get => Get<ClientLoyaltyStatusTypes>(); set => Set(value); }
        public long CountClientCountracts { get => Get<long>(); set => Set(value); }
        public ClientInfo Client => GetClient();
        public long CompanyId { get => Get<long>(); set => Set(value); }
        public string CompanyName => Company?.CompanyName ?? "";
        public XL.Base.Companies.CompanyInfo Company => XL.Base.Companies.Config.CompaniesBuffer.TryGetValue(CompanyId, out var c) ? c : null;
        public XL.Base.Clients.ClientSignInfo CompanySignInfo { get => Get<XL.Base.Clients.ClientSignInfo>(); set => Set(value); }
        public long FilialId { get => Get<long>(); set => Set(value); }
        public long FromFilialId { get => Get<long>(); set => Set(value); }
        public XL.Base.Filials.Filial Filial => XL.Base.Filials.FilialsFactory.GetFilialByIdFromBuffer(FilialId);
        public XL.Base.Filials.Filial FromFilial => XL.Base.Filials.FilialsFactory.GetFilialByIdFromBuffer(FromFilialId);
        public string FromFilialTitle => FromFilial?.Title ?? "";
        public string ToFilialTitle => Filial?.Title ?? "";
        public long RequestId { get => Get<long>(); set => Set(value); }
        public long ParentContractId { get => Get<long>(); set => Set(value); }
        public List<long> ParentContractsIds { get; set; } = new List<long>();
        public long AccountsReceivableId { get => Get<long>(); set => Set(value); }
        public long BaseDogovorId { get => Get<long>(); set => Set(value); }
        public long XPContractBaseType { get => Get<long>(); set => Set(value); }
        public long ContractCustomState { get => Get<long>(); set => Set(value); }
        public string ContractMethodOfUse { get => Get<string>(); set => Set(value); }
        public string ContractOtherFieldsString { get => Get<string>(); set => Set(value); }
        public string CustomCode1 { get => Get<string>(); set => Set(value); }
        public string CustomCode2 { get => Get<string>(); set => Set(value); }
        public string CustomAttribute1 { get => Get<string>(); set => Set(value); }
        public string CustomAttribute2 { get => Get<string>(); set => Set(value); }
        public string CustomAttribute3 { get => Get<string>(); set => Set(value); }
        public string CustomAttribute4 { get => Get<string>(); set => Set(value); }
        public string CustomAttribute5 { get => Get<string>(); set => Set(value); }
        public string CustomAttribute6 { get => Get<string>(); set => Set(value); }
        public string CustomAttribute7 { get => Get<string>(); set => Set(value); }
        public string CustomAttribute8 { get => Get<string>(); set => Set(value); }
        public string CustomAttribute9 { get => Get<string>(); set => Set(value); }
        public string CustomAttribute10 { get => Get<string>(); set => Set(value); }
        public string AppliedPromoCode { get => Get<string>(); set => Set(value); }
        public bool AutoPaymentAviable { get => Get<bool>(); set => Set(value); }
        public bool AutomaticExtend { get => Get<bool>(); set => Set(value); }
        public bool AutomaticVehicleDisable { get => Get<bool>(); set => Set(value); }
        public DateTime AutomaticVehicleDisableSMSTime { get => Get<DateTime>(); set => Set(value); }
        public DateTime FeedBackReminderTime { get => Get<DateTime>(); set => Set(value); }
        public DateTime PaymentBeforeDate { get => Get<DateTime>(); set => Set(value); }
        public DateTime ReturnDepositDateTime { get => Get<DateTime>(); set => Set(value); }
        public double ReturnDepositDaysCount { get => Get<double>(); set => Set(value); }
        public DateTime FactCreationDate { get => Get<DateTime>(); set => Set(value); }
        public virtual DateTime FactClosedDate => Get<DateTime>();
        public virtual DateTime ClosedDate => Get<DateTime>();
        public virtual DateTime StartContractDateTime => Get<DateTime>();
        public DateTime CurrentCalculatedBonusPercentBeforeDate { get => Get<DateTime>(); set => Set(value); }
        public decimal CurrentCalculatedBonusPercent { get => Get<decimal>(); set => Set(value); }
        public decimal CurrentDayPrice { get => Get<decimal>(); set => Set(value); }
        public decimal PrimaryServicePaymentPercent { get => Get<decimal>(); set => Set(value); }
        public decimal TotalBalanceSumSt { get => Get<decimal>(); set => Set(value); }
        public decimal OperationBalanceSumSt { get => Get<decimal>(); set => Set(value); }
        public double ClientBalanceSt { get => Get<double>(); set => Set(value); }
        public double PrePaymentBalanceSt { get => Get<double>(); set => Set(value); }
        public double DepositBalanceSt { get => Get<double>(); set => Set(value); }
        public double DepositSummSt { get => Get<double>(); set => Set(value); }
        public DepositStates DepositStateSt { get => Get<DepositStates>(); set => Set(value); }
        public long PartnerId { get => Get<long>(); set => Set(value); }
        public string PartnerName { get => Get<string>(); set => Set(value); }
        public PartnerPeriodTypes PartnerPeriodType { get => Get<PartnerPeriodTypes>(); set => Set(value); }
        public PartnerShemeTypes PartnerShemeType { get => Get<PartnerShemeTypes>(); set => Set(value); }
        public decimal PartnerShemeValue { get => Get<decimal>(); set => Set(value); }
        public decimal PartnerShemeValue2 { get => Get<decimal>(); set => Set(value); }
        public string PartnerShemePaymentReceiver { get => Get<string>(); set => Set(value); }
        public long PlannedSourceCode { get => Get<long>(); set => Set(value); }
        public string PaymentQRCodeLink { get => Get<string>(); set => Set(value); }
        public bool TarifChanged { get => Get<bool>(); set => Set(value); }
        public string TarifTitle { get => Get<string>(); set => Set(value); }
        // the territories of use are held in the item; their title is the list of their names
        public string UsingTerritory => string.Join(", ", UsingTerritoryCodes.Values);
        public Dictionary<string, string> UsingTerritoryCodes { get => Held<Dictionary<string, string>>(); set => Set(value); }
        public List<long> UsingTerritoryOkato { get; set; } = new List<long>();
        public XL.Base.Metrics.Periods.TimeSpanPeriodType SplitPeriodType { get => Get<XL.Base.Metrics.Periods.TimeSpanPeriodType>(); set => Set(value); }
        public string LastEventTapeCommentString { get => Get<string>(); set => Set(value); }
        public long OpenedDogovorManagerId { get => Get<long>(); set => Set(value); }
        public long CloseContractUserId { get => Get<long>(); set => Set(value); }
        public int FirstPaymentManagerId { get => Get<int>(); set => Set(value); }
        public long RequestCreatorManagerId { get => Get<long>(); set => Set(value); }
        public int SignContractManagerId { get => Get<int>(); set => Set(value); }
        public int KPIManagerId { get => Get<int>(); set => Set(value); }
        public int KPIManagerId_2 { get => Get<int>(); set => Set(value); }
        public int KPIManagerId_3 { get => Get<int>(); set => Set(value); }
        public ContractUser OpenedDogovorManager => GetContractUser("Kod_Menedzhera");
        public List<XL.Base.AddServices.ServicePriceItem> OpenedServicesList { get => Held<List<XL.Base.AddServices.ServicePriceItem>>(); set => Set(value); }
        public List<XL.Base.AddServices.ServicePriceItem> ClosedServicesList { get => Held<List<XL.Base.AddServices.ServicePriceItem>>(); set => Set(value); }
        public List<XL.Base.Classes.ESign> ESigns { get; set; } = new List<XL.Base.Classes.ESign>();
        public List<XL.Base.Flags.FlagInfo> Flags { get; set; } = new List<XL.Base.Flags.FlagInfo>();
        public List<XL.Base.BusinessTasks.BusinessTaskInfo> TasksInfo { get; set; } = new List<XL.Base.BusinessTasks.BusinessTaskInfo>();
        public Dictionary<string, ContractUser> ContractUsers { get; } = new Dictionary<string, ContractUser>();

        public long BaseObjectId => ItemID;
        public string BaseObjectName => StringNumber;
        public DateTime BaseObjectDate => CreationDate;
        public BaseObjectTypes BaseObjectType => BaseObjectTypes.Contract;
        public virtual IBaseObject BaseObjectSlave1 => null;
        public virtual long BaseObjectSlave1_Id => -1;
        public long BaseObjectSlave2_Id { get => Get<long>(); set => Set(value); }

        // a list or map held in the item: the first read keeps an empty one there, so what the plug-in adds to it stays
        private T Held<T>([System.Runtime.CompilerServices.CallerMemberName] string alias = "") where T : class, new() { if (!(DBItem.GetItemProperty(alias) is T v)) DBItem.SetItemProperty(alias, v = new T()); return v; }
        public ContractUser GetContractUser(string alias) => ContractUsers.TryGetValue(alias, out var u) ? u : null;
        public ClientInfo GetClient(IDbTransaction transaction = null) => new ClientItemsFactory().GetById(ClientId, transaction);
        public List<ContractUserTypeInfo> GetUserTypes(IDbTransaction transaction) => new List<ContractUserTypeInfo>();
        public List<CalculationInfo> GetAllContractCalculations(bool primary, IDbTransaction transaction) => new CalculationItemsFactory().GetAll(transaction).Where(c => c.ContractId == ItemID).ToList();
        public List<XL.Base.Calculations.PayTask> GetAllContractPayments(bool primary, IDbTransaction transaction) => new XL.Base.Payments.PaymentItemsFactory().GetAll(transaction).Where(p => p.FirstSlaveObjectId == ItemID).ToList();
        public List<Operation> GetContractOperations(bool withChildren, IDbTransaction transaction = null) => new OperationItemsFactory().GetContractOperations(ItemID, transaction);
        public Operation GetLastExtendOperation(List<Operation> operations, bool onlyActive, IDbTransaction transaction) => operations?.Where(o => o.OperationType == OperationTypes.ProkatExtendDogovor).OrderBy(o => o.AccountingDate).LastOrDefault();
        public virtual ContractMoneyInfo GetMoneyInfo(IDbTransaction transaction) { var info = new ContractMoneyInfo(); info.Load(ItemID, transaction); return info; }
        public virtual ContractBalanceInfo GetContractBalanceInfo() => new ContractBalanceInfo();
        public string GenerateQRCodeLink(string purpose, decimal sum) => "";
        // Stores the deposit and prepayment balances the contract's charges and payments make, and the contract with them and its stored fields (callers save its changes by it, e.g. accepting an act).
        public void RecalcCurrentBalance(IDbTransaction transaction, bool refreshBaseInstance = true, bool withChildren = false, bool oneQuery = false)
        {
            var m = GetMoneyInfo(transaction); DepositSummSt = m.DepositSumm; DepositBalanceSt = m.DepositBalance; DepositStateSt = m.DepositState; PrePaymentBalanceSt = m.ContractPrePaymentsSum;
            SetCustomFields(transaction); DBItem.Update(transaction);
        }
        protected virtual void SetCustomFields(IDbTransaction transaction) { }
        public override bool Update(IDbTransaction transaction = null, StringBuilder operationLog = null) { DBItem.TableId = ContractItemsFactory.TableIdConst; SetCustomFields(transaction); return base.Update(transaction, operationLog); }
        public virtual void DeleteContract(IDbTransaction transaction, bool recalcClientBalance = true) => DeleteCoreItem(DBItem, transaction);
        public virtual void RollBackLastState(IDbTransaction transaction, DogovorState prevState, string prevData, OperationTypes operationType) => State = prevState;
    }

    public class ContractItemsFactory : DefaultCoreItemsFactory<BaseDogovor>
    {
        public const long TableIdConst = 16;
        public const string XPContractBaseTypeMnemonic = "XPContractBaseType";
        public ContractItemsFactory() { TableId = TableIdConst; }
        // A contract is built as the class its contract factory gives (this one, or the registered one: the plug-in's), unless a typed factory builds its own.
        [ThreadStatic] private static bool _creating;
        public override BaseDogovor Create(Item item)
        {
            var factory = this as IContractItemsFactory ?? Config.ContractFactory as IContractItemsFactory;
            if (factory == null || _creating) return new BaseDogovor(item);
            _creating = true;
            try { return factory.CreateContractInstance(item) ?? new BaseDogovor(item); }
            finally { _creating = false; }
        }
        public BaseDogovor CreateContractInstance(Item item) => Create(item);
        public Query CreateFilterById(long id) => CreateNewFilter().Condition(DbItemField.ID, id);
        public BaseDogovor GetItemByFilter(Query filter, IDbTransaction transaction = null) => GetByFilter(filter, transaction).FirstOrDefault();
        public IEnumerable<BaseDogovor> GetReservationsByClientId(long clientId, IDbTransaction transaction = null) => GetAll(transaction).Where(c => c.ClientId == clientId && c.State == DogovorState.Reserved).ToList();
        public BaseDogovor Create(IDbTransaction transaction) => Create(new Item(TableIdConst));
        public void SimpleUpdate(BaseDogovor item, IDbTransaction transaction) => Modify(item, transaction);
    }
}

namespace XL.Base.Contracts
{
    using XL.Base.Dogovors;

    public class ContractMoneyInfo
    {
        public List<CalculationInfo> AllCalculations => ClientCalculations;
        public ContractMoneyInfo() { }
        public ContractMoneyInfo(XL.Base.WebHelpers.IntegrationApi.JsonRpc.V100.BaseContracts.BaseContractModuleDto contract, long clientId, bool withoutParentContracts, IDbTransaction transaction, bool loadAll)
        {
            Contract = contract; ClientId = clientId;
            Load(contract?.BaseObjectId ?? -1, transaction);
        }

        // Money in (a payment) counts plus, money out minus.
        internal static double Signed(MoneyDirection direction, double sum)
            => direction == MoneyDirection.Payment || direction == MoneyDirection.OnpaymentDogovor || direction == MoneyDirection.Income || direction == MoneyDirection.IN || direction == MoneyDirection.Input || direction == MoneyDirection.Plus ? sum : -sum;

        // The contract's charges and payments, and the sums they make: services, deposit, prepayment, debt.
        internal void Load(long contractId, IDbTransaction transaction)
        {
            ClientCalculations = new CalculationItemsFactory().GetAll(transaction).Where(c => c.ContractId == contractId).ToList();
            ClientPayments = new XL.Base.Payments.PaymentItemsFactory().GetAll(transaction).Where(p => p.FirstSlaveObjectId == contractId).ToList();
            const long deposit = XL.Base.PaymentCategories.PaysStandartCategories.DogovorDeposit, prepayment = XL.Base.PaymentCategories.PaysStandartCategories.ContractPrepayment;
            var services = ClientCalculations.Where(c => c.CategoryId != deposit && c.CategoryId != prepayment).ToList();
            ServicesPayments = ClientPayments.Where(p => p.CategoryId != deposit && p.CategoryId != prepayment).ToList();
            CalculationsToPayment = services.Where(c => c.ToPaymentSum > 0 && !c.NotNeedPay).ToList();
            PaymentsBalanceIn = ClientPayments.Where(p => Signed(p.Direction, 1) > 0).Sum(p => p.Sum);
            PaymentsBalanceOut = ClientPayments.Where(p => Signed(p.Direction, 1) < 0).Sum(p => p.Sum);
            PaymentsBalance = PaymentsBalanceIn - PaymentsBalanceOut;
            DepositSumm = ClientCalculations.Where(c => c.CategoryId == deposit).Sum(c => c.Sum);
            PaydDepositSumm = ClientPayments.Where(p => p.CategoryId == deposit).Sum(p => Signed(p.Direction, p.Sum));
            DepositBalance = PaydDepositSumm - DepositSumm;
            DepositIsPayd = DepositSumm > 0 && DepositBalance >= 0;
            DepositOverSum = Math.Max(0, DepositBalance);
            DepositState = DepositSumm <= 0 && PaydDepositSumm <= 0 ? DepositStates.None : DepositBalance > 0 ? DepositStates.Overpaid : DepositBalance < 0 ? DepositStates.Overdraft : DepositStates.Payd;
            AviableDepositSum = Math.Max(0, PaydDepositSumm);
            ContractPrePaymentsSum = ClientPayments.Where(p => p.CategoryId == prepayment).Sum(p => Signed(p.Direction, p.Sum));
            NotPaydCalculationsSumTotal = CalculationsToPayment.Sum(c => c.ToPaymentSum);
            NotPaydCalculationsSumCurrent = CalculationsToPayment.Where(c => c.AccountingDate <= DateTime.Now).Sum(c => c.ToPaymentSum);
            ServicesTotalSum = services.Sum(c => Signed(c.Direction, c.Sum));
            ServicesTotalPaydPaysSum = ServicesPayments.Sum(p => Signed(p.Direction, p.Sum));
            ServicesPaymentState = ServicesTotalPaydPaysSum <= 0 ? PaidStatuses.NotPaid : ServicesTotalPaydPaysSum < ServicesTotalSum ? PaidStatuses.PartiallyPaid : PaidStatuses.Paid;
        }
        public XL.Base.WebHelpers.IntegrationApi.JsonRpc.V100.BaseContracts.BaseContractModuleDto Contract { get; }
        public long ClientId { get; }
        public List<CalculationInfo> ClientCalculations { get; set; } = new List<CalculationInfo>();
        public List<CalculationInfo> CalculationsToPayment { get; set; } = new List<CalculationInfo>();
        public List<XL.Base.Calculations.PayTask> ClientPayments { get; set; } = new List<XL.Base.Calculations.PayTask>();
        public List<XL.Base.Calculations.PayTask> ServicesPayments { get; set; } = new List<XL.Base.Calculations.PayTask>();
        public double AviableDepositSum { get; set; }
        public double ContractPrePaymentsSum { get; set; }
        public double DepositBalance { get; set; }
        public bool DepositIsPayd { get; set; }
        public double DepositOverSum { get; set; }
        public DepositStates DepositState { get; set; }
        public double DepositSumm { get; set; }
        public double DepositSum { get => DepositSumm; set => DepositSumm = value; }
        public double PaydDepositSumm { get; set; }
        public double PaydDepositSum { get => PaydDepositSumm; set => PaydDepositSumm = value; }
        public double NotPaydCalculationsSumCurrent { get; set; }
        public double NotPaydCalculationsSumTotal { get; set; }
        public double PaymentsBalance { get; set; }
        public double PaymentsBalanceIn { get; set; }
        public double PaymentsBalanceOut { get; set; }
        public PaidStatuses ServicesPaymentState { get; set; }
        public double ServicesTotalPaydPaysSum { get; set; }
        public double ServicesTotalSum { get; set; }
        public virtual ContractMoneyInfoDto ToDto() => new ContractMoneyInfoDto
        {
            AviableDepositSum = AviableDepositSum, ContractPrePaymentsSum = ContractPrePaymentsSum, DepositBalance = DepositBalance, DepositIsPayd = DepositIsPayd, DepositOverSum = DepositOverSum,
            DepositState = DepositState, DepositSum = DepositSumm, PaydDepositSum = PaydDepositSumm, NotPaydCalculationsSumCurrent = NotPaydCalculationsSumCurrent,
            NotPaydCalculationsSumTotal = NotPaydCalculationsSumTotal, PaymentsBalance = PaymentsBalance, PaymentsBalanceIn = PaymentsBalanceIn, PaymentsBalanceOut = PaymentsBalanceOut,
            ServicesPaymentState = ServicesPaymentState, ServicesTotalPaydPaysSum = ServicesTotalPaydPaysSum, ServicesTotalSum = ServicesTotalSum
        };
    }

    public class ContractMoneyInfoDto
    {
        public double AviableDepositSum { get; set; }
        public double ContractPrePaymentsSum { get; set; }
        public double DepositBalance { get; set; }
        public bool DepositIsPayd { get; set; }
        public double DepositOverSum { get; set; }
        public DepositStates DepositState { get; set; }
        public double DepositSum { get; set; }
        public double PaydDepositSum { get; set; }
        public double NotPaydCalculationsSumCurrent { get; set; }
        public double NotPaydCalculationsSumTotal { get; set; }
        public double PaymentsBalance { get; set; }
        public double PaymentsBalanceIn { get; set; }
        public double PaymentsBalanceOut { get; set; }
        public PaidStatuses ServicesPaymentState { get; set; }
        public double ServicesTotalPaydPaysSum { get; set; }
        public double ServicesTotalSum { get; set; }
    }

    public class ContractSignInfoDto
    {
        public int ClientId { get; set; }
        public string SignerFio { get; set; } = "";
    }

    public class ContractUserTypeInfo { }

    public enum ProkatContractStates { Reserved = 10, Activated = 25, Closed = 100 }

    public interface IRequestContractResult { }

    public static class ContractsHelper
    {
        public static readonly List<object> SentObjects = new List<object>();
        public static void SendObjectToExternalServices(BaseDogovor contract, XL.Base.Clients.ClientInfo client) { lock (SentObjects) SentObjects.Add(contract); }
    }

    public class DogovorNumbersGenerator
    {
        private readonly ContractItemsFactory _factory;
        public DogovorNumbersGenerator(ContractItemsFactory factory) { _factory = factory; }
        public string GetNextDogovorNumber(long filialId, long companyId, DateTime date, DogovorFamily family = DogovorFamily.Prokat, string typeName = "", string prefix = "", bool isCitizenshipRF = true, IDbTransaction transaction = null)
            => prefix + (_factory.GetAll(transaction).Count() + 1);
        public static string RemovePrefixFromDogNumber(long filialId, long companyId, DogovorFamily family, string number, string typeName, bool isCitizenshipRF)
            => new string((number ?? "").SkipWhile(c => !char.IsDigit(c)).ToArray());
    }
}
