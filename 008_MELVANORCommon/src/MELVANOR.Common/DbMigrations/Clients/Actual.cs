/*
 * Migrations for client records (Items_15 rows). ClearBrokenClients deletes empty client rows
 * created after a fixed import cutoff, in three passes. First come rows with no usable
 * phone-redundancy text. Next come rows with such text but nothing referencing them. Last come
 * rows whose text is contained in a filled-in client's text; their dependent rows are removed
 * first. RecalcClientBalancesForDeliveryAndMovenment recalculates money balances of clients linked
 * to certain zero-balance contracts. Everything runs in the one transaction from
 * TransactionHelper.InTransaction.
 */
using System;
using System.Data;
using System.Collections.Generic;
using System.Data.SqlClient;
using Atis.Aquilon2.Core;
using XL.Base.Common.BaseObjects;
using XL.Base.Common.CoreLink;
using XL.Base.Common.Transactions;
using XL.Base.Clients;
using XL.Base.Events;
using MELVANOR.Common.Contracts.Base;

namespace MELVANOR.Common.DbMigrations.Clients
{
	public class Actual
	{
		public static void ClearBrokenClients(IDbTransaction transaction = null)
		{
			TransactionHelper.InTransaction(t =>
			{
				// Property column numbers for entity type 15 are looked up by name and spliced
				// into the SQL as Property_1_{id} column names.
				var totalBalanceSumStPropertyId = CoreValues.GetPropertyId(15, "TotalBalanceSumSt");
				var clientAccountBalanceSumStPropertyId = CoreValues.GetPropertyId(15, "ClientAccountBalanceSumSt");
				var redundancyPropertyId = CoreValues.GetPropertyId(15, "ClearingPhonesRedundancy");

				// Deletes rows with empty property_1_5, property_1_34 and Description_1,
				// redundancy text that is empty or ':', zero balances, creation after the cutoff,
				// and no Items_16 row pointing at them through property_1_11.
				using (var cmd = new SqlCommand(@"delete from items_15 where property_1_5 = '' and property_1_34 = '' and " +
												$@"(property_1_{redundancyPropertyId} = ':' or property_1_{redundancyPropertyId} = '') and " +
												@"CreationDate > @importDate and Description_1 = '' and " +
												$@"Property_1_{totalBalanceSumStPropertyId} = 0 and Property_1_{clientAccountBalanceSumStPropertyId} = 0 and " +
				                                @"NOT EXISTS (Select 1 from Items_16 dogs where dogs.property_1_11 = items_15.Id)", (SqlConnection)t.Connection, (SqlTransaction)t))
				{
					cmd.Parameters.AddWithValue("@importDate", new DateTime(2018, 03, 02));
					cmd.ExecuteNonQuery();
				}

				// Same filter, but for rows whose redundancy text is filled in. These also need no
				// PhoneCall row and no Items_14 row referencing them, because those rows stay in
				// place.
				using (var cmd = new SqlCommand(@"delete from items_15 where property_1_5 = '' and property_1_34 = '' and " +
												$@"property_1_{redundancyPropertyId} <> ':' and property_1_{redundancyPropertyId} <> '' and " +
												@"CreationDate > @importDate and Description_1 = '' and " +
												$@"Property_1_{totalBalanceSumStPropertyId} = 0 and Property_1_{clientAccountBalanceSumStPropertyId} = 0 and " +
				                                @"NOT EXISTS (Select 1 from Items_16 dogs where dogs.property_1_11 = items_15.Id) and " +
				                                @"NOT EXISTS (Select 1 from PhoneCall calls where calls.ClientCode = items_15.Id) and " +
				                                @"NOT EXISTS(Select 1 from Items_14 requests where requests.Property_1_23 = items_15.Id)", (SqlConnection)t.Connection, (SqlTransaction)t))
				{
					cmd.Parameters.AddWithValue("@importDate", new DateTime(2018, 03, 02));
					cmd.ExecuteNonQuery();
				}

				// Ids are collected and the reader is closed before any delete runs on the same
				// connection and transaction.
				var clientsToDelete = new List<long>();
				// Finds the rest of the filled-redundancy candidates whose text is a substring of
				// another client's text where that client has property_1_5 or property_1_34 set.
				// For example, '123' matches ':123:456'. The timeout is raised to 180 seconds for
				// this self-join.
				using (var cmd = new SqlCommand(@"select clients1.Id from items_15 clients1 where property_1_5 = '' and property_1_34 = '' and " +
				                                $@"property_1_{redundancyPropertyId} <> ':' and property_1_{redundancyPropertyId} <> '' and " +
				                                @"CreationDate > @importDate and Description_1 = '' and " +
				                                $@"Property_1_{totalBalanceSumStPropertyId} = 0 and Property_1_{clientAccountBalanceSumStPropertyId} = 0 and " +
				                                @"NOT EXISTS (Select 1 from Items_16 dogs where dogs.property_1_11 = clients1.Id) and " +
				                                @"EXISTS (Select 1 from items_15 clients2 where clients2.Id <> clients1.Id and" +
				                                @"(clients2.property_1_5 <> '' or clients2.property_1_34 <> '') " +
				                                $@"and clients2.property_1_{redundancyPropertyId} like '%' + clients1.property_1_{redundancyPropertyId} + '%')", (SqlConnection)t.Connection, (SqlTransaction)t))
				{
					cmd.Parameters.AddWithValue("@importDate", new DateTime(2018, 03, 02));
					cmd.CommandTimeout = 180;
					using (var reader = cmd.ExecuteReader())
					{
						while (reader.Read())
						{
							// The cast needs Id to come back as a 64-bit integer; any other column
							// type throws InvalidCastException.
							clientsToDelete.Add((long)reader[0]);
						}
					}
				}

				foreach (var clientId in clientsToDelete)
				{
					// Dependent data is removed before the client row: events, then phone calls,
					// then Items_14 rows that reference the client, and the Items_15 row last.
					EventsFactory.DeleteEventsByObject(BaseObjectTypes.Client, clientId, t);
					using (var cmd = new SqlCommand(@"delete from PhoneCall where ClientCode = @clientId",
						(SqlConnection)t.Connection, (SqlTransaction)t))
					{
						cmd.Parameters.AddWithValue("@clientId", clientId);
						cmd.ExecuteNonQuery();
					}
					using (var cmd = new SqlCommand(@"delete from items_14 where property_1_23 = @clientId",
						(SqlConnection)t.Connection, (SqlTransaction)t))
					{
						cmd.Parameters.AddWithValue("@clientId", clientId);
						cmd.ExecuteNonQuery();
					}
					using (var cmd = new SqlCommand(@"delete from items_15 where Id = @clientId",
						(SqlConnection)t.Connection, (SqlTransaction)t))
					{
						cmd.Parameters.AddWithValue("@clientId", clientId);
						cmd.ExecuteNonQuery();
					}
				}
			}, transaction);
		}

