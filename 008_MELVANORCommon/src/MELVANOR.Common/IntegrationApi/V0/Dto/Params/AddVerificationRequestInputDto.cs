using System.Collections.Generic;
using XL.Base.WebHelpers.IntegrationApi.JsonRpc.V0.Dto.Params;

namespace MELVANOR.Common.IntegrationApi.V0.Dto.Params
{
    /// <summary>
    /// Входные параметры для создания заявки на верификацию клиента.
    /// </summary>
    public class AddVerificationRequestInputDto: BasicClientInputDto
    {        
        /// <summary>
        /// Список ссылок на документы (фотографии страниц паспорта и прав клиента).
        /// </summary>
        public List<string> DocumentsUrls { get; set; }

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
    }
}
