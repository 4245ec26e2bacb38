/*
 * Builds what the client needs to show acts: a view object per act, the filter panel, the column
 * list and one table row per act. GetDtoObject turns a view type into one of three BaseActDto
 * subclasses that wrap the act. GetFilter adds act-specific fields after the base filter fields.
 * GetColumns declares the columns by string id, and RenderTableRow fills cells whose ColumnId
 * values reuse those same ids, so the two methods must be changed together. DefaultSortColumn
 * points at the id of the "Код" column, and DefaultSortDirection sorts it descending.
 */
using System;
using System.Collections.Generic;
using XL.Base.Modules.DtoFactory;
using XL.Base.Modules.DtoFactory.Classes;
using XL.Base.Modules.DtoFactory.Classes.Filters;
using XL.Base.TableViewSettings;

namespace MELVANOR.Common.Modules.Acts
{
    /// <summary>
    /// Класс фабрики, генерирует представления для модуля актов
    /// </summary>
    public class ActDtoFactory : BaseDtoFactory
    {
        /// <summary>
        /// Возвращает объект представления (BaseObjectViewDto) для модуля акта
        /// </summary>
        /// <param name="dtoViewType">Тип клиентского представления</param>
        /// <param name="customViewName">Имя кастомного представления, если objectViewType = Custom</param>
        /// <param name="filter">Фильтр</param>
        /// <param name="item">Юнит акта, для которого генерируется клиентское представление</param>
        /// <param name="userProfile">Профайл пользователя-владельца сессии</param>
        /// <returns>Объект представления</returns>
        public override XL.Base.Modules.DtoFactory.Classes.BaseObjectViewDto GetDtoObject(XL.Base.Modules.DtoFactory.Classes.DtoObjectViewType dtoViewType, string customViewName, Dictionary<string, string> filter, XL.Base.Common.BaseObjects.Contracts.IBaseObject item, XL.Base.Users.Dto.UserProfileDto userProfile)
        {
            // A null item returns null at once, before any cast or view object is made.
            if (item == null) return null;
            // The variable stays null for any view type the switch does not list, Custom included,
            // and such requests return null. Only dtoViewType decides which class is built.
            BaseObjectViewDto result = null;

            // The generic IBaseObject is read as XPActInfo because the act view constructors take
            // that type. The same reference goes to whichever constructor runs.
            var mainObj = item as MELVANOR.Common.Acts.XPActInfo;

            // Each case builds a different BaseActDto subclass. Each subclass passes its own
            // DtoObjectViewType to BaseObjectViewDto: ContextView, PrimaryRepresentation or
            // LiteRepresentation, matching the case that built it.
            switch (dtoViewType)
            {
                case DtoObjectViewType.ContextView:
                    result = new ContextViewActDto(mainObj, userProfile);
                    break;

                case DtoObjectViewType.PrimaryRepresentation:
                    result = new PrimaryActDto(mainObj, userProfile);
                    break;

                case DtoObjectViewType.LiteRepresentation:
                    result = new LiteViewActDto(mainObj, userProfile);
                    break;
            }

            return result;
        }

