/*
 * Keeps a rental contract's child delivery contract (vehicle brought to the client) and return
 * contract (vehicle collected from the client), and the matching vehicle business tasks, in step
 * with the parent contract. Update runs FixDeliveries and then FixAutoBusinessTasks inside one
 * transaction before the base save, so child ids written onto the parent are stored with it.
 * DeleteContract removes both children and their tasks before the base delete. AcceptAct and
 * CancelActAndSave copy an outgoing act onto the delivery child's acts and an incoming act onto
 * the return child's acts. CancelActAndSave ends by calling Update, which runs the sync again.
 * NeedToResetNotSyncDeliveries is read during the sync to pull children and tasks that were
 * detached by hand back in step.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Text;
using Atis.Aquilon2.Core;
using System.Linq;
using XL.Base.Acts;
using XL.Base.Auto;
using XL.Base.BusinessTasks;
using XL.Base.Common.BaseObjects;
using XL.Base.Common.BaseObjects.Contracts;
using XL.Base.Common.CoreLink;
using XL.Base.Common.Exceptions;
using XL.Base.Common.Transactions;
using XL.Base.Common.Utils.Exceptions;
using XL.Base.Dictionaries;
using XL.Base.Dogovors;
using XL.Base.Modules.Configs.Common;
using XL.Base.Tools.Common;
using XL.Base.Users;
using XL.Base.WPF.Utils.Annotations;
using MELVANOR.Common.Acts;
using MELVANOR.Common.Contracts.Base;
using MELVANOR.Common.Contracts.Delivery;

namespace MELVANOR.Common.Contracts
{
    // ReSharper disable once InconsistentNaming
    public abstract class DeliveryParentContract : BaseXPContract
    {
        /// <summary>
        /// Passes the item straight to the base contract. All delivery state is read through
        /// properties, so there is nothing more to set up here.
        /// </summary>
        public DeliveryParentContract(Item item) : base(item)
        {
        }

        /// <summary>
        /// Deliveries are fixed before tasks because FixAutoBusinessTasks reads
        /// DeliveryToContractId and DeliveryFromContractId. FixDeliveries may have just created a
        /// child (a new id) or deleted one (id set to -1), and the tasks must follow that result.
        /// </summary>
        public override bool Update(IDbTransaction tran = null, StringBuilder operationLog = null)
        {
            // All three steps use the transaction t handed to the lambda. Child contracts, tasks,
            // vehicles and the parent row are therefore written as one unit, and an exception in
            // any step stops the later ones.
            return TransactionHelper.InTransaction(t =>
            {
                // Добавляем и удаляем договора доставки в нужных случаях
                FixDeliveries(t);

                // обновляем нужную задачу для авто - доставка и забор
                FixAutoBusinessTasks(t);
                
                // The base save comes last so that the child ids and flags changed by the two
                // steps above are written in the same call.
                return base.Update(t, operationLog);
            }, tran);
        }

        /// <summary>
        /// This flag is only read in this class, never reset. When true, children marked
        /// NotSynchonizeWithParent lose that mark and get the parent's times, and tasks with
        /// ChangeTimeManually get automatic times again.
        /// </summary>
        public bool NeedToResetNotSyncDeliveries { get; set; }
        
        #region Механизм получения и обновления дочерних дог-в доставки и забора авто (обработка доставок/заборов)

        /// <summary>
        /// Обновляем и создаем при необходимости дочерние дог-ра доставки
        /// </summary>
        /// <param name="transaction"></param>
        private void FixDeliveries([NotNull] IDbTransaction transaction)
        {
            // If the vehicle changed from a real one (OldAutoId above zero), both children belong
            // to the old vehicle. They are deleted and both ids become -1, so the call below
            // builds new ones for the new vehicle.
            if (transaction == null) throw new ArgumentNullException("transaction");

            // Если сменилось авто, у которого были доставки - удаляем все договора доставки
            if (OldAutoId > 0 && OldAutoId != AutoId)
                RemoveDeliveryContracts(transaction);

            // With no vehicle (AutoId zero or less), children are neither created nor updated.
            // Children that already exist stay as they are unless the vehicle change above removed
            // them.
            if (AutoId > 0)
                CreateOrUpdateDeliveryContract(transaction);
        }

        /// <summary>
        /// Handles two parallel halves: delivery-to (DeliveryAddress, FromFilial, DateTimeFrom,
        /// created before OuterActSigned) and return (ReturnAddress, FilialTo, DateTimeTo, created
        /// before CarReturned). Each half runs four steps in order: update a child when its inputs
        /// change, complete it on termination, delete it when the address is gone, and create it
        /// when the address exists but no child id is set.
        /// </summary>
        private void CreateOrUpdateDeliveryContract([NotNull] IDbTransaction transaction)
        {
            // The caller must supply an open transaction; every load, save and delete below goes
            // through it.
            if (transaction == null) throw new ArgumentNullException("transaction");

            // обновляем/создаем доставку
            if (DeliveryAddressExists && DeliveryToContractId > 0)
            {
                // A child is rewritten when time, source branch, delivery address or client
                // changed. It is also rewritten when the parent leaves the Terminated state, so a
                // reopened rental brings its delivery back to life.
                if (TimeChanged || FilialFromChanged || GetProperty("DeliveryAddress").IsChanged || ClientChanged
                    || (StateChanged && OldProkatState == XPContractStates.Terminated))
                {
                    // Loading can return null even though the id is positive. The else branch
                    // decides whether that is an error.
                    DeliveryContract deliveryToContract = GetDeliveryToContract(transaction);

                    if (deliveryToContract != null)
                    {
                        // The child is changed only while it is still before OuterActSigned, or
                        // when both parent and child were Terminated and the parent is now
                        // reopening. Example: parent goes Terminated to another state while the
                        // child is Terminated, so the child is refilled and set back to Saved.
                        if (deliveryToContract.ProkatContractState < XPContractStates.OuterActSigned
                            || (StateChanged && OldProkatState == XPContractStates.Terminated && deliveryToContract.ProkatContractState == XPContractStates.Terminated))
                        {
                            SetDeliveryContractProperty(deliveryToContract, DeliveryContractType.DeliveryTo);
                            deliveryToContract.State = DogovorState.Saved;
                            // State is set before CreateOrUpdateActs so the acts are rebuilt for
                            // the Saved state. Modify then writes the child and its acts.
                            deliveryToContract.CreateOrUpdateActs(transaction);

                            new DeliveryContractItemsFactory().Modify(deliveryToContract, transaction);
                        }
                    }
                    else
                    {
                        // A missing child whose row still exists in storage is an error that
                        // aborts the whole transaction. An id with no row behind it is passed over
                        // silently.
                        if (CoreValues.ItemExists(DeliveryToContractId, 16L, transaction))
                            throw new Exception("не удалось загрузить договор доставки ТС");
                    }
                }

                // Termination of the parent completes the child. This runs after the update block,
                // so a child refilled above in the same call can also be completed here.
                if (StateChanged && ProkatContractState == XPContractStates.Terminated)
                {
                    // The child is loaded again rather than reused from the block above, because
                    // either block can run without the other.
                    DeliveryContract deliveryToContract = GetDeliveryToContract(transaction);

                    if (deliveryToContract != null)
                    {
                        // Only children that report AviableToChange are completed. Any other child
                        // is left in its current state without an error.
                        if (deliveryToContract.AviableToChange)
                        {
                            // Completed is set before the acts are rebuilt so CreateOrUpdateActs
                            // works from the final state.
                            deliveryToContract.State = DogovorState.Completed;
                            deliveryToContract.CreateOrUpdateActs(transaction);

                            new DeliveryContractItemsFactory().Modify(deliveryToContract, transaction);
                        }
                    }
                    else
                    {
                        // Same rule as above: throw only if the child's row exists but could not
                        // be loaded.
                        if (CoreValues.ItemExists(DeliveryToContractId, 16L, transaction))
                            throw new Exception("не удалось загрузить договор доставки ТС");
                    }
                }
            }
                
            // The delivery address was removed. The child is deleted if it can be loaded, and the
            // id is reset to -1 either way, so a row that cannot be loaded is left behind without
            // its link.
            if (!DeliveryAddressExists && DeliveryToContractId > 0)
            {
                // The null-conditional call makes a child that cannot be loaded a no-op instead of
                // an exception.
                GetDeliveryToContract(transaction)?.DeleteContract(transaction);
                DeliveryToContractId = -1;
            }

            // Creation needs an address, no current child and a parent still before
            // OuterActSigned. After that stage a lost delivery child is not recreated.
            if (DeliveryAddressExists && DeliveryToContractId <= 0 && ProkatContractState < XPContractStates.OuterActSigned)
            {
                // The same factory instance creates the child and then saves it with Modify.
                var contractItemsFactory = new DeliveryContractItemsFactory();
                DeliveryContract deliveryToContract = contractItemsFactory.Create(transaction);

                // Parent data is copied in before SetBasicValuesAfterCreation. Nothing here shows
                // whether that call overrides any of these fields.
                SetDeliveryContractProperty(deliveryToContract, DeliveryContractType.DeliveryTo);
                deliveryToContract.SetBasicValuesAfterCreation(transaction);
                // Storing the new ItemID on the parent makes the next Update take the update path
                // instead of creating a second child. base.Update later writes this id.
                DeliveryToContractId = deliveryToContract.ItemID;
                contractItemsFactory.Modify(deliveryToContract, transaction);
            }

            // обновляем/создаем забор
            if (ReturnAddressExists && DeliveryFromContractId > 0)
            {
                // The return half reacts to FilialToChanged and the ReturnAddress property, not to
                // the source branch or delivery address.
                if (TimeChanged || FilialToChanged || GetProperty("ReturnAddress").IsChanged || ClientChanged
                    || (StateChanged && OldProkatState == XPContractStates.Terminated))
                {
                    // Same load-and-check pattern as the delivery half; a null child is handled in
                    // the else branch.
                    DeliveryContract deliveryFromContract = GetDeliveryFromContract(transaction);

                    if (deliveryFromContract != null)
                    {
                        // Same stage rule as delivery: only children before OuterActSigned, or a
                        // terminated child of a reopening parent, are refilled.
                        if (deliveryFromContract.ProkatContractState < XPContractStates.OuterActSigned
                            || (StateChanged && OldProkatState == XPContractStates.Terminated && deliveryFromContract.ProkatContractState == XPContractStates.Terminated))
                        {
                            // DeliveryFrom makes SetDeliveryContractProperty use FilialId,
                            // ReturnAddressValue and DateTimeTo.
                            SetDeliveryContractProperty(deliveryFromContract, DeliveryContractType.DeliveryFrom);
                            deliveryFromContract.State = DogovorState.Saved;
                            deliveryFromContract.CreateOrUpdateActs(transaction);

                            new DeliveryContractItemsFactory().Modify(deliveryFromContract, transaction);
                        }
                    }
                    else
                    {
                        // A return child that exists but cannot be loaded aborts the transaction.
                        if (CoreValues.ItemExists(DeliveryFromContractId, 16L, transaction))
                            throw new Exception("не удалось загрузить договор возврата ТС");
                    }
                }

                // Completing the return child on termination follows the same rules as for the
                // delivery child.
                if (StateChanged && ProkatContractState == XPContractStates.Terminated)
                {
                    DeliveryContract deliveryFromContract = GetDeliveryFromContract(transaction);

                    if (deliveryFromContract != null)
                    {
                        // A return child that is not AviableToChange keeps its state.
                        if (deliveryFromContract.AviableToChange)
                        {
                            deliveryFromContract.State = DogovorState.Completed;
                            deliveryFromContract.CreateOrUpdateActs(transaction);

                            new DeliveryContractItemsFactory().Modify(deliveryFromContract, transaction);
                        }
                    }
                    else
                    {
                        // Same existence check for the return child.
                        if (CoreValues.ItemExists(DeliveryFromContractId, 16L, transaction))
                            throw new Exception("не удалось загрузить договор возврата ТС");
                    }
                }
            }

            // The return address was removed: delete the child if it can be loaded and clear the
            // link to -1.
            if (!ReturnAddressExists && DeliveryFromContractId > 0)
            {
                GetDeliveryFromContract(transaction)?.DeleteContract(transaction);
                DeliveryFromContractId = -1;
            }

            // The return cutoff is CarReturned, not OuterActSigned, so a return can still be added
            // after the vehicle has left. The check uses <, so the result depends on how the state
            // enum is ordered.
            if (ReturnAddressExists && DeliveryFromContractId <= 0 && ProkatContractState < XPContractStates.CarReturned)
            {
                // New return child: create it, fill it, initialise it, link it to the parent and
                // save it, in that order.
                var contractItemsFactory = new DeliveryContractItemsFactory();
                DeliveryContract deliveryFromContract = contractItemsFactory.Create(transaction);

                SetDeliveryContractProperty(deliveryFromContract, DeliveryContractType.DeliveryFrom);
                deliveryFromContract.SetBasicValuesAfterCreation(transaction);
                DeliveryFromContractId = deliveryFromContract.ItemID;
                contractItemsFactory.Modify(deliveryFromContract, transaction);
            }
        }

        /// <summary>
        /// Identity, vehicle, client, branch and address are always copied, even for a detached
        /// child. Times are copied only when the child is synchronised. Delivery-to takes
        /// FromFilialId and DeliveryAddressValue; the return takes FilialId and ReturnAddressValue.
        /// </summary>
        private void SetDeliveryContractProperty(DeliveryContract contract, DeliveryContractType deliveryType)
        {
            contract.DeliveryType = deliveryType;
            contract.AutoId = AutoId;
            contract.AutoCode1 = AutoCode1;
            contract.AutoCode2 = AutoCode2;
            contract.AutoTitle = AutoTitle;
            contract.AutoClassCode = AutoClassCode;
            contract.ParentXPContractId = ID;
            contract.ParentXPContractTitle = StringNumber;
            contract.ParentClientId = ClientId;
            contract.ParentClientName = ClientFIO;
            contract.FilialId = deliveryType == DeliveryContractType.DeliveryTo ? FromFilialId : FilialId;
            contract.CompanyId = CompanyId;
            contract.Address = deliveryType == DeliveryContractType.DeliveryTo ? DeliveryAddressValue : ReturnAddressValue;

            // A child marked NotSynchonizeWithParent keeps its own times. Only
            // NeedToResetNotSyncDeliveries clears the mark and lets the times below be
            // overwritten.
            if (contract.NotSynchonizeWithParent)
            {
                if (NeedToResetNotSyncDeliveries)
                {
                    contract.NotSynchonizeWithParent = false;
                } else 
                    // конкретно этот договор не синхронизируется --> сразу выходим из метода
                    return;
            }
            // All four time fields of a child are set to one point in time. Example: a rental from
            // 10:00 to 18:00 gives the delivery child 10:00 in every field and the return child
            // 18:00.
            switch (deliveryType)
            {
                case DeliveryContractType.DeliveryTo:
                    contract.DateTimeFrom = DateTimeFrom;
                    contract.DateTimeTo = DateTimeFrom;
                    contract.ContractDateTimeTo = DateTimeFrom;
                    contract.DeadlineTime = DateTimeFrom;
                    break;
                case DeliveryContractType.DeliveryFrom:
                    contract.DateTimeFrom = DateTimeTo;
                    contract.DateTimeTo = DateTimeTo;
                    contract.ContractDateTimeTo = DateTimeTo;
                    contract.DeadlineTime = DateTimeTo;
                    break;
            }
        }

        /// <summary>
        /// Stored in the "DeliveryToContractId" property. A value of zero or less means there is no
        /// delivery child; this class writes -1 after deleting one.
        /// </summary>
        public long DeliveryToContractId
        {
            get { return GetLongPropertyValue("DeliveryToContractId"); }
            set { SetProperty("DeliveryToContractId", value); }
        }


        /// <summary>
        /// Returns null without touching storage when no child is linked. Otherwise a new factory
        /// loads the child. Callers treat a null result with a positive id as a possible load
        /// failure.
        /// </summary>
        public DeliveryContract GetDeliveryToContract(IDbTransaction transaction = null)
        {
            if (DeliveryToContractId <= 0) return null;

            return new DeliveryContractItemsFactory().GetById(DeliveryToContractId, transaction);
        }

        /// <summary>
        /// Stored in the "DeliveryFromContractId" property. The same rule applies: zero or less
        /// means there is no return child.
        /// </summary>
        public long DeliveryFromContractId
        {
            get { return GetLongPropertyValue("DeliveryFromContractId"); }
            set { SetProperty("DeliveryFromContractId", value); }
        }

        /// <summary>
        /// Works like GetDeliveryToContract for the return child. The transaction is optional here,
        /// but every caller in this class passes one.
        /// </summary>
        public DeliveryContract GetDeliveryFromContract(IDbTransaction transaction = null)
        {
            if (DeliveryFromContractId <= 0) return null;

            return new DeliveryContractItemsFactory().GetById(DeliveryFromContractId, transaction);
        }

        /// <summary>
        /// Both ids are reset to -1 even if a child could not be loaded. The link is always
        /// cleared, and deletion happens only for children that load.
        /// </summary>
        private void RemoveDeliveryContracts([NotNull] IDbTransaction transaction)
        {
            if (transaction == null) throw new ArgumentNullException("transaction");
            
            GetDeliveryToContract(transaction)?.DeleteContract(transaction);
            DeliveryToContractId = -1;

            GetDeliveryFromContract(transaction)?.DeleteContract(transaction);
            DeliveryFromContractId = -1;
        }

        /// <summary>
        /// Order matters here. Children are deleted first, then the vehicle's tasks are removed,
        /// and only then is the parent deleted, all inside one transaction.
        /// </summary>
        public override void DeleteContract(IDbTransaction transaction, bool recalcClientBalance = true)
        {
            TransactionHelper.InTransaction(t =>
            {
                // This sets both child ids to -1 before the base delete runs.
                RemoveDeliveryContracts(t);

                var itemsFactory = new VehicleItemsFactory();
                // The vehicle is loaded once by AutoId and shared by both task removals. It is
                // saved after each removal so the changes to its task fields are written.
                AutoInfo auto = itemsFactory.GetById(AutoId, t);

                // удаляем из авто назначенное бизнес действие
                if (DeliveryAddressExists)
                {
                    // Passing false for existAddress makes UpdateBusinessTask take its removal
                    // branch: clear the task's fields on the vehicle, then delete the task.
                    UpdateBusinessTask(false, "auto_delivery", auto, false, t);
                    itemsFactory.Modify(auto, t);
                }
                if (ReturnAddressExists)
                {
                    // The return task is removed the same way, using the same vehicle object.
                    UpdateBusinessTask(false, "auto_return", auto, false, t);
                    itemsFactory.Modify(auto, t);
                }

                // The base delete runs after the cleanup and receives the caller's
                // recalcClientBalance flag unchanged.
                base.DeleteContract(t, recalcClientBalance);
            }, transaction);
        }

        /// <summary>
        /// Two parallel blocks, one for the delivery task and one for the return task, share
        /// oldAuto and newAuto. Each vehicle is loaded at most once, and each is saved once at the
        /// end with all task changes on it.
        /// </summary>
        public void FixAutoBusinessTasks(IDbTransaction transaction)
        {
            // Can be called on its own. Update passes its own transaction, so the work joins the
            // parent save.
            TransactionHelper.InTransaction(t =>
            {
                var itemsFactory = new VehicleItemsFactory();
                AutoInfo newAuto = null;
                AutoInfo oldAuto = null;

                // обновляем бизнес-действия и у старого и у нового авто, при условии, что оно меняется
                if (TimeChanged || FilialFromChanged || GetProperty("DeliveryAddress").IsChanged || ClientChanged 
                    || OldAutoId != AutoId || (StateChanged && (ProkatContractState == XPContractStates.Terminated || OldProkatState == XPContractStates.Terminated)))
                {
                    // если было назначено бизнес-действие для старого авто - удаляем его
                    if (OldAutoId != AutoId && OldAutoId > 0)
                    {
                        // When the vehicle changed, the delivery task found in TasksInfo is
                        // detached from the old vehicle. The task itself is kept and reassigned
                        // below.
                        var oldTask = TasksInfo.FirstOrDefault(task => task.TaskItemCode == "auto_delivery");
                        if (oldTask != null)
                        {
                            // oldAuto is loaded here only when a delivery task exists. The return
                            // block loads it only if this block did not.
                            oldAuto = itemsFactory.GetById(OldAutoId, t);
                            var taskFactory = new BusinessTaskItemsFactory();
                            var delivery = taskFactory.GetById(oldTask.BusinessTaskId, t);
                            taskFactory.ClearTaskInfoFields(delivery, null, oldAuto);
                        }
                    }

                    // newAuto is loaded by AutoId whenever this block runs, so it is set before
                    // any task update uses it.
                    newAuto = itemsFactory.GetById(AutoId, t);

                    if (DeliveryAddressExists && DeliveryToContractId > 0)
                    {
                        // A Completed delivery child passes isCancelled as true, which cancels the
                        // task. Any other state keeps the task active, or brings it back from
                        // Cancelled.
                        DeliveryContract deliveryTo = GetDeliveryToContract(t);

                        if (deliveryTo != null)
                            UpdateBusinessTask(DeliveryAddressExists, "auto_delivery", newAuto,
                                               deliveryTo.State == DogovorState.Completed, t);
                        else
                        {
                            // проверяем дочерний договор - если его не нашло, но он есть в базе, кидаем ошибку
                            if (CoreValues.ItemExists(DeliveryToContractId, 16L, t))
                                throw new Exception("не удалось загрузить договор доставки");
                        }
                    }
                    else
                    {
                        // проверку записанного договора не делаем т.к.
                        // во-первых, его toContract мы только что могли удалить
                        // во-вторых, даже если он был, но его no_delivery, то это значит, что он создавался.
                        // если же он не будет создаваться, то у нас сейчас есть активная задача, которую мы уберем как раз таки сейчас
                        UpdateBusinessTask(false, "auto_delivery", newAuto, false, t);
                    }
                }
                // тоже самое же повторяется для второй задачи -  забор авто
                if (TimeChanged || FilialToChanged || GetProperty("ReturnAddress").IsChanged || ClientChanged
                    || OldAutoId != AutoId || (StateChanged && (ProkatContractState == XPContractStates.Terminated || OldProkatState == XPContractStates.Terminated)))
                {
                    // если было назначено бизнес-действие для старого авто - удаляем его
                    if (OldAutoId != AutoId && OldAutoId > 0)
                    {
                        // The same detach for the return task. It finds its task by the
                        // "auto_return" code.
                        var oldTask = TasksInfo.FirstOrDefault(task => task.TaskItemCode == "auto_return");
                        if (oldTask != null)
                        {
                            // oldAuto is reused if the delivery block already loaded it, so both
                            // detaches apply to one object that is saved once.
                            if (oldAuto == null) oldAuto = itemsFactory.GetById(OldAutoId, t);
                            var taskFactory = new BusinessTaskItemsFactory();
                            var delivery = taskFactory.GetById(oldTask.BusinessTaskId, t);
                            taskFactory.ClearTaskInfoFields(delivery, null, oldAuto);
                        }
                    }

                    // Load the new vehicle only if the delivery block did not run.
                    if (newAuto == null)
                        newAuto = itemsFactory.GetById(AutoId, t);

                    if (ReturnAddressExists && DeliveryFromContractId > 0)
                    {
                        // A Completed return child cancels the return task, in the same way as the
                        // delivery task above.
                        DeliveryContract deliveryFrom = GetDeliveryFromContract(t);

                        if (deliveryFrom != null)
                            UpdateBusinessTask(ReturnAddressExists, "auto_return", newAuto,
                                               deliveryFrom.State == DogovorState.Completed, t);
                        else
                        {
                            // проверяем дочерний договор - если его не нашло, но он есть в базе, кидаем ошибку
                            if (CoreValues.ItemExists(DeliveryFromContractId, 16L, t))
                                throw new Exception("не удалось загрузить договор возврата ТС");
                        }
                    }
                    else
                    {
                        // проверку записанного договора не делаем т.к.
                        // во-первых, его fromContract мы только что могли удалить
                        // во-вторых, даже если он был, но его no_delivery, то это значит, что он создавался.
                        // если же он не будет создаваться, то у нас сейчас есть активная задача, которую мы уберем как раз таки сейчас
                        UpdateBusinessTask(false, "auto_return", newAuto, false, t);
                    }
                }

                // The vehicles are saved only after both task blocks, because SetTaskInfoFields
                // and ClearTaskInfoFields change these in-memory objects.
                if (newAuto != null)
                    itemsFactory.Modify(newAuto, t);

                // The old vehicle is saved only if one of the detaches loaded it.
                if (oldAuto != null)
                    itemsFactory.Modify(oldAuto, t);
            }, transaction);
        }

        /// <summary>
        /// There are three cases. A task linked in TasksInfo is refreshed when its fields differ.
        /// With no linked task, the contract's stored tasks are searched and a new task is created
        /// only if none matches. When existAddress is false, a linked task is detached from the
        /// vehicle and deleted.
        /// </summary>
        private void UpdateBusinessTask(bool existAddress, string taskCode, AutoInfo auto, bool isCancelled,
            [NotNull] IDbTransaction transaction)
        {
            // The transaction is required because every task load and save below runs in it.
            if (transaction == null) throw new ArgumentNullException("transaction");

            // Если такой дог-р доставки должен быть, то проверяем у нас его наличие в базе и обновляем, при необходимости
            if (existAddress)
            {
                // TasksInfo is the parent's own list of linked tasks, matched by task code. The
                // first match wins if there are several.
                var task = TasksInfo.FirstOrDefault(t => t.TaskItemCode == taskCode);
                if (task != null)
                {
                    var factory = new BusinessTaskItemsFactory();
                    // A blank task is filled as a template of what the task should look like. It
                    // is never saved; it is only compared with the stored task.
                    BusinessTask conractTask = factory.Create();
                    SetContractBusinessTaskProperties(taskCode, conractTask);

                    var auctualContractTask = factory.GetById(task.BusinessTaskId, transaction);

                    // The stored task is written only when description, availability time or
                    // expected completion time differ, or when the cancelled flag does not match.
                    // Example: moving the rental start changes ExpectedСompletionDateTime, so the
                    // task is rewritten.
                    if (auctualContractTask.CommonDescription != conractTask.CommonDescription
                        || auctualContractTask.AvaliabilityDateTime != conractTask.AvaliabilityDateTime
                        || auctualContractTask.ExpectedСompletionDateTime != conractTask.ExpectedСompletionDateTime
                        || (isCancelled && auctualContractTask.Status != BusinessTaskStatuses.Cancelled)
                        || (!isCancelled && auctualContractTask.Status == BusinessTaskStatuses.Cancelled))
                    {
                        // isCancelled forces Cancelled. Otherwise a Cancelled task is revived to
                        // New, and any other status is kept.
                        if (isCancelled)
                            auctualContractTask.Status = BusinessTaskStatuses.Cancelled;
                        else if (auctualContractTask.Status == BusinessTaskStatuses.Cancelled)
                            auctualContractTask.Status = BusinessTaskStatuses.New;

                        // Status is set first because SetContractBusinessTaskProperties does
                        // nothing for a Completed task and raises any status below New up to New.
                        SetContractBusinessTaskProperties(taskCode, auctualContractTask);
                        factory.ModifyOrAdd(auctualContractTask, transaction);
                        // SetTaskInfoFields runs after the save and receives both the parent and
                        // the vehicle, whose in-memory changes the caller saves later.
                        factory.SetTaskInfoFields(auctualContractTask, this, auto, transaction);
                    }
                }
                else
                {
                    var taskFactory = new BusinessTaskItemsFactory();
                    // The task is missing from TasksInfo, so the contract's tasks are read and
                    // matched by dictionary code. A task that exists but is not in TasksInfo is
                    // therefore not duplicated.
                    var existingTask = taskFactory.GetObjectsTasks(this, null, false, transaction)
                                                           .FirstOrDefault(t => t.PrimaryDictValue?.Code == taskCode);
                    if (existingTask == null)
                    {
                        var contractTask = taskFactory.Create();

                        // A new task with isCancelled set starts Cancelled. Otherwise any
                        // Cancelled default status is lifted to New.
                        if (isCancelled)
                            contractTask.Status = BusinessTaskStatuses.Cancelled;
                        else if (contractTask.Status == BusinessTaskStatuses.Cancelled)
                            contractTask.Status = BusinessTaskStatuses.New;

                        SetContractBusinessTaskProperties(taskCode, contractTask);

                        // The new task is saved and then linked to the parent and vehicle through
                        // SetTaskInfoFields.
                        taskFactory.ModifyOrAdd(contractTask, transaction);
                        taskFactory.SetTaskInfoFields(contractTask, this, auto, transaction);
                    }
                    else
                    {
                        // A task found only by the search is changed only when it is Cancelled and
                        // should be active. It is then revived to New and refreshed; in every
                        // other case it is left alone.
                        if (!isCancelled && existingTask.Status == BusinessTaskStatuses.Cancelled)
                        {
                            existingTask.Status = BusinessTaskStatuses.New;
                            SetContractBusinessTaskProperties(taskCode, existingTask);
                            taskFactory.ModifyOrAdd(existingTask, transaction);
                            taskFactory.SetTaskInfoFields(existingTask, this, auto, transaction);
                        }
                    }
                }
            }
            else
            {
                // ... если не должен, то проверяем, что задачи с таким кодом у нас точно нет и удаляем, если она есть
                var task = TasksInfo.FirstOrDefault(t => t.TaskItemCode == taskCode);
                // Removal applies only to a task linked in TasksInfo. A task reachable only
                // through the stored-task search is not deleted here.
                if (task != null)
                {
                    var factory = new BusinessTaskItemsFactory();
                    var auctualContractTask = factory.GetById(task.BusinessTaskId, transaction);
                    // The task's fields are cleared from the vehicle and parent before the task is
                    // deleted. The vehicle still has to be saved by the caller.
                    factory.ClearTaskInfoFields(auctualContractTask, this, auto);
                    factory.DeleteTaskWithLinkedObject(auctualContractTask, transaction);
                }
            }
        }
        /// <summary>
        /// Completed tasks are never touched. For the others the parent, vehicle, author, mechanic
        /// roles, branch, dictionary values, description and times are filled in. Delivery tasks
        /// target FromFilialId and finish at DateTimeFrom; return tasks target FilialId and become
        /// available at DateTimeTo.
        /// </summary>
        private void SetContractBusinessTaskProperties(string taskCode, BusinessTask task)
        {
            // Returning early keeps a finished task exactly as it was closed, even when the rental
            // changes afterwards.
            if (task.Status == BusinessTaskStatuses.Completed)
                return;

            task.PrimaryObject = this;
            task.SecondaryObjectName = AutoTitle;
            task.SecondaryObjectCode = AutoId;
            task.SecondaryObjectType = BaseObjectTypes.Vehicle;
            task.Author = OpenedDogovorManager;
            
            // Statuses ordered below New are raised to New. Higher ones, such as an in-progress
            // status, are kept.
            if (task.Status < BusinessTaskStatuses.New)
                task.Status = BusinessTaskStatuses.New;

            // When MechanicRoleIds is null, TargetRoles becomes null rather than an empty list.
            task.TargetRoles = CommonConfig.Instance.MechanicRoleIds?.ToList();

            if (taskCode == "auto_delivery")
            {
                task.TaskName = "Доставка авто";
                task.TaskTypeCode = "auto_delivery";
                task.TaskTypeName = "Доставка ТС";

                // A delivery task targets the branch the vehicle leaves from, FromFilialId.
                task.TargetBranchCodes = new List<long> { FromFilialId };

                // The dictionary value is set only if the code exists. GetValue can still return
                // null, and PrimaryDictValue then becomes null.
                DictInfo taskDict = XL.Base.Dictionaries.Config.GetTaskDictOnTheObjectCode(BaseObjectTypes.Dogovor);
                if (taskDict.CodeExists("auto_delivery"))
                    task.PrimaryDictValue = taskDict.GetValue("auto_delivery", true)?.StaticValue;

                // The description includes the vehicle title, client name and address. A change in
                // any of them makes UpdateBusinessTask see a difference and rewrite the task.
                task.CommonDescription = "Автомобиль: " + AutoTitle + "\n" + "Клиент: " + ClientFIO + "\n" + "Адрес: " + DeliveryAddressValue.DisplayAddress;

                // The reset flag clears a manual time choice so the automatic times below apply
                // again.
                if (NeedToResetNotSyncDeliveries && task.ChangeTimeManually)
                    task.ChangeTimeManually = false;

                // не будем запоминать время даже несинхронизированных заданчи пока пользователь сам его не выберет
                if (!task.ChangeTimeManually)
                {
                    // The expected completion time is the rental start converted to UTC, and the
                    // availability time is cleared. Example: with a local time offset of +3, a
                    // 10:00 start becomes 07:00 UTC.
                    task.ExpectedСompletionDateTime = DateTimeFrom.ToUniversalTime();
                    task.AvaliabilityDateTime = null;
                }

                // The secondary dictionary value is looked up on the Vehicle object type and, like
                // the primary one, set only if the code exists.
                DictInfo secondaryDict = XL.Base.Dictionaries.Config.GetTaskDictOnTheObjectCode(BaseObjectTypes.Vehicle);
                if (secondaryDict.CodeExists("auto_delivery"))
                    task.SecondaryDictValue = secondaryDict.GetValue("auto_delivery", true)?.StaticValue;
            }
            else if (taskCode == "auto_return")
            {
                task.TaskName = "Забор авто";
                task.TaskTypeCode = "auto_return";
                task.TaskTypeName = "Забор ТС";

                // A return task targets the parent's FilialId, the branch the vehicle returns to.
                task.TargetBranchCodes = new List<long> { FilialId };

                DictInfo taskDict = XL.Base.Dictionaries.Config.GetTaskDictOnTheObjectCode(BaseObjectTypes.Dogovor);
                if (taskDict.CodeExists("auto_return"))
                    task.PrimaryDictValue = taskDict.GetValue("auto_return", true)?.StaticValue;

                // Uses ReturnAddressValue, so a change to the return address alters the
                // description and triggers a rewrite.
                task.CommonDescription = "Автомобиль: " + AutoTitle + "\n" + "Клиент: " + ClientFIO + "\n" + "Адрес: " + ReturnAddressValue.DisplayAddress;

                if (NeedToResetNotSyncDeliveries && task.ChangeTimeManually)
                    task.ChangeTimeManually = false;

                // не будем запоминать время даже несинхронизированных заданчи пока пользователь сам его не выберет
                if (!task.ChangeTimeManually)
                {
                    // The task has a start deadline equal to the rental end converted to UTC.
                    // Setting AvaliabilityDateTime to null first has no effect that can be seen
                    // here, since it is overwritten straight away.
                    task.AvaliabilityDateTime = null;
                    task.ExistStartDeadline = true;
                    task.AvaliabilityDateTime = DateTimeTo.ToUniversalTime();
                }
                // The expected completion time is cleared even when the time was set by hand, so a
                // return task only ever keeps its availability time.
                task.ExpectedСompletionDateTime = null;

                DictInfo secondaryDict = XL.Base.Dictionaries.Config.GetTaskDictOnTheObjectCode(BaseObjectTypes.Vehicle);
                if (secondaryDict.CodeExists("auto_return"))
                    task.SecondaryDictValue = secondaryDict.GetValue("auto_return", true)?.StaticValue;
            }
        }
        #endregion
        
        /// <summary>
        /// An outgoing act is copied onto the delivery child, and an incoming act onto the return
        /// child. Any other act type goes straight to base.AcceptAct, which always runs last once
        /// no exception has been thrown.
        /// </summary>
        public override void AcceptAct([NotNull] XPActInfo act, [NotNull] IDbTransaction transaction, [NotNull] UserInfoProxy userInfo)
        {
            if (act == null) throw new ArgumentNullException(nameof(act));
            if (transaction == null) throw new ArgumentNullException(nameof(transaction));

            // One act factory saves every child act changed below.
            var actFactory = new XPActItemsFactory();
            switch (act.ActType)
            {
                case ActTypes.Outgoing:
                    // The delivery side is handled only while the parent still has a delivery
                    // address.
                    if (DeliveryAddressExists)
                    {
                        DeliveryContract deliveryToContract = GetDeliveryToContract(transaction);

                        if (deliveryToContract != null)
                        {
                            // The child takes part only if its in act is not yet saved, or is
                            // already linked to this very act, so accepting the same act again is
                            // not blocked.
                            if (deliveryToContract.InActInfo.State != ActStates.Saved || deliveryToContract.InActInfo.LinkedActId == act.ItemID)
                            {
                                // Simplified mode copies the parent act into each child act that
                                // is not yet saved, out act first and then in act, and accepts
                                // each one on the child.
                                if (Config.IsSimplifiedDeliveries)
                                {
                                    if (deliveryToContract.OutActInfo.State != ActStates.Saved)
                                    {
                                        // The child's out act receives the parent act's data, is
                                        // saved, and is then accepted by the child.
                                        var innerAct = deliveryToContract.GetOutnAct(transaction);
                                        innerAct.CopyActInfo(act);
                                        actFactory.Modify(innerAct, transaction);
                                        deliveryToContract.AcceptAct(innerAct, transaction, userInfo);
                                    }

                                    if (deliveryToContract.InActInfo.State != ActStates.Saved)
                                    {
                                        // The child's in act is filled from the same parent act,
                                        // so in simplified mode one parent act closes both sides
                                        // of the child.
                                        var outerAct = deliveryToContract.GetInAct(transaction);
                                        outerAct.CopyActInfo(act);
                                        actFactory.Modify(outerAct, transaction);
                                        deliveryToContract.AcceptAct(outerAct, transaction, userInfo);
                                    }
                                }
                                else
                                {
                                    // In full mode, an out act that is not yet saved means the
                                    // vehicle is leaving. The child is completed, its acts are
                                    // rebuilt, and the delivery task is cancelled (isCancelled
                                    // true).
                                    if (deliveryToContract.OutActInfo.State != ActStates.Saved)
                                    {
                                        // если акт уходит --> должен создаться приходной
                                        deliveryToContract.State = DogovorState.Completed;

                                        //создаем/обновляем акт (без сохранения)
                                        deliveryToContract.CreateOrUpdateActs(transaction);
                                        // The child is saved before the task update so the
                                        // completed state is stored in the same transaction.
                                        new DeliveryContractItemsFactory().Modify(deliveryToContract, transaction);

                                        var carItemsFactory = new VehicleItemsFactory();
                                        // The vehicle is loaded here so that UpdateBusinessTask
                                        // can change its task fields before it is saved.
                                        AutoInfo auto = carItemsFactory.GetById(AutoId, transaction);

                                        // обновляем задачу для ТС (при необходимости)
                                        UpdateBusinessTask(DeliveryAddressExists, "auto_delivery", auto, true, transaction);
                                        // The vehicle is saved right after the task update,
                                        // because UpdateBusinessTask only changes it in memory.
                                        carItemsFactory.Modify(auto, transaction);
                                    }
                                    else
                                    {
                                        // если это "приходной" - значит это на множественной доставке был пустой
                                        var innerAct = deliveryToContract.GetInAct(transaction);
                                        // Only the in act is filled from the parent act and
                                        // accepted; the out act is already saved.
                                        innerAct.CopyActInfo(act);
                                        actFactory.Modify(innerAct, transaction);
                                        deliveryToContract.AcceptAct(innerAct, transaction, userInfo);
                                    }
                                }
                            }
                        }
                        else
                        {
                            // if contract isn't loaded but exists in base - exception
                            if (CoreValues.ItemExists(DeliveryToContractId, 16L, transaction))
                                throw new Exception("не удалось загрузить договор доставки ТС");
                        }
                    }
                    // The return child is not touched when an outgoing act is accepted.
                    break;

                case ActTypes.Incoming:
                    // The return side is handled only while a return address exists.
                    if (ReturnAddressExists)
                    {
                        DeliveryContract deliveryFromContract = GetDeliveryFromContract(transaction);

                        if (deliveryFromContract != null)
                        {
                            // Simplified mode works as on the delivery side: each child act that
                            // is not yet saved gets the parent act's data and is accepted.
                            if (Config.IsSimplifiedDeliveries)
                            {
                                if (deliveryFromContract.OutActInfo.State != ActStates.Saved)
                                {
                                    var innerAct = deliveryFromContract.GetOutnAct(transaction);
                                    innerAct.CopyActInfo(act);
                                    actFactory.Modify(innerAct, transaction);
                                    deliveryFromContract.AcceptAct(innerAct, transaction, userInfo);
                                }

                                if (deliveryFromContract.InActInfo.State != ActStates.Saved)
                                {
                                    var outerAct = deliveryFromContract.GetInAct(transaction);
                                    outerAct.CopyActInfo(act);
                                    actFactory.Modify(outerAct, transaction);
                                    deliveryFromContract.AcceptAct(outerAct, transaction, userInfo);
                                }
                            }
                            else
                            {
                                // если договор доставки на исходящий акт, то принимаем исходящий акт, указанный на нем в качестве LinkedAct
                                if (deliveryFromContract.OutActInfo.State != ActStates.Saved || deliveryFromContract.OutActInfo.LinkedActId == act.ItemID)
                                {
                                    // In full mode, only the child's out act is filled and
                                    // accepted. This happens only if that act is not yet saved or
                                    // is linked to this act.
                                    var innerAct = deliveryFromContract.GetOutnAct(transaction);
                                    innerAct.CopyActInfo(act);
                                    actFactory.Modify(innerAct, transaction);
                                    deliveryFromContract.AcceptAct(innerAct, transaction, userInfo);

                                    // When the vehicle came back to a different branch, the child
                                    // and its in act are moved to that branch. Example: act
                                    // FilialId 5 against parent FilialId 3 gives the child and its
                                    // in act FilialId 5.
                                    if (act.FilialId != FilialId)
                                    {
                                        deliveryFromContract.FilialId = act.FilialId;
                                        new DeliveryContractItemsFactory().Modify(deliveryFromContract, transaction);

                                        // The in act is only moved to the new branch and saved; it
                                        // is not accepted here.
                                        var outerAct = deliveryFromContract.GetInAct(transaction);
                                        outerAct.FilialId = act.FilialId;
                                        actFactory.Modify(outerAct, transaction);
                                    }
                                }
                            }
                        }
                        else
                        {
                            // if contract isn't loaded but exists in base - exception
                            if (CoreValues.ItemExists(DeliveryFromContractId, 16L, transaction))
                                throw new Exception("не удалось загрузить договор доставки ТС");
                        }
                    }
                    // An incoming act leaves the delivery child alone.
                    break;
            }
            // The parent's own acceptance runs after its children are updated, inside the same
            // transaction.
            base.AcceptAct(act, transaction, userInfo);
        }

        /// <summary>
        /// The base cancel runs first, then the matching child's acts are cancelled. Update is
        /// called at the end, which runs FixDeliveries and FixAutoBusinessTasks again and throws if
        /// the save fails.
        /// </summary>
        public override void CancelActAndSave([NotNull] XPActInfo act, [NotNull] IDbTransaction transaction)
        {
            // The parent's act is cancelled before any child is changed, so a child error still
            // rolls back together with the parent's cancel if the transaction is aborted.
            base.CancelActAndSave(act, transaction);

            switch (act.ActType)
            {
                case ActTypes.Outgoing:
                    // если надо, то и доставку отменим
                    if (DeliveryAddressExists)
                    {
                        DeliveryContract deliveryToContract = GetDeliveryToContract(transaction);
                        // With no loadable child, a row that exists but did not load throws.
                        // Otherwise break leaves the switch, and the parent is still saved by
                        // Update below.
                        if (deliveryToContract == null)
                        {
                            // if contract isn't loaded but exists in base - exception
                            if (CoreValues.ItemExists(DeliveryToContractId, 16L, transaction))
                                throw new Exception("не удалось загрузить договор доставки ТС");
                            break;
                        }

                        if (Config.IsSimplifiedDeliveries)
                        {
                            // In simplified mode, the child is touched only when its in act is
                            // linked to the cancelled act. The in act is cleared first, and the
                            // out act is cleared only if it is linked too.
                            if (deliveryToContract.InActInfo.LinkedActId == act.ItemID)
                            {
                                XPActInfo outerAct = deliveryToContract.GetInAct(transaction);
                                // ClearAndSave runs before the child's CancelActAndSave, so the
                                // act is emptied before the child cancels it.
                                outerAct.ClearAndSave(transaction);
                                deliveryToContract.CancelActAndSave(outerAct, transaction);

                                if (deliveryToContract.OutActInfo.LinkedActId == act.ItemID)
                                {
                                    XPActInfo innerAct = deliveryToContract.GetOutnAct(transaction);
                                    innerAct.ClearAndSave(transaction);
                                    deliveryToContract.CancelActAndSave(innerAct, transaction);
                                }
                            }
                        }
                        else
                        {
                            // In full mode, a completed child is reopened to Saved, its acts are
                            // rebuilt and it is saved. The delivery task is then refreshed,
                            // cancelled only if the parent itself is Completed.
                            if (deliveryToContract.State == DogovorState.Completed)
                            {
                                deliveryToContract.State = DogovorState.Saved;

                                //создаем/обновляем акт (без сохранения)
                                deliveryToContract.CreateOrUpdateActs(transaction);
                                new DeliveryContractItemsFactory().Modify(deliveryToContract, transaction);

                                var carItemsFactory = new VehicleItemsFactory();
                                // The vehicle is loaded so the task refresh can write to it, and
                                // it is saved right after.
                                AutoInfo auto = carItemsFactory.GetById(AutoId, transaction);

                                UpdateBusinessTask(DeliveryAddressExists, "auto_delivery", auto, State == DogovorState.Completed, transaction);
                                carItemsFactory.Modify(auto, transaction);
                            }
                            else if (deliveryToContract.InActInfo.State == ActStates.Saved && deliveryToContract.InActInfo.LinkedActId == act.ItemID)
                            {
                                // отменяем приходной акт
                                // т.е. это договор на множественную доставку, значит есть и парный исходящий акт, так же иммущий id linked-акта,
                                // но его мы трогать не будем - ведь он не наш
                                // его отменят с другого договора
                                XPActInfo innerAct = deliveryToContract.GetInAct(transaction);
                                // Only the in act of a multiple-delivery child is cleared and
                                // cancelled; the child's state is not changed.
                                innerAct.ClearAndSave(transaction);
                                deliveryToContract.CancelActAndSave(innerAct, transaction);
                            }
                        }
                    }
                    // The return child is not touched when an outgoing act is cancelled.
                    break;

                case ActTypes.Incoming:
                    if (ReturnAddressExists)
                    {
                        DeliveryContract deliveryFromContract = GetDeliveryFromContract(transaction);
                        // The same missing-child rule as the delivery side. break skips the child
                        // but still lets Update run.
                        if (deliveryFromContract == null)
                        {
                            // if contract isn't loaded but exists in base - exception
                            if (CoreValues.ItemExists(DeliveryFromContractId, 16L, transaction))
                                throw new Exception("не удалось загрузить договор доставки ТС");
                            break;
                        }
                        if (Config.IsSimplifiedDeliveries)
                        {
                            // In simplified mode the return child is unwound in the same way: in
                            // act first, then the out act if it is linked to the cancelled act.
                            if (deliveryFromContract.InActInfo.LinkedActId == act.ItemID)
                            {
                                XPActInfo outerAct = deliveryFromContract.GetInAct(transaction);
                                outerAct.ClearAndSave(transaction);
                                deliveryFromContract.CancelActAndSave(outerAct, transaction);
                                if (deliveryFromContract.OutActInfo.LinkedActId == act.ItemID)
                                {
                                    XPActInfo innerAct = deliveryFromContract.GetOutnAct(transaction);
                                    innerAct.ClearAndSave(transaction);
                                    deliveryFromContract.CancelActAndSave(innerAct, transaction);
                                }
                            }
                        }
                        else
                        {
                            // если договор на забор ТС и он принял исходящий акт, указав при этом себя в качестве Linked Act,
                            // то отменяем исходящий акт
                            if (deliveryFromContract.OutActInfo.State == ActStates.Saved && deliveryFromContract.OutActInfo.LinkedActId == act.ItemID
                                && deliveryFromContract.InActInfo.State == ActStates.Default)
                            {
                                // In full mode, the out act is cancelled only if it is saved,
                                // linked to this act, and the child's in act is still in the
                                // Default state. A return that has already been received is kept.
                                XPActInfo innerAct = deliveryFromContract.GetOutnAct(transaction);
                                innerAct.ClearAndSave(transaction);
                                deliveryFromContract.CancelActAndSave(innerAct, transaction);
                            }
                        }
                    }
                    // An incoming act leaves the delivery child alone.
                    break;
            }

            // Update joins the caller's transaction and resyncs children and tasks. A false result
            // becomes an exception so the cancel is not kept half done.
            if (!Update(transaction))
                throw new SimpleErrorMessageException("ошибка сохранения договора");
        }
    }
}
