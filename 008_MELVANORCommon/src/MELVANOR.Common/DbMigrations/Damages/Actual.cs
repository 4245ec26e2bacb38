/*
 * Rebuilds damage records. It first prunes the damage type dictionary to codes '1'–'8' and marks
 * damage details as system entries. Then it reloads the dictionaries and numbers each vehicle's
 * damages, resolves detail and type codes by name, and lays out placement coordinates.
 */
using System.Data;
using System.Data.SqlClient;
using A2.Libs;
using XL.Base.AnalytInformation;
using XL.Base.AutoDamages;
using XL.Base.Dictionaries;
using XL.Base.Common.Transactions;

namespace MELVANOR.Common.DbMigrations.Damages
{
	using Config = XL.Base.Dictionaries.Config;
	public static class Actual
	{
		public static void UpdateDamages(IDbTransaction transaction = null)
		{
			TransactionHelper.InTransaction(t =>
			{
				using (var cmd = new SqlCommand(@"delete i from Items_17 i inner join [Groups_17] g ON g.Id = i.GroupId where g.Property_1_2 = 'dicts_damages_types' and i.Property_1_19 not in ('1', '2', '3', '4', '5', '6', '7', '8')" +
				                                @"update i set i.IsSystem = 1 from Items_17 i inner join [Groups_17] g ON g.Id = i.GroupId where g.Property_1_2 = 'dicts_damages_details';", (SqlConnection)t.Connection, (SqlTransaction)t))
				   cmd.ExecuteNonQuery();

				// The dictionaries are initialised after the SQL batch, so the lookups below see
				// the pruned data.
				Config.Init(t);
				AutoDamagesConfig.Init(t);

				var damageDetailsDict = Config.Dicts["dicts_damages_details"];
				var damageTypesDict = Config.Dicts["dicts_damages_types"];

				var damagesFactory = new DamageItemsFactory();
				// Per-vehicle counters: the first numbers every damage, and the second counts only
				// the damages that get coordinates.
				var damagesCounter = new System.Collections.Generic.Dictionary<long, long>();
				var damagesCounter2 = new System.Collections.Generic.Dictionary<long, long>();
				foreach (var damage in damagesFactory.GetAll(t))
				{
					if(!damagesCounter.ContainsKey(damage.AutoId))
						damagesCounter.Add(damage.AutoId, 0);
					++damagesCounter[damage.AutoId];

					// Numbers follow the order GetAll returns, starting at 1 for each AutoId.
					damage.Number = damagesCounter[damage.AutoId];
					var damageDetail = damageDetailsDict.GetValue(damage.DamageDetailName, false);
					damage.DamageDetailCode = damageDetail == null ? "" : damageDetail.Code;
					if (damage.RemoveTime == DateTime2.MinSystemDate && damageDetail != null)
					{
						if (!damagesCounter2.ContainsKey(damage.AutoId))
							damagesCounter2.Add(damage.AutoId, 0);
						// Damages with no removal time and a known detail are spread along a row:
						// for one vehicle X is 2, 5, 8 and so on, and Y is always 8.
						damage.СoordinateX = 2 + 3 * damagesCounter2[damage.AutoId];
						damage.СoordinateY = 8;
						++damagesCounter2[damage.AutoId];
					}
					else
					{
						// All other damages get -1 for both coordinates.
						damage.СoordinateX = -1;
						damage.СoordinateY = -1;
					}

					var damageType = damageTypesDict.GetValue(damage.DamageTypeName, false);
					damage.DamageTypeCode = damageType == null ? "" : damageType.Code;

					damagesFactory.Modify(damage, t);
				}
			}, transaction);
		}
	}
}
