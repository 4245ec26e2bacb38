/*
 * String identifiers for module lists, grouped into regions by area, with each value spelled
 * exactly as its field name. Because they are const, callers compile the literal values into their
 * own assemblies, so changing a value also requires rebuilding those callers.
 */
namespace MELVANOR.Common.Modules
{
    public static class XpModuleListIds
    {
        #region Договоры
        public const string DailyPlanOutContracts = "DailyPlanOutContracts";
        public const string DailyPlanInContracts = "DailyPlanInContracts";
        public const string AutoReserves = "AutoReserves";                
        #endregion

        #region Перемещения и заявки на резерв
        public const string AutoRequestReserves = "AutoRequestReserves";
        #endregion

        #region Автомобили
        public const string AutoModuleList = "AutoModuleList";
        #endregion

        #region Договора
        public const string BaseContractModuleList = "BaseContractModuleList";
        #endregion

        #region Акты
        public const string ActsModuleList = "ActsModuleList";
        #endregion

        #region Доставки
        public const string DeliveryModuleList = "DeliveryModuleList";
        #endregion

        #region Ремонты
        /// <summary>
        /// AutoRepairsList and RepairModuleList are two separate identifiers in the same region
        /// with different string values, not aliases of one list.
        /// </summary>
        public const string AutoRepairsList = "AutoRepairsList";
        public const string RepairModuleList = "RepairModuleList";
        #endregion

        #region ТПС события
        public const string TpsEventsInContract = "TpsEventsInContract";
        public const string TpsEventsInAuto = "TpsEventsInAuto";
        #endregion
    }
}
