/*
 * Delay modes for client notifications; the zero default is SendImmediately, not Unknown (-1).
 */
namespace MELVANOR.Common.Contracts.Base
{
    public enum ClientNotificationSendingDelayTypes
    {
        Unknown = -1,
        SendImmediately = 0,
        SendWithDelay = 1,
        SendAfterTime = 2,
    }
}
