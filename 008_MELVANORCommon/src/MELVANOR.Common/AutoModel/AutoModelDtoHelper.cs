/*
 * Turns AutoModel instances into short and full DTOs, and writes model DTO data back onto
 * individual XPAuto records. ToDtoShort and ToDto copy the same scalar fields. ToDto also builds
 * tariff DTOs, images, flags and an additional-service list in which prices from the model's own
 * service templates overwrite those in the supplied list. ApplyModelInfoToAuto copies a
 * descriptive group and a financial group of fields under two independent flags, and for the
 * descriptive group calls ApplySpecificationToAuto to merge only the non-empty specification parts
 * into the auto's existing ModInfo.
 */
using System;
using System.Data;
using System.Collections.Generic;
using System.Linq;
using XL.Base.Auto;
using XL.Spec.Classes;
using XL.Base.Utils;
using XL.Base.Resources;
using XL.Services.Settings;
using XL.Base.Tarifs;
using XL.Base;
using XL.Spec;
using XL.Base.Exceptions;
using XL.Base.Visual;
using XL.Base.Common.CoreLink;
using MELVANOR.Common.Auto;

namespace MELVANOR.Common.AutoModel
{
    public static class AutoModelDtoHelper
    {
        /// <summary>
        /// The short form takes Title from ModInfo.Title, whereas ToDto uses TitleSt, and it leaves
        /// out tariff DTOs, images, flags and services; instance.Tarifs must not be null because
        /// Select throws on a null source.
        /// </summary>
        public static AutoModelDtoShort ToDtoShort(this AutoModel instance)
        {
            return new AutoModelDtoShort
            {
                Title = instance.ModInfo.Title,
                Id = instance.BaseObjectId,
                AutoClassCode = instance.AutoClassCode,
                AutoMethodOfUse = instance.AutoMethodOfUse,
                ModInfo = instance.ModInfo,
                AutoBodyWashCode = instance.AutoBodyWashCode,
                AutoSalonWashCode = instance.AutoSalonWashCode,
                FranchiseFull = instance.FranchiseFull,
                FranchiseLite = instance.FranchiseLite,
                FranchiseZero = instance.FranchiseZero,
                TarifIds = instance.Tarifs.Select(t => t.BaseObjectId).ToList(),
                Deposit = instance.Deposit,
                ExternalCode = instance.ExternalCode,
                DefaultPrice = instance.DefaultPrice,
                DefaultPriceWithDiscountSt = instance.DefaultPriceWithDiscountSt,
                Discount = instance.Discount,
                TarifDiscountBeforeDate = instance.TarifDiscountBeforeDate,
                DiscountApplyOnlyRentToday = instance.DiscountApplyOnlyRentToday,
                ExcessMileageCost = instance.ExcessMileageCost,
                IsNullDeposit = instance.IsNullDeposit,
                MileageLimit = instance.MileageLimit,
                MileageLimitOver = instance.MileageLimitOver,
                MileageLimitOver2 = instance.MileageLimitOver2,
                MilleageLimitOverPrice = instance.MilleageLimitOverPrice,
                MilleageLimitOverPrice2 = instance.MilleageLimitOverPrice2,
                UnlimitCost = instance.UnlimitCost,
                IsActive = instance.IsActive,
                PrimaryInfo = instance.PrimaryInfo,
                CurrentCalculatedBonusPercentBeforeDate = instance.CurrentCalculatedBonusPercentBeforeDate,
                CurrentCalculatedBonusPercent = instance.CurrentCalculatedBonusPercent,
                CurrentCost = instance.CurrentCost
            };
        }

