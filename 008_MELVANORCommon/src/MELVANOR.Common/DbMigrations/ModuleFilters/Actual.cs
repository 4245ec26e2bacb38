/*
 * Migrations for saved module filters and module states. RenameTextFilter rewrites stored filter
 * JSON so that several module-specific text-filter keys become txtSmartFilter.
 * ChangeUsersComboboxes passes fixed module and combobox lists to a shared base migration.
 * FixAutoStatesFilters shifts stored vehicle-state selections down by one, in both saved filters
 * and module states of AutosModule.
 */
using System;
using System.Data;
using System.Linq;
using System.Collections.Generic;
using System.Data.SqlClient;
using XL.Base.Dictionaries;
using XL.Base.DbMigrations.Modules;
using XL.Base.ModuleFilter;
using XL.Base.Modules;
using XL.Base.Common.Transactions;
using XL.Base.Common.Utils.Json;
using XL.Base.Utils;

namespace MELVANOR.Common.DbMigrations.ModuleFilters
{
	public class Actual
	{
		public static void RenameTextFilter(IDbTransaction transaction = null)
		{
			// Maps each old text-filter key to the modules where it appears; each key is replaced
			// only in filters of those modules.
			var changedValues = new Dictionary<string, List<string>>
			{
				{
					"txtPayOsn", new List<string>
					{
						"MoneyMoveModule",
						"AccruedPaysModule",
						"OperationsModule"
					}
				},
				{
					"txtClientsSearchFilter", new List<string>
					{
						"ClientsModule"
					}
				},
				{
					"txtFilterString", new List<string>
					{
						"OperationsExchangesModule"
					}
				},
				{
					"txtRequestFilter", new List<string>
					{
						"RequestsModule"
					}
				},
				{
					"txtSearchSMS", new List<string>
					{
						"SMSModule"
					}
				},
				{
					"txtAutoFilter", new List<string>
					{
						"ActsModule",
						"AutosModule"
					}
				},
				{
					"txtContractsFilter", new List<string>
					{
						"ContractsModule"
					}
				}
			};

			TransactionHelper.InTransaction(t =>
			{
				foreach (var changedValue in changedValues)
				{
					// Quotes and joins the module ids for the IN list, e.g.
					// 'ActsModule','AutosModule'.
					var ids = string.Join(",", changedValue.Value.Select(s => "'" + s + "'"));

					// The LIKE matches the key with its surrounding double quotes, as a JSON
					// property name appears.
					var query = "select id, Data from ModuleFilters where Data like '%\"" + changedValue.Key + "\"%' and ModuleId in (" + ids + ")";

					// Matching rows are read into memory and the reader is closed before the
					// updates run on the same connection.
					var data = new Dictionary<long, string>();
					using (var cmd = new SqlCommand(query, (SqlConnection)t.Connection, (SqlTransaction)t))
					using (var reader = cmd.ExecuteReader())
					{
						if (reader.HasRows)
							while (reader.Read())
								data.Add(Convert.ToInt64(reader[0]), reader[1].ToString());
					}

					foreach (var filter in data)
					{
						using (var cmd = new SqlCommand("update ModuleFilters set Data = @data where id = @id", (SqlConnection)t.Connection, (SqlTransaction)t))
						{
							// Replace changes every occurrence of the key anywhere in the Data
							// text, not only where it is a property name.
							cmd.Parameters.AddWithValue("@data", filter.Value.Replace(changedValue.Key, "txtSmartFilter"));
							cmd.Parameters.AddWithValue("@id", filter.Key);
							cmd.ExecuteNonQuery();
						}
					}
				}
			}, transaction);
		}

		public static void ChangeUsersComboboxes(IDbTransaction transaction = null)
		{
			var moduleIds = new List<string>
			{
				"TelephonyModule",
				"ClientsModule",
				"AccruedPaysModule",
				"MoneyMoveModule",
				"OperationsModule",
				"RequestsModule",
				"BaseXPContractModule"
			};
			var comboboxesIds = new List<string>
			{
				"ddlClientType",
				"ddlContractsCountType",
				"ddlClientLegalType",
				"ddlClientLoyaltyStatus"
			};

			XL.Base.DbMigrations.Modules.Actual.UpdateComboboxesToCheckBoxComboboxes(moduleIds, comboboxesIds, transaction);
		}

		public static void FixAutoStatesFilters(IDbTransaction transaction = null)
		{
			TransactionHelper.InTransaction(t =>
			{
				var moduleFilterFactory = new ModuleFilterFactory();
				// Loads the saved filters for AutosModule only.
				var filters = moduleFilterFactory.GetItems(null, "AutosModule", null, t);
				foreach (var filter in filters)
				{
					var filterValues = filter.GetFilterValues();

					var autoStatesValue = filterValues.FirstOrDefault(kvp => kvp.Key == "ddlAutoState");
					// A default KeyValuePair means FirstOrDefault found no 'ddlAutoState' entry,
					// so that filter is left alone.
					if (!autoStatesValue.Equals(default(KeyValuePair<string, string>)))
					{
						var values = autoStatesValue.Value.Split(',');
						for (var i = 0; i < values.Length; ++i)
						{
							// Each value above 1 is lowered by one, and 0 and 1 stay as they are:
							// '1,3,5' becomes '1,2,4'.
							var num = CommonTools.GetLong(values[i]);
							if (num > 1)
								values[i] = (num - 1).ToString();
						}
						filterValues[autoStatesValue.Key] = string.Join(",", values);
						filter.SetData(filterValues);

						moduleFilterFactory.Modify(filter, t);
					}
				}
				// The same shift is applied to the current filter data kept in module states under
				// AutosModule.
				var moduleStateInfoFactory = new ModuleStateInfoFactory();
				var parentModuleStates = moduleStateInfoFactory.GetStatesByParentModule(null, "AutosModule", t);
				foreach (var state in parentModuleStates)
				{
					var filterValues = state.FilterState.CurrentFilterData;

					var autoStatesValue = filterValues.FirstOrDefault(kvp => kvp.Key == "ddlAutoState");
					if (!autoStatesValue.Equals(default(KeyValuePair<string, string>)))
					{
						var values = autoStatesValue.Value.Split(',');
						for (var i = 0; i < values.Length; ++i)
						{
							var num = CommonTools.GetLong(values[i]);
							if (num > 1)
								values[i] = (num - 1).ToString();
						}
						filterValues[autoStatesValue.Key] = string.Join(",", values);
						
						var filterState = state.FilterState;
						// The edited dictionary is serialized back into CurrentFilterDataString,
						// and FilterState is assigned back before the state is saved.
						filterState.CurrentFilterDataString = filterValues.Serialize();
						state.FilterState = filterState;
						
						moduleStateInfoFactory.Modify(state, t);
					}
				}
			}, transaction);
		}
	}
}