        /// <summary>
        /// Представление фильтра для модуля актов
        /// </summary>
        /// <param name="currentValues"></param>
        /// <param name="currentFilials"></param>
        /// <param name="currentCompanies"></param>
        /// <returns></returns>
        public override FilterDto GetFilter(Dictionary<string, string> currentValues, List<XL.Base.Filials.FilialSimpleDTO> currentFilials, List<XL.Base.Companies.CompanySimpleDTO> currentCompanies)
        {
            // The base filter is built first. Every field below is appended to
            // result.PrimaryFields, and the order of the Add calls is the order of the fields in
            // that list.
            var result = base.GetFilter(currentValues, currentFilials, currentCompanies);

            // Both locals are reused. Each block gives type (or sub) a new FilterFieldDto before
            // setting it, so no settings carry over from the previous field.
            FilterFieldDto type = null;
            FilterFieldDto sub = null;

            // Тип акта
            type = new FilterFieldDto();

            // This is the act-type combobox. Each option value is the integer of an ActTypes
            // member written as a string: a member with value 2 would become "2". Titles come from
            // XL.Base.Acts.ActsExtention. Four act types are offered.
            type.FieldTitle = "Тип акта";
            type.FieldType = FilterFieldTypes.Combobox;
            type.FieldId = "ddlActType";

            type.Values = new List<FilterFieldValueDto>();
            // "-1" is the catch-all option titled "Неважно". The contract-type, act-state and
            // sign-state comboboxes below start their lists the same way.
            type.Values.Add(new FilterFieldValueDto() { Value = "-1", Title = "Неважно" });
            type.Values.Add(new FilterFieldValueDto() { Value = $"{(int)XL.Base.Acts.ActTypes.ProviderRegular}", Title = XL.Base.Acts.ActsExtention.ToBaseViewRepresentation(XL.Base.Acts.ActTypes.ProviderRegular) });
            type.Values.Add(new FilterFieldValueDto() { Value = $"{(int)XL.Base.Acts.ActTypes.Client}", Title = XL.Base.Acts.ActsExtention.ToBaseViewRepresentation(XL.Base.Acts.ActTypes.Client) });
            type.Values.Add(new FilterFieldValueDto() { Value = $"{(int)XL.Base.Acts.ActTypes.ClientReturn}", Title = XL.Base.Acts.ActsExtention.ToBaseViewRepresentation(XL.Base.Acts.ActTypes.ClientReturn) });
            type.Values.Add(new FilterFieldValueDto() { Value = $"{(int)XL.Base.Acts.ActTypes.Inventory}", Title = XL.Base.Acts.ActsExtention.ToBaseViewRepresentation(XL.Base.Acts.ActTypes.Inventory) });

            // The default equals the "-1" option, so the field starts on the catch-all choice.
            type.DefaultValue = "-1";

            result.PrimaryFields.Add(type);

            // Тип договора
            type = new FilterFieldDto();

            // The contract-type combobox offers four XPContractBaseTypes members. Titles come from
            // BaseXPContractExtensions.ToBaseViewRentRepresentation, the same renderer
            // RenderTableRow uses for the contract-type cell, so option titles and cell text come
            // from one source.
            type.FieldTitle = "Тип договора";
            type.FieldType = FilterFieldTypes.Combobox;
            type.FieldId = "ddlContractType";

            type.Values = new List<FilterFieldValueDto>();
            type.Values.Add(new FilterFieldValueDto() { Value = "-1", Title = "Неважно" });
            type.Values.Add(new FilterFieldValueDto() { Value = $"{(int)MELVANOR.Common.Contracts.Base.XPContractBaseTypes.Delivery}", Title = MELVANOR.Common.Contracts.Base.View.BaseXPContractExtensions.ToBaseViewRentRepresentation(MELVANOR.Common.Contracts.Base.XPContractBaseTypes.Delivery) });
            type.Values.Add(new FilterFieldValueDto() { Value = $"{(int)MELVANOR.Common.Contracts.Base.XPContractBaseTypes.Repairment}", Title = MELVANOR.Common.Contracts.Base.View.BaseXPContractExtensions.ToBaseViewRentRepresentation(MELVANOR.Common.Contracts.Base.XPContractBaseTypes.Repairment) });
            type.Values.Add(new FilterFieldValueDto() { Value = $"{(int)MELVANOR.Common.Contracts.Base.XPContractBaseTypes.Regular}", Title = MELVANOR.Common.Contracts.Base.View.BaseXPContractExtensions.ToBaseViewRentRepresentation(MELVANOR.Common.Contracts.Base.XPContractBaseTypes.Regular) });
            type.Values.Add(new FilterFieldValueDto() { Value = $"{(int)MELVANOR.Common.Contracts.Base.XPContractBaseTypes.VehicleMovement}", Title = MELVANOR.Common.Contracts.Base.View.BaseXPContractExtensions.ToBaseViewRentRepresentation(MELVANOR.Common.Contracts.Base.XPContractBaseTypes.VehicleMovement) });

            type.DefaultValue = "-1";

            result.PrimaryFields.Add(type);

            // Поля "Дата" - За период
            type = new FilterFieldDto();

            // The plan date range is a group field with no FieldType that holds two DateTimeSimple
            // sub-fields. Its FieldId is "subField-" followed by the two child ids joined by a
            // hyphen; the fact and last-modification groups use the same pattern.
            type.FieldTitle = "План";
            type.FieldId = "subField-datePlanFrom-datePlanTo";
            type.SubItems = new List<XL.Base.Modules.DtoFactory.Classes.Filters.FilterFieldDto>();

            // The group is added to the filter before its children exist. The list holds the same
            // FilterFieldDto reference, so sub-fields added to type.SubItems afterwards still
            // appear in the returned filter.
            result.PrimaryFields.Add(type);

            sub = new XL.Base.Modules.DtoFactory.Classes.Filters.FilterFieldDto();
            sub.FieldTitle = "с";
            sub.FieldId = "datePlanFrom";
            // Both bounds start disabled with an empty default instead of a date. Every range
            // bound in this method is set up the same way.
            sub.Disabled = true;
            sub.FieldType = XL.Base.Modules.DtoFactory.Classes.Filters.FilterFieldTypes.DateTimeSimple;
            sub.DefaultValue = "";
            type.SubItems.Add(sub);

            sub = new XL.Base.Modules.DtoFactory.Classes.Filters.FilterFieldDto();
            sub.FieldTitle = "по";
            sub.FieldId = "datePlanTo";
            sub.Disabled = true;
            sub.FieldType = XL.Base.Modules.DtoFactory.Classes.Filters.FilterFieldTypes.DateTimeSimple;
            sub.DefaultValue = "";
            type.SubItems.Add(sub);

            // Даты - За период, Факт
            type = new FilterFieldDto();

            // The fact date range mirrors the plan group, using the child ids dateFactFrom and
            // dateFactTo.
            type.FieldTitle = "Факт";
            type.FieldId = "subField-dateFactFrom-dateFactTo";
            type.SubItems = new List<XL.Base.Modules.DtoFactory.Classes.Filters.FilterFieldDto>();

            result.PrimaryFields.Add(type);

            sub = new XL.Base.Modules.DtoFactory.Classes.Filters.FilterFieldDto();
            sub.FieldTitle = "с";
            sub.FieldId = "dateFactFrom";
            sub.Disabled = true;
            sub.FieldType = XL.Base.Modules.DtoFactory.Classes.Filters.FilterFieldTypes.DateTimeSimple;
            sub.DefaultValue = "";
            type.SubItems.Add(sub);

            sub = new XL.Base.Modules.DtoFactory.Classes.Filters.FilterFieldDto();
            sub.FieldTitle = "по";
            sub.FieldId = "dateFactTo";
            sub.Disabled = true;
            sub.FieldType = XL.Base.Modules.DtoFactory.Classes.Filters.FilterFieldTypes.DateTimeSimple;
            sub.DefaultValue = "";
            type.SubItems.Add(sub);

            // Филиалы
            type = base.GetUserCheckedFilialsField("ddlFilials", "Филиал парковки", currentFilials, currentValues);

            result.PrimaryFields.Add(type);

            // Статус акта
            type = new FilterFieldDto();

            // The act-state combobox lists seven ActStates members. Titles come from
            // XL.Base.Acts.View.ActsExtention, which is a different class from the ActsExtention
            // used for act types. The same renderer fills the status cell in RenderTableRow.
            type.FieldTitle = "Статус акта";
            type.FieldType = FilterFieldTypes.Combobox;
            type.FieldId = "ddlActState";

            type.Values = new List<FilterFieldValueDto>();
            type.Values.Add(new FilterFieldValueDto() { Value = "-1", Title = "Неважно" });
            type.Values.Add(new FilterFieldValueDto() { Value = $"{(int)XL.Base.Acts.ActStates.FillingIn}", Title = XL.Base.Acts.View.ActsExtention.ToBaseViewRentRepresentation(XL.Base.Acts.ActStates.FillingIn) });
            type.Values.Add(new FilterFieldValueDto() { Value = $"{(int)XL.Base.Acts.ActStates.NotRequired}", Title = XL.Base.Acts.View.ActsExtention.ToBaseViewRentRepresentation(XL.Base.Acts.ActStates.NotRequired) });
            type.Values.Add(new FilterFieldValueDto() { Value = $"{(int)XL.Base.Acts.ActStates.Signed}", Title = XL.Base.Acts.View.ActsExtention.ToBaseViewRentRepresentation(XL.Base.Acts.ActStates.Signed) });
            type.Values.Add(new FilterFieldValueDto() { Value = $"{(int)XL.Base.Acts.ActStates.Agreed}", Title = XL.Base.Acts.View.ActsExtention.ToBaseViewRentRepresentation(XL.Base.Acts.ActStates.Agreed) });
            type.Values.Add(new FilterFieldValueDto() { Value = $"{(int)XL.Base.Acts.ActStates.Added}", Title = XL.Base.Acts.View.ActsExtention.ToBaseViewRentRepresentation(XL.Base.Acts.ActStates.Added) });
            type.Values.Add(new FilterFieldValueDto() { Value = $"{(int)XL.Base.Acts.ActStates.Imported}", Title = XL.Base.Acts.View.ActsExtention.ToBaseViewRentRepresentation(XL.Base.Acts.ActStates.Imported) });
            type.Values.Add(new FilterFieldValueDto() { Value = $"{(int)XL.Base.Acts.ActStates.Cancelled}", Title = XL.Base.Acts.View.ActsExtention.ToBaseViewRentRepresentation(XL.Base.Acts.ActStates.Cancelled) });

            type.DefaultValue = "-1";

            result.PrimaryFields.Add(type);

            // Статус подписания
            type = new FilterFieldDto();

            // The sign-state combobox has both the "-1" option and the ActSignState.Any member as
            // separate entries, each with its own value. Titles come from ActSignStateExtention,
            // which also renders the sign-state cell.
            type.FieldTitle = "Статус подписания";
            type.FieldType = FilterFieldTypes.Combobox;
            type.FieldId = "ddlActSignState";

            type.Values = new List<FilterFieldValueDto>();
            type.Values.Add(new FilterFieldValueDto() { Value = "-1", Title = "Неважно" });
            type.Values.Add(new FilterFieldValueDto() { Value = $"{(int)XL.Base.Acts.ActSignState.Any}", Title = XL.Base.Acts.ActSignStateExtention.ToBaseViewRepresentation(XL.Base.Acts.ActSignState.Any) });
            type.Values.Add(new FilterFieldValueDto() { Value = $"{(int)XL.Base.Acts.ActSignState.NotSigned}", Title = XL.Base.Acts.ActSignStateExtention.ToBaseViewRepresentation(XL.Base.Acts.ActSignState.NotSigned) });
            type.Values.Add(new FilterFieldValueDto() { Value = $"{(int)XL.Base.Acts.ActSignState.ProviderSigned}", Title = XL.Base.Acts.ActSignStateExtention.ToBaseViewRepresentation(XL.Base.Acts.ActSignState.ProviderSigned) });
            type.Values.Add(new FilterFieldValueDto() { Value = $"{(int)XL.Base.Acts.ActSignState.Synchronized}", Title = XL.Base.Acts.ActSignStateExtention.ToBaseViewRepresentation(XL.Base.Acts.ActSignState.Synchronized) });

            type.DefaultValue = "-1";

            result.PrimaryFields.Add(type);

            // Есть новые повреждения
            type = new FilterFieldDto();

            // The new-damages field is a checkbox. Unlike the comboboxes it has no option list,
            // and its default is "0" instead of "-1".
            type.FieldTitle = "Есть новые повреждения";
            type.FieldType = FilterFieldTypes.CheckBox;
            type.FieldId = "chbNewDamages";

            type.DefaultValue = "0";

            result.PrimaryFields.Add(type);

            // Поля "Последнее изменение" - За период
            type = new FilterFieldDto();

            // The last-modification range follows the plan and fact group pattern. Its child ids
            // are dtLastModificationFrom and dtLastModificationTo, and the group id is built from
            // them.
            type.FieldTitle = "Последнее изменение";
            type.FieldId = "subField-dtLastModificationFrom-dtLastModificationTo";
            type.SubItems = new List<FilterFieldDto>();

            result.PrimaryFields.Add(type);

            sub = new XL.Base.Modules.DtoFactory.Classes.Filters.FilterFieldDto();
            sub.FieldTitle = "с";
            sub.FieldId = "dtLastModificationFrom";
            sub.Disabled = true;
            sub.FieldType = XL.Base.Modules.DtoFactory.Classes.Filters.FilterFieldTypes.DateTimeSimple;
            sub.DefaultValue = "";
            type.SubItems.Add(sub);

            sub = new XL.Base.Modules.DtoFactory.Classes.Filters.FilterFieldDto();
            sub.FieldTitle = "по";
            sub.FieldId = "dtLastModificationTo";
            sub.Disabled = true;
            sub.FieldType = XL.Base.Modules.DtoFactory.Classes.Filters.FilterFieldTypes.DateTimeSimple;
            sub.DefaultValue = "";
            type.SubItems.Add(sub);

            // The result is the base filter with the act fields appended in the order added above.
            return result;
        }

