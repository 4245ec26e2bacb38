/*
 * Holds two request DTOs. One pairs a vehicle id with a tariff id. The other gathers a date range,
 * display flags and filter lists for a vehicle search. Defaults mark unset values: -1 for ids,
 * MinSystemDate for dates, and empty lists and strings.
 */
using System;
using System.Collections.Generic;
using A2.Libs;
using XL.Base.WebHelpers.IntegrationApi.JsonRpc;

namespace MELVANOR.Common.IntegrationApi.V500.Dto.Params;


public class SetDefaultTarifInputDto
{
    /// <summary>
    /// When the request gives no vehicle id, AutoId stays at -1 while TarifId stays at 0.
    /// </summary>
    public long AutoId { get; set; } = -1;
    public long TarifId { get; set; }
}

public class SearchAutoInputDto
{
    public DateTime DateFrom { get; set; } = DateTime2.MinSystemDate;
    public DateTime DateTo { get; set; } = DateTime2.MinSystemDate;
    
    /// <summary>
    /// Возращать информацию о планируемом движении авто, продления и заявках в наличии в авто
    /// </summary>
    public bool ExpectedProlongation { get; set; }
    public bool ViewInDay { get; set; }
    /// <summary>
    /// Возращать информацию о планируемом движении авто 
    /// </summary>
    public bool ViewMovements { get; set; }
    public bool ViewRepairs { get; set; }
    
    /// <summary>
    /// All filter lists start empty rather than null, so they can be enumerated without null
    /// checks.
    /// </summary>
    public List<string> AutoClasses { get; set; } = new ();
    public long FilialId { get; set; } = -1;
    public string SearchPattern { get; set; } = "";
    
    //ModInfo
    public List<string> Brands { get; set; } = new ();
    public List<string> Colors { get; set; } = new ();
    public List<string> Trasmissions { get; set; } = new ();
    public List<string> BodyTypes { get; set; } = new ();
    public List<string> PrivodTypes { get; set; } = new ();
    public bool CleanRequestReservs { get; set; }

    /// <summary>
    /// The price and power bounds have no explicit default and start at 0.
    /// </summary>
    public long DefaultPriceFrom { get; set; }
    public long DefaultPriceTo { get; set; }

    public long PowerLSFrom { get; set; }
    public long PowerLsTo { get; set; }
    public bool LoadTarifs { get; set; }
}
