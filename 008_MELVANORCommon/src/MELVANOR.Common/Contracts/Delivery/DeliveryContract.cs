/*
 * Models a delivery or pickup contract for a car, stored as a BaseXPContract data item, together
 * with the factory that creates, loads and filters such contracts. DeliveryContract keeps its own
 * data (delivery type, deadline, parent contract and ordering client) as named item properties.
 * When an act is accepted or cancelled, it updates the business task that belongs to the parent
 * contract, found by GetLinkedTask, and then saves itself. The factory tags items with the
 * delivery base type and numbers new contracts. It also turns the view's filter dictionary into a
 * Query through RestoreCollectionFilter, GetContractsFilter and AppendSmartFilter.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Atis.Aquilon2.Core;
using XL.Base.Acts;
using XL.Base.BusinessTasks;
using XL.Base.Classes;
using XL.Base.Clients;
using XL.Base.Common.BaseObjects;
using XL.Base.Common.Core;
using XL.Base.Common.Utils.Exceptions;
using XL.Base.Common.Utils.String;
using XL.Base.Dogovors;
using XL.Base.Modules.DtoFactory;
using XL.Base.Users;
using XL.Base.UtilsContainer;
using XL.Base.WPF.Utils.Annotations;
using MELVANOR.Common.Acts;
using MELVANOR.Common.Contracts.Base;
using MELVANOR.Common.Contracts.Delivery.View;

namespace MELVANOR.Common.Contracts.Delivery
{
    /// <summary>
    /// Класс - договор доставки.
    /// </summary>
    public class DeliveryContract : BaseXPContract
    {

        #region Конструкторы

        /// <summary>
        /// Конструктор
        /// </summary>
        /// <param name="item">ссылка на объект магазина данных</param>
        public DeliveryContract( Item item ) : base( item )
        {
        }

        #endregion Конструкторы
        #region Публичные методы


        /// <summary>
        /// Обновляет базовый договор и выставляет в объекте данных базовый тип договора.
        /// </summary>
        /// <param name="tran">ссылка на транзакцию</param>
        /// <param name="operationLog">ссылка на журнал операций; может быть null</param>
        /// <returns>true - обновление прошло успешно</returns>
        public override bool Update( IDbTransaction tran = null, StringBuilder operationLog = null )
        {
            // Set on every call, before delegating, so the base-type property is part of what the
            // base Update persists; the base result is returned unchanged.
            this.DBItem.SetItemProperty( XPContractBaseTypeMnemonic, 3L );
            return base.Update( tran, operationLog );
        }

        /// <summary>
        /// Текст представления статуса договора.
        /// </summary>
        public override string StateString
        {
            get
            {
                // The label depends on both the contract state and DeliveryType;
                // ToBaseDeliveryViewRepresentation gives "Неизвестно" when the type is neither
                // DeliveryTo nor DeliveryFrom.
                return ProkatContractState.ToBaseDeliveryViewRepresentation( DeliveryType );
            }
        }

        #endregion Публичные методы
        /// <summary>
        /// Тип договора доставки.
        /// </summary>
        public DeliveryContractType DeliveryType
        {
            get
            {
                // The setter stores an int, but the getter reads it back through the long accessor
                // and casts it to the enum; the name must match the "DeliveryContractType" key
                // used in GetContractsFilter.
                return ( DeliveryContractType )GetLongPropertyValue( "DeliveryContractType" );
            }
            set
            {
                SetProperty( "DeliveryContractType", ( int )value );
            }
        }

        /// <summary>
        /// Ид договора, породившего договор доставки.
        /// </summary>
        public long ParentXPContractId
        {
            get
            {
                return GetLongPropertyValue( "ParentXPContractId" );
            }
            set
            {
                SetProperty( "ParentXPContractId", value );
            }
        }

        /// <summary>
        /// Порождающий договор.
        /// </summary>
        /// <param name="tran">Транзакция</param>
        /// <returns>Порождающий договор.</returns>
        public BaseXPContract GetParentXPContract(IDbTransaction tran)
        {
            // A non-positive id means no parent is linked, so null is returned without a database
            // call; otherwise a new factory loads the parent inside the given transaction.
            if (ParentXPContractId <= 0)
            {
                return null;
            }

            return new BaseXPContractItemsFactory().GetById(ParentXPContractId, tran);
        }

        /// <summary>
        /// Номер договора, породившего договор доставки.
        /// </summary>
        public string ParentXPContractTitle
        {
            get
            {
                return GetStringPropertyValue( "ParentXPContractTitle" );
            }
            set
            {
                SetProperty( "ParentXPContractTitle", value );
            }
        }

        /// <summary>
        /// Id заказчика
        /// </summary>
        public long ParentClientId
        {
            get
            {
                return GetLongPropertyValue( "ParentClientId" );
            }
            set
            {
                SetProperty( "ParentClientId", value );
            }
        }

        /// <summary>
        /// Заказчик
        /// </summary>
        /// <param name="tran">Транзакция</param>
        /// <returns>Заказчик</returns>
        public ClientInfo GetParentClient(IDbTransaction tran)
        {
            // Same rule as GetParentXPContract: an id of zero or less yields null without a
            // lookup. The factory is cast to DefaultCoreItemsFactory<ClientInfo> to reach that
            // type's GetById overload.
            if (ParentClientId <= 0) return null;
            var facClients = new ClientItemsFactory();
            return ((DefaultCoreItemsFactory<ClientInfo>)facClients).GetById(ParentClientId, tran);
        }

        /// <summary>
        /// ФИО клиента
        /// </summary>
        public string ParentClientName
        {
            get
            {
                // Stored value that AppendSmartFilter matches with LIKE, so free-text search finds
                // delivery contracts by the ordering client's name.
                return GetStringPropertyValue("ParentClientName");
            }
            set
            {
                SetProperty("ParentClientName", value);
            }
        }

        /// <summary>
        /// Требуемое время доставки или забора.
        /// </summary>
        /// <value>
        /// Требуемое время доставки или забора.
        /// </value>
        public DateTime DeadlineTime
        {
            get
            {
                // The key "deadlineTime" is the same one GetContractsFilter compares against the
                // date range, and OverdueTime measures lateness from this value.
                return GetDateTimePropertyValue( "deadlineTime" );
            }
            set
            {
                SetProperty( "deadlineTime", value );
            }
        }

        /// <summary>
        /// Указывает, что синхронизация договора доставки с родительским договором не требуется.
        /// </summary>
        public bool NotSynchonizeWithParent
        {
            get
            {
                return GetBoolPropertyValue("NotSynchonizeWithParent");
            }
            set
            {
                SetProperty("NotSynchonizeWithParent", value);
            }
        }

        /// <summary>
        /// Время просрочки выполнения договора
        /// </summary>
        public override TimeSpan OverdueTime
        {
            get
            {
                // A contract cancelled by the client is never reported as overdue.
                if (State == DogovorState.CanceledByClient)
                {
                    return TimeSpan.Zero;
                }

                // Positive means late, negative means early. Before the handover point, the
                // current time is compared with the deadline; after it, the recorded time is used
                // (DateTimeTo for DeliveryTo, DateTimeFrom for DeliveryFrom). The handover point
                // is below InWork for DeliveryTo and below Delivering for DeliveryFrom, which
                // relies on the numeric order of XPContractStates. Example: with a deadline of
                // 10:00, a waiting DeliveryTo at 11:30 gives +1:30; once in work with DateTimeTo
                // 09:45, it gives -0:15.
                switch (DeliveryType)
                {
                    case DeliveryContractType.DeliveryTo:
                        return
                            ProkatContractStateSt < XPContractStates.InWork
                            ? DateTime.Now - DeadlineTime
                            : DateTimeTo - DeadlineTime;
                    case DeliveryContractType.DeliveryFrom:
                        return
                            ProkatContractStateSt < XPContractStates.Delivering
                            ? DateTime.Now - DeadlineTime
                            : DateTimeFrom - DeadlineTime;
                    default:
                        // Any other delivery type is reported as not overdue.
                        return TimeSpan.Zero;
                }

            }
        }

        /// <summary>
        /// Задача на доставку/забор авто, привязанная к договору доставки.
        /// </summary>
        /// <param name="transaction">transaction</param>
        /// <returns>Задача доставки авто.</returns>
        public BusinessTask GetLinkedTask(IDbTransaction transaction)
        {
            // Tasks are looked up on the parent contract (ParentXPContractId), not on this
            // delivery contract's own id.
            var facTasks = new BusinessTaskItemsFactory();
            // Returns the first task whose type code is "auto_delivery" for DeliveryTo, or
            // "auto_return" for every other type. If none matches, null is returned, which
            // AcceptAct and CancelActAndSave turn into an error.
            var gotTask = facTasks.GetObjectsTasks(BaseObjectTypes.Contract, ParentXPContractId, null, false, transaction)
                .FirstOrDefault(t => t.TaskTypeCode == (this.DeliveryType == DeliveryContractType.DeliveryTo ? "auto_delivery" : "auto_return"));
            return gotTask;
        }

        /// <summary>
        /// Делает необходимые действия по принятию акта
        /// </summary>
        /// <param name="act">Акт</param>
        /// <param name="transaction">Транзакция</param>
        /// <param name="userInfo">Информация о пользователе</param>
        public override void AcceptAct([NotNull]XPActInfo act, [NotNull]IDbTransaction transaction, [NotNull]UserInfoProxy userInfo)
        {
            if (act == null)
            {
                throw new ArgumentNullException(nameof(act));
            }
            if (transaction == null)
            {
                throw new ArgumentNullException(nameof(transaction));
            }

            // Mileage is read once and written to BeginMilleage or EndMilleage, depending on the
            // act type.
            var mile = act.MilleageSt;

            var task = GetLinkedTask(transaction);
            if (task == null)
            {
                throw new SimpleErrorMessageException("ошибка загрузки задачи доставки");
            }

            // The act's author is loaded only when the act carries a positive user id; with no
            // author, the client fields below become zero and empty strings.
            var actUser = act.UserId > 0 ? UserItemsFactory.Instance.GetUser(act.UserId, transaction: transaction) : null;

            // An author must be tied to a client, because the client fields below are copied from
            // that link.
            if (actUser != null && actUser.GetLinkedClientId() <= 0)
            {
                throw new SimpleErrorMessageException("учетная запись пользователя, заполнившего акт, не имеет привязанного клиента");
            }

            // These three fields are overwritten on every accepted act, so the latest act's author
            // becomes the contract's client; a missing name or main phone becomes an empty string
            // rather than null.
            ClientId = actUser != null ? actUser.GetLinkedClientId() : 0;
            ClientFIO = (actUser != null ? actUser.GetLinkedClientName() : null) ?? "";
            MainClientPhone = (actUser != null ? actUser.GetPhones().MainPhone?.FormattedPhone : null) ?? "";

            // An executor that is already assigned is kept; only a task whose executor code is
            // zero or less takes the act's author, which may be null.
            if (task.ExecutorCode <= 0)
            {
                task.Executor = actUser;
            }

            switch (act.ActType)
            {
                // In branch: stores the act with its start mileage, filial and time, then raises
                // DateTimeTo so it never falls before the new DateTimeFrom.
                case ActTypes.In:
                    OutActInfo = act.JsonInfo;
                    BeginMilleage = mile;
                    FromFilialId = act.FilialId;
                    DateTimeFrom = act.ClientTime;
                    if (DateTimeTo < act.ClientTime)
                    {
                        DateTimeTo = act.ClientTime;
                        ContractDateTimeTo = act.ClientTime;
                    }
                    // If the other act is already accepted, its client time overrides DateTimeTo.
                    // Mileage is checked only when the property read through GetProperty(66L) is
                    // marked changed, comparing the stored in-act mileage with this act's mileage.
                    if (ActStates.Accept == InActInfo.State)
                    {
                        DateTimeTo = InActInfo.ClientTime;
                        ContractDateTimeTo = DateTimeTo;
                        if (GetProperty( 66L ).IsChanged && GetInAct(transaction).MilleageSt < act.MilleageSt)
                        {
                            throw new SimpleErrorMessageException("пробег в акте передачи не может быть больше пробега в акте приемки");
                        }
                    }
                    else
                    {
                        // Otherwise the task moves to Processing and is saved in the same
                        // transaction.
                        task.Status = BusinessTaskStatuses.Processing;
                        new BusinessTaskItemsFactory().ModifyOrAddTaskWithLinkedObject(task, transaction);
                    }
                    break;
                case ActTypes.Out:
                    // Out branch: requires an accepted OutActInfo whose client time is not after
                    // this act's time; either failure throws before this branch changes anything.
                    if (OutActInfo.State != ActStates.Accept)
                    {
                        throw new SimpleErrorMessageException("акт выдачи не заполнен");
                    }
                    if (OutActInfo.ClientTime > act.ClientTime)
                    {
                        throw new SimpleErrorMessageException("фактическое время акта выдачи не может быть больше фактического времени акта приемки");
                    }
                    FilialId = act.FilialId;
                    InActInfo = act.JsonInfo;
                    EndMilleage = mile;
                    DateTimeTo = act.ClientTime;
                    // This mileage check runs after the fields above are assigned, and only when
                    // the property read through GetProperty(67L) is marked changed. A throw here
                    // leaves those in-memory values set but skips the task update and the final
                    // save.
                    if (GetProperty( 67L ).IsChanged && GetOutnAct(transaction).MilleageSt > act.MilleageSt)
                    {
                        throw new SimpleErrorMessageException("пробег в акте приемки не может быть меньше пробега в акте передачи");
                    }

                    // Completing the task and moving the contract to InWork happen together;
                    // userInfo is read only in this branch.
                    task.Status = BusinessTaskStatuses.Completed;
                    task.CompletionDescription = "Авто доставлено";
                    task.CompletionStatus = BusinessTaskCompletionStatuses.Done;
                    new BusinessTaskItemsFactory().ModifyOrAddTaskWithLinkedObject(task, transaction);

                    State = DogovorState.InWork;
                    CloseContractUserId = userInfo.UserId;
                    break;
            }

            // For any other act type, only the client fields and the executor change before this
            // save. Update also re-stamps the base type, and a false result is raised as an
            // exception.
            if (!Update(transaction))
            {
                throw new SimpleErrorMessageException("ошибка обновления договора");
            }
        }

        /// <summary>
        /// Очищает акт договора и сохраняет в бд
        /// </summary>
        /// <param name="act">Акт</param>
        /// <param name="transaction">Транзакция</param>
        public override void CancelActAndSave([NotNull]XPActInfo act, [NotNull]IDbTransaction transaction)
        {
            if (act == null)
            {
                throw new ArgumentNullException(nameof(act));
            }
            if (transaction == null)
            {
                throw new ArgumentNullException(nameof(transaction));
            }

            // The linked task must exist before any branch runs, so a missing task aborts the
            // whole cancel.
            var task = GetLinkedTask(transaction);
            if (task == null)
            {
                throw new SimpleErrorMessageException("ошибка загрузки задачи доставки");
            }

            switch (act.ActType)
            {
                case ActTypes.In:
                    // An In act cannot be cleared while the other act is still accepted; this case
                    // throws a plain Exception rather than SimpleErrorMessageException.
                    if (InActInfo.State == ActStates.Accept)
                    {
                        throw new Exception("акт приемки не очищен");
                    }
                    // Clearing the In act puts the task back to Open with no executor, reversing
                    // the Processing status and the executor assignment made in AcceptAct.
                    task.Status = BusinessTaskStatuses.Open;
                    task.Executor = null;
                    new BusinessTaskItemsFactory().ModifyOrAddTaskWithLinkedObject(task, transaction);
                    break;
                case ActTypes.Out:
                    // Clearing the Out act reverts the completion that AcceptAct recorded on the
                    // task and moves the contract to Closing.
                    task.Status = BusinessTaskStatuses.Processing;
                    task.CompletionDescription = "";
                    task.CompletionStatus = BusinessTaskCompletionStatuses.Undefined;
                    new BusinessTaskItemsFactory().ModifyOrAddTaskWithLinkedObject(task, transaction);

                    State = DogovorState.Closing;
                    break;
            }

            // The base implementation runs last, after the task has been saved and State changed.
            base.CancelActAndSave(act, transaction);
        }

        /// <summary>
        /// Адрес в зависимости от типа договора
        /// </summary>
        public Address Address
        {
            get
            {
                // DeliveryTo maps to the delivery address; every other type, including an unknown
                // one, maps to the return address, for both reading and writing.
                return DeliveryType == DeliveryContractType.DeliveryTo ? DeliveryAddressValue : ReturnAddressValue;
            }
            set
            {
                if (DeliveryType == DeliveryContractType.DeliveryTo)
                {
                    DeliveryAddressValue = value;
                }
                else
                {
                    ReturnAddressValue = value;
                }
            }
        }
    }
    /// <summary>
    /// Фабрика договоров доставки.
    /// </summary>
    public class DeliveryContractItemsFactory : BaseXPContractItemsFactory
    {
        /// <summary>
        /// Создает объект фильтра.
        /// </summary>
        public override Query CreateNewFilter()
        {
            // Filters created here start restricted to contracts whose base type is
            // XPContractBaseTypes.Delivery.
            return base.CreateNewFilter().Condition(XPContractBaseTypeMnemonic, SearchSign.Equal, ( long )XPContractBaseTypes.Delivery);
        }

        protected override void PostAddItem(Item item, IDbTransaction transaction)
        {
            base.PostAddItem(item, transaction);
            // The base type is stamped after the base hook has run, so new items are tagged as
            // delivery contracts.
            item.SetItemProperty(XPContractBaseTypeMnemonic, (long)XPContractBaseTypes.Delivery);
        }

        /// <summary>
        /// Вызывается после добавления договора в базу.
        /// </summary>
        protected override void PostAdd( BaseDogovor item, [NotNull]IDbTransaction transaction )
        {
            if ( transaction == null )
            {
                throw new ArgumentNullException( nameof( transaction ) );
            }
            base.PostAdd( item, transaction );
            // Runs after the base hook. A null or empty number becomes "D-" plus BaseObjectId (id
            // 1542 gives "D-1542"), and Modify saves the item whether or not the number was
            // changed.
            if ( string.IsNullOrEmpty( item.StringNumber ) )
            {
                item.StringNumber = "D-" + item.BaseObjectId;
            }
            Modify( item, transaction );
        }

        public override BaseDogovor Create(Item item)
        {
            // Creation from an item goes through CreateItem, so this factory always builds
            // DeliveryContract instances.
            return CreateItem(item);
        }

        public DeliveryContract CreateItem(Item item)
        {
            return new DeliveryContract(item);
        }

        /// <summary>
        /// Создание договора доставки
        /// </summary>
        /// <param name="transaction">Транзакция</param>
        /// <returns>Договор доставки</returns>
        public new DeliveryContract Create(IDbTransaction transaction = null)
        {
            // Hard cast that relies on Create(Item) above; any other type would throw
            // InvalidCastException.
            return (DeliveryContract)base.Create(transaction);
        }

        /// <summary>
        /// Получение договора доставки по ID
        /// </summary>
        /// <param name="id">ID</param>
        /// <param name="transaction">Транзакция</param>
        /// <returns>Договор доставки</returns>
        public new DeliveryContract GetById(long id, IDbTransaction transaction = null)
        {
            // Soft cast: an id that loads as something other than DeliveryContract yields null
            // instead of an exception.
            return base.GetById(id, transaction) as DeliveryContract;
        }

        /// <summary>
        /// Получение договора доставки по ID
        /// </summary>
        /// <param name="id">ID</param>
        /// <param name="transaction">Транзакция</param>
        /// <param name="ct">Токен отмены</param>
        /// <returns>Договор доставки</returns>
        public new async Task<DeliveryContract> GetByIdAsync(long id, IDbTransaction transaction, CancellationToken ct)
        {
            return await base.GetByIdAsync(id, transaction, ct) as DeliveryContract;
        }

        /// <summary>
        /// Получение договоров доставки по фильтру
        /// </summary>
        /// <param name="filter">Фильтр</param>
        /// <param name="transaction">Транзакция</param>
        /// <returns>Договоры доставки по фильтру</returns>
        public new IEnumerable<DeliveryContract> GetByFilter(Query filter, IDbTransaction transaction = null)
        {
            // Results that are not DeliveryContract are skipped by OfType rather than causing a
            // failure; the async and GetAll variants below behave the same way.
            return base.GetByFilter(filter, transaction).OfType<DeliveryContract>();
        }

        /// <summary>
        /// Получение договоров доставки по фильтру
        /// </summary>
        /// <param name="filter">Фильтр</param>
        /// <param name="transaction">Транзакция</param>
        /// <param name="ct">Токен отмены</param>
        /// <returns>Договоры доставки по фильтру</returns>
        public new async Task<IEnumerable<DeliveryContract>> GetByFilterAsync(Query filter, IDbTransaction transaction, CancellationToken ct)
        {
            return (await base.GetByFilterAsync(filter, transaction, ct)).OfType<DeliveryContract>();
        }

        /// <summary>
        /// Получение всех договоров доставки
        /// </summary>
        /// <param name="transaction">Транзакция</param>
        /// <returns>Все договоры доставки</returns>
        public new IEnumerable<DeliveryContract> GetAll(IDbTransaction transaction = null)
        {
            return base.GetAll(transaction).OfType<DeliveryContract>();
        }

        /// <summary>
        /// Получение всех договоров доставки
        /// </summary>
        /// <param name="transaction">Транзакция</param>
        /// <param name="ct">Токен отмены</param>
        /// <returns>Все договоры доставки</returns>
        public new async Task<IEnumerable<DeliveryContract>> GetAllAsync(IDbTransaction transaction, CancellationToken ct)
        {
            return (await base.GetAllAsync(transaction, ct)).OfType<DeliveryContract>();
        }
        /// <summary>
        /// Восстанавливает фильтр для коллекции договоров из представления в объект фильтра.
        /// </summary>
        /// <param name="moduleId">Код модуля, для которого вызван метод</param>
        /// <param name="aviableUserFilials">Филиалы, доступные пользователю</param>
        /// <param name="currentUserFilial">Текущий филиал пользователя</param>
        /// <param name="aviableUserCompanies">Компании, доступные пользователю</param>
        /// <param name="currentUserId">Id текущего пользователя</param>
        /// <param name="currentUserRoles">Опознавательные коды ролей, к которым пользователь привязан</param>
        /// <param name="filter">Фильтр из представления</param>
        /// <param name="pageNumber">Номер страницы</param>
        /// <param name="pageSize">Размер страницы</param>
        /// <param name="sortProperty">Свойство для сортировки или null</param>
        /// <param name="orderDirection">Направление сортировки</param>
        /// <returns>объект фильтра для выборки договоров</returns>
        public override object RestoreCollectionFilter(
            string moduleId,
            List<long> aviableUserFilials,
            long currentUserFilial,
            List<long> aviableUserCompanies,
            long currentUserId,
            List<string> currentUserRoles,
            Dictionary<string, string> filter,
            int? pageNumber,
            int? pageSize,
            string sortProperty,
            SortModes orderDirection
            )
        {
            // Each criterion starts as null, meaning "not filtered", and is filled only when its
            // key is present in the dictionary.
            string stringPattern = null;
            XPContractStates? contractFilterState = null;
            DeliveryContractType? deliveryType = null;
            DateTime? deadlineFrom = null;
            DateTime? deadlineTo = null;
            List<string> flags = null;
            List<long> filialIds = null;
            long? deadlineFilter = null;
            long? lookValue = null;

            // Unknown keys are ignored. lookValue is shared by the two drop-down cases, and a
            // value that fails to parse leaves the matching criterion null.
            foreach (string key in filter.Keys)
            {
                var value = filter[key];
                switch (key)
                {
                    case "txtSmartFilter":
                        stringPattern = value;
                        break;
                    case "ddlContractsStateFilter":
                        lookValue = DtoUtils.RestoreLongValue(value);
                        if (lookValue == null)
                        {
                            break;
                        }
                        contractFilterState = (XPContractStates?)lookValue.Value;
                        break;
                    case "ddlDeliveryType":
                        lookValue = DtoUtils.RestoreLongValue(value);
                        if (lookValue == null)
                        {
                            break;
                        }
                        deliveryType = (DeliveryContractType?)lookValue.Value;
                        break;
                    case "ddlDeadlineFilter":
                        deadlineFilter = DtoUtils.RestoreLongValue(value);
                        break;
                    case "dateDeadlineFrom":
                        deadlineFrom = DtoUtils.RestoreDate(value);
                        break;
                    case "dateDeadlineTo":
                        deadlineTo = DtoUtils.RestoreDate(value);
                        break;
                    case "ddlFilials":
                        // The filial selection is resolved by DtoUtils against the user's
                        // available filials and current filial.
                        filialIds = DtoUtils.RestoreFilials(value, aviableUserFilials, currentUserFilial);
                        break;
                    case "ddlFlags":
                        flags = DtoUtils.RestoreFlags(value);
                        break;
                }
            }

            // A ddlDeadlineFilter preset replaces any explicit dates: 1 is yesterday midnight to
            // today midnight, 2 is today to tomorrow, 3 is tomorrow to the day after. Bounds are
            // compared inclusively later, so each range also includes the midnight at its end.
            switch (deadlineFilter)
            {
                case 1:
                    deadlineFrom = DateTime.Now.AddDays(-1).Date;
                    deadlineTo = DateTime.Now.Date;

                    break;
                case 2:
                    deadlineFrom = DateTime.Now.Date;
                    deadlineTo = DateTime.Now.AddDays(1).Date;
                    break;
                case 3:
                    deadlineFrom = DateTime.Now.AddDays(1).Date;
                    deadlineTo = DateTime.Now.AddDays(2).Date;
                    break;
                default:
                    // Explicit dates are widened to whole days: the start drops its time part and
                    // the end moves to the next midnight. Choosing day D for both bounds therefore
                    // covers D 00:00 through D+1 00:00.
                    deadlineFrom = deadlineFrom?.Date;
                    deadlineTo = deadlineTo == null ? null : ( DateTime? )deadlineTo.Value.Date.AddDays(1);
                    break;
            }

            return GetContractsFilter( contractFilterState, deliveryType, deadlineFrom, deadlineTo, stringPattern, flags, filialIds );
        }

        /// <summary>
        /// Создает фильтр для договоров доставки.
        /// </summary>
        /// <param name="contractFilterState">Состояние договора.</param>
        /// <param name="deliveryType">Тип договора доставки.</param>
        /// <param name="deadlineFrom">Плановое время доставки, после наступления которого доставляется авто.</param>
        /// <param name="deadlineTo">Плановое время доставки, до наступления которого доставляется авто.</param>
        /// <param name="stringPattern">Шаблон начала строки для фильтра.</param>
        /// <param name="flags">Список флагов договора.</param>
        /// <param name="filialIds">коды филиалов доступных для пользователя</param>
        /// <returns>Фильтр для договоров доставки.</returns>
        public Query GetContractsFilter(
            XPContractStates? contractFilterState,
            DeliveryContractType? deliveryType,
            DateTime? deadlineFrom, DateTime? deadlineTo, string stringPattern, List<string> flags,
            List<long> filialIds
            )
        {
            // Starts from the base filter plus a fixed NotEqual condition on property 48L; each
            // non-null argument below adds one more AND condition.
            var dogFilter = ((DefaultCoreItemsFactory<BaseDogovor>)this).CreateNewFilter()
                .Condition(48L, SearchSign.NotEqual, -3L);

            if (deliveryType != null)
            {
                dogFilter.Condition("DeliveryContractType", deliveryType.Value);
            }

            if (contractFilterState != null)
            {
                dogFilter.Condition("contractCustomState", ( long )contractFilterState.Value);
            }

            if (deadlineFrom != null)
            {
                // Both deadline bounds are inclusive (GreatEqual and LessEqual) on the same
                // "deadlineTime" value that DeadlineTime reads.
                dogFilter.Condition("deadlineTime", SearchSign.GreatEqual, deadlineFrom.Value);
            }

            if (deadlineTo != null)
            {
                dogFilter.Condition("deadlineTime", SearchSign.LessEqual, deadlineTo.Value);
            }

            dogFilter = AppendSmartFilter(dogFilter, stringPattern);

            // An empty list adds nothing. A single empty string means "no flags" and matches a
            // dogFlags value that is empty or "[]". Otherwise each flag becomes a LIKE on the
            // serialized text (flag 7 gives %TemplateId":7,%), the patterns are ORed, and the
            // group is ANDed onto the main filter.
            if (flags != null && flags.Count > 0)
            {
                var flagsFilter = CreateNewEmptyFilter();
                if (flags.Count == 1 && string.IsNullOrEmpty(flags[0]))
                {
                    flagsFilter
                        .Or()
                        .Condition("dogFlags", SearchSign.Equal, "")
                        .Condition("dogFlags", SearchSign.Equal, "[]");
                }
                else
                {
                    foreach (var flag in flags)
                    {
                        flagsFilter.Or().Condition("dogFlags", SearchSign.Like, "%TemplateId\":" + flag + ",%");
                    }
                }
                dogFilter.And(flagsFilter);
            }

            // Filials form their own OR group, so a contract in any listed filial passes; a null
            // or empty list applies no filial restriction.
            if (filialIds != null && filialIds.Any())
            {
                var filterFilial = CreateNewEmptyFilter();
                foreach (var fitId in filialIds)
                {
                    filterFilial = filterFilial.Or().Condition(52L, fitId);
                }
                dogFilter = dogFilter.And(filterFilial);
            }

            return dogFilter;
        }

        /// <summary>
        /// Добавляет к фильтру текст для поиска
        /// </summary>
        /// <param name="filter">Фильтр</param>
        /// <param name="smartFilter">Текст</param>
        /// <returns>Фильтр</returns>
        private Query AppendSmartFilter( Query filter, string smartFilter )
        {
            // A null filter throws; a null or empty pattern returns the filter unchanged.
            if (filter == null)
            {
                throw new ArgumentNullException(nameof(filter));
            }

            if (string.IsNullOrEmpty(smartFilter))
            {
                return filter;
            }

            // Any one match is enough. Client full name, contract number and parent client name
            // are matched by the LIKE pattern from ToBothLikeString, and property 133L by exact
            // equality with the raw text. The group is then ANDed onto the given filter.
            Query smartFilterQuery = CreateNewEmptyFilter().Or();
            smartFilterQuery = smartFilterQuery.Condition( "fullClientFIO", SearchSign.Like, smartFilter.ToBothLikeString() );
            smartFilterQuery = smartFilterQuery.Condition( DogItemProps.FieldNumber, SearchSign.Like, smartFilter.ToBothLikeString() );
            smartFilterQuery = smartFilterQuery.Condition( 133L, SearchSign.Equal, smartFilter );
            smartFilterQuery = smartFilterQuery.Condition( "ParentClientName", SearchSign.Like, smartFilter.ToBothLikeString() );

            return filter.And( smartFilterQuery );
        }
    }
}
