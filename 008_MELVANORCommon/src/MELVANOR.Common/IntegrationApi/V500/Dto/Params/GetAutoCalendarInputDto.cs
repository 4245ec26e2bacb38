/*
 * Carries a vehicle calendar request's date range, and both ends default to
 * DateTime2.MinSystemDate.
 */
using System;
using A2.Libs;
using XL.Base.WebHelpers.IntegrationApi.JsonRpc;

namespace MELVANOR.Common.IntegrationApi.V500.Dto.Params;

public class GetAutoCalendarInputDto : ObjectRequestParams
{
    public DateTime DateFrom { get; set; } = DateTime2.MinSystemDate;
    public DateTime DateTo { get; set; } = DateTime2.MinSystemDate;
}
