/*
 * Builds the delivery-contract list screen: one editor, context or lite view object per contract,
 * the filter panel, the table's column set with its default sort, and one table row per contract.
 * GetColumns and RenderTableRow are tied together by identifier strings: every column declared in
 * GetColumns has a cell with the same ColumnId in RenderTableRow, in the same order, and
 * DefaultSortColumn repeats the identifier of the "Номер" column. GetFilter extends the filter
 * from BaseDtoFactory with delivery-specific fields. RenderTableRow turns the raw contract into a
 * module DTO first, and each cell reads its value from that DTO.
 */
namespace MELVANOR.Common.Modules.Contracts
{
    using System;
    using System.Collections.Generic;
    using System.Drawing;
    using System.Net;
    using Atis.Aquilon2.Core;
    using XL.Base;
    using Config = XL.Base.Config;
    using XL.Base.Common.BaseObjects;
    using XL.Base.Common.BaseObjects.Contracts;
    using XL.Base.Companies;
    using XL.Base.Dogovors;
    using XL.Base.Filials;
    using XL.Base.Flags;
    using XL.Base.Modules.DtoFactory;
    using XL.Base.Modules.DtoFactory.Classes;
    using XL.Base.Modules.DtoFactory.Classes.Filters;
    using XL.Base.UserRoles.RoleModuleSettings;
    using XL.Base.Users.Dto;
    using XL.Base.Utils;
    using MELVANOR.Common.Contracts;
    using MELVANOR.Common.Contracts.Base;
    using MELVANOR.Common.Contracts.Delivery;
    using MELVANOR.Common.Contracts.Delivery.View;
    using XL.Base.TableViewSettings;
    using MELVANOR.Common.IntegrationApi.V100.Contracts;

    /// <summary>
    /// DtoFactory for delivery-moduled objects.
    /// </summary>
    public class DeliveryDtoFactory : BaseDtoFactory
    {
        #region IDtoFactory implementation

        /// <summary>
        /// Picks the view wrapper by view type: ContextCard, Editor and Lite each wrap the same
        /// module DTO with the user's profile, and any other view type falls through the switch and
        /// yields null; customViewName and filter are not read here.
        /// </summary>
        public override BaseObjectViewDto GetDtoObject(DtoObjectViewType dtoViewType, string customViewName, Dictionary<string, string> filter, IBaseObject item, UserProfileDto userProfile)
        {
            // A null item gives null right away, before any cast or switch.
            if (item == null)
            {
                return null;
            }

            BaseObjectViewDto result = null;

            // The "as" cast gives null rather than throwing when item is of another type, and that
            // value is what the wrappers below receive.
            BaseXPContractModuleDto dto = item as BaseXPContractModuleDto;
            switch (dtoViewType)
            {
                case DtoObjectViewType.ContextCard:
                    result = new ContractsCommon.ContextViewContractDto(dto, userProfile);
                    break;

                case DtoObjectViewType.Editor:
                    result = new ContractsCommon.PrimaryContractDto(dto, userProfile);
                    break;

                case DtoObjectViewType.Lite:
                    result = new ContractsCommon.LiteViewContractDto(dto, userProfile);
                    break;
            }

            return result;
        }