        /// <summary>
        /// currentServices may be null, in which case the model's own AdditionalServices are
        /// returned with their own prices.
        /// </summary>
        public static AutoModelDto ToDto(this AutoModel instance, List<XL.Base.AddServices.ServicePriceItemTemplate> currentServices)
        {
            AutoModelDto result = new AutoModelDto
            {
                Title = instance.TitleSt,
                Id = instance.BaseObjectId,
                AutoClassCode = instance.AutoClassCode,
                AutoMethodOfUse = instance.AutoMethodOfUse,
                ModInfo = instance.ModInfo,
                AutoBodyWashCode = instance.AutoBodyWashCode,
                AutoSalonWashCode = instance.AutoSalonWashCode,
                FranchiseFull = instance.FranchiseFull,
                FranchiseLite = instance.FranchiseLite,
                FranchiseZero = instance.FranchiseZero,
                TarifIds = instance.Tarifs.Select(t => t.BaseObjectId).ToList(),
                Deposit = instance.Deposit,
                ExternalCode = instance.ExternalCode,
                DefaultPrice = instance.DefaultPrice,
                DefaultPriceWithDiscountSt = instance.DefaultPriceWithDiscountSt,
                Discount = instance.Discount,
                TarifDiscountBeforeDate = instance.TarifDiscountBeforeDate,
                DiscountApplyOnlyRentToday = instance.DiscountApplyOnlyRentToday,
                ExcessMileageCost = instance.ExcessMileageCost,
                IsNullDeposit = instance.IsNullDeposit,
                MileageLimit = instance.MileageLimit,
                MileageLimitOver = instance.MileageLimitOver,
                MileageLimitOver2 = instance.MileageLimitOver2,
                MilleageLimitOverPrice = instance.MilleageLimitOverPrice,
                MilleageLimitOverPrice2 = instance.MilleageLimitOverPrice2,
                UnlimitCost = instance.UnlimitCost,
                IsActive = instance.IsActive,
                PrimaryInfo = instance.PrimaryInfo,
                CurrentCalculatedBonusPercentBeforeDate = instance.CurrentCalculatedBonusPercentBeforeDate,
                CurrentCalculatedBonusPercent = instance.CurrentCalculatedBonusPercent,
                CurrentCost = instance.CurrentCost
            };
            // Each tariff is cast with as to MELVANOR.Common.Tarifs.TarifInfo to obtain its DTO,
            // so the list keeps the order of instance.Tarifs.
            result.Tarifs = instance.Tarifs.Select(x => (x as MELVANOR.Common.Tarifs.TarifInfo).GetTarifDto()).ToList();
            result.Images = instance.Images;
            // ToList gives the DTO its own list rather than the model's collection; a null Flags
            // stays null.
            result.Flags = instance.Flags == null ? null : instance.Flags.ToList();
            if (currentServices == null)
                currentServices = instance.AdditionalServices;
            // For each template in the model, the first service in currentServices with the same
            // ServiceId takes the template's CurrentBasePrice. Services with no matching template
            // keep their price, and templates missing from currentServices are not added; for
            // example, a template for ServiceId 3 updates only the first entry with ServiceId 3.
            foreach (var serviceTemplate in instance.AdditionalServices)
            {
                var current = currentServices.FirstOrDefault(x => x.ServiceId == serviceTemplate.ServiceId);
                if (current != null)
                {
                    current.CurrentBasePrice = serviceTemplate.CurrentBasePrice;
                }
            }
            // The returned services are the supplied list itself with its prices updated, not a
            // copy.
            result.AdditionalServices = currentServices;
            return result;
        }

