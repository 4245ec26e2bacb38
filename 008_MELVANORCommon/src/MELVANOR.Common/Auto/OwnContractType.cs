namespace MELVANOR.Common.Auto
{
    /// <summary>
    /// На чьё имя заключен договор?
    /// </summary>
    public enum OwnContractType
    {
        /// <summary>
        /// Subrent is 4 here but 3 in AutoOwnStatus, so do not map between them by number.
        /// </summary>
        None = 0,
        Leasing = 1,
        SaleContract = 2,
        Credit = 3,
        Subrent = 4
    }
}
