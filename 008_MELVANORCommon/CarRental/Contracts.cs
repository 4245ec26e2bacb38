// Недостающие части договоров аренды: имена полей договора и авто, договор ремонта и его фабрика, представления состояний.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data;
using Atis.Aquilon2.Core;
using XL.Base.Dogovors;
using MELVANOR.Common.Contracts.Base;

namespace MELVANOR.Common.Contracts
{
    // Имена полей договора в элементе платформы.
    public static class XPContractFields
    {
        /// <summary>
        /// Values are the property keys in the platform item and don't always match the constant
        /// name: ManagerId is "Kod_Menedzhera" and Flags is "dogFlags", so callers should refer to
        /// the constant rather than guess the key from the name.
        /// </summary>
        public const string ContractCustomState = "contractCustomState", DateTimeFrom = "DateTimeFrom", DateTimeTo = "DateTimeTo", ClientId = "ClientId",
            FullClientFIO = "fullClientFIO", ClientCardNumber = "ClientCardNumber", ClientCategory = "ClientCategory", ClientLegalStatus = "ClientLegalStatus",
            ClientLoyaltyStatus = "ClientLoyaltyStatus", AutoId = "autoId", AutoClassCode = "AutoClassCode", CarBrand = "CarBrand", FromFilialId = "FromFilialId",
            ContractMethodOfUse = "ContractMethodOfUse", ExpectedClientAction = "ExpectedClientAction", AppliedPromoCode = "AppliedPromoCode", ESignJson = "ESignJson",
            Description = "Description", Flags = "dogFlags", TotalBalanceSumSt = "TotalBalanceSumSt", ManagerId = "Kod_Menedzhera", ClosedDogovorManager = "closedDogovorManager",
            BrokerId = "BrokerId", ParentXPContractId = "ParentXPContractId", requestId = "requestId";
    }

    // Имена полей договора, по которым ищут и фильтруют.
    public static class XPContractItemFields
    {
        /// <summary>
        /// FlagCodes and FromFilialId carry the same key strings as in XPContractFields, and
        /// RepairReasons and RepairTypeName match the keys RepairmentContract reads, so repair
        /// fields can be used in filters.
        /// </summary>
        public const string XPContractBaseType = "XPContractBaseType", FromFilialId = "FromFilialId", FlagCodes = "dogFlags", BusinessTasksInfo = "BusinessTasksInfo",
            SingleContractNumber = "SingleContractNumber", Annotation = "Annotation", CustomCode1 = "CustomCode1", CustomCode2 = "CustomCode2",
            CustomAttribute1 = "CustomAttribute1", CustomAttribute2 = "CustomAttribute2", CustomAttribute3 = "CustomAttribute3", CustomAttribute4 = "CustomAttribute4",
            CustomAttribute5 = "CustomAttribute5", CustomAttribute6 = "CustomAttribute6", CustomAttribute7 = "CustomAttribute7", CustomAttribute8 = "CustomAttribute8",
            CustomAttribute9 = "CustomAttribute9", CustomAttribute10 = "CustomAttribute10", RepairReasons = "RepairReasons", RepairTypeName = "RepairTypeName";
    }

    // Имена полей авто с данными текущего договора.
    public static class XPCarInfoFields
    {
        /// <summary>
        /// CurrentDayPriceForCurrentConract maps to the shorter key "CurrentDayPrice".
        /// </summary>
        public const string CurrentDogovorId = "CurrentDogovorId", CurrentClientId = "CurrentClientId", ClientFioSt = "ClientFioSt", ClientPhoneSt = "ClientPhoneSt",
            ClientBalanceSt = "ClientBalanceSt", ContractNumberSt = "ContractNumberSt", CurrentContractFromTime = "CurrentContractFromTime", CurrentContractToTime = "CurrentContractToTime",
            CurrentContractType = "CurrentContractType", CurrentDayPriceForCurrentConract = "CurrentDayPrice", ExpectedClientAction = "ExpectedClientAction",
            FinesGBDDBalanceSt = "FinesGBDDBalanceSt", LastClosedContractId = "LastClosedContractId";
    }
}

