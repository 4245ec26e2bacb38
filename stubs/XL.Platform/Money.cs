// Plain stand-in of the absent car-rental server platform: money operations, calculations (charges), payments, sources and categories.
using System.Data;
using Atis.Aquilon2.Core;
using XL.Base.Clients;
using XL.Base.Common.BaseObjects;
using XL.Base.Common.BaseObjects.Contracts;
using XL.Base.Common.Core;
using XL.Base.Common.CoreLink;
using XL.Base.Contracts;
using XL.Base.Dogovors;
using XL.Base.Money;
using XL.Base.Operations;

namespace XL.Base.Money
{
    /// <summary>
    /// Models money records as CoreValues rows kept by three factories: operations (table 20),
    /// charges (21) and payments (22). A charge points to its operation by OperationId, and a
    /// payment points to its operation by PaymentOperationId and to its charge by CalculationId.
    /// GetInnerSources splits a sum to pay over the contract prepayment, then the client account,
    /// then the deposit, and records each part taken as a negative FlowSum.
    /// AddPaymentOperation.Execute turns those parts into outgoing payments, then pays the fetched
    /// charges that still owe money until the sum runs out, recalculating each charge's
    /// ToPaymentSum as it goes. Operation.UpdateCalculations replaces an operation's charges and
    /// sets its Sum to their total, RecalcOperation sets Sum to the total of its payments instead,
    /// and SplitCalculations divides a sum over the periods of an interval in proportion to their
    /// hours.
    /// </summary>
    public enum MoneyDirection { None, Undefined, ANY, IN, Input, Income, Plus, Payment, OnpaymentDogovor, OUT, Output, Expense, Minus, Debet, mdCredit, OutgoingDogovor, InnerSourceMoveOut }
    public enum RoundTypes { None, rtRoundOne }
    public enum PartnerShemeTypes { None, NotSet, ProcentFromDogovor, DoublePercentFromContractSum, AvtopleboSutki, MaterialliSutki, MaterialliDopUslugi, MateriallyGossuma, rps_Percent = ProcentFromDogovor, rps_AddServicesPercent = DoublePercentFromContractSum }
    public enum PartnerPeriodTypes { Undefined, Sutki, Cennoy, YearDay, YearWeek, YearMonth, YearHalf }

    public static class MoneyHelpers
    {
        // The sum to pay taken from the contract's prepayment, then the client's account, then the deposit, as far as each may be used and holds money (a flow out is negative).
        public static List<XL.Base.Calculations.InnerSumInfo> GetInnerSources(double sumToPayment, int p1, double clientAccountSum, int p3, bool useClientAccount, double depositSum, int p6, bool useDeposit,
            double prePaymentSum = 0, int p9 = 0, bool usePrePayment = false, int p11 = 0, int p12 = 0, bool p13 = false)
        {
            var result = new List<XL.Base.Calculations.InnerSumInfo>();
            var left = sumToPayment;
            var order = new[] { (XL.Base.Modules.DtoFactory.InnerSourceTypes.ContractAccount, prePaymentSum, usePrePayment),
                (XL.Base.Modules.DtoFactory.InnerSourceTypes.ClientAccount, clientAccountSum, useClientAccount), (XL.Base.Modules.DtoFactory.InnerSourceTypes.Zalog, depositSum, useDeposit) };
            foreach (var (type, available, use) in order)
            {
                if (!use || available <= 0) continue;
                var taken = Math.Min(left, available);
                result.Add(new XL.Base.Calculations.InnerSumInfo { SourceType = type, ToPaymentMaxSum = available, FlowSum = -taken });
                left -= taken;
            }
            return result;
        }
        public static void GetSortedBaseObjectsInMoney(IBaseObject first, IBaseObject second, out IBaseObject contractObj, out IBaseObject autoObj) { contractObj = first; autoObj = second; }
    }
}

namespace XL.Base.Money.PromoCode
{
    public enum PromoCodeType { ConstantlyDiscount, MaxDiscount, Rating }

