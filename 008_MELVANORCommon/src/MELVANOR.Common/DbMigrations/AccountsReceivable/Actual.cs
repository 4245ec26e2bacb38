/*
 * Fills in the branch (filial) on every accounts-receivable case that has none yet, all inside one
 * transaction. The branch is copied from the case's contract when it has one, otherwise from its
 * client's last contract. The first missing contract, missing client or failed save throws, so
 * processing stops at that record.
 */
using System;
using XL.Base.AccountsReceivable;
using XL.Base.Clients;
using XL.Base.Common.Transactions;
using XL.Base.Dogovors;

namespace MELVANOR.Common.DbMigrations.AccountsReceivable
{
  public class Actual
  {
    public static void FillFilialIdIntoDeloItems(System.Data.IDbTransaction transaction = null)
    {
      TransactionHelper.InTransaction(t =>
      {
        var deloFactory = new AccountsReceivableFactory();
        var contractsFactory = new ContractItemsFactory();
        var clientsFactory = new ClientItemsFactory();

        var filter = deloFactory.CreateFilter();
        // Only records with FilialId zero or negative are picked up, so running the migration
        // again touches only cases still lacking a branch.
        filter.AdditionalFilter = "FilialId <= 0";
        var items = deloFactory.GetByFilter(filter, t);
        foreach (var item in items)
        {
          var hasChanges = false;
          if (item.AccountContractId > 0)
          {
            var contract = contractsFactory.GetById(item.AccountContractId, t);
            if (contract == null)
            {
              throw new Exception("Не удалось получить договор для делопроизводства: " + item.AccountsReceivableStringNumber);
            }

            item.FilialId = contract.FilialId;
            hasChanges = true;
          }
          else
          {
            var client = clientsFactory.GetById(item.AccountClientId, t);
            if (client == null)
            {
              throw new Exception("Не удалось получить клиента для делопроизводства: " + item.AccountsReceivableStringNumber);
            }

            // Cases with no positive contract id take the branch of the client's most recent
            // contract rather than a contract of their own.
            item.FilialId = client.LastContractFilialId;
            hasChanges = true;
          }

          if (hasChanges)
          {
            // Update runs with the shared transaction, so each corrected record is written before
            // the loop moves on.
            if (!item.Update(t, null))
            {
              throw new Exception("Не удалось установить филиал для делопроизводства");
            }
          }
        }
      }, transaction);
    }
  }
}
