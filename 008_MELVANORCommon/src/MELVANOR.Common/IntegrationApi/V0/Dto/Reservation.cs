using System;
using Newtonsoft.Json;
using XL.Base.AddServices;

namespace MELVANOR.Common.IntegrationApi.V0.Dto
{
    /// <summary>
    /// Booking period and vehicle. Both dates are nullable, so an absent date is null rather than
    /// MinSystemDate as in the other DTOs here. Status and number are plain strings.
    /// </summary>
    public class Reservation
    {
        /// <summary>
        /// Начало резервирования
        /// </summary>
        [JsonProperty("DateFrom")]
        public DateTime? DateFrom { get; set; }
        /// <summary>
        /// Конец резервирования
        /// </summary>
        [JsonProperty("DateTo")]
        public DateTime? DateTo { get; set; }
        /// <summary>
        /// Название авто
        /// </summary>
        [JsonProperty("Vehicle")]
        public string Vehicle { get; set; }
        /// <summary>
        /// Статус брони
        /// </summary>
        [JsonProperty("ReservationStatus")]
        public string ReservationStatus { get; set; }
        /// <summary>
        /// Номер резервирования
        /// </summary>
        [JsonProperty("ReservationNumber")]
        public string ReservationNumber { get; set; }
    }
}
