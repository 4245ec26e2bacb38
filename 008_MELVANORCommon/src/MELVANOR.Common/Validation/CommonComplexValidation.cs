/*
 * Cross-field validation rules for contract forms. Each rule reads named entries from a dictionary
 * of field results and, when the fields it depends on are valid, can mark one field InValid with
 * the ExtentedValidation code and a message. Every key used must be in the dictionary, or the
 * indexer throws KeyNotFoundException.
 */
using System.Collections.Generic;
using XL.Validator.Validation;
using MELVANOR.Common.Tarifs;
using static XL.Base.ClientSession;
using Atis.Aquilon2.Core;
using XL.Base.Utils;
using XL.Base.Common.Core;
using XL.Base.Clients;
using XL.Base.Contacts;
using XL.Base.Equipment;
using XL.Base.Equipment.Perifery;
using XL.Base.Events;
using XL.Base.Common.Utils.Exceptions;
using MELVANOR.Common.Autos;
using XL.Base.Auto;
using static Atis.Aquilon2.Core.ViewItems;
using BD.Fields;
using XL.Base.Dogovors;
using MELVANOR.Common.Base;
using MELVANOR.Common.Base.Tarifs;
using XL.Base.Modules.Configs.VehicleFines;
using XL.Base.Classes;
using MELVANOR.Common.External.Vehicle;
using XL.Base.Modules.Configs.Vehicles;
using MELVANOR.Common.Base.Doverennosti;
using MELVANOR.Common.Autos.Subscriptions;
using MELVANOR.Common.Coffee.Corporates;
using XL.Base.Users;
using MELVANOR.Common.Fields;
using XL.Base.FinTech.PaymentOrder;
using XL.Base.FinTech.PaymentOrder.Fields;
using XL.Base.FinTech.PaymentOrder.BindUnbind;
using MELVANOR.Common.Base.PayOrder;
using XL.Base.Payments;
using MELVANOR.Common.WebHelpers.TariLens;
using XL.Base.Common.BaseObjects;
using MELVANOR.Common.Reports.HistoryExpress.Contracts;
using XL.Base.Common.Services.WPF;
using XL.Base.Clients.Web;
using XL.Base.Utils.Phones;
using XL.Base.Common.Utils.Logging;
using XL.Base.Utils.Extentions;
using XL.Base.Common.Contracts;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;

namespace MELVANOR.Common.Validation
{
    public static class CommonComplexValidation
    {
        /// <summary>
        /// Rejects a tariff when the rental period is shorter than the first tariff row's
        /// BeginValue. For example, a tariff starting at 3 days with a 2-day period marks ddlTarifs
        /// invalid. Tariffs with no rows pass.
        /// </summary>
        public static void TarifMinimalDays(Dictionary<string, FieldValidResult> fields)
        {
            var fieldEndDate = fields["infoDates_EndDate"];
            var fieldStartDate = fields["infoDates_StartDate"];
            var fieldddlTarifs = fields["ddlTarifs"];

            if (fieldEndDate.IsValid && fieldStartDate.IsValid && fieldddlTarifs.IsValid)
            {
                var days = DateTools.GetStrictDaysBeetwenDates(fieldStartDate.DateTimeValue.Value, fieldEndDate.DateTimeValue.Value);
                var tarif = fieldddlTarifs.DeserializeValue<TarifDto>();
                if (tarif.Items.Count > 0)
                {
                    if(days < tarif.Items[0].BeginValue)
                    {
                        fieldddlTarifs.State = FieldValidStates.InValid;
                        fieldddlTarifs.ErrorCode = ValidErrorCodes.ExtentedValidation;
                        fieldddlTarifs.ErrorDesription = $"Минимальное количество дней по текущему тарифу составляет - {CommonTools.GetPeriodLengthString(tarif.Items[0].BeginValue)}";
                    }
                }
            }
        }

        /// <summary>
        /// Rejects the case where the only entry is a blank key mapped to a blank value, which
        /// means nothing was chosen.
        /// </summary>
        public static void UsingTerritory(Dictionary<string, FieldValidResult> fields)
        {
            var fieldUsingTerritory = fields["ddlUsingTerritory"];

            if (fieldUsingTerritory.IsValid)
            {
                var vals = fieldUsingTerritory.DeserializeValue<Dictionary<string, string>>();
                if(vals.Count == 1 && vals.ContainsKey("") && vals[""] == "")
                {
                    fieldUsingTerritory.State = FieldValidStates.InValid;
                    fieldUsingTerritory.ErrorCode = ValidErrorCodes.ExtentedValidation;
                    fieldUsingTerritory.ErrorDesription = "необходимо указать значение";
                }
            }
        }

        /// <summary>
        /// Two independent checks on the notification phone. The first makes the phone required for
        /// a legal-entity client when fine notifications are enabled. The second validates the
        /// format of any non-empty phone, even if the client field is invalid.
        /// </summary>
        public static void InformPhoneNumber(Dictionary<string, FieldValidResult> fields)
        {
            var fieldInformPhone = fields["txtInformPhoneNumber"];
            var fieldClient = fields["infoClient_Client"];

            if (fieldClient.IsValid)
            {
                var clientInfo = new ClientItemsFactory().GetById(fieldClient.LongValue.Value);

                if (clientInfo != null && clientInfo.LegalClientType == ClientLegalStatusTypes.UL && VehicleFinesConfig.Instance.SendNotification &&
                    string.IsNullOrEmpty(fieldInformPhone.StringValue))
                {
                    fieldInformPhone.State = FieldValidStates.InValid;
                    fieldInformPhone.ErrorCode = ValidErrorCodes.ExtentedValidation;
                    fieldInformPhone.ErrorDesription = "для юридического лица необходимо указать корректный телефон для уведомлений о штрафах ГИБДД";
                    fieldInformPhone.IsRequired = true;
                }
            }

            // This check can overwrite the message set by the required check above.
            if (!string.IsNullOrEmpty(fieldInformPhone.StringValue))
            {
                var info = new XL.Base.Classes.PhoneInfo
                {
                    OriginalPhone = fieldInformPhone.StringValue
                };

                if (!info.IsValid)
                {
                    fieldInformPhone.State = FieldValidStates.InValid;
                    fieldInformPhone.ErrorCode = ValidErrorCodes.ExtentedValidation;
                    fieldInformPhone.ErrorDesription = "телефон для уведомлений задан в некорректном формате";
                    fieldInformPhone.IsRequired = true;
                }
            }
        }
    }
}
