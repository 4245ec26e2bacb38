/*
 * Models a car rental contract on top of a generic contract item. Every field lives as a named
 * property on that item, and JSON-backed values are parsed lazily and cached in private fields.
 * The constructor snapshots the car, the dates, the computed rental state and the extra drivers.
 * Update compares those snapshots with the current values and then, inside
 * TransactionHelper.InTransaction, resyncs conflicting contracts, client contact persons, linked
 * tasks, acts, car state and car statistics. The rental state is derived from the base State plus
 * the handover (out) and return (in) act snapshots. AcceptAct and CancelActAndSave move actual
 * dates, mileage and branches between acts and contract, and SetCustomFields copies derived
 * figures into stored "St" properties.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Text;
using A2.Exceptions;
using A2.Libs;
using Atis.Aquilon2.Core;
using Atis.KORM;
using BD.Fields;
using Newtonsoft.Json;
using XL.Base.AddServices;
using XL.Base.Acts;
using XL.Base.Auto;
using XL.Base.AutoAccident.New;
using XL.Base.BusinessTasks;
using XL.Base.Calculations;
using XL.Base.Classes;
using XL.Base.Clients;
using XL.Base.Common;
using XL.Base.Common.BaseObjects;
using XL.Base.Common.BaseObjects.Contracts;
using XL.Base.Common.BaseObjects.CustomProperties;
using XL.Base.Common.Core;
using XL.Base.Common.CoreLink;
using XL.Base.Common.Transactions;
using XL.Base.Common.Utils;
using XL.Base.Common.Utils.Exceptions;
using XL.Base.Common.Utils.Json;
using XL.Base.Contracts;
using XL.Base.Dictionaries;
using XL.Base.Dogovors;
using XL.Base.Events;
using XL.Base.Filials;
using XL.Base.HistoryLogs;
using XL.Base.Integration;
using XL.Base.Modules.Configs.VehicleFines;
using XL.Base.Money;
using XL.Base.Operations;
using XL.Base.PaymentCategories;
using XL.Base.Requests;
using XL.Base.Requests.RequestStateLog;
using XL.Base.Services.VehicleFinesServices;
using XL.Base.Tarifs;
using XL.Base.Users;
using XL.Base.UserLogs;
using XL.Base.Utils;
using XL.Base.VehicleFines;
using XL.Base.SMS;
using XL.Base.Payments;
using XL.Base.Security;
using XL.Base.WPF.Utils.Annotations;
using MELVANOR.Common.Acts;
using MELVANOR.Common.Auto;
using MELVANOR.Common.Fines;
using MELVANOR.Common.Tarifs;
using MELVANOR.Common.Money;
using MELVANOR.Common.AutoStatistics;
using MELVANOR.Common.IntegrationApi.V100.Contracts;

namespace MELVANOR.Common.Contracts.Base
{
    /// <summary>
    /// Derived contract types inherit the act handling, conflict tracking and Update pipeline
    /// below; several members are virtual so that they can adjust act syncing, acceptance and
    /// overdue time.
    /// </summary>
    public abstract class BaseXPContract : BaseDogovor
    {
		/// <summary>
		/// Alias of the stored long property that XPContractType casts to XPContractBaseTypes.
		/// </summary>
		public const string XPContractBaseTypeMnemonic = "XPContractBaseType";

        #region Fields private

        /// <summary>
        /// Cache for ContractOtherFields, filled on the first read and then returned as is;
        /// SetOtherOtherFields changes only the stored string, not this field.
        /// </summary>
        private XPContractOtherFields _contractOtherFields;
        /// <summary>
        /// Property alias used by the ExpectedClientAction getter and setter, by SetCustomFields
        /// and by ExpectedClientActionChanged.
        /// </summary>
        public const string EXPECTED_CLIENT_ACTION_ALIAS = "ExpectedClientAction";
        
        /// <summary>
        /// Cache for ExpectedClientAction; while the stored string is empty it stays null and the
        /// getter re-reads the property on every call.
        /// </summary>
        private SimpleEvent _expectedClientAction;
        /// <summary>
        /// Cache for OpenedInfo; the setter assigns only this field, and SetCustomFields is what
        /// writes it back to the item.
        /// </summary>
        private OpenedInfo _openedInfo;

        /// <summary>
        /// Cache for AutoInfo, dropped by the AutoId setter whenever the id actually changes.
        /// </summary>
        private XPAuto _autoInfo;
        /// <summary>
        /// Cache for Tarif, dropped only by the TarifId setter.
        /// </summary>
        private TarifInfo _tarif;
        /// <summary>
        /// Cache of the handover act snapshot; the OutActInfo setter updates both this field and
        /// the stored JSON.
        /// </summary>
        private XPActJsonInfo _outActInfo;
        /// <summary>
        /// Cache of the return act snapshot, kept in step with the stored JSON by the InActInfo
        /// setter.
        /// </summary>
        private XPActJsonInfo _inActInfo;

        #endregion
        
        /// <summary>
        /// Car id as of construction; Update compares it with AutoId to detect a car change and
        /// resets it at the end of a successful update.
        /// </summary>
        protected long OldAutoId { get; set; }
        protected string OldAutoTitle { get; set; }
        /// <summary>
        /// Start date as of construction, used by Update to rebuild statistics for the old period;
        /// Update never refreshes it.
        /// </summary>
        protected DateTime OldDateTimeFrom { get; set; }
        protected DateTime OldDateTimeTo { get; set; }
        /// <summary>
        /// Computed rental state as of construction; StateChanged compares against it,
        /// UpdateCurrentAct uses it to detect reopening after Terminated, and Update refreshes it
        /// when it finishes.
        /// </summary>
        protected XPContractStates OldProkatState { get; set; }

        /// <summary>
        /// Backing list for AddDrivers; null means "not read yet", so the getter parses the stored
        /// JSON.
        /// </summary>
        protected List<ShortClientInfo> _addDrivers;
        
        /// <summary>
        /// Driver list captured in the constructor. Reading AddDrivers there caches the same list
        /// object in _addDrivers, so Update only sees new drivers when the list is replaced through
        /// the AddDrivers setter, not when it is changed in place.
        /// </summary>
        private List<ShortClientInfo> OldAddDrivers { get; set; }

        /// <summary>
        /// Every snapshot is read through property getters that need the item loaded by base(item),
        /// so these assignments must stay after the base constructor call.
        /// </summary>
        protected BaseXPContract(Item item)
            : base(item)
        {
            OldAutoId = AutoId;
            OldAutoTitle = AutoTitle;
            OldDateTimeFrom = DateTimeFrom;
            OldDateTimeTo = DateTimeTo;
            OldProkatState = ProkatContractState;

            OldAddDrivers = AddDrivers;
        }

        #region ContractOtherFields

        /// <summary>
        /// Прочие поля договора
        /// </summary>
        public XPContractOtherFields ContractOtherFields
        {
            // Parses the stored JSON once: an empty string gives a default object, and a string
            // that does not yield the type throws instead of caching null.
            get
            {
                if (_contractOtherFields == null)
                {
                    if (string.IsNullOrEmpty(ContractOtherFieldsString))
                    {
                        _contractOtherFields = new XPContractOtherFields();
                    }
                    else
                    {
                        _contractOtherFields = JsonConvert.DeserializeObject(ContractOtherFieldsString, typeof(XPContractOtherFields), XL.Base.Config.JsonDateFormatSettings) as XPContractOtherFields;
                        if (_contractOtherFields == null)
                        {
                            throw new Exception("не удалось десериализовать поле ContractOtherFields");
                        }
                    }
                }
                return _contractOtherFields;
            }
        }

        /// <summary>
        /// Serializes with the same date settings the getter uses; a null argument stores an empty
        /// string, so a freshly loaded instance reads back a default object.
        /// </summary>
        public void SetOtherOtherFields(XPContractOtherFields otherFields)
        {
            var json = "";
            if (otherFields != null)
            {
                json = JsonConvert.SerializeObject(otherFields, XL.Base.Config.JsonDateFormatSettings);
            }
            ContractOtherFieldsString = json;
        }

        #endregion

        #region Залог

        /// <summary>
        /// Number of months for rent-with-buy contracts, a plain stored long.
        /// </summary>
        public long RentWithBuyCountMonth
        {
            get { return GetLongPropertyValue("RentWithBuyCountMonth"); }
            set { SetProperty("RentWithBuyCountMonth", value); }
        }

        /// <summary>
        /// Total rent-with-buy sum, a plain stored decimal.
        /// </summary>
        public decimal RentWithBuyTotalContractSum
        {
            get { return GetDecimalPropertyValue("RentWithBuyTotalContractSum"); }
            set { SetProperty("RentWithBuyTotalContractSum", value); }
        }

        #endregion

        /// <summary>
        /// The base start date follows DateTimeFrom, which AcceptAct overwrites with the actual
        /// handover time from the out act.
        /// </summary>
        public override DateTime StartContractDateTime => DateTimeFrom;

        /// <summary>
        /// Stored mileage limit, read and written as a plain long with no derivation here.
        /// </summary>
        public long ClosedMilleageLimit
        {
            get { return GetLongPropertyValue("ClosedMilleageLimit"); }
            set { SetProperty("ClosedMilleageLimit", value); }
        }

        /// <summary>
        /// Takes the last extension operation through GetLastExtendOperation. When that operation
        /// carries AdditionalInfo JSON, its OpenedInfo is returned (null if it is not that type);
        /// otherwise, and when there is no extension, the contract's own OpenedInfo is returned.
        /// </summary>
        public OpenedInfo GetLastOpenedInfo(List<Operation> operations, IDbTransaction transaction = null)
        {
            var info = (OpenedInfo)null;
            var op = GetLastExtendOperation(operations, true, transaction);

            if (op != null)
            {
                if (!string.IsNullOrEmpty(op.AdditionalInfo))
                {
                    info = JsonConvert.DeserializeObject(op.AdditionalInfo, typeof(OpenedInfo), XL.Base.Config.JsonDateFormatSettings) as OpenedInfo;
                }
                else
                {
                    info = OpenedInfo;
                }
            }
            else
            {
                info = OpenedInfo;
            }

            return info;
        }

        /// <summary>
        /// Collects the opening info plus the info of every extension operation and picks the one
        /// with the longest span. Example: opened for 3 days and extended by 5 days returns the
        /// extension's info. On equal spans the stable sort keeps OpenedInfo first.
        /// </summary>
        public OpenedInfo GetLongestOpenedInfo(List<Operation> operations)
        {
            var longest = new List<OpenedInfo>();
            longest.Add(OpenedInfo);

            foreach (var op in operations.Where(x=>x.OperationType == OperationTypes.ProkatExtendDogovor))
            {
                if (!string.IsNullOrEmpty(op.AdditionalInfo))
                {
                    var info = JsonConvert.DeserializeObject(op.AdditionalInfo, typeof(OpenedInfo), XL.Base.Config.JsonDateFormatSettings) as OpenedInfo;
                    if (info != null)
                    {
                        longest.Add(info);
                    }
                }
            }

            return longest.OrderByDescending(x => x.DateTimeTo - x.DateTimeFrom).FirstOrDefault();
        }

        /// <summary>
        /// Casts the stored long under XPContractBaseTypeMnemonic, so an unset property maps to
        /// whatever enum member has that underlying value.
        /// </summary>
        public XPContractBaseTypes XPContractType
        {
            get { return (XPContractBaseTypes)GetLongPropertyValue(XPContractBaseTypeMnemonic); }
        }

        #region Baseobject

        /// <summary>
        /// Builds the balance summary from stored "St" values and the stored custom state, so it
        /// shows the figures as of the last save rather than recomputing them.
        /// </summary>
        public override ContractBalanceInfo GetContractBalanceInfo()
        {
            var info = new ContractBalanceInfo
            {
                ContractId = ItemID,
                ContractDate = DateTimeFrom,
                ContractState = State,
                ContractCustomState = (long)ProkatContractState,
                ContractStringState = StateStringSt,
                OperationBalanceSum = OperationBalanceSumSt,
                TotalBalanceSum = TotalBalanceSumSt,
                Title = AutoTitle
            };

            return info;
        }

        /// <summary>
        /// Exposes the car as a proxy object only when a car is set; an AutoId of zero or less
        /// yields null.
        /// </summary>
        public override IBaseObject BaseObjectSlave1
        {
            get
            {
                if (AutoId > 0)
                {
                    return new BaseObjectProxy(AutoId, BaseObjectTypes.AutoCatalog, AutoTitle);
                }
                return null;
            }
        }

        /// <summary>
        /// Returns AutoId directly, so it can be zero while BaseObjectSlave1 is null.
        /// </summary>
        public override long BaseObjectSlave1_Id => AutoId;

        #endregion

        /// <summary>
        /// True for contracts that are at least client-identified, not PrepareFailed, and whose
        /// stored state is still below TransferToClient, i.e. the car has not been handed over. It
        /// uses the stored ProkatContractStateSt and relies on the numeric order of both enums.
        /// </summary>
        public bool IsReserve => State >= DogovorState.ClientIdentifyed && State != DogovorState.PrepareFailed && ProkatContractStateSt < XPContractStates.TransferToClient;

        /// <summary>
        /// Lazily deserializes the stored event; the setter updates the cache and writes its
        /// serialized form, or an empty string for null.
        /// </summary>
        public SimpleEvent ExpectedClientAction
        {
            get
            {
                if (_expectedClientAction == null)
                {
                    var jsonStr = GetStringPropertyValue(EXPECTED_CLIENT_ACTION_ALIAS);
                    if (!string.IsNullOrEmpty(jsonStr))
                    {
                        _expectedClientAction = jsonStr.Deserialize<SimpleEvent>();
                    }
                }

                return _expectedClientAction;
            }
            set
            {
                _expectedClientAction = value;
                SetProperty(EXPECTED_CLIENT_ACTION_ALIAS, _expectedClientAction != null ? _expectedClientAction.Serialize() : "");
            }
        }
       

        /// <summary>
        /// Заголовок автомобиля
        /// </summary>
        public string AutoTitle
        {
            // The car title is the underlying item's Title; without an item the getter returns ""
            // and the setter does nothing.
            get { return DBItem?.Title ?? ""; }
            set
            {
                if (DBItem == null)
                {
                    return;
                }
                DBItem.Title = value;
            }
        }

        /// <summary>
        /// Свойства открытия договора
        /// </summary>
        public OpenedInfo OpenedInfo
        {
            // Restores the opening snapshot from OPENED_INFO_CODE on first access; a value
            // assigned through the setter is persisted only when SetCustomFields runs.
            get
            {
                if (_openedInfo == null)
                {
                    var value = GetStringPropertyValue(ContractCodes.OPENED_INFO_CODE);
                    _openedInfo = OpenedInfo.RestoreObject(value);
                }

                return _openedInfo;
            }
            set { _openedInfo = value; }
        }
        
        /// <summary>
        /// Undoes the last operation of the given type by restoring state from prevData, the
        /// serialized state saved with that operation; the balance is recomputed afterwards in
        /// every case that does not throw. Opening can never be rolled back here. Extension
        /// rollback is refused once the car is back. Operation types not listed only trigger the
        /// balance recalculation.
        /// </summary>
        public override void RollBackLastState([NotNull]IDbTransaction transaction, DogovorState prevState, string prevData, OperationTypes operationType)
        {
            if (transaction == null)
            {
                throw new ArgumentNullException("transaction");
            }

            switch (operationType)
            {
                case OperationTypes.OpenContract:
                throw new Exception("операция открытия не может быть отменена в общем порядке, воспользуейтесь функциональностью расторжения договора");
                
                case OperationTypes.ProkatExtendDogovor:
                    // Compares the stored custom state, so it reflects the last save, not a
                    // freshly computed state.
                    if (ContractCustomState >= (long)XPContractStates.ReturnedFromClient)
                    {
                        throw new Exception("операцию продления нельзя отменить, т.к. автомобиль уже возвращен клиентом");
                    }

                    // When prevData does not yield a state object, nothing but the balance is
                    // restored.
                    var currentState = XPContractOperationState.RestoreObject(prevData);
                    if (currentState != null)
                    {
                        OpenedServicesList = currentState.AddServices;

                        // If a return act exists and is not filled, the state and both end dates
                        // are restored and the unfilled return act is moved. If there is no return
                        // act snapshot, the start date is restored too. If the return act is
                        // already filled, only the services list is restored.
                        if (InActInfo != null)
                        {
                            if (InActInfo.State != ActStates.Filled)
                            {
                                State = prevState;
                                
                                // The chained assignment gives the actual end and the planned end
                                // the same restored value.
                                DateTimeTo = ContractDateTimeTo = currentState.DogovorTimeTo;

                                var inact = GetInAct(transaction);
                                // Only a return act that is still AssignedNew gets its planned
                                // time moved back; its saved JSON then replaces the cached
                                // snapshot.
                                if (inact != null && inact.ActState == ActStates.AssignedNew)
                                {
                                    inact.PlannedTime = DateTimeTo;
                                    if (!inact.Update(transaction))
                                    {
                                        throw new Exception("ошибка обновления акта приемки");
                                    }
                                    InActInfo = inact.JsonInfo;
                                }
                            }
                        }
                        else
                        {
                            State = prevState;
                            DateTimeFrom = currentState.DogovorTimeFrom;
                            DateTimeTo = ContractDateTimeTo = currentState.DogovorTimeTo;
                        }
                    }
                break;

                // Reopening after closing also empties the list of services charged at closing.
                case OperationTypes.HireContractClosing:
                    State = prevState;
                    ClosedServicesList = new List<ServicePriceItem>();
                break;

                case OperationTypes.ProkatTerminateContract:
                    State = prevState;
                break;

                case OperationTypes.ProkatConvert:
                    State = prevState;
                    break;
            }

            RecalcCurrentBalance(transaction, refreshBaseInstance:false);
        }

        /// <summary>
        /// For this contract family the closed date is always the minimum system date;
        /// FactClosedDate carries the real value.
        /// </summary>
        public override DateTime ClosedDate => DateTime2.MinSystemDate;

        public override DogovorFamily Family => DogovorFamily.Prokat;

        #region автомобиль

        /// <summary>
        /// id авто
        /// </summary>
        public long AutoId
        {
            // Reads the car id property under AUTO_CODE.
            get
            {
                return GetLongPropertyValue(ContractCodes.AUTO_CODE);
            }

            // Setting the same id returns early, so the cached AutoInfo survives; a different id
            // drops the cache before storing the value.
            set
            {
                if (AutoId == value)
                {
                    return;
                }

                _autoInfo = null;
                SetProperty(ContractCodes.AUTO_CODE, value);
            }
        }

        /// <summary>
        /// Код модели
        /// </summary>
        public string AutoCode1
        {
            get { return GetStringPropertyValue("AutoCode1"); }
            set { SetProperty("AutoCode1", value); }
        }

        /// <summary>
        /// Код поколения
        /// </summary>
        public string AutoCode2
        {
            get { return GetStringPropertyValue("AutoCode2"); }
            set { SetProperty("AutoCode2", value); }
        }

        /// <summary>
        /// Автомобиль
        /// </summary>
        public XPAuto AutoInfo
        {
            // Loads the car without a transaction on first use. A missing car leaves the cache
            // null, so the next read tries again.
            get
            {
                if (_autoInfo == null && AutoId > 0)
                {
                    _autoInfo = GetAuto(null);
                }
                return _autoInfo;
            }
        }
        /// <summary>
        /// Loads a fresh copy of the car on every call, optionally within a transaction. The cast
        /// gives null if the loaded vehicle is not an XPAuto, and the result is null when no car is
        /// set.
        /// </summary>
        public XPAuto GetAuto(IDbTransaction transaction = null)
        {
            if (AutoId > 0)
            {
                return new VehicleItemsFactory().GetById(AutoId, transaction) as XPAuto;
            }
            return null;
        }

        #endregion

        #region Время договора

        /// <summary>
        /// Дата время заключения договора
        /// </summary>
        public DateTime DateTimeFrom
        {
            get { return GetDateTimePropertyValue("DateTimeFrom"); }
            set { SetProperty("DateTimeFrom", value); }
        }

        /// <summary>
        /// Является ли договор лимитированным по пробегу договором
        /// </summary>
        public bool IsLimitByDistanceContract
        {
            // A contract is mileage-limited only when its tariff type is LimitByDistance and none
            // of the services selected at opening has the unlimited-mileage code. Example: such a
            // tariff plus that service returns false. With no tariff the result is false.
            get
            {
                // На данный момент лимит по пробегу определяется только типом тарифа
                if (Tarif != null)
                {
                    if (Tarif.TarifType == TarifTypes.LimitByDistance)
                    {
                        var iCount = OpenedServicesList.Count(x => x.Code == "settings_addservices_UnlimMilleage");
                        return (iCount == 0);
                    }

                    // Простой случай
                    return false;
                }

                // если тариф не установлен
                return false;

            }
        }
        /// <summary>
        /// Вычисляет фактически доступный договору лимит по пробегу
        /// </summary>
        /// <returns></returns>
        public long CalculateLimitMilleage()
        {
            // Runs the rent calculator with the opening services and the current start and planned
            // end, and returns its mileage limit. Because DateTimeFrom and ContractDateTimeTo are
            // used, handover shifts and extensions change the limit. Contracts without a mileage
            // limit get 0.
            var limit = 0L;

            if (IsLimitByDistanceContract)
            {
                var info = new CreateRentContractInfo();
                info.OpenedDate = DateTimeFrom;
                info.DateFrom = DateTimeFrom;
                info.TransferCountDays = OpenedInfo.TransferCountDays;
                info.DateTo = ContractDateTimeTo;
                info.Tarif = Tarif;
                info.AddServices = OpenedInfo.AddServicesList;

                // The calculator receives an empty list instead of null when no opening services
                // were stored.
                if (info.AddServices == null)
                {
                    info.AddServices = new List<ServicePriceItem>();
                }

                var summs = RentCalculator.Calculate(info);

                limit = summs.MilleageLimit;
            }

            return limit;
        }

        /// <summary>
        /// Planned end of the contract, as opposed to DateTimeTo, which AcceptAct sets to the
        /// actual return time. When the planned end is unset (minimum system date), the getter
        /// falls back to DateTimeTo.
        /// </summary>
        public DateTime ContractDateTimeTo
        {
            get
            {
                var date = GetDateTimePropertyValue("ContractDateTimeTo");
                if (date == DateTime2.MinSystemDate)
                {
                    date = DateTimeTo;
                }
                return date;
            }
            set { SetProperty("ContractDateTimeTo", value); }
        }

        /// <summary>
        /// Дата время фактический окончания прокатного договора
        /// </summary>
        public DateTime DateTimeTo
        {
            get { return GetDateTimePropertyValue("DateTimeTo"); }
            set { SetProperty("DateTimeTo", value); }
        }

        /// <summary>
        /// Colon-separated ids of overlapping contracts, for example "12:40".
        /// </summary>
        private string ConflictedContractsString
        {
            get { return GetStringPropertyValue("ConflictedContractsString"); }
            set { SetProperty("ConflictedContractsString", value); }
        }

        /// <summary>
        /// Each read parses a new list from the string, so changing the returned list changes
        /// nothing stored; the setter removes duplicates and joins with ':', and an empty sequence
        /// stores an empty string.
        /// </summary>
        public IEnumerable<long> ConflictedIds
        {
            get
            {
                if (!string.IsNullOrEmpty(ConflictedContractsString))
                {
                    return ConflictedContractsString.Split(new[] { ':' }).Select(str => str.GetLong()).ToList();
                }

                return new List<long>();
            }
            set
            {
                var str = string.Join(":", value.Distinct());
                ConflictedContractsString = str;
            }
        }

        /// <summary>
        /// Adds the id only if it is not listed yet, and writes the string only in that case.
        /// </summary>
        public void AddConfictedContract(long id)
        {
            var list = ConflictedIds.ToList();
            if(!list.Contains(id))
            {
                list.Add(id);
                ConflictedIds = list;
            }
        }

        /// <summary>
        /// Removes the first occurrence of the id and always rewrites the string, even when the id
        /// was not present.
        /// </summary>
        public void RemoveConflictedContract(long id)
        {
            var list = ConflictedIds.ToList();
            list.Remove(id);
            ConflictedIds = list;
        }

        /// <summary>
        /// Id менеджера для которого создан резерв
        /// </summary>
        public long ReservedUserId
        {
            // Stored id of the user the reservation was made for.
            get { return GetLongPropertyValue(ContractCodes.RESERVE_USER_ID); }
            set { SetProperty(ContractCodes.RESERVE_USER_ID, value); }
        }

        /// <summary>
        /// Дата до которой заранее оплачен прокат
        /// </summary>
        public DateTime PaymentToDate
        {
            // Prepaid-until date; CountDaysForPayment treats the minimum system date as "not set".
            get { return GetDateTimePropertyValue("PaymentToDate"); }
            set { SetProperty("PaymentToDate", value); }
        }

        /// <summary>
        /// Период действия договора
        /// </summary>
        public TimeSpan ContractPeriod
        {
            // Planned length from DateTimeFrom to ContractDateTimeTo. It is zero when no opening
            // snapshot can be restored.
            get
            {
                if (OpenedInfo == null)
                {
                    return new TimeSpan();
                }
                
                return ContractDateTimeTo - DateTimeFrom;
            }
        }

        public string ContractPeriodString => CommonTools.GetTimeIntervalString(ContractPeriod);

        /// <summary>
        /// Количество дней оплаты вперед
        /// </summary>
        public int CountDaysForPayment
        {
            // Counts days from the prepaid-until date, or from the start when nothing is prepaid,
            // to the actual end using DateTools.GetStrictDaysBeetwenDates. Example: with no
            // prepayment, it counts from DateTimeFrom to DateTimeTo. If both dates are unset, the
            // count stays 0.
            get
            {
                var count = 0;
                var paymentToDate = PaymentToDate;
                if (paymentToDate == DateTime2.MinSystemDate)
                {
                    paymentToDate = DateTimeFrom;
                }


                if (paymentToDate > DateTime2.MinSystemDate)
                {
                    count = DateTools.GetStrictDaysBeetwenDates(paymentToDate, DateTimeTo);
                }

                return count;
            }
        }

        #endregion

        #region тарифApp

        /// <summary>
        /// id тарифа на контракт
        /// </summary>
        public long TarifId
        {
            // Setting the id always drops the cached tariff, even when the value is unchanged.
            get { return GetLongPropertyValue(ContractCodes.TARIF_CODE); }
            set
            {
                SetProperty(ContractCodes.TARIF_CODE, value);
                _tarif = null;
            }
        }

        /// <summary>
        /// Дневная плата
        /// </summary>
        public double DaylyPayment
        {
            // Daily payment stored under a numeric property id rather than an alias.
            get { return GetDoublePropertyValue(142L); }
            set { SetProperty(142L, value); }
        }

        /// <summary>
        /// Prefers the serialized tariff snapshot in TarifString; only when that is empty does it
        /// load the current tariff by TarifId. Changing TarifString does not drop a cached tariff,
        /// only the TarifId setter does.
        /// </summary>
        public TarifInfo Tarif
        {
            get
            {
                if (_tarif == null)
                {
                    if(!string.IsNullOrEmpty(TarifString))
                    {
                        var dto = (TarifDto)JsonConvert.DeserializeObject(TarifString, typeof(TarifDto), XL.Base.Config.JsonDateFormatSettings);
                        // The snapshot is wrapped in a TarifInfo built without an underlying item,
                        // with the DTO attached afterwards.
                        _tarif = new TarifInfo(null);
                        _tarif.TarifDto = dto;
                    }
                    else if (TarifId > 0)
                    {
                        _tarif = (TarifInfo)TarifsFactory.GetTarif(TarifId);
                    }
                }
                return _tarif;
            }
        }

        /// <summary>
        /// Кэшированное состояние тарифа
        /// </summary>
        public string TarifString
        {
            get { return GetStringPropertyValue("TarifString"); }
            set { SetProperty("TarifString", value); }
        }

        #endregion

        #region залог

        /// <summary>
        /// Рассчитанная сумма щтрафов ГИБДД
        /// </summary>
        public decimal FinesGBDDCalculatedSumSt
        {
            // Calculated total of traffic police fines, a plain stored decimal.
            get { return GetDecimalPropertyValue("FinesGBDDCalculatedSumSt"); }
            set { SetProperty("FinesGBDDCalculatedSumSt", value); }
        }

        /// <summary>
        /// Сальдо по штрафам ГИБДД
        /// </summary>
        public decimal FinesGBDDBalanceSt
        {
            // FinesBalanceChanged watches this property, and a change here makes Update refresh
            // the car state when the car's current contract is this one.
            get { return GetDecimalPropertyValue("FinesGBDDBalanceSt"); }
            set { SetProperty("FinesGBDDBalanceSt", value); }
        }
        #endregion

        #region Баланс

        /// <summary>
        /// Предполагаемая дата образования первого долга
        /// </summary>
        public DateTime FirstDebtDateSt
        {
            // Stored estimate of the date the first debt appears.
            get { return GetDateTimePropertyValue("FirstDebtDateSt"); }
            set { SetProperty("FirstDebtDateSt", value); }
        }

        /// <summary>
        /// Сумма по прокату
        /// </summary>
        public double RentSummSt
        {
            // The stored rent total; RecalcRequestInfo subtracts RentBalanceSt from it to get the
            // paid rent.
            get { return GetDoublePropertyValue("RentSummSt"); }
            set { SetProperty("RentSummSt", value); }
        }

        /// <summary>
        /// Сальдо по прокату
        /// </summary>
        public double RentBalanceSt
        {
            get { return GetDoublePropertyValue("RentBalanceSt"); }
            set { SetProperty("RentBalanceSt", value); }
        }

        /// <summary>
        /// Сумма по доп услугам
        /// </summary>
        public double AddServicesSumSt
        {
            get { return GetDoublePropertyValue("AddServicesSumSt"); }
            set { SetProperty("AddServicesSumSt", value); }
        }

        /// <summary>
        /// Сальдо по доп услугам
        /// </summary>
        public double AddServicesBalanceSt
        {
            // The stored extra-services balance, subtracted from AddServicesSumSt in
            // RecalcRequestInfo.
            get { return GetDoublePropertyValue("AddServicesBalanceSt"); }
            set { SetProperty("AddServicesBalanceSt", value); }
        }
        /// <summary>
        /// Всего по окончательным платежам
        /// </summary>
        public double OtherSumSt
        {
            // Stored total of final payments.
            get { return GetDoublePropertyValue("OtherSumSt"); }
            set { SetProperty("OtherSumSt", value); }
        }

        /// <summary>
        /// Сальдо по окончательным платежам
        /// </summary>
        public double OtherBalanceSt
        {
            get { return GetDoublePropertyValue("OtherBalanceSt"); }
            set { SetProperty("OtherBalanceSt", value); }
        }

        #endregion

        /// <summary>
        /// Copies derived values into stored properties before the base save path persists the
        /// item, so lists and filters can read them without recomputing. The opening snapshot is
        /// written only when one exists. The expected action is written, or cleared to "" when
        /// absent. The computed rental state is copied into ContractCustomState, which backs
        /// ProkatContractStateSt and IsReserve.
        /// </summary>
        protected override void SetCustomFields([NotNull] IDbTransaction transaction)
        {
            if (transaction == null)
            {
                throw new ArgumentNullException("transaction");
            }

            base.SetCustomFields(transaction);

            if (OpenedInfo != null)
            {
                SetProperty(ContractCodes.OPENED_INFO_CODE, JsonConvert.SerializeObject(OpenedInfo, XL.Base.Config.JsonDateFormatSettings));
            }

            if (ExpectedClientAction != null)
            {
                SetProperty(EXPECTED_CLIENT_ACTION_ALIAS, JsonConvert.SerializeObject(ExpectedClientAction));
            }
            else
            {
                SetProperty(EXPECTED_CLIENT_ACTION_ALIAS, "");
            }

            ContractCustomState = (long)ProkatContractState;

            // Actual usage time and days are frozen only once the car is back; earlier saves keep
            // the previous stored values.
            if (ProkatContractState >= XPContractStates.ReturnedFromClient)
            {
                ContractFactUsedTimeTicksSt = ContractFactUsedTime.Ticks;
                CountFactUsedDaysSt = CountFactUsedDays;
            }

            // CountUsedDaysSt holds the ticks of DateTimeTo minus DateTimeFrom, not a day count.
            CountUsedDaysSt = (DateTimeTo - DateTimeFrom).Ticks;
            MilleageSt = Milleage;
            AvverageMilleageSt = AvverageMilleage;

            // Picks the delivery task with the earliest deadline, where tasks without a deadline
            // sort as the maximum date. With no delivery task the stored value is the minimum
            // date; with only tasks lacking deadlines it is the maximum date.
            var deliveryTask = TasksInfo
                .Where(t => AutoHelper.GetDeliveryTaskCodes().Contains(t.TaskItemCode))
                .OrderBy(t => t.MinDeadline ?? DateTime2.MaxSystemDate)
                .FirstOrDefault();

            MinAutoTaskDeadline = deliveryTask != null
                ? deliveryTask.MinDeadline ?? DateTime2.MaxSystemDate
                : DateTime2.MinSystemDate;

            // A zero deposit balance stores the maximum date, meaning nothing to return. Otherwise
            // the date is the actual end plus ReturnDepositDaysCount days. Example: end on the
            // 10th with a 14-day setting gives the 24th.
            ReturnDepositDateTime = Math.Abs(DepositBalanceSt) < double.Epsilon
                ? DateTime2.MaxSystemDate
                : DateTimeTo.AddDays(ReturnDepositDaysCount);
        }

        /// <summary>
        /// Stored under a lower-case alias; SetCustomFields computes it from delivery tasks.
        /// </summary>
        public DateTime MinAutoTaskDeadline
        {
            get { return GetDateTimePropertyValue("minAutoTaskDeadline"); }
            set { SetProperty("minAutoTaskDeadline", value); }
        }

        /// <summary>
        /// Returns an empty string when no stored mileage exists; otherwise the formatted total,
        /// followed by " / " and the formatted daily average when that is positive.
        /// </summary>
        public string GetMilleageStString()
        {
            var result = "";
            if (MilleageSt > 0)
            {
                result = CommonTools.FormatSumm(MilleageSt, null);
                if (AvverageMilleageSt > 0)
                {
                    result = result + " / " + CommonTools.FormatSumm(AvverageMilleageSt, null);
                }
            }
            return result;
        }

        #region пробег и продолжительность

        /// <summary>
        /// Integer division of the driven distance by the actual usage days. Example: 1000 km over
        /// 3 days gives 333. It is 0 when fewer than one day is counted.
        /// </summary>
        public long AvverageMilleage
        {
            get
            {
                if (CountFactUsedDays > 0)
                {
                    return Milleage / CountFactUsedDays;
                }
                return 0;
            }
        }

        public long AvverageMilleageSt
        {
            get { return GetLongPropertyValue("AvverageMilleageSt"); }
            set { SetProperty("AvverageMilleageSt", value); }
        }

        /// <summary>
        /// Distance is 0 until an end mileage is recorded; after that it is end minus begin.
        /// Example: 52 300 - 52 000 = 300.
        /// </summary>
        public long Milleage
        {
            get
            {
                if (EndMilleage <= 0 )
                {
                    return 0;
                }
                else
                {
                    return (EndMilleage - BeginMilleage);
                }
            }
        }
        
        public long MilleageSt
        {
            get { return GetLongPropertyValue("MilleageSt"); }
            set { SetProperty("MilleageSt", value); }
        }

        /// <summary>
        /// Лимит по пробегу в закрытом договоре
        /// </summary>
        public long LiabilityLimit
        {
            // Stored mileage limit for a closed contract.
            get { return GetLongPropertyValue("LiabilityLimit"); }
            set { SetProperty("LiabilityLimit", value); }
        }

        /// <summary>
        /// AcceptAct sets this from the handover act's odometer reading.
        /// </summary>
        public long BeginMilleage
        {
            get { return GetLongPropertyValue(ContractCodes.PROPERTY_BEGIN_MILLEAGE); }
            set { SetProperty(ContractCodes.PROPERTY_BEGIN_MILLEAGE, value); }
        }

        /// <summary>
        /// Set from the return act, or from a maintenance act, by AcceptAct.
        /// </summary>
        public long EndMilleage
        {
            get { return GetLongPropertyValue(ContractCodes.PROPERTY_END_MILLEAGE); }
            set { SetProperty(ContractCodes.PROPERTY_END_MILLEAGE, value); }
        }
        
        /// <summary>
        /// Фактическое время использования
        /// </summary>
        public TimeSpan ContractFactUsedTime
        {
            // Difference between the client times of the return and handover act snapshots; zero
            // while either snapshot is missing.
            get
            {
                var time = TimeSpan.Zero;

                if (InActInfo != null && OutActInfo != null)
                {
                    time = InActInfo.ClientTime - OutActInfo.ClientTime;
                }

                return time;
            }
        }

        public long ContractFactUsedTimeTicksSt
        {
            get { return GetLongPropertyValue("ContractFactUsedTimeTicksSt"); }
            set { SetProperty("ContractFactUsedTimeTicksSt", value); }
        }

        /// <summary>
        /// Фактическое количество дней использования (в расчет идут сутки, которые отработал автомобиль в прокате - т.е. считаются неполные дни, частичное округление до целых)
        /// </summary>
        public int CountFactUsedDays
        {
            // Whole days plus one more when the remainder is over 13 hours. Example: 2 days 14 h
            // gives 3, while 2 days 13 h 59 min gives 2 because Hours is 13.
            get
            {
                var countFactUsedDays = ContractFactUsedTime.Days;
                if (ContractFactUsedTime.Hours > 0)
                {
                    if (ContractFactUsedTime.Hours > 13)
                    {
                        countFactUsedDays += 1;
                    }
                }

                return countFactUsedDays;
            }
        }

        /// <summary>
        /// Фактическое количество дней использования
        /// </summary>
        public int CountFactUsedDaysSt
        {
            // Convert.ToInt32 throws an OverflowException if the stored long does not fit in an
            // int.
            get { return Convert.ToInt32(GetLongPropertyValue("CountFactUsedDaysSt")); }
            set { SetProperty("CountFactUsedDaysSt", value); }
        }
        /// <summary>
        /// Holds ticks written by SetCustomFields, despite the day wording.
        /// </summary>
        public long CountUsedDaysSt
        {
            get { return GetLongPropertyValue("CountUsedDaysSt"); }
            set { SetProperty("CountUsedDaysSt", value); }
        }
        #endregion

        #region Advanced state

        /// <summary>
        /// Признак просроченого договора
        /// </summary>
        public bool IsOverdue
        {
            // For client-identified and later states, the contract is overdue when the return
            // time, or now if not returned yet, is after the planned end. A reservation is overdue
            // once its start time has passed. All other states return false.
            get
            {
                var overdue = false;

                if (State >= DogovorState.ClientIdentifyed)
                {
                    var dt = DateTime.Now;
                    if (InActInfo != null && InActInfo.ClientTime > DateTime2.MinSystemDate)
                    {
                        dt = InActInfo.ClientTime;
                    }

                    if (dt > ContractDateTimeTo)
                    {
                        overdue = true;
                    }
                }
                else if (State == DogovorState.Reserved)
                {
                    if (DateTimeFrom <= DateTime.Now)
                    {
                        overdue = true;
                    }
                    else
                    {
                        overdue = false;
                    }
                }

                return overdue;
            }
        }

        /// <summary>
        /// Время опоздания
        /// </summary>
        public virtual TimeSpan OverdueTime
        {
            // Mirrors IsOverdue. A reservation measures from its start to now; later states
            // measure from the planned end to the return time or now. Example: planned end 10:00
            // and returned 12:30 gives 2:30. When not overdue the result is zero.
            get
            {
                var time = new TimeSpan();

                if (IsOverdue)
                {
                    if (State == DogovorState.Reserved)
                    {
                        time = DateTime.Now - DateTimeFrom;
                    }
                    else
                    {
                        var dt = DateTime.Now;
                        if (InActInfo != null && InActInfo.ClientTime > DateTime2.MinSystemDate)
                        {
                            dt = InActInfo.ClientTime;
                        }
                    
                        time = dt - ContractDateTimeTo;
                    }
                }

                return time;
            }
        }

		/// <summary>
		/// The state as stored by the last SetCustomFields, so it can lag behind
		/// ProkatContractState until the next save.
		/// </summary>
		public XPContractStates ProkatContractStateSt
		{
		    get { return (XPContractStates)ContractCustomState; }
		}

        /// <summary>
        /// Состояние прокатного договора
        /// </summary>
        public XPContractStates ProkatContractState
        {
            // Derives the rental state from the base state and the act snapshots. Identified or
            // restored contracts map by the handover act: pending states mean ReadyToClient;
            // filled means TransferToClient, or ReturnedFromClient once the return act is filled
            // too; cancelled means CanceledClient. A missing act snapshot gives ErrorState. Act
            // states not listed, and other base states, leave None.
            get
            {
                var state = XPContractStates.None;

                if (State == DogovorState.Reserved)
                {
                    state = XPContractStates.Reserve;
                }
                else if (State == DogovorState.PrepareFailed)
                {
                    state = XPContractStates.Terminated;
                }
                else if (State == DogovorState.ClientIdentifyed || State == DogovorState.RestoredFromClosedState)
                {
                    if (OutActInfo != null)
                    {
                        switch (OutActInfo.State)
                        {
                            case ActStates.AssignedNew:
                            case ActStates.Downloaded:
                            case ActStates.AssignedToDriver:
                            case ActStates.RepairOut:
                            case ActStates.Diagnosering:
                                state = XPContractStates.ReadyToClient;
                                break;

                            case ActStates.Filled:
                                state = XPContractStates.TransferToClient;

                                if (InActInfo != null)
                                {
                                    if (InActInfo.State == ActStates.Filled)
                                    {
                                        state = XPContractStates.ReturnedFromClient;
                                    }
                                }
                                else
                                {
                                    state = XPContractStates.ErrorState;
                                }
                                break;

                            case ActStates.Cancelled:
                                state = XPContractStates.CanceledClient;
                                break;
                        }
                    }
                    else
                    {
                        state = XPContractStates.ErrorState;
                    }
                }
                else if (State == DogovorState.Deleted)
                {
                    state = XPContractStates.Closed;
                }

                return state;
            }
        }

        /// <summary>
        /// Appends the overdue interval to the base state text for handed-over and closed
        /// contracts. Returned contracts get a late, early or on-time suffix; the early case
        /// compares the actual end with the return act's client time.
        /// </summary>
        public override string DetailedStateString
        {
            get
            {
                var state = StateString;
                
                switch (ProkatContractState)
                {
                    case XPContractStates.TransferToClient:
                        if (IsOverdue)
                        {
                            state += ", опоздание " + CommonTools.GetTimeIntervalString(OverdueTime);
                        }
                        break;

                    case XPContractStates.ReturnedFromClient:
                        if (IsOverdue)
                        {
                            state += " с опозданием, " + CommonTools.GetTimeIntervalString(OverdueTime);
                        }
                        else
                        {
                            if (DateTimeTo > InActInfo.ClientTime)
                            {
                                state += " раньше, " + CommonTools.GetSmartTimeString(InActInfo.ClientTime);
                            }
                            else
                            {
                                state += " в срок";
                            }
                        }
                        break;

                    case XPContractStates.Closed:
                        if (IsOverdue)
                        {
                            state += ", опоздание " + CommonTools.GetTimeIntervalString(OverdueTime);
                        }
                        
                        break;
                }

                return state;
            }
        }

        /// <summary>
        /// Returns the cached snapshot or parses the stored JSON. An empty property leaves the
        /// cache null, so the next read parses again. The setter keeps the cache and the stored
        /// JSON in step, and stores "" for null.
        /// </summary>
        public XPActJsonInfo OutActInfo
        {
            get
            {
                if (_outActInfo != null)
                {
                    return _outActInfo;
                }

                var dataStr = GetStringPropertyValue(ContractCodes.OUT_ACT_PROPERTY_CODE);
                if (!string.IsNullOrEmpty(dataStr))
                {
                    _outActInfo = ClonnableJsonObject.RestoreObject(dataStr, typeof(XPActJsonInfo)) as XPActJsonInfo;
                }

                return _outActInfo;
            }
            set
            {
                _outActInfo = value;
                SetProperty(ContractCodes.OUT_ACT_PROPERTY_CODE, _outActInfo != null ? _outActInfo.Serialize(XL.Base.Config.JsonDateFormatSettings) : "");
            }
        }

        /// <summary>
        /// Same caching as OutActInfo, but for the return act stored under IN_ACT_PROPERTY_CODE.
        /// </summary>
        public XPActJsonInfo InActInfo
        {
            get
            {
                if (_inActInfo != null)
                {
                    return _inActInfo;
                }

                var dataStr = GetStringPropertyValue(ContractCodes.IN_ACT_PROPERTY_CODE);
                if (!string.IsNullOrEmpty(dataStr) )
                {
                    _inActInfo = ClonnableJsonObject.RestoreObject(GetStringPropertyValue(ContractCodes.IN_ACT_PROPERTY_CODE), typeof(XPActJsonInfo)) as XPActJsonInfo;
                }

                return _inActInfo;
            }
            set
            {
                _inActInfo = value;
                SetProperty(ContractCodes.IN_ACT_PROPERTY_CODE, _inActInfo != null ? _inActInfo.Serialize(XL.Base.Config.JsonDateFormatSettings) : "");
            }
        }

        /// <summary>
        /// Loads the full return act by the id in its snapshot, so InActInfo must not be null.
        /// </summary>
        public XPActInfo GetInAct(IDbTransaction tran = null)
        {
            return new XPActItemsFactory().GetById(InActInfo.ObjectId, tran); 
        }

        /// <summary>
        /// Loads the full handover act by the id in its snapshot; OutActInfo must not be null.
        /// </summary>
        public XPActInfo GetOutnAct(IDbTransaction tran = null)
        {
            return new XPActItemsFactory().GetById(OutActInfo.ObjectId, tran); 
        }

        /// <summary>
        /// Reads both snapshots, then loads the handover act and then the return act one after the
        /// other. Cancellation is checked between the steps and raises OperationCanceledException.
        /// The result is ordered (handover, return).
        /// </summary>
        public async Task<Tuple<XPActInfo, XPActInfo>> GetActsAsync(IDbTransaction tran,CancellationToken ct)
        {
            var info = await GetActsInfoAsync(ct);
            if (ct.IsCancellationRequested)
            {
                throw new OperationCanceledException();
            }
            var act1 = await Task.Run(async () =>
            {
                return await new XPActItemsFactory().GetByIdAsync(info.Item1.ObjectId, tran, ct);
            }, ct);
            if (ct.IsCancellationRequested)
            {
                throw new OperationCanceledException();
            }
            var act2 = await Task.Run(async () =>
            {
                return await new XPActItemsFactory().GetByIdAsync(info.Item2.ObjectId, tran, ct);
            }, ct);
            return new Tuple<XPActInfo, XPActInfo>(act1, act2);
        }

        /// <summary>
        /// Runs the two snapshot getters on the thread pool and returns them as (handover, return).
        /// </summary>
        public async Task<Tuple<XPActJsonInfo, XPActJsonInfo>> GetActsInfoAsync(CancellationToken ct)
        {
            return await Task.Run(() =>
             {
                 return new Tuple<XPActJsonInfo, XPActJsonInfo>(OutActInfo, InActInfo);
             }, ct);
        }

        /// <summary>
        /// Parses the stored JSON once. An empty property gives an empty list that is cached but
        /// not written back. JSON that fails to parse leaves null, so the next read tries again.
        /// Assigning null clears only the cache and leaves the stored value in place.
        /// </summary>
        public List<ShortClientInfo> AddDrivers
        {
            get
            {
                if (_addDrivers == null)
                {
                    var driversSrt = GetStringPropertyValue(ContractCodes.ADDITIONAL_DRIVERS);

                    if (!string.IsNullOrEmpty(driversSrt))
                    {
                        try
                        {
                            _addDrivers =
                                (List<ShortClientInfo>)
                                    JsonConvert.DeserializeObject(driversSrt, typeof(List<ShortClientInfo>),
                                        XL.Base.Config.JsonDateFormatSettings);
                        }
                        catch
                        {
                            _addDrivers = null;
                        }
                    }
                    else
                    {
                        _addDrivers = new List<ShortClientInfo>();
                    }
                }

                return _addDrivers;
            }
            set
            {
                _addDrivers = value;
                if (_addDrivers != null)
                {
                    SetProperty(
                        ContractCodes.ADDITIONAL_DRIVERS,
                        JsonConvert.SerializeObject(_addDrivers, XL.Base.Config.JsonDateFormatSettings));
                }
            }
        }

        /// <summary>
        /// Plain string address under DELIVERY_ADDRESS_CODE, marked obsolete; the JSON address
        /// below uses the "DeliveryAddress" alias.
        /// </summary>
        [Obsolete]
        public string DeliveryAddress
        {
            get { return GetStringPropertyValue(ContractCodes.DELIVERY_ADDRESS_CODE); }
            set { SetProperty(ContractCodes.DELIVERY_ADDRESS_CODE, value); }
        }

        /// <summary>
        /// Reads the alias property straight from the underlying item and returns "" when there is
        /// no item.
        /// </summary>
        private string DeliveryAddressString
        {
            get
            {
                var result = "";
                if (_item != null)
                {
                    result = _item.AliasProperties["DeliveryAddress"].StringValue;
                }
                return result;
            }
            set { SetProperty("DeliveryAddress", value); }
        }

        /// <summary>
        /// True only when the parsed address has non-blank display text.
        /// </summary>
        public bool DeliveryAddressExists => !string.IsNullOrWhiteSpace(DeliveryAddressValue?.DisplayAddress);

        /// <summary>
        /// Parses a new Address on every read and returns an empty Address when deserialization
        /// gives null. Changes to the returned object are kept only if it is assigned back;
        /// assigning null stores "".
        /// </summary>
        public Address DeliveryAddressValue
        {
            get
            {
                return JsonConvert.DeserializeObject<Address>(DeliveryAddressString) ?? (new Address());
            }
            set
            {
                DeliveryAddressString = value == null
                    ? ""
                    : JsonConvert.SerializeObject(value);
            }
        }

        /// <summary>
        /// Return-address JSON, read straight from the item's alias property just like
        /// DeliveryAddressString.
        /// </summary>
        private string ReturnAddressString
        {
            get
            {
                var result = "";
                if (_item != null)
                {
                    result = _item.AliasProperties["ReturnAddress"].StringValue;
                }
                return result;
            }
            set { SetProperty("ReturnAddress", value); }
        }

        public bool ReturnAddressExists => !string.IsNullOrWhiteSpace(ReturnAddressValue?.DisplayAddress);

        /// <summary>
        /// Works like DeliveryAddressValue: a new Address per read, an empty one when nothing
        /// parses, and "" stored for null.
        /// </summary>
        public Address ReturnAddressValue
        {
            get
            {
                return JsonConvert.DeserializeObject<Address>(ReturnAddressString) ?? (new Address());
            }
            set
            {
                ReturnAddressString = value == null 
                    ? "" 
                    : JsonConvert.SerializeObject(value);
            }
        }
        #endregion

        
        /// <summary>
        /// Uses the base closing date when one is set; otherwise the actual end once the car is
        /// back, else the minimum system date.
        /// </summary>
        public override DateTime FactClosedDate
        {
            get
            {
                var date = base.FactClosedDate;
                if (date == DateTime2.MinSystemDate)
                {
                    date = ProkatContractState >= XPContractStates.ReturnedFromClient ? DateTimeTo :DateTime2.MinSystemDate;
                }
                return date;
            }
        }

        /// <summary>
        /// The contract is editable only until the return act is filled.
        /// </summary>
        public bool AviableToChange => ProkatContractState < XPContractStates.ReturnedFromClient;

        public long TotalPaysSummSt
        {
            get { return GetLongPropertyValue("TotalPaysSummSt"); }
            set { SetProperty("TotalPaysSummSt", value); }
        }

        /// <summary>
        /// With a linked request, the request is relinked and its deal figures recomputed. Only
        /// when sum or profit changed, or the contract failed preparation, it is flagged for the
        /// integrations that are enabled ("1"), saved and logged. Without a request, Roistat
        /// receives an order whose amount is the paid part of rent and services.
        /// </summary>
        public void RecalcRequestInfo(IDbTransaction transaction, ClientInfo currentClient)
        {
            if (RequestId > 0)
            {
                var req = new RequestItemsFactory().GetById(RequestId, transaction);

                if (req != null)
                {
                    req.DogovorId = ItemID;
                    var oldSum = req.DealSum;
                    var oldProfit = req.DealProfit;
                    req.TrySetDealParams(transaction);

                    // Comparing against the values read before TrySetDealParams keeps an unchanged
                    // request from being rewritten and logged again.
                    if (req.DealSum != oldSum || req.DealProfit != oldProfit || (this.State == DogovorState.PrepareFailed))
                    {
                        if (XL.Base.Integration.Config.Modules_Roistat_Enabled == "1")
                        {
                            req.NeedUploadedToExternalSystem = true;
                        }

                        if (XL.Base.Integration.Config.Modules_YandexMetric_Enabled == "1")
                        {
                            req.NeedUploadedToExternalSystem2 = true;
                        }
                        if (!req.DBItem.Update(transaction))
                        {
                            throw new Exception("ошибка обновления связанной заявки");
                        }

                        if (currentClient == null)
                        {
                            currentClient = new ClientItemsFactory().GetById(ClientId, transaction);
                        }

                        new StateLogItemsFactory().AddStateLogItem(req.LastManagerId, "", req.ItemID,
                            req.WorkingState, req.CreationDate, ItemID, StringNumber, Convert.ToDouble(req.DealSum),
                            Convert.ToDouble(req.DealProfit), transaction);
                    }
                }
            }
            else
            {
                if (currentClient == null)
                {
                    currentClient = new ClientItemsFactory().GetById(ClientId, transaction);
                }

                // Paid amount = (services total - services balance) + (rent total - rent balance).
                // Example: rent 10 000 with 2 000 unpaid and services 1 000 fully paid gives 9
                // 000.
                var maxSum = AddServicesSumSt - AddServicesBalanceSt + (RentSummSt - RentBalanceSt);
                Roistat.AddOrder(this, currentClient, maxSum);
            }
        }

        /// <summary>
        /// Keeps only intervals of other contracts that are not delivery contracts and whose car is
        /// not yet returned.
        /// </summary>
        private List<AutoUsingInterval> FilterConflictedContracts(List<AutoUsingInterval> intervals)
        {
            return intervals.Where(i => i.ContractId != ItemID
                                        && i.ContractType != XPContractBaseTypes.Delivery 
                                        && i.ContractCustomState < XPContractStates.ReturnedFromClient).ToList();
        }

        /// <summary>
        /// Keeps the symmetric conflict lists in step. Each contract lists the contracts that
        /// overlap it on the same car, and each listed contract lists this one. Delivery contracts
        /// never take part.
        /// </summary>
        public virtual void FixConflictedContracts([NotNull]IDbTransaction transaction)
        {
			if (transaction == null)
			{
				throw new ArgumentNullException("transaction");
			}

            if (XPContractType == XPContractBaseTypes.Delivery)
            {
                return;
            }
            
            var contractFactory = new BaseXPContractItemsFactory();

            // Once the car is back, the contract no longer conflicts: each listed contract has ID
            // removed from its own list, and this list is emptied.
            if (ProkatContractState >= XPContractStates.ReturnedFromClient)
            {
                foreach (var id in ConflictedIds)
                {
                    var contr = contractFactory.GetById(id, transaction);
                    if (contr != null)
                    {
                        contr.RemoveConflictedContract(ID);
                        contractFactory.Modify(contr, transaction);
                    }
                }

                ConflictedIds = new List<long>();
                return;
            }

            // The range is trimmed by a minute at each end, so contracts that only touch at a
            // boundary do not count. Example: one ending at 12:00 and another starting at 12:00.
            var intervals = XPAutoFactory.GetUsingIntervals(AutoId, DateTimeFrom.AddMinutes(1), DateTimeTo.AddMinutes(-1), transaction);
            intervals = FilterConflictedContracts(intervals);

            var realConflictedIds = intervals.Select(i => i.ContractId).ToList();

            //deleted Conflicted
            var diffIds = ConflictedIds.ToList().Except(realConflictedIds);
            // Contracts that were listed but no longer overlap have ID removed from their lists.
            foreach (var id in diffIds)
            {
                var contr = contractFactory.GetById(id, transaction);
                if (contr != null)
                {
                    contr.RemoveConflictedContract(ID);
                    contractFactory.Modify(contr, transaction);
                }
            }

            //new Conflicted
            diffIds = realConflictedIds.Except(ConflictedIds);
            var serialNumberList = new List<string>();
            // Each newly overlapping contract gets ID added, is saved, and receives a feed event
            // naming this contract.
            foreach (var id in diffIds)
            {
                var contr = contractFactory.GetById(id, transaction);
                contr.AddConfictedContract(ID);
                serialNumberList.Add(contr.StringNumber);
                contractFactory.Modify(contr, transaction);
                Exception error;
                // AddEvent returns null on failure; its reported error is rethrown, otherwise a
                // generic message is thrown.
                if (XL.Base.Events.EventsFactory.AddEvent(EventSourceObjectTypes.Timer, BaseObjectTypes.Contract, contr.ItemID,
                    EventSlaveObjectType.Dogovor, "", XL.Base.ClientSession.Instance.CurrentUserId, XL.Base.ClientSession.Instance.CurrentUserName,
                    "Конфликтующий договор", "Добавлен конфликтующий договор " + StringNumber, DateTime.Now, out error, true, transaction: transaction) == null)
                {
                    if (error != null)
                    {
                        throw error;
                    }
                    throw new SimpleErrorMessageException("ошибка добавления события в ленту");
                }
            }

            // One summary event on this contract lists the numbers of all new conflicts.
            if (serialNumberList.Any())
            {
                Exception error;
                if (XL.Base.Events.EventsFactory.AddEvent(EventSourceObjectTypes.Timer, BaseObjectTypes.Contract, ItemID,
                    EventSlaveObjectType.Dogovor, "", XL.Base.ClientSession.Instance.CurrentUserId, XL.Base.ClientSession.Instance.CurrentUserName,
                    "Конфликтующий договор", "Обнаружены конликтующие договоры " + String.Join("; ", serialNumberList), DateTime.Now, out error, true, transaction: transaction) == null)
                {
                    if (error != null)
                    {
                        throw error;
                    }
                    throw new SimpleErrorMessageException("ошибка добавления события в ленту");
                }
            }

            // Writing the fresh list last means the two diffs above were computed against the old
            // stored list.
            ConflictedIds = realConflictedIds;
        }

        #region Delete

        /// <summary>
        /// Inside a transaction: deletes the act rows whose contract-id column holds this contract,
        /// clears the back-references in conflicting contracts, deletes the contract through the
        /// base class, then refreshes the car's state and statistics. An ArgumentException is
        /// thrown when the contract-id property id cannot be resolved.
        /// </summary>
        public override void DeleteContract(IDbTransaction transaction, bool recalcClientBalance = true)
        {
            TransactionHelper.InTransaction(t =>
            {
                var dogIdPropertyId = CoreValues.GetPropertyId(ActItemsFactory.TableIdConst, "dogId");
                if (dogIdPropertyId > 0)
                {
                    using (var cmd = new SqlCommand(
                        "delete from items_" + ActItemsFactory.TableIdConst + " where property_1_" + dogIdPropertyId + " = @dogId",
                        (SqlConnection)t.Connection, (SqlTransaction)t))
                    {
                        cmd.Parameters.AddWithValue("@dogId", ItemID);
                        cmd.ExecuteNonQuery();
                    }
                }
                else
                {
                    throw new ArgumentException("dogId");
                }

                var contractFactory = new BaseXPContractItemsFactory();
                foreach (var id in ConflictedIds)
                {
                    var contr = contractFactory.GetById(id, t);
                    if (contr != null)
                    {
                        contr.RemoveConflictedContract(ID);
                        contractFactory.Modify(contr, t);
                    }
                }

                // The car id is read before the base delete runs.
                var autoId = AutoId;
                base.DeleteContract(t, recalcClientBalance);

                if (autoId > 0)
                {
                    XPAutoFactory.UpdateAutoState(autoId, t);

                    var factory = new AutoStatisticsFactory();
                    // Statistics cover every calendar day of the contract; the end is the day
                    // after the end date. Example: the 3rd to the 5th rebuilds the 3rd up to the
                    // 6th.
                    factory.AddOrUpdateStatistic(autoId, DateTimeFrom.Date, DateTimeTo.Date.AddDays(1), true, false, false, t);
                }
            }, transaction);
        }

        /// <summary>
        /// Compares the computed state with the snapshot from construction or from the last Update.
        /// </summary>
        protected bool StateChanged => OldProkatState != ProkatContractState;

        /// <summary>
        /// Looks at the change flags of the start, actual end and planned end properties.
        /// </summary>
        protected bool TimeChanged => GetProperty("DateTimeFrom").IsChanged
            || GetProperty("DateTimeTo").IsChanged
            || GetProperty("ContractDateTimeTo").IsChanged;

        protected bool FilialToChanged => GetProperty(ContractCodes.FILIAL_ID_CODE).IsChanged;

        protected bool FilialFromChanged => GetProperty("fromFilialId").IsChanged;

        protected bool ClientChanged => GetProperty(ContractCodes.CLIENT_ID_CODE).IsChanged;

        private bool ExpectedClientActionChanged => GetProperty(EXPECTED_CLIENT_ACTION_ALIAS).IsChanged;

        private bool FinesBalanceChanged => GetProperty("FinesGBDDBalanceSt").IsChanged;

        private bool AddDriversChanged => GetProperty(ContractCodes.ADDITIONAL_DRIVERS).IsChanged;

        public string AutoClassCode
        {
            get { return GetStringPropertyValue("AutoClassCode"); }
            set { SetProperty("AutoClassCode", value); }
        }

        /// <summary>
        /// Displayed location, picked by stored state. Before handover it is the delivery address,
        /// or else the origin branch title. From handover through return it is the return address,
        /// or else the return branch title. Every other state yields "".
        /// </summary>
        [BaseObjectCustomProperty(
            CustomObjectTitle: "Локация",
            CustomObjectTypeAsString: "b858955c-7508-4ae1-8380-1e6c70d733ee",
            CustomObjectType: BaseObjectTypes.Contract)]
        public string Location
        {
            get
            {
                switch (ProkatContractStateSt)
                {
                    case XPContractStates.Reserve:
                    case XPContractStates.ReadyToClient:
                        return DeliveryAddressExists
                            ? DeliveryAddressValue?.DisplayAddress ?? ""
                            : FromFilial?.Title ?? "";
                    case XPContractStates.TransferToClient:
                    case XPContractStates.InspectionFromClient:
                    case XPContractStates.ReturnedFromClient:
                        return ReturnAddressExists
                            ? ReturnAddressValue?.DisplayAddress ?? ""
                            : Filial?.Title ?? "";
                    default:
                        return "";
                }
            }
        }

        /// <summary>
        /// Runs the whole save in one transaction. It fixes conflicts and links new drivers before
        /// the base save, then on a car change repoints this contract's tasks and refreshes the old
        /// car. It resyncs acts when dates, branches, client or car changed, and finally refreshes
        /// the current car's state and statistics. Failures throw, so a completed call always
        /// returns true.
        /// </summary>
        public override bool Update(IDbTransaction transaction = null, StringBuilder operationLog = null)
        {
            TransactionHelper.InTransaction(t =>
            {
                // Conflicts are recomputed before base.Update, so the conflict string written here
                // is saved with the contract.
                if (StateChanged || TimeChanged)
                {
                    FixConflictedContracts(t);
                }

                if (AddDriversChanged)
                {
                    var clientFactory = new ClientItemsFactory();

                    // Only driver ids added since the constructor snapshot count; removed drivers
                    // are left in the client's contacts.
                    var newDrivers = AddDrivers.Select(p => p.Id).Except(OldAddDrivers.Select(p => p.Id)).ToList();
                    if (newDrivers.Any())
                    {
                        var mainCRM = clientFactory.GetById(ClientId, t);
                        var persons = mainCRM.ContactPersons;

                        foreach (var newId in newDrivers)
                        {
                            // A driver already present among the main client's contact persons is
                            // not added twice.
                            if (persons.List.Count(p => p.ClientCode == newId) == 0)
                            {
                                var crm = clientFactory.GetById(newId, t);
                                persons.List.Add(new ContactPerson
                                {
                                    Client = crm,
                                    Type = "Доп. водитель"
                                });
                            }
                        }
                        mainCRM.ContactPersons = persons;
                        clientFactory.Modify(mainCRM, t);
                    }
                }

                // A false result from the base save is turned into an exception, so the work done
                // so far in the transaction is not completed normally.
                if (!base.Update(t, operationLog))
                {
                    throw new SimpleErrorMessageException("Updation failed");
                }

                var newAutoId = AutoId;
                var autoChanged = (OldAutoId != newAutoId);

                AutoInfo currentAuto = null;
                // The task repointing only runs when the contract previously had a car, so
                // assigning the first car skips it.
                if (autoChanged && OldAutoId > 0)
                {
                    currentAuto = new VehicleItemsFactory().GetById(newAutoId, t);

                    IBaseObject contractObj;
                    IBaseObject autoObj;
                    MoneyHelpers.GetSortedBaseObjectsInMoney(this, currentAuto, out contractObj, out autoObj);

                    var contractDescriptor1 = "";
                    var contractDescriptor2 = "";
                    var contractCode1 = "";
                    var contractCode2 = "";

                    var autoDescriptor1 = "";
                    var autoDescriptor2 = "";
                    var autoCode1 = "";
                    var autoCode2 = "";

                    // The descriptor and code values default to "" when the sorted object does not
                    // implement IDescriptionsHolder.
                    var contractDescriptors = contractObj as IDescriptionsHolder;
                    if (contractDescriptors != null)
                    {
                        contractDescriptor1 = contractDescriptors.BaseObjectDescriptor1 ?? "";
                        contractDescriptor2 = contractDescriptors.BaseObjectDescriptor2 ?? "";
                        contractCode1 = contractDescriptors.BaseObjectCode1 ?? "";
                        contractCode2 = contractDescriptors.BaseObjectCode2 ?? "";
                    }

                    var autoDescriptors = autoObj as IDescriptionsHolder;
                    if (autoDescriptors != null)
                    {
                        autoDescriptor1 = autoDescriptors.BaseObjectDescriptor1 ?? "";
                        autoDescriptor2 = autoDescriptors.BaseObjectDescriptor2 ?? "";
                        autoCode1 = autoDescriptors.BaseObjectCode1 ?? "";
                        autoCode2 = autoDescriptors.BaseObjectCode2 ?? "";
                    }

                    // Rewrites the contract and car columns of every task row for this contract,
                    // using the objects returned by GetSortedBaseObjectsInMoney.
                    var updateTasksCmd = new SqlCommand(
                        "update a2_tasks set " +
                        "baseObjectType = @baseObjectType, " +
                        "dogId = @dogId, " +
                        "dogovorStringNumber = @dogovorStringNumber, " +
                        "familyTypeCode = @familyTypeCode, " +
                        "docPackTypeCode = @docPackTypeCode, " +
                        "SlaveObjectCode1 = @SlaveObjectCode1, " +
                        "SlaveObjectCode2 = @SlaveObjectCode2, " +
                        "SecondaryObjectId = @SecondaryObjectId, " +
                        "SecondaryObjectType = @SecondaryObjectType, " +
                        "SecondaryObjectName = @SecondaryObjectName, " +
                        "SecondaryObjectDescriptor1 = @SecondaryObjectDescriptor1, " +
                        "SecondaryObjectDescriptor2 = @SecondaryObjectDescriptor2, " +
                        "SecondaryObjectCode1 = @SecondaryObjectCode1, " +
                        "SecondaryObjectCode2 = @SecondaryObjectCode2 " +
                        "where objectType = " + (int) BaseObjectTypes.Task + " " +
                        "and (" + string.Format("dogId = {0} ", ItemID) + ")",
                        t.Connection as SqlConnection)
                    {
                        Transaction = t as SqlTransaction
                    };

                    updateTasksCmd.Parameters.AddWithValue("@baseObjectType", (int) contractObj.BaseObjectType);
                    updateTasksCmd.Parameters.AddWithValue("@dogId", contractObj.BaseObjectId);
                    updateTasksCmd.Parameters.AddWithValue("@dogovorStringNumber", contractObj.BaseObjectName);
                    updateTasksCmd.Parameters.AddWithValue("@familyTypeCode", contractDescriptor1);
                    updateTasksCmd.Parameters.AddWithValue("@docPackTypeCode", contractDescriptor2);
                    updateTasksCmd.Parameters.AddWithValue("@SlaveObjectCode1", contractCode1);
                    updateTasksCmd.Parameters.AddWithValue("@SlaveObjectCode2", contractCode2);

                    updateTasksCmd.Parameters.AddWithValue("@SecondaryObjectType", (int) autoObj.BaseObjectType);
                    updateTasksCmd.Parameters.AddWithValue("@SecondaryObjectId", autoObj.BaseObjectId);
                    updateTasksCmd.Parameters.AddWithValue("@SecondaryObjectName", autoObj.BaseObjectName);
                    updateTasksCmd.Parameters.AddWithValue("@SecondaryObjectDescriptor1", autoDescriptor1);
                    updateTasksCmd.Parameters.AddWithValue("@SecondaryObjectDescriptor2", autoDescriptor2);
                    updateTasksCmd.Parameters.AddWithValue("@SecondaryObjectCode1", autoCode1);
                    updateTasksCmd.Parameters.AddWithValue("@SecondaryObjectCode2", autoCode2);

                    updateTasksCmd.ExecuteNonQuery();

                    // The old car is freed in both its state and its statistics for the old
                    // period.
                    XPAutoFactory.UpdateAutoState(OldAutoId, t);

                    var factory = new AutoStatisticsFactory();
                    factory.AddOrUpdateStatistic(OldAutoId, OldDateTimeFrom.Date, OldDateTimeTo.Date.AddDays(1), true, true, false, t);
                }

                if ((TimeChanged || FilialFromChanged || FilialToChanged || ClientChanged) || autoChanged)
                {
                    CreateOrUpdateActs(t);
                }

                if ((StateChanged || TimeChanged) || autoChanged || FilialToChanged || FilialFromChanged || ExpectedClientActionChanged || FinesBalanceChanged)
                {
                    if (newAutoId > 0)
                    {
                        if (currentAuto == null)
                        {
                            currentAuto = new VehicleItemsFactory().GetById(newAutoId, t);
                        }

                        // State, time, car and origin-branch changes always refresh the car.
                        // Changes to the return branch, the expected action or the fines balance
                        // refresh it only when the car's current contract is this one.
                        if ((StateChanged || TimeChanged) || autoChanged || FilialFromChanged
                            || currentAuto.CurrentDogovorId == ID && (FilialToChanged || ExpectedClientActionChanged || FinesBalanceChanged))
                        {
                            XPAutoFactory.UpdateAutoState(currentAuto, t);
                        }

                        if ((StateChanged || TimeChanged) || autoChanged)
                        {
                            var factory = new AutoStatisticsFactory();

                            // The old period is rebuilt only when both old dates were set, which
                            // skips contracts that had no dates at construction.
                            if (OldDateTimeFrom != DateTime2.MinSystemDate && OldDateTimeTo != DateTime2.MinSystemDate)
                            {
                                factory.AddOrUpdateStatistic(newAutoId, OldDateTimeFrom.Date, OldDateTimeTo.Date.AddDays(1), true, true, false, t);
                            }

                            // The new period is rebuilt only when a calendar date of either end
                            // moved.
                            if (OldDateTimeFrom.Date != DateTimeFrom.Date
                                || OldDateTimeTo.Date != DateTimeTo.Date)
                            {
                                factory.AddOrUpdateStatistic(newAutoId, DateTimeFrom.Date, DateTimeTo.Date.AddDays(1), true, true, false, t);
                            }
                        }
                    }
                }
            }, transaction);

            // Only the car id and state snapshots are refreshed; the date and driver snapshots
            // keep their constructor values for later Update calls on the same instance.
            OldAutoId = AutoId;
            OldProkatState = ProkatContractState;

            return true;
        }

        /// <summary>
        /// Money info is built from the module DTO of this contract and the client id.
        /// </summary>
        public override ContractMoneyInfo GetMoneyInfo(IDbTransaction transaction)
        {
            return new ProkatMoneyInfo(this.ToModuleDto(), ClientId, true, transaction);
        }

        /// <summary>
        /// Creates a missing handover act, planned at the start, and a missing return act, planned
        /// at the actual end. Existing acts that are not yet filled are resynced through
        /// UpdateCurrentAct; filled acts are left unchanged.
        /// </summary>
        public void CreateOrUpdateActs([NotNull]IDbTransaction transaction)
        {
            if (transaction == null)
            {
                throw new ArgumentNullException("transaction");
            }

            if (OutActInfo == null)
            {
                // Delivery parent contracts hand over at their origin branch; all other contracts
                // use FilialId.
                var actOut = new XPActItemsFactory().CreateAct(ActTypes.Out, ItemID, StringNumber, XPContractType, ClientId, ClientFIO, AutoId, AutoTitle,
                    DateTimeFrom, (this is DeliveryParentContract) ? FromFilialId : FilialId, transaction);

                OutActInfo = actOut.JsonInfo;
            }
            else if (OutActInfo.State != ActStates.Filled)
            {
                UpdateCurrentAct(OutActInfo.ObjectId, transaction);
            }

            if (InActInfo == null)
            {
                var actIn = new XPActItemsFactory().CreateAct(ActTypes.In, ItemID, StringNumber, XPContractType, ClientId, ClientFIO, AutoId, AutoTitle,
                    DateTimeTo, FilialId, transaction);

                InActInfo = actIn.JsonInfo;
            }
            else if (InActInfo.State != ActStates.Filled)
            {
                UpdateCurrentAct(InActInfo.ObjectId, transaction);
            }
        }

        /// <summary>
        /// Loads the act, throwing if it is missing, and copies the car (only when it differs), the
        /// client, the planned time and the branch into it. While unfilled, it is cancelled when
        /// the contract fails preparation and revived when the contract leaves Terminated. It is
        /// saved, and its JSON refreshes the matching snapshot.
        /// </summary>
        protected virtual void UpdateCurrentAct(long actId, [NotNull] IDbTransaction transaction)
        {
            if (transaction == null)
            {
                throw new ArgumentNullException("transaction");
            }

		    var actFactory = new XPActItemsFactory();

		    var act = actFactory.GetById(actId, transaction);
		    if (act == null)
		    {
		        throw new Exception("ошибка получения объекта акта");
		    }

		    if (act.AutoId != AutoId)
		    {
			    act.AutoId = AutoId;
			    act.AutoTitle = AutoTitle;
		    }

            act.ClientId = ClientId;
		    act.ClientFio = ClientFIO;

		    if (act.ActType == ActTypes.Out)
		    {
		        act.PlannedTime = DateTimeFrom;
				act.FilialId = (this is DeliveryParentContract) ? FromFilialId : FilialId;
		    }
		    else if (act.ActType == ActTypes.In)
		    {
		        act.PlannedTime = DateTimeTo;
		        act.FilialId = FilialId;
		    }

		    if (act.ActState != ActStates.Filled)
		    {
				if (StateChanged)
			    {
				    if (State == DogovorState.PrepareFailed)
				    {
						act.ActState = ActStates.Cancelled;
				    }
				    else if (OldProkatState == XPContractStates.Terminated)
				    {
					    if (act.ActState == ActStates.Cancelled)
					    {
						    act.ActState = ActStates.AssignedNew;
					    }
				    }
			    }
            }

            if (act.Update(transaction) == false)
		    {
		        throw new Exception("ошибка сохранения объекта акта");
		    }

		    if (act.ActType == ActTypes.Out)
		    {
		        OutActInfo = act.JsonInfo;
		    }
		    else if (act.ActType == ActTypes.In)
		    {
		        InActInfo = act.JsonInfo;
		    }
        }

        /// <summary>
        /// Minutes between the actual handover and the originally planned start. AcceptAct writes
        /// it, and CancelActAndSave uses it to shift calculations back.
        /// </summary>
        public long TransferedShiftMinuts
        {
            get { return GetLongPropertyValue("TransferedShiftMinuts"); }
            set { SetProperty("TransferedShiftMinuts", value); }
        }
        
        /// <summary>
        /// Акцептация заполнения акта
        /// </summary>
        /// <param name="act">Заполненный акт</param>
        /// <param name="transaction">Транзакция</param>
        /// <param name="userInfo">текущий пользователь для логгирования</param>
        public virtual void AcceptAct([NotNull]XPActInfo act, [NotNull]IDbTransaction transaction, [NotNull]UserInfoProxy userInfo)
        {
			if (act == null)
			{
				throw new ArgumentNullException("act");
			}

			if (transaction == null)
			{
				throw new ArgumentNullException("transaction");
			}

			var action = "";
			var description = "";

			switch (act.ActType)
            {
                case ActTypes.Out:
                    OutActInfo = act.JsonInfo;

                    // A different handover branch is logged with the old and new branch titles
                    // before FromFilialId changes.
                    if (FromFilialId != act.FilialId)
                    {
                        action += "Филиал выдачи:" + XL.Base.Filials.Config.FilialsBuffer[FromFilialId].Title + "\r\n";
                        FromFilialId = act.FilialId;
						description += "Филиал выдачи:" + XL.Base.Filials.Config.FilialsBuffer[act.FilialId].Title + "\r\n";
                        UserLogManager.Instance.AddLogAction(UserEventTypes.UpdateLogItem, UserActionType.EditProperties, "Изменение параметров договора при заполнении акта", this, action, description, userInfo, transaction);
                    }
                    
                    BeginMilleage = act.MilleageSt;

                    DateTimeFrom = act.ClientTime;

                    // Rounded to whole minutes with Math.Round's default to-even rule. Example:
                    // planned 10:00 and handed over 10:40 gives 40, and 40.5 minutes gives 40.
                    TransferedShiftMinuts = Convert.ToInt64(Math.Round((DateTimeFrom - OpenedInfo.DateTimeFrom).TotalMinutes, 0));
                    new CalculationItemsFactory().ShiftContractCalculationsAmountIntervalDates(ItemID, Convert.ToInt32(TransferedShiftMinuts), transaction);

                    // Planned end = actual start + original length + the length of each extension
                    // in accounting order. Example: 3 days opened, one 2-day extension, and a
                    // handover 40 minutes late give an end 5 days after the new start.
                    ContractDateTimeTo = DateTimeFrom.Add(OpenedInfo.DateTimeTo - OpenedInfo.DateTimeFrom);

                    var operations = GetContractOperations(true, transaction).Where(x => OperationTypes.ProkatExtendDogovor == x.OperationType).OrderBy(x=>x.AccountingDate);
                    foreach (var op in operations)
                    {
                        var state = (XPContractOperationState)ClonnableJsonObject.RestoreObject(op.CurrentData, typeof(XPContractOperationState));
                        ContractDateTimeTo = ContractDateTimeTo.Add(state.DogovorTimeTo - state.DogovorTimeFrom);
                    }


                    
                    // While the return act is unfilled, the actual end follows the planned end and
                    // the return act is moved to it. Once it is filled, only the mileage order is
                    // checked. In both cases the return act snapshot must exist.
                    if (ActStates.Filled != InActInfo.State)
                    {
                        DateTimeTo = ContractDateTimeTo;

                        var inact = GetInAct(transaction);
                        inact.PlannedTime = DateTimeTo;
                        if ( ! inact.Update(transaction))
                        {
                            throw new SimpleErrorMessageException("ошибка обновления акта приемки");        
                        }

                        InActInfo = inact.JsonInfo;
                    }
                    else
                    {
                        if (GetProperty(ContractCodes.PROPERTY_BEGIN_MILLEAGE).IsChanged && GetInAct(transaction).MilleageSt < act.MilleageSt)
                        {
                            throw new SimpleErrorMessageException("пробег в акте передачи не может быть больше пробега в акте приемки");        
                        }
                    }
                    
                    break;

                case ActTypes.In:
                    // A return act can only be accepted after a filled handover act, and not with
                    // an earlier client time.
                    if (OutActInfo.State != ActStates.Filled)
                    {
                        throw new SimpleErrorMessageException("акт выдачи не заполнен");
                    }

                    if (OutActInfo.ClientTime > act.ClientTime)
                    {
                        throw new SimpleErrorMessageException("фактическое время акта выдачи не может быть больше фактического времени акта приемки");
                    }

                    InActInfo = act.JsonInfo;

                    // A different return branch is logged with the old and new titles before
                    // FilialId changes.
                    if (FilialId != act.FilialId)
                    {
                        action += "Филиал возврата:" + XL.Base.Filials.Config.FilialsBuffer[FilialId].Title + "\r\n";
                        FilialId = act.FilialId;
						description += "Филиал возврата:" + XL.Base.Filials.Config.FilialsBuffer[act.FilialId].Title + "\r\n";
                        UserLogManager.Instance.AddLogAction(UserEventTypes.UpdateLogItem, UserActionType.EditProperties, "Изменение параметров договора при заполнении акта", this, action, description, userInfo, transaction);
                    }

                    EndMilleage = act.MilleageSt;

                    DateTimeTo = act.ClientTime;
                    
                    if (GetProperty(ContractCodes.PROPERTY_END_MILLEAGE).IsChanged && GetOutnAct(transaction).MilleageSt > act.MilleageSt)
                    {
                        throw new SimpleErrorMessageException("пробег в акте приемки не может быть меньше пробега в акте передачи"); 
                    }

                    // Preparation acts are created only for repair and regular contracts.
                    if (XPContractType == XPContractBaseTypes.Repairment || XPContractType == XPContractBaseTypes.Regular)
                    {
                        CreateActPrepare(act, transaction);
                    }
                    
                    break;

                case ActTypes.Maintenance:
                    EndMilleage = act.MilleageSt;

                    var autosFactry = new VehicleItemsFactory();
                    var auto = autosFactry.GetById(AutoId, transaction);
                    if (auto == null)
                    {
                        throw new SimpleErrorMessageException("ошибка получения объекта ТС");
                    }

                    // The auto is saved only when the period-check event was actually removed.
                    if (XPAutoFactory.RemoveSimpleEvent(auto.AutoTOEvents, Config.AutoEventsCodes.PeriodCheck))
                    {
                        autosFactry.Modify(auto, transaction);
                    }

                    break;
            }

            // Rebuilds the car's unaccounted-mileage gaps from its filled handover and return acts
            // of the last 30 days, ordered by client time. Each return remembers its odometer
            // reading. The next handover that is higher by at least MinMileageGapSize records a
            // gap. The result replaces the car's whole gap list.
            if (Config.DisableUnaccountedMileage != "1")
            {
                if (act.ActType == ActTypes.Out || act.ActType == ActTypes.In)
                {
                    List<Tuple<long, long, long, ActTypes, XPContractBaseTypes>> lastActs = new List<Tuple<long, long, long, ActTypes, XPContractBaseTypes>>();

                    // Column property ids for the act table are resolved by alias, so the query
                    // depends on those aliases existing.
                    var mileages = CoreValues.GetPropertyId(11, "MilleageSt");
                    var dogs = CoreValues.GetPropertyId(11, "dogId");
                    var contractType = CoreValues.GetPropertyId(11, "contractCustomType");
                    var autoId = CoreValues.GetPropertyId(11, "autoId");
                    var actState = CoreValues.GetPropertyId(11, "actState");
                    var actType = CoreValues.GetPropertyId(11, "actType");
                    var clientTime = CoreValues.GetPropertyId(11, "clientTime");
                    using (var cmd =
                        new SqlCommand($"select id, property_1_{mileages} as mileage, property_1_{dogs}, property_1_{actType}, property_1_{clientTime} as clientTime, property_1_{contractType} from Items_11 " +
                            $"where property_1_{autoId} = {AutoId} and property_1_{actType} in ({(int)ActTypes.In}, {(int)ActTypes.Out}) " +
                            $"and property_1_{actState} = {3} and property_1_{clientTime} >= @minDate order by clientTime", (SqlConnection)transaction.Connection, (SqlTransaction)transaction))
                    {
                        // The window starts at midnight 30 days before the act time. Example:
                        // March 31 14:00 gives March 1 00:00.
                        cmd.Parameters.AddWithValue("@minDate", act.ClientTime.AddDays(-30).Date);
                        using (var reader = cmd.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                lastActs.Add(new Tuple<long, long, long, ActTypes, XPContractBaseTypes>(reader.GetInt64(0), reader.GetInt64(1), reader.GetInt64(2), (ActTypes)reader.GetInt64(3), (XPContractBaseTypes)reader.GetInt64(5)));
                            }
                        }
                    }

                    var gaps = new List<MileageGap>();
                    var inAct = 0L;
                    var inContract = 0L;
                    var inMilleage = 0L;
                    var inContractType = XPContractBaseTypes.Unknown;
                    foreach (var curr in lastActs)
                    {
                        // Example: a return at 50 000 and the next handover at 50 120 with a
                        // minimum gap of 100 gives a gap of 120. A handover below the threshold
                        // keeps the remembered return for later handovers.
                        if (curr.Item4 == ActTypes.Out)
                        {
                            if (inMilleage != 0 && inMilleage < curr.Item2 && curr.Item2 - inMilleage >= Config.MinMileageGapSize)
                            {
                                var mileageGap = new MileageGap()
                                {
                                    ActId1 = inAct,
                                    ActId2 = curr.Item1,
                                    ContractId1 = inContract,
                                    ContractId2 = curr.Item3,
                                    Mileage1 = inMilleage,
                                    Mileage2 = curr.Item2,
                                    GapSize = curr.Item2 - inMilleage
                                };

                                inMilleage = 0;
                                inContract = 0;
                                inAct = 0;
                                // With the repair setting on, a gap touching a repair contract on
                                // either side is dropped, though the remembered return is still
                                // reset.
                                if (Config.NotCalcUnaccountedMileageForRepair == "1")
                                {
                                    if (inContractType == XPContractBaseTypes.Repairment || curr.Item5 == XPContractBaseTypes.Repairment)
                                    {
                                        inContractType = XPContractBaseTypes.Unknown;
                                        continue;
                                    }
                                }
                                inContractType = XPContractBaseTypes.Unknown;
                                gaps.Add(mileageGap);
                            }
                        }
                        else if (curr.Item4 == ActTypes.In)
                        {
                            inMilleage = curr.Item2;
                            inAct = curr.Item1;
                            inContract = curr.Item3;
                            inContractType = curr.Item5;
                        }
                    }

                    var autosFac = new VehicleItemsFactory();
                    var autoRep = (XPAuto) autosFac.GetById(AutoId, transaction);
                    if (autoRep == null)
                    {
                        throw new SimpleErrorMessageException("ошибка получения объекта ТС");
                    }
                    autoRep.MileageGaps = gaps;

                    autosFac.Modify(autoRep, transaction);
                }
            }

            // On return, fines for this car in the contract period are bound to the contract. The
            // travel category falls back to the calculation category, and nothing happens when
            // both are missing.
            if (act.ActType == ActTypes.In && VehicleFinesConfig.Instance.Enabled)
            {
                var calcCategory = XL.Base.PaymentCategories.Config.CategoriesBuffer?.Values.FirstOrDefault(x => VehicleFinesConfig.Instance.CalculationCategoryId == x.ItemID);
                var travelCategory = XL.Base.PaymentCategories.Config.CategoriesBuffer?.Values.FirstOrDefault(x => VehicleFinesConfig.Instance.PaidTravelsCalculationCategoryId == x.ItemID);
                travelCategory = travelCategory ?? calcCategory;

                if (calcCategory != null || travelCategory != null)
                {
                    var finesFactory = new VehicleFineItemsFactory();

                    var fines = finesFactory.GetFinesReadyToBindToContracts(DateTimeFrom, DateTimeTo, AutoId, transaction);
                    ClientInfo client = null;
                    // Every fine gets the client and contract data and is unhidden and saved. A
                    // calculation and SMS are created only for positive amounts with a known
                    // client and a GIBDD or AhurShtraf document.
                    foreach (var fine in fines)
                    {
                        fine.ClientCode = ClientId;
                        fine.ClientName = ClientFIO;
                        fine.ClientLoyaltyType = ClientLoyaltyStatus;
                        fine.ClientLegalType = ClientLegalStatus;

                        fine.ContractCode = BaseObjectId;
                        fine.ContractName = BaseObjectName;
                        fine.IsHidden = false;

                        if (ClientId > 0 && fine.FineTotalAmount > 0)
                        {
                            if (fine.DocumentType == FinesDocumentType.GIBDD || fine.DocumentType == FinesDocumentType.AhurShtraf)
                            {
                                // The client is loaded once, on the first fine that needs it.
                                if (client == null)
                                {
                                    client = GetClient(transaction);
                                }

                                // Transport and road taxes use the travel category only when its
                                // id is configured above zero; all other fines use the calculation
                                // category.
                                var category = (travelCategory != null &&
                                               (fine.FineType == Shtrafovnet.Dto.FineType.TransportTax ||
                                                fine.FineType == Shtrafovnet.Dto.FineType.RoadTax) &&
                                               VehicleFinesConfig.Instance.PaidTravelsCalculationCategoryId > 0) ? travelCategory : calcCategory;

                                if (category != null)
                                {
                                    FinesBinder.CreateCalculationAndSendSms(fine, this, client, category, transaction);
                                }
                            }
                        }

                        finesFactory.Modify(fine, transaction);
                    }
                }
            }

            RecalcCurrentBalance(transaction, refreshBaseInstance: false);
        }

        /// <summary>
        /// Creates one preparation act per return act when the setting is on. An existing
        /// preparation act with the same contract and a LinkedActId equal to the return act stops
        /// the creation, which keeps repeated acceptance from adding duplicates.
        /// </summary>
        private void CreateActPrepare([NotNull] XPActInfo actIn, [NotNull] IDbTransaction transaction)
        {
            if (actIn == null)
            {
                throw new ArgumentNullException("actIn");
            }

            if (transaction == null)
            {
                throw new ArgumentNullException("transaction");
            }

            if (!Config.IsPrepareActAutoCreate)
            {
                return;
            }

            var actFactory = new XPActItemsFactory();
            var lastActs = actFactory.GetActs(null, null, new List<ActTypes> { ActTypes.Prepare }, null, null, null, null, null,
                actIn.AutoId, "", false, null, transaction);

            var prepareAct = lastActs.FirstOrDefault(act => act.ContractId == actIn.ContractId && act.LinkedActId == actIn.ItemID);
            if (prepareAct != null)
            {
                return;
            }

            GetAuto(transaction);

            // The new act is dated now, at the return branch, and carries the return act's mileage
            // and a link to it.
            var act = new XPActItemsFactory().CreateAct(ActTypes.Prepare, actIn.ContractId, actIn.ContractNumber,
                XPContractType, actIn.ClientId, actIn.ClientFio,
                actIn.AutoId, actIn.AutoTitle, DateTime.Now, actIn.FilialId, transaction);

            if (act == null)
            {
                throw new Exception("Не удалось создать акт подготовки");
            }

            act.MilleageSt = actIn.MilleageSt;
            act.LinkedActId = actIn.ItemID;
            act.DBItem.Update(transaction);
        }

        /// <summary>
        /// Reverts the contract side of an act being cleared, recomputes the balance, then saves
        /// the act. The handover act can only be cleared while the return act is neither filled nor
        /// cancelled and no extension exists.
        /// </summary>
        public virtual void CancelActAndSave([NotNull] XPActInfo act, [NotNull]  IDbTransaction transaction)
        {
            if (act == null)
            {
                throw new ArgumentNullException("act");
            }

            if (transaction == null)
            {
                throw new ArgumentNullException("transaction");
            }

            switch (act.ActType)
            {
                case ActTypes.Out:
                    if (InActInfo.State == ActStates.Filled || InActInfo.State == ActStates.Cancelled)
                    {
                        throw new Exception("акт приемки не очищен");
                    }

                    if (GetContractOperations(true, transaction).Count(x => (OperationTypes.ProkatExtendDogovor == x.OperationType)) > 0)
                    {
                        throw new Exception("акт передачи не может быть очищен поскольку есть продление");
                    }

                    // Start, actual end and planned end go back to the opening snapshot, and the
                    // calculations are shifted back by the stored shift minutes.
                    var openedinfo = OpenedInfo;
                    act.PlannedTime = openedinfo.DateTimeFrom;
					DateTimeFrom = openedinfo.DateTimeFrom;
					
                    DateTimeTo = openedinfo.DateTimeTo;
					ContractDateTimeTo = openedinfo.DateTimeTo;
                    OutActInfo = act.JsonInfo;

                    new CalculationItemsFactory().ShiftContractCalculationsAmountIntervalDates(ItemID, Convert.ToInt32(-1 * TransferedShiftMinuts), transaction);

                    break;

                case ActTypes.In:
                    // The planned end is rebuilt as in AcceptAct (start + opened length + each
                    // extension), the actual end follows it, and the return act is moved there.
                    ContractDateTimeTo = DateTimeFrom.Add(OpenedInfo.DateTimeTo - OpenedInfo.DateTimeFrom);

                    var operations = GetContractOperations(true, transaction).Where(x => OperationTypes.ProkatExtendDogovor == x.OperationType).OrderBy(x => x.AccountingDate);
                    foreach (var op in operations)
                    {
                        var state = (XPContractOperationState)ClonnableJsonObject.RestoreObject(op.CurrentData, typeof(XPContractOperationState));
                        ContractDateTimeTo = ContractDateTimeTo.Add(state.DogovorTimeTo - state.DogovorTimeFrom);
                    }

                    DateTimeTo = ContractDateTimeTo;
                    
                    act.PlannedTime = ContractDateTimeTo;

                    InActInfo = act.JsonInfo;

                    // The preparation act linked to this return act, found among the car's acts,
                    // is deleted; a failed delete throws.
                    var linkedPrepareAct = new XPActItemsFactory().GetActsByAuto(act.AutoId, transaction).Cast<XPActInfo>()
                        .FirstOrDefault(x => x.ActType == ActTypes.Prepare
                        && x.ContractId == act.ContractId
                        && x.LinkedActId == act.ItemID);

                    if (linkedPrepareAct != null)
                    {
                        if (!CoreValues.DeleteCoreItem(linkedPrepareAct.DBItem))
                        {
                            throw new Exception("ошибка удаления акта подготовки");
                        }
                    }
                    break;
            }

            RecalcCurrentBalance(transaction, refreshBaseInstance: false);

            new XPActItemsFactory().Modify(act, transaction);
        }
        
        /// <summary>
        /// Run once after a contract is created. The acts are created first because they read the
        /// current dates. The state number is set to client-identified, and the opening snapshot is
        /// taken from the current start and end. AcceptAct and CancelActAndSave later measure from
        /// that snapshot, which is persisted by the next SetCustomFields.
        /// </summary>
        public void SetBasicValuesAfterCreation([NotNull]IDbTransaction transaction)
        {
			if (transaction == null)
			{
				throw new ArgumentNullException("transaction");
			}
            CreateOrUpdateActs(transaction);
			
            StateNumber = ContractCodes.DOGOVOR_STATE_CLIENT_INDENTIFIED;
            OpenedInfo = new OpenedInfo { DateTimeFrom = DateTimeFrom, DateTimeTo = DateTimeTo };
        }

        #endregion
    }
}
