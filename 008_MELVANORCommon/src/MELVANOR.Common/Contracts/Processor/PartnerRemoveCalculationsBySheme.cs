/*
 * Undoes a contract's partner scheme within the caller's transaction. It clears partner fields on
 * the contract's a2_tasks rows whose PartnerCalculationId is zero or less. It then deletes the
 * partner's rows with calculationState 0 under the contract's externalCode, the same key
 * PartnerRecalcCalculationsByScheme writes.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using XL.Base.Clients;
using XL.Base.Common.Core;
using XL.Base.Dogovors;
using XL.Base.Money;
using XL.Base.Payments;
namespace MELVANOR.Common.Contracts.Processor
{
	public class PartnerRemoveCalculationsBySheme
	{
		/// <summary>
		/// Requires a transaction. A contract without a partner returns untouched, while a partner
		/// ID that finds no client throws with the partner's name and ID.
		/// </summary>
		public static void Execute(long userId, string userName, long contractId, bool recalPartnerBalance, IDbTransaction transaction)
		{
			if (transaction == null)
			{
				throw new NullReferenceException("не задана транзакция");
			}
			MELVANOR.Common.Contracts.Base.BaseXPContract baseXPContract = new ContractItemsFactory().GetById(contractId, transaction) as MELVANOR.Common.Contracts.Base.BaseXPContract;
			if (baseXPContract.PartnerId <= 0)
			{
				return;
			}
			ClientInfo clientInfo = new ClientItemsFactory().GetById(baseXPContract.PartnerId, transaction);
			if (clientInfo == null)
			{
				throw new Exception($"\nНе найден партнер: {baseXPContract.PartnerName}, ID: {baseXPContract.PartnerId}");
			}
			bool partnerMoneyChanged = false;
			SqlCommand updateCommand = new SqlCommand("update a2_tasks set CalculatedPartnerSum = 0, PartnerPercent = 0, PartnerId = -1, PartnerName = ''  where (dogId = @dogId ) and PartnerCalculationId <= 0", transaction.Connection as SqlConnection)
			{
				Transaction = (transaction as SqlTransaction)
			};
			updateCommand.Parameters.AddWithValue("@dogId", baseXPContract.ID);
			if (updateCommand.ExecuteNonQuery() > 0)
			{
				partnerMoneyChanged = true;
			}
			string externalCode = "partner_calculation_for_contract_" + baseXPContract.ID;
			string cmdText = "delete from a2_tasks where objectType = @objectType and dogovorClientId = @dogovorClientId and externalCode = @externalCode and calculationState = @calculationState";
			SqlCommand deleteCommand = new SqlCommand(cmdText, transaction.Connection as SqlConnection)
			{
				Transaction = (transaction as SqlTransaction)
			};
			deleteCommand.Parameters.AddWithValue("@objectType", 1);
			deleteCommand.Parameters.AddWithValue("@dogovorClientId", clientInfo.ID);
			deleteCommand.Parameters.AddWithValue("@externalCode", externalCode);
			deleteCommand.Parameters.AddWithValue("@calculationState", 0);
			if (deleteCommand.ExecuteNonQuery() > 0)
			{
				partnerMoneyChanged = true;
			}
			// The balance is recalculated only when requested and when the update or the delete
			// affected at least one row.
			if (recalPartnerBalance && partnerMoneyChanged && clientInfo != null)
			{
				clientInfo.RecalcMoneyBalance(transaction);
			}
		}
	}
}
