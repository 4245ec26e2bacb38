/*
 * Carries a contract's money summary for rental contracts, extending the general contract money
 * info with fines totals, a first-debt date and balances broken down per service. It declares only
 * properties and does no calculation of its own.
 */
using System;
using System.Collections.Generic;
using XL.Base.Contracts;
using MELVANOR.Common.IntegrationApi.V0.Dto;

namespace MELVANOR.Common.Contracts
{
  public class ProkatMoneyInfoDto : ContractMoneyInfoDto
  {
    public decimal FinesCalculationsSum { get; set; }

    public decimal FinesPaymentsSum { get; set; }

    public decimal FinesBalance { get; set; }

    public DateTime FirstDebtDate { get; set; }

    public List<ContractServiceBalanceDto> ServiceBalances { get; set; }

    public ContractServiceBalanceDto RentSumInfo { get; set; }

    public ContractServiceBalanceDto AddServicesSumInfo { get; set; }

    public ContractServiceBalanceDto OtherSumInfo { get; set; }

    public ContractServiceBalanceDto FinesSumInfo { get; set; }

    public ContractServiceBalanceDto DepositSumInfo { get; set; }
  }
}
