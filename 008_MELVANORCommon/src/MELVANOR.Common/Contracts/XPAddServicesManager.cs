/*
 * Builds the priced list of additional services offered for a contract. GetAddServicesForContract
 * loads the configured services for the given event types and then layers prices in a fixed order.
 * First come per-vehicle template prices, then a snapshot into OriginalBasePrice, then prices and
 * upper parts carried over from the contract's current services. Next, territories swap the upper
 * part of the ZeroLiability and UnlimMilleage services, and the DriveInRegion cost is set last.
 * Each later step overwrites what earlier steps set on the same items, so reordering the calls
 * changes the resulting prices.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using XL.Base.AddServices;
using XL.Base.Dictionaries;
using MELVANOR.Common.Auto;

namespace MELVANOR.Common.Contracts
{
    public class XPAddServicesManager
    {
        public List<ServicePriceItem> GetAddServicesForContract(List<AddCalculationEventTypes> eventTypes, List<DictValue> usingTerritory, List<ServicePriceItem> currentServices,XPAuto auto)
        {
            // A null list falls back to these three event types; an empty list is passed on as it
            // is.
            if (eventTypes == null)
            {
                eventTypes = new List<AddCalculationEventTypes> { AddCalculationEventTypes.RentDayCalculation, AddCalculationEventTypes.RentCalculation, AddCalculationEventTypes.CalculationOutOfTime };
            }
            var services = XL.Base.AddServices.Config.GetSortedAddSeviceList(true, eventTypes).Select(s => s.GetPriceItem()).ToList();
            SetServicesByAuto(services, auto);
            // The snapshot is taken after vehicle prices but before current-service prices, so
            // OriginalBasePrice holds configured or vehicle prices. Only the three coded services
            // get it refreshed further down.
            services.ForEach(x => x.OriginalBasePrice = x.BasePrice);
            SetBasePriceForCurrentServices(services, currentServices);

            var locationUpperLimit = 0L;
            var driveInLocationUpperLimit = 0L;
            var zeroLiab = services.FirstOrDefault(x => x.Code == "settings_addservices_ZeroLiability");
            var unlimMilleage = services.FirstOrDefault(x => x.Code == "settings_addservices_UnlimMilleage");

            if (usingTerritory != null && usingTerritory.Count > 0)
            {
                if (zeroLiab != null)
                {
                    // The highest LeftBorder replaces the upper part included in BasePrice. For
                    // example, BasePrice 500, UpperPrice 200 and a limit of 300 give BasePrice 500
                    // - 200 + 300 = 600 and UpperPrice 300. A limit of zero or less just strips
                    // the old upper part.
                    locationUpperLimit = usingTerritory?.Max(x => x.LeftBorder) ?? 0;
                    if (locationUpperLimit > 0)
                    {
                        zeroLiab.BasePrice = zeroLiab.BasePrice - zeroLiab.UpperPrice + locationUpperLimit;
                        zeroLiab.UpperPrice = locationUpperLimit;
                    }
                    else
                    {
                        zeroLiab.BasePrice = zeroLiab.BasePrice - zeroLiab.UpperPrice;
                        zeroLiab.UpperPrice = 0;
                    }
                    zeroLiab.OriginalBasePrice = zeroLiab.BasePrice;
                }
                if (unlimMilleage != null)
                {
                    // Same swap as above, driven by the highest RightBorder instead.
                    driveInLocationUpperLimit = usingTerritory?.Max(x => x.RightBorder) ?? 0;
                    if (driveInLocationUpperLimit > 0)
                    {
                        unlimMilleage.BasePrice = unlimMilleage.BasePrice - unlimMilleage.UpperPrice + driveInLocationUpperLimit;
                        unlimMilleage.UpperPrice = driveInLocationUpperLimit;
                    }
                    else
                    {
                        unlimMilleage.BasePrice = unlimMilleage.BasePrice - unlimMilleage.UpperPrice;
                        unlimMilleage.UpperPrice = 0;
                    }
                    unlimMilleage.OriginalBasePrice = unlimMilleage.BasePrice;
                }
            }
            else
            {
                // Without territories the upper part is removed entirely, so BasePrice 500 with
                // UpperPrice 200 becomes 300.
                if (zeroLiab != null)
                {
                    zeroLiab.BasePrice = zeroLiab.BasePrice - zeroLiab.UpperPrice;
                    zeroLiab.OriginalBasePrice = zeroLiab.BasePrice;
                    zeroLiab.UpperPrice = 0;
                }
                if (unlimMilleage != null)
                {
                    unlimMilleage.BasePrice = unlimMilleage.BasePrice - unlimMilleage.UpperPrice;
                    unlimMilleage.OriginalBasePrice = unlimMilleage.BasePrice;
                    unlimMilleage.UpperPrice = 0;
                }
            }

            // Runs last so the DriveInRegion price it sets is not overwritten by the steps above.
            SetDriveInRegionCost(services, usingTerritory);
            return services;
        }

        /// <summary>
        /// Copies BasePrice and UpperPrice from the contract's existing services onto items with
        /// the same Code. A null list on either side does nothing, and codes missing from services
        /// are ignored. If currentServices repeats a code, the later entry wins.
        /// </summary>
        public void SetBasePriceForCurrentServices(List<ServicePriceItem> services,List<ServicePriceItem> currentServices)
        {
            if (currentServices == null || services == null)
            {
                return;
            }
            foreach (var service in currentServices)
            {
                var actual = services.FirstOrDefault(s => s.Code == service.Code);
                if (actual != null)
                {
                    actual.BasePrice = service.BasePrice;
                    actual.UpperPrice = service.UpperPrice;
                }
            }
        }

        /// <summary>
        /// Applies per-vehicle prices from the vehicle's AdditionalServices templates, matched by
        /// Code. A null vehicle leaves the list unchanged, and a template price of zero or less
        /// keeps the configured BasePrice.
        /// </summary>
        protected void SetServicesByAuto(List<ServicePriceItem> services,XPAuto auto)
        {
            if (auto == null)
            {
                return;
            }
            foreach (var template in auto.AdditionalServices)
            {
                var service = services.FirstOrDefault(x => x.Code == template.Code);
                if (service != null)
                {
                    if (template.CurrentBasePrice > 0)
                    {
                        service.BasePrice = template.CurrentBasePrice;
                    }
                }
            }
        }

        /// <summary>
        /// With no territories, DriveInRegion keeps its current BasePrice and gets Count 0 with no
        /// check-state change. Otherwise the price becomes the highest Value1. Only a positive
        /// value marks the service as fixed-price, selected (Count 1) and flagged to change its
        /// check state. A highest Value1 of 0 therefore zeroes the price.
        /// </summary>
        protected void SetDriveInRegionCost(List<ServicePriceItem> services, List<DictValue> usingTerritory)
        {
            var cost = 0L;
            var readOnly = false;
            var canBeTurnedOff = false;

            var currentService = services.FirstOrDefault(x => x.Code == "settings_addservices_DriveInRegion");

            cost = currentService?.BasePrice ?? 0L;
            readOnly = true;
            if (usingTerritory != null && usingTerritory.Count > 0)
            {
                    cost =Convert.ToInt64(usingTerritory?.Max(x => x.Value1)??0);
                    if (cost > 0)
                    {
                        canBeTurnedOff = true;
                        readOnly = false;
                    }
            }
            var service = services.FirstOrDefault(s => s.Code == "settings_addservices_DriveInRegion");
            if (service != null)
            {
                service.BasePrice = cost;
                service.OriginalBasePrice = service.BasePrice;
                // FixedBasePrice is true only in the positive territory-cost case.
                service.FixedBasePrice = !readOnly;

                service.NeedChangeCheckState = canBeTurnedOff ? ChangeCheckStateFlags.One : ChangeCheckStateFlags.Nothing;
                service.Count = canBeTurnedOff ? 1 : 0;
            }
        }
    }
}