    public class PromoCodeItem : CoreValues
    {
        public double Value { get => Get<double>(); set => Set(value); }
        public PromoCodeType PromoCodeType { get => PromoType; set => PromoType = value; }
        public PromoCodeItem() { }
        public PromoCodeItem(Item item) : base(item) { }
        public string PromoString { get => Get<string>(); set => Set(value); }
        public long Target { get => Get<long>(); set => Set(value); }
        public PromoCodeType PromoType { get => Get<PromoCodeType>(); set => Set(value); }
        public double Discount { get => Get<double>(); set => Set(value); }
        public DateTime ActiveFrom { get => Get<DateTime>(); set => Set(value); }
        public DateTime ActiveTo { get => Get<DateTime>(); set => Set(value); }
        public bool IsActive(DateTime? moment) => moment is DateTime date && date >= ActiveFrom && (ActiveTo <= A2.Libs.DateTime2.MinSystemDate || date <= ActiveTo);
    }

    public class PromoCodeItemFactory : DefaultCoreItemsFactory<PromoCodeItem>
    {
        public PromoCodeItemFactory() { TableId = 40; }
        public PromoCodeItem GetByCode(string promoString, IDbTransaction transaction = null) => GetAll(transaction).FirstOrDefault(p => string.Equals(p.PromoString, promoString, StringComparison.OrdinalIgnoreCase));
    }
}

namespace XL.Base.Operations
{
    public enum OperationTypes
    {
        None, Open, OpenContract, SimpleOpenContract, ProkatExtendDogovor, SimpleExtendingContract, Close, DogovorClose, HireContractClosing, Return,
        DogovorArchive, ProkatTerminateContract, ProkatConvert, MoneyInOut, Movement, PereOceniMato, SERVICES_WITH_ADDITIONAL_COST, SERVICES_WITH_READY_PAYMENTS,
        // a prolongation is priced as a return: the rent calculator reads the opened and longest periods for it
        Extend = Return, Prolongation = Return
    }

    public interface IOperationCurrentDataFactory
    {
        object GetCurrentObject(Operation operation);
    }

