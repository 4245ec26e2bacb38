/*
 * Filter options for a car search: dictionary lists of classes, brands, colours, transmissions,
 * body and drive types, plus power and price ranges. The lists start empty rather than null, and
 * the range bounds default to 0.
 */
using System.Collections.Generic;
using XL.Base.WebHelpers.IntegrationApi.JsonRpc.V500.Dto;

namespace MELVANOR.Common.IntegrationApi.V500.Dto.Params;

public class GetAutoFilterOutputDto
{
    public List<DictValueDTO> AutoClassCodes { get; set; } = new ();
    public List<DictValueDTO> Brands { get; set; } = new ();
    public List<DictValueDTO> Colors { get; set; } = new ();
    public List<DictValueDTO> Transmissions { get; set; } = new ();
    public List<DictValueDTO> BodyTypes { get; set; } = new ();
    public List<DictValueDTO> PrivodTypes { get; set; } = new ();
    
    public int ModInfoPowerLSMin { get; set; }
    public int ModInfoPowerLSMax { get; set; }
    
    public long DefaultPriceMin { get; set; }
    public long DefaultPriceMax { get; set; }
}
