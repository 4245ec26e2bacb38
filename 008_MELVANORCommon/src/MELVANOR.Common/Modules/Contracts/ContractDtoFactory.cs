/*
 * Builds everything the contract list screen gets from this module: a detail DTO for one contract,
 * the search filter form, the column layout and one rendered table row per contract. GetColumns
 * and RenderTableRow are tied by string column ids, since each cell's ColumnId repeats the id of a
 * column declared in GetColumns, and DefaultSortColumn names one of those ids too. Filter options
 * and some column titles come from the global dictionaries and configuration when each method
 * runs. The factory keeps no state of its own, so every call builds fresh DTO objects.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using A2.Libs;
using XL.Base;
using XL.Base.BusinessTasks;
using XL.Base.Common.BaseObjects;
using XL.Base.Common.BaseObjects.Contracts;
using XL.Base.Companies;
using XL.Base.Contacts;
using XL.Base.Dictionaries;
using XL.Base.Filials;
using XL.Base.Modules.DtoFactory;
using XL.Base.Modules.DtoFactory.Classes;
using XL.Base.Modules.DtoFactory.Classes.Filters;
using XL.Base.Money;
using XL.Base.TableViewSettings;
using XL.Base.Users.Dto;
using Atis.Aquilon2.Core;
using XL.Base.UserRoles.RoleModuleSettings;
using XL.Base.Utils;
using XL.Controls.Colors;
using XL.Base.Flags;
using MELVANOR.Common.Auto;
using MELVANOR.Common.Contracts;
using MELVANOR.Common.Contracts.Base;
using MELVANOR.Common.Contracts.Base.View;
using MELVANOR.Common.Contracts.Rent.View;
using MELVANOR.Common.IntegrationApi.V100.Contracts;
using MELVANOR.Common.Modules.Contracts.ContractsCommon;

namespace MELVANOR.Common.Modules.Contracts
{
    /// <summary>
    /// Фабрика для dto- объектов договоров
    /// </summary>
    public class ContractDtoFactory : BaseDtoFactory
    {
        #region методы

        /// <summary>
        /// Получить dto- объект для указанного типа
        /// </summary>
        public override BaseObjectViewDto GetDtoObject(DtoObjectViewType dtoViewType, string customViewName, Dictionary<string, string> filter,
                                                       IBaseObject item, UserProfileDto userProfile)
        {
            // A missing object yields no DTO at all, so callers must handle a null result before
            // using it.
            if (item == null)
            {
                return null;
            }
            

            BaseObjectViewDto result = null;
            // The `as` cast does not throw: any item that is not a BaseXPContractModuleDto leaves
            // contr null, and that null is passed on to whichever view constructor the switch
            // picks.
            BaseXPContractModuleDto contr = item as BaseXPContractModuleDto;
            // Each supported view type wraps the same contract DTO and user profile in its own
            // view class. A view type without a case here leaves result null, and that null is
            // returned just like a missing item.
            switch (dtoViewType)
            {
                case DtoObjectViewType.ContextView:
                    result = new ContextViewContractDto(contr, userProfile);
                    break;
                case DtoObjectViewType.PrimaryView:
                    result = new PrimaryContractDto(contr, userProfile);
                    break;
                case DtoObjectViewType.LiteView:
                    result = new LiteViewContractDto(contr, userProfile);
                    break;
            }
            return result;
        }

        /// <summary>
        /// Доступные фильтры для поиска
        /// </summary>
        /// <returns></returns>
        public override FilterDto GetFilter(Dictionary<string, string> currentValues, List<FilialSimpleDTO> currentFilials, List<CompanySimpleDTO> currentCompanies)
        {
            // Starts from the base factory's filter and appends the contract-specific fields to
            // its PrimaryFields and SecondaryFields lists. Whatever the base already put there
            // stays in front of the fields added below.
            var result = base.GetFilter(currentValues, currentFilials, currentCompanies);
            // ff holds each top-level field as it is built and is reassigned for every new field.
            // ffSub does the same for the child inputs of range-style fields.
            FilterFieldDto ff = null;
            FilterFieldDto ffSub = null;

            ff = new FilterFieldDto();
            ff.FieldTitle = "Тип договора";
            ff.FieldType = FilterFieldTypes.ManySelect;
            ff.FieldId = "ddlContractType";
            ff.Values = new List<FilterFieldValueDto>();
            // "-1" with the title "Неважно" is the "any value" option. Every select field in this
            // method offers it and uses it as its default, so an untouched field does not narrow
            // the search.
            ff.Values.Add(new FilterFieldValueDto() { Value = "-1", Title = "Неважно" });
            // Each option's value is the enum member's integer written as a decimal string, and
            // its title comes from the enum's rent representation. Adding a contract type to the
            // filter means adding one more line of this form.
            ff.Values.Add(new FilterFieldValueDto() { Value = string.Format("{0}", (int)XPContractBaseTypes.Regular), Title = XPContractBaseTypes.Regular.ToBaseViewRentRepresentation() });
            ff.Values.Add(new FilterFieldValueDto() { Value = string.Format("{0}", (int)XPContractBaseTypes.Repairment), Title = XPContractBaseTypes.Repairment.ToBaseViewRentRepresentation() });
            ff.Values.Add(new FilterFieldValueDto() { Value = string.Format("{0}", (int)XPContractBaseTypes.VehicleMovement), Title = XPContractBaseTypes.VehicleMovement.ToBaseViewRentRepresentation() });
            ff.Values.Add(new FilterFieldValueDto() { Value = string.Format("{0}", (int)XPContractBaseTypes.Delivery), Title = XPContractBaseTypes.Delivery.ToBaseViewRentRepresentation() });
            ff.DefaultValue = "-1";
            result.PrimaryFields.Add(ff);

            ff = new FilterFieldDto();
            ff.FieldTitle = "Статус договора";
            ff.FieldType = FilterFieldTypes.ManySelect;
            ff.FieldId = "ddlContractsStateFilter";
            ff.Values = new List<FilterFieldValueDto>();
            ff.Values.Add(new FilterFieldValueDto() { Value = "-1", Title = "Неважно" });
            // The status select offers only the states listed here, each as its integer value in
            // string form. A state of XPContractStates that is left out cannot be picked in this
            // filter.
            ff.Values.Add(new FilterFieldValueDto() { Value = string.Format("{0}", (int)XPContractStates.ReadyToClient), Title = XPContractStates.ReadyToClient.ToBaseViewRentRepresentation() });
            ff.Values.Add(new FilterFieldValueDto() { Value = string.Format("{0}", (int)XPContractStates.CanceledClient), Title = XPContractStates.CanceledClient.ToBaseViewRentRepresentation() });
            ff.Values.Add(new FilterFieldValueDto() { Value = string.Format("{0}", (int)XPContractStates.TransferToClient), Title = XPContractStates.TransferToClient.ToBaseViewRentRepresentation() });
            ff.Values.Add(new FilterFieldValueDto() { Value = string.Format("{0}", (int)XPContractStates.InspectionFromClient), Title = XPContractStates.InspectionFromClient.ToBaseViewRentRepresentation() });
            ff.Values.Add(new FilterFieldValueDto() { Value = string.Format("{0}", (int)XPContractStates.ReturnedFromClient), Title = XPContractStates.ReturnedFromClient.ToBaseViewRentRepresentation() });
            ff.Values.Add(new FilterFieldValueDto() { Value = string.Format("{0}", (int)XPContractStates.Closed), Title = XPContractStates.Closed.ToBaseViewRentRepresentation() });
            ff.Values.Add(new FilterFieldValueDto() { Value = string.Format("{0}", (int)XPContractStates.Terminated), Title = XPContractStates.Terminated.ToBaseViewRentRepresentation() });
            ff.DefaultValue = "-1";
            result.PrimaryFields.Add(ff);

            ff = new FilterFieldDto();
            ff.FieldTitle = "Баланс договора";
            ff.FieldType = FilterFieldTypes.ManySelect;
            ff.FieldId = "ddlContractBalanceFilter";
            ff.Values = new List<FilterFieldValueDto>();
            ff.Values.Add(new FilterFieldValueDto() { Value = "-1", Title = "Неважно" });
            // Balance is chosen by code, not by amount: "1" stands for a positive balance and "0"
            // for a negative one. The numeric balance range is a separate field in the secondary
            // section.
            ff.Values.Add(new FilterFieldValueDto() { Value = "1", Title = "Положительный" });
            ff.Values.Add(new FilterFieldValueDto() { Value = "0", Title = "Отрицательный" });
            ff.DefaultValue = "-1";
            result.PrimaryFields.Add(ff);

            ff = new FilterFieldDto();
            ff.FieldTitle = "Ожидаемое действие";
            ff.FieldType = FilterFieldTypes.ManySelect;
            ff.FieldId = "ddlContractsExpectedClientActionFilter";
            ff.Values = new List<FilterFieldValueDto>();
            ff.Values.Add(new FilterFieldValueDto() { Value = "-1", Title = "Неважно" });
            // "1" stands for "not set". The options after it come from the client-events
            // dictionary and use their titles as values, so the two kinds of value are told apart
            // by content, not by type.
            ff.Values.Add(new FilterFieldValueDto() { Value = "1", Title = "не установлено" });
            // The dictionary is looked up only when its code is present in Config.Dicts. When it
            // is absent, the field still appears, but with only the "any" and "not set" options.
            if (XL.Base.Dictionaries.Config.Dicts.ContainsKey(Config.ContractClientEventsDictionaryCode))
            {
                foreach (var item in XL.Base.Dictionaries.Config.Dicts[Config.ContractClientEventsDictionaryCode].Items)
                {
                    // The item's title is used as both the value and the label, so a filter value
                    // sent back matches on the dictionary title text and not on the item code.
                    ff.Values.Add(new FilterFieldValueDto() { Value = item.Title, Title = item.Title });
                }
            }
            ff.DefaultValue = "-1";
            result.PrimaryFields.Add(ff);

            ff = new FilterFieldDto();
            ff.FieldTitle = "Передача";
            ff.FieldType = FilterFieldTypes.ManySelect;
            ff.FieldId = "ddlContractsTimeFromFilter";
            ff.Values = new List<FilterFieldValueDto>();
            // Transfer-time options use small numeric codes: "1" for today and "2" for tomorrow.
            // The return field below uses its own numbering, in which "2" means today, so codes
            // cannot be shared between the two fields.
            ff.Values.Add(new FilterFieldValueDto() { Value = "-1", Title = "Неважно" });
            ff.Values.Add(new FilterFieldValueDto() { Value = "1", Title = "Сегодня" });
            ff.Values.Add(new FilterFieldValueDto() { Value = "2", Title = "Завтра" });
            ff.DefaultValue = "-1";
            result.PrimaryFields.Add(ff);

            ff = new FilterFieldDto();
            ff.FieldTitle = "Возврат";
            ff.FieldType = FilterFieldTypes.ManySelect;
            ff.FieldId = "ddlContractsTimeToFilter";
            ff.Values = new List<FilterFieldValueDto>();
            ff.Values.Add(new FilterFieldValueDto() { Value = "-1", Title = "Неважно" });
            // Return options run from "1" for yesterday to "4" for overdue returns. Their meaning
            // rests on the numbers alone, so the order of these lines does not change behaviour
            // but the codes must stay as they are.
            ff.Values.Add(new FilterFieldValueDto() { Value = "1", Title = "Вчера" });
            ff.Values.Add(new FilterFieldValueDto() { Value = "2", Title = "Сегодня" });
            ff.Values.Add(new FilterFieldValueDto() { Value = "3", Title = "Завтра" });
            ff.Values.Add(new FilterFieldValueDto() { Value = "4", Title = "Опаздывают" });
            ff.DefaultValue = "-1";
            result.PrimaryFields.Add(ff);

            ff = new FilterFieldDto();
            ff.FieldTitle = "Начало";
            // A range field's id is "subField-" followed by the ids of its child inputs joined
            // with "-". Here it is dateStartFrom and dateStartTo, so renaming a child means
            // renaming this composite id as well.
            ff.FieldId = "subField-dateStartFrom-dateStartTo";
            ff.SubItems = new List<FilterFieldDto>();
            // The parent is added to PrimaryFields before its SubItems are filled in. This works
            // because the list stores a reference to the same object, so the child inputs added
            // afterwards still appear under it.
            result.PrimaryFields.Add(ff);
            ffSub = new FilterFieldDto();
            ffSub.FieldTitle = "с";
            ffSub.FieldId = "dateStartFrom";
            // Each child input of a range starts disabled with an empty default, so a date range
            // applies no limit until a value is entered.
            ffSub.Disabled = true;
            ffSub.FieldType = FilterFieldTypes.Date;
            ffSub.DefaultValue = "";
            ff.SubItems.Add(ffSub);
            ffSub = new FilterFieldDto();
            ffSub.FieldTitle = "по";
            ffSub.FieldId = "dateStartTo";
            ffSub.Disabled = true;
            ffSub.FieldType = FilterFieldTypes.Date;
            ffSub.DefaultValue = "";
            ff.SubItems.Add(ffSub);


            ff = new FilterFieldDto();
            ff.FieldTitle = "Конец";
            ff.FieldId = "subField-dateEndFrom-dateEndTo";
            ff.SubItems = new List<FilterFieldDto>();
            result.PrimaryFields.Add(ff);
            ffSub = new FilterFieldDto();
            ffSub.FieldTitle = "с";
            ffSub.FieldId = "dateEndFrom";
            ffSub.Disabled = true;
            ffSub.FieldType = FilterFieldTypes.Date;
            ffSub.DefaultValue = "";
            ff.SubItems.Add(ffSub);
            ffSub = new FilterFieldDto();
            ffSub.FieldTitle = "по";
            ffSub.FieldId = "dateEndTo";
            ffSub.Disabled = true;
            ffSub.FieldType = FilterFieldTypes.Date;
            ffSub.DefaultValue = "";
            ff.SubItems.Add(ffSub);

            // Both branch selects are built by the base helper from the caller's branches and
            // current values. They differ only in field id and title: "ddlFilialFrom" is the
            // transfer branch and "ddlFilialTo" the return branch.
            ff = GetUserCheckedFilialsField("ddlFilialFrom", "Филиал передачи", currentFilials, currentValues);
            result.PrimaryFields.Add(ff);

            ff = GetUserCheckedFilialsField("ddlFilialTo", "Филиал возврата", currentFilials, currentValues);
            result.PrimaryFields.Add(ff);

            // The same base helper builds two flag selects for contract objects. The last argument
            // is false for the "Флаги" field and true for the "Исключающие флаги" (excluding
            // flags) field, which is the only difference between them.
            ff = GetFlagsMultySelect("ddlFlags", "Флаги", BaseObjectTypes.BaseXPContractModule, currentValues, false);
            result.PrimaryFields.Add(ff);
            ff = GetFlagsMultySelect("ctrlExcludedFlags", "Исключающие флаги", BaseObjectTypes.BaseXPContractModule, currentValues, true);
            result.PrimaryFields.Add(ff);

            // From here on, fields go into SecondaryFields, the second group of the filter form,
            // starting with the client's legal status and loyalty level built by base helpers.
            ff = GetClientLegalTypeMultySelect("ddlClientLegalType", "Юридический статус", BaseObjectTypes.Client, currentValues);
            result.SecondaryFields.Add(ff);
            ff = GetClientLoyaltyStatusMultySelect("ddlClientLoyaltyStatus", "Уровень лояльности", BaseObjectTypes.Client, currentValues);
            result.SecondaryFields.Add(ff);
            ff = new FilterFieldDto();
            ff.FieldTitle = "Активные задачи";
            ff.FieldType = FilterFieldTypes.MultySelect;
            ff.FieldId = "ddlTasks";
            ff.Values = new List<FilterFieldValueDto>();
            ff.Values.Add(new FilterFieldValueDto() { Value = "-1", Title = "Неважно" });
            ff.Values.Add(new FilterFieldValueDto() { Value = "1", Title = "Нет задач" });
            // The task dictionary for contract objects may be null. The `?.` together with `?? new
            // List<DictValue>()` turns that case into an empty loop, leaving only the "any" and
            // "no tasks" options.
            var tasksDict = XL.Base.Dictionaries.Config.GetTaskDictOnTheObjectCode(XL.Base.Common.BaseObjects.BaseObjectTypes.BaseXPContractModule);
            foreach (var item in tasksDict?.Items ?? new List<DictValue>())
            {
                // Unlike the expected-action and method-of-use fields, task options use the
                // dictionary item code as their value, with the title shown as the label.
                ff.Values.Add(new FilterFieldValueDto() { Value = item.Code, Title = item.Title });
            }
            ff.DefaultValue = "-1";
            result.SecondaryFields.Add(ff);
            
            ff = new FilterFieldDto();
            ff.FieldTitle = "Класс ТС";
            ff.FieldType = FilterFieldTypes.MultySelect;
            ff.FieldId = "ddlAutoClass";
            // The vehicle-class options come from the dictionary with the fixed code
            // "dict_xp_AutoClass". Item codes are sent as values, which lines up with the
            // "AutoClassCode" key on the vehicle-class column.
            DictInfo cdi = XL.Base.Dictionaries.Config.GetDictionary("dict_xp_AutoClass");
            ff.Values = new List<FilterFieldValueDto>();
            ff.Values.Add(new FilterFieldValueDto() { Value = "-1", Title = "Неважно" });
            foreach (var item in cdi.Items)
            {
                ff.Values.Add(new FilterFieldValueDto() { Value = item.Code, Title = item.Title });
            }
            ff.DefaultValue = "-1";
            result.SecondaryFields.Add(ff);
            // A fresh object is needed here because ff still points to the vehicle-class field
            // already stored in SecondaryFields; setting properties on the old reference would
            // overwrite that field.
            ff = new FilterFieldDto();


            ff.FieldTitle = "Баланс";
            ff.FieldId = "subField-txtBalanceStart-txtBalanceEnd";
            ff.SubItems = new List<FilterFieldDto>();
            result.SecondaryFields.Add(ff);
            ffSub = new FilterFieldDto();
            ffSub.FieldTitle = "от";
            ffSub.FieldId = "txtBalanceStart";
            ffSub.Disabled = true;
            // The balance bounds are Number inputs and hold amounts, unlike the "1"/"0" code
            // select for balance in the primary section.
            ffSub.FieldType = FilterFieldTypes.Number;
            ffSub.DefaultValue = "";
            ff.SubItems.Add(ffSub);
            ffSub = new FilterFieldDto();
            ffSub.FieldTitle = "до";
            ffSub.FieldId = "txtBalanceEnd";
            ffSub.Disabled = true;
            ffSub.FieldType = FilterFieldTypes.Number;
            ffSub.DefaultValue = "";
            ff.SubItems.Add(ffSub);

            // The company select is built by the base helper from the companies passed in by the
            // caller, under the id "ddlMoneyMoveCompany".
            ff = GetCompanyComboBox("ddlMoneyMoveCompany", "Компания", currentCompanies);
            result.SecondaryFields.Add(ff);

            ff = new FilterFieldDto();
            ff.FieldTitle = "Просрочка по оплате";
            // This composite id lists three children: the checkbox first, then the lower and upper
            // bounds for days overdue. It follows the same "subField-" pattern as the date ranges.
            ff.FieldId = "subField-chbIsOverdueContracts-txtOverdueDaysFrom-txtOverdueDaysTo";
            ff.SubItems = new List<FilterFieldDto>();
            result.SecondaryFields.Add(ff);
            ffSub = new FilterFieldDto();
            ffSub.FieldTitle = "";
            ffSub.FieldId = "chbIsOverdueContracts";
            ffSub.Disabled = true;
            ffSub.FieldType = FilterFieldTypes.CheckBox;
            // Checkboxes use "0" as their unchecked default, where selects use "-1" and range
            // inputs use an empty string.
            ffSub.DefaultValue = "0";
            ff.SubItems.Add(ffSub);
            ffSub = new FilterFieldDto();
            ffSub.FieldTitle = "от";
            ffSub.FieldId = "txtOverdueDaysFrom";
            ffSub.Disabled = true;
            ffSub.FieldType = FilterFieldTypes.Number;
            ffSub.DefaultValue = "";
            ff.SubItems.Add(ffSub);
            ffSub = new FilterFieldDto();
            ffSub.FieldTitle = "до дней";
            ffSub.FieldId = "txtOverdueDaysTo";
            ffSub.Disabled = true;
            ffSub.FieldType = FilterFieldTypes.Number;
            ffSub.DefaultValue = "";
            ff.SubItems.Add(ffSub);


            ff = new FilterFieldDto();
            ff.FieldTitle = "Требуется возврат залога";
            ff.FieldType = FilterFieldTypes.CheckBox;
            // Each of these single checkboxes defaults to "0", so none of them narrows the search
            // until the user ticks it.
            ff.FieldId = "chbDepositReturn";
            ff.DefaultValue = "0";
            result.SecondaryFields.Add(ff);

            ff = new FilterFieldDto();
            ff.FieldTitle = "Тариф был изменён";
            ff.FieldType = FilterFieldTypes.CheckBox;
            ff.FieldId = "chbTarifChanged";
            ff.DefaultValue = "0";
            result.SecondaryFields.Add(ff);

            ff = new FilterFieldDto();
            ff.FieldTitle = "Открытые дела";
            ff.FieldType = FilterFieldTypes.CheckBox;
            ff.FieldId = "chbIsOpenAccountsReceivable";
            ff.DefaultValue = "0";
            result.SecondaryFields.Add(ff);

            ff = new FilterFieldDto();
            ff.FieldTitle = "Способ использования";
            ff.FieldType = FilterFieldTypes.MultySelect;
            ff.FieldId = "ddlContractMethodOfUse";
            // The method-of-use dictionary is read by the code held in Config, and its item titles
            // are used as values, just as the expected-action field does.
            DictInfo cdn = XL.Base.Dictionaries.Config.GetDictionary(Config.MethodOfUseDictionaryCode);
            ff.Values = new List<FilterFieldValueDto>();
            ff.Values.Add(new FilterFieldValueDto() { Value = "-1", Title = "Неважно" });
            foreach (var item in cdn.Items)
            {
                ff.Values.Add(new FilterFieldValueDto() { Value = item.Title, Title = item.Title });
            }
            ff.DefaultValue = "-1";
            result.SecondaryFields.Add(ff);

            // Another fresh object for the creation-date range, so the method-of-use field already
            // stored in the list keeps its settings.
            ff = new FilterFieldDto();


            ff.FieldTitle = "Создан";
            ff.FieldId = "subField-dateCreateFrom-dateCreateTo";
            ff.SubItems = new List<FilterFieldDto>();
            result.SecondaryFields.Add(ff);
            ffSub = new FilterFieldDto();
            ffSub.FieldTitle = "с";
            ffSub.FieldId = "dateCreateFrom";
            ffSub.Disabled = true;
            ffSub.FieldType = FilterFieldTypes.Date;
            ffSub.DefaultValue = "";
            ff.SubItems.Add(ffSub);
            ffSub = new FilterFieldDto();
            ffSub.FieldTitle = "по";
            ffSub.FieldId = "dateCreateTo";
            ffSub.Disabled = true;
            ffSub.FieldType = FilterFieldTypes.Date;
            ffSub.DefaultValue = "";
            ff.SubItems.Add(ffSub);

            // A fresh object for the last-modification range, for the same reason: ff still points
            // to the creation-date field.
            ff = new FilterFieldDto();


            ff.FieldTitle = "Последнее изменение";
            ff.FieldId = "subField-dtLastModificationFrom-dtLastModificationTo";
            ff.SubItems = new List<FilterFieldDto>();
            result.SecondaryFields.Add(ff);
            ffSub = new FilterFieldDto();
            ffSub.FieldTitle = "с";
            ffSub.FieldId = "dtLastModificationFrom";
            ffSub.Disabled = true;
            ffSub.FieldType = FilterFieldTypes.Date;
            ffSub.DefaultValue = "";
            ff.SubItems.Add(ffSub);
            ffSub = new FilterFieldDto();
            ffSub.FieldTitle = "по";
            ffSub.FieldId = "dtLastModificationTo";
            ffSub.Disabled = true;
            ffSub.FieldType = FilterFieldTypes.Date;
            ffSub.DefaultValue = "";
            ff.SubItems.Add(ffSub);

            // Object-initializer form that sets the same four properties the longer checkbox
            // blocks above set one by one.
            ff = new FilterFieldDto { FieldTitle = "Подписано электронно", FieldType = FilterFieldTypes.CheckBox, FieldId = "chbHasESign", DefaultValue = "0" };
            result.SecondaryFields.Add(ff);
            
            ff = new FilterFieldDto { FieldTitle = "Применен промокод", FieldType = FilterFieldTypes.CheckBox, FieldId = "chbAppliedPromocode", DefaultValue = "0" };
            result.SecondaryFields.Add(ff);

            // The result holds the base fields followed by the contract fields, in the order they
            // were appended.
            return result;
        }

        /// <summary> Наименование колонки по умолчанию для сортировки </summary>
        public override string DefaultSortColumn
        {
            // This id matches the "Дата создания" (creation date) column declared in GetColumns.
            // Changing that column's id without changing this one would break the default sort.
            get { return "A610A6FE-CF91-4036-AD99-15FD0EB7A90C" /* dtCreationDate */; }
        }

        /// <summary> Направление сортировки по умолчанию </summary>
        public override SortModes DefaultSortDirection
        {
            // Combined with the creation-date column, the list opens with the most recently
            // created contracts first.
            get { return SortModes.Descending; }
        }

        /// <summary> Получить список колонок </summary>
        /// <returns></returns>
        public override List<ColumnSettings> GetColumns()
        {
            // The column layout, in list order. Each entry gives an id, a title and a width,
            // followed by a flag and, for most entries, a string key. Entries with IsUsage = false
            // have it set to false; the rest keep the ColumnSettings default. Every id here is
            // matched by a cell ColumnId in RenderTableRow.
            return new List<ColumnSettings>
                       {
                            new ColumnSettings("90229766-D045-4E57-8D40-BA41EDF5172F" /* nId */,         "Код"
                                                                                           , 70
                                                                                           , true
                                                                                           , "-4")
                                                                                         {IsUsage = false},
                            new ColumnSettings("3d03ab80-b0dc-417f-ae66-ff3e8b4bb599" /* dtLastModification */,     "Последнее изменение"
                                                                                           , 120
                                                                                           , false
                                                                                           , "-5")
                                                                                         {IsUsage = false},
                           new ColumnSettings("E626DF9E-9837-4627-AF77-2C483C341CF8" /* stringNumber */,  "Номер"
                                                                                           , 100
                                                                                           , true
                                                                                           , "133")
                           ,new ColumnSettings("7410AEFA-1F03-488D-A6EE-11F1C1B019B0" /* CustomCode1 */,  "Код 1"
                                                                                           , 70
                                                                                           , false
                                                                                           , "CustomCode1"){IsUsage = false}
                           ,new ColumnSettings("8F16F700-C1BD-43D5-AF50-F99DB03F08E9" /* CustomCode2 */,  "Код 2"
                                                                                           , 70
                                                                                           , false
                                                                                           , "CustomCode2"){IsUsage = false}
                           ,new ColumnSettings("AD000FB1-29A6-4B7F-AA4B-E7A109A1861D" /* feedBackReminderTime */,     "Обратная связь"
                                                                                           , 140
                                                                                           , false
                                                                                           , "feedBackReminderTime")
                                                                                         {IsUsage = false}
                           ,new ColumnSettings("A610A6FE-CF91-4036-AD99-15FD0EB7A90C" /* dtCreationDate */ ,    "Дата создания"
                                                                                           , 90
                                                                                           , false
                                                                                           , "-4")
                                                                                         {IsUsage = false}
                           ,new ColumnSettings("2A848A21-444C-4938-B33F-AA4BAFF55429" /* AutoTitle */, "Авто"
                                                                                           , 300
                                                                                           , true
                                                                                           , "-1")
                           ,new ColumnSettings("7818AD28-3326-48FE-BE3B-02A8506ABD78" /* AutoClass */, "Класс ТС"
                                                                                           , 100
                                                                                           , false
                                                                                           , "AutoClassCode")
                                                                                         {IsUsage = false}
                           ,new ColumnSettings("d3288eb7-4b15-40ac-ada5-636c33973819" /* AutoCode1 */, "Авто.Код1"
                                                                                           , 70
                                                                                           , false
                                                                                           , "AutoCode1")
                                                                                         {IsUsage = false}
                           ,new ColumnSettings("b2f23862-f383-4b65-a4b8-4cb99d95f2da" /* AutoCode2 */, "Авто.Код2"
                                                                                           , 70
                                                                                           , false
                                                                                           , "AutoCode2")
                                                                                         {IsUsage = false}
                           ,new ColumnSettings("932e64b9-7eef-4e8f-8fc6-189148ca7249" /* AutoId */, "Авто.Id"
                                                                                           , 70
                                                                                           , false)
                                                                                         {IsUsage = false}
                           , new ColumnSettings("373e42fe-7c29-45a1-95cf-e48d8223442c" /* Осмотр */, "Авто.Осмотр"
                                                                                           , 65, false, "")
                           ,new ColumnSettings("2CA03DCC-A232-49E7-A3E6-B3BA28899DA1" /* dtDateFrom */,       "Начало"
                                                                                           , 90
                                                                                           , true
                                                                                           , "DateTimeFrom")
                           ,new ColumnSettings("64D818B5-57C7-4E16-9883-7BAF503E0174" /* dtDateFrom */, "Начало.Д"
                                                                                           , 80
                                                                                           , false
                                                                                           , "DateTimeFrom")
                                                                                           {IsUsage = false},
                           new ColumnSettings("A9AAC808-71C7-4579-A19B-61E98348A627" /* dtDateFrom */, "Начало.В"
                                                                                           , 80
                                                                                           , false
                                                                                           , "DateTimeFrom")
                                                                                           {IsUsage = false},

                           new ColumnSettings("91146658-FF5A-4E72-8E92-772C48E7CF9D" /* dtDateTo */,         "Конец"
                                                                                           , 90
                                                                                           , true
                                                                                           , "DateTimeTo"),
                           new ColumnSettings("591956A3-89D0-408C-AA16-3C4BED43C77D" /* dtDateTo */, "Конец.Д"
                                                                                           , 80
                                                                                           , false
                                                                                           , "DateTimeTo")
                                                                                           {IsUsage = false},
                           new ColumnSettings("57B91640-E9A4-449C-9C8F-181C7D5429BE" /* dtDateTo */, "Конец.В"
                                                                                           , 80
                                                                                           , false
                                                                                           , "DateTimeTo")
                                                                                           {IsUsage = false},
                           new ColumnSettings("9DF600F1-03C1-47A5-9979-F9C4EBB4EFDD" /* CountUsedDaysSt */, "Дней"
                                                                                           , 90
                                                                                           , true
                                                                                           , "CountUsedDaysSt")
                           ,new ColumnSettings("c1c1170b-7bd5-46bf-8755-9a5a41708493" /* FromFilialSt */,      "Филиал передачи"
                                                                                           , 120
                                                                                           , true
                                                                                           , "")
                           ,new ColumnSettings("40adccd6-d39b-477d-baf9-964cb489f7e2" /* FilialSt */,          "Филиал возврата"
                                                                                           , 120
                                                                                           , true
                                                                                           , "")
                           ,new ColumnSettings("9396350a-e0dc-4ec8-b1f7-6f6fe5314800" /* Location */,          "Локация"
                                                                                           , 150
                                                                                           , false
                                                                                           , "")
                                                                                         {IsUsage = false}
                           ,new ColumnSettings("26c98e71-b43c-4360-9ae8-f13a7b11613c" /* Эксплуатация */,       "Эксплуатация"
                                                                                           , 250
                                                                                           , false
                                                                                           , "")
                                                                                        {IsUsage = false}
                           , new ColumnSettings("F388248C-8529-41E8-925B-115ED6EE4275" /* Доставка/Забор */, "Доставка/Забор"
                                                                                           , 170
                                                                                           , false
                                                                                           , "minAutoTaskDeadline")
                           , new ColumnSettings("854EB3C0-0E5A-484C-B5CB-6AB3EA839F82" /* Адрес */, "Адрес"
                                                                                           , 170, false, "")
                                                                                           {IsUsage = false}
                           , new ColumnSettings("849C74C6-37BF-424E-BEEE-9FC7FBE09166" /* План */, "План"
                                                                                           , 50
                                                                                           , false
                                                                                           , "minAutoTaskDeadline")
                           ,new ColumnSettings("D5722E06-0008-429D-887F-39FE6ACC235D" /* TotalPaysSummSt */, "Начислено"
                                                                                           , 90
                                                                                           , true
                                                                                           , "TotalPaysSummSt")
                           ,new ColumnSettings("084C56FD-1BB8-4A63-A472-FAAB1D93A20C" /* RentSummSt */, "Аренда"
                                                                                           , 90
                                                                                           , true
                                                                                           , "RentSummSt")
                           ,new ColumnSettings("61C10C89-2568-4EE0-9DC3-65B2F41DF54F" /* AppliedPromoCode */,  "Промокод"
                                                                                           , 150
                                                                                           , false
                                                                                           , "AppliedPromoCode")
                                                                                         {IsUsage = false}
                            ,new ColumnSettings("5C322345-9B66-4596-A88B-D3DFA6687727" /* TarifChanged */,      "Тариф изменен"
                                                                                           , 100
                                                                                           , false
                                                                                           , "TarifChanged")
                                                                                         {IsUsage = false}
                            ,new ColumnSettings("6ec33b0e-61b9-4927-8df7-748bfe1f5a3f" /* CurrentDayPrice */, "Текущая цена"
                                                                                           , 90
                                                                                           , true
                                                                                           , "CurrentDayPrice")
                                                                                         {IsUsage = false}
                            ,new ColumnSettings("833A18B0-4E2E-4824-8DAD-7914EC5EA81F" /* DepositSummSt */,     "Залог"
                                                                                           , 90
                                                                                           , true
                                                                                           , "DepositSummSt")
                           ,new ColumnSettings("E6115DB6-EB07-46CE-B606-91AB43C75E62" /* DepositBalanceSt */,  "Залог.Баланс"
                                                                                           , 105
                                                                                           , false
                                                                                           , "DepositBalanceSt")
                                                                                         {IsUsage = false}
                           ,new ColumnSettings("978D5E35-FCEE-4D88-BCF3-871D84E570DE" /* ReturnDepositDateTime */,  "Залог.Возврат"
                                                                                           , 115
                                                                                           , false
                                                                                           , "ReturnDepositDateTime")
                                                                                         {IsUsage = false}
                           ,new ColumnSettings("b5ad3c09-5e5e-4194-bf78-f5c758226727" /* Fines */,             "Штрафы"
                                                                                           , 90
                                                                                           , false
                                                                                           , "FinesGBDDCalculatedSumSt")
                           ,new ColumnSettings("18a6110b-2f8d-498c-8b57-4145c7d947b0" /* FinesBalance */,      "Штрафы.Баланс"
                                                                                           , 90
                                                                                           , false
                                                                                           , "FinesGBDDBalanceSt")
                           ,new ColumnSettings("04935D95-701F-4DA7-99EF-061FF72613D6" /* TotalBalanceSumSt */,   "Баланс"
                                                                                           , 90
                                                                                           , false
                                                                                           , "TotalBalanceSumSt")
                           ,new ColumnSettings("50dd6346-b1dd-44a3-8b1d-f68bb37d8a34" /* ClientBalanceSt */,    "Баланс.К"
                                                                                           , 90
                                                                                           , false
                                                                                           , "ClientBalanceSt")
                                                                                         {IsUsage = false}
                           ,new ColumnSettings("a761cd9f-cce1-440c-9a91-87545ecd3c32" /* PaymentBeforeDate */, "Оплачено до"
                                                                                           , 100
                                                                                           , false
                                                                                           , "PaymentBeforeDate")
                                                                                         {IsUsage = false}
                           ,new ColumnSettings("74fb6a52-153c-40ed-9a7e-ae1867409d1a" /* PrimaryServicePaymentPercent */,     "% Оплаты"
                                                                                           , 80
                                                                                           , false
                                                                                           , "PrimaryServicePaymentPercent")
                                                                                         {IsUsage = false}
                           ,new ColumnSettings("689B6D32-DCB3-4377-BFA1-5072C3E639B2" /* FirstDebtDateSt */, "Дней просрочки"
                                                                                           , 100
                                                                                           , false
                                                                                           , "FirstDebtDateSt")
                                                                                         {IsUsage = false}
                           ,new ColumnSettings("04C3BB56-9FCC-48FF-8757-37866F1BF4FB" /* stringState */,        "Статус"
                                                                                           , 200
                                                                                           , true
                                                                                           , "contractCustomState")
                           ,new ColumnSettings("c7d77882-339c-48ca-9fb3-c38ed47b0a24" /* Mileage */, "Пробег/Avg"
                                                                                           , 90
                                                                                           , false
                                                                                           , "MilleageSt")
                           ,new ColumnSettings("9c0ff258-2768-4197-9092-e704393e58f1" /* ESigns */, "Е-Подпись.Дата"
                                                                                           , 120
                                                                                           , false
                                                                                           , "")
                                                                                         {IsUsage = false}
                           ,new ColumnSettings("585f1c57-dd52-4e12-ace8-a1858ff3f8f5" /* ClientId */,        "Код клиента"
                                                                                           , 90
                                                                                           , false
                                                                                           , "")
                                                                                         {IsUsage = false}
                           ,new ColumnSettings("792F2D1F-C679-461F-856F-EF635D2DEE69" /* ClientFIO */, "Клиент"
                                                                                           , 250
                                                                                           , true
                                                                                           , "fullClientFIO")
                           ,new ColumnSettings("208024e1-7075-49b2-81d2-92b25b4ac27a" /* CountClientContracts */, "Клиент.КД"
                                                                                           , 90
                                                                                           , true
                                                                                           , "CountClientCountracts")
                                                                                         {IsUsage = false}
                           ,new ColumnSettings("5cfec2d7-2fb4-4af7-ab54-70025a755bb4" /* ClientCard */,       "Клиент.Карта"
                                                                                           , 140
                                                                                           , true
                                                                                           , "")
                                                                                         {IsUsage = false}
                           ,new ColumnSettings("722eab0e-82c5-408a-aa8e-ba23cf9dfe71" /* DriverLicence */,       "Клиент.ВУ"
                                                                                           , 140
                                                                                           , true
                                                                                           , "")
                                                                                         {IsUsage = false}
                           ,new ColumnSettings("6B23E8AC-16C3-4794-A371-3981143EE159" /* MainPhone */, "Телефон"
                                                                                           , 110
                                                                                           , false
                                                                                           , "")
                                                                                         {IsUsage = false}
                           ,new ColumnSettings("bfcfa518-c521-4f0c-9c88-45cc86da3861" /* CompanyName */,         "Компания"
                                                                                           , 150
                                                                                           , false
                                                                                           , "")
                                                                                         {IsUsage = false}
                           ,new ColumnSettings("A5E6A19B-A811-4B62-8FD3-2731B36493AE" /* Flags */, "Флаги", 70, false, "")
                           ,new ColumnSettings("5E7B4AE2-3817-47AA-84B9-70D72580FA0E" /* Tasks */, "Задачи", 70, false, "")
                           ,new ColumnSettings("5C6F3B1C-75A7-4EEE-BB37-A60E923E8944" /* LastEventTapeComment */,    "Комментарий"
                                                                                           , 300
                                                                                           , false
                                                                                           , "")
                           ,new ColumnSettings("adda15ce-ec6a-4176-b41d-132197fe7ee4" /* ClientComment */, "Клиент.Комментарий", 300, false, "")
                           ,new ColumnSettings("9EDE25F2-562F-4A2F-874E-21D38192FEF7" /* ClientLegalStatus */, "Юридический статус", 150, false, "ClientLegalStatus") { IsUsage = false }
                           ,new ColumnSettings("3E8121D5-3B51-497B-A46D-D9E0E043D654" /* ClientLoyaltyStatus */, "Уровень лояльности", 180, false, "ClientLoyaltyStatus") { IsUsage = false }
                           ,new ColumnSettings("5BFBF9F9-36FA-4F9A-B676-3B952E30CDC3" /* CustomAttribute1St */, Config.ContractAttributeTitle1, 180, false, "CustomAttribute1") { IsUsage = false }
                           ,new ColumnSettings("64A72667-6CA4-4833-9487-DA3570C34978" /* CustomAttribute2St */, Config.ContractAttributeTitle2, 180, false, "CustomAttribute2") { IsUsage = false }
                           ,new ColumnSettings("57B8D7CC-6B5E-4FE8-B036-B4E2D5913E5B" /* CustomAttribute3St */, Config.ContractAttributeTitle3, 180, false, "CustomAttribute3") { IsUsage = false }
                           ,new ColumnSettings("4AB6DD07-7B9D-408A-82EC-5C9E91B66FA8" /* CustomAttribute4St */, Config.ContractAttributeTitle4, 180, false, "CustomAttribute4") { IsUsage = false }
                           ,new ColumnSettings("71D9BB14-5EA6-4EAA-A4D5-BB97A48C79A2" /* CustomAttribute5St */, Config.ContractAttributeTitle5, 180, false, "CustomAttribute5") { IsUsage = false }
                           ,new ColumnSettings("783D4C49-3254-46AA-84F2-80FE1E911B10" /* CustomAttribute6St */, Config.ContractAttributeTitle6, 180, false, "CustomAttribute6") { IsUsage = false }
                           ,new ColumnSettings("53BF1276-3E4E-48A8-B7C8-9C60150093E1" /* CustomAttribute7St */, Config.ContractAttributeTitle7, 180, false, "CustomAttribute7") { IsUsage = false }
                           ,new ColumnSettings("39C8956D-8324-4E57-B62B-D4DF505509BA" /* CustomAttribute8St */, Config.ContractAttributeTitle8, 180, false, "CustomAttribute8") { IsUsage = false }
                           ,new ColumnSettings("E5ED60CE-24A8-4E1F-82CF-14A10889B6B7" /* CustomAttribute9St */, Config.ContractAttributeTitle9, 180, false, "CustomAttribute9") { IsUsage = false }
                           ,new ColumnSettings("3ED9518D-A348-462A-97F9-5C287326CA89" /* CustomAttribute10St */, Config.ContractAttributeTitle10, 180, false, "CustomAttribute10") { IsUsage = false }
                           ,new ColumnSettings("6B0556D3-ED84-4228-9FFC-697A162BECF1" /* AccountsReceivableId */, "Текущее дело", 120, false, "AccountsReceivableId") { IsUsage = false }
                           ,new ColumnSettings("2AD3E58F-4602-41B0-86DA-76C7310E5B35" /* ContractMethodOfUse */, "Использование", 120, false, "ContractMethodOfUse")
                           ,new ColumnSettings("97707c52-b3da-46c3-b1ef-4f6c801988e3" /* RequestCreatorManagerFIO */, "Cоздал заявку", 120, false, "") { IsUsage = false }
                           ,new ColumnSettings("d6750464-c728-4efd-92f6-91516b87c029" /* OpenedDogovorManagerFIO */, "Cоздал договор", 120, false, "") { IsUsage = false }
                           ,new ColumnSettings("a83d8c01-fb93-4a35-94e3-28e3b51daee0" /* ContractSignManageFIO */, "Оформил договор", 120, false, "") { IsUsage = false }
                           ,new ColumnSettings("803d221d-0e8e-4991-b7c9-5a2a2755f779" /* FirstPaymentManagerFIO */, "Принял первую оплату", 120, false, "") { IsUsage = false }
                           ,new ColumnSettings("fcb3202b-6c8f-47be-bec1-d444ae81d8fe" /* ClosedDogovorManagerFIO */, "Закрыл\u00A0договор", 120, false, "") { IsUsage = false }
                           ,new ColumnSettings("6d80d124-d910-4c7c-84cb-941ec1b4cd3b" /* OutActManagerFIO */, "Выдал ТС", 120, false, "") { IsUsage = false }
                           ,new ColumnSettings("7cb56feb-3240-49e4-8494-585379a63217" /* InActManagerFIO */, "Принял ТС", 120, false, "") { IsUsage = false }
                           ,new ColumnSettings("f5089964-056d-421e-a154-96cd34b66f1a" /* KPIManagerName_1 */, string.IsNullOrEmpty(XL.Base.Config.KPITitle_1) ? "KPI-1" : XL.Base.Config.KPITitle_1, 120, false, "") { IsUsage = false }
                           ,new ColumnSettings("32d8fabe-7098-4647-8bde-64f7887eb174" /* KPIManagerName_2 */, string.IsNullOrEmpty(XL.Base.Config.KPITitle_2) ? "KPI-2" : XL.Base.Config.KPITitle_2, 120, false, "") { IsUsage = false }
                           ,new ColumnSettings("7daf8333-a246-42d7-84f7-33ed9ffedd98" /* KPIManagerName_3 */, string.IsNullOrEmpty(XL.Base.Config.KPITitle_2) ? "KPI-2" : XL.Base.Config.KPITitle_2, 120, false, "") { IsUsage = false }
                           ,new ColumnSettings("dd5a052c-6a91-421b-8766-cc5eec4487c1" /* RequestId */, "Заявка.Код", 120, false, "") { IsUsage = false }
                        };
        }

        /// <summary>
        /// Получить строку таблицы для данного объекта
        /// </summary>
        /// <param name="obj">Объект для рендера</param>
        /// <param name="userFlags">Список пользовательских флагов</param>
        /// <returns></returns>
        public override TableRowDto RenderTableRow(User currentUser, CommonPermitionLevels personalDataAccessLevel, IBaseObject obj, out IEnumerable<FlagInfo> userFlags)
        {
            // Converts the stored contract to its module DTO, and every cell value below is read
            // from that DTO. The method relies on obj being a BaseXPContract.
            var contr = (obj as BaseXPContract).ToModuleDto();
            
            
            
            
                        
            // The row takes its Id and Title from the contract, and its cells are appended in the
            // same order as the columns in GetColumns.
            TableRowDto row = new TableRowDto
            {
                Id = contr.BaseObjectId,
                Title = contr.BaseObjectName,
                Cells = new List<TableCellDto>()
            };
            TableCellDto tCell = null;

            // Each cell is matched to its column by ColumnId, so each id string here must be the
            // same as in GetColumns.
            tCell = new TableCellDto
            {
                ColumnId = "90229766-D045-4E57-8D40-BA41EDF5172F",
                CellType = TableCellTypes.Number,
                Value = contr.BaseObjectId.ToString()
            };
            row.Cells.Add(tCell);

            // Dates at or before DateTime2.MinSystemDate are treated as empty and render as a
            // blank cell instead of a formatted sentinel date.
            tCell = new TableCellDto
            {
                ColumnId = "3d03ab80-b0dc-417f-ae66-ff3e8b4bb599",
                Value = contr.LastModification > DateTime2.MinSystemDate ?
                       contr.LastModification.ToString(XL.Base.Config.DefaultDateFormat) : ""
            };
            row.Cells.Add(tCell);

            tCell = new TableCellDto
            {
                ColumnId = "E626DF9E-9837-4627-AF77-2C483C341CF8",
                CellType = TableCellTypes.Number,
                Value = contr.StringNumber
            };
            row.Cells.Add(tCell);
            tCell = new TableCellDto
            {
                ColumnId = "7410AEFA-1F03-488D-A6EE-11F1C1B019B0",
                CellType = TableCellTypes.String,
                Value = contr.CustomCode1
            };
            row.Cells.Add(tCell);
            tCell = new TableCellDto
            {
                ColumnId = "8F16F700-C1BD-43D5-AF50-F99DB03F08E9",
                CellType = TableCellTypes.String,
                Value = contr.CustomCode2
            };
            row.Cells.Add(tCell);
            // A reminder is shown only when it is after MinSystemDate and is not MaxSystemDate,
            // either before or after conversion to local time. The value is compared with
            // DateTime.UtcNow, so it is treated as UTC and converted only for display. Example: a
            // reminder at 10:00 UTC viewed at 09:00 UTC is aquamarine; viewed at 11:00 UTC it
            // turns yellow. A cell without a reminder gets the window color.
            tCell = new TableCellDto
            {
                ColumnId = "AD000FB1-29A6-4B7F-AA4B-E7A109A1861D",
                CellType = TableCellTypes.String,
                Value = contr.FeedBackReminderTime > DateTime2.MinSystemDate && contr.FeedBackReminderTime.ToLocalTime() < DateTime2.MaxSystemDate && contr.FeedBackReminderTime != DateTime2.MaxSystemDate ? CommonTools.GetSmartTimeString(contr.FeedBackReminderTime.ToLocalTime()) : "",
                BackColor = ColorUtils.ConvertColorToHex(contr.FeedBackReminderTime > DateTime2.MinSystemDate && contr.FeedBackReminderTime.ToLocalTime() < DateTime2.MaxSystemDate && contr.FeedBackReminderTime != DateTime2.MaxSystemDate ? (contr.FeedBackReminderTime > DateTime.UtcNow ? Color.Aquamarine : Color.Yellow) : SystemColors.Window)
            };
            row.Cells.Add(tCell);

            // The creation date always renders, with no sentinel check, in the configured medium
            // date-time format.
            tCell = new TableCellDto
            {
                ColumnId = "A610A6FE-CF91-4036-AD99-15FD0EB7A90C",
                CellType = TableCellTypes.String,
                Value = contr.CreationDate.ToString(XL.Base.Config.DefaultTimeMediumFormat)
            };
            row.Cells.Add(tCell);
            tCell = new TableCellDto
            {
                ColumnId = "2A848A21-444C-4938-B33F-AA4BAFF55429",
                CellType = TableCellTypes.String,
                Value = contr.AutoTitle
            };
            row.Cells.Add(tCell);
            // When the contract has no vehicle class object, the cell is blank and ConvertToColor
            // falls back to the window color. Otherwise both the title and the background come
            // from the class's dictionary entry.
            tCell = new TableCellDto
            {
                ColumnId = "7818AD28-3326-48FE-BE3B-02A8506ABD78",
                CellType = TableCellTypes.String,
                Value = contr.AutoClassObject?.Title ?? "",
                BackColor = ColorUtils.ConvertColorToHex(ColorUtils.ConvertToColor(contr.AutoClassObject?.ColorCode, SystemColors.Window))
            };
            row.Cells.Add(tCell);
            tCell = new TableCellDto
            {
                ColumnId = "d3288eb7-4b15-40ac-ada5-636c33973819",
                CellType = TableCellTypes.String,
                Value = contr.AutoCode1
            };
            row.Cells.Add(tCell);
            tCell = new TableCellDto
            {
                ColumnId = "b2f23862-f383-4b65-a4b8-4cb99d95f2da",
                CellType = TableCellTypes.String,
                Value = contr.AutoCode2
            };
            row.Cells.Add(tCell);
            tCell = new TableCellDto
            {
                ColumnId = "932e64b9-7eef-4e8f-8fc6-189148ca7249",
                CellType = TableCellTypes.String,
                Value = contr.AutoId.ToString()
            };
            row.Cells.Add(tCell);
            // The inspection column is always emitted with an empty value, so the row still has a
            // cell for that column id.
            tCell = new TableCellDto
            {
                ColumnId = "373e42fe-7c29-45a1-95cf-e48d8223442c",
                CellType = TableCellTypes.String,
                Value = ""
            };
            row.Cells.Add(tCell);
            // The year is left out of the text when the start falls in the current year. The
            // background is yellow for terminated contracts. Otherwise it is pink when the start
            // time has passed by local DateTime.Now and the state's value is still below
            // TransferToClient. Example: a start at 10:00 seen at 12:00 gives TotalHours = 2 > 0,
            // so the cell is pink unless the vehicle has been handed over.
            tCell = new TableCellDto
            {
                ColumnId = "2CA03DCC-A232-49E7-A3E6-B3BA28899DA1",
                CellType = TableCellTypes.String,
                Value = contr.DateTimeFrom.ToString(contr.DateTimeFrom.Year == DateTime.Now.Year ? XL.Base.Config.NotYearTimeMediumFormat : XL.Base.Config.DefaultTimeMediumFormat),
                BackColor = ColorUtils.ConvertColorToHex(contr.ProkatContractStateSt != XPContractStates.Terminated ? (0 < (DateTime.Now - contr.DateTimeFrom).TotalHours && contr.ProkatContractStateSt < XPContractStates.TransferToClient ? Color.Pink : SystemColors.Window) : Color.Yellow),

            };
            row.Cells.Add(tCell);
            // Date-only variant of the start cell. It uses the same year rule and the same color
            // rule, so all three start columns always agree in color.
            tCell = new TableCellDto
            {
                ColumnId = "64D818B5-57C7-4E16-9883-7BAF503E0174",
                CellType = TableCellTypes.String,
                Value = contr.DateTimeFrom.ToString(contr.DateTimeFrom.Year == DateTime.Now.Year ? XL.Base.Config.NotYearDateFormat : XL.Base.Config.DefaultDateFormat),
                BackColor = ColorUtils.ConvertColorToHex(contr.ProkatContractStateSt != XPContractStates.Terminated ? (0 < (DateTime.Now - contr.DateTimeFrom).TotalHours && contr.ProkatContractStateSt < XPContractStates.TransferToClient ? Color.Pink : SystemColors.Window) : Color.Yellow)
            };
            row.Cells.Add(tCell);
            // Time-only variant of the start cell. The time format carries no year, so only the
            // color rule is shared with the other two start cells.
            tCell = new TableCellDto
            {
                ColumnId = "A9AAC808-71C7-4579-A19B-61E98348A627",
                CellType = TableCellTypes.String,
                Value = contr.DateTimeFrom.ToString(XL.Base.Config.OnlyTimeDateFormat),
                BackColor = ColorUtils.ConvertColorToHex(contr.ProkatContractStateSt != XPContractStates.Terminated ? (0 < (DateTime.Now - contr.DateTimeFrom).TotalHours && contr.ProkatContractStateSt < XPContractStates.TransferToClient ? Color.Pink : SystemColors.Window) : Color.Yellow)
            };
            row.Cells.Add(tCell);
            // End cells use the same rules as the start cells but compare against DateTimeTo and
            // ReturnedFromClient. Example: a return due at 18:00, seen at 19:00 with the state
            // still before ReturnedFromClient, is pink.
            tCell = new TableCellDto
            {
                ColumnId = "91146658-FF5A-4E72-8E92-772C48E7CF9D",
                CellType = TableCellTypes.String,
                Value = contr.DateTimeTo.ToString(contr.DateTimeTo.Year == DateTime.Now.Year ? XL.Base.Config.NotYearTimeMediumFormat : XL.Base.Config.DefaultTimeMediumFormat),
                BackColor = ColorUtils.ConvertColorToHex(contr.ProkatContractStateSt != XPContractStates.Terminated ? (0 < (DateTime.Now - contr.DateTimeTo).TotalHours && contr.ProkatContractStateSt < XPContractStates.ReturnedFromClient ? Color.Pink : SystemColors.Window) : Color.Yellow)
            };
            row.Cells.Add(tCell);
            tCell = new TableCellDto
            {
                ColumnId = "591956A3-89D0-408C-AA16-3C4BED43C77D",
                CellType = TableCellTypes.String,
                Value = contr.DateTimeTo.ToString(contr.DateTimeTo.Year == DateTime.Now.Year ? XL.Base.Config.NotYearDateFormat : XL.Base.Config.DefaultDateFormat),
                BackColor = ColorUtils.ConvertColorToHex(contr.ProkatContractStateSt != XPContractStates.Terminated ? (0 < (DateTime.Now - contr.DateTimeTo).TotalHours && contr.ProkatContractStateSt < XPContractStates.ReturnedFromClient ? Color.Pink : SystemColors.Window) : Color.Yellow)
            };
            row.Cells.Add(tCell);
            tCell = new TableCellDto
            {
                ColumnId = "57B91640-E9A4-449C-9C8F-181C7D5429BE",
                CellType = TableCellTypes.String,
                Value = contr.DateTimeTo.ToString(XL.Base.Config.OnlyTimeDateFormat),
                BackColor = ColorUtils.ConvertColorToHex(contr.ProkatContractStateSt != XPContractStates.Terminated ? (0 < (DateTime.Now - contr.DateTimeTo).TotalHours && contr.ProkatContractStateSt < XPContractStates.ReturnedFromClient ? Color.Pink : SystemColors.Window) : Color.Yellow)
            };
            row.Cells.Add(tCell);
            // CountUsedDaysSt is read as a tick count and turned into a TimeSpan before
            // formatting. A value holding a plain number of days would therefore render as a
            // near-zero interval.
            tCell = new TableCellDto
            {
                ColumnId = "9DF600F1-03C1-47A5-9979-F9C4EBB4EFDD",
                CellType = TableCellTypes.String,
                Value = CommonTools.GetTimeIntervalString(TimeSpan.FromTicks(contr.CountUsedDaysSt), false, true, true)
            };
            row.Cells.Add(tCell);
            // Branch titles are looked up from the factory's buffer by id: the transfer branch
            // here and the return branch in the next cell.
            tCell = new TableCellDto
            {
                ColumnId = "c1c1170b-7bd5-46bf-8755-9a5a41708493",
                CellType = TableCellTypes.String,
                Value = FilialsFactory.GetFilialTitleFromBuffer(contr.FromFilialId)
            };
            row.Cells.Add(tCell);
            tCell = new TableCellDto
            {
                ColumnId = "40adccd6-d39b-477d-baf9-964cb489f7e2",
                CellType = TableCellTypes.String,
                Value = FilialsFactory.GetFilialTitleFromBuffer(contr.FilialId)
            };

            row.Cells.Add(tCell);
            tCell = new TableCellDto
            {
                ColumnId = "9396350a-e0dc-4ec8-b1f7-6f6fe5314800",
                CellType = TableCellTypes.String,
                Value = contr.Location
            };
            row.Cells.Add(tCell);
            tCell = new TableCellDto
            {
                ColumnId = "26c98e71-b43c-4360-9ae8-f13a7b11613c",
                CellType = TableCellTypes.String,
                Value = contr.UsingTerritory
            };
            row.Cells.Add(tCell);

            // The delivery cell is created with an empty value, and its text and color are filled
            // in below once the earliest delivery task is known.
            tCell = new TableCellDto
            {
                ColumnId = "F388248C-8529-41E8-925B-115ED6EE4275",
                CellType = TableCellTypes.String,
                Value = ""
            };
            // Takes the contract's delivery-type tasks and orders them by deadline. Tasks without
            // a deadline are sorted as if due at MaxSystemDate, so they come last, and the first
            // one is kept.
            var minTask = contr.TasksInfo.Where(t => AutoHelper.GetDeliveryTaskCodes().Contains(t.TaskItemCode)).OrderBy(t => t.MinDeadline ?? DateTime2.MaxSystemDate).FirstOrDefault();
            var deliveryFromTaskRepresentation = "";
            if(minTask!= null)
            {
                // The text is "Доставка ТС" (delivery) when the task code is "auto_delivery" and
                // "Забор ТС" (pickup) for any other delivery code. After a colon comes the local
                // deadline, or "без срока" (no deadline) when the task has none.
                deliveryFromTaskRepresentation = $"{(minTask.TaskItemCode == "auto_delivery" ? "Доставка ТС" : "Забор ТС" )}:{(minTask.MinDeadline == null? "без срока": CommonTools.GetSmartYearTimeString(((DateTime)minTask.MinDeadline).ToLocalTime()))}";
            }                                  
            tCell.Value = deliveryFromTaskRepresentation;

            var backColor = SystemColors.Window;
            // The color is driven by the contract's MinAutoTaskDeadline, not by minTask's own
            // deadline. The value MinSystemDate means there is no deadline, and the cell keeps the
            // window color.
            if(DateTime2.MinSystemDate != contr.MinAutoTaskDeadline)
            {
                var now = DateTime.UtcNow;
                // The deadline is compared with UTC now. Past due gives Danger, and due within the
                // next hour gives Warning. Example: a deadline at 14:30 UTC seen at 14:00 is not
                // yet past but is before 15:00, so the cell shows Warning.
                if(contr.MinAutoTaskDeadline < now)
                {
                    backColor = AlterColors.Danger;
                }
                else if(contr.MinAutoTaskDeadline < now.AddHours(1))
                {
                    backColor = AlterColors.Warning;
                }
                else if(minTask != null)
                {
                    // A deadline more than an hour away shows the earliest task's own dictionary
                    // color, or the window color when that code cannot be converted.
                    backColor = ColorUtils.ConvertToColor(minTask.ColorCode, SystemColors.Window);
                }
            }
            tCell.BackColor = ColorUtils.ConvertColorToHex(backColor);
            row.Cells.Add(tCell);
            tCell = new TableCellDto
            {
                ColumnId = "854EB3C0-0E5A-484C-B5CB-6AB3EA839F82",
                CellType = TableCellTypes.String,
                Value = ""
            };
            // Repeats the same selection as minTask, so the address comes from the same earliest
            // delivery task. The address is that task's CustomString, or blank when there is no
            // task.
            var addressTask = contr.TasksInfo.Where(t => AutoHelper.GetDeliveryTaskCodes().Contains(t.TaskItemCode)).OrderBy(t => t.MinDeadline ?? DateTime2.MaxSystemDate).FirstOrDefault();
            tCell.Value = addressTask?.CustomString ?? "";
            row.Cells.Add(tCell);
            
            // Shows only the hour and minute of the expected client action. The background comes
            // from the action's color code through the base factory's GetColor, and falls back to
            // the window color when there is no action or the code is empty.
            tCell = new TableCellDto
            {
                ColumnId = "849C74C6-37BF-424E-BEEE-9FC7FBE09166",
                CellType = TableCellTypes.String,
                Value = contr.ExpectedClientAction?.EventTime.ToString("HH:mm") ?? "",
                BackColor = ColorUtils.ConvertColorToHex(!string.IsNullOrEmpty(contr.ExpectedClientAction?.ColorCode) ? XL.Base.Modules.DtoFactory.BaseDtoFactory.GetColor(contr.ExpectedClientAction.ColorCode) : SystemColors.Window)
            };
            row.Cells.Add(tCell);

            // Accrued total and rent amount are both formatted by CommonTools.FormatSumm and get
            // no background color.
            tCell = new TableCellDto
            {
                ColumnId = "D5722E06-0008-429D-887F-39FE6ACC235D",
                CellType = TableCellTypes.String,
                Value = CommonTools.FormatSumm(contr.TotalPaysSummSt)
            };
            row.Cells.Add(tCell);

            tCell = new TableCellDto
            {
                ColumnId = "084C56FD-1BB8-4A63-A472-FAAB1D93A20C",
                CellType = TableCellTypes.String,
                Value = CommonTools.FormatSumm(contr.RentSummSt)
            };
            row.Cells.Add(tCell);

            tCell = new TableCellDto
            {
                ColumnId = "61C10C89-2568-4EE0-9DC3-65B2F41DF54F",
                CellType = TableCellTypes.String,
                Value = contr.AppliedPromoCode
            };
            row.Cells.Add(tCell);

            // A changed tariff shows "Да" (yes) on pink; an unchanged one shows "Нет" (no) on the
            // window color.
            tCell = new TableCellDto
            {
                ColumnId = "5C322345-9B66-4596-A88B-D3DFA6687727",
                CellType = TableCellTypes.String,
                Value = contr.TarifChanged ? "Да" : "Нет",
                BackColor = ColorUtils.ConvertColorToHex(contr.TarifChanged ? Color.Pink : SystemColors.Window)
            };
            row.Cells.Add(tCell);

            tCell = new TableCellDto
            {
                ColumnId = "6ec33b0e-61b9-4927-8df7-748bfe1f5a3f",
                CellType = TableCellTypes.String,
                Value = CommonTools.FormatSumm(contr.CurrentDayPrice)
            };
            row.Cells.Add(tCell);

            // The deposit amount's background depends on the deposit state, not on the amount: see
            // GetDepositColor.
            tCell = new TableCellDto
            {
                ColumnId = "833A18B0-4E2E-4824-8DAD-7914EC5EA81F",
                CellType = TableCellTypes.String,
                Value = CommonTools.FormatSumm(contr.DepositSummSt),
                BackColor= ColorUtils.ConvertColorToHex(GetDepositColor(contr.DepositStateSt))
            };
            row.Cells.Add(tCell);

            tCell = new TableCellDto
            {
                ColumnId = "E6115DB6-EB07-46CE-B606-91AB43C75E62",
                CellType = TableCellTypes.String,
                Value = CommonTools.FormatSumm(contr.DepositBalanceSt)
            };
            row.Cells.Add(tCell);

            // The return date is hidden when it equals either system sentinel. The color is still
            // computed from the raw value by GetDepositDateColor, so a blank cell gets whatever
            // color its calendar day produces.
            tCell = new TableCellDto
            {
                ColumnId = "978D5E35-FCEE-4D88-BCF3-871D84E570DE",
                CellType = TableCellTypes.String,
                Value = contr.ReturnDepositDateTime != DateTime2.MaxSystemDate && contr.ReturnDepositDateTime != DateTime2.MinSystemDate ? 
                    contr.ReturnDepositDateTime.ToString(XL.Base.Config.DefaultDateFormat) : "",
                BackColor = ColorUtils.ConvertColorToHex(GetDepositDateColor(contr.ReturnDepositDateTime))
            };
            row.Cells.Add(tCell);

            tCell = new TableCellDto
            {
                ColumnId = "b5ad3c09-5e5e-4194-bf78-f5c758226727",
                CellType = TableCellTypes.String,
                Value = CommonTools.FormatSumm(contr.FinesGBDDCalculatedSumSt)
            };
            row.Cells.Add(tCell);

            // Any fines balance above zero turns the cell pink; zero or less keeps the window
            // color.
            tCell = new TableCellDto
            {
                ColumnId = "18a6110b-2f8d-498c-8b57-4145c7d947b0",
                CellType = TableCellTypes.String,
                Value = CommonTools.FormatSumm(contr.FinesGBDDBalanceSt),
                BackColor= ColorUtils.ConvertColorToHex(contr.FinesGBDDBalanceSt > 0 ? Color.Pink : SystemColors.Window)
            };
            row.Cells.Add(tCell);

            // Balance colors follow the sign: a negative balance is pink, a positive one
            // aquamarine, and exactly zero keeps the window color. The client balance cell below
            // uses the same rule.
            tCell = new TableCellDto
            {
                ColumnId = "04935D95-701F-4DA7-99EF-061FF72613D6",
                CellType = TableCellTypes.String,
                Value = CommonTools.FormatSumm(contr.TotalBalanceSumSt),
                BackColor = ColorUtils.ConvertColorToHex(contr.TotalBalanceSumSt < 0 ? Color.Pink : contr.TotalBalanceSumSt > 0 ? Color.Aquamarine : SystemColors.Window)
            };
            row.Cells.Add(tCell);

            tCell = new TableCellDto
            {
                ColumnId = "50dd6346-b1dd-44a3-8b1d-f68bb37d8a34",
                CellType = TableCellTypes.String,
                Value = CommonTools.FormatSumm(contr.ClientBalance),
                BackColor = ColorUtils.ConvertColorToHex(contr.ClientBalance < 0 ? Color.Pink : contr.ClientBalance > 0 ? Color.Aquamarine : SystemColors.Window)
            };
            row.Cells.Add(tCell);

            // Shown only after MinSystemDate, with the year left out when it is the current year.
            // The cell is pink when that date has passed by local time and the primary service is
            // not fully paid. Example: 60 percent paid with a date of yesterday gives pink, while
            // 100 percent paid stays plain.
            tCell = new TableCellDto
            {
                ColumnId = "a761cd9f-cce1-440c-9a91-87545ecd3c32",
                CellType = TableCellTypes.String,
                Value = contr.PaymentBeforeDate > DateTime2.MinSystemDate ?
                    contr.PaymentBeforeDate.ToString(contr.PaymentBeforeDate.Year == DateTime.Now.Year ? XL.Base.Config.NotYearTimeMediumFormat : XL.Base.Config.DefaultTimeMediumFormat) : "",
                BackColor = ColorUtils.ConvertColorToHex(contr.PaymentBeforeDate > DateTime2.MinSystemDate &&
                            contr.PaymentBeforeDate < DateTime.Now &&
                            contr.PrimaryServicePaymentPercent < 100 ? Color.Pink : SystemColors.Window)
            };
            row.Cells.Add(tCell);

            // The "#.##" format keeps up to two decimals and prints no digit for zero. For
            // example, 66.666 renders as "66.67", 50 as "50", and 0 as an empty string.
            tCell = new TableCellDto
            {
                ColumnId = "74fb6a52-153c-40ed-9a7e-ae1867409d1a",
                CellType = TableCellTypes.String,
                Value = contr.PrimaryServicePaymentPercent.ToString("#.##")
            };
            row.Cells.Add(tCell);

            // MaxSystemDate means the contract has no debt and renders as "0". Otherwise the count
            // is the number of whole calendar days from the first debt date to today. Example: a
            // first debt three days ago renders as "3".
            tCell = new TableCellDto
            {
                ColumnId = "689B6D32-DCB3-4377-BFA1-5072C3E639B2",
                CellType = TableCellTypes.String,
                Value = contr.FirstDebtDateSt != DateTime2.MaxSystemDate? 
                          (DateTime.Now.Date - contr.FirstDebtDateSt.Date).Days.ToString():
                          0.ToString(),               
            };
            row.Cells.Add(tCell);

            // The text comes from the contract's state string, while the background depends on
            // both the state and the contract type through XpContractsHelper.
            tCell = new TableCellDto
            {
                ColumnId = "04C3BB56-9FCC-48FF-8757-37866F1BF4FB",
                CellType = TableCellTypes.String,
                Value = contr.StateString,
                BackColor = ColorUtils.ConvertColorToHex(XpContractsHelper.GetStateColor(contr.ProkatContractStateSt, contr.XPContractType))
            };
            row.Cells.Add(tCell);

            tCell = new TableCellDto
            {
                ColumnId = "c7d77882-339c-48ca-9fb3-c38ed47b0a24",
                CellType = TableCellTypes.String,
                Value = contr.GetMilleageStString()
            };
            row.Cells.Add(tCell);


            // Shows the sign date of the last entry in ESigns, in collection order, or a blank
            // cell when the contract has no electronic signatures.
            tCell = new TableCellDto
            {
                ColumnId = "9c0ff258-2768-4197-9092-e704393e58f1",
                CellType = TableCellTypes.String,
                Value = contr.ESigns.Any() ? contr.ESigns.Last().SignDate : ""
            };
            row.Cells.Add(tCell);

            tCell = new TableCellDto
            {
                ColumnId = "585f1c57-dd52-4e12-ace8-a1858ff3f8f5",
                CellType = TableCellTypes.String,
                Value = contr.ClientId.ToString()
            };
            row.Cells.Add(tCell);

            tCell = new TableCellDto
            {
                ColumnId = "792F2D1F-C679-461F-856F-EF635D2DEE69",
                CellType = TableCellTypes.String,
                Value = contr.ClientFIO
            };
            row.Cells.Add(tCell);

            tCell = new TableCellDto
            {
                ColumnId = "208024e1-7075-49b2-81d2-92b25b4ac27a",
                CellType = TableCellTypes.String,
                Value = contr.CountClientCountracts.ToString()
            };
            row.Cells.Add(tCell);

            tCell = new TableCellDto
            {
                ColumnId = "5cfec2d7-2fb4-4af7-ab54-70025a755bb4",
                CellType = TableCellTypes.String,
                Value = contr.ClientCardNumber
            };
            row.Cells.Add(tCell);

            tCell = new TableCellDto
            {
                ColumnId = "722eab0e-82c5-408a-aa8e-ba23cf9dfe71",
                CellType = TableCellTypes.String,
                Value = contr.ClientDTO?.DriverLicence ?? "Nrtd"
            };
            row.Cells.Add(tCell);

            // The phone goes through the base factory's RenderPhone together with the caller's
            // personal-data access level, so that helper decides what text the cell shows.
            tCell = new TableCellDto
            {
                ColumnId = "6B23E8AC-16C3-4794-A371-3981143EE159",
                CellType = TableCellTypes.String,
                Value = RenderPhone(personalDataAccessLevel, contr.MainPhone)
            };
            row.Cells.Add(tCell);

            tCell = new TableCellDto
            {
                ColumnId = "bfcfa518-c521-4f0c-9c88-45cc86da3861",
                CellType = TableCellTypes.String,
                Value = contr.CompanyName
            };
            row.Cells.Add(tCell);

            // RenderFlags is the only statement that assigns the out parameter userFlags. C#
            // requires an out parameter to be assigned before the method returns, so this call
            // cannot be removed or made conditional.
            tCell = new TableCellDto
            {
                ColumnId = "A5E6A19B-A811-4B62-8FD3-2731B36493AE",
                CellType = TableCellTypes.String,
                Value = base.RenderFlags(currentUser, nameof(BaseObjectTypes.BaseXPContractModule), contr.Flags, out userFlags)
            };
            row.Cells.Add(tCell);
            // The tasks column is always emitted with an empty value so the row keeps a cell for
            // that id.
            tCell = new TableCellDto
            {
                ColumnId = "5E7B4AE2-3817-47AA-84B9-70D72580FA0E",
                CellType = TableCellTypes.String,
                Value = ""
            };
            row.Cells.Add(tCell);

            // When the contract has no last event comment, the `?.` leaves this cell's value null
            // rather than an empty string.
            tCell = new TableCellDto
            {
                ColumnId = "5C6F3B1C-75A7-4EEE-BB37-A60E923E8944",
                CellType = TableCellTypes.String,
                Value = contr.LastEventTapeComment?.Description
            };
            row.Cells.Add(tCell);

            tCell = new TableCellDto
            {
                ColumnId = "adda15ce-ec6a-4176-b41d-132197fe7ee4",
                CellType = TableCellTypes.String,
                Value = contr.ClientPrimaryComment
            };
            row.Cells.Add(tCell); 

            // The client's legal status enum is turned into text by ToBaseViewRepresentation,
            // under the legal status column id.
            tCell = new TableCellDto
            {
                ColumnId = "9EDE25F2-562F-4A2F-874E-21D38192FEF7",
                CellType = TableCellTypes.String,
                Value = contr.ClientLegalStatus.ToBaseViewRepresentation()
            };
            row.Cells.Add(tCell); 
            tCell = new TableCellDto
            {
                ColumnId = "9EDE25F2-562F-4A2F-874E-21D38192FEF7",
                CellType = TableCellTypes.String,
                Value = contr.ClientLegalStatus.ToBaseViewRepresentation()
            };
            row.Cells.Add(tCell);tCell = new TableCellDto

            {
                ColumnId = "3E8121D5-3B51-497B-A46D-D9E0E043D654",
                CellType = TableCellTypes.String,
                Value = contr.ClientLoyaltyStatus.ToBaseViewRepresentation()
            };
            row.Cells.Add(tCell);
            // The ten custom attributes are copied unchanged into the columns titled by
            // Config.ContractAttributeTitle1 to 10, in matching order.
            tCell = new TableCellDto
            {
                ColumnId = "5BFBF9F9-36FA-4F9A-B676-3B952E30CDC3",
                CellType = TableCellTypes.String,
                Value = contr.CustomAttribute1
            };
            row.Cells.Add(tCell);
            tCell = new TableCellDto
            {
                ColumnId = "64A72667-6CA4-4833-9487-DA3570C34978",
                CellType = TableCellTypes.String,
                Value = contr.CustomAttribute2
            };
            row.Cells.Add(tCell);
            tCell = new TableCellDto
            {
                ColumnId = "57B8D7CC-6B5E-4FE8-B036-B4E2D5913E5B",
                CellType = TableCellTypes.String,
                Value = contr.CustomAttribute3
            };
            row.Cells.Add(tCell);
            tCell = new TableCellDto
            {
                ColumnId = "4AB6DD07-7B9D-408A-82EC-5C9E91B66FA8",
                CellType = TableCellTypes.String,
                Value = contr.CustomAttribute4
            };
            row.Cells.Add(tCell);
            tCell = new TableCellDto
            {
                ColumnId = "71D9BB14-5EA6-4EAA-A4D5-BB97A48C79A2",
                CellType = TableCellTypes.String,
                Value = contr.CustomAttribute5
            };
            row.Cells.Add(tCell);
            tCell = new TableCellDto
            {
                ColumnId = "783D4C49-3254-46AA-84F2-80FE1E911B10",
                CellType = TableCellTypes.String,
                Value = contr.CustomAttribute6
            };
            row.Cells.Add(tCell);
            tCell = new TableCellDto
            {
                ColumnId = "53BF1276-3E4E-48A8-B7C8-9C60150093E1",
                CellType = TableCellTypes.String,
                Value = contr.CustomAttribute7
            };
            row.Cells.Add(tCell);
            tCell = new TableCellDto
            {
                ColumnId = "39C8956D-8324-4E57-B62B-D4DF505509BA",
                CellType = TableCellTypes.String,
                Value = contr.CustomAttribute8
            };
            row.Cells.Add(tCell);
            tCell = new TableCellDto
            {
                ColumnId = "E5ED60CE-24A8-4E1F-82CF-14A10889B6B7",
                CellType = TableCellTypes.String,
                Value = contr.CustomAttribute9
            };
            row.Cells.Add(tCell);
            tCell = new TableCellDto
            {
                ColumnId = "3ED9518D-A348-462A-97F9-5C287326CA89",
                CellType = TableCellTypes.String,
                Value = contr.CustomAttribute10
            };
            row.Cells.Add(tCell);
            // Any positive receivable id shows "Да" (yes); zero or a negative id shows "Нет" (no).
            tCell = new TableCellDto
            {
                ColumnId = "6B0556D3-ED84-4228-9FFC-697A162BECF1",
                CellType = TableCellTypes.String,
                Value = contr.AccountsReceivableId > 0 ? "Да" : "Нет"
            };
            row.Cells.Add(tCell);

            // The title and background come from the method-of-use dictionary entry. Without one,
            // the cell is blank with the window color.
            tCell = new TableCellDto
            {
                ColumnId = "2AD3E58F-4602-41B0-86DA-76C7310E5B35",
                CellType = TableCellTypes.String,
                Value = contr.ContractMethodOfUseObject?.Title ?? "",
                BackColor = ColorUtils.ConvertColorToHex(ColorUtils.ConvertToColor(contr.ContractMethodOfUseObject?.ColorCode, SystemColors.Window))
            };
            row.Cells.Add(tCell);
            // The cells for the managers at each stage of the contract turn a null name into an
            // empty string.
            tCell = new TableCellDto
            {
                ColumnId = "97707c52-b3da-46c3-b1ef-4f6c801988e3",
                CellType = TableCellTypes.String,
                Value = contr.RequestCreatorManagerFIO ?? ""
            };
            row.Cells.Add(tCell);
            tCell = new TableCellDto
            {
                ColumnId = "d6750464-c728-4efd-92f6-91516b87c029",
                CellType = TableCellTypes.String,
                Value = contr.OpenedDogovorManagerFIO ?? ""
            };
            row.Cells.Add(tCell);
            tCell = new TableCellDto
            {
                ColumnId = "a83d8c01-fb93-4a35-94e3-28e3b51daee0",
                CellType = TableCellTypes.String,
                Value = contr.ContractSignManageFIO ?? ""
            };
            row.Cells.Add(tCell);
            tCell = new TableCellDto
            {
                ColumnId = "803d221d-0e8e-4991-b7c9-5a2a2755f779",
                CellType = TableCellTypes.String,
                Value = contr.FirstPaymentManagerFIO ?? ""
            };
            row.Cells.Add(tCell);
            tCell = new TableCellDto
            {
                ColumnId = "fcb3202b-6c8f-47be-bec1-d444ae81d8fe",
                CellType = TableCellTypes.String,
                Value = contr.ClosedDogovorManagerFIO ?? ""
            };
            row.Cells.Add(tCell);
            tCell = new TableCellDto
            {
                ColumnId = "6d80d124-d910-4c7c-84cb-941ec1b4cd3b",
                CellType = TableCellTypes.String,
                Value = contr.OutActManagerFIO ?? ""
            };
            row.Cells.Add(tCell);
            tCell = new TableCellDto
            {
                ColumnId = "7cb56feb-3240-49e4-8494-585379a63217",
                CellType = TableCellTypes.String,
                Value = contr.InActManagerFIO ?? ""
            };
            row.Cells.Add(tCell);
            // The KPI manager cells follow the same null-to-empty rule. Their column titles are
            // read from configuration in GetColumns, with a fixed "KPI-" label as the fallback.
            tCell = new TableCellDto
            {
                ColumnId = "f5089964-056d-421e-a154-96cd34b66f1a",
                CellType = TableCellTypes.String,
                Value = contr.KPIManagerName_1 ?? ""
            };
            row.Cells.Add(tCell);
            tCell = new TableCellDto
            {
                ColumnId = "32d8fabe-7098-4647-8bde-64f7887eb174",
                CellType = TableCellTypes.String,
                Value = contr.KPIManagerName_2 ?? ""
            };
            row.Cells.Add(tCell);
            tCell = new TableCellDto
            {
                ColumnId = "7daf8333-a246-42d7-84f7-33ed9ffedd98",
                CellType = TableCellTypes.String,
                Value = contr.KPIManagerName_3 ?? ""
            };
            row.Cells.Add(tCell);
            // A request id of zero or less is treated as "no request" and renders blank.
            tCell = new TableCellDto
            {
                ColumnId = "dd5a052c-6a91-421b-8766-cc5eec4487c1",
                CellType = TableCellTypes.String,
                Value = contr.RequestId > 0 ? contr.RequestId.ToString() : ""
            };
            row.Cells.Add(tCell);

            // The finished row holds one cell per column id, added in the order of GetColumns.
            return row;
        }

        #endregion

        #region вспомогательные методы


        /// <summary>
        /// Maps a deposit state to a background color: pink for overdraft, aquamarine for
        /// overpayment, and the window color for every other state.
        /// </summary>
        private Color GetDepositColor(DepositStates state)
        {
            switch (state)
            {
                case DepositStates.Overdraft:
                    return Color.Pink;

                case DepositStates.Overpaid:
                    return Color.Aquamarine;
                    
                default:
                    return SystemColors.Window;
            }
        }

        /// <summary>
        /// Compares calendar days only, against today's local date. Example: if today is the 10th,
        /// a date on the 9th gives pink, the 10th gives yellow and the 11th gives the window color.
        /// </summary>
        private Color GetDepositDateColor(DateTime date)
        {
            if(date.Date < DateTime.Now.Date)
            {
                return Color.Pink;
            }
            // Reached only when the date is not earlier than today, so an equal day means today
            // and anything later falls through to the window color.
            if(date.Date == DateTime.Now.Date)
            {
                return Color.Yellow;
            }
            return SystemColors.Window;
        }

        #endregion
    }
}
