/*
 * Filter criteria for querying contracts: date ranges on start and end, a state range, allowed
 * contract types, free text, a search context and filials.
 */
using System;
using System.Collections.Generic;
using XL.Base.WebHelpers.IntegrationApi.JsonRpc.V100;

namespace MELVANOR.Common.Contracts.Base.DTO
{
    public class GetContractsInputDto
    {
        public DateTime? DateFromStart { get; set; }

        public DateTime? DateFromEnd { get; set; }

        public DateTime? DateToStart { get; set; }

        public DateTime? DateToEnd { get; set; }

        /// <summary>
        /// Min and Max bound a range of contract states. Each is nullable, so either end can be
        /// left unset.
        /// </summary>
        public XPContractStates? ProkatStateMin { get; set; }

        public XPContractStates? ProkatStateMax { get; set; }

        public List<XPContractBaseTypes> PossibleTypes { get; set; }
        public string TextFilter { get; set; }

        public IEnumerable<BaseObjectDto> GlobalSearchContext { get; set; }
        public long? FromFiliaId { get; set; }
        public long? ToFilialId { get; set; }
    }
}
