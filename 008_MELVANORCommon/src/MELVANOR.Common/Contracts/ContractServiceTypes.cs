/*
 * Kinds of contract service with explicit values from zero to six; Untyped is the zero default.
 */
namespace MELVANOR.Common.Contracts
{
    public enum ContractServiceTypes
    {
        Untyped = 0,
        AllServices = 1,
        DefaultServices = 2,
        AddServices = 3,
        Deposit = 4,
        VehicleFines = 5,
        Other = 6,
    }
}
