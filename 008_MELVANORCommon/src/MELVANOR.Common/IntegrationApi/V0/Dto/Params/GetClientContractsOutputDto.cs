using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;

namespace MELVANOR.Common.IntegrationApi.V0.Dto.Params
{
    public class GetClientContractsOutputDto
    {
        [JsonProperty("Contracts")]
        public IEnumerable<ContractDto> Contracts
        {
            get { return _contract; }
            set
            {
                _contract.Clear();
                _contract.AddRange(value ?? Enumerable.Empty<ContractDto>());
            }
        }

        #region Поля

        [JsonIgnore]
        private readonly List<ContractDto> _contract = new List<ContractDto>();

        #endregion
    }
}
