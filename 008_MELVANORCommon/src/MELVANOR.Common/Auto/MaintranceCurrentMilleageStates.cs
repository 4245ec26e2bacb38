/*
 * Four states with implicit values from zero to three, with None as the default.
 */
namespace MELVANOR.Common.Auto
{
    public enum MaintranceCurrentMilleageStates
    {
        None,
        Far,
        Near,
        Overdue

    }
}
