using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using XL.Base.Classes;
using XL.Base.Contracts;
using XL.Base.Dogovors;
using XL.Base.WebHelpers.IntegrationApi.JsonRpc.V0.Dto;
using MELVANOR.Common.Contracts.Base;

namespace MELVANOR.Common.IntegrationApi.V0.Dto
{
    /// <summary>
    /// ДТО договоров
    /// </summary>
    public class ContractDto
    {
        /// <summary>
        /// Идентификатор договора
        /// </summary>
        [JsonProperty("ID")]
        public long ID { get; set; }
        /// <summary>
        /// Дата время начала контракта
        /// </summary>
        [JsonProperty("DateFrom")]
        public DateTime DateFrom { get; set; }
        /// <summary>
        /// Дата время окончания контракта
        /// </summary>
        [JsonProperty("DateTo")]
        public DateTime DateTo { get; set; }
        /// <summary>
        /// Дата время начала контракта МСК
        /// </summary>
        [JsonProperty("DateFromMSK")]
        public DateTime DateFromMSK { get; set; }
        /// <summary>
        /// Дата время окончания контракта МСК
        /// </summary>
        [JsonProperty("DateToMSK")]
        public DateTime DateToMSK { get; set; }
        #region Связанные сущности
         
        /// <summary>
        /// Название автомобиля
        /// </summary>
        [JsonProperty("Vehicle")]
        public string Vehicle { get; set; }

        /// <summary>
        /// Идентификатор автомобиля
        /// </summary>
        [JsonProperty("VehicleId")]
        public long VehicleId { get; set; }

        /// <summary>
        /// Территория
        /// </summary>
        [JsonProperty("AllowedLocation")]
        public string AllowedLocation { get; set; }


        /// <summary>
        /// Delivery point of the contract. ToDto fills it through a null-conditional call, so it is
        /// null whenever the source contract has no delivery address value, and readers must check
        /// before using it. Unlike the attributed members around it, it has no JsonProperty name.
        /// Newtonsoft.Json therefore writes it under the property name itself, and renaming the
        /// property changes the JSON field. Lon and Lat inside are strings that default to an empty
        /// string, not numbers.
        /// </summary>
        public AddressDto DeliveryAddress { get; set; }

        /// <summary>
        /// Return point, mapped the same way as DeliveryAddress: null when the source contract has
        /// no return address value, and named in JSON by the property name alone. The two addresses
        /// are filled independently, so one being set says nothing about the other.
        /// </summary>
        public AddressDto ReturnAddress { get; set; }

        #endregion
        #region Номера договора, статус договора
        /// <summary>
        /// Номер договора строковой представление
        /// </summary>
        [JsonProperty("ContractNumber")]
        public string ContractNumber { get; set; }
        /// <summary>
        /// Актуальное состояние (при отправке необходимо скорректировать статус договора на значения актуальные для него)
        /// </summary>
        [JsonProperty("ContractState")]
        public DogovorState ContractState { get; set; }
        /// <summary>
        /// Актуальное состояние (при отправке необходимо скорректировать статус договора на значения актуальные для него)
        /// </summary>
        [JsonProperty("CustomContractState")]
        public long CustomContractState { get; set; }
        
        /// <summary>
        /// Тип договора
        /// </summary>
        [JsonProperty("ContractType")]
        public long ContractType { get; set; }

        #endregion

        #region Баланс договора
        /// <summary>
        /// Открытая инфо
        /// </summary>
        [JsonProperty("OpenedInfo")]
        public OpenedInfoDto OpenedInfo { get; set; }
        /// <summary>
        /// Последняя открытая инфо
        /// </summary>
        [JsonProperty("LastOpenedInfo")]
        public OpenedInfoDto LastOpenedInfo { get; set; }

        /// <summary>
        /// Данные по автомибилю
        /// </summary>
        [JsonProperty("Auto")]
        public MELVANOR.Common.IntegrationApi.V500.Dto.AutoDto Auto { get; set; }
        /// <summary>
        /// Общая сумма текущего баланса
        /// </summary>
        [JsonProperty("TotalBalanceSum")]
        public decimal TotalBalanceSum { get; set; }
        /// <summary>
        /// Начисление ГИБДД
        /// </summary>
        [JsonProperty("FinesGBDDBalance")]
        public decimal FinesGBDDBalance { get; set; }
        /// <summary>
        /// Депозит
        /// </summary>
        [JsonProperty("DepositBalance")]
        public decimal DepositBalance { get; set; }
        /// <summary>
        /// Аренда основная (по дням)
        /// </summary>
        [JsonProperty("RentBalance")]
        public decimal RentBalance { get; set; }
        /// <summary>
        /// Доп. услуги (внутренние)
        /// </summary>
        [JsonProperty("AddServicesBalance")]
        public decimal AddServicesBalance { get; set; }
        /// <summary>
        /// Прочие (например, штрафы за нарушения условий)
        /// </summary>
        [JsonProperty("OtherBalance")]
        public decimal OtherBalance { get; set; }
        /// <summary>
        /// Баланс предоплат
        /// </summary>
        public decimal PrePaymentBalance { get; set; }
        /// <summary>
        /// К оплате
        /// </summary>
        public decimal NeedToPaymentSum { get; set; } 
        /// <summary>
        /// Дата оплаты
        /// </summary>
        [JsonProperty("PaymentBeforeDate")]
        public DateTime PaymentBeforeDate { get; set; }
        /// <summary>
        /// Дата возврата депозита
        /// </summary>
        [JsonProperty("ReturnDepositDateTime")]
        public DateTime ReturnDepositDateTime { get; set; }
        #endregion
        #region ЭЦП
        /// <summary>
        /// ЭЦП
        /// </summary>
        [JsonProperty("ESigns")]
        public List<ESignOutputDto> ESigns { get; set; }

        #endregion
    }
}
