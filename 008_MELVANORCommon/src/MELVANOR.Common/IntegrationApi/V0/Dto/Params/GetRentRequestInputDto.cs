/*
 * Query input for a client's rent requests: a deal type id and lists of request states and working
 * states. The lists have no default and may be null.
 */
using System.Collections.Generic;
using XL.Base.Requests;
using XL.Base.WebHelpers.IntegrationApi.JsonRpc.V0.Dto.Params;

namespace MELVANOR.Common.IntegrationApi.V0.Dto.Params
{
    public class GetRentRequestInputDto: BasicClientInputDto
    {        
        public long RentRequestDealTypeId { get; set; }
        public List<RequestState> States { get; set; }
        public List<RequestWorkingState> WorkingStates { get; set; }
    }
}
