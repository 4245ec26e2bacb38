using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using XL.Base.Dogovors;
using XL.Base.Services.VehicleFinesServices.Shtrafovnet.Dto;
using XL.Base.VehicleFines;
using XL.Base.WebHelpers.IntegrationApi.JsonRpc.V0.Dto;

namespace MELVANOR.Common.IntegrationApi.V0.Dto
{
    /// <summary>
    /// ДТО штрафа 
    /// </summary>
    public class FineDto
    {
        /// <summary>
        /// Идентификатор штрафа
        /// </summary>
        public long Id { get; set; }
        /// <summary>
        /// Дата время составления постановления
        /// </summary>
        [JsonProperty("CreationDate")]
        public DateTime CreationDate { get; set; }
        /// <summary>
        /// Дата время правонарушения
        /// </summary>
        [JsonProperty("ViolationDate")]
        public DateTime ViolationDate { get; set; }
        /// <summary>
        /// Госномер автомобиля
        /// </summary>
        [JsonProperty("VehicleGibddNumber")]
        public string VehicleGibddNumber { get; set; }
        /// <summary>
        /// Тип документа
        /// </summary>
        [JsonProperty("DocumentType")]
        public FinesDocumentType DocumentType { get; set; }
        /// <summary>
        /// Номер документа
        /// </summary>
        [JsonProperty("DocumentNumber")]
        public string DocumentNumber { get; set; }
        /// <summary>
        /// Сумма
        /// </summary>
        [JsonProperty("Sum")]
        public decimal Sum { get; set; }
        /// <summary>
        /// Статус штрафа
        /// </summary>
        [JsonProperty("GibddStatus")]
        public PaidStatuses GibddStatus { get; set; }
        /// <summary>
        /// Автомобиль
        /// </summary>
        [JsonProperty("Vehicle")]
        public string Vehicle { get; set; }
        /// <summary>
        /// Договор
        /// </summary>
        [JsonProperty("ContractNumber")]
        public string ContractNumber { get; set; }
        /// <summary>
        /// Клиент
        /// </summary>
        [JsonProperty("Client")]
        public string Client { get; set; }
        /// <summary>
        /// Код клиента
        /// </summary>
        [JsonProperty("ClientIntegrationId")]
        public string ClientIntegrationId { get; set; }
        /// <summary>
        /// Сумма начисления
        /// </summary>
        [JsonProperty("CalculationSum")]
        public decimal CalculationSum { get; set; }
        /// <summary>
        /// Сумма начислдения с учетом скидки и гашений
        /// </summary>
        [JsonProperty("ToPaymentSum")]
        public decimal ToPaymentSum { get; set; }
        /// <summary>
        /// Код начисления
        /// </summary>
        [JsonProperty("CalculationCode")]
        public string CalculationCode { get; set; }
        /// <summary>
        /// Статус начисления 
        /// </summary>
        [JsonProperty("CalculationStatus")]
        public PaymentInternalStatuses CalculationStatus { get; set; }
        /// <summary>
        /// Оплачен
        /// </summary>
        [JsonProperty("CompanyPayment")]
        public bool? CompanyPayment { get; set; }
        /// <summary>
        /// До даты оплаты
        /// </summary>
        [JsonProperty("PayToDueDate")]
        public DateTime PayToDueDate { get; set; }
        /// <summary>
        /// Код параграфа АПКОАП
        /// </summary>
        [JsonProperty("KoapEntityId")]
        public string KoapEntityId { get; set; }
        /// <summary>
        /// Описание параграфа АПКОАП
        /// </summary>
        [JsonProperty("KoapEntityDescription")]
        public string KoapEntityDescription { get; set; }
        /// <summary>
        /// Ссылки на изображения
        /// </summary>
        [JsonIgnore]
        private readonly List<string> _attachedImageUris = new List<string>();

        /// <summary>
        /// The JSON name is set here. The backing field is marked JsonIgnore, so only this property
        /// carries the image links.
        /// </summary>
        [JsonProperty("AttachedImageUris")]
        public IEnumerable<string> AttachedImageUris
        {
            // Always returns the same backing list, which is never null and never replaced. A
            // caller that casts it to List<string> and edits it changes this fine's links.
            get { return _attachedImageUris; }
            // Copies the given items into the existing list, and assigning null leaves it empty.
            // Clear runs before AddRange, so assigning the property its own current value, or a
            // lazy query over it, leaves the list empty.
            set { _attachedImageUris.Clear(); _attachedImageUris.AddRange(value ?? Enumerable.Empty<string>()); }
        }
        /// <summary>
        /// Связанный договор
        /// </summary>
        [JsonProperty("Contract")]
        public ContractDto Contract { get; set; }
        /// <summary>
        /// Уникальный идентификатор штрафа
        /// </summary>
        [JsonProperty("UniqueFineId")]
        public string UniqueFineId { get; set; }
        /// <summary>
        /// Эффект скидки 
        /// </summary>
        public string DiscountEffectTitle { get; set; }
        /// <summary>
        /// Эффект скидки 
        /// </summary>
        public int DiscountEffectCountDays { get; set; }

        /// <summary>
        /// Адрес
        /// </summary>
        public string Location { get; set; } 
    }
}
