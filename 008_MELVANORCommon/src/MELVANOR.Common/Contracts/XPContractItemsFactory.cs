/*
 * Narrows a base contract factory to regular XP contracts. Its default filter matches only rows
 * whose XPContractBaseType equals the Regular value, and newly added items get that property set
 * to 0 after the base post-add step. The typed wrappers call the base load and create methods and
 * keep only XPContract results. Text search and the static search builder add conditions on top of
 * a filter the factory produces.
 */
using Atis.Aquilon2.Core;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using XL.Base.AddServices;
using XL.Base.Calculations;
using XL.Base.Common.Core;
using XL.Base.Common.Utils;
using XL.Base.Common.Utils.String;
using XL.Base.Dogovors;
using XL.Base.Metrics.Periods;
using XL.Base.Money;
using XL.Base.PaymentCategories;
using XL.Base.Sources;
using XL.Base.UserRoles.RoleModuleSettings;
using XL.Base.UtilsContainer;
using XL.Base.Utils;
using MELVANOR.Common.Contracts.Base;
using MELVANOR.Common.Money;

namespace MELVANOR.Common.Contracts
{
    public class XPContractItemsFactory : BaseXPContractItemsFactory
    {
        public override Query CreateNewFilter()
        {
            var query = base.CreateNewFilter();

            return query.Condition("XPContractBaseType", SearchSign.Equal, (long)XPContractBaseTypes.Regular);
        }

        protected override void PostAddItem(Item item, IDbTransaction transaction)
        {
            base.PostAddItem(item, transaction);
            // Runs after the base step, so any value that step writes for this property is
            // overwritten.
            item.SetItemProperty("XPContractBaseType", 0L);
        }

        public override BaseDogovor Create(Item item)
        {
            // Every item passed here becomes an XPContract, whatever its stored base type.
            return CreateItem(item);
        }

        public XPContract CreateItem(Item item)
        {
            return new XPContract(item);
        }

        public new XPContract Create(IDbTransaction transaction = null)
        {
            // A direct cast, so a non-XPContract result throws InvalidCastException, whereas
            // GetById uses as and yields null.
            return (XPContract) base.Create(transaction);
        }

        public new XPContract GetById(long id, IDbTransaction transaction = null)
        {
            return base.GetById(id, transaction) as XPContract;
        }

        public new async Task<XPContract> GetByIdAsync(long id, IDbTransaction transaction, CancellationToken ct)
        {
            return await base.GetByIdAsync(id, transaction, ct) as XPContract;
        }

        public new IEnumerable<XPContract> GetByFilter(Query filter, IDbTransaction transaction = null)
        {
            // OfType silently drops entries of other types and nulls, and the result is evaluated
            // only when enumerated.
            return base.GetByFilter(filter, transaction).OfType<XPContract>();
        }

        public new async Task<IEnumerable<XPContract>> GetByFilterAsync(Query filter, IDbTransaction transaction, CancellationToken ct)
        {
            return (await base.GetByFilterAsync(filter, transaction, ct)).OfType<XPContract>();
        }

        public new IEnumerable<XPContract> GetAll(IDbTransaction transaction = null)
        {
            return base.GetAll(transaction).OfType<XPContract>();
        }

        public new async Task<IEnumerable<XPContract>> GetAllAsync(IDbTransaction transaction, CancellationToken ct)
        {
            return (await base.GetAllAsync(transaction, ct)).OfType<XPContract>();
        }

        public Query AppendTextSubquery(Query filter, string txtSearch)
        {
            if (filter == null)
            {
                throw new ArgumentNullException(nameof(filter));
            }

            // Null or empty text returns the filter unchanged, but whitespace-only text still adds
            // the conditions.
            if (string.IsNullOrEmpty(txtSearch))
            {
                return filter;
            }

            // An Or group, so a contract matches if any one of the three conditions holds, and the
            // group is then ANDed with the caller's filter.
            var clientSubFilter = CreateNewEmptyFilter().Or();

            clientSubFilter = clientSubFilter.Condition("fullClientFIO", SearchSign.Like, txtSearch.ToBothLikeString());
            clientSubFilter = clientSubFilter.Condition(ContractFields.ClientName, SearchSign.Like, txtSearch.ToBothLikeString());
            // This field is matched by exact equality with the raw text, not by the like-pattern
            // used above.
            clientSubFilter = clientSubFilter.Condition(133L, SearchSign.Equal, txtSearch);
            return filter.And(clientSubFilter);
        }

        public static Query GetSearchFilter(CommonPermitionLevels accessLevel, long filialId, List<long> aviableUserFilials, string text, string dogFamily, long clientId)
        {
            var factory = new XPContractItemsFactory();
            // A positive filialId restricts results to that single filial, otherwise the user's
            // available filials are used, and base types are limited to Regular.
            var filter = factory.GetContractsFilter(null, null, null, null, null, null, null, null, -1, "", text, null, null, null, filialId > 0 ? new List<long>{filialId} : aviableUserFilials, null, null, null, null, new List<XPContractBaseTypes>{XPContractBaseTypes.Regular});
            // A clientId of zero or less leaves the filter unscoped by client.
            return clientId > 0 ? filter.Condition(XPContractFields.ClientId, clientId) : filter;
        }
    }

    public class XPContractOtherFields
    {
        public decimal PlannedBonusesSum { get; set; }
    }
}
