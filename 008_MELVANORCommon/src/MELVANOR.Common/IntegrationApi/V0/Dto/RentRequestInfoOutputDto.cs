using System;
using System.Collections.Generic;
using A2.Libs;
using Newtonsoft.Json;
using XL.Base.AddServices;
using XL.Base.Requests;

namespace MELVANOR.Common.IntegrationApi.V0.Dto
{
    /// <summary>
    /// ДТО информации по заявке
    /// </summary>
    public class RentRequestInfoOutputDto
    {
        /// <summary>
        /// Идентификатор заявки
        /// </summary>
        [JsonProperty("Id")]
        public long Id { get; set; }
        /// <summary>
        /// Номер заявки
        /// </summary>
        [JsonProperty("Number")]
        public string Number { get; set; }
        /// <summary>
        /// Дата создания
        /// </summary>
        [JsonProperty("CreationDate")]
        public DateTime? CreationDate { get; set; }
        /// <summary>
        /// Услуга
        /// </summary>
        [JsonProperty("Service")]
        public string Service { get; set; }
        /// <summary>
        /// Статус одобрения
        /// </summary>
        [JsonProperty("ApprovalStatus")]
        public string ApprovalStatus { get; set; }
        /// <summary>
        /// Статус отказа
        /// </summary>
        [JsonProperty("RejectStatus")]
        public string RejectStatus { get; set; }
        /// <summary>
        /// Управленческий статус
        /// </summary>
        [JsonProperty("RequestState")]
        public RequestState RequestState { get; set; }
        /// <summary>
        /// Рабочий статус
        /// </summary>
        [JsonProperty("RequestWorkingState")]
        public RequestWorkingState RequestWorkingState { get; set; }
        /// <summary>
        /// From here on, members have no JsonProperty attribute, so their JSON names are the
        /// property names. This value is zero until set.
        /// </summary>
        public long AutoId { get; set; }
        /// <summary>
        /// Список идентификаторов договоров
        /// </summary>
        public List<long> ContractIds { get; set; } = new List<long>();
        /// <summary>
        /// Дата время начала проката
        /// </summary>
        public DateTime RentFromTime { get; set; } = DateTime2.MinSystemDate;
        /// <summary>
        /// Дата время окончания проката
        /// </summary>
        public DateTime RentToTime { get; set; } = DateTime2.MinSystemDate;
        #region Расчет
        /// <summary>
        /// Стоимость проката
        /// </summary>
        public double RentSum { get; set; }
        /// <summary>
        /// Скидка в процентах
        /// </summary>
        public double RentDiscount { get; set; }
        /// <summary>
        /// Скидка на клиента
        /// </summary>
        public double ClientRentDiscount { get; set; }
        /// <summary>
        /// A decimal, while RentSum, CurrentPrice and BasePrice are double, so mixing them needs
        /// explicit casts.
        /// </summary>
        public decimal DealSum { get; set; }
        /// <summary>
        /// A decimal like DealSum, and 0 until set.
        /// </summary>
        public decimal DealProfit { get; set; }
        /// <summary>
        /// Текущая цена
        /// </summary>
        public double CurrentPrice { get; set; }
        /// <summary>
        /// Цена по прайсам
        /// </summary>
        public double BasePrice { get; set; }
        /// <summary>
        /// Список доп услуг
        /// </summary>
        public List<ServicePriceItem> ServicesList { get; set; }
        #endregion
        #region Точки проката
        /// <summary>
        /// Территория использования
        /// </summary>
        public string AllowedLocation { get; set; }
        /// <summary>
        /// Has no initializer, so it is null unless filled, whereas ContractIds starts as an empty
        /// list.
        /// </summary>
        public AddressDto DeliveryAddress { get; set; }
        /// <summary>
        /// Null unless filled, and set independently of DeliveryAddress.
        /// </summary>
        public AddressDto ReturnAddress { get; set; }
        /// <summary>
        /// 0 until set.
        /// </summary>
        public long FilialId { get; set; }
        #endregion
    }
}