    public class Operation : XL.Base.Common.OldTasks.SmartTask
    {
        public string FilialTitle { get => Get<string>(); set => Set(value); }
        public long InvoceIndex { get => Get<long>(); set => Set(value); }
        // Replaces the charges of the operation by the given ones; the operation's sum follows them.
        public void UpdateCalculations(long userId, string userName, IBaseObject dogovor, IBaseObject vehicle, long filialId, long companyId, List<XL.Base.Calculations.CalculationData> calculations,
            long partnerId, string partnerName, double partnerShemeValue, long partnerCategory, IDbTransaction transaction)
        {
            var factory = new XL.Base.Calculations.CalculationItemsFactory();
            foreach (var c in GetCalculations(transaction)) factory.Delete(c, transaction);
            foreach (var c in calculations ?? new List<XL.Base.Calculations.CalculationData>())
                factory.AddCalculation(filialId, companyId, c.Direction, "", dogovor, vehicle, accountingDate: c.AccountingDate, categoryId: c.CategoryId, subCategory: c.SubCategory, workerId: userId, workerName: userName,
                    calculationDescription: c.MoneyDescription, sumForOperation: c.Sum, amount: c.Amount, amountTitle: c.AmountTitle, amountIntervalBegin: c.AmountIntervalBegin, amountIntervalEnd: c.AmountIntervalEnd,
                    idPartner: partnerId, partnerName: partnerName, partnerShemeValue: partnerShemeValue, operationId: ID, operationType: OperationType, calculationTransaction: transaction);
            Sum = GetCalculations(transaction).Sum(c => c.Sum);
            Update(transaction);
        }
        // Cancels the operation: its charges and payments go with it.
        public void CancelOperation(IDbTransaction transaction)
        {
            foreach (var c in GetCalculations(transaction)) DeleteCoreItem(c.DBItem, transaction);
            foreach (var p in GetPayments(transaction)) DeleteCoreItem(p.DBItem, transaction);
            DeleteCoreItem(DBItem, transaction);
        }
        public string DogovorClientFio { get => Get<string>(); set => Set(value); }
        public XL.Base.Contacts.ClientLegalStatusTypes ClientLegalStatus { get => Get<XL.Base.Contacts.ClientLegalStatusTypes>(); set => Set(value); }
        public XL.Base.Contacts.ClientLoyaltyStatusTypes ClientLoyaltyStatus { get => Get<XL.Base.Contacts.ClientLoyaltyStatusTypes>(); set => Set(value); }
        public string AdditionalInfo { get => Get<string>(); set => Set(value); }
        public Operation() : base(new Item(OperationItemsFactory.Table)) { }
        public Operation(Item item) : base(item) { }
        public OperationTypes OperationType { get => Get<OperationTypes>(); set => Set(value); }
        public MoneyDirection Direction { get => Get<MoneyDirection>(); set => Set(value); }
        public DateTime AccountingDate { get => Get<DateTime>(); set => Set(value); }
        public decimal Amount { get => Get<decimal>(); set => Set(value); }
        public string AmountTitle { get => Get<string>(); set => Set(value); }
        public DateTime AmountIntervalBegin { get => Get<DateTime>(); set => Set(value); }
        public DateTime AmountIntervalEnd { get => Get<DateTime>(); set => Set(value); }
        public long CompanyId { get => Get<long>(); set => Set(value); }
        public long FilialId { get => Get<long>(); set => Set(value); }
        public long SourceCode { get => Get<long>(); set => Set(value); }
        public long DogovorClientId { get => Get<long>(); set => Set(value); }
        public long DogovorIdBegin { get => Get<long>(); set => Set(value); }
        public string MoneyDescription { get => Get<string>(); set => Set(value); }
        public string OperationComment { get => Get<string>(); set => Set(value); }
        public double Sum { get => Get<double>(); set => Set(value); }
        public string CurrentData { get => Get<string>(); set => Set(value); }
        public object CurrentDataObject => XL.Base.Config.OperationsCurrentDataFactory?.GetCurrentObject(this);
        public List<XL.Base.Calculations.CalculationInfo> GetCalculations(IDbTransaction transaction) => new XL.Base.Calculations.CalculationItemsFactory().GetAll(transaction).Where(c => c.OperationId == ID).ToList();
        public List<XL.Base.Calculations.PayTask> GetPayments(IDbTransaction transaction) => new XL.Base.Payments.PaymentItemsFactory().GetAll(transaction).Where(p => p.PaymentOperationId == ID).ToList();
        public List<XL.Base.Calculations.PayTask> GetOrders(IDbTransaction transaction) => GetPayments(transaction);
        public void RecalcOperation(IDbTransaction transaction) => Sum = GetPayments(transaction).Sum(p => p.Sum);
    }

    public class OperationItemsFactory : DefaultCoreItemsFactory<Operation>
    {
        public const long Table = 20;
        public OperationItemsFactory() { TableId = Table; }
        public Operation AddOperation(long userId, string userName, DateTime date, MoneyDirection direction, XL.Base.Dogovors.SourceObject source, OperationTypes operationType,
            long filialId, string filialName, long companyId, long managerId, long dogovorIdBegin, long dogovorId, string dogovorNumber, long familyCode, string contractTypeName,
            ClientInfo client, double sum, string description, string comment, int previousState, string currentData, string currentDataExtently, long requestId,
            bool async = false, object payOrder = null, bool syncAutomatically = false, string info = "", IDbTransaction transaction = null)
        {
            var op = new Operation
            {
                OperationType = operationType, Direction = direction, AccountingDate = date, FilialId = filialId, CompanyId = companyId, SourceCode = source?.Code ?? -1,
                DogovorIdBegin = dogovorIdBegin, DogovorClientId = client?.ID ?? -1, Sum = sum, MoneyDescription = description, OperationComment = comment, CurrentData = currentData, AdditionalInfo = info
            };
            Modify(op, transaction);
            return op;
        }
        public List<Operation> GetContractOperations(long contractId, IDbTransaction transaction = null) => GetAll(transaction).Where(o => o.DogovorIdBegin == contractId).ToList();
        public void ChangeOperationAccountDate(long userId, string userName, Operation operation, DateTime date, IDbTransaction transaction) { operation.AccountingDate = date; Modify(operation, transaction); }
        public int GetCurrentPayOrderNumber(long companyId, MoneyDirection direction, XL.Base.Dogovors.SourceObject source, IDbTransaction transaction) => GetAll(transaction).Count(o => o.CompanyId == companyId && o.Direction == direction) + 1;
        public Query GetOperationsFilter(MoneyDirection direction, DateTime from, DateTime to, IEnumerable<long> sources, object p4, object p5, object p6, object p7, object p8, object p9, object p10, object p11, object p12, object p13)
            => CreateNewFilter();
    }
}

