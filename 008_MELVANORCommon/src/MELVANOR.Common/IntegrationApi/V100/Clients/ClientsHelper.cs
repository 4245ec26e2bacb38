/*
 * Turns a ClientInfo into a LinkedClientDTO with its id and licence text. A missing
 * DriverLicenceInfo or a null licence string becomes "".
 */
using XL.Base.Clients;

namespace MELVANOR.Common.IntegrationApi.V100.Clients
{
	public static class ClientsHelper
	{
		public static LinkedClientDTO ToLinkedClientDto(this ClientInfo instance)
		{
			return new LinkedClientDTO
			{
				ClientId = instance.ItemID,
				DriverLicence = instance.DriverLicenceInfo?.LicenceInfoSrting ?? "",
			};
		}
	}

	public class LinkedClientDTO
	{
		public long ClientId { get; set; } = -1;
		public string DriverLicence { get; set; } = "";
	}
}
