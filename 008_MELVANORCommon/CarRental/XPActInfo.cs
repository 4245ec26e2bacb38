// Акт осмотра авто (приём, выдача, подготовка): поля акта хранятся в элементе платформы.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data;
using Atis.Aquilon2.Core;
using Newtonsoft.Json;
using XL.Base.Acts;
using XL.Base.Classes;
using MELVANOR.Common.Contracts.Base;

namespace MELVANOR.Common.Acts
{
    /// <summary>
    /// Inspection act stored as a platform item: most properties go through the base Get/Set on
    /// that item, while FieldGroups, PrepareSteps, ESigns and Images are ordinary in-memory
    /// properties.
    /// </summary>
    public class XPActInfo : ActInfo
    {
        public const string AutoIdPropertyName = "AutoId";
        public const string ClientTimePropertyName = "ClientTime";

        /// <summary>
        /// A new act starts from an empty item of the acts table.
        /// </summary>
        public XPActInfo() : base(new Item(ActItemsFactory.TableIdConst)) { }
        public XPActInfo(Item item) : base(item) { }

        public ActTypes ActType { get => Get<ActTypes>(); set => Set(value); }
        public ActStates ActState { get => Get<ActStates>(); set => Set(value); }
        public ActSignState ActSignState { get => Get<ActSignState>(); set => Set(value); }
        public XPContractBaseTypes СontractCustomType { get => Get<XPContractBaseTypes>(); set => Set(value); }
        public long AutoId { get => Get<long>(); set => Set(value); }
        public string AutoTitle { get => Get<string>(); set => Set(value); }
        public long ContractId { get => Get<long>(); set => Set(value); }
        public string ContractNumber { get => Get<string>(); set => Set(value); }
        public long ClientId { get => Get<long>(); set => Set(value); }
        public string ClientFio { get => Get<string>(); set => Set(value); }
        public long FilialId { get => Get<long>(); set => Set(value); }
        /// <summary>
        /// Looked up from the branch buffer by FilialId on every read; nothing is cached here.
        /// </summary>
        public XL.Base.Filials.Filial Filial => XL.Base.Filials.FilialsFactory.GetFilialByIdFromBuffer(FilialId);
        public long UserId { get => Get<long>(); set => Set(value); }
        public string UserName { get => Get<string>(); set => Set(value); }
        public long AdministrativeUserId { get => Get<long>(); set => Set(value); }
        public string AdministrativeUserName { get => Get<string>(); set => Set(value); }
        public DateTime PlannedTime { get => Get<DateTime>(); set => Set(value); }
        public DateTime FinishedTime { get => Get<DateTime>(); set => Set(value); }
        public long LinkedActId { get => Get<long>(); set => Set(value); }
        public long MilleageSt { get => Get<long>(); set => Set(value); }
        public long FuelCountSt { get => Get<long>(); set => Set(value); }
        public bool HasNewDamages { get => Get<bool>(); set => Set(value); }
        public bool SetRepairState { get => Get<bool>(); set => Set(value); }
        public bool IsChangedMileageFuelEtcInDraft { get => Get<bool>(); set => Set(value); }
        public AutoCleanStatus BodyStatus { get => Get<AutoCleanStatus>(); set => Set(value); }
        public AutoCleanStatus SalonStatus { get => Get<AutoCleanStatus>(); set => Set(value); }
        public AutoCleanStatus TruncStatus { get => Get<AutoCleanStatus>(); set => Set(value); }
        /// <summary>
        /// These four are plain auto-properties and not part of DBItem, so Serialize does not
        /// include them, and PrepareSteps reaches the item only through PrepareStepsUpdate.
        /// </summary>
        public List<BD.Fields.FieldGroup> FieldGroups { get; set; } = new List<BD.Fields.FieldGroup>();
        public XL.Base.Requests.SalesSteps PrepareSteps { get; set; } = new XL.Base.Requests.SalesSteps();
        public List<ESign> ESigns { get; set; } = new List<ESign>();
        public XL.Images.Dom.XImagesContainer Images { get; set; } = new XL.Images.Dom.XImagesContainer();

        // Краткие данные акта, которые договор хранит у себя.
        public XPActJsonInfo JsonInfo => new XPActJsonInfo
        {
            ObjectId = ItemID, UserId = UserId, UserName = UserName, AdministrativeUserId = AdministrativeUserId, AdministrativeUserName = AdministrativeUserName,
            FinishedTime = FinishedTime, ClientTime = ClientTime, State = ActState, LinkedActId = LinkedActId, XPContractType = СontractCustomType, ActType = ActType
        };

        /// <summary>
        /// Writes every aliased item property as alias to value, so the JSON mirrors what is stored
        /// on the item.
        /// </summary>
        public string Serialize(JsonSerializerSettings settings) => JsonConvert.SerializeObject(DBItem.AliasProperties.ToDictionary(p => p.Alias, p => p.Value), settings);

        /// <summary>
        /// True when either mileage or fuel is reported changed on the item: only fuel edited gives
        /// true, neither gives false. The flag is recomputed only when this method is called.
        /// </summary>
        public void SetFlagIsChangedMileageFuelEtcInDraft() => IsChangedMileageFuelEtcInDraft = GetProperty("MilleageSt").IsChanged || GetProperty("FuelCountSt").IsChanged;

        /// <summary>
        /// Call after changing PrepareSteps; the object is serialized into the item's
        /// "PrepareSteps" property, and until then the edit is not on the item.
        /// </summary>
        public void PrepareStepsUpdate() => SetProperty("PrepareSteps", JsonConvert.SerializeObject(PrepareSteps));

        /// <summary>
        /// Derives the sign state from the list: two signatures give ClientDigitized, an empty list
        /// gives NotSigned. Call it after ESigns changes.
        /// </summary>
        public void SetESign() => ActSignState = ESigns.Count > 0 ? ActSignState.ClientDigitized : ActSignState.NotSigned;

        // Переносит результаты осмотра из другого акта.
        public void CopyActInfo(XPActInfo other)
        {
            // Only inspection results are copied; identifiers, contract, client, user and
            // signatures keep their current values.
            MilleageSt = other.MilleageSt; FuelCountSt = other.FuelCountSt; HasNewDamages = other.HasNewDamages;
            BodyStatus = other.BodyStatus; SalonStatus = other.SalonStatus; TruncStatus = other.TruncStatus;
            ClientTime = other.ClientTime; FinishedTime = other.FinishedTime; ActState = other.ActState;
            // Assigned by reference, so both acts then share the same FieldGroups list and Images
            // object, and later edits on one show on the other.
            FieldGroups = other.FieldGroups; Images = other.Images;
        }

        // Очищает результаты осмотра и сохраняет акт.
        public void ClearAndSave(IDbTransaction transaction)
        {
            // Dates reset to the platform minimum date rather than default(DateTime).
            MilleageSt = 0; FuelCountSt = 0; HasNewDamages = false; FinishedTime = A2.Libs.DateTime2.MinSystemDate; ClientTime = A2.Libs.DateTime2.MinSystemDate;
            BodyStatus = AutoCleanStatus.None; SalonStatus = AutoCleanStatus.None; TruncStatus = AutoCleanStatus.None;
            // Images becomes null here, unlike a new act, where it starts as an empty container.
            ActState = ActStates.EmptyActState; FieldGroups = new List<BD.Fields.FieldGroup>(); Images = null;
            // Saves within the caller's transaction; a false result from Update becomes an
            // exception, which leaves commit or rollback to the caller.
            if (!Update(transaction)) throw new Exception("ошибка сохранения акта осмотра");
        }
    }
}