namespace XL.Base.Calculations
{
    using XL.Base.Modules.DtoFactory;

    public enum OperationsExchangeTypes { UnloadAndLoad }

    // A charge of the platform.
    public class CalculationInfo : CoreValues
    {
        public DateTime AmountIntervalBegin { get => Get<DateTime>(); set => Set(value); }
        public DateTime AmountIntervalEnd { get => Get<DateTime>(); set => Set(value); }
        public string CalculationClientFio { get => Get<string>(); set => Set(value); }
        public bool NotNeedPay { get => Get<bool>(); set => Set(value); }
        public XL.Base.PaymentCategories.PaymentResultStates PaymentResultState => ToPaymentSum <= 0 ? XL.Base.PaymentCategories.PaymentResultStates.Payd : ToPaymentSum < Sum ? XL.Base.PaymentCategories.PaymentResultStates.PartiallyPayd : XL.Base.PaymentCategories.PaymentResultStates.NotPayd;
        // What is left to pay: the sum less the payments made for this charge.
        public void RecalcCalculation(IDbTransaction transaction)
        {
            ToPaymentSum = Sum - new XL.Base.Payments.PaymentItemsFactory().GetAll(transaction).Where(p => p.CalculationId == ID).Sum(p => p.Sum);
            Update(transaction);
        }
        public void SetCalculationSum(double sum) { Sum = sum; ToPaymentSum = sum; }
        public CalculationData GetCalculationData() => new CalculationData { Direction = Direction, CategoryId = CategoryId, SubCategory = SubCategory, MoneyDescription = Description, Sum = Sum, Amount = Amount, AmountTitle = AmountTitle,
            AccountingDate = AccountingDate, AmountIntervalBegin = AmountIntervalBegin, AmountIntervalEnd = AmountIntervalEnd };
        public CalculationInfo() : base(new Item(CalculationItemsFactory.Table)) { }
        public CalculationInfo(Item item) : base(item) { }
        public long ContractId { get => Get<long>(); set => Set(value); }
        public long CalculationClientId { get => Get<long>(); set => Set(value); }
        public long OperationId { get => Get<long>(); set => Set(value); }
        public long CalculationOperationId { get => OperationId; set => OperationId = value; }
        public long CategoryId { get => Get<long>(); set => Set(value); }
        public long CompanyId { get => Get<long>(); set => Set(value); }
        public long FilialId { get => Get<long>(); set => Set(value); }
        public MoneyDirection Direction { get => Get<MoneyDirection>(); set => Set(value); }
        public DateTime AccountingDate { get => Get<DateTime>(); set => Set(value); }
        public DateTime DiscountDate { get => Get<DateTime>(); set => Set(value); }
        public bool DiscountCanceled { get => Get<bool>(); set => Set(value); }
        public double Sum { get => Get<double>(); set => Set(value); }
        public double DirectionSum => Direction == MoneyDirection.Payment ? Sum : -Sum;
        public double ToPaymentSum { get => Get<double>(); set => Set(value); }
        public long PartnerId { get => Get<long>(); set => Set(value); }
        public string PartnerName { get => Get<string>(); set => Set(value); }
        public double PartnerShemeValue { get => Get<double>(); set => Set(value); }
        public decimal Amount { get => Get<decimal>(); set => Set(value); }
        public string AmountTitle { get => Get<string>(); set => Set(value); }
        public string SubCategory { get => Get<string>(); set => Set(value); }
        public string Description { get => Get<string>(); set => Set(value); }
        public string Note { get => Get<string>(); set => Set(value); }
        public long WorkerId { get => Get<long>(); set => Set(value); }
        public string WorkerName { get => Get<string>(); set => Set(value); }
        public bool DeleteTask(System.Data.SqlClient.SqlTransaction transaction) => DeleteCoreItem(DBItem, transaction);
        public void SetPartnerValues(long partnerId, string partnerName, double partnerShemeValue) { PartnerId = partnerId; PartnerName = partnerName; PartnerShemeValue = partnerShemeValue; }
    }

