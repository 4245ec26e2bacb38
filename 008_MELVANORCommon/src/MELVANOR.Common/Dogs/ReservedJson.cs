/*
 * Stores a vehicle reservation made from a request as a JSON object, keeping only ids, dates and
 * titles. The reserved contract itself is loaded on demand from ReservedId. Emptiness,
 * completeness and the short display text are all derived from that id and that loaded contract.
 * Remove archives a reservation that is not yet activated and then clears every field.
 */
using System;
using A2.Libs;
using Atis.Aquilon2.Core;
using BD.Fields;
using Newtonsoft.Json;
using XL.Base;
using XL.Base.Clients;
using XL.Base.Common.Utils.Exceptions;
using static XL.Base.Config;
using XL.Base.Contracts;
using XL.Base.Dogovors;
using XL.Base.OrgStructureBase;
using XL.Base.Requests;
using XL.Base.Settings;
using XL.ORM.Base;
using MELVANOR.Common.Contracts;
using MELVANOR.Common.Contracts.Base;
using MELVANOR.Common.Contracts.Processor;

namespace MELVANOR.Common.Dogs
{
  public class ReservedJson : JsonObject , IRequestContractResult
  {
    public long AutoId;
    /// <summary>
    /// Тип контракта в виде long
    /// Предусмотрен для сериализации через JSON.Net
    /// </summary>
    public long ContractTypeLong;

    /// <summary>
    /// Only the numeric ContractTypeLong is serialized; this property just casts it both ways.
    /// </summary>
    [JsonIgnore]
    public XPContractBaseTypes ContractType
    {
      get { return (XPContractBaseTypes)ContractTypeLong; }
      set { ContractTypeLong = (long)value; }
    }
    public string AutoTitle = "";
    public DateTime ReservFrom = DateTime2.MinSystemDate;
    public DateTime ReservTo = DateTime2.MinSystemDate;
    public long ReservedId; /* ID Резерва/договора на авто из графика */
    private XPContract _reservedObject; /* XPContract - Договор на авто из графика */
    public long RequestId = -1;

    [JsonIgnore]
    public XPContract ReservedObject
    {
      get
      {
        // The contract is loaded outside any transaction and cached. A failed load stays null, so
        // every later access queries again, and a zero or negative id never queries.
        if (_reservedObject == null && 0 < ReservedId)
          _reservedObject = (new XPContractItemsFactory()).GetById(ReservedId, null);
        return _reservedObject;
      }
    }

    [JsonIgnore]
    public BaseDogovor CurrentContract
    {
      get { return ReservedObject; }
    }

    public long FromFilialId { get; set; }
    public long ToFilialId { get; set; }

    public override ObjectWarningState WarningState
    {
      get { return ObjectWarningState.None; }
    }

    public override string ClassDescription
    {
      get { return "Резерв авто"; }
    }

    /// <summary>
    /// Clear sets RequestId and both filial ids to -1, while a new instance starts with RequestId
    /// -1 and filial ids 0.
    /// </summary>
    public override void Clear()
    {
      _reservedObject = null;
      ReservFrom = DateTime2.MinSystemDate;
      ReservTo = DateTime2.MinSystemDate;
      ReservedId = 0;
      AutoId = 0;
      AutoTitle = "";
      RequestId = -1;
      FromFilialId = -1;
      ToFilialId = -1;
    }

    public override bool IsFullyCompleted
    {
      get
      {
        return 0 < ReservedId;
      }
    }

    public override bool Remove(System.Data.SqlClient.SqlTransaction tran = null)
    {
      if (ReservedObject == null)
        return false;
      Exception ex;
      var res = ExceptionsEater.TryCallDefault(() =>
      XL.Base.Common.Transactions.TransactionHelper.InTransaction(t =>
      {
        var contract = (new XPContractItemsFactory()).GetById(ReservedId, t);
        // Archiving depends on enum order: only states whose numeric value is below Activated are
        // moved to the archive, and activated contracts are left as they are. The reservation is
        // cleared in either case.
        if ((int)contract.ProkatContractState < (int)ProkatContractStates.Activated)
        {
          var client = contract.ClientId > 0 ? (new ClientItemsFactory()).GetById(contract.ClientId, t) : null;
          XPContractProcessors.MoveToArchiv(ClientSession.Instance.CurrentUserId, ClientSession.Instance.CurrentUserName
            , ClientSession.Instance.CurrentFilial, ClientSession.Instance.CurrentFilialTitle, contract, client
            , "Удаление резерва из связанной заявки", t);
        }
        Clear();
      }, tran)
      , out ex);
      return res;
    }

    public override BD.Fields.FieldGroup GetFieldsValues()
    {
      return null;
    }

    /// <summary>
    /// A reservation counts as empty both when it has no id and when its id no longer loads a
    /// contract.
    /// </summary>
    public override bool IsEmpty
    {
      get
      {
        var ret = false;
        if (ReservedId <= 0)
        {
          ret = true;
        }
        else if (ReservedObject == null)
        {
          ret = true;
        }
        return ret;
      }
    }

    public override bool IsValid
    {
      get
      {
        return true;
      }
    }

    public override void SetFieldsValues(FieldGroup group)
    {
    }

    public override string ShortValue
    {
      get
      {
        var ret = "";
        if (ReservedObject != null)
        {
          // Shows the vehicle title and the reservation period with both ends in dd.MM.yyyy HH:mm
          // format, or fixed placeholder text when no contract can be loaded.
          ret = ReservedObject.AutoInfo.TitleSt
            + ", с "
            + ReservedObject.DateTimeFrom.ToString("dd.MM.yyyy HH:mm")
            + " по "
            + ReservedObject.DateTimeTo.ToString("dd.MM.yyyy HH:mm");
        }
        else
        {
          ret = "резевр не создан";
        }
        return ret;
      }
    }
  }
}
