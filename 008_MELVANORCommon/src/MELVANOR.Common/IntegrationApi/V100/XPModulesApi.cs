/*
 * Serves two paged module listings, one for contracts and one for repair contracts. Each method
 * rebuilds a filter query from the request against its item factory. It then reads one page of
 * items and the total count inside a single transaction and maps the items to module DTOs. Vehicle
 * summaries, and for contracts also client summaries, are then attached by id. A static method
 * returns the two method names.
 */
using System.Collections.Generic;
using System.Linq;
using XL.Base.Auto;
using XL.Base.Common.Transactions;
using XL.Base.WebHelpers.IntegrationApi.JsonRpc;
using XL.Base.WebHelpers.IntegrationApi.JsonRpc.V100;
using XL.Base.WebHelpers.IntegrationApi.JsonRpc.V100.Core;
using MELVANOR.Common.Auto;
using MELVANOR.Common.Contracts.Base;
using MELVANOR.Common.IntegrationApi.V100.Autos;
using MELVANOR.Common.IntegrationApi.V100.Clients;
using MELVANOR.Common.IntegrationApi.V100.Contracts;

namespace MELVANOR.Common.IntegrationApi.V100;

public class XPModulesApi : ModulesApi
{
    public GetBaseXPContractsModuleResponceDto GetBaseXPContractsModule(GetCoreModuleObjectsDtoRequest parameters)
    {
        var factory = new BaseXPContractItemsFactory();
        // The query is restored before the transaction opens and is used for both the page fetch
        // and the count, so both see the same filter.
        var query = parameters.RestoreQuery(factory);


        // Items, count and every lookup below run on the same transaction t.
        return TransactionHelper.InTransaction(t =>
        {
            var items = factory.GetByFilter(query, t);
            var totalCount = factory.GetCountByFilter(query, t);
            var dto = items.Select(r => r.ToModuleDto()).ToList();
            // Linking happens only when the setting is exactly the string "1". Any other value,
            // such as "true", leaves AutoDTO and ClientDTO unset.
            if (Config.LoadClientAndAutoInContractModule == "1")
            {
                var autoIds = dto.Select(x => x.AutoId);
                IEnumerable<LinkedAutoDTO> autoDTOs = (new VehicleItemsFactory().GetByIds(autoIds, t)).Select(x => (x as XPAuto).ToLinkedAutoDto());
                // Contracts whose ClientId is 0 or below are left out of the client lookup.
                var clientIds = dto.Where(x=> x.ClientId > 0).Select(x => x.ClientId);
                IEnumerable<LinkedClientDTO> clients = (new XL.Base.Clients.ClientItemsFactory().GetByIds(clientIds, t)).Select(x => x.ToLinkedClientDto());
                // Each item gets a linear search of the loaded records and receives null when none
                // has its id. With n items and m records this makes about n×m comparisons.
                foreach (var item in dto)
                {
                    item.AutoDTO = autoDTOs.FirstOrDefault(x=>x.AutoId == item.AutoId);
                    item.ClientDTO = clients.FirstOrDefault(x=>x.ClientId == item.ClientId);
                }
            }
            var result = new GetBaseXPContractsModuleResponceDto
            {
                Items = dto,
                TotalCount = totalCount
            };
            return result;
        });
    }
    
    public GetRepairsModuleResponceDto GetXPRepairsModule(GetCoreModuleObjectsDtoRequest parameters)
    {
        var factory = new MELVANOR.Common.Contracts.Repairment.RepairmentContractItemsFactory();
        var query = parameters.RestoreQuery(factory);

        return TransactionHelper.InTransaction(t =>
        {
            var items = factory.GetByFilter(query, t);
            var totalCount = factory.GetCountByFilter(query, t);

            var dto = items.Select(r => r.ToModuleDto()).ToList();
            // Repairs always attach vehicles, with no configuration check, and never load clients.
            var autoIds = dto.Select(x => x.AutoId);
            IEnumerable<LinkedAutoDTO> autoDTOs = (new VehicleItemsFactory().GetByIds(autoIds, t)).Select(x => (x as XPAuto).ToLinkedAutoDto());
            foreach (var item in dto)
            {
                item.AutoDTO = autoDTOs.FirstOrDefault(x => x.AutoId == item.AutoId);
            }
            var result = new GetRepairsModuleResponceDto
            {
                Items = dto,
                TotalCount = totalCount
            };
            return result;
        });
    }

    /// <summary>
    /// nameof keeps the returned strings equal to the method names above, for example
    /// "GetBaseXPContractsModule", even after a rename.
    /// </summary>
    public static List<string> GetVoidValidationProcessors()
    {
        return new List<string>
        {
            nameof(GetBaseXPContractsModule),
            nameof(GetXPRepairsModule)
        };
    }

}
