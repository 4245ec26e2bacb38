/*
 * Holds, as settable properties with no logic, a user and contract ID, several sums with matching
 * comment strings, a recalculation flag and result, and a list of ServicePriceItem entries.
 * Nothing in the class checks, fills or links these values, so every consistency rule lies with
 * whoever sets them.
 */
using System.Collections.Generic;
using XL.Base.AddServices;
using MELVANOR.Common.Money;
namespace MELVANOR.Common.Contracts.Processor
{
	public class CloseContractContainer
	{
		public long UserId { get; set; }

		public string UserName { get; set; }

		public long ContractId { get; set; }

		public bool createRecalcOperations { get; set; }

		public double UpBaseSum { get; set; }

		public string txtUpBaseSumComment { get; set; }

		public double UpAddServicesSum { get; set; }

		public double Summ_AddServices { get; set; }

		public string txtUpAddServicesSumComment { get; set; }

		public double Summ_Result { get; set; }

		public string _deltaIntervalString { get; set; }

		public long _closedMilleageLimit { get; set; }

		public RentCalculatorResult _recalcResult { get; set; }

		public List<ServicePriceItem> ctrlAddServices { get; set; }
	}
}
