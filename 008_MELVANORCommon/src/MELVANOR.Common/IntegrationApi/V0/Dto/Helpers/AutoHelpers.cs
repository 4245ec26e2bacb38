/*
 * Builds an AutoDto from a car, copying its title, mileage values and registration number.
 */
using System.Linq;
using A2.Libs;
using XL.Base.Dictionaries;
using MELVANOR.Common.Auto;

namespace MELVANOR.Common.IntegrationApi.V0.Dto.Helpers
{
    public static class AutoHelpers
    {
        public static AutoDto ToDto2(this XPAuto instance)
        {
            // Events are sorted newest first, and the first one whose ValueCode equals
            // Config.AutoEventsCodes.PeriodTO is taken. If there is none, NextPeriodTODate falls
            // back to DateTime2.MinSystemDate.
            var lastTO = instance.AutoTOEvents.OrderByDescending(x => x.EventTime)
                .FirstOrDefault(x => ((ExtendedValue) x).ValueCode == Config.AutoEventsCodes.PeriodTO);

            return new AutoDto
            {
                Title = instance.TitleSt,
                NextTOMilleage = instance.NextTOMilleage,
                Milleage = instance.Milleage,
                GosNumber = instance.GosNumber,
                NextPeriodTODate = lastTO?.EventTime ?? DateTime2.MinSystemDate
            };
        }
    }
}
