/*
 * Contract type for vehicle movement that adds act handling on top of DeliveryParentContract:
 * saving stamps a base-type value of 2 into the record, and accepting or cancelling a
 * client-acceptance act moves the contract between the accepted and returned-to-client states
 * before the base processing runs.
 */
using System;
using System.Data;
using Atis.Aquilon2.Core;
using XL.Base.Acts;
using XL.Base.Common.Utils.Exceptions;
using XL.Base.Contracts;
using XL.Base.Money;
using XL.Base.Settings.Location;
using XL.Base.UtilsContainer;
using XL.Base.WebHelpers.Utilities;
using XL.Base.WPF.Utils.Annotations;
using XL.Common.Contracts.VehicleMovement.View;
using XL.Common.Users;
using XP.Clients.IntegrationApi.v0_2_0;
using XL.Base.Dogovors;
using XL.Base.Users;
using MELVANOR.Common.Acts;
using MELVANOR.Common.Contracts.Rent;
using MELVANOR.Common.Contracts.Rent.Util;
using MELVANOR.Common.Contracts.Rent.View;
using MELVANOR.Common.DebugAssistantCore.ContractTraces;
using MELVANOR.Common.IntegrationApi.V0.Dto;
using ContractsClient = MELVANOR.Common.Contracts.Rent.ContractsClient;

namespace MELVANOR.Common.Contracts.VehicleMovement
{
    public class VehicleMovementContract : DeliveryParentContract
    {
        public VehicleMovementContract(Item item)
                : base(item)
        {
        }

        /// <summary>
        /// The base-type property is written on every save, just before the base update, so the
        /// stored record carries 2 for this contract class; XPContract writes 0 the same way.
        /// </summary>
        public override bool Update(IDbTransaction tran = null, System.Text.StringBuilder operationLog = null)
        {
            // параметр инициализируется в адаптере
            DBItem.SetItemProperty(XPContractBaseTypeMnemonic, 2L);

            return base.Update(tran, operationLog);
        }

        public override string StateString => MELVANOR.Common.Contracts.VehicleMovement.View.VehicleMovementContractExtensions.ToBaseMovementViewRepresentation(ProkatContractState);

        /// <summary>
        /// Принять, заполненный в ЛК, акт.
        /// Нужно для определения состояния договора после того как акт был принят.
        /// обрабатываем, если в акте "Приемка клиентом" отмечен чекбокс "Оплата произведена"
        /// </summary>
        /// <param name="act">Акт, который необходимо обработать</param>
        /// <param name="transaction">Транзакция</param>
        /// <exception cref="ArgumentNullException">Акт или транзакция не заданы</exception>
        public override void AcceptAct([NotNull] XPActInfo act, [NotNull] IDbTransaction transaction, [NotNull] UserInfoProxy userInfo)
        {
            if (act == null)
                throw new ArgumentNullException(@"act");
            if (transaction == null)
                throw new ArgumentNullException(@"transaction");
            // The act's author is loaded only for a positive UserId; an author without a linked
            // client stops processing with an error before any contract field changes.
            var actUser = act.UserId > 0 ? UserItemsFactory.Instance.GetUser(act.UserId) : null;
            if (actUser != null && actUser.GetLinkedClientId() <= 0)
                throw new AquilonErrorMessageException("учетная запись пользователя, заполнившего акт, не имеет привязанного клиента");
            // A contract without a client takes the client id, name and main phone of the act's
            // author; with no author it gets 0 and empty strings, and the phone is null when the
            // author has no main phone.
            if (ClientId <= 0)
            {
                ClientId = actUser != null ? actUser.GetLinkedClientId() : 0;
                ClientFIO = actUser != null ? actUser.GetLinkedClientName() : "";
                MainClientPhone = actUser != null ? actUser.GetPhones().MainPhone?.FormattedPhone : "";
            }
            //
            // дополнительная бизнес-логика (присутствует не для всех типов догоаворов)
            //
            var actType = act.ActType;
            
            // For a client-acceptance act the state and closing user are set before
            // base.AcceptAct, so the base processing runs on the updated contract.
            if (actType == ActTypes.ClientAcceptance)
            {
                State = DogovorState.CarAcceptedByClient;
                CloseContractUserId = userInfo.UserId;
            }
            base.AcceptAct(act, transaction, userInfo);
        }

        public override void CancelActAndSave([NotNull] XPActInfo act, [NotNull] IDbTransaction transaction)
        {
            if (act == null)
                throw new ArgumentNullException(@"act");
            if (transaction == null)
                throw new ArgumentNullException(@"transaction");
            //
            // дополнительная бизнес-логика (присутствует не для всех типов договоров)
            //
            var actType = act.ActType;
            
            // Cancelling a client-acceptance act reverts the state to CarReturnedToClient before
            // the base cancels and saves, undoing the change made in AcceptAct; other act types
            // leave the state alone.
            if (actType == ActTypes.ClientAcceptance)
            {
                State = DogovorState.CarReturnedToClient;
            }
            base.CancelActAndSave(act, transaction);
        }
    }
}