        /// <summary>
        /// Starts from the base filter, then appends the delivery fields to PrimaryFields; the
        /// order of the Add calls sets their order in that list.
        /// </summary>
        public override FilterDto GetFilter(Dictionary<string, string> currentValues, List<FilialSimpleDTO> currentFilials, List<CompanySimpleDTO> currentCompanies)
        {
            // The base call receives the same current values, filials and companies, so any fields
            // it adds come before the ones added below.
            FilterDto result = base.GetFilter(currentValues, currentFilials, currentCompanies);

            FilterFieldDto field = null;
            FilterFieldDto sf = null;

            // Статус
            field = new FilterFieldDto()
            {
                FieldTitle = "Статус договора",
                FieldType = FilterFieldTypes.DropDownList,
                FieldId = "ddlContractsStateFilter",
                Values = new List<FilterFieldValueDto>(),
            };
            // "-1" is the "Неважно" (any) option and is set as the default of every drop-down in
            // this method.
            field.Values.Add(new FilterFieldValueDto() { Value = "-1", Title = "Неважно", });
            // Option values are the enum's integer value formatted as text, and titles come from
            // the delivery view representation for DeliveryTo; only these four contract states are
            // offered.
            field.Values.Add(new FilterFieldValueDto() { Value = string.Format("{0}", (int)XPContractStates.ReadyToClient), Title = XPContractStates.ReadyToClient.ToBaseDeliveryViewRepresentation(DeliveryContractType.DeliveryTo) });
            field.Values.Add(new FilterFieldValueDto() { Value = string.Format("{0}", (int)XPContractStates.TransferToClient), Title = XPContractStates.TransferToClient.ToBaseDeliveryViewRepresentation(DeliveryContractType.DeliveryTo) });
            field.Values.Add(new FilterFieldValueDto() { Value = string.Format("{0}", (int)XPContractStates.Closed), Title = XPContractStates.Closed.ToBaseDeliveryViewRepresentation(DeliveryContractType.DeliveryTo) });
            field.Values.Add(new FilterFieldValueDto() { Value = string.Format("{0}", (int)XPContractStates.Terminated), Title = XPContractStates.Terminated.ToBaseDeliveryViewRepresentation(DeliveryContractType.DeliveryTo) });
            field.DefaultValue = "-1";
            result.PrimaryFields.Add(field);

            // Тип доставки
            field = new FilterFieldDto()
            {
                FieldTitle = "Тип доставки",
                FieldType = FilterFieldTypes.DropDownList,
                FieldId = "ddlDeliveryType",
                Values = new List<FilterFieldValueDto>(),
            };
            field.Values.Add(new FilterFieldValueDto() { Value = "-1", Title = "Неважно", });
            // Both delivery directions are offered with the enum's integer value as the option
            // value and its base view text as the title.
            field.Values.Add(new FilterFieldValueDto() { Value = string.Format("{0}", (int)DeliveryContractType.DeliveryTo), Title = DeliveryContractType.DeliveryTo.ToBaseViewRepresentation() });
            field.Values.Add(new FilterFieldValueDto() { Value = string.Format("{0}", (int)DeliveryContractType.DeliveryFrom), Title = DeliveryContractType.DeliveryFrom.ToBaseViewRepresentation() });
            field.DefaultValue = "-1";
            result.PrimaryFields.Add(field);

            // Крайний срок
            field = new FilterFieldDto()
            {
                FieldTitle = "Крайний срок",
                FieldType = FilterFieldTypes.DropDownList,
                FieldId = "ddlDeadlineFilter",
                Values = new List<FilterFieldValueDto>(),
            };
            // Preset deadline choices are coded "1" to "3" and titled yesterday, today and
            // tomorrow.
            field.Values.Add(new FilterFieldValueDto() { Value = "-1", Title = "Неважно", });
            field.Values.Add(new FilterFieldValueDto() { Value = "1", Title = "вчера", });
            field.Values.Add(new FilterFieldValueDto() { Value = "2", Title = "сегодня", });
            field.Values.Add(new FilterFieldValueDto() { Value = "3", Title = "завтра", });
            field.DefaultValue = "-1";
            result.PrimaryFields.Add(field);

            // This is a group field with no type of its own; its FieldId joins the identifiers of
            // the two date fields it holds.
            field = new FilterFieldDto()
            {
                FieldTitle = "Крайний срок",
                FieldId = "subField-dateDeadlineFrom-dateDeadlineTo",
                SubItems = new List<FilterFieldDto>(),
            };

            // The group is added before its children, but SubItems holds the same list instance,
            // so the two date fields added afterwards still appear under it.
            result.PrimaryFields.Add(field);

            // Both date bounds start disabled with an empty default, and each is a DateInterval
            // field.
            sf = new FilterFieldDto()
            {
                FieldTitle = "с",
                FieldId = "dateDeadlineFrom",
                Disabled = true,
                FieldType = FilterFieldTypes.DateInterval,
                DefaultValue = "",
            };

            field.SubItems.Add(sf);

            sf = new FilterFieldDto()
            {
                FieldTitle = "по",
                FieldId = "dateDeadlineTo",
                Disabled = true,
                FieldType = FilterFieldTypes.DateInterval,
                DefaultValue = "",
            };
            field.SubItems.Add(sf);

            // Филиал парковки
            field = GetUserCheckedFilialsField("ddlFilials", "Филиал парковки", currentFilials, currentValues);
            // The filial field comes from the base helper, which gets the user's current filials
            // and the current values.
            result.PrimaryFields.Add(field);

            // Флаги
            field = GetFlagsMultySelect("ddlFlags", "Флаги", BaseObjectTypes.Rental, currentValues, false);
            // Flag choices come from the base helper for the Rental object type; the false
            // argument is passed through unchanged.
            result.PrimaryFields.Add(field);

            return result;
        }