namespace MELVANOR.Common.Contracts.Dogovors
{
    // Договор, по которому авто принадлежит компании (лизинг, аренда у собственника).
    public class SimpleContract
    {
        /// <summary>
        /// Defaults to an empty string, so Number is not null on a new instance.
        /// </summary>
        public string Number { get; set; } = "";
        /// <summary>
        /// Serializes the whole object with Newtonsoft.Json using the caller's settings.
        /// </summary>
        public string Serialize(Newtonsoft.Json.JsonSerializerSettings settings) => Newtonsoft.Json.JsonConvert.SerializeObject(this, settings);
    }
}

namespace MELVANOR.Common.Contracts.ProkatContract
{
    public enum CustomContractState
    {
        Reserved = XPContractStates.Reserve
    }
}

namespace MELVANOR.Common.Contracts.Rent
{
    public class ContractsClient { }
}

namespace MELVANOR.Common.Contracts.Rent.View
{
    public static class RentContractExtensions
    {
        /// <summary>
        /// Base state-to-text table for rent contracts; the movement and repair mappings fall back
        /// to it for every state they don't override.
        /// </summary>
        public static string ToBaseViewRentRepresentation(this XPContractStates state)
        {
            switch (state)
            {
                case XPContractStates.None: return "Не определено";
                case XPContractStates.ErrorState: return "Ошибка";
                case XPContractStates.Reserve: return "Резерв";
                case XPContractStates.ReadyToClient: return "Подписан";
                case XPContractStates.CanceledClient: return "Отменен до выдачи";
                case XPContractStates.TransferToClient: return "Выдан";
                case XPContractStates.InspectionFromClient: return "Принят";
                case XPContractStates.ReturnedFromClient: return "Возвращен";
                case XPContractStates.Closed: return "Закрыт";
                case XPContractStates.Terminated: return "Перезаключен";
                // Any state not listed falls back to the enum member name, so a new state shows
                // its identifier instead of failing.
                default: return state.ToString();
            }
        }
    }
}

namespace MELVANOR.Common.Contracts.VehicleMovement.View
{
    public static class VehicleMovementContractExtensions
    {
        /// <summary>
        /// Overrides only the four states whose meaning differs for vehicle movement;
        /// ReadyToClient, for example, isn't listed here and yields the rent text.
        /// </summary>
        public static string ToBaseMovementViewRepresentation(this XPContractStates state)
        {
            switch (state)
            {
                case XPContractStates.Reserve: return "Запланировано";
                case XPContractStates.TransferToClient: return "В пути";
                case XPContractStates.ReturnedFromClient: return "Доставлено";
                case XPContractStates.Closed: return "Закрыто";
                default: return Rent.View.RentContractExtensions.ToBaseViewRentRepresentation(state);
            }
        }
    }
}

namespace MELVANOR.Common.Contracts.Repairment
{
    // Договор ремонта авто: работы, запчасти, счёт и заказ-наряд.
    public class RepairmentContract : BaseXPContract
    {
        /// <summary>
        /// All properties below read and write the wrapped platform item by string key, so the key
        /// spelling, not the property name, decides which stored field is used.
        /// </summary>
        public RepairmentContract(Item item) : base(item) { }