        /// <summary>
        /// Колонка для сортировки таблицы представления
        /// </summary>
        public override string DefaultSortColumn
        {
            // This is the same id string as the "Код" column in GetColumns and the ItemID cell in
            // RenderTableRow. If one changes without the others, the default sort column no longer
            // names a declared column.
            get { return "9458FACF-70B5-4CFE-8DE8-8503C5E9E157"; }
        }

        /// <summary>
        /// Направление сортировки таблицы представления
        /// </summary>
        public override Atis.Aquilon2.Core.SortModes DefaultSortDirection
        {
            // Together with the code column, this sorts rows by code, descending, by default.
            get { return Atis.Aquilon2.Core.SortModes.DESC; }
        }

        /// <summary>
        /// Колонки
        /// </summary>
        public override List<ColumnSettings> GetColumns()
        {
            // A new list is built on every call. Each entry's first argument is the column id that
            // RenderTableRow writes into TableCellDto.ColumnId. Several entries set IsUsage to
            // false in an object initializer; the others keep whatever value the constructor
            // gives.
            return new List<ColumnSettings>() {
                new ColumnSettings("9458FACF-70B5-4CFE-8DE8-8503C5E9E157", "Код", 70, false, "-4"),
                new ColumnSettings("712db651-8371-4926-8fac-0b1bc1a6a710", "Последнее изменение", 120, false, "-5"){ IsUsage = false},

                new ColumnSettings("DB971E74-074A-4146-A9AD-D3ACB64BCFD1", "План", 110, true, "plannedTime"),
                new ColumnSettings("BEBA787F-0C3B-41E7-9905-55432AA461A7", "Факт", 110, true, "clientTime"),

                new ColumnSettings("FEADEDD1-49DC-4F11-B9C9-7B0CABDFF4A4", "Автомобиль", 300, true, "autoTitle"),
                new ColumnSettings("67C235DE-BC47-4999-B397-3DB65E050FB4", "Пробег", 80, true, "MilleageSt"),
                new ColumnSettings("FE6F3862-69AA-433A-9227-F41D5380CF82", "Топливо", 80, true, "FuelCountSt"){IsUsage = false},

                new ColumnSettings("322460DF-4372-46DB-AD07-51CAB5243EF9", "Тип акта", 150, true, "-1"),
                new ColumnSettings("8ADCFE1B-2241-4777-9BFB-A1DBB140972F", "Тип договора", 150, true, "contractCustomType"),

                new ColumnSettings("6546F29F-677D-4733-89C2-36B9326C1198", "Сотрудник", 150, false, "5"),
                new ColumnSettings("BEB51D20-7796-4C12-BFCB-3D7D36C7978C", "Сотрудник.Код", 70, false, "userId"){IsUsage = false},
                new ColumnSettings("6D367AFE-64B0-4DDF-A993-2E8C308CA7ED", "Статус", 140, true, "actState"),

                new ColumnSettings("99211C4B-794E-4CA2-A8BA-921DB47A260B", "Статус подписания", 140, true, "ActSignState"){IsUsage = false},

                new ColumnSettings("B7A61080-B369-49B7-80F3-2E51F8905201", "Договор", 100, false, "dogId"),
                new ColumnSettings("378ED6C7-65FE-4987-BF32-58D361043B59", "Договор.Код", 70, false, "dogId"){IsUsage = false},

                new ColumnSettings("1262F43B-CF8C-4E3B-84C5-9FC1C47360A6", "Клиент", 250, false, "-12"),
                new ColumnSettings("09068C5F-BC53-45E9-926C-0AB9C6A84478", "Клиент.Код", 70, false, "clientId"){IsUsage = false},

                new ColumnSettings("4EE6F67A-A64E-4074-9FF1-DF70ADB0A70C", "Парковка", 100, false, "filialId"),
            };
        }

