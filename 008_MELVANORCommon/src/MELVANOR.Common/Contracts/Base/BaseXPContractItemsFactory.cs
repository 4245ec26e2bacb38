/*
 * Builds contract objects, contract search filters and a cascading contract delete for the XP
 * contract table. CreateContractInstance picks one of four specialised factories from the item's
 * base-type property. PostAdd runs after an add and, for contracts carrying actions, makes sure a
 * ContractActionItemsFactory row exists for each employee who holds those actions.
 * RestoreCollectionFilter turns UI control values into typed criteria and resolves relative day
 * choices into date ranges. It passes them to GetContractsFilter, which uses AppendTextSubQuery
 * for free text, and then adds its own extra conditions. The remaining methods look up a vehicle's
 * contract with raw SQL, build overlap and global-context filters, and delete contracts with their
 * dependent rows inside one transaction, recursing into child contracts.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using A2.Libs;
using A2.Libs.DB;
using Atis.Aquilon2.Core;
using Atis.Aquilon2.Core.Utils;
using KDS.Logger.Base;
using XL.Base;
using XL.Base.Common;
using XL.Base.Common.BaseObjects;
using XL.Base.Common.BaseObjects.Contracts;
using XL.Base.Common.Cache;
using XL.Base.Common.Core;
using XL.Base.Common.CoreLink;
using XL.Base.Common.Transactions;
using XL.Base.Common.Utils.Enumerable;
using XL.Base.Common.Utils.String;
using XL.Base.Contacts;
using XL.Base.Dogovors;
using XL.Base.Dogovors.DAL;
using XL.Base.Dogovors.DAL.Core;
using XL.Base.Modules.DtoFactory;
using XL.Base.UtilsContainer;
using XL.Base.Utils;
using XL.Base.WPF.Utils.Annotations;
using XL.Contracts.Item;
using XL.Core.Accounts;
using XL.Logging;
using MELVANOR.Common.Contracts.Delivery;
using MELVANOR.Common.Contracts.Repairment;
using MELVANOR.Common.Contracts.VehicleMovement;
using MELVANOR.Common.DalUtils;

namespace MELVANOR.Common.Contracts.Base
{
    /// <summary>
    /// Most members hide base members with new, so the typed versions are used only when the
    /// caller's static type is BaseXPContractItemsFactory. Through a ContractItemsFactory reference
    /// the base implementations run instead.
    /// </summary>
    public class BaseXPContractItemsFactory : ContractItemsFactory, IContractItemsFactory
    {
        /// <summary>
        /// Dispatches on the stored base type, and every call builds a new specialised factory.
        /// Delivery contracts can be built here even though RestoreCollectionFilter leaves Delivery
        /// out of its default type list.
        /// </summary>
        new public BaseDogovor CreateContractInstance(Item item)
        {
            // A null item or a missing property gives a null type, because of the ?. operator and
            // the cast to a nullable enum. That null falls through to the final return.
            var type = ((XPContractBaseTypes?) item?.GetItemPropertyLong(XPContractItemFields.XPContractBaseType));

            if (type.HasValue)
                switch (type.Value)
                {
                    case XPContractBaseTypes.Regular:
                        return new XPContractItemsFactory().Create(item);
                    case XPContractBaseTypes.Repairment:
                        return new RepairmentContractItemsFactory().Create(item);
                    case XPContractBaseTypes.VehicleMovement:
                        return new VehicleMovementContractItemsFactory().Create(item);
                    case XPContractBaseTypes.Delivery:
                        return new DeliveryContractItemsFactory().Create(item);
                }

            // Reached when the type is absent or has a value outside the four handled cases, so
            // callers must handle a null contract.
            return null;
        }

        /// <summary>
        /// The transaction is checked before any work, because every write below, the inserts
        /// included, goes through it. Modify runs after the base post-add step and inside the same
        /// transaction.
        /// </summary>
        protected override void PostAdd(BaseDogovor item, [NotNull] IDbTransaction transaction)
        {
            if (transaction == null)
                throw new ArgumentNullException(nameof(transaction));
            base.PostAdd(item, transaction);
            Modify(item, transaction);
           
            // Only contracts that implement IMoveToContractActions get the employee-link step.
            // Other contract kinds finish after Modify.
            var toMove = item as IMoveToContractActions;
            if (toMove != null)
            {
                // Gathers pseudonyms only from actions in the Created or InUpdate state and skips
                // actions whose pseudonym list is null. Duplicates are removed with
                // SimpleStringComparer.InvariantCulture, so actions holding ["a","b"] and ["b"]
                // give ["a","b"].
                var pseudonyms = toMove.actions
                    .Where(a =>
                        a.state == ActionStates.Created ||
                        a.state == ActionStates.InUpdate)
                    .Select(a => a.pseudonyms)
                    .Where(a => a != null)
                    .SelectMany(a => a)
                    .Distinct(SimpleStringComparer.InvariantCulture)
                    .ToList();

                // With no pseudonyms, both lookups and every insert are skipped.
                if (pseudonyms.Count > 0)
                {
                    var factory = new ContractActionItemsFactory();
                    var actionsHolderFactory = new ContractActionsHolderFactory();
                    // Holders are read for this contract's ObjectId and the collected pseudonyms.
                    // Roles are requested for all of the contract's actions, not only the Created
                    // or InUpdate ones.
                    var savedHolders = actionsHolderFactory.GetEmployeePseudonyms(item.ObjectId, pseudonyms);
                    var requiresRoles = actionsHolderFactory.GetActionRoles(toMove.actions);

                    // An inner join on ActionId. A saved holder with no matching role entry
                    // produces nothing, and several matching entries produce one pair each.
                    foreach (var holder in savedHolders
                        .Join(requiresRoles,
                            h => h.ActionId,
                            a => a.ActionId,
                            (h, a) => new
                            {
                                h.EmployeeCode,
                                a.Roles
                            }))
                    {
                        // Turns each role into a relation type: exploitation and closing roles
                        // become Manager and every other role becomes Broker. Distinct then leaves
                        // at most two lookups, so roles [droExploitation, droClosing, anything
                        // else] give Manager and Broker. A null person result is skipped.
                        foreach (var employee in holder.Roles
                            .Select(r =>
                            {
                                switch (r)
                                {
                                    case DogUserRoles.droExploitation:
                                    case DogUserRoles.droClosing:
                                        return CompanyBrokerTypes.Manager;
                                    default:
                                        return CompanyBrokerTypes.Broker;
                                }
                            })
                            .Distinct()
                            .Select(t => CommonAccountInfo.GetPersonInfoByRelation(t, holder.EmployeeCode))
                            .Where(e => e != null))
                        {
                            // The existence check filters on argId only. Any existing row with
                            // that employee Id prevents the insert, whatever its argType.
                            var selected = factory.Select(new Query().Condition("argId", employee.Id));

                            if (!selected.Any())
                            {
                                // The new row ties the employee Id to the contract object type and
                                // is added through the caller's transaction, together with the
                                // contract add.
                                var newItem = factory.CreateNewItem();
                                newItem.SetItemPropertyWithoutValidate("argType", (long)BaseObjectTypes.Dogovor);
                                newItem.SetItemPropertyWithoutValidate("argId", employee.Id);
                                factory.Add(newItem, transaction);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// The base result is cast with as, so anything that is not a BaseXPContract comes back as
        /// null rather than throwing.
        /// </summary>
        new public BaseXPContract GetById(long id, IDbTransaction transaction = null)
        {
            return base.GetById(id, transaction) as BaseXPContract;
        }

        /// <summary>
        /// Async form of GetById with the same as-cast: a non-BaseXPContract result becomes null.
        /// </summary>
        new public async Task<BaseXPContract> GetByIdAsync(long id, IDbTransaction transaction, CancellationToken ct)
        {
            return await base.GetByIdAsync(id, transaction, ct) as BaseXPContract;
        }

        /// <summary>
        /// OfType drops nulls and objects of other contract classes without error. It is deferred,
        /// so the filtering happens when the caller enumerates the result.
        /// </summary>
        new public IEnumerable<BaseXPContract> GetByFilter(Query filter, IDbTransaction transaction = null)
        {
            return base.GetByFilter(filter, transaction).OfType<BaseXPContract>();
        }

        /// <summary>
        /// The base query is awaited here, but the OfType filtering stays deferred until the caller
        /// enumerates.
        /// </summary>
        new public async Task<IEnumerable<BaseXPContract>> GetByFilterAsync(Query filter, IDbTransaction transaction, CancellationToken ct)
        {
            return
                (await base.GetByFilterAsync(filter, transaction, ct)).OfType<BaseXPContract>();
        }

        /// <summary>
        /// Same silent type filtering as GetByFilter, applied to every stored contract.
        /// </summary>
        public new IEnumerable<BaseXPContract> GetAll(IDbTransaction transaction = null)
        {
            return base.GetAll(transaction).OfType<BaseXPContract>();
        }

        /// <summary>
        /// Async form of GetAll. Objects that are not BaseXPContract are dropped when the caller
        /// enumerates the result.
        /// </summary>
        public new async Task<IEnumerable<BaseXPContract>> GetAllAsync(IDbTransaction transaction, CancellationToken ct)
        { 
            return (await base.GetAllAsync(transaction, ct)).OfType<BaseXPContract>();
        }

        /// <summary>
        /// Reads only the keys it knows from the filter dictionary and ignores all others. Each
        /// recognised key overwrites its local value, so every criterion keeps its last parsed
        /// value. The returned object is the Query built at the end.
        /// </summary>
        public override object RestoreCollectionFilter(
            string moduleId, 
            List<long> aviableUserFilials, 
            long currentUserFilial, 
            List<long> aviableUserCompanies, 
            long currentUserId,
            List<string> currentUserRoles,  
            Dictionary<String, String> filter, 
            int? pageNumber = null, int? pageSize = default(int?), string sortProperty = null, 
            SortModes orderDirection = SortModes.asc
            )
        {
            string txtSearch = null;
            List<XPContractStates?> contractStates = null;
            XPContractStates? state = null;
            bool? contractBalanceState = null;

            // Passed to GetContractsFilter as the expected-client-action mode. 0 adds no condition
            // and 1 requires an empty expected action.
            int index = 0;
            const string inVal = "Неважно";
            string clientValue = "";
            long? timeFrom = null;
            long? timeTo = null;
            DateTime? dateStartFrom = null;
            DateTime? dateStartTo = null;
            DateTime? dateEndFrom = null;
            DateTime? dateEndTo = null;
            DateTime? dateCreateFrom = null;
            DateTime? dateCreateTo = null;
            DateTime? lastModificationFrom = null;
            DateTime? lastModificationTo = null;
            string defaultClientValue = null;


            List<string> flags = null;
            List<string> excludedFlags = null;
            List<string> tasks = null;

            List<long> filialIds = null;
            List<long> fromFilialIds = null;

            IEnumerable<ClientLegalStatusTypes?> clientLegalStatuses = null;
            IEnumerable<ClientLoyaltyStatusTypes?> clientLoyaltyStatuses = null;

            List<XPContractBaseTypes> contractTypes = null;

            // Passed as the totalBalance argument of GetContractsFilter.
            bool? positiveBalanceContracts = null;

            List<string> autoClassCodes = null;

            // Int32.MaxValue marks a bound as unset. The same value is the parse fallback for the
            // text boxes below, so unparsable input also leaves the bound unset.
            int fromBalanceLevel = Int32.MaxValue;
            int toBalanceLevel = Int32.MaxValue;
            List<long> moneyMoveCompanyIds = null;
            // These switches stay false unless their checkbox key is present and restores to true.
            bool isOverdueContracts = false;
            int overdueDaysFrom = Int32.MaxValue;
            int overdueDaysTo = Int32.MaxValue;
            bool depositReturn = false;
            bool tarifChanged = false;
            bool isOpenAccountsReceivable = false;
            List<string> contractMethodOfUse = null;
            bool hasESign = false;
            bool appliedPromocode = false;
            // Nothing derived from the dictionary is used until the loop ends, because relative
            // time codes and defaults are resolved afterwards.
            foreach (var key in filter.Keys)
            {
                var value = filter[key];
                switch (key)
                {
                    case "txtSmartFilter":
                        txtSearch = value;
                        break;
                    // An unparsable type value leaves contractTypes null, which later brings in
                    // the three-type default list.
                    case "ddlContractType":
                        {
                            var typeVal = DtoUtils.RestoreLongValue(value);
                            if (typeVal == null)
                                break;
                            contractTypes = new List<XPContractBaseTypes>()
                            {
                                (XPContractBaseTypes) typeVal.Value
                            };
                            break;
                        }
                    // A single chosen state. After the loop it replaces whatever state list was
                    // derived.
                    case "ddlContractsStateFilter":
                        {
                            var stateVal = DtoUtils.RestoreLongValue(value);
                            if (stateVal == null)
                                break;
                            state = (XPContractStates?)stateVal;
                            break;
                        }
                    // 1 becomes true (balance above zero) and any other number becomes false
                    // (balance below zero). A contract with a zero balance matches neither choice.
                    case "ddlContractBalanceFilter":
                        {
                            var stateVal = DtoUtils.RestoreLongValue(value);
                            if (stateVal == null)
                                break;
                            contractBalanceState = stateVal == 1;
                            break;
                        }
                    // "-1" only sets clientValue and leaves index at 0, so no condition follows.
                    // "1" asks for an empty expected action. Any other value sets clientValue to
                    // null. Index never exceeds 1 here, so the LIKE branch in GetContractsFilter
                    // is not reached from this method.
                    case "ddlContractsExpectedClientActionFilter":
                        if (value == "-1")
                            clientValue = inVal;
                        else if (value == "1")
                            index = 1;
                        else clientValue = defaultClientValue;
                        break;
                    // Relative day codes. They are turned into concrete dates after the loop and
                    // override any explicit start or end dates.
                    case "ddlContractsTimeFromFilter":                      
                        timeFrom = DtoUtils.RestoreLongValue(value);
                        break;
                    case "ddlContractsTimeToFilter":
                        timeTo = DtoUtils.RestoreLongValue(value);
                        break;
                    case "dateStartFrom":
                        dateStartFrom = DtoUtils.RestoreDate(value);
                        break;
                    case "dateStartTo":
                        dateStartTo = DtoUtils.RestoreDate(value);
                        break;
                    case "dateCreateFrom":
                        dateCreateFrom = DtoUtils.RestoreDate(value);
                        break;
                    case "dateCreateTo":
                        dateCreateTo = DtoUtils.RestoreDate(value);
                        break;
                    case "dateEndFrom":
                        dateEndFrom = DtoUtils.RestoreDate(value);
                        break;
                    case "dateEndTo":
                        dateEndTo = DtoUtils.RestoreDate(value);
                        break;
                    // Both filial lists go through DtoUtils.RestoreFilials with the user's
                    // available and current filials. GetContractsFilter later keeps only positive
                    // ids.
                    case "ddlFilialFrom":
                        fromFilialIds = DtoUtils.RestoreFilials(value, aviableUserFilials, currentUserFilial);
                        break;
                    case "ddlFilialTo":
                        filialIds = DtoUtils.RestoreFilials(value, aviableUserFilials, currentUserFilial);
                        break;
                    case "ddlFlags":
                        flags = DtoUtils.RestoreFlags(value);
                        break;
                    case "ctrlExcludedFlags":
                        excludedFlags = DtoUtils.RestoreFlags(value);
                        break;
                    case "ddlClientLegalType":
                        {
                            var listVal = DtoUtils.RestoreLongCollection(value);
                            if (listVal == null)
                                break;
                            clientLegalStatuses = listVal.Select(x => (ClientLegalStatusTypes?)x).ToList();
                            break;
                        }
                    case "ddlClientLoyaltyStatus":
                        {
                            var listVal = DtoUtils.RestoreLongCollection(value);
                            if (listVal == null)
                                break;
                            clientLoyaltyStatuses = listVal.Select(x => (ClientLoyaltyStatusTypes?)x).ToList();
                            break;
                        }
                    case "ddlTasks":
                        tasks = DtoUtils.RestoreStringCollection(value);
                        break;
                    case "ddlAutoClass":
                        autoClassCodes = DtoUtils.RestoreStringCollection(value);
                        break;
                    // Balance bounds are inclusive and apply to TotalBalanceSumSt near the end of
                    // this method.
                    case "txtBalanceStart":
                        fromBalanceLevel = CommonTools.GetInt(value, Int32.MaxValue);
                        break;
                    case "txtBalanceEnd":
                        toBalanceLevel = CommonTools.GetInt(value, Int32.MaxValue);
                        break;
                    // Restored against the user's available companies. The result is compared with
                    // the configured company count after GetContractsFilter returns.
                    case "ddlMoneyMoveCompany":
                        moneyMoveCompanyIds = DtoUtils.RestoreCompanies(value, aviableUserCompanies);
                        break;
                    case "chbIsOverdueContracts":
                        isOverdueContracts = DtoUtils.RestoreBoolValueWithDefault(value);
                        break;
                    case "txtOverdueDaysFrom":
                        overdueDaysFrom = CommonTools.GetInt(value, Int32.MaxValue);
                        break;
                    case "txtOverdueDaysTo":
                        overdueDaysTo = CommonTools.GetInt(value, Int32.MaxValue);
                        break;
                    case "chbDepositReturn":
                        depositReturn = DtoUtils.RestoreBoolValueWithDefault(value);
                        break;
                    case "chbTarifChanged":
                        tarifChanged = DtoUtils.RestoreBoolValueWithDefault(value);
                        break;
                    case "chbIsOpenAccountsReceivable":
                        isOpenAccountsReceivable = DtoUtils.RestoreBoolValueWithDefault(value);
                        break;
                    case "ddlContractMethodOfUse":
                        contractMethodOfUse = DtoUtils.RestoreStringCollection(value);
                        break;
                    case "chbHasESign":
                        hasESign = DtoUtils.RestoreBoolValueWithDefault(value);
                        break;
                    case "chbAppliedPromocode":
                        appliedPromocode = DtoUtils.RestoreBoolValueWithDefault(value);
                        break;
                    // The lower bound is cut to midnight, so the whole first day is included.
                    case "dtLastModificationFrom":
                        lastModificationFrom = DtoUtils.RestoreDate(value);
                        if (lastModificationFrom != null)
                            lastModificationFrom = lastModificationFrom.Value.Date;
                        break;
                    // Moved to the next midnight because GetContractsFilter compares Modified with
                    // Less. A value of 10:30 on day D becomes 00:00 on D+1, which includes all of
                    // day D.
                    case "dtLastModificationTo":
                        lastModificationTo = DtoUtils.RestoreDate(value);
                        if (lastModificationTo != null)
                            lastModificationTo = lastModificationTo.Value.Date.AddDays(1);
                        break;

                }
            }
            // Code 1 gives today and code 2 gives tomorrow, each as a half-open [midnight, next
            // midnight) range. Otherwise an explicit end date is pushed forward one day to suit
            // the Less comparison. Codes 1 and 2 replace any dates typed by the user.
            switch (timeFrom)
            {
                case 1:
                    dateStartFrom = DateTime.Now.Date;
                    dateStartTo = DateTime.Now.AddDays(1).Date;
                    break;
                case 2:
                    dateStartFrom = DateTime.Now.AddDays(1).Date;
                    dateStartTo = DateTime.Now.AddDays(2).Date;
                    break;
                default:
                    if (dateStartTo != null)
                        dateStartTo = dateStartTo.Value.AddDays(1);
                    break;
            }
            // Code 1 is yesterday, 2 today and 3 tomorrow, each a half-open day range. Code 4
            // drops the lower bound and uses the current moment, not midnight, as the exclusive
            // upper bound. Any other code pushes an explicit end date forward one day.
            switch (timeTo)
            {
                case 1:
                    dateEndFrom = DateTime.Now.AddDays(-1).Date;
                    dateEndTo = DateTime.Now.Date;
                    break;
                case 2:
                    dateEndFrom = DateTime.Now.Date;
                    dateEndTo = DateTime.Now.AddDays(1).Date;
                    break;
                case 3:
                    dateEndFrom = DateTime.Now.AddDays(1).Date;
                    dateEndTo = DateTime.Now.AddDays(2).Date;
                    break;
                case 4:
                    dateEndFrom = null;
                    dateEndTo = DateTime.Now;
                    break;
                default:
                    if (dateEndTo != null)
                        dateEndTo = dateEndTo.Value.AddDays(1);
                    break;
            }
            // contractStates is still null here, because the loop never assigns it. A null time
            // code makes the lifted comparison false, so the six-state list is used only when a
            // positive relative day code was chosen.
            if (contractStates == null)
            {
                if (timeFrom > 0 || timeTo > 0)
                    contractStates = new List<XPContractStates?>
                    {
                        XPContractStates.ReadyToClient,
                        XPContractStates.CanceledClient,
                        XPContractStates.TransferToClient,
                        XPContractStates.InspectionFromClient,
                        XPContractStates.ReturnedFromClient,
                        XPContractStates.Closed
                    };
            }
            // A single explicit state wins over the six-state list derived from the time codes.
            if (state != null)
            {
                contractStates = new List<XPContractStates?> { state };
            }
            // With no type chosen, Repairment, Regular and VehicleMovement are searched. Delivery
            // contracts are then excluded.
            if (contractTypes == null)
                contractTypes = new List<XPContractBaseTypes>
                {
                    XPContractBaseTypes.Repairment,
                    XPContractBaseTypes.Regular,
                    XPContractBaseTypes.VehicleMovement
                };


            // Passes -1 and an empty column name, so user-column filtering is off, and null repair
            // codes. The extra conditions below are added to the returned Query.
            var select = GetContractsFilter(contractStates, contractBalanceState, dateStartFrom, dateStartTo, dateEndFrom, dateEndTo, lastModificationFrom, lastModificationTo, index, clientValue, txtSearch, flags, excludedFlags, tasks, filialIds,fromFilialIds, clientLegalStatuses, clientLoyaltyStatuses, positiveBalanceContracts, contractTypes, autoClassCodes, -1, "", null, contractMethodOfUse, hasESign, appliedPromocode);
            // Creation date range: from midnight of the first day up to, but not including,
            // midnight after the last day.
            if (dateCreateFrom != null && dateCreateFrom != null) select.Condition(CoreFields.Created, SearchSign.GreaterOrEqual, dateCreateFrom.Value.Date);
            if (dateCreateTo != null && dateCreateTo != null) select.Condition(CoreFields.Created, SearchSign.Less, dateCreateTo.Value.Date.AddDays(1));
            // Each checkbox adds a strict greater-than-zero test on its stored column.
            if (depositReturn)
                select = select.Condition("DepositBalanceSt", SearchSign.Greater, 0);
            if (tarifChanged)
                select = select.Condition("TarifChanged", SearchSign.Greater, 0);
            #region filter by company
            // If the number of positive selected ids equals the number of configured companies,
            // the selection counts as all companies and no condition is added. With three
            // companies configured, [1,2,3] adds nothing and [1,2] adds companyId IN (1,2) OR
            // companyId <= 0. A single id [1] adds only the IN test.
            if (moneyMoveCompanyIds != null)
            {
                var allCompanies = moneyMoveCompanyIds.Count(x => x > 0) == XL.Base.Companies.Config.CompaniesBuffer.Values.Count;
                if (!allCompanies)
                {
                    var companyQuery = new BaseXPContractItemsFactory().CreateNewEmptyFilter();
                    companyQuery.Or().Condition("companyId", SearchSign.In, moneyMoveCompanyIds);
                    if (moneyMoveCompanyIds.Count(x => x > 0) > 1) 
                        companyQuery.Or().Condition("companyId", SearchSign.LessOrEqual, 0);
                    select = select.And(companyQuery);
                }
            }
            #endregion
            #region overdue
            // Excludes contracts whose FirstDebtDateSt equals MaxSystemDate, then bounds the debt
            // date by day counts. On day D, overdueDaysFrom 3 gives FirstDebtDateSt <= D-2 and
            // overdueDaysTo 10 gives FirstDebtDateSt >= D-10. Unset bounds fall back to
            // MaxSystemDate and MinSystemDate.
            if (isOverdueContracts)
            {
                select.Condition("FirstDebtDateSt", SearchSign.NotEqual, A2.Libs.DateTime2.MaxSystemDate); //условие только для несписанных договоров

                var from = overdueDaysFrom != Int32.MaxValue
                    ? (DateTime.Now.Date.AddDays(-overdueDaysFrom + 1))
                    : A2.Libs.DateTime2.MaxSystemDate; 
                select.Condition("FirstDebtDateSt", SearchSign.LessOrEqual, from);
                var to = overdueDaysTo != Int32.MaxValue ? DateTime.Now.Date.AddDays(-overdueDaysTo) : A2.Libs.DateTime2.MinSystemDate;  
                select.Condition("FirstDebtDateSt", SearchSign.GreaterOrEqual, to);
            }
            #endregion
            #region balance level
            // Each bound is applied only when it was parsed, since MaxValue means unset. Both
            // bounds are inclusive.
            if (fromBalanceLevel != Int32.MaxValue)
                select.Condition(XPContractFields.TotalBalanceSumSt, SearchSign.GreaterOrEqual, fromBalanceLevel);
            if (toBalanceLevel != Int32.MaxValue)
                select.Condition(XPContractFields.TotalBalanceSumSt, SearchSign.LessOrEqual, toBalanceLevel);
            #endregion
            #region open receivables
            // Only contracts with a positive AccountsReceivableId match.
            if (isOpenAccountsReceivable)
                select.Condition("AccountsReceivableId", SearchSign.Greater, 0);
            #endregion
            // The Query is returned as object because it implements the base override's signature.
            return select;
        }

        /// <summary>
        /// Builds a conjunctive Query from CreateNewFilter. A null or empty argument adds nothing
        /// for its criterion, so with all arguments empty only the fixed leading condition remains.
        /// Several calls ignore the returned Query, so they rely on Condition and And changing
        /// Select in place.
        /// </summary>
        public Query GetContractsFilter(
            List<XPContractStates?> contractFilterStates, 
            bool? contractsBalanceState,
            DateTime? dateStartFrom,
            DateTime? dateStartTo,
            DateTime? dateEndFrom,
            DateTime? dateEndTo,
            DateTime? lastModificationFrom,
            DateTime? lastModificationTo,
            long contractExpectedClientActionIndex,
            string contractExpectedClientActionValue,
            string stringPattern,
            List<string> flags,
            List<string> excludedFlags,
            List<string> tasks,
            List<long> filialIds,
            List<long> fromFilialIds,
            IEnumerable<ClientLegalStatusTypes?> clientLegalStatuses,
            IEnumerable<ClientLoyaltyStatusTypes?> clientLoyaltyStatuses,
            bool? totalBalance,
            List<XPContractBaseTypes> contractTypes,
            List<string> autoClassCodes = null,
            long userIdForFiltering = -1,
            string userFilterColumnName = "",
            List<long> repairCodes = null,
            List<string> contractMethodOfUse = null,
            bool hasESign = false,
            bool appliedPromocode = false
            )
        {
            var Select = CreateNewFilter();
			// Every filter built here and in GetContractsByAutosFilter starts with this fixed
			// condition.
			Select.Condition(48, SearchSign.Greater, -3L);
			if (contractTypes != null && contractTypes.Any())
			{
				// Enum values are converted to long before the IN comparison.
				Select.Condition(XPContractItemFields.XPContractBaseType, SearchSign.In, contractTypes.Select(x => (long)x).ToList());	
			}
            // Null entries are skipped, so a list holding only nulls adds no condition.
            // [ReadyToClient, Closed] becomes the group (state = ReadyToClient OR state = Closed),
            // which is ANDed into Select.
            if (contractFilterStates != null && contractFilterStates.NotNull().Any())
            {
                var stateFilter = CreateNewEmptyFilter();
                foreach (var state in contractFilterStates.NotNull())
                    stateFilter = stateFilter.Or().Condition(XPContractFields.ContractCustomState, (long)state);
                Select = Select.And(stateFilter);
            }
            // true requires a balance above zero and false a balance below zero, so zero balances
            // are left out either way.
            if (contractsBalanceState != null)
            {
                Select.Condition(XPContractFields.TotalBalanceSumSt,
                    contractsBalanceState == true ? SearchSign.Greater : SearchSign.Less,
                    0);
            }
            // End dates use a half-open range [from, to). That is why callers push an inclusive
            // end date forward one day before calling.
            if (dateEndFrom != null &&
                dateEndTo != null)
            {
                Select.Condition(CoreFields.DateTimeTo, SearchSign.GreaterOrEqual, dateEndFrom);
                Select.Condition(CoreFields.DateTimeTo, SearchSign.Less, dateEndTo);
            }
            else if (dateEndFrom != null)
            {
                Select.Condition(CoreFields.DateTimeTo, SearchSign.GreaterOrEqual, dateEndFrom);
            }
            else if (dateEndTo != null)
            {
                Select.Condition(CoreFields.DateTimeTo, SearchSign.Less, dateEndTo);
            }
            // Start dates use the same half-open scheme as end dates, with either side optional.
            if (dateStartFrom != null &&
                dateStartTo != null)
            {
                Select.Condition(CoreFields.DateTimeFrom, SearchSign.GreaterOrEqual, dateStartFrom);
                Select.Condition(CoreFields.DateTimeFrom, SearchSign.Less, dateStartTo);
            }
            else if (dateStartFrom != null)
            {
                Select.Condition(CoreFields.DateTimeFrom, SearchSign.GreaterOrEqual, dateStartFrom);
            }
            else if (dateStartTo != null)
            {
                Select.Condition(CoreFields.DateTimeFrom, SearchSign.Less, dateStartTo);
            }
            if (lastModificationFrom != null)
            {
                Select = Select.Condition(CoreFields.Modified, SearchSign.GreaterOrEqual, lastModificationFrom.Value);
            }
            if (lastModificationTo != null)
            {
                Select = Select.Condition(CoreFields.Modified, SearchSign.Less, lastModificationTo.Value);
            }
            // Mode 1 requires an empty ExpectedClientAction. Any larger value requires the column
            // to contain the given text. Zero or negative values add no condition.
            if (contractExpectedClientActionIndex > 0)
            {
                if (contractExpectedClientActionIndex == 1)
                    Select.Condition(XPContractFields.ExpectedClientAction, "");
                else Select.Condition(XPContractFields.ExpectedClientAction, SearchSign.Like,
                    "%" + contractExpectedClientActionValue + "%");
            }

            if (autoClassCodes != null && autoClassCodes.Any())
            {
                Select.Condition(XPContractFields.AutoClassCode, SearchSign.In, autoClassCodes);
            }


            // The free-text OR group is ANDed in before the flag conditions. Null or empty text
            // leaves Select unchanged.
            Select = AppendTextSubQuery(Select, stringPattern);

            // Config.UseOldVersion selects between two stored flag encodings. When it is true, the
            // JSON text in dogFlags is matched. Otherwise FlagCodes is matched, where each code
            // sits between pipes.
            if (Config.UseOldVersion(new DateTime(2024, 8, 1), nameof(BaseXPContractItemsFactory), "GetContractsFilter", true))
            {
                if (flags != null)
                {
                    if (flags.Count > 0)
                    {
                        var flagsFilter = CreateNewEmptyFilter();
                        // A list holding one empty string means "contracts without flags": an
                        // empty dogFlags or "[]" in this branch.
                        if (flags.Count == 1 && String.IsNullOrEmpty(flags[0]))
                        {
                            flagsFilter.Or()
                                .Condition("dogFlags", SearchSign.Equal, "")
                                .Condition("dogFlags", SearchSign.Equal, "[]");
                        }
                        else foreach (var flag in flags)
                                flagsFilter.Or().Condition("dogFlags", SearchSign.Like, ("%TemplateId\":" + flag + ",%"));
                        Select.And(flagsFilter);
                    }

                }
                if (excludedFlags != null)
                {
                    if (excludedFlags.Count > 0)
                    {
                        // Each excluded flag is added as a separate AND NOT LIKE condition, so a
                        // contract carrying any one of them is dropped.
                        foreach (var flag in excludedFlags)
                            Select.AndNot().Condition("dogFlags", SearchSign.Like, ("%TemplateId\":" + flag + ",%"));
                        Select.And();
                    }
                }
            }
            else
            {
                if (flags != null)
                {
                    if (flags.Count > 0)
                    {
                        var flagsFilter = CreateNewEmptyFilter();
                        // In this branch, "no flags" means an empty FlagCodes value only.
                        if (flags.Count == 1 && String.IsNullOrEmpty(flags[0]))
                        {
                            flagsFilter.Condition(XPContractItemFields.FlagCodes, SearchSign.Equal, "");
                        }
                        else foreach (var flag in flags)
                                flagsFilter.Or().Condition(XPContractItemFields.FlagCodes, SearchSign.Like, ("%|" + flag + "|%"));
                        Select.And(flagsFilter);
                    }

                }
                if (excludedFlags != null)
                {
                    if (excludedFlags.Count > 0)
                    {
                        foreach (var flag in excludedFlags)
                            Select.AndNot().Condition(XPContractItemFields.FlagCodes, SearchSign.Like, ("%|" + flag + "|%"));
                        Select.And();
                    }
                }
            }

            // Uses the same scheme as the flags. A single empty entry matches an empty value or
            // "[]". Otherwise each code must appear as "TaskItemCode":"code" in the JSON, and the
            // matches are ORed.
            if (tasks != null)
            {
                if (tasks.Count > 0)
                {
                    var taskFilter = CreateNewEmptyFilter();
                    if (tasks.Count == 1 && String.IsNullOrEmpty(tasks[0]))
                    {
                        taskFilter.Or()
                            .Condition(XPContractItemFields.BusinessTasksInfo, SearchSign.Equal, "")
                            .Condition(XPContractItemFields.BusinessTasksInfo, SearchSign.Equal, "[]");
                    }
                    else foreach (var taskCode in tasks)
                            taskFilter.Or().Condition(XPContractItemFields.BusinessTasksInfo,
                                SearchSign.Like, @"%TaskItemCode"":""" + taskCode + @"""%");
                    Select.And(taskFilter);
                }

            }
            // Only positive filial ids are used. [-1, 0] adds nothing, while [-1, 5] adds
            // FromFilialId IN (5).
            if (fromFilialIds != null)
            {
                if (fromFilialIds.Count(x => x > 0) > 0)
                    Select.Condition( XPContractItemFields.FromFilialId, SearchSign.In, fromFilialIds.Where(x => x > 0));

            }
            if (filialIds != null)
            {
                if (filialIds.Count(x => x > 0) > 0)
                    Select.Condition(CoreFields.Filial, SearchSign.In, filialIds.Where(x => x > 0));

            }

            // Null statuses are dropped before the values are converted to long, so an all-null
            // list adds no condition.
            var clientLegalStatusIds = clientLegalStatuses != null
                ? clientLegalStatuses.NotNull().Select(s => (long)s.Value).ToList()
                : null;
            if (clientLegalStatusIds != null && clientLegalStatusIds.Any())
                Select = Select.Condition(XPContractFields.ClientLegalStatus, SearchSign.In, clientLegalStatusIds);

            var clientLoyaltyStatusIds = clientLoyaltyStatuses != null
                            ? clientLoyaltyStatuses.NotNull().Select(s => (long)s.Value).ToList()
                            : null;
            if (clientLoyaltyStatusIds != null && clientLoyaltyStatusIds.Any())
                Select = Select.Condition(XPContractFields.ClientLoyaltyStatus, SearchSign.In, clientLoyaltyStatusIds);
            // Unlike contractsBalanceState, true here includes zero (>= 0) and false means below
            // zero.
            if (totalBalance != null)
                Select = Select.Condition(XPContractFields.TotalBalanceSumSt,
                    totalBalance == true ? SearchSign.GreaterOrEqual : SearchSign.Less,
                    decimal.Zero);
            // Runs only with a positive user id and a column name. ParseField either yields a
            // numeric column id, which is preferred, or a property name. If it yields neither, no
            // condition is added.
            if (userIdForFiltering > 0 &&
                !String.IsNullOrEmpty(userFilterColumnName))
            {
                var userPropertiesName = "";
                var columnId = -1L;
                CoreValues.ParseField(userFilterColumnName, out columnId, out var coreField, out userPropertiesName);
                if (columnId > 0)
                    Select = Select.Condition(columnId, userIdForFiltering);
                else if (!String.IsNullOrEmpty(userPropertiesName))
                    Select = Select.Condition(userPropertiesName, userIdForFiltering);
            }
            // Repair codes are matched against ContractCustomState in addition to any state group
            // added above, so both must hold.
            if (repairCodes != null && repairCodes.Count > 0)
            {
                Select = Select.Condition(XPContractFields.ContractCustomState, SearchSign.In, repairCodes);
            }

            if (contractMethodOfUse != null && contractMethodOfUse.Any())
            {
                Select = Select.Condition(XPContractFields.ContractMethodOfUse, SearchSign.In, contractMethodOfUse);
            }

            // Requires a non-empty ESignJson value.
            if (hasESign)
            {
                Select.Condition(XPContractFields.ESignJson, SearchSign.NotEqual, "");
            }

            // Requires a non-empty AppliedPromoCode value.
            if (appliedPromocode)
            {
                Select.Condition(XPContractFields.AppliedPromoCode, SearchSign.NotEqual, "");
            }

            return Select;
        }

        /// <summary>
        /// A null filter throws, while null or empty text returns the filter unchanged. Otherwise
        /// one OR group over client name, codes, custom attributes, repair fields, description,
        /// comments, flags and car brand is ANDed into the filter.
        /// </summary>
        public Query AppendTextSubQuery(Query filter, string txtSearch)
        {
            if (filter == null)
                throw new ArgumentNullException(nameof(filter));

            if (String.IsNullOrEmpty(txtSearch))
                return filter;

            // The group starts in OR mode, so every Condition below widens it. Only after the And
            // at the end does it narrow the caller's filter.
            var subQuery = CreateNewEmptyFilter().Or();
            subQuery = subQuery.Condition(XPContractFields.FullClientFIO, SearchSign.Like, txtSearch.ToBothLikeString());
            subQuery = subQuery.Condition((int)ContractFields.Code, SearchSign.Like, txtSearch.ToBothLikeString());
            // The shared contract number is tested for exact equality here, and again with LIKE
            // through XPContractItemFields further down.
            subQuery = subQuery.Condition((int)ContractFields.SingleContractNumber, SearchSign.Equal, txtSearch);
            subQuery = subQuery.Condition((int)ContractFields.Discount, SearchSign.Like, txtSearch.ToBothLikeString());
            subQuery = subQuery.Condition(XPContractItemFields.CustomCode1, SearchSign.Like, txtSearch.ToBothLikeString());
            subQuery = subQuery.Condition(XPContractItemFields.CustomCode2, SearchSign.Like, txtSearch.ToBothLikeString());
            subQuery = subQuery.Condition(XPContractItemFields.Annotation, SearchSign.Like, txtSearch.ToBothLikeString());
            subQuery = subQuery.Condition(XPContractItemFields.CustomAttribute1, SearchSign.Like, txtSearch.ToBothLikeString());
            subQuery = subQuery.Condition(XPContractItemFields.CustomAttribute2, SearchSign.Like, txtSearch.ToBothLikeString());
            subQuery = subQuery.Condition(XPContractItemFields.CustomAttribute3, SearchSign.Like, txtSearch.ToBothLikeString());
            subQuery = subQuery.Condition(XPContractItemFields.CustomAttribute4, SearchSign.Like, txtSearch.ToBothLikeString());
            subQuery = subQuery.Condition(XPContractItemFields.CustomAttribute5, SearchSign.Like, txtSearch.ToBothLikeString());
            subQuery = subQuery.Condition(XPContractItemFields.CustomAttribute6, SearchSign.Like, txtSearch.ToBothLikeString());
            subQuery = subQuery.Condition(XPContractItemFields.CustomAttribute7, SearchSign.Like, txtSearch.ToBothLikeString());
            subQuery = subQuery.Condition(XPContractItemFields.CustomAttribute8, SearchSign.Like, txtSearch.ToBothLikeString());
            subQuery = subQuery.Condition(XPContractItemFields.CustomAttribute9, SearchSign.Like, txtSearch.ToBothLikeString());
            subQuery = subQuery.Condition(XPContractItemFields.CustomAttribute10, SearchSign.Like, txtSearch.ToBothLikeString());
            subQuery = subQuery.Condition(XPContractItemFields.SingleContractNumber, SearchSign.Like, txtSearch.ToBothLikeString());

            subQuery = subQuery.Condition(XPContractItemFields.RepairTypeName, SearchSign.Like, txtSearch.ToBothLikeString());
            subQuery = subQuery.Condition(XPContractItemFields.RepairReasons, SearchSign.Like, txtSearch.ToBothLikeString());
            subQuery = subQuery.Condition(XPContractFields.Description, SearchSign.Like, txtSearch.ToBothLikeString());
            subQuery = subQuery.Condition("comments", SearchSign.Like, txtSearch.ToBothLikeString());
            subQuery = subQuery.Condition(XPContractFields.Flags, SearchSign.Like, txtSearch.ToBothLikeString());
            subQuery = subQuery.Condition(XPContractFields.CarBrand, SearchSign.Like, txtSearch.ToBothLikeString());
            // Text that parses as a positive number also matches the object id. "1234" adds
            // ObjectId = 1234, while "abc" falls back to -1 and "0" is not positive, so neither
            // adds an id test.
            var someLong = CommonTools.GetLong(txtSearch, -1);
            if (someLong > 0)
                subQuery = subQuery.Condition(CoreFields.ObjectIdField, someLong);
            return filter.And(subQuery);
        }

        /// <summary>
        /// With empty text this is the plain CreateNewFilter query, with no text condition.
        /// </summary>
        public Query SearchContractsFilter(string text)
        {
            var Select = CreateNewFilter();
            return AppendTextSubQuery(Select, text);
        }

        /// <summary>
        /// Finds the single contract that held the vehicle at the given moment. The query runs
        /// inside the given transaction, or one supplied by TransactionHelper, and returns null
        /// when no contract qualifies.
        /// </summary>
        public async Task<ClientHolderInfo> GetDogovorBindingInfoByAutoAndDateAsync(
     long autoId,
     DateTime fineDateTime,
     IDbTransaction transaction,
     CancellationToken ct)
        {
            return await TransactionHelper.InTransactionAsync<ClientHolderInfo>(async (t, cc) =>
            {
                // Physical column names are formed as Property_1_ followed by the property id that
                // CoreValues resolves for this table.
                string fioColumn = $"Property_1_{CoreValues.GetPropertyId(TableId, XPContractFields.FullClientFIO)}";
                string dateToCol = $"Property_1_{CoreValues.GetPropertyId(TableId, XPContractFields.DateTimeTo)}";
                string dateFromCol = $"Property_1_{CoreValues.GetPropertyId(TableId, XPContractFields.DateTimeFrom)}";
                string categoryCol = $"Property_1_{CoreValues.GetPropertyId(TableId, XPContractFields.ClientCategory)}";
                string loyaltyStatusCol = $"Property_1_{CoreValues.GetPropertyId(TableId, XPContractFields.ClientLoyaltyStatus)}";
                string legalStatusCol = $"Property_1_{CoreValues.GetPropertyId(TableId, XPContractFields.ClientLegalStatus)}";
                string clientCardNumberCol = $"Property_1_{CoreValues.GetPropertyId(TableId, XPContractFields.ClientCardNumber)}";
                string fromFilialIdCol = $"Property_1_{CoreValues.GetPropertyId(TableId, XPContractFields.FromFilialId)}";
                string fromMethodOfUseCol = $"property_1_{CoreValues.GetPropertyId(TableId, XPContractFields.ContractMethodOfUse)}";

                string stateCol = $"property_1_{CoreValues.GetPropertyId(TableId, ContractFields.ContractCustomState)}";

                // Only the vehicle id and the moment are SQL parameters. Column names and state
                // numbers are written into the text. Among matches, the one with the highest Id is
                // returned. It must have a state at or above ReadyToClient other than
                // CanceledBack, and a start and end that enclose the moment inclusively.
                string sql =
                  $"SELECT TOP 1 Id, Property_1_11, {fioColumn}, Property_1_133, {categoryCol}, {loyaltyStatusCol}, {legalStatusCol}," +
                $" {clientCardNumberCol}, {fromFilialIdCol}, {fromMethodOfUseCol}" +
                  $"  FROM Items_16 " +
                  $"WHERE {string.Format("{0} >= {1} and {2} <> {3} and ", stateCol, (long)XPContractStates.ReadyToClient, stateCol, (long)XPContractStates.CanceledBack)}" +
                  $"Property_1_5 = @autoId " +
                  $"AND {dateToCol} >= @fine AND {dateFromCol} <= @fine " +
                  $"ORDER BY Id DESC";

                // The casts require a SqlClient connection and transaction; any other provider
                // throws InvalidCastException here.
                using (var command = new SqlCommand(sql, (SqlConnection)t.Connection, (SqlTransaction)t))
                {
                    command.Parameters.AddWithValue("@autoId", autoId);
                    command.Parameters.AddWithValue("@fine", fineDateTime);

                    using (var reader = await command.ExecuteReaderAsync(cc))
                    {
                        // No row means no contract covered the vehicle at that moment, so the
                        // method returns null.
                        if (!reader.HasRows || !reader.Read())
                            return null;

                        // The numeric columns go through Convert.ToInt64, which throws on a
                        // database NULL. The text columns go through ToString, which turns a NULL
                        // into an empty string.
                        long contractId = Convert.ToInt64(reader["Id"]);
                        long clientId = Convert.ToInt64(reader["Property_1_11"]);
                        var clientFIO = reader[fioColumn].ToString() ?? string.Empty;
                        var contractNumber = reader["Property_1_133"].ToString() ?? string.Empty;
                        var category = reader[categoryCol].ToString() ?? string.Empty;
                        var loyaltyState = Convert.ToInt64(reader[loyaltyStatusCol]);
                        var legalState = Convert.ToInt64(reader[legalStatusCol]);
                        var clientCardNumber = reader[clientCardNumberCol].ToString() ?? string.Empty;
                        long fromFilialId = Convert.ToInt64(reader[fromFilialIdCol]);
                        var fromMethodOfUse = reader[fromMethodOfUseCol].ToString() ?? string.Empty;

                        return new ClientHolderInfo
                        {
                            Type = BaseObjectTypes.Dogovor,
                            Id = contractId,
                            Name = contractNumber,
                            ClientId = clientId,
                            ClientName = clientFIO,
                            ClientCategory = category,
                            LoyaltyType = (ClientLoyaltyStatusTypes)loyaltyState,
                            LegalType = (ClientLegalStatusTypes)legalState,
                            clientCardNumber = clientCardNumber,
                            FromFilialId = fromFilialId,
                            FromMethodOfUse = fromMethodOfUse,
                        };
                    }
                }
            }, transaction, ct);
        }

        /// <summary>
        /// Matches contracts for the given vehicles that are not cancelled and whose period
        /// overlaps [dateFrom, dateTo]. For a range of day 10 to day 20, contracts from day 5 to
        /// 12, day 18 to 25, day 12 to 15 and day 5 to 25 match the first to fourth groups in turn.
        /// Results are ordered by start.
        /// </summary>
        public Query GetContractsByAutosFilter(List<long> autoIds, DateTime dateFrom, DateTime dateTo)
        {
            var Select = CreateNewFilter();
            Select.Condition(XPContractFields.AutoId, SearchSign.In, autoIds);
            Select.Condition(XPContractFields.ContractCustomState, SearchSign.NotIn, new  List<long>() { (long)XPContractStates.CanceledBack, (long)XPContractStates.CanceledClient });
            Select.Condition(48, SearchSign.Greater, -3L);
            var andQuery = CreateNewEmptyFilter();
            andQuery.Condition(CoreFields.DateTimeFrom, SearchSign.LessOrEqual, dateFrom);
            andQuery.Condition(CoreFields.DateTimeTo, SearchSign.GreaterOrEqual, dateFrom);
            var andQuery1 = CreateNewEmptyFilter();
            andQuery1.Condition(CoreFields.DateTimeFrom, SearchSign.LessOrEqual, dateTo);
            andQuery1.Condition(CoreFields.DateTimeTo, SearchSign.GreaterOrEqual, dateTo);
            var andQuery2 = CreateNewEmptyFilter();
            andQuery2.Condition(CoreFields.DateTimeFrom, SearchSign.GreaterOrEqual, dateFrom);
            andQuery2.Condition(CoreFields.DateTimeTo, SearchSign.LessOrEqual, dateTo);
            var andQuery3 = CreateNewEmptyFilter();
            andQuery3.Condition(CoreFields.DateTimeFrom, SearchSign.LessOrEqual, dateFrom);
            andQuery3.Condition(CoreFields.DateTimeTo, SearchSign.GreaterOrEqual, dateTo);
            // The four date groups are ORed together and then ANDed with the vehicle, state and
            // fixed conditions.
            var Query = Select.And(andQuery.Or(andQuery1).Or(andQuery2).Or(andQuery3));
            Query.OrderBy(CoreFields.DateTimeFrom);
            return Query;
        }
    /// <summary>
    /// Static helper. Each context object narrows the query further, so several objects must all
    /// match. Object types other than the four listed are ignored, and a null sequence throws when
    /// enumerated.
    /// </summary>
    public static Query ApplyGlobalSearchContext(Query query, IEnumerable<IBaseObject> seacrhContex)
        {
            foreach (var glSearch in seacrhContex)
            {
                switch (glSearch.BaseObjectType)
                {
                    case BaseObjectTypes.Client:
                        // A client matches through ClientId, or through a JSON text column
                        // containing "Id":<id>,. The comma keeps id 12 from matching 123.
                        var sub = new BaseXPContractItemsFactory().CreateNewFilter()
                            .Condition(XPContractFields.ClientId, glSearch.BaseObjectId);

                        sub = sub.Or()
                            .Condition(54, SearchSign.Like, $@"%""Id"":{glSearch.BaseObjectId},%");

                        query.And(sub);
                        break;

                    case BaseObjectTypes.Car:
                        query = query.Condition(XPContractFields.AutoId, glSearch.BaseObjectId);
                        break;

                    case BaseObjectTypes.Dogovor:
                        query = query.Condition(CoreFields.ObjectIdField, glSearch.BaseObjectId);
                        break;

                    // A person matches as manager, broker or closing manager of the contract.
                    case BaseObjectTypes.Person:
                        var subsub = new BaseXPContractItemsFactory().CreateNewFilter()
                            .Condition(XPContractFields.ManagerId, glSearch.BaseObjectId);

                        subsub = subsub.Or()
                            .Condition(XPContractFields.BrokerId, glSearch.BaseObjectId);

                        subsub = subsub.Or()
                            .Condition(XPContractFields.ClosedDogovorManager, glSearch.BaseObjectId);

                        query.And(subsub);
                        break;
                }
            }
            return query;

        }

        /// <summary>
        /// Внимание: без проверки на повторяющиеся удаления и без коммитов транзакции в процессе
        /// Внимание: не завязанные объекты (таски, приходы и т.п) не удаляются. Здесь же считается, что все остальные данные тоже уже сохранены в транзакции 
        /// </summary>
        public void SimpleRemoveContract(List<long> contractIds, IDbTransaction tran = null)
        {
            // Everything runs in the transaction that TransactionHelper gets from tran. A null or
            // empty id list does nothing, which also ends the recursion. Any statement that
            // reports failure throws with a message naming the data, and the remaining steps are
            // skipped.
            TransactionHelper.InTransaction(t => {
                if (contractIds != null &&
                    contractIds.Count > 0)
                {
                    // For ids 5 and 7 this gives "(5,7)", which is written straight into the SQL
                    // text of most statements below.
                    var strIds = $@"({string.Join(",", contractIds)})";
                    var sql = "";
                    // удаляем заявки
                    long requestIdPropertyId = CoreValues.GetPropertyId((long)A2ObjectTypes.DTOBJ_CONTRACT, XPContractFields.requestId);
                    // Request ids are read from the contract rows first, because those rows are
                    // deleted further down and the ids are needed again for calls, dialogs and
                    // notifications.
                    sql =
                         $@"select property_1_{requestIdPropertyId} from items_16 where " +
                         $@"Id in {strIds}";

                    var requestsIds = DB.Exec.GetIdsList(sql, (SqlTransaction)t);
                    if (requestsIds.Count > 0)
                    {
                         // Linked requests are removed in a single statement that covers all
                         // collected ids.
                         sql = $"delete from items_14 where Id in ({string.Join(",", requestsIds)})";

                        if (!DB.Exec.ExecuteNoQuery(sql, (SqlTransaction)t))
                            throw new Exception("Не удалось удалить связанные заявки");
                    }
                    // автомобили конраткта фиксируем на -1 (отсутствует)
                    Dictionary<string, long> carColumns = new Dictionary<string, long>
                        {
                            { "currentDogovorId", CoreValues.GetPropertyId((long)A2ObjectTypes.DTOBJ_CAR, XPCarInfoFields.CurrentDogovorId) },
                            { "currentDayPriceForCurrentConract", CoreValues.GetPropertyId((long)A2ObjectTypes.DTOBJ_CAR, XPCarInfoFields.CurrentDayPriceForCurrentConract) },
                            { "currentContractToTime", CoreValues.GetPropertyId((long)A2ObjectTypes.DTOBJ_CAR, XPCarInfoFields.CurrentContractToTime) },
                            { "currentContractFromTime", CoreValues.GetPropertyId((long)A2ObjectTypes.DTOBJ_CAR, XPCarInfoFields.CurrentContractFromTime) },
                            { "contractNumberSt", CoreValues.GetPropertyId((long)A2ObjectTypes.DTOBJ_CAR, XPCarInfoFields.ContractNumberSt) },
                            { "currentClientId", CoreValues.GetPropertyId((long)A2ObjectTypes.DTOBJ_CAR, MELVANOR.Common.Contracts.XPCarInfoFields.CurrentClientId) },
                            { "clientBalanceSt", CoreValues.GetPropertyId((long)A2ObjectTypes.DTOBJ_CAR, MELVANOR.Common.Contracts.XPCarInfoFields.ClientBalanceSt) },
                            { "clientFioSt", CoreValues.GetPropertyId((long)A2ObjectTypes.DTOBJ_CAR, MELVANOR.Common.Contracts.XPCarInfoFields.ClientFioSt) },
                            { "clientPhoneSt", CoreValues.GetPropertyId((long)A2ObjectTypes.DTOBJ_CAR, MELVANOR.Common.Contracts.XPCarInfoFields.ClientPhoneSt) },
                            { "expectedClientAction", CoreValues.GetPropertyId((long)A2ObjectTypes.DTOBJ_CAR, MELVANOR.Common.Contracts.XPCarInfoFields.ExpectedClientAction) },
                            { "finesGBDDBalanceSt", CoreValues.GetPropertyId((long)A2ObjectTypes.DTOBJ_CAR, MELVANOR.Common.Contracts.XPCarInfoFields.FinesGBDDBalanceSt) },
                            { "currentContractType", CoreValues.GetPropertyId((long)A2ObjectTypes.DTOBJ_CAR, MELVANOR.Common.Contracts.XPCarInfoFields.CurrentContractType) },
                            { "lastClosedContractId", CoreValues.GetPropertyId((long)A2ObjectTypes.DTOBJ_CAR, XPCarInfoFields.LastClosedContractId) }
                        };
                    // Cars whose current contract is being removed are reset: ids to -1, amounts
                    // and type to 0, times to 1900-01-01 and texts to empty. The update matches on
                    // the current contract column, which it also overwrites, so the row filter is
                    // applied before the values change.
                    sql = $"update items_12 " +
                          $"set property_1_{carColumns["currentDogovorId"]} = -1, property_1_{carColumns["currentDayPriceForCurrentConract"]} = 0, " +
                          $"property_1_{carColumns["currentContractToTime"]} = '1900-01-01', property_1_{carColumns["currentContractFromTime"]} = '1900-01-01', " +
                          $"property_1_{carColumns["contractNumberSt"]} = '', property_1_{carColumns["currentClientId"]} = -1, " +
                          $"property_1_{carColumns["clientBalanceSt"]} = 0, property_1_{carColumns["clientFioSt"]} = '', " +
                          $"property_1_{carColumns["clientPhoneSt"]} = '', property_1_{carColumns["expectedClientAction"]} = '', " +
                          $"property_1_{carColumns["finesGBDDBalanceSt"]} = 0, property_1_{carColumns["currentContractType"]} = 0 " +
                          $"where property_1_{carColumns["currentDogovorId"]} in {strIds}";

                    if (!DB.Exec.ExecuteNoQuery(sql, (SqlTransaction)t))
                        throw new Exception("Не удалось обновить связанные авто");
                    // A car that names a removed contract as its last closed one gets 0 in that
                    // field.
                    sql = $"update items_12 "+
                          $"set property_1_{carColumns["lastClosedContractId"]} = 0 "+
                          $"where property_1_{carColumns["lastClosedContractId"]} in {strIds}";

                    if (!DB.Exec.ExecuteNoQuery(sql, (SqlTransaction)t))
                        throw new Exception("Не удалось обновить связанные авто");

                    // удаляем акты передачи
                    var dogIdProp = CoreValues.GetPropertyId((long)A2ObjectTypes.ACT_VIEW, "dogId");
                    // Acts are found by their dogId property and deleted.
                    sql = "delete from items_11 where " +
                          $"property_1_{dogIdProp} in {strIds}";

                    if (!DB.Exec.ExecuteNoQuery(sql, (SqlTransaction)t))
                        throw new Exception("Не удалось удалить связанные акты");
                    //  Все платежи и начисления
                    sql = "delete from a2_tasks where " +
                          $"(dogId in {strIds} and baseObjectType = {(int)BaseObjectTypes.Dogovor})";

                    // Tasks tied to the contracts by dogId or by the secondary object reference
                    // are deleted in two separate statements.
                    if (!DB.Exec.ExecuteNoQuery(sql, (SqlTransaction)t))
                        throw new Exception("Не удалось удалить связанные платежи/начисления");
                    sql = "delete from a2_tasks where " +
                          $"(SecondaryObjectId in {strIds} and SecondaryObjectType = {(int)BaseObjectTypes.Dogovor})";

                    if (!DB.Exec.ExecuteNoQuery(sql, (SqlTransaction)t))
                        throw new Exception("Не удалось удалить связанные платежи/начисления");
                    //операции
                    sql = $"delete from dog_operations where objectId_2 in {strIds}";

                    // Operations referencing the contracts through objectId_2 or objectId_3 are
                    // deleted in two separate statements.
                    if (DB.Exec.ExecuteNoQuery(sql, (SqlTransaction)t) == false)
                        throw new Exception("Не удалось удалить связанные операции");
                    sql = $"delete from dog_operations where objectId_3 in {strIds}";

                    if (DB.Exec.ExecuteNoQuery(sql, (SqlTransaction)t) == false)
                        throw new Exception("Не удалось удалить связанные операции");
                    //ущерб
                    sql = $"delete from auto_damages where objectid_2 in {strIds}";

                    // Damage records linked to the contracts are deleted.
                    if (!DB.Exec.ExecuteNoQuery(sql, (SqlTransaction)t))
                        throw new Exception("Не удалось удалить связанный ущерб");
                    // таски сервисов
                    sql = "select Id from BusinessTask where " +
                          $"(PrimaryObjectCode in {strIds} and PrimaryObjectTypeLong = {(long)BaseObjectTypes.Dogovor})";

                    // Business task ids are collected from both the primary and the secondary link
                    // and made distinct. They are kept after the delete so their notifications can
                    // be removed later.
                    var taskCodes = DB.Exec.GetIdsList(sql, (SqlTransaction)t);
                    sql = "select Id from BusinessTask where " +
                          $"(SecondaryObjectCode in {strIds} and SecondaryObjectTypeLong = {(long)BaseObjectTypes.Dogovor})";

                    taskCodes.AddRange(DB.Exec.GetIdsList(sql, (SqlTransaction)t));
                    taskCodes = taskCodes.Distinct().ToList();
                    if (taskCodes.Count > 0)
                    {
                        sql = $"delete from BusinessTask where Id in ({string.Join(",", taskCodes)})";

                        if (!DB.Exec.ExecuteNoQuery(sql, (SqlTransaction)t))
                            throw new Exception("Не удалось удалить связанные BusinessTask");
                    }
                    // удаление договора
                    sql = $"delete from items_16 where Id in {strIds}";

                    // The contract rows go only after the request ids and the dependents above
                    // have been dealt with.
                    if (!DB.Exec.ExecuteNoQuery(sql, (SqlTransaction)t))
                        throw new Exception("Не удалось удалить договоры");
                    // удаление штрафов
                    sql = $"delete from VehicleFine where ContractCode in {strIds}";
                    // Fines and calls are tied to the contracts by ContractCode.
                    if (!DB.Exec.ExecuteNoQuery(sql, (SqlTransaction)t))
                        throw new Exception("Не удалось удалить связанные штрафы");
                    // удаление звонков
                    sql = $"delete from PhoneCall where ContractCode in {strIds}";
                    if (!DB.Exec.ExecuteNoQuery(sql, (SqlTransaction)t))
                        throw new Exception("Не удалось удалить связанные звонки");
                    // Calls made for the linked requests are deleted in groups of request ids
                    // built by CommonTools.SplitArray with size 500.
                    if (requestsIds.Count > 0)
                    {
                        // удаление звонков по заявке
                        var chunks = CommonTools.SplitArray(requestsIds, 500);
                        foreach (var chunk in chunks)
                        {
                            sql = $"delete from PhoneCall where RequestCode in ({string.Join(",", chunk)})";
                            if (!DB.Exec.ExecuteNoQuery(sql, (SqlTransaction)t))
                                throw new Exception("Не удалось удалить связанные звонки");
                        }
                    }
                    // диалоги и сообщения по ним
                    sql = $"select Id from ChatDialogs where objectId_1 in {strIds}";
                    // Dialog ids are gathered from the contracts (objectId_1) and from the
                    // requests (objectId_2, in groups of 500) and de-duplicated before anything is
                    // deleted.
                    var dialogIds = DB.Exec.GetIdsList(sql, (SqlTransaction)t);
                    if (requestsIds.Count > 0)
                    {
                        var chunks = CommonTools.SplitArray(requestsIds, 500);
                        foreach (var chunk in chunks)
                        {
                            sql = $"select Id from ChatDialogs where objectId_2 in ({string.Join(",", chunk)})";
                            dialogIds.AddRange(DB.Exec.GetIdsList(sql, (SqlTransaction)t));
                            dialogIds = dialogIds.Distinct().ToList();
                        }
                    }
                    // Dialogs are deleted in groups of 500. Their messages, found by objectId_1,
                    // are deleted next in groups of 100, using the ids already held in dialogIds.
                    if (dialogIds.Count > 0)
                    {
                        var chunks = CommonTools.SplitArray(dialogIds, 500);
                        foreach (var chunk in chunks)
                        {
                            sql = $"delete from ChatDialogs where Id in ({string.Join(",", chunk)})";
                            if (!DB.Exec.ExecuteNoQuery(sql, (SqlTransaction)t))
                                throw new Exception("Не удалось удалить связанные диалоги");
                        }
                    }
                    if (dialogIds.Count > 0)
                    {
                        var chunks = CommonTools.SplitArray(dialogIds, 100);
                        foreach (var chunk in chunks)
                        {
                            sql = $"delete from ChatMessages where objectId_1 in ({string.Join(",", chunk)})";
                            if (!DB.Exec.ExecuteNoQuery(sql, (SqlTransaction)t))
                                throw new Exception("Не удалось удалить связанные сообщения");
                        }
                    }

                    // напоминания по договору и заявке
                    sql = "delete from Notifications where " +
                          $"(LinkedObjectCode in {strIds} and LinkedObjectTypeSh = {(int)BaseObjectTypes.Dogovor})";

                    // Notifications are removed for the contracts, for their requests and for
                    // their business tasks. Each set is told apart by its LinkedObjectTypeSh
                    // value.
                    if (!DB.Exec.ExecuteNoQuery(sql, (SqlTransaction)t))
                        throw new Exception("Не удалось удалить связанные напоминания");
                    if (requestsIds.Count > 0) 
                    {
                        var chunks = CommonTools.SplitArray(requestsIds, 500);
                        foreach (var chunk in chunks)
                        {
                            sql = "delete from Notifications where " +
                                  $"(LinkedObjectCode in ({string.Join(",", chunk)}) and LinkedObjectTypeSh = {(int)BaseObjectTypes.Request})";

                            if (!DB.Exec.ExecuteNoQuery(sql, (SqlTransaction)t))
                                throw new Exception("Не удалось удалить связанные напоминания");
                        }
                    }
                    // удалим напоминания по тасками
                    if (taskCodes.Count > 0)
                    {
                        var chunks = CommonTools.SplitArray(taskCodes, 500);
                        foreach (var chunk in chunks)
                        {
                            sql = "delete from Notifications where " +
                                  $"(LinkedObjectCode in ({string.Join(",", chunk)}) and LinkedObjectTypeSh = {(int)BaseObjectTypes.BusinessTask})";

                            if (!DB.Exec.ExecuteNoQuery(sql, (SqlTransaction)t))
                                throw new Exception("Не удалось удалить связанные напоминания");
                        }
                    }
                    // Child contracts point to a removed contract through ParentXPContractId. They
                    // are found after the parents are deleted and removed by a recursive call in
                    // the same transaction, and the recursion stops when a level has no children.
                    long parentContractId = CoreValues.GetPropertyId((long)A2ObjectTypes.DTOBJ_CONTRACT, XPContractFields.ParentXPContractId);
                    sql =
                        $@"select Id from items_16 where " +
                        $@"property_1_{parentContractId} in {strIds}";

                    SimpleRemoveContract(DB.Exec.GetIdsList(sql, (SqlTransaction)t), t);
                }
            }, tran);
        }

    }
}
