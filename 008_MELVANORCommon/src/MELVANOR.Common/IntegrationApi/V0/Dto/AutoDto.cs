using System;

namespace MELVANOR.Common.IntegrationApi.V0.Dto
{
    /// <summary>
    /// Данные автомобиля
    /// </summary>
    public class AutoDto
    {
        /// <summary>
        /// Название автомобиля
        /// </summary>
        public string Title { get; set; }
        /// <summary>
        /// Следующий километраж для ТО
        /// </summary>
        public long NextTOMilleage { get; set; }
        /// <summary>
        /// Следующая дата для ТО
        /// </summary>
        public DateTime NextPeriodTODate { get; set; }
        /// <summary>
        /// Пробег
        /// </summary>
        public long Milleage { get; set; }
        /// <summary>
        /// Госномер
        /// </summary>
        public string GosNumber { get; set; }
    }
}
