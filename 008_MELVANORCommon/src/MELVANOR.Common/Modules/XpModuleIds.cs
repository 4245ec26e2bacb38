/*
 * Holds the module id strings that the factory switch and module registration in
 * XpDtoModuleManagercs rely on, plus a reflection-built list of them.
 */
using System.Collections.Generic;
using XL.Base.Common.Utils.Reflection;

namespace MELVANOR.Common.Modules
{
    public static class XpModuleIds
    {
        /// <summary>
        /// Id модуля "Автопарк"
        /// </summary>
        public const string AutosModuleId = "AutosModule";
        public const string BaseXpContractModuleId = "BaseXPContractModule";
        public const string ActsModuleId = "ActsModule";
        public const string DeliveryModuleId = "DeliveryModule";
        public const string RepairsModuleId = "RepairsModule";
        public const string WorkloadPlanModuleId = "WorkloadPlanModule";
        public const string AutoStatisticsModuleId = "AutoStatisticsModule";
        public const string DailyPlanModuleId = "DailyPlanModule";
        /// <summary>
        /// Expression-bodied, so the reflection call runs again on every read.
        /// </summary>
        public static IEnumerable<string> All => ReflectionUtils.GetConstantsOfType<string>(typeof(XpModuleIds));
    }

}
