/*
 * Serves BaseXPContractModuleDto items to code that works through IBaseContractDtoItemsFactory. It
 * forwards that interface's GetByFilter and GetById to the generic CoreDtoItemDefaultFactory. Only
 * its response type and ApiMethodName set it apart from XPRepairsModuleDtoItemsFactory.
 */
using System.Collections.Generic;
using Atis.Aquilon2.Core;
using XL.Base;
using XL.Base.Common.Core;
using XL.Base.Common.CoreLink;
using XL.Base.Common.Transactions;
using XL.Base.Contracts;
using XL.Base.WebHelpers.IntegrationApi.JsonRpc.V100;
using XL.Base.WebHelpers.IntegrationApi.JsonRpc.V100.BaseContracts;
using XL.Base.WebHelpers.IntegrationApi.JsonRpc.V100.Core;
using XL.Base.WebHelpers.IntegrationApi.JsonRpc.V100.Dto;
using MELVANOR.Common.IntegrationApi.V100.Autos;
using MELVANOR.Common.IntegrationApi.V100.Clients;
using MELVANOR.Common.Contracts;
using MELVANOR.Common.Contracts.Base;
using MELVANOR.Common.Contracts.Delivery;
using MELVANOR.Common.Contracts.Repairment;

namespace MELVANOR.Common.IntegrationApi.V100.Contracts
{
	public class BaseXPContractModuleDtoItemsFactory : CoreDtoItemDefaultFactory<BaseXPContractModuleDto, GetBaseXPContractsModuleResponceDto>, IBaseContractDtoItemsFactory
	{
		/// <summary>
		/// The plain call binds to the inherited public GetByFilter, because an explicit interface
		/// member cannot be reached by simple name, so there is no recursion.
		/// </summary>
		IEnumerable<BaseContractModuleDto> IBaseContractDtoItemsFactory.GetByFilter(Atis.Aquilon2.Core.Query filter, string moduleId)
		{
			return GetByFilter(filter, moduleId);
		}

		/// <summary>
		/// This forwards to the inherited GetById in the same way.
		/// </summary>
		BaseContractModuleDto IBaseContractDtoItemsFactory.GetById(Atis.Aquilon2.Core.Query filter, string moduleId)
		{
			return GetById(filter, moduleId);
		}
		
		/// <summary>
		/// api
		/// </summary>
		protected override string ApiMethodName { get; } = "GetBaseXPContractsModule";
	}
}
