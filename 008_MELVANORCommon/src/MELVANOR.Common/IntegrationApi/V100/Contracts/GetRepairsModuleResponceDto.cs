/*
 * Carries a list of repair contracts, serialized under the JSON name "Contracts", alongside a
 * TotalCount.
 */
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using XL.Base.WebHelpers.IntegrationApi.JsonRpc.V100;

namespace MELVANOR.Common.IntegrationApi.V100.Contracts
{
    /// <summary>
    /// Модуль договоров ремонта
    /// </summary>
    public class GetRepairsModuleResponceDto : IBaseObjectsApiResponce<BaseXPContractModuleDto>
    {
        /// <summary>
        /// The list is created once and never replaced. The setter copies items into it, and a null
        /// value leaves it empty rather than null.
        /// </summary>
        [JsonIgnore] private readonly List<BaseXPContractModuleDto> _contracts = new List<BaseXPContractModuleDto>();

        /// <summary>
        /// Договоры ремонта
        /// </summary>
        [JsonProperty("Contracts")]
        public List<BaseXPContractModuleDto> Items
        {
            get { return _contracts; }
            set
            {
                _contracts.Clear();
                _contracts.AddRange(value ?? Enumerable.Empty<BaseXPContractModuleDto>());
            }
        }

        public long TotalCount { get; set; }
    }
}