    public static class CalculationsExtensions
    {
        public static double CalculationsSum(this IEnumerable<CalculationInfo> calculations) => calculations?.Sum(c => c.Sum) ?? 0;
        public static double PaymentsSum(this IEnumerable<PayTask> payments) => payments?.Sum(p => p.Sum) ?? 0;
    }

    public class CalculationData
    {
        public MoneyDirection Direction { get; set; }
        public long CategoryId { get; set; }
        public string SubCategory { get; set; } = "";
        public string MoneyDescription { get; set; } = "";
        public double Sum { get; set; }
        public decimal Amount { get; set; }
        public string AmountTitle { get; set; } = "";
        public DateTime AccountingDate { get; set; }
        public DateTime AmountIntervalBegin { get; set; }
        public DateTime AmountIntervalEnd { get; set; }
        public bool DontChangeAccountDateWithOperation { get; set; }
    }

    public class CalculationItemsFactory : DefaultCoreItemsFactory<CalculationInfo>
    {
        public const long Table = 21;
        public CalculationItemsFactory() { TableId = Table; }
        public List<CalculationInfo> GetByIdsList(List<long> ids, IDbTransaction transaction) => GetByIds(ids, transaction).ToList();
        public void RecalcCalculations(IEnumerable<long> ids, IDbTransaction transaction) { foreach (var c in GetByIds(ids, transaction)) c.RecalcCalculation(transaction); }
        // Moves the set amount intervals of the contract's charges by the shift of the contract's start (the contract gives it in minutes).
        public void ShiftContractCalculationsAmountIntervalDates(long contractId, int minutes, IDbTransaction transaction)
        {
            foreach (var c in GetByFilter(CreateNewFilter().Condition("ContractId", contractId), transaction).Where(c => c.AmountIntervalBegin > A2.Libs.DateTime2.MinSystemDate))
            { c.AmountIntervalBegin = c.AmountIntervalBegin.AddMinutes(minutes); c.AmountIntervalEnd = c.AmountIntervalEnd.AddMinutes(minutes); Modify(c, transaction); }
        }
        public CalculationInfo AddCalculation(long filialId, long companyId, MoneyDirection direction, string externalCode, IBaseObject dogovor, IBaseObject decorationVehicle = null, ClientInfo client = null,
            DateTime? accountingDate = null, bool isNachalo = false, List<ContractUserTypeInfo> userTypes = null, long categoryId = 0, string subCategory = "",
            long workerId = -1, string workerName = "", string calculationDescription = "", string calculationNote = "", double sumForOperation = 0, decimal amount = 0, string amountTitle = "",
            DateTime? amountIntervalBegin = null, DateTime? amountIntervalEnd = null, long idPartner = -1, string partnerName = "", double partnerShemeValue = 0, long operationId = -1,
            OperationTypes operationType = OperationTypes.None, IDbTransaction calculationTransaction = null, bool dontChangeAccountDateWithOperation = false)
        {
            var calc = new CalculationInfo
            {
                FilialId = filialId, CompanyId = companyId, Direction = direction, ContractId = (dogovor as CoreValues)?.ItemID ?? -1, CalculationClientId = client?.ID ?? -1,
                AccountingDate = accountingDate ?? DateTime.Now, CategoryId = categoryId, SubCategory = subCategory, Description = calculationDescription, Note = calculationNote,
                WorkerId = workerId, WorkerName = workerName, Sum = sumForOperation, ToPaymentSum = sumForOperation, Amount = amount, AmountTitle = amountTitle, OperationId = operationId,
                AmountIntervalBegin = amountIntervalBegin ?? A2.Libs.DateTime2.MinSystemDate, AmountIntervalEnd = amountIntervalEnd ?? A2.Libs.DateTime2.MinSystemDate
            };
            calc.SetPartnerValues(idPartner, partnerName, partnerShemeValue);
            Modify(calc, calculationTransaction);
            return calc;
        }