        /// <summary>
        /// Генерация строки таблицы
        /// </summary>
        /// <param name="currentUser">Пользователь, для которого генерируется таблица объектов</param>
        /// <param name="obj">Элемент, для которого генерируется строка таблицы</param>
        /// <param name="userFlags">Позиции флагов</param>
        /// <param name="personalDataAccessLevel">Уровень открытия персональных данных</param>
        /// <returns></returns>
        public override TableRowDto RenderTableRow(Atis.Aquilon2.Core.User currentUser, XL.Base.UserRoles.RoleModuleSettings.CommonPermitionLevels personalDataAccessLevel, XL.Base.Common.BaseObjects.Contracts.IBaseObject obj, out System.Collections.Generic.IEnumerable<XL.Base.Flags.FlagInfo> userFlags)
        {
            // The row needs act-specific properties, so obj is read as XPActInfo.
            var item = obj as MELVANOR.Common.Acts.XPActInfo;

            // The row's Id and Title come from the base-object identity (BaseObjectId,
            // BaseObjectName), separate from the cells.
            var result = new XL.Base.Modules.DtoFactory.Classes.TableRowDto()
            {
                Id = item.BaseObjectId,
                Title = item.BaseObjectName,
                Cells = new System.Collections.Generic.List<XL.Base.Modules.DtoFactory.Classes.TableCellDto>()
            };

            // One cell variable is reused. Each block assigns a new TableCellDto before filling
            // it, so every added cell is a separate object.
            XL.Base.Modules.DtoFactory.Classes.TableCellDto cell = null;

            // Код
            cell = new XL.Base.Modules.DtoFactory.Classes.TableCellDto();
            // The code cell is a Link holding ItemID as text. Its ColumnId is also the
            // DefaultSortColumn.
            cell.ColumnId = "9458FACF-70B5-4CFE-8DE8-8503C5E9E157";
            cell.CellType = XL.Base.Modules.DtoFactory.Classes.TableCellTypes.Link;
            cell.Value = item.ItemID.ToString();
            result.Cells.Add(cell);

            // Последнее изменение
            cell = new XL.Base.Modules.DtoFactory.Classes.TableCellDto();
            // No CellType is set here, so this cell keeps TableCellDto's default. A date not later
            // than DateTime2.MinSystemDate shows as an empty string; a later one is formatted with
            // DefaultDateFormat. The plan and fact cells use DefaultTimeMediumFormat instead.
            cell.ColumnId = "712db651-8371-4926-8fac-0b1bc1a6a710";
            cell.Value = item.DBItem.LastModification > A2.Libs.DateTime2.MinSystemDate ? item.DBItem.LastModification.ToString(XL.Base.Config.DefaultDateFormat) : "";
            result.Cells.Add(cell);

            // План
            cell = new XL.Base.Modules.DtoFactory.Classes.TableCellDto();
            cell.ColumnId = "DB971E74-074A-4146-A9AD-D3ACB64BCFD1";
            cell.CellType = XL.Base.Modules.DtoFactory.Classes.TableCellTypes.Label;
            // Same MinSystemDate check: a planned time equal to or before that minimum renders as
            // "", otherwise it is formatted with the medium time format.
            cell.Value = item.PlannedTime > A2.Libs.DateTime2.MinSystemDate ? item.PlannedTime.ToString(XL.Base.Config.DefaultTimeMediumFormat) : "";
            result.Cells.Add(cell);

            // Факт
            cell = new XL.Base.Modules.DtoFactory.Classes.TableCellDto();
            cell.ColumnId = "BEBA787F-0C3B-41E7-9905-55432AA461A7";
            cell.CellType = XL.Base.Modules.DtoFactory.Classes.TableCellTypes.Label;
            // The fact cell applies the same check and format to ClientTime.
            cell.Value = item.ClientTime > A2.Libs.DateTime2.MinSystemDate ? item.ClientTime.ToString(XL.Base.Config.DefaultTimeMediumFormat) : "";
            result.Cells.Add(cell);

            // Автомобиль
            cell = new XL.Base.Modules.DtoFactory.Classes.TableCellDto();
            cell.ColumnId = "FEADEDD1-49DC-4F11-B9C9-7B0CABDFF4A4";
            cell.CellType = XL.Base.Modules.DtoFactory.Classes.TableCellTypes.Label;
            cell.Value = item.AutoTitle;
            result.Cells.Add(cell);

            // Пробег
            cell = new XL.Base.Modules.DtoFactory.Classes.TableCellDto();
            cell.ColumnId = "67C235DE-BC47-4999-B397-3DB65E050FB4";
            cell.CellType = XL.Base.Modules.DtoFactory.Classes.TableCellTypes.Label;
            // Mileage is written with a plain ToString of MilleageSt, while fuel below goes
            // through CommonTools.FormatSumm.
            cell.Value = item.MilleageSt.ToString();
            result.Cells.Add(cell);

            // Топливо
            cell = new XL.Base.Modules.DtoFactory.Classes.TableCellDto();
            cell.ColumnId = "FE6F3862-69AA-433A-9227-F41D5380CF82";
            cell.CellType = XL.Base.Modules.DtoFactory.Classes.TableCellTypes.Label;
            cell.Value = XL.Base.Utils.CommonTools.FormatSumm(item.FuelCountSt);
            result.Cells.Add(cell);

            // Тип акта
            cell = new XL.Base.Modules.DtoFactory.Classes.TableCellDto();
            cell.ColumnId = "322460DF-4372-46DB-AD07-51CAB5243EF9";
            cell.CellType = XL.Base.Modules.DtoFactory.Classes.TableCellTypes.Label;
            // The act-type text is taken from DBItem.Title, not rendered from an ActTypes value as
            // in the filter options.
            cell.Value = item.DBItem.Title;
            result.Cells.Add(cell);

            // Тип договора
            cell = new XL.Base.Modules.DtoFactory.Classes.TableCellDto();
            cell.ColumnId = "8ADCFE1B-2241-4777-9BFB-A1DBB140972F";
            cell.CellType = XL.Base.Modules.DtoFactory.Classes.TableCellTypes.Label;
            // Uses the same contract-type renderer as the filter options, applied to the act's
            // СontractCustomType.
            cell.Value = MELVANOR.Common.Contracts.Base.View.BaseXPContractExtensions.ToBaseViewRentRepresentation(item.СontractCustomType);
            result.Cells.Add(cell);

            // Тип договора
            cell = new XL.Base.Modules.DtoFactory.Classes.TableCellDto();
            cell.ColumnId = "8ADCFE1B-2241-4777-9BFB-A1DBB140972F";
            cell.CellType = XL.Base.Modules.DtoFactory.Classes.TableCellTypes.Label;
            cell.Value = MELVANOR.Common.Contracts.Base.View.BaseXPContractExtensions.ToBaseViewRentRepresentation(item.СontractCustomType);
            result.Cells.Add(cell);

            // Сотрудник
            cell = new XL.Base.Modules.DtoFactory.Classes.TableCellDto();
            cell.ColumnId = "6546F29F-677D-4733-89C2-36B9326C1198";
            cell.CellType = XL.Base.Modules.DtoFactory.Classes.TableCellTypes.Label;
            cell.Value = item.UserName;
            result.Cells.Add(cell);

            // ID Сотрудника
            cell = new XL.Base.Modules.DtoFactory.Classes.TableCellDto();
            cell.ColumnId = "BEB51D20-7796-4C12-BFCB-3D7D36C7978C";
            cell.CellType = XL.Base.Modules.DtoFactory.Classes.TableCellTypes.Link;
            // Id cells are Links, and an id of zero or below renders as an empty string: UserId 0
            // gives "" and 15 gives "15". The contract and client id cells follow the same rule.
            cell.Value = item.UserId > 0 ? item.UserId.ToString() : "";
            result.Cells.Add(cell);

            // Статус
            cell = new XL.Base.Modules.DtoFactory.Classes.TableCellDto();
            cell.ColumnId = "6D367AFE-64B0-4DDF-A993-2E8C308CA7ED";
            cell.CellType = XL.Base.Modules.DtoFactory.Classes.TableCellTypes.Label;
            // Rendered by the same extension as the act-state filter titles, so the cell text
            // matches that state's filter option.
            cell.Value = XL.Base.Acts.View.ActsExtention.ToBaseViewRentRepresentation(item.ActState);
            result.Cells.Add(cell);
           
            // Статус подписания
            cell = new XL.Base.Modules.DtoFactory.Classes.TableCellDto();
            cell.ColumnId = "99211C4B-794E-4CA2-A8BA-921DB47A260B";
            cell.CellType = XL.Base.Modules.DtoFactory.Classes.TableCellTypes.Label;
            // Sign state uses ActSignStateExtention, the same renderer as the sign-state filter
            // options.
            cell.Value = XL.Base.Acts.ActSignStateExtention.ToBaseViewRepresentation(item.ActSignState);
            result.Cells.Add(cell);

            // "Договор"
            cell = new XL.Base.Modules.DtoFactory.Classes.TableCellDto();
            cell.ColumnId = "B7A61080-B369-49B7-80F3-2E51F8905201";
            cell.CellType = XL.Base.Modules.DtoFactory.Classes.TableCellTypes.Label;
            // The contract number is shown as a label; the contract id Link follows.
            cell.Value = item.ContractNumber;
            result.Cells.Add(cell);

            // ID договора
            cell = new XL.Base.Modules.DtoFactory.Classes.TableCellDto();
            cell.ColumnId = "378ED6C7-65FE-4987-BF32-58D361043B59";
            cell.CellType = XL.Base.Modules.DtoFactory.Classes.TableCellTypes.Link;
            cell.Value = item.ContractId > 0 ? item.ContractId.ToString() : "";
            result.Cells.Add(cell);

            // Клиент
            cell = new XL.Base.Modules.DtoFactory.Classes.TableCellDto();
            cell.ColumnId = "1262F43B-CF8C-4E3B-84C5-9FC1C47360A6";
            cell.CellType = XL.Base.Modules.DtoFactory.Classes.TableCellTypes.Label;
            // The client cell shows ClientFio as plain text; the client id Link follows.
            cell.Value = item.ClientFio;
            result.Cells.Add(cell);

            // ID клиента
            cell = new XL.Base.Modules.DtoFactory.Classes.TableCellDto();
            cell.ColumnId = "09068C5F-BC53-45E9-926C-0AB9C6A84478";
            cell.CellType = XL.Base.Modules.DtoFactory.Classes.TableCellTypes.Link;
            cell.Value = item.ClientId > 0 ? item.ClientId.ToString() : "";
            result.Cells.Add(cell);

            // Филиал
            cell = new XL.Base.Modules.DtoFactory.Classes.TableCellDto();
            cell.ColumnId = "4EE6F67A-A64E-4074-9FF1-DF70ADB0A70C";
            cell.CellType = XL.Base.Modules.DtoFactory.Classes.TableCellTypes.Label;
            // The null-conditional and coalescing operators make a missing Filial or a null Title
            // both produce an empty cell instead of an exception.
            cell.Value = item.Filial?.Title ?? "";
            result.Cells.Add(cell);

            // C# requires the out parameter to be assigned before returning. This factory supplies
            // no flags, so callers receive null.
            userFlags = null;

            return result;
        }
    }
}
