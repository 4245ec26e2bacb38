/*
 * Wraps a client's contracts for JSON output. The setter copies the items into a private list the
 * object owns, replacing what was there. A null value becomes an empty list, so the getter never
 * returns null.
 */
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
            get { return _contracts; }
            set
            {
                _contracts.Clear();
                _contracts.AddRange(value ?? Enumerable.Empty<ContractDto>());
            }
        }

        #region Поля

        [JsonIgnore]
        private readonly List<ContractDto> _contracts = new List<ContractDto>();

        #endregion
    }
}
