/*
 * Result of closing a contract, carrying only an optional warning text.
 */
namespace MELVANOR.Common.IntegrationApi.V100.Dto
{
    public class CloseContractOutputDto
    {
        public string WarningMessageText { get; set; }
    }
}
