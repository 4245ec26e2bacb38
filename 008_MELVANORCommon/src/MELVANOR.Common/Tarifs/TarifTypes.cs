namespace MELVANOR.Common.Tarifs
{
    /// <summary>
    /// Тип тарифа
    /// </summary>
    public enum TarifTypes
    {
        None = 0,
        NoLimits = 1,
        LimitByDistance = 2
    }
}