		public static void RecalcClientBalancesForDeliveryAndMovenment(IDbTransaction transaction = null)
		{
			TransactionHelper.InTransaction(t =>
			{
				var xpContractFactory = new BaseXPContractItemsFactory();
				var clientFactory = new ClientItemsFactory();
				var filter = xpContractFactory.CreateNewFilter();
				// The property is addressed by numeric id 11 and must be non-zero, together with a
				// zero TotalBalanceSumSt and a Delivery or Movement base type.
				filter.Condition(11L, SearchSign.NotEqual, 0);
				filter.Condition("TotalBalanceSumSt", SearchSign.Equal, 0);
				filter.Condition("XPContractBaseType", SearchSign.InList, new List<long>
				{
					(long)BaseXPContractType.Delivery,
					(long)BaseXPContractType.Movement
				});

				// Several contracts can share a client, so this list makes sure each client's
				// balance is recalculated only once.
				var recalculatedClientsIds = new List<long>();
				foreach (var contract in xpContractFactory.GetByFilter(filter, t))
				{
					if (!recalculatedClientsIds.Contains(contract.ClientId))
					{
						var client = clientFactory.GetById(contract.ClientId, t);
						client.RecalcMoneyBalance(t);
						recalculatedClientsIds.Add(contract.ClientId);
					}
				}
			}, transaction);
		}
	}
}
