/*
 * Supplies field validation rules for one API function. For the detail damage price setter it
 * returns a single string field, typed as a JSON object, whose content is checked by deserializing
 * it as a list of DetailDamagePrice; any other function name is rejected.
 */
using System;
using System.Collections.Generic;
using XL.Base.Modules.DtoFactory;
using XL.Base.Validation;
using XL.Validator.Validation;

namespace MELVANOR.Common.Auto.Processor {
    public class XPAutoProcessor : ValidationProcessor {
        public override List<FieldValidResult> GetFormFields(string functionName) {
            if (functionName == "XPAutoApi.SetDetailDamagePrices") {
                return new List<FieldValidResult> {
                                                      new FieldValidResult {
                                                                               FieldCode = "DetailDamagePrices",
                                                                               FieldTitle = "Список стоимостей повреждений",
                                                                               FieldType = FieldType.String,
                                                                               ValidationValueType = ValidationValueType.JsonObject,
                                                                               Validator = DtoUtils.ValidateDeserializeObject<List<DetailDamagePrice>>
                                                                           }
                                                  };
            }

            // Reaching here means the name matched no known function, so callers get
            // NotImplementedException instead of an empty rule list.
            throw new NotImplementedException($"Не найдена реализация для проверки: {functionName}");
        }

        /// <summary>
        /// No cross-field checks: the empty body accepts any combination of already validated
        /// fields.
        /// </summary>
        public override void ComplexValidation(string functionName, Dictionary<string, FieldValidResult> fields) {
        }
    }
}