        /// <summary>
        /// The two flags work independently: both false leaves the auto unchanged, and both true
        /// applies descriptive data before financial data.
        /// </summary>
        public static void ApplyModelInfoToAuto(this XPAuto auto, AutoModelDto model, bool isUpdateInfoInAutos, bool isUpdateFinanceInAutos)
        {
            if (isUpdateInfoInAutos)
            {
                // An empty or null code in the model never clears the code already on the auto;
                // the same holds for PrimaryInfo below.
                if (!string.IsNullOrEmpty(model.AutoClassCode))
                    auto.AutoClassCode = model.AutoClassCode;

                if (!string.IsNullOrEmpty(model.AutoBodyWashCode))
                    auto.AutoBodyWashCode = model.AutoBodyWashCode;

                if (!string.IsNullOrEmpty(model.AutoSalonWashCode))
                    auto.AutoSalonWashCode = model.AutoSalonWashCode;

                // Merges the specification into the auto's current ModInfo instead of replacing
                // it, so parts the model leaves empty survive.
                auto.ApplySpecificationToAuto(model.ModInfo);
                // Only FranchiseFull and FranchiseLite are copied here, unconditionally;
                // FranchiseZero is not applied to the auto.
                auto.FranchiseFull = model.FranchiseFull;
                auto.FranchiseLite = model.FranchiseLite;

                if (model.PrimaryInfo != null)
                    auto.PrimaryInfo = model.PrimaryInfo;
            }

            // Unlike the descriptive group, these values overwrite the auto's even when they are
            // zero or empty. Fields not listed here, such as UnlimitCost and FranchiseZero, keep
            // their current values on the auto.
            if (isUpdateFinanceInAutos)
            {
                auto.Deposit = model.Deposit;
                // Ids of zero or below are dropped and the rest are resolved through
                // TarifsFactory.GetTarif, so [0, 5, 7] gives the tariffs for 5 and 7; a null
                // TarifIds sets auto.Tarifs to null.
                auto.Tarifs = model.TarifIds?.Where(x => x > 0).Select(TarifsFactory.GetTarif).ToList();

                auto.DefaultPrice = model.DefaultPrice;
                auto.Discount = model.Discount;
                auto.TarifDiscountBeforeDate = model.TarifDiscountBeforeDate;
                auto.DiscountApplyOnlyRentToday = model.DiscountApplyOnlyRentToday;
                auto.ExcessMileageCost = model.ExcessMileageCost;
                auto.IsNullDeposit = model.IsNullDeposit;
                auto.MileageLimit = model.MileageLimit;
                auto.MileageLimitOver = model.MileageLimitOver;
                auto.MileageLimitOver2 = model.MileageLimitOver2;
                auto.MilleageLimitOverPrice = model.MilleageLimitOverPrice;
                auto.MilleageLimitOverPrice2 = model.MilleageLimitOverPrice2;
                auto.AdditionalServices = model.AdditionalServices;
                auto.CurrentCalculatedBonusPercentBeforeDate = model.CurrentCalculatedBonusPercentBeforeDate;
                auto.CurrentCalculatedBonusPercent = model.CurrentCalculatedBonusPercent;
                auto.CurrentCost = model.CurrentCost;
            }
        }

        /// <summary>
        /// Reuses and edits the auto's existing ModInfo object, or starts a new one if the auto has
        /// none; mod itself must not be null.
        /// </summary>
        public static void ApplySpecificationToAuto(this XPAuto auto, ModificationInfo mod)
        {
            var modOld = auto.ModInfo ?? new ModificationInfo();

            // Marka and Model replace the old ones only when present and not IsEmpty. Strings
            // replace only when non-empty, and Modification replaces whenever it is not null.
            if (mod.Marka != null && !mod.Marka.IsEmpty)
                modOld.Marka = mod.Marka;
            if (mod.Model != null && !mod.Model.IsEmpty)
                modOld.Model = mod.Model;
            if (!string.IsNullOrEmpty(mod.FrendlyName))
                modOld.FrendlyName = mod.FrendlyName;
            if (!string.IsNullOrEmpty(mod.Complectation))
                modOld.Complectation = mod.Complectation;
            if (mod.Modification != null)
                modOld.Modification = mod.Modification;
            // Filter values are merged field by field, each only when the incoming value is
            // non-empty; a null incoming ModificationFilterValue changes none of them.
            if (!string.IsNullOrEmpty(mod.ModificationFilterValue?.V3))
                modOld.ModificationFilterValue.V3 = mod.ModificationFilterValue.V3;
            if (!string.IsNullOrEmpty(mod.ModificationFilterValue?.PowerLS))
                modOld.ModificationFilterValue.PowerLS = mod.ModificationFilterValue.PowerLS;
            if (!string.IsNullOrEmpty(mod.ModificationFilterValue?.Transmission))
                modOld.ModificationFilterValue.Transmission = mod.ModificationFilterValue.Transmission;
            if (!string.IsNullOrEmpty(mod.ModificationFilterValue?.Engine))
                modOld.ModificationFilterValue.Engine = mod.ModificationFilterValue.Engine;

            // Reassigns ModInfo so that a newly created ModificationInfo is attached to the auto.
            auto.ModInfo = modOld;
        }
    }
}
