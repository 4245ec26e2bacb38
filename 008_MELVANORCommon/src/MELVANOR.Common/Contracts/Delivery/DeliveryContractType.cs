/*
 * Three delivery contract kinds; None is zero, the default for unset fields.
 */
namespace MELVANOR.Common.Contracts.Delivery
{
    public enum DeliveryContractType
    {
        None = 0,
        DeliveryTo = 1,
        DeliveryFrom = 2,
    }
}
