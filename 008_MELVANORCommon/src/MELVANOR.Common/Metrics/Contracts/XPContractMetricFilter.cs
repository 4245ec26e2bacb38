/*
 * Builds a contract query for a metric from settings stored as serialized strings in
 * CommonFilterData. CreateFilter reads every setting, fills defaults for empty filial and
 * contract-type lists, and lets context data replace one filial list according to contextMapRules.
 * It then passes the lists to BaseXPContractItemsFactory.GetContractsFilter. Extra conditions on
 * deposit balance, request presence, total balance bounds and first-debt date bounds are then
 * added to the returned Query.
 */
using Atis.Aquilon2.Core;
using A2.Libs;
using System;
using System.Collections.Generic;
using XL.Base.Users;
using XL.Base.Common.Utils.Json;
using XL.Base.Common.Utils.Enumerable;
using MELVANOR.Common.Contracts;
using XL.Base.Metrics.Common;
using MELVANOR.Common.Contracts.Base;
using XL.Base.Contacts;
using System.Linq;

namespace MELVANOR.Common.Metrics.Contracts
{
    /// <summary>
    /// Metric filter for contracts; each setting is looked up in CommonFilterData under one of the
    /// mnemonic keys below.
    /// </summary>
    public class XPContractMetricFilter : BaseCoreFilter
    {
        /// <summary>
        /// Keys into CommonFilterData; each value is a serialized string that CreateFilter
        /// deserializes into the matching list, flag or number.
        /// </summary>
        public const string FilialFromMnemonic = "FilialFrom";
        public const string FilialToMnemonic = "FilialTo";
        public const string StatesMnemonic = "States";
        public const string ContractTypeMnemonic = "ContractType";
        public const string FlagsMnemonic = "Flags";
        public const string AutoClassMnemonic = "AutoClass";
        public const string ClientLegalStatusesMnemonic = "ClientLegalStatuses";
        public const string ClientLoyalityLevelsMnemonic = "ClientLoyalityLevels";
        public const string ReturnDepositMnemonic = "ReturnDeposit";
        public const string RequestExistsMnemonic = "RequestExists";
        public const string BalanceMinMnemonic = "BalanceMin";
        public const string BalanceMaxMnemonic = "BalanceMax";
        public const string IsOverdueBalanceMnemonic = "IsOverdueBalance";
        public const string OverdueBalanceDaysMinMnemonic = "OverdueBalanceDaysMin";
        public const string OverdueBalanceDaysMaxMnemonic = "OverdueBalanceDaysMax";
        public const string ActiveTaskCodesMnemonic = "ActiveTaskCodes";
        public const string ClientActionIndexMnemonic = "ClientActionIndex";
        public const string ClientActionValueMnemonic = "ClientActionValue";

        /// <summary>
        /// Keys and values of contextMapRules: the value under ContextMapTitleFilialsMnemonic picks
        /// which filial list the context data replaces, or turns that replacement off.
        /// </summary>
        public static string ContextMapTitleFilialsMnemonic = "ContextMapTitleFilials";
        public static string ContextMapRuleNonFilterByFilial = "ContextMapRuleNonFilterByFilial";
        public static string ContextMapRuleFilialsFromMnemonic = "ContextMapRuleFilialsFrom";
        public static string ContextMapRuleFilialsToMnemonic = "ContextMapRuleFilialsTo";

