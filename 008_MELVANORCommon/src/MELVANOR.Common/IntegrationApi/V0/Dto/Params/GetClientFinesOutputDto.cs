/*
 * Wraps a client's fines for JSON output, backed by a private list that is always present.
 */
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;

namespace MELVANOR.Common.IntegrationApi.V0.Dto.Params
{
    public class GetClientFinesOutputDto
    {
        [JsonProperty("Fines")]
        public IEnumerable<FineDto> Fines
        {
            get { return _fines; }
            set
            {
                // Assigning the property its own current value empties it, because the list is
                // cleared before the copy is made.
                _fines.Clear();
                _fines.AddRange(value ?? Enumerable.Empty<FineDto>());
            }
        }

        #region Поля

        [JsonIgnore]
        private readonly List<FineDto> _fines = new List<FineDto>();

        #endregion
    }
}
