/*
 * Holds migration routines for TPS events, each run inside TransactionHelper.InTransaction with
 * the caller's optional transaction. One routine loads events through a filter on ContractCode,
 * looks up each event's contract and copies its client category and loyalty status onto the event.
 * The other routine converts the stored single-provider setting into the Stels enabled flag.
 */
using System.Data;
using XL.Base;
using XL.Base.Common;
using XL.Base.Common.Interfaces;
using XL.Base.Common.MyTasks;
using XL.Base.Common.Transactions;
using XL.Base.Contacts;
using XL.Base.Dictionaries;
using XL.Base.TpsEvents;
using XL.Services.TpsEventsCommon;
using MELVANOR.Common.Contracts;
using MELVANOR.Common.Contracts.Base;

namespace MELVANOR.Common.DbMigrations.TpsEvents
{
    public class Actual
    {
        /// <summary>
        /// Заполнить тип клиента и категорию в событиях TPS
        /// </summary>
        /// <param name="transaction"></param>
        public static void InitClientStatesAndCategories(IDbTransaction transaction = null)
        {
            TransactionHelper.InTransaction(t =>
            {
                var eventsFactory = new TpsEventItemsFactory();
                var filter = eventsFactory.NewFilter;
                var af = new System.Text.StringBuilder();
                DefaultMyTaskItemsFactory<TpsEvent, long>.AppendFilter(filter, af, 0, null, 0, "ContractCode", new[] { "ContractCode" });
                filter.AdditionalFilter = af.ToString();
                var events = eventsFactory.GetByFilter(filter, t);
                foreach (var tpsEvent in events)
                {
                    // A missing contract yields an empty category and UNINITIALIZED, so every
                    // loaded event is modified even when no contract matches.
                    var contract = new BaseXPContractItemsFactory().GetById(tpsEvent.ContractCode, t);
                    tpsEvent.ClientCategory = contract?.ClientCategory ?? "";
                    tpsEvent.ClientLoyaltyType = contract?.ClientLoyaltyStatus ?? ClientLoyaltyStatusTypes.UNINITIALIZED;
                    eventsFactory.Modify(tpsEvent, t);
                }
            }, transaction);
        }

        /// <summary>
        /// Заполнить параметры множественных провайдеров для событий TPS
        /// </summary>
        /// <param name="transaction"></param>
        public static void InitMultipleProviders(IDbTransaction transaction = null)
        {
            TransactionHelper.InTransaction(t =>
            {
                var oldSetting = Config.GetConfigurationValue(TpsEventSettingGroups.TpsEvents.ModulesTpsEventsProviderType);
                TpsEventProviders oldProvider = default(TpsEventProviders);
                if (oldSetting == null)
                {
                    oldSetting = "";
                }
                long providerCode;
                // A null setting becomes empty, and an empty or non-numeric value fails TryParse,
                // which leaves oldProvider at its default.
                if (long.TryParse(oldSetting, out providerCode))
                {
                    oldProvider = (TpsEventProviders)providerCode;
                }
                // The flag becomes 1 only when the old provider code maps to Stels; any other,
                // unparsed or missing value writes 0.
                Config.SetConfigurationValue(TpsEventSettingGroups.TpsEvents.ModulesTpsEventsStelsEnabled,
                    oldProvider == TpsEventProviders.Stels ? "1" : "0", t);
            }, transaction);
        }
    }
}
