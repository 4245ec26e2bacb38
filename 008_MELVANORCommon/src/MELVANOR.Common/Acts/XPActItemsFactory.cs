/*
 * Narrows the base act factory so that callers get XPActInfo objects. The lookup methods hide the
 * base ones with new and cast or filter the base results, while Create is overridden so that new
 * items are built as XPActInfo. GetByIds runs lookups in batches, the two CreateAct overloads fill
 * in a new act and save it in the caller's transaction, and GetActs wraps the base filter builder
 * with ordering.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Atis.Aquilon2.Core;
using XL.Base.Acts;
using XL.Base.Common.Core;
using XL.Base.Common.CoreLink;
using XL.Base.Requests;
using XL.Base.Utils;
using XL.Base.WPF.Utils.Annotations;
using MELVANOR.Common.Contracts.Base;

namespace MELVANOR.Common.Acts
{
    public class XPActItemsFactory : ActItemsFactory
    {
        /// <summary>
        /// Because this method uses new rather than override, a call through a variable typed as
        /// ActItemsFactory reaches the base version. The as cast returns null when the base item is
        /// not an XPActInfo.
        /// </summary>
        public new XPActInfo GetById(long id, IDbTransaction transaction = null)
        {
            return base.GetById(id, transaction) as XPActInfo;
        }

        public new async Task<XPActInfo> GetByIdAsync(long id, IDbTransaction transaction, CancellationToken ct)
        {
            return await base.GetByIdAsync(id, transaction, ct) as XPActInfo;
        }

        /// <summary>
        /// OfType silently drops any base result that is not an XPActInfo, where a cast would
        /// throw.
        /// </summary>
        public new System.Collections.Generic.IEnumerable<XPActInfo> GetByFilter(Query filter, IDbTransaction transaction = null)
        {
            return base.GetByFilter(filter, transaction).OfType<XPActInfo>();
        }

        public new  async Task<IEnumerable<XPActInfo>> GetByFilterAsync(Query filter, IDbTransaction transaction, CancellationToken ct)
        {
            return (await base.GetByFilterAsync(filter, transaction, ct)).OfType<XPActInfo>();
        }

        public new IEnumerable<XPActInfo> GetAll(IDbTransaction transaction = null)
        {
            return base.GetAll(transaction).OfType<XPActInfo>();
        }
        
        public new async Task<IEnumerable<XPActInfo>> GetAllAsync(IDbTransaction transaction, CancellationToken ct)
        {
            return (await base.GetAllAsync(transaction, ct)).OfType<XPActInfo>();
        }
        
        /// <summary>
        /// This override is where an XPActInfo is built from a stored Item, so items that the base
        /// class creates through this hook come out as XPActInfo.
        /// </summary>
        public override ActInfo Create(Item item)
        {
            return CreateItem(item);
        }

        public XPActInfo CreateItem(Item item)
        {
            return new XPActInfo(item);
        }

        /// <summary>
        /// Ids are queried in chunks of at most 100, so each InList condition stays bounded. For
        /// example, 250 ids give three queries of 100, 100 and 50. Results are appended in query
        /// order, and ids with no match are simply absent.
        /// </summary>
        public List<XPActInfo> GetByIds(List<long> ids, IDbTransaction t)
        {
            var list = new List<XPActInfo>();

            foreach (var detail in ids.SplitArray(100))
            {
                var query = CreateNewFilter();
                query.Condition(DbItemField.Id, SearchSign.InList, detail);
                list.AddRange(GetByFilter(query, t));
            }

            return list;
        }
        
        public XPActInfo CreateAct(ActTypes actType,
                                    long contractId,
                                    string contractNumber,
                                    XPContractBaseTypes contractType,
                                    long clientId,
                                    string clientFio,
                                    long autoId,
                                    string autoTitle,
                                    DateTime plannedTime,
                                    long filialId,
                                    [NotNull] IDbTransaction transaction)
        {
            // The transaction is checked first, because both the creation and the Update below
            // need it.
            if (transaction == null) throw new ArgumentNullException(nameof(transaction));
            // This is a direct cast, so it throws InvalidCastException if the created object is
            // not an XPActInfo.
            var act = (XPActInfo) Create(transaction);
            act.DBItem.Title = actType.ToBaseViewRepresentation();
            act.AutoId = autoId;
            act.AutoTitle = autoTitle;
            act.PlannedTime = plannedTime;
            act.ContractId = contractId;
            act.ContractNumber = contractNumber;
            act.ClientId = clientId;
            act.ClientFio = clientFio;
            act.ActType = actType;
            act.СontractCustomType = contractType;
            act.FilialId = filialId;
            // Only sale acts get preparation steps, taken from the first buffered deal type whose
            // base type is Sale. If there is no such deal type, the null-conditional leaves
            // PrepareSteps null.
            if (actType == ActTypes.Sale)
            {
                var saleDealType = XL.Base.Requests.Config.DealTypesBuffer.Values.FirstOrDefault(x => x.DealTypeBaseType == RequestTypes.Sale);
                act.PrepareSteps = saleDealType?.SalesSteps.CloneInfo();
            }

            // Update signals failure with false. Turning that into an exception means the caller
            // never receives an act that was not saved.
            if (!act.Update(transaction))
            {
                throw new Exception("ошибка сохранения акта осмотра");
            }
            return act;
        }

        /// <summary>
        /// This overload builds an act with no contract or client: the ids are set to 0, the number
        /// and name to empty strings, and the contract type to Unknown. The sale-step handling and
        /// the save check are the same as in the other overload.
        /// </summary>
        public XPActInfo CreateAct(ActTypes actType,
                                    long autoId,
                                    string autoTitle,
                                    DateTime plannedTime,
                                    long filialId,
                                    [NotNull] IDbTransaction transaction)
        {
            if (transaction == null) throw new ArgumentNullException(nameof(transaction));
            var act = (XPActInfo) Create(transaction);
            act.DBItem.Title = actType.ToBaseViewRepresentation();
            act.AutoId = autoId;
            act.AutoTitle = autoTitle;
            act.PlannedTime = plannedTime;
            act.ContractId = 0;
            act.ContractNumber = "";
            act.ClientId = 0;
            act.ClientFio = "";
            act.ActType = actType;
            act.СontractCustomType = XPContractBaseTypes.Unknown;
            act.FilialId = filialId;
            if (actType == ActTypes.Sale)
            {
                var saleDealType = XL.Base.Requests.Config.DealTypesBuffer.Values.FirstOrDefault(x => x.DealTypeBaseType == RequestTypes.Sale);
                act.PrepareSteps = saleDealType?.SalesSteps.CloneInfo();
            }

            if (!act.Update(transaction))
            {
                throw new Exception("ошибка сохранения акта осмотра");
            }
            return act;
        }

        /// <summary>
        /// Every filter argument is passed through to GetActsFilter, so the meaning of autoId -1
        /// and of an empty smartFilter is decided there. The results are sorted by plannedTime,
        /// ascending unless orderDesc is true.
        /// </summary>
        public List<XPActInfo> GetActs(long? userId = null,
                                        List<ActStates> states = null,
                                        List<ActTypes> types = null,
                                        List<long> contractTypes = null,
                                        DateTime? plannedTimeMin = null,
                                        DateTime? plannedTimeMax = null,
                                        DateTime? clientTimeMin = null,
                                        DateTime? clientTimeMax = null,
                                        long autoId = -1,
                                        string smartFilter = "",
                                        bool orderDesc = false,
                                        IEnumerable<long> filialCodes = null,
                                        IDbTransaction transaction = null)
        {
            var query = GetActsFilter(userId,
                states,
                types,
                contractTypes,
                plannedTimeMin,
                plannedTimeMax,
                clientTimeMin,
                clientTimeMax,
                autoId: autoId,
                smartFilter: smartFilter,
                filialCodes: filialCodes);
            // The sort key is passed as the string "plannedTime", so it must match the field name
            // that the query understands.
            query = query.OrderBy("plannedTime", orderDesc ? SortModes.Descending : SortModes.Ascending);
            // ToList runs the query at once, inside the given transaction, rather than deferring
            // it.
            return GetByFilter(query, transaction).ToList();
        }
    }
}
