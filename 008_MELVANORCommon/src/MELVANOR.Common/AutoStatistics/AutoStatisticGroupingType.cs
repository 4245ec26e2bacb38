namespace MELVANOR.Common.AutoStatistics
{
    /// <summary>
    /// Группировка для статистики авто
    /// </summary>
    public enum AutoStatisticGroupingType
    {
        /// <summary>
        /// None = 0 is what an unset grouping reads as.
        /// </summary>
        None = 0,

        Auto = 1,

        Date = 2,

        Brand = 3,

        AutoClass = 4,

        AutoModel = 5
    } ;
}
