/*
 * Data migrations for vehicle acts, each run in a transaction that is passed in or opened by
 * TransactionHelper. They re-save acts, delete acts whose contract is gone, reset act states on
 * contracts, write client ids into act rows with direct SQL, and move legacy field values into
 * typed properties. They also rebuild each vehicle's mileage gaps from completed handover and
 * intake acts and build per-contract-type act visibility settings from older configuration keys.
 * The methods share no state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data;
using System.Data.SqlClient;
using Atis.Aquilon2.Core;
using XL.Base;
using XL.Base.Acts;
using XL.Base.Auto;
using XL.Base.Clients;
using XL.Base.Common.Core;
using XL.Base.Common.CoreLink;
using XL.Base.Common.Transactions;
using XL.Base.Common.Utils;
using XL.Base.Contracts;
using XL.Base.Dogovors;
using MELVANOR.Common.Acts;
using MELVANOR.Common.Auto;
using MELVANOR.Common.Contracts;
using MELVANOR.Common.Contracts.Base;
using MELVANOR.Common.ModulesConfig;

namespace MELVANOR.Common.DbMigrations.Acts
{
  public class Actual
  {
    /// <summary>
    /// Loads every act and saves it back unchanged, so anything Update derives is recomputed. The
    /// first failed save throws and stops the loop.
    /// </summary>
    public static void UpdateAllXpActs(IDbTransaction transaction = null)
    {
      TransactionHelper.InTransaction(t =>
      {
        var factory = new XPActItemsFactory();
        var query = factory.CreateNewFilter();
        var acts = (IEnumerable<XPActInfo>)factory.GetByFilter(query, t);
        foreach (var info in acts)
        {
          if (!info.Update(t))
          {
            throw new Exception("FAIL");
          }
        }
      }, transaction);
    }

    /// <summary>
    /// First deletes acts that point to a positive contract id that can no longer be loaded. Then,
    /// for contracts selected by the numeric filter condition, it resets finished act records that
    /// never reached ContractStateComplete.
    /// </summary>
    public static void DropBrokenActs(IDbTransaction transaction = null)
    {
      TransactionHelper.InTransaction(t =>
      {
        var factory = new XPActItemsFactory();
        var query = factory.CreateNewFilter();
        var acts = factory.GetByFilter(query, t);
        var contractFactory = new BaseXPContractItemsFactory();
        foreach (var act in acts)
        {
          // Acts with no contract id, and acts whose contract still loads, are kept.
          if (act.ContractId <= 0 || contractFactory.GetById(act.ContractId, t) != null)
          {
            continue;
          }
          if (!CoreValues.DeleteCoreItem(act.DBItem, t))
          {
            throw new Exception("fail remove act: " + act.ItemID);
          }
        }

        var cFactory = new ContractItemsFactory();
        // The filter comes from the act factory but is run through the contract factory. Only
        // BaseXPContract results are processed.
        var cQuery = factory.CreateNewFilter().Condition(48L, 30L);
        var contracts = cFactory.GetByFilter(cQuery, t).OfType<BaseXPContract>();
        foreach (var contract in contracts)
        {
          var needSave = false;
          if (contract.OutActInfo != null)
          {
            var info = factory.GetById(contract.OutActInfo.ObjectId, t);
            // The act becomes ActEmpty only when its holder is Completed and its state is not
            // ContractStateComplete. The reference stored on the contract gets the same state so
            // both sides match.
            if (info != null && info.DBItem.Status == HolderStatus.Completed && info.ActState != ActStates.ContractStateComplete)
            {
              info.ActState = ActStates.ActEmpty;
              contract.OutActInfo.State = ActStates.ActEmpty;
              if (!info.Update(t))
              {
                throw new Exception("fail remove act from terminated contract");
              }

              needSave = true;
            }
          }

          if (contract.InActInfo != null)
          {
            var info = factory.GetById(contract.InActInfo.ObjectId, t);
            if (info != null && info.DBItem.Status == HolderStatus.Completed && info.ActState != ActStates.ContractStateComplete)
            {
              info.ActState = ActStates.ActEmpty;
              contract.InActInfo.State = ActStates.ActEmpty;
              if (!info.Update(t))
              {
                throw new Exception("fail remove act from terminated contract");
              }

              needSave = true;
            }
          }

          // A contract is saved only when at least one of its two acts was reset.
          if (needSave)
          {
            cFactory.Modify(contract, t);
          }

        }
      }, transaction);
    }

    /// <summary>
    /// Writes each contract's client id straight into the clientId column of its intake and
    /// outgoing act rows, bypassing the item factories.
    /// </summary>
    public static void InitClientId(IDbTransaction transaction)
    {
      // The column name is built from this property id, so a missing property stops the migration
      // before any SQL runs.
      var actsPId = CoreValues.GetPropertyId(11L, "clientId");
      if (actsPId <= 0)
      {
        throw new Exception();
      }

      TransactionHelper.InTransaction(t =>
      {
        var contractFactory = new BaseXPContractItemsFactory();
        var src = contractFactory.GetAll(t);
        var contracts = src.Where(c => c.ClientId > 0);
        foreach (var c in contracts)
        {
          var sql = "";
          if (c.InActInfo != null)
          {
            sql += string.Format("update Items_11 set Property_1_{0} = {1} where Id = {2};", actsPId, c.ClientId, c.InActInfo.ObjectId);
          }
          if (c.OutActInfo != null)
          {
            sql += string.Format("update Items_11 set Property_1_{0} = {1} where Id = {2};", actsPId, c.ClientId, c.OutActInfo.ObjectId);
          }
          if (!string.IsNullOrEmpty(sql))
          {
            // Up to two update statements, one per linked act, are sent together in a single
            // command on the transaction's own connection.
            using (var cmd = new SqlCommand(sql, (SqlConnection)t.Connection, (SqlTransaction)t))
            {
              cmd.ExecuteNonQuery();
            }
          }
        }
      }, transaction);

    }

    /// <summary>
    /// Moves the salon, body and damage values out of generic act field groups into typed
    /// properties and saves each act.
    /// </summary>
    public static void RemoveFields(IDbTransaction transaction)
    {
      var factory = new XPActItemsFactory();
      TransactionHelper.InTransaction(t =>
      {
        var infos = factory.GetAll(t);
        foreach (var info in infos)
        {
          var salonClean = info.FieldGroups.GetValueByFieldCode("act_salon_status", true);
          var bodyClean = info.FieldGroups.GetValueByFieldCode("act_body_status", true);
          var newDamages = info.FieldGroups.GetValueByFieldCode("act_newdamages", true);
          // Only the exact stored label text counts as dirty; any other value, including an empty
          // one, becomes Normal.
          info.SalonStatus = salonClean.ToString() == "Грязный" ? AutoCleanStatus.Dirty : AutoCleanStatus.Normal;
          info.BodyStatus = bodyClean.ToString() == "Грязный" ? AutoCleanStatus.Dirty : AutoCleanStatus.Normal;
          info.HasNewDamages = newDamages.ToString() == "Есть повреждения";
          factory.Modify(info, t);
        }
      }, transaction);
    }

    /// <summary>
    /// Rebuilds each vehicle's MileageGaps list from its completed handover and intake acts, read
    /// with a raw SQL query.
    /// </summary>
    public static void InitMileageGaps(IDbTransaction transaction)
    {
      TransactionHelper.InTransaction(t =>
      {
        var autosFactory = new VehicleItemsFactory();
        var autos = autosFactory.GetAll(t).OfType<XPAuto>();
        foreach (var auto in autos)
        {
          var mileages = new List<Tuple<long, long, long, ActTypes>>();
          var mileageProp = CoreValues.GetPropertyId(11L, "MilleageSt");
          var dogProp = CoreValues.GetPropertyId(11L, "dogId");
          var autoProp = CoreValues.GetPropertyId(11L, "autoId");
          var actStateProp = CoreValues.GetPropertyId(11L, "actState");
          var actTypeProp = CoreValues.GetPropertyId(11L, "actType");
          var sqlQuery = string.Format("select id, property_1_{0} as mileage, property_1_{1}, property_1_{2} from Items_11 ", mileageProp, dogProp, actTypeProp);
          sqlQuery += string.Format("where property_1_{0} = {1} and property_1_{2} in ({3}, {4}) ", autoProp, auto.ItemID, actTypeProp, (long)ActTypes.ExtraditionAct, (long)ActTypes.IntakeAct);
          // Only acts in ContractStateComplete whose mileage is at least the vehicle's current
          // Milleage minus 2000 are read, sorted by mileage ascending.
          sqlQuery += string.Format("and property_1_{0} = {1} and property_1_{2} >= {3} order by mileage", actStateProp, (int)ActStates.ContractStateComplete, mileageProp, (auto.Milleage - 2000));
          using (var sqlCommand = new SqlCommand(sqlQuery, (SqlConnection)t.Connection, (SqlTransaction)t))
          {
            using (var reader = sqlCommand.ExecuteReader())
            {
              while (reader.Read())
              {
                // Tuple fields are act id, mileage, contract id and act type, in the order of the
                // select list.
                mileages.Add(new Tuple<long, long, long, ActTypes>(reader.GetInt64(0), reader.GetInt64(1), reader.GetInt64(2), (ActTypes)reader.GetInt64(3)));
              }
            }
          }

          var gaps = new List<MileageGap>();
          var lastMil = 0L;
          var lastContractId = 0L;
          var lastActId = 0L;
          // An extradition act records the latest handover mileage. The next intake act whose
          // mileage exceeds it by at least Config.MinMileageGapSize becomes a gap. For example,
          // with a threshold of 500, a handover at 10000 followed by an intake at 10600 gives a
          // gap of 600 between those two acts and contracts.
          foreach (var item in mileages)
          {
            if (item.Item4 == ActTypes.IntakeAct)
            {
              // An intake seen before any handover, or not above the handover mileage, is skipped.
              // A too-small difference also keeps the handover for later intakes.
              if (lastMil != 0 && item.Item2 > lastMil)
              {
                if (item.Item2 - lastMil >= Config.MinMileageGapSize)
                {
                  gaps.Add(new MileageGap { ActId1 = lastActId, ActId2 = item.Item1, ContractId1 = lastContractId, ContractId2 = item.Item3, Mileage1 = lastMil, Mileage2 = item.Item2, GapSize = item.Item2 - lastMil });
                  // The handover is cleared after a gap is recorded, so one handover yields at
                  // most one gap.
                  lastMil = 0;
                  lastContractId = 0;
                  lastActId = 0;
                }
              }
            }
            else if (item.Item4 == ActTypes.ExtraditionAct)
            {
              lastMil = item.Item2;
              lastActId = item.Item1;
              lastContractId = item.Item3;
            }
          }

          // The stored list is replaced outright, so a vehicle with no qualifying pairs ends up
          // with an empty list.
          auto.MileageGaps = gaps;
          autosFactory.Modify(auto, t);
        }
      }, transaction);
    }

    public static void InitNewActsConfig(IDbTransaction transaction)
    {
      TransactionHelper.InTransaction(t =>
      {
        // DisableAutoChemaInActs is inverted: "0" turns the schema on. The other flags are on only
        // when set to "1".
        var config = new ActVisibleConfig
        {
          ShowAutoSchema = Config.GetConfigurationValue("DisableAutoChemaInActs") == "0",
          ShowBodyStatus = Config.GetConfigurationValue("IsVisibleBodyCleanStatusInActsString") == "1",
          ShowSalonStatus = Config.GetConfigurationValue("IsVisibleSalonCleanStatusInActsString") == "1",
          ShowFuelCount = Config.GetConfigurationValue("IsVisibleFuelCountInActsString") == "1",
          ShowNewDamages = Config.GetConfigurationValue("IsVisibleDamagesInActsString") == "1"
        };
        // Regular and Repairment contracts share the same config instance.
        ActsConfig.SetActConfigByType(XPContractBaseTypes.Regular, config);
        ActsConfig.SetActConfigByType(XPContractBaseTypes.Repairment, config);
        // Vehicle movement and delivery acts show only the fuel count, taken from the same key as
        // the full config.
        var config2 = new ActVisibleConfig
          {
            ShowAutoSchema = false,
            ShowBodyStatus = false,
            ShowSalonStatus = false,
            ShowFuelCount = Config.GetConfigurationValue("IsVisibleFuelCountInActsString") == "1",
            ShowNewDamages = false
          };
        ActsConfig.SetActConfigByType(XPContractBaseTypes.VehicleMovement, config2);
        ActsConfig.SetActConfigByType(XPContractBaseTypes.Delivery, config2);
        // The settings are saved and Init is then called with the same transaction.
        ActsConfig.Save(t);
        ActsConfig.Init(t);
      }, transaction);
    }
  }
}
