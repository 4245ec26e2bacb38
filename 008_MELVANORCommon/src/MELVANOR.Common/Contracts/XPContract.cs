/*
 * Rent contract type built on DeliveryParentContract: it stamps base-type value 0 into the record
 * on each save and renders its state text through the rent view representation.
 */
using A2.Libs;
using Atis.Aquilon2.Comments;
using Atis.Aquilon2.Core;
using XL.Base;
using XL.Base.Acts;
using XL.Base.Clients;
using XL.Base.Comments;
using XL.Base.Common;
using XL.Base.Common.Utils.Exceptions;
using XL.Base.ConfigWrapper;
using XL.Base.Contracts;
using XL.Base.Money;
using XL.Base.Payments;
using XL.Base.TemporaryTables;
using XL.Base.TemporaryTables.Proxy;
using XL.Base.UtilsContainer;
using XL.Base.WPF.Utils.Annotations;
using XL.Common.Cars;
using XL.Common.PaymentCategories;
using XL.Common.Users;
using XL.Logging;
using MELVANOR.Common.Acts;
using MELVANOR.Common.Contracts.Rent.Util;
using MELVANOR.Common.Contracts.Rent.View;
using MELVANOR.Common.DebugAssistantCore.ContractTraces;
using ContractsClient = MELVANOR.Common.Contracts.Rent.ContractsClient;
using System.Data;
using System.Data.OleDb;
using System.Data.SqlClient;
using XL.Base.Calculations;
using XL.Base.Invoices;
using XL.Base.WebServiceProxy;
using XL.Base.Utils;
using XL.Base.WebHelpers.IntegrationApi.LegacyBalance;
using System.Text;

namespace MELVANOR.Common.Contracts
{
    public class XPContract : DeliveryParentContract
    {
        public XPContract(Item item)
              : base(item)
        {
        }

        /// <summary>
        /// <see cref="Bases.Base[TItem]"/>
        /// </summary>
        /// <param name="tran">
        /// <see cref="Bases.Base[TItem]"/>
        /// </param>
        /// <param name="operationLog">
        /// <see cref="Bases.Base[TItem]"/>
        /// </param>
        /// <returns>
        /// <see cref="Bases.Base[TItem]"/>
        /// </returns>
        public override bool Update(IDbTransaction tran = null, StringBuilder operationLog = null)
        {
            // параметр инициализируется в адаптере
            DBItem.SetItemProperty(XPContractBaseTypeMnemonic, 0L);

            // The property is set right before base.Update, so every save of this class writes 0,
            // just as VehicleMovementContract writes 2.
            return base.Update(tran, operationLog);
        }

        /// <summary>
        /// State text is derived from ProkatContractState through the rent view extension, unlike
        /// the movement contract, which uses its own representation.
        /// </summary>
        public override string StateString => MELVANOR.Common.Contracts.Rent.View.RentContractExtensions.ToBaseViewRentRepresentation(ProkatContractState);

    }
}
