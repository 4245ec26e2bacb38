using System.Collections.Generic;
using XL.Base.AddServices;

namespace MELVANOR.Common.IntegrationApi.V0.Dto.Params
{
    /// <summary>
    /// Входные параметры для создания заявки на аренду.
    /// </summary>
    public class AddRentRequestInputDto : CalcRentContractInputDto
    {
        /// <summary>
        /// Список ссылок на документы (фотографии страниц паспорта и прав клиента).
        /// </summary>
        public List<string> DocumentsUrls { get; set; }

        /// <summary>
        /// Признак того, что заявка сразу комплектуется в договор.
        /// </summary>
        public bool CreateContract { get; set; }

        /// <summary>
        /// Список дополнительных услуги, выбранных клиентом.
        /// </summary>
        public List<ServicePriceItem> ServicesList { get; set; }

        /// <summary>
        /// Телефон клиента.
        /// </summary>
        public string ClientPhone { get; set; } = "";

        /// <summary>
        /// Источник заявки.
        /// </summary>
        public string RequestSource { get; set; } = "";

        /// <summary>
        /// ID типа заявки.
        /// </summary>
        public long RequestDealTypeId { get; set; } = -1L;

        /// <summary>
        /// ID филиала, в котором создается заявка.
        /// </summary>
        public long RequestFilialId { get; set; } = -1L;

        /// <summary>
        /// Промо-код.
        /// </summary>
        public string PromoCode { get; set; } = "";

        /// <summary>
        /// Адрес доставки.
        /// </summary>
        public string DeliveryAddress { get; set; } = "";

        /// <summary>
        /// Адрес возврата.
        /// </summary>
        public string ReturnAddress { get; set; } = "";

        /// <summary>
        /// ID юрлица, по которому будет создан договор. 
        /// </summary>
        public long ContractCompanyId { get; set; } = -1L;

        /// <summary>
        /// Комментарий от клиента.
        /// </summary>
        public string ClientComment { get; set; } = "";
    }
}
