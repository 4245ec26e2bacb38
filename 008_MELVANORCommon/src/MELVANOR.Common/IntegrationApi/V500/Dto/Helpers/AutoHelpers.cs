/*
 * Flattens an XPAuto into an AutoDto for the V500 integration API. It copies scalar fields,
 * replaces missing related objects with empty strings or zero, and converts the contract and
 * free-time timestamps to UTC. When initTarifs is set, it also builds the additional-service price
 * list from the global service configuration, overlaid with the car's own prices. It then builds
 * the tariff list and applies the car's discount to tariff sums while that discount is in force.
 */
using System;
using System.Linq;
using A2.Libs;
using XL.Base.AddServices;
using XL.Base.Money;
using XL.Base.Utils;
using MELVANOR.Common.Auto;
using MELVANOR.Common.Tarifs;

namespace MELVANOR.Common.IntegrationApi.V500.Dto.Helpers;

public static class AutoHelpers
{
    /// <summary>
    /// Extension method; instance must not be null, since its members are read without a check.
    /// With initTarifs left false, the service and tariff lists are skipped.
    /// </summary>
    public static AutoDto ToDto(this XPAuto instance, bool initTarifs =false)
    {
        var result = new AutoDto();
        result.CreationDate = instance.CreationDate;
        result.ItemID = instance.ItemID;
        result.ModelId = instance.ModelCode;
        result.CustomCode1 = instance.CustomCode1;
        result.CustomCode2 = instance.CustomCode2;
        result.TitleSt = instance.TitleSt;
        result.Title = instance.TitleSt;
        // Sorting descending on EventTime before FirstOrDefault picks the newest event with the
        // periodic-TO code; when no such event exists, the next line falls back to MinSystemDate.
        var maintainEvent = instance.AutoTOEvents.OrderByDescending(x => x.EventTime).FirstOrDefault(x => x.ValueCode == Config.AutoEventsCodes.PeriodTO);
        result.NextPeriodTODate = maintainEvent?.EventTime ?? DateTime2.MinSystemDate;
        result.GosNumber = instance.GosNumber;
        result.MarkaModelString = instance.ModInfo?.MarkaModelString ?? "";

        result.AutoYearSt = instance.AutoYearSt;
        result.DefaultPrice = instance.DefaultPrice;
        result.Deposit = instance.Deposit;
        result.Discount = instance.Discount;
        result.DefaultPriceWithDiscountSt = instance.DefaultPriceWithDiscountSt;
        result.DiscountApplyOnlyRentToday = instance.DiscountApplyOnlyRentToday;
        
        result.MileageLimit = instance.MileageLimit;
        result.MileageLimitOver = instance.MileageLimitOver;
        result.MileageLimitOver2 = instance.MileageLimitOver2;
        result.ExcessMileageCost = instance.ExcessMileageCost;
        result.FranchiseZero = instance.FranchiseZero;
        result.UnlimitCost = instance.UnlimitCost;
        result.UpperLimitCost = instance.UpperLimitCost;
        result.UpperLimitCost2 = instance.UpperLimitCost2;

        result.FranchiseFull = instance.FranchiseFull;
        result.FranchiseLite = instance.FranchiseLite;
        // Optional related objects (class, filial, model info, reserve filial) fall back to an
        // empty string or 0, so these members are not null.
        result.AutoClassTitle = instance.AutoClassObject?.Title ?? "";

        result.Milleage = instance.Milleage;
        result.NextTOMilleage = instance.NextTOMilleage;
        result.MilleageBeforeNextTO = instance.MilleageBeforeNextTO;

        result.FuelCount = instance.FuelCount;
        result.TiresType = instance.TiresType;
        result.StringState = instance.StringState;
        result.State = (int)instance.AutoState;
        result.CurrentCost = instance.CurrentCost;
        result.MarketPriceStatic = instance.MarketPriceStatic;

        result.FilialTitle = instance.Filial?.Title ?? "";
        result.FilialId = instance.Filial?.ID ?? 0;

        result.IsDirty = instance.IsDirty;
        result.IsPrepared = instance.IsPrepared;
        result.CurrentContractId = instance.CurrentDogovorId;
        result.CurrentContractType = instance.CurrentContractType;
        // ToUniversalTime treats a time of Unspecified kind as local and leaves a time already
        // marked UTC unchanged.
        result.CurrentContractFromTime = instance.CurrentContractFromTime.ToUniversalTime();
        result.CurrentContractToTime = instance.CurrentContractToTime.ToUniversalTime();

        result.NearestReserveTimeStringSt = instance.NearestReserveTimeStringSt;
        result.MinReservFromFilialTitle = instance.MinReservFromFilial?.Title ?? "";
        result.RequestReservedStringSt = instance.RequestReservedStringSt;
        result.NearestFreeTime = instance.NearestFreeTime.ToUniversalTime();

        result.ExpectedClientAction = instance.ExpectedClientAction;

        result.ModInfoColor = instance.ModInfo?.Color ?? "";
        result.ModInfoBody = instance.ModInfo?.BodyType ?? "";
        result.ModInfoPrivod = instance.ModInfo?.Privod ?? "";
        result.ModInfoEngine = instance.ModInfo?.Engine ?? "";
        result.ModInfoV3 = instance.ModInfo?.V3 ?? "";
        result.ModInfoTransmission = instance.ModInfo?.Transmission ?? "";
        result.ModInfoPowerLS = instance.ModInfo?.PowerLS ?? "";
        result.ModInfoPowerLSValue = instance.ModInfo?.PowerLsValue ?? 0;
        
        // A null Flags yields an empty sequence, so FlagsString becomes an empty string instead of
        // throwing.
        result.FlagsString = string.Join(",", instance.Flags?.Select(x => x.Title) ?? Enumerable.Empty<string>());
        result.Attr1 = instance.Attr1;
        result.Attr2 = instance.Attr2;
        result.Attr3 = instance.Attr3;
        result.Attr4 = instance.Attr4;

        result.PrimaryInfo = instance.PrimaryInfo;
        
        result.Files = instance.Images.Images;

        if (initTarifs)
        {
            // The base is a fresh template list from the sorted global service config, so the
            // output holds every configured service, not only those the car has.
            var templatesList = XL.Base.AddServices.Config.GetSortedAddSeviceList().Select(x => x.GetPriceItemTemplate()).ToList();
            var services = instance.AdditionalServices;
            foreach (var serviceTemplate in services)
            {
                var serviceItem = templatesList
                    .FirstOrDefault(x => x.ServiceId == serviceTemplate.ServiceId);
                // Only the base price is taken from the car's service. A car service whose
                // ServiceId is absent from the config is dropped, and config services the car
                // lacks keep their template price.
                if (serviceItem != null) serviceItem.CurrentBasePrice = serviceTemplate.CurrentBasePrice;
            }
            result.AdditionalServices = templatesList;
            
            // This is a deferred LINQ query: every enumeration of Tarifs, including the discount
            // loop below, reruns it and builds new TarifDto objects. Items, however, is the same
            // collection the source tariff holds, so values set on its elements persist. Missing
            // TarifDto settings fall back to empty formulas, RoundTypes.None and false.
            result.Tarifs = instance.Tarifs.Select(x => x as TarifInfo).Select(x => new TarifDto
            {
                Id = x.TarifId,
                Title = x.FullTitle,
                TarifGroup = x.TarifGroup,
                TarifType = x.TarifType,
                Items = x.Items,
                OverSumm = x.OverSumm,
                Formula = x.TarifDto?.Formula ?? "",
                RoundType = x.TarifDto?.RoundType ?? RoundTypes.None,
                HourFormula = x.TarifDto?.HourFormula ?? "",
                HourFormulaOpen = x.TarifDto?.HourFormulaOpen ?? "",
                LateHourFormula = x.TarifDto?.LateHourFormula ?? "",
                IsAutoGenTarif = x.TarifDto?.IsAutoGenTarif ?? false
            });

            // A zero or negative Discount leaves every SumWithDiscount untouched.
            if (instance.Discount > decimal.Zero)
            {
                // MinSystemDate here means the discount has no end date. Otherwise it holds
                // through TarifDiscountBeforeDate inclusive, compared against today's local date.
                if (instance.TarifDiscountBeforeDate == DateTime2.MinSystemDate
                    || instance.TarifDiscountBeforeDate >= DateTime.Now.Date)
                {
                    var floatDiscount = (double)(double)instance.Discount;
                    foreach (var serverTarif in result.Tarifs)
                    {
                        foreach (var serverTarifValue in serverTarif.Items)
                        {
                            // Values whose Summ is zero or negative keep their SumWithDiscount as
                            // it was.
                            if (serverTarifValue.Summ > 0)
                            {
                                // Math.Round with 0 digits rounds halves to even. For example, a
                                // percent amount of 150.5 becomes 150, so a Summ of 1500 ends with
                                // a SumWithDiscount of 1350.
                                var discountSum = Math.Round(CommonTools.GetFloatPercentSumm(serverTarifValue.Summ, floatDiscount), 0);
                                serverTarifValue.SumWithDiscount = serverTarifValue.Summ - discountSum;
                            }
                        }
                    }
                }
            }
        }

        
        return result;
    }
}