        /// <summary>
        /// Called with the user and field used for per-user filtering; contextData is only used
        /// when it is a string dictionary, and specialKey is not read here.
        /// </summary>
        public override Query CreateFilter(long userIdForFiltering, string userFilterField, string specialKey, object contextData, Dictionary<string, string> contextMapRules)
        {
            // Every read uses null-conditional access, so a missing dictionary or a missing key
            // leaves that setting null rather than throwing.
            Dictionary<string, string> CFD = CommonFilterData;
            List<long> filialFrom = CFD?.GetOrDefault(FilialFromMnemonic)?.Deserialize<List<long>>();
            List<long> filialTo = CFD?.GetOrDefault(FilialToMnemonic)?.Deserialize<List<long>>();
            List<XPContractStates?> states = CFD?.GetOrDefault(StatesMnemonic)?.Deserialize<List<XPContractStates?>>();
            List<string> flags = CFD?.GetOrDefault(FlagsMnemonic)?.Deserialize<List<string>>();
            List<string> acs = CFD?.GetOrDefault(AutoClassMnemonic)?.Deserialize<List<string>>();
            List<ClientLegalStatusTypes?> clientLegalStatuses = CFD?.GetOrDefault(ClientLegalStatusesMnemonic)?.Deserialize<List<ClientLegalStatusTypes?>>();
            List<ClientLoyaltyStatusTypes?> clientLoyalityLevels = CFD?.GetOrDefault(ClientLoyalityLevelsMnemonic)?.Deserialize<List<ClientLoyaltyStatusTypes?>>();
            List<XPContractBaseTypes> contractTypes = CFD?.GetOrDefault(ContractTypeMnemonic)?.Deserialize<List<XPContractBaseTypes>>();
            // Scalar settings are nullable: null means the key was absent. The default passed to
            // Deserialize is what a present but unreadable value would give.
            bool? returnDeposit = CFD?.GetOrDefault(ReturnDepositMnemonic)?.Deserialize<bool>(false);
            bool? requestExists = CFD?.GetOrDefault(RequestExistsMnemonic)?.Deserialize<bool>(false);
            int? balanceMin = CFD?.GetOrDefault(BalanceMinMnemonic)?.Deserialize<int>(0);
            int? balanceMax = CFD?.GetOrDefault(BalanceMaxMnemonic)?.Deserialize<int>(0);
            bool? isOverdueBalance = CFD?.GetOrDefault(IsOverdueBalanceMnemonic)?.Deserialize<bool>(false);
            int? overdueBalanceDaysMin = CFD?.GetOrDefault(OverdueBalanceDaysMinMnemonic)?.Deserialize<int>(0);
            int? overdueBalanceDaysMax = CFD?.GetOrDefault(OverdueBalanceDaysMaxMnemonic)?.Deserialize<int>(0);
            List<string> activeTasks = CFD?.GetOrDefault(ActiveTaskCodesMnemonic)?.Deserialize<List<string>>();
            int? clientActionIndex = CFD?.GetOrDefault(ClientActionIndexMnemonic)?.Deserialize<int>(0);
            string clientActionValue = CFD?.GetOrDefault(ClientActionValueMnemonic)?.Deserialize<string>();

            // An empty list is treated like a missing one, so both filial directions fall back to
            // all filials available to the current user.
            if (filialFrom == null || !filialFrom.Any())
            {
                filialFrom = User.GetAviableFilialsIds();
            }
            if (filialTo == null || !filialTo.Any())
            {
                filialTo = User.GetAviableFilialsIds();
            }
            // With no contract types chosen, the query is limited to Repairment, Regular and
            // VehicleMovement rather than left open.
            if (contractTypes == null || !contractTypes.Any())
            {
                contractTypes = new List<XPContractBaseTypes>() { XPContractBaseTypes.Repairment, XPContractBaseTypes.Regular, XPContractBaseTypes.VehicleMovement };
            }

            //Проверяем справочный словарь контекста и если соблюдены условия на фильтрацию по каждой сетке, то фильтруем
            if (contextData != null)
            {
                // Any other type of contextData is ignored, leaving the filial lists as set above.
                Dictionary<string, string> contextMap = contextData as Dictionary<string, string>;
                if (contextMap != null)
                {
                    List<long> sourcesIds = contextMap?.GetOrDefault(FilialsContextMnemonic)?.Deserialize<List<long>>();
                    if (sourcesIds != null)
                    {
                        // The rule only acts when it names FilialsFrom or FilialsTo;
                        // NonFilterByFilial or any other value keeps both lists unchanged.
                        if (contextMapRules != null && contextMapRules.ContainsKey(ContextMapTitleFilialsMnemonic))
                        {
                            if (contextMapRules[ContextMapTitleFilialsMnemonic] != ContextMapRuleNonFilterByFilial)
                            {
                                if (contextMapRules[ContextMapTitleFilialsMnemonic] == ContextMapRuleFilialsFromMnemonic)
                                {
                                    filialFrom = sourcesIds;
                                }
                                else if (contextMapRules[ContextMapTitleFilialsMnemonic] == ContextMapRuleFilialsToMnemonic)
                                {
                                    filialTo = sourcesIds;
                                }
                            }
                        }
                        else
                        {
                            // With no rule for filials, the context ids replace the source filial
                            // list by default.
                            filialFrom = sourcesIds;
                        }
                    }
                }
            }
            BaseXPContractItemsFactory itemsFactory = new BaseXPContractItemsFactory();
            // Arguments are positional; the nulls leave those criteria of the factory filter
            // unset, and a missing client action index is passed as 0.
            Query filter = itemsFactory.GetContractsFilter(states, null, null, null, null, null, null, null, clientActionIndex ?? 0, clientActionValue, null, flags, null, activeTasks, filialTo, filialFrom, clientLegalStatuses, clientLoyalityLevels, null, contractTypes, acs, userIdForFiltering, userFilterField);
            // Only an explicit true adds a condition; false and a missing key both leave the query
            // as it is.
            if (returnDeposit.HasValue && (bool)returnDeposit)
            {
                filter = filter.Condition("DepositBalanceSt", Atis.Aquilon2.Core.SearchSign.Greater, 0);
            }
            if (requestExists.HasValue && (bool)requestExists)
            {
                filter = filter.Condition(6L, Atis.Aquilon2.Core.SearchSign.Greater, 0);
            }
            // int.MaxValue works as a "no bound" marker, so such a value adds no balance
            // condition, the same as a missing key.
            if (balanceMin.HasValue && balanceMin != int.MaxValue)
            {
                filter.Condition("TotalBalanceSumSt", Atis.Aquilon2.Core.SearchSign.GreaterOrEqual, balanceMin);
            }
            if (balanceMax.HasValue && balanceMax != int.MaxValue)
            {
                filter.Condition("TotalBalanceSumSt", Atis.Aquilon2.Core.SearchSign.LesserOrEqual, balanceMax);
            }
            if (isOverdueBalance.HasValue && (bool)isOverdueBalance)
            {
                //dates____________| First debt | overdueBalanceDaysMin | overdueBalanceDaysMax | Now |
                //contractedDate <= Now - DaysMax < Now - DaysMin <= Now
                filter.Condition("FirstDebtDateSt", Atis.Aquilon2.Core.SearchSign.Lesser, DateTime2.MaxSystemDate);
                // Upper date bound from the minimum overdue days: with overdueBalanceDaysMin = 5
                // the first debt must fall on or before today minus 4 days, so a debt started
                // today counts as 1 day overdue.
                DateTime dateMax = overdueBalanceDaysMin.HasValue && overdueBalanceDaysMin != int.MaxValue ? DateTime.Now.Date.AddDays(-(int)overdueBalanceDaysMin + 1) : DateTime2.MaxSystemDate;
                filter.Condition("FirstDebtDateSt", Atis.Aquilon2.Core.SearchSign.LesserOrEqual, dateMax);
                // A missing maximum is folded into int.MaxValue so the next line has one case to
                // test for an open lower date bound.
                int daysMax = overdueBalanceDaysMax.HasValue && overdueBalanceDaysMax != int.MaxValue ? (int)overdueBalanceDaysMax : int.MaxValue;
                // Lower date bound from the maximum overdue days: with overdueBalanceDaysMax = 30
                // the first debt must fall on or after today minus 30 days; an open bound uses the
                // minimum system date.
                DateTime dateMin = daysMax != int.MaxValue ? DateTime.Now.Date.AddDays(-daysMax) : DateTime2.MinSystemDate;
                filter.Condition("FirstDebtDateSt", Atis.Aquilon2.Core.SearchSign.GreaterOrEqual, dateMin);
            }
            // The returned query holds the factory criteria plus whatever extra conditions the
            // settings above asked for.
            return filter;
        }
    }
}
