/*
 * Result of extending a contract: the created operation id and an optional warning text.
 */
namespace MELVANOR.Common.IntegrationApi.V100.Dto
{
    public class ExtendContractOutputDto
    {
        public long OperationId { get; set; }
        public string WarningMessageText { get; set; }
    }
}