        // Splits a sum over the periods (days, weeks, months) of an interval into charges of equal share per day.
        public List<CalculationData> SplitCalculations(double sum, decimal daysCount, XL.Base.Metrics.Periods.TimeSpanPeriodType periodType, DateTime from, DateTime to, long categoryId, string subCategory, string description)
        {
            var result = new List<CalculationData>();
            if (to <= from || periodType == XL.Base.Metrics.Periods.TimeSpanPeriodType.Unknown)
            {
                result.Add(new CalculationData { Direction = MoneyDirection.Debet, CategoryId = categoryId, SubCategory = subCategory, MoneyDescription = description, Sum = sum, Amount = daysCount, AccountingDate = from, AmountIntervalBegin = from, AmountIntervalEnd = to });
                return result;
            }
            var totalHours = (to - from).TotalHours;
            for (var begin = from; begin < to;)
            {
                var end = XL.Base.Metrics.Periods.TimeSpanPeriod.Next(begin, periodType);
                if (end > to) end = to;
                var share = (end - begin).TotalHours / totalHours;
                result.Add(new CalculationData { Direction = MoneyDirection.Debet, CategoryId = categoryId, SubCategory = subCategory, MoneyDescription = description, Sum = Math.Round(sum * share, 2), Amount = Math.Round(daysCount * (decimal)share, 2), AccountingDate = begin, AmountIntervalBegin = begin, AmountIntervalEnd = end });
                begin = end;
            }
            return result;
        }
    }

    public class PayTask : CoreValues
    {
        public string PaymentClientFio { get => Get<string>(); set => Set(value); }
        public DateTime CreationTime { get => Get<DateTime>(); set => Set(value); }
        public double Summ { get => Sum; set => Sum = value; }
        public PayTask() : base(new Item(XL.Base.Payments.PaymentItemsFactory.Table)) { }
        public PayTask(Item item) : base(item) { }
        public MoneyDirection Direction { get => Get<MoneyDirection>(); set => Set(value); }
        public DateTime AccountingDate { get => Get<DateTime>(); set => Set(value); }
        public long CategoryId { get => Get<long>(); set => Set(value); }
        public long FilialId { get => Get<long>(); set => Set(value); }
        public long CompanyId { get => Get<long>(); set => Set(value); }
        public double Sum { get => Get<double>(); set => Set(value); }
        public string MoneyDescription { get => Get<string>(); set => Set(value); }
        public string Annotation { get => Get<string>(); set => Set(value); }
        public long CalculationId { get => Get<long>(); set => Set(value); }
        public long PaymentOperationId { get => Get<long>(); set => Set(value); }
        public long OperationsExchangeId { get => Get<long>(); set => Set(value); }
        public long PaymentClientId { get => Get<long>(); set => Set(value); }
        public long OwnerId { get => Get<long>(); set => Set(value); }
        public string OwnerTitle { get => Get<string>(); set => Set(value); }
        public long LinkedWorkerId { get => Get<long>(); set => Set(value); }
        public string LinkedWorkerName { get => Get<string>(); set => Set(value); }
        public long SourceTypeId { get => Get<long>(); set => Set(value); }
        public long FirstSlaveObjectId { get => Get<long>(); set => Set(value); }
        public BaseObjectTypes FirstSlaveObjectType { get => Get<BaseObjectTypes>(); set => Set(value); }
        public long SecondSlaveObjectId { get => Get<long>(); set => Set(value); }
        public BaseObjectTypes SecondSlaveObjectType { get => Get<BaseObjectTypes>(); set => Set(value); }
        public long PartnerId { get => Get<long>(); set => Set(value); }
        public string PartnerName { get => Get<string>(); set => Set(value); }
        public double PartnerShemeValue { get => Get<double>(); set => Set(value); }
        public void SetPartnerValues(long partnerId, string partnerName, double partnerShemeValue) { PartnerId = partnerId; PartnerName = partnerName; PartnerShemeValue = partnerShemeValue; }
        public void SetPaymentSum(long sourceTypeId, double sum, long cashPointId, string cashPointTitle, double commission) { SourceTypeId = sourceTypeId; Sum = sum; }
        public bool UpdateTask(System.Data.SqlClient.SqlTransaction transaction) => Update(transaction);
    }

