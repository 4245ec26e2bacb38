/*
 * Upper mileage limit levels; NoLimits aliases None, so both equal zero.
 */
namespace MELVANOR.Common.Contracts.Base
{
    public enum UpperMilleageLimitType
    {
        None = 0,
        NoLimits = None,
        FirstUpperLimit = 1,
        SecondUpperLimit = 2,
    }
}
