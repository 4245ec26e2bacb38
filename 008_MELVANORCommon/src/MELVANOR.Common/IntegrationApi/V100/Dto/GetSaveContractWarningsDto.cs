/*
 * Holds three warning texts returned before saving a contract, each starting as an empty string.
 */
namespace MELVANOR.Common.IntegrationApi.V100.Dto
{
    public class GetSaveContractWarningsDto
    {
        #region Dtos
        public string ClientIsBannedWarning { get; set; } = "";
        public string MileageLimitWarning { get; set; } = "";
        public string ClientNegativeBalanceWarning { get; set; } = "";
        #endregion Dtos
    }
}