        public string RepairTypeCode { get => GetStringPropertyValue("RepairTypeCode"); set => SetProperty("RepairTypeCode", value); }
        public string RepairTypeName { get => GetStringPropertyValue("RepairTypeName"); set => SetProperty("RepairTypeName", value); }
        public string RepairReasons { get => GetStringPropertyValue("RepairReasons"); set => SetProperty("RepairReasons", value); }
        public string WorkDescription { get => GetStringPropertyValue("WorkDescription"); set => SetProperty("WorkDescription", value); }
        public decimal WorkSum { get => GetDecimalPropertyValue("WorkSum"); set => SetProperty("WorkSum", value); }
        public string CarPartsDescription { get => GetStringPropertyValue("CarPartsDescription"); set => SetProperty("CarPartsDescription", value); }
        public decimal CarPartsSum { get => GetDecimalPropertyValue("CarPartsSum"); set => SetProperty("CarPartsSum", value); }
        /// <summary>
        /// Computed on each read and not stored: WorkSum 1500 plus CarPartsSum 2500 gives 4000, and
        /// setting either part changes it.
        /// </summary>
        public decimal TotalRepaimentSum => WorkSum + CarPartsSum;
        public string RepaimentInvoceNumber { get => GetStringPropertyValue("RepaimentInvoceNumber"); set => SetProperty("RepaimentInvoceNumber", value); }
        public DateTime RepaimentInvoceDate { get => GetDateTimePropertyValue("RepaimentInvoceDate"); set => SetProperty("RepaimentInvoceDate", value); }
        public DateTime RepaimentInvoceAccountDate { get => GetDateTimePropertyValue("RepaimentInvoceAccountDate"); set => SetProperty("RepaimentInvoceAccountDate", value); }
        public DateTime RepaimentPaymentDate { get => GetDateTimePropertyValue("RepaimentPaymentDate"); set => SetProperty("RepaimentPaymentDate", value); }
        public string RepaimentOrderNumber { get => GetStringPropertyValue("RepaimentOrderNumber"); set => SetProperty("RepaimentOrderNumber", value); }

        /// <summary>
        /// The displayed state uses the repair wording, so TransferToClient shows the repair text
        /// instead of the rent one.
        /// </summary>
        public override string StateString => View.RepairmentContractExtensions.ToBaseRepairViewRepresentation(ProkatContractState);
    }

    /// <summary>
    /// Factory that limits queries and new items to repair contracts and wraps loaded items in
    /// RepairmentContract.
    /// </summary>
    public class RepairmentContractItemsFactory : BaseXPContractItemsFactory
    {
        /// <summary>
        /// Every filter from this factory adds base type equal to Repairment, compared as long, so
        /// lists built with it contain only repair contracts.
        /// </summary>
        public override Query CreateNewFilter() => base.CreateNewFilter().Condition(XPContractBaseTypeMnemonic, SearchSign.Equal, (long)XPContractBaseTypes.Repairment);

        protected override void PostAddItem(Item item, IDbTransaction transaction)
        {
            // Base post-add processing runs first; the type is then stamped as Repairment on the
            // new item so the filter above will find it.
            base.PostAddItem(item, transaction);
            item.SetItemProperty(XPContractBaseTypeMnemonic, (long)XPContractBaseTypes.Repairment);
        }

        /// <summary>
        /// Wraps each item obtained through this factory as a RepairmentContract, so StateString
        /// and the repair properties are available on it.
        /// </summary>
        public override BaseDogovor Create(Item item) => new RepairmentContract(item);
    }
}

namespace MELVANOR.Common.Contracts.Repairment.View
{
    public static class RepairmentContractExtensions
    {
        /// <summary>
        /// Repair-specific texts cover ReadyToClient, TransferToClient, ReturnedFromClient and
        /// Closed; any other state, such as Reserve, takes the rent text, and states unknown there
        /// end as the enum name.
        /// </summary>
        public static string ToBaseRepairViewRepresentation(this XPContractStates state)
        {
            switch (state)
            {
                case XPContractStates.ReadyToClient: return "Ожидает ремонта";
                case XPContractStates.TransferToClient: return "В ремонте";
                case XPContractStates.ReturnedFromClient: return "Отремонтирован";
                case XPContractStates.Closed: return "Закрыт";
                default: return Rent.View.RentContractExtensions.ToBaseViewRentRepresentation(state);
            }
        }
    }
}
