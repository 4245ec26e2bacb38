/*
 * Flat snapshot of a rental car for the V500 integration API, filled by AutoHelpers.ToDto from an
 * XPAuto. Most text members start as empty strings and most dates as DateTime2.MinSystemDate, so
 * an instance built directly has no null text in those members. Tariffs and additional services
 * stay null unless ToDto runs with initTarifs set.
 */
using System;
using System.Collections.Generic;
using A2.Libs;
using XL.Base.AddServices;
using XL.Base.Dictionaries;
using XL.Images.Dom;
using MELVANOR.Common.Auto;
using MELVANOR.Common.Contracts.Base;
using MELVANOR.Common.Tarifs;

namespace MELVANOR.Common.IntegrationApi.V500.Dto;

public class AutoDto
{
    public DateTime CreationDate { get; set; } = DateTime2.MinSystemDate;
    public long ItemID { get; set; }
    public long ModelId { get; set; }
    public string CustomCode1 { get; set; } = "";
    public string CustomCode2 { get; set; } = "";
    public string TitleSt { get; set; } = "";
    /// <summary>
    /// Has no empty-string default, unlike TitleSt; ToDto fills both with the same TitleSt value.
    /// </summary>
    public string Title { get; set; }

    public long AutoYearSt { get; set; }
    public long DefaultPrice { get; set; }
    public long Deposit { get; set; }
    /// <summary>
    /// ToDto sets this to the time of the car's latest periodic TO event, or to MinSystemDate when
    /// there is none.
    /// </summary>
    public DateTime NextPeriodTODate { get; set; }
    public decimal Discount { get; set; }
    public decimal DefaultPriceWithDiscountSt { get; set; }
    public bool DiscountApplyOnlyRentToday { get; set; }
    public string GosNumber { get; set; } = "";
    public string MarkaModelString { get; set; } = "";
    public long MileageLimit { get; set; }
    public long MileageLimitOver { get; set; }

    public long MileageLimitOver2 { get; set; }

    public decimal ExcessMileageCost { get; set; }

    public decimal FranchiseZero { get; set; }

    public decimal UnlimitCost { get; set; }

    public decimal UpperLimitCost { get; set; }

    public decimal UpperLimitCost2 { get; set; }

    public decimal FranchiseFull { get; set; }
    public decimal FranchiseLite { get; set; }

    public string AutoClassTitle { get; set; } = "";
    public long Milleage { get; set; }
    public long NextTOMilleage { get; set; }
    public long MilleageBeforeNextTO { get; set; }

    public long FuelCount { get; set; }
    public string TiresType { get; set; } = "";
    public string StringState { get; set; } = "";
    /// <summary>
    /// ToDto fills this by casting the car's AutoStates value to int.
    /// </summary>
    public long State { get; set; }
    public decimal CurrentCost { get; set; }
    public decimal MarketPriceStatic { get; set; }

    public string FilialTitle { get; set; } = "";
    public long FilialId { get; set; }

    public bool IsDirty { get; set; }
    /// <summary>
    /// Starts true here; ToDto overwrites it with the car's own value.
    /// </summary>
    public bool IsPrepared { get; set; } = true;

    public long CurrentContractId { get; set; }
    public XPContractBaseTypes CurrentContractType { get; set; }
    /// <summary>
    /// ToDto converts both contract times, and NearestFreeTime, with ToUniversalTime, so clients
    /// receive UTC values.
    /// </summary>
    public DateTime CurrentContractFromTime { get; set; } = DateTime2.MinSystemDate;
    public DateTime CurrentContractToTime { get; set; } = DateTime2.MinSystemDate;
    
    public SimpleEvent ExpectedClientAction { get; set; }

    public string NearestReserveTimeStringSt { get; set; } = "";
    public string MinReservFromFilialTitle { get; set; } = "";
    public string RequestReservedStringSt { get; set; } = "";
    public DateTime NearestFreeTime { get; set; } = DateTime2.MinSystemDate;

    public string ModInfoColor { get; set; } = "";
    public string ModInfoBody { get; set; } = "";
    public string ModInfoPrivod { get; set; } = "";
    public string ModInfoEngine { get; set; } = "";
    public string ModInfoV3 { get; set; } = "";
    public string ModInfoTransmission { get; set; } = "";
    public string ModInfoPowerLS { get; set; } = "";
    public int ModInfoPowerLSValue { get; set; }

    /// <summary>
    /// Comma-separated titles of the car's flags; empty when the car has none.
    /// </summary>
    public string FlagsString { get; set; } = "";
    public string Attr1 { get; set; } = "";
    public string Attr2 { get; set; } = "";
    public string Attr3 { get; set; } = "";
    public string Attr4 { get; set; } = "";

    public PrimaryAutoInfo PrimaryInfo { get; set; }
    
    public IEnumerable<XImage> Files { get; set; }
    
    /// <summary>
    /// ToDto fills Tarifs and AdditionalServices only when initTarifs is true; otherwise both stay
    /// null.
    /// </summary>
    public IEnumerable<TarifDto> Tarifs { get; set; }
    public List<ServicePriceItemTemplate> AdditionalServices { get; set; }
}
