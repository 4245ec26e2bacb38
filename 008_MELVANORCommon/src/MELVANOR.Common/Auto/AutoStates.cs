namespace MELVANOR.Common.Auto
{
    /// <summary>
    /// Статусы авто
    /// </summary>
    public enum AutoStates
    {
        Company = 0,

        Reserved = 1,

        Client = 2,

        Defective = 3,

        Repairs = 4,

        Moving = 5,

        City = 6,

        Archive = 20,

        // Значения, которые используют фильтры и импорт авто
        Normal = Company,
        Accepted_Emp = Company,
        /// <summary>
        /// These values sit outside the main 0–6 range and Archive = 20.
        /// </summary>
        SuspendedRepair = 7,
        Removed = 30,
    }
}
