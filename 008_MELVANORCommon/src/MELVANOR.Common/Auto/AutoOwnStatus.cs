/*
 * Lists kinds of vehicle ownership; None is zero, so it is the default.
 */
namespace MELVANOR.Common.Auto
{
    /// <summary>
    /// Собственность 
    /// </summary>
    public enum AutoOwnStatus
    {
        None = 0,
            
        Leasing = 1,
            
        Own = 2,
            
        Subrent = 3,
    }
}
