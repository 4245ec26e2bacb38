using System;
using XL.Base.Dogovors;
using MELVANOR.Common.Auto;
using MELVANOR.Common.Contracts;
using MELVANOR.Common.Contracts.Base;

namespace MELVANOR.Common.IntegrationApi.V500.Dto;

public class AutoUsedIntervalDto
{
    /// <summary>
    /// состояние авто
    /// </summary>
    public AutoStates AutoState { get; set; }

    /// <summary>
    /// время начала блокировки
    /// </summary>
    public DateTime TimeBegin { get; set; }

    /// <summary>
    /// время окончания блокироквки
    /// </summary>
    public DateTime TimeEnd { get; set; }

    /// <summary>
    /// ид договора
    /// </summary>
    public long ContractId { get; set; }

    /// <summary>
    /// состояние договора бронь/аренда/завершен
    /// </summary>
    public DogovorState ContractState { get; set; }

    public XPContractStates ContractCustomState { get; set; }

    public XPContractBaseTypes ContractType { get; set; }

    /// <summary>
    /// филиал выдачи
    /// </summary>
    public long ContractFilialFromId { get; set; }

    /// <summary>
    /// филиал приема
    /// </summary>
    public long ContractFilialToId { get; set; }
}
