/*
 * Builds the query that selects vehicles for the fleet metric from the saved metric filter
 * settings. CreateFilter reads each setting from CommonFilterData by its mnemonic. A lone empty
 * state is widened to six fixed states, and a filial list in the context data replaces the saved
 * one. The lists are then passed to XPAutoFactory.GetAutoFilter, and conditions for the two flags
 * and the reserve window are added to the returned query.
 */
using System;
using System.Collections.Generic;
using A2.Libs;
using Atis.Aquilon2.Core;
using XL.Base.Auto;
using XL.Base.Common.Utils;
using XL.Base.Common.Utils.Json;
using XL.Base.FieldsData;
using XL.Base.Metrics.Common;
using XL.Base.Modules;
using XL.Base.Modules.DtoFactory.Classes;
using MELVANOR.Common.Auto;
using MELVANOR.Common.Requests;

namespace MELVANOR.Common.Metrics.Autos
{
    /// <summary>
    /// Фильтр для метрик ТС
    /// </summary>
    public class XPAutoMetricFilter : BaseCoreFilter
    {
        /// <summary>
        /// These mnemonics are the keys read from CommonFilterData here.
        /// XPAutoModuleMetric.MapMetricFilterToModuleFilter also maps them to module controls, so
        /// renaming one changes both sides.
        /// </summary>
        public const string FilialsMnemonic = "Filials";

        public const string StatesMnemonic = "States";

        public const string FlagsMnemonic = "Flags";

        public const string AutoClassMnemonic = "AutoClass";

        public const string IsNeedToChangeFilialMnemonic = "IsNeedToChangeFilial";

        public const string IsPlannedRepairMnemonic = "IsPlannedRepair";

        public const string DaysToReservMnemonic = "DaysToReserv";

        /// <inheritdoc />
        public override Query CreateFilter(long userIdForFiltering, string userFilterField, string specialKey,
            object contextData, Dictionary<string, string> contextMapRules)
        {
            var commonFilterData = CommonFilterData;
            // Each read short-circuits to null when commonFilterData is null, and a null list then
            // goes to GetAutoFilter as null.
            var filials = commonFilterData?.GetOrDefault(FilialsMnemonic)?.Deserialize<List<long>>();

            var states =
                commonFilterData?.GetOrDefault(StatesMnemonic)?.Deserialize<List<AutoStates?>>();
            var flags = commonFilterData?.GetOrDefault(FlagsMnemonic)?.Deserialize<List<string>>();
            var autoClasses = commonFilterData?.GetOrDefault(AutoClassMnemonic)?.Deserialize<List<string>>();
            var isNeedToChangeFilial =
                commonFilterData?.GetOrDefault(IsNeedToChangeFilialMnemonic)?.Deserialize(false);
            var isPlannedRepair =
                commonFilterData?.GetOrDefault(IsPlannedRepairMnemonic)?.Deserialize(false);
            var daysToReserv =
                commonFilterData?.GetOrDefault(DaysToReservMnemonic)?.Deserialize(0L);
            

            // Only a list holding exactly one null entry is replaced by the six states below.
            // Longer lists, or one holding a set value, pass through unchanged.
            if (states != null && states.Count == 1 && !states[0].HasValue)
            {
                states = new List<AutoStates?>
                {
                    AutoStates.Client,
                    AutoStates.Company,
                    AutoStates.Defective,
                    AutoStates.Moving,
                    AutoStates.Repairs,
                    AutoStates.City
                };
            }

            if (contextData is Dictionary<string, string> context2)
            {
                var contextFilials =
                    context2.GetOrDefault(FilialsContextMnemonic)?.Deserialize<List<long>>();

                // The context filials replace the saved filials outright rather than merging with
                // them. A missing or null entry keeps the saved ones.
                if (contextFilials != null)
                {
                    filials = contextFilials;
                }
            }

            var finalFilter =
                XPAutoFactory.GetAutoFilter("", null, states, flags, null, null, autoClasses, filials, userIdForFiltering,
                    userFilterField);
            // The flag is a bool?, so comparing with true lets a null read skip the condition.
            if (isNeedToChangeFilial == true)
            {
                finalFilter.Condition("IsNeedChangeFilial", SearchSign.Equal, true);
            }

            if (isPlannedRepair == true)
            {
                finalFilter.Condition("IsScheduledRepair", SearchSign.Equal, true);
            }

            // A null or non-positive daysToReserv adds no window. With 7, rows match when
            // MinReservedTimeFromSt is at most now plus 7 days and later than
            // DateTime2.MinSystemDate.
            if (daysToReserv > 0)
            {
                finalFilter.Condition("MinReservedTimeFromSt", SearchSign.LessEqual, DateTime.Now.AddDays(daysToReserv.Value));
                finalFilter.Condition("MinReservedTimeFromSt", SearchSign.More, DateTime2.MinSystemDate);
            }
            return finalFilter;
        }
    }
}
