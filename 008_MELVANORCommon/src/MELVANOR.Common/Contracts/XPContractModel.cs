namespace MELVANOR.Common.Contracts
{
}
