/*
 * Turns a contract into the Reservation shape returned by the integration API, and returns null
 * for a null contract.
 */
using System;
using Atis.Aquilon2.Core;
using XL.Base.Common.CoreLink;
using MELVANOR.Common.Auto;
using MELVANOR.Common.Contracts.Base;

namespace MELVANOR.Common.IntegrationApi.V0.Dto.DtoHelpers
{
    public static class ReservationHelpers
    {
        public static Reservation ToReservation(this BaseXPContract instance)
        {
            if (instance == null)
            {
                return null;
            }

            var startDate = instance.DateTimeFrom;
            var endDate = instance.DateTimeTo;

            // A date is sent in UTC only if it is later than DateTime2.MinSystemDate; otherwise it
            // becomes null. Vehicle is the Title of the contract's DBItem, or null if there is no
            // item. The status is always the same fixed text.
            return new Reservation()
            {
                DateFrom = A2.Libs.DateTime2.MinSystemDate < startDate ? startDate.ToUniversalTime() : (DateTime?)null,
                DateTo = A2.Libs.DateTime2.MinSystemDate < endDate ? endDate.ToUniversalTime() : (DateTime?)null,
                Vehicle = ((DbItem)((CoreValues)instance).DBItem)?.Title,
                ReservationStatus = "Одобрен",
                ReservationNumber = instance.StringNumber,
            };
        }
    }
}