    public class InnerSumInfo
    {
        public double FlowSum { get; set; }
        public InnerSourceTypes SourceType { get; set; }
        public double ToPaymentMaxSum { get; set; }
        public InnerSumInfo Clone() => (InnerSumInfo)MemberwiseClone();
    }

    public class OperationsExchangeItem : CoreValues
    {
        public OperationsExchangeItem() { }
        public OperationsExchangeItem(Item item) : base(item) { }
    }

    public static class AddPaymentOperation
    {
        // Pays the charges in their order: from the inner sources given (each part taken leaves its source as an outgoing payment), else in whole from the source.
        public static Operation Execute(long paymentId, string author, List<long> calculationIds, long filialId, long companyId, BaseDogovor dogovor, ClientInfo client, string firm, string description,
            XL.Base.Dogovors.SourceObject source, int sourceTransportNum, DateTime date, List<InnerSumInfo> sources, bool source_create_new_board_document, long originalPaymentId, object pens,
            IDbTransaction transaction, out string paymentInfo)
        {
            paymentInfo = "";
            var calculations = new CalculationItemsFactory().GetByIds(calculationIds ?? new List<long>(), transaction).ToList();
            var taken = sources?.Where(x => x.FlowSum < 0).ToList() ?? new List<InnerSumInfo>();
            var left = taken.Count > 0 ? -taken.Sum(x => x.FlowSum) : calculations.Sum(c => c.ToPaymentSum);
            var operation = new OperationItemsFactory().AddOperation(-1, author, date, MoneyDirection.Income, source, OperationTypes.MoneyInOut, filialId, "", companyId, -1, dogovor?.ItemID ?? -1,
                dogovor?.ItemID ?? -1, dogovor?.StringNumber ?? "", dogovor?.FamilyCode ?? 0, dogovor?.ContractTypeName ?? "", client, left, description, "", 0, "", "", -1, transaction: transaction);
            var payments = new XL.Base.Payments.PaymentItemsFactory();
            foreach (var part in taken)
            {
                var (fromContract, category) = part.SourceType == InnerSourceTypes.ClientAccount ? (null, XL.Base.PaymentCategories.Config.PaysCategoryClientsDeposit)
                    : part.SourceType == InnerSourceTypes.Zalog ? (dogovor, XL.Base.PaymentCategories.PaysStandartCategories.DogovorDeposit) : (dogovor, XL.Base.PaymentCategories.PaysStandartCategories.ContractPrepayment);
                payments.AddPayment(MoneyDirection.OutgoingDogovor, "", fromContract, null, client, date, null, category, "", -1, author, description, -part.FlowSum, 0, "", source, filialId, companyId, operationId: operation.ID, transaction: transaction);
            }
            foreach (var calculation in calculations.Where(c => c.ToPaymentSum > 0))
            {
                var sum = Math.Min(left, calculation.ToPaymentSum);
                if (sum <= 0) break;
                payments.AddPayment(MoneyDirection.Payment, "", dogovor, null, client, date, null, calculation.CategoryId, "", -1, author, description, sum, 0, "", source, filialId, companyId, operationId: operation.ID, calculationId: calculation.ID, transaction: transaction);
                calculation.RecalcCalculation(transaction);
                left -= sum;
            }
            return operation;
        }
    }

