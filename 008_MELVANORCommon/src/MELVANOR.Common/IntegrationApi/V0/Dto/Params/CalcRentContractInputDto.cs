using System;
using A2.Libs;
using XL.Base.WebHelpers.IntegrationApi.JsonRpc.V0.Dto.Params;

namespace MELVANOR.Common.IntegrationApi.V0.Dto.Params
{
    /// <summary>
    /// Класс, описывающий входные параметры для расчета стоимости.
    /// </summary>
    public class CalcRentContractInputDto : BasicClientInputDto
    {
        /// <summary>
        /// ID тарифа.
        /// </summary>
        public long TarifId { get; set; }

        /// <summary>
        /// Машина, для которой нужно рассчитать стоимость.
        /// </summary>
        public long AutoId { get; set; }

        /// <summary>
        /// Филиал выдачи авто.
        /// </summary>
        public long RentFilialFrom { get; set; } = -1L;

        /// <summary>
        /// Филиал возврата авто.
        /// </summary>
        public long RentFilialTo { get; set; } = -1L;

        /// <summary>
        /// Дата/Время начала аренды.
        /// </summary>
        public DateTime RentFromTime { get; set; } = DateTime2.MinSystemDate;

        /// <summary>
        /// Дата/Время конца аренды.
        /// </summary>
        public DateTime RentToTime { get; set; } = DateTime2.MinSystemDate;

        /// <summary>
        /// Промо-код.
        /// </summary>
        public string PromoString { get; set; } = "";
    }
}
