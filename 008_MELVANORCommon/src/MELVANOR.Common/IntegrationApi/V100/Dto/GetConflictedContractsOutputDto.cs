/*
 * Returns the ids of contracts that conflict with the one being checked.
 */
using System.Collections.Generic;

namespace MELVANOR.Common.IntegrationApi.V100.Dto
{
    #region Dtos
    public class GetConflictedContractsOutputDto
    {
		/// <summary>
		/// конфликтующие договоры
		/// </summary>
        public List<long> Ids { get; set; }
    }
    #endregion Dtos
}