        /// <summary>
        /// Identifier of the "Номер" column in GetColumns, so a new table sorts by contract number.
        /// </summary>
        public override string DefaultSortColumn
        {
            get { return "E626DF9E-9837-4627-AF77-2C483C341CF8"; }
        }

        /// <summary>
        /// Descending, so the highest numbers come first by default.
        /// </summary>
        public override SortModes DefaultSortDirection
        {
            get { return SortModes.Desc; }
        }

        /// <summary>
        /// Sixteen columns; each identifier here must match the ColumnId of a cell built in
        /// RenderTableRow, so adding, removing or renaming one needs the matching change there.
        /// </summary>
        public override List<ColumnSettings> GetColumns()
        {
            return new List<ColumnSettings>()
            {
                new ColumnSettings("90229766-D045-4E57-8D40-BA41EDF5172F", "Код", 70, true, "-4")
                {
                    // The "Код" column is still declared, with IsUsage set to false.
                    IsUsage = false,
                },
                new ColumnSettings("E626DF9E-9837-4627-AF77-2C483C341CF8", "Номер", 70, false, "133"),
                new ColumnSettings("461ABCCF-9695-4EBD-9566-3BA9EF369D4C", "Тип доставки", 120, true, "DeliveryContractType"),
                new ColumnSettings("2A848A21-444C-4938-B33F-AA4BAFF55429", "Автомобиль", 300, true, "-1"),
                new ColumnSettings("c614a355-dcc0-4c9d-9627-74f027e75b93", "Договор", 100, true, ""),
                new ColumnSettings("1B7986A9-64CE-4B48-8E79-5B0CF2B60DB1", "Крайний срок", 120, true, "deadlineTime"),
                new ColumnSettings("2CA03DCC-A232-49E7-A3E6-B3BA28899DA1", "Начало", 90, true, "DateTimeFrom"),
                new ColumnSettings("91146658-FF5A-4E72-8E92-772C48E7CF9D", "Конец", 90, true, "DateTimeTo"),
                new ColumnSettings("9DF600F1-03C1-47A5-9979-F9C4EBB4EFDD", "Период", 90, true, "CountUsedDaysSt"),
                new ColumnSettings("04C3BB56-9FCC-48FF-8757-37866F1BF4FB", "Статус", 200, true, "contractCustomState"),
                new ColumnSettings("4EE6F67A-A64E-4074-9FF1-DF70ADB0A70C", "Парковка", 100, false, "52"),
                new ColumnSettings("c7d77882-339c-48ca-9fb3-c38ed47b0a24", "Пробег/Avg", 90, false, "MilleageSt"),
                new ColumnSettings("792F2D1F-C679-461F-856F-EF635D2DEE69", "Клиент", 250, true, "ParentClientName"),
                new ColumnSettings("0E1F6CB4-E621-4DB7-B0B6-520A82AA270E", "Сотрудник", 200, true, "fullClientFIO"),
                new ColumnSettings("A5E6A19B-A811-4B62-8FD3-2731B36493AE", "Флаги", 70, false, ""),
                new ColumnSettings("5C6F3B1C-75A7-4EEE-BB37-A60E923E8944", "Комментарий", 300, false, "")
            };
        }

