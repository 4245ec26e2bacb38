/*
 * Maps an Address to an AddressDto by copying the display text and the longitude and latitude. A
 * null address yields null.
 */
using XL.Base.Classes;

namespace MELVANOR.Common.IntegrationApi.V0.Dto.Helpers
{
    public static class AddressHelpers
    {
        public static AddressDto ToDto(this Address instance)
        {
            return instance == null ? null : new AddressDto()
            {
                DisplayAddress = instance.DisplayAddress,
                Lon = instance.geo_lon,
                Lat = instance.geo_lat
            };
        }
    }
}