    public class PayOrderItemsFactory
    {
        public XL.Base.Print.PrintArgs AddPayOrder(XL.Base.Print.PrintArgs args, XL.Base.Dogovors.SourceObject source, long companyId, long userId, string userName, long operationId, IDbTransaction transaction) => args;
    }
}

namespace XL.Base.Payments
{
    using XL.Base.Calculations;

    public class PaymentItemsFactory : DefaultCoreItemsFactory<PayTask>
    {
        public const long Table = 22;
        public PaymentItemsFactory() { TableId = Table; }
        public PayTask AddPayment(MoneyDirection direction, string externalCode, BaseDogovor dogovor, IBaseObject vehicle, ClientInfo client, DateTime date, List<ContractUserTypeInfo> userTypes,
            long categoryId, string subCategory, long userId, string userName, string description, double sum, long sourceTypeId, string sourceTitle, XL.Base.Dogovors.SourceObject source,
            long filialId, long companyId, bool isReadOnly = false, object cashPoint = null, bool async = false, long operationId = -1, long calculationId = 0, IDbTransaction transaction = null)
        {
            var pay = new PayTask { Direction = direction, FirstSlaveObjectId = dogovor?.ItemID ?? -1, PaymentClientId = client?.ID ?? -1, AccountingDate = date, CategoryId = categoryId, OwnerId = userId, OwnerTitle = userName, MoneyDescription = description, Sum = sum, SourceTypeId = sourceTypeId, FilialId = filialId, CompanyId = companyId, PaymentOperationId = operationId, CalculationId = calculationId };
            Modify(pay, transaction);
            return pay;
        }
        public PayTask CreatePaymentFromCalculation(ClientInfo client, CalculationInfo calculation, DateTime date, long filialId, long sourceTypeId, long cashPointId, string cashPointTitle, double commission, IDbTransaction transaction)
            => new PayTask { PaymentClientId = client?.ID ?? -1, CalculationId = calculation?.ID ?? -1, AccountingDate = date, FilialId = filialId, SourceTypeId = sourceTypeId, Sum = calculation?.ToPaymentSum ?? 0, CategoryId = calculation?.CategoryId ?? 0 };
        public List<PayTask> GetPaymentsForObject(long objectId, BaseObjectTypes objectType, DateTime? from, DateTime? to, IDbTransaction transaction) => GetAll(transaction).Where(p => p.FirstSlaveObjectId == objectId || p.SecondSlaveObjectId == objectId).ToList();
        public List<PayTask> GetPaymentsForOperationsList(IEnumerable<long> operationIds, IDbTransaction transaction) => GetAll(transaction).Where(p => operationIds.Contains(p.PaymentOperationId)).ToList();
    }
}

namespace XL.Base.PaymentCategories
{
    public static class PaysStandartCategories
    {
        public const long DogovorBaseSummPay = 1, DogovorPercentPay = 2, DogovorDeposit = 3, ContractPrepayment = 4, ClientBalanceFlow = 5, ClientDiscount = 6;
    }

    public enum PaymentResultStates { NotApplicable, NotPayd, PartiallyPayd, Payd }

    public static partial class Config
    {
        public static long PaysCategoryDefaultServices { get; set; } = 101;
        public static long PaysCategoryAddServices { get; set; } = 102;
        public static long PaysCategoryClientsDeposit { get; set; } = 103;
        public static long PaysCategoryClientBonus { get; set; } = 104;
    }
}

namespace XL.Base.Sources
{
    public static class SourcesManager
    {
        public static XL.Base.Dogovors.SourceObject InnerSource { get; } = new XL.Base.Dogovors.SourceObject { Code = 1, Title = "Внутренний" };
        public static XL.Base.Dogovors.SourceObject KassaSource { get; } = new XL.Base.Dogovors.SourceObject { Code = 2, Title = "Касса" };
        public static List<XL.Base.Dogovors.SourceObject> Sources { get; } = new List<XL.Base.Dogovors.SourceObject> { InnerSource, KassaSource };
        public static XL.Base.Dogovors.SourceObject GetSourceByCode(long code) => Sources.FirstOrDefault(s => s.Code == code);
    }
}
