namespace MELVANOR.Common.Contracts.Base
{
    /// <summary>
    /// Базовый тип договора - от него зависят поля и операции в договоре
    /// </summary>
    public enum XPContractBaseTypes
    {
        /// <summary>
        /// Не определено
        /// </summary>
        Unknown = -1,

        /// <summary>
        /// Обычный договор
        /// </summary>
        Regular = 0,

        // Синонимы и старый тип, которые используют расчёт загрузки, фильтры и миграции
        Rent = Regular,
        Main = Regular,
        Repair = Repairment,
        Remont = Repairment,
        OldParentContract = 4,


        /// <summary>
        /// Договор на ремонт
        /// </summary>
        Repairment = 1,

        /// <summary>
        /// Договор на перегон
        /// </summary>
        VehicleMovement = 2,

        /// <summary>
        /// Договор доставка/подача
        /// </summary>
        Delivery = 3
    }
}
