/*
 * Input for accepting an act: the inherited e-sign fields plus the act's id, serialized under the
 * name "ObjectId".
 */
using Newtonsoft.Json;
using XL.Base.WebHelpers.IntegrationApi.JsonRpc.V0.Dto.Params;

namespace MELVANOR.Common.IntegrationApi.V0.Dto.Params
{
    public class AcceptActInputDto : ESignInfoInputDto
    {
        /// <summary>
        /// ID акта
        /// </summary>
        [JsonProperty("ObjectId")]
        public long ObjectId { get; set; }
    }
}