        /// <summary>
        /// Builds one row by adding a cell for each column in GetColumns order; the flags cell is
        /// the only place userFlags is assigned, so it must stay on every path before the return.
        /// </summary>
        public override TableRowDto RenderTableRow(User currentUser, CommonPermitionLevels personalDataAccessLevel, IBaseObject obj, out IEnumerable<FlagInfo> userFlags)
        {
            // The object is cast to BaseXPContract and converted once, and every cell below reads
            // from this module DTO.
            BaseXPContractModuleDto dto = (obj as BaseXPContract).ToModuleDto();
            TableRowDto result = new TableRowDto()
            {
                Id = dto.BaseObjectId,
                Title = dto.BaseObjectName,
                Cells = new List<TableCellDto>(),
            };

            TableCellDto cell = null;

            cell = new TableCellDto();
            cell.ColumnId = "90229766-D045-4E57-8D40-BA41EDF5172F";
            cell.CellType = TableCellTypes.Text;
            // Row id and the "Код" cell both carry the base object id.
            cell.Value = dto.BaseObjectId.ToString();
            result.Cells.Add(cell);

            cell = new TableCellDto();
            cell.ColumnId = "E626DF9E-9837-4627-AF77-2C483C341CF8";
            cell.CellType = TableCellTypes.Text;
            cell.Value = dto.StringNumber;
            result.Cells.Add(cell);

            cell = new TableCellDto();
            cell.ColumnId = "461ABCCF-9695-4EBD-9566-3BA9EF369D4C";
            cell.CellType = TableCellTypes.PlainHTML;
            cell.Value = dto.DeliveryType.ToBaseViewRepresentation();
            result.Cells.Add(cell);

            cell = new TableCellDto();
            cell.ColumnId = "2A848A21-444C-4938-B33F-AA4BAFF55429";
            cell.CellType = TableCellTypes.PlainHTML;
            cell.Value = dto.AutoTitle;
            result.Cells.Add(cell);

            cell = new TableCellDto();
            cell.ColumnId = "c614a355-dcc0-4c9d-9627-74f027e75b93";
            cell.CellType = TableCellTypes.PlainHTML;
            cell.Value = dto.ParentXPContractTitle;
            result.Cells.Add(cell);

            cell = new TableCellDto();
            cell.ColumnId = "1B7986A9-64CE-4B48-8E79-5B0CF2B60DB1";
            cell.CellType = TableCellTypes.PlainHTML;
            // Dates in the current year use NotYearTimeMediumFormat and other years use
            // DefaultTimeMediumFormat; the same rule is used for the start and end cells below.
            cell.Value = dto.DeadlineTime.ToString(dto.DeadlineTime.Year == DateTime.Now.Year ? Config.NotYearTimeMediumFormat : Config.DefaultTimeMediumFormat);
            // The deadline cell turns pink only when the deadline has already passed and the
            // contract state is ordered before Closed; for example, a deadline of yesterday on an
            // open contract is pink, while the same deadline on a closed or terminated one keeps
            // the window colour.
            cell.BackColor = ((dto.DeadlineTime < DateTime.Now && dto.ProkatContractStateSt < XPContractStates.Closed) ? Color.Pink : SystemColors.Window).ConvertColorToHex();
            result.Cells.Add(cell);

            cell = new TableCellDto();
            cell.ColumnId = "2CA03DCC-A232-49E7-A3E6-B3BA28899DA1";
            cell.CellType = TableCellTypes.PlainHTML;
            // The start time stays blank while the state is at or before ReadyToClient, or while
            // the agreement state is Unknown.
            cell.Value = (dto.ProkatContractStateSt <= XPContractStates.ReadyToClient || dto.State == DogovorState.Unknown) ? string.Empty :
                         dto.DateTimeFrom.ToString(dto.DateTimeFrom.Year == DateTime.Now.Year ? Config.NotYearTimeMediumFormat : Config.DefaultTimeMediumFormat);
            result.Cells.Add(cell);

            cell = new TableCellDto();
            cell.ColumnId = "91146658-FF5A-4E72-8E92-772C48E7CF9D";
            cell.CellType = TableCellTypes.PlainHTML;
            // The end time has a stricter gate: it stays blank for any state ordered before
            // InWork, or while the agreement state is Unknown.
            cell.Value = (dto.ProkatContractStateSt < XPContractStates.InWork || dto.State == DogovorState.Unknown) ? string.Empty :
                         dto.DateTimeTo.ToString(dto.DateTimeTo.Year == DateTime.Now.Year ? Config.NotYearTimeMediumFormat : Config.DefaultTimeMediumFormat);
            result.Cells.Add(cell);

            cell = new TableCellDto();
            cell.ColumnId = "9DF600F1-03C1-47A5-9979-F9C4EBB4EFDD";
            cell.CellType = TableCellTypes.PlainHTML;
            // The stored value is read as ticks, so 864,000,000,000 gives a one-day span, which is
            // then formatted as an interval string.
            cell.Value = CommonTools.GetTimeIntervalString(TimeSpan.FromTicks(dto.CountUsedDaysSt), false, true, true);
            result.Cells.Add(cell);

            cell = new TableCellDto();
            cell.ColumnId = "04C3BB56-9FCC-48FF-8757-37866F1BF4FB";
            cell.CellType = TableCellTypes.PlainHTML;
            cell.Value = dto.StateString;
            // Background colour depends on both the contract state and the contract type, then is
            // converted to hex for the cell.
            cell.BackColor = dto.ProkatContractStateSt.GetStateColor(dto.XPContractType).ConvertColorToHex();
            result.Cells.Add(cell);

            cell = new TableCellDto();
            cell.ColumnId = "4EE6F67A-A64E-4074-9FF1-DF70ADB0A70C";
            cell.CellType = TableCellTypes.PlainHTML;
            // A contract with no filial gets an empty cell instead of a title.
            cell.Value = dto.Filial?.Title ?? string.Empty;
            result.Cells.Add(cell);

            cell = new TableCellDto();
            cell.ColumnId = "c7d77882-339c-48ca-9fb3-c38ed47b0a24";
            cell.CellType = TableCellTypes.PlainHTML;
            cell.Value = dto.GetMilleageStString();
            result.Cells.Add(cell);

            cell = new TableCellDto();
            cell.ColumnId = "792F2D1F-C679-461F-856F-EF635D2DEE69";
            cell.CellType = TableCellTypes.PlainHTML;
            // Client names go into a PlainHTML cell, so they are HTML-encoded so that markup
            // characters show as text; the employee name and comment cells below do the same.
            cell.Value = WebUtility.HtmlEncode(dto.ParentClientName);
            result.Cells.Add(cell);

            cell = new TableCellDto();
            cell.ColumnId = "0E1F6CB4-E621-4DB7-B0B6-520A82AA270E";
            cell.CellType = TableCellTypes.PlainHTML;
            cell.Value = WebUtility.HtmlEncode(dto.ClientFIO);
            result.Cells.Add(cell);

            cell = new TableCellDto();
            cell.ColumnId = "A5E6A19B-A811-4B62-8FD3-2731B36493AE";
            cell.CellType = TableCellTypes.PlainHTML;
            // Flags are rendered for the current user under the "DeliveryModule" key, and the
            // flags shown are handed back to the caller through userFlags.
            cell.Value = RenderFlags(currentUser, "DeliveryModule", dto.Flags, out userFlags);
            result.Cells.Add(cell);

            cell = new TableCellDto();
            cell.ColumnId = "5C6F3B1C-75A7-4EEE-BB37-A60E923E8944";
            cell.CellType = TableCellTypes.PlainHTML;
            // A missing last event comment passes null to the encoder.
            cell.Value = WebUtility.HtmlEncode(dto.LastEventTapeComment?.Description);
            result.Cells.Add(cell);

            return result;
        }
        #endregion // IDtoFactory implementation
    }
}
