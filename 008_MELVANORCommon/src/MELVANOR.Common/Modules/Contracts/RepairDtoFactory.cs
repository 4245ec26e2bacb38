/*
 * Serves a repairs table module built on contracts. GetDtoObject wraps a contract module item in a
 * view, edit or list DTO, depending on the requested view type. GetFilter extends the base filter
 * with fields for responsible filial, flags, repair state and a last-modification date range.
 * GetColumns declares 29 table columns keyed by GUID, and RenderTableRow turns one contract into a
 * row with one cell per column, in the same order, joined to its column through the same GUID in
 * ColumnId. DefaultSortColumn also names one of those GUIDs, so any column id change has to be
 * made in all three places.
 */
using System;
using System.Collections.Generic;

using Atis.Aquilon2.Core;

using A2.Libs;

using XL.Base;
using XL.Base.Common.BaseObjects;
using XL.Base.Common.BaseObjects.Contracts;
using XL.Base.Common.SqlBuilders.Condition;
using XL.Base.Common.SqlBuilders.Condition.Comparers;
using XL.Base.Common.SqlBuilders.Condition.Logical;
using XL.Base.Common.SqlBuilders.Join;
using XL.Base.Companies;
using XL.Base.Currency;
using XL.Base.Filials;
using XL.Base.Flags;
using XL.Base.Modules.DtoFactory;
using XL.Base.Modules.DtoFactory.Classes;
using XL.Base.Modules.DtoFactory.Classes.Filters;
using XL.Base.Users;
using XL.Base.Users.Dto;
using XL.Base.UserRoles.RoleModuleSettings;
using XL.Base.Utils;
using XL.Base.BLL.Utils;
using XL.Base.Common.Utils;
using XL.Base.Common.Utils.Classes;
using XL.Base.Enums.Contracts;
using XL.Base.Common.SqlBuilders.Operator;
using XL.Base.TableViewSettings;
using XL.Base.Common;
using XL.Base.Common.Enums;
using XL.Base.Users.Access.Dto;
using XL.Base.Users.Access;
using XL.Base.Users.Access.Dto.Extensions;

using MELVANOR.Common.Auto;
using MELVANOR.Common.Contracts;
using MELVANOR.Common.Contracts.Settings;
using MELVANOR.Common.IntegrationApi.V100.Contracts;
using MELVANOR.Common.Modules.Contracts.ContractsCommon.Filters;
using MELVANOR.Common.Contracts.Base;
using MELVANOR.Common.Contracts.Repairment.DAL;
using MELVANOR.Common.Contracts.Repairment.View;
using MELVANOR.Common.Contracts.Serializer;
using MELVANOR.Common.IntegrationApi.V100.Autos;

namespace MELVANOR.Common.Modules.Contracts
{
	/// <summary>
	/// Supplies the filter, column, sort and row definitions for the repairs module on top of
	/// BaseDtoFactory, and picks the contract DTO type for each view mode.
	/// </summary>
	public class RepairDtoFactory : BaseDtoFactory
	{
		/// <summary>
		/// Picks the DTO class from dtoViewType alone; all three classes take the same cast item
		/// and the caller's profile, while customViewName and filter are not read here.
		/// </summary>
		public override BaseObjectViewDto GetDtoObject(
			DtoObjectViewType dtoViewType,
			string customViewName,
			Dictionary<string, string> filter,
			IBaseObject item,
			UserProfileDto userProfile)
		{
			// A null item returns null at once, before any cast or DTO construction.
			if (item == null)
				return null;

			BaseObjectViewDto dto = null;


			// The as-cast gives null instead of throwing when item is not a
			// BaseXPContractModuleDto, and that value is what the constructors below receive.
			var obj = item as BaseXPContractModuleDto;
			// Any view type other than View, Edit or List matches no case, so dto stays null and
			// null is returned.
			switch (dtoViewType)
			{
				case DtoObjectViewType.View:
					dto = new ContractsCommon.ContextViewContractDto(obj, userProfile);
					break;
				case DtoObjectViewType.Edit:
					dto = new ContractsCommon.PrimaryContractDto(obj, userProfile);
					break;
				case DtoObjectViewType.List:
					dto = new ContractsCommon.LiteViewContractDto(obj, userProfile);
					break;
			}
			return dto;
		}


		/// <summary>
		/// Starts from the base filter and appends the module's own fields to PrimaryFields in the
		/// order they are added below.
		/// </summary>
		public override FilterDto GetFilter(Dictionary<string, string> currentValues, List<FilialSimpleDTO> currentFilials, List<CompanySimpleDTO> currentCompanies)
		{
			var filter = base.GetFilter(currentValues, currentFilials, currentCompanies);
			FilterFieldDto field = null;
			FilterFieldDto subField = null;

			// The filial list is built from the filials passed in, with the current selection read
			// from currentValues under the id ddlFilials.
			field = base.GetUserCheckedFilialsField("ddlFilials", "Ответственный филиал", currentFilials, currentValues);
			filter.PrimaryFields.Add(field);

			//Флаги
			field = base.GetFlagsMultySelect("ddlFlags", "Флаги", BaseObjectTypes.Repairment, currentValues, true);
			filter.PrimaryFields.Add(field);

			// Single-choice list under the id ddlRepair. The value -1 is the default and means no
			// restriction by state. Each other value string is paired here with the display title
			// of one contract state, so changing a state or its value means editing that pair
			// together.
			field = new FilterFieldDto()
			{
				FieldTitle = "Ремонты",
				FieldType = FilterFieldTypes.List,
				FieldId = "ddlRepair",
				Values = new List<FilterFieldValueDto>() {
					new FilterFieldValueDto() { Value = "-1", Title = "Неважно" },

					new FilterFieldValueDto() { Value = "20", Title = RepairmentContractExtensions
						.ToBaseRepairViewRepresentation(XPContractStates.ReadyToClient) },

					new FilterFieldValueDto() { Value = "25", Title = RepairmentContractExtensions
						.ToBaseRepairViewRepresentation(XPContractStates.TransferToClient) },

					new FilterFieldValueDto() { Value = "50", Title = RepairmentContractExtensions
						.ToBaseRepairViewRepresentation(XPContractStates.ReturnedFromClient) },

                    new FilterFieldValueDto() { Value = "100", Title = RepairmentContractExtensions
						.ToBaseRepairViewRepresentation(XPContractStates.Closed) }

				},

				DefaultValue = "-1"
			};
			filter.PrimaryFields.Add(field);

			#region Последнее изменение
			// Composite field. Its FieldId joins the prefix subField with the ids of its two sub
			// fields, separated by hyphens, and the sub fields are listed in SubItems.
			field = new FilterFieldDto();
			field.FieldTitle = "Последнее изменение";
			field.FieldId = "subField-dtLastModificationFrom-dtLastModificationTo";
			field.SubItems = new List<FilterFieldDto>();
			// The parent is added before its SubItems list is filled. This works because the
			// filter holds the same list object, so the two Add calls below still reach it.
			filter.PrimaryFields.Add(field);

			//От даты
			subField = new FilterFieldDto();
			subField.FieldTitle = "с";
			subField.FieldId = "dtLastModificationFrom";
			// Both date bounds start disabled with an empty default, so a fresh filter carries no
			// date range.
			subField.Disabled = true;
			subField.FieldType = FilterFieldTypes.Date;
			subField.DefaultValue = "";
			field.SubItems.Add(subField);

			//До даты
			subField = new FilterFieldDto();
			subField.FieldTitle = "по";
			subField.FieldId = "dtLastModificationTo";
			subField.Disabled = true;
			subField.FieldType = FilterFieldTypes.Date;
			subField.DefaultValue = "";
			field.SubItems.Add(subField);
			#endregion


			return filter;
		}

		/// <summary>
		/// Must equal the GUID of the Номер column in GetColumns and of the number cell in
		/// RenderTableRow, or the default sort points at no column.
		/// </summary>
		public override string DefaultSortColumn => "E626DF9E-9837-4627-AF77-2C483C341CF8";//Бывшее использование.ид 133 - Номер
		/// <summary>
		/// Напаравление по-умолчанию 0 = по убыванию, 1 = по возрастанию
		/// </summary> 
		public override SortModes DefaultSortDirection => SortModes.Ascending;

		/// <summary>
		/// Returns a new list on each call, so callers may change it freely. The first argument of
		/// each entry is the column id that RenderTableRow writes into ColumnId, and the ids are
		/// compared with the exact spelling used there, mixed case included. Entries built with
		/// IsUsage = false keep that flag as set here.
		/// </summary>
		public override List<ColumnSettings> GetColumns()
		{
			return new List<ColumnSettings>()
			{
				new ColumnSettings( "90229766-D045-4E57-8D40-BA41EDF5172F", "Код",  70, true, "-4") { IsUsage = false },
				new ColumnSettings( "a63bd404-06b8-4f01-8758-0b2d6fb1574d", "Последнее изменение", 120, false, "-5") { IsUsage = false },
				new ColumnSettings( "E626DF9E-9837-4627-AF77-2C483C341CF8", "Номер",  80, false, "133"),
				new ColumnSettings( "04C3BB56-9FCC-48FF-8757-37866F1BF4FB", "Статус",  200, true, "contractCustomState"),
				new ColumnSettings( "2A848A21-444C-4938-B33F-AA4BAFF55429", "Автомобиль", 300,  true, "-1"),

				new ColumnSettings( "8f1b969d-4aa6-4ced-aedd-d46f4330e953", "Авто.Код1", 70, false, "AutoCode1") { IsUsage = false },
				new ColumnSettings( "8b96a9e0-e136-4af8-a385-e0c1fec3cf31", "Авто.Код2", 70, false, "AutoCode2") { IsUsage = false },
				new ColumnSettings( "ab3c2e21-d86b-4063-a923-546610bc853a", "Авто.Статус", 100, false, "") { IsUsage = false },

				new ColumnSettings( "9d84ff3f-b905-44fb-b844-c3205e3a7092", "Тип ремонта",  90, true, "RepairTypeName"),
				new ColumnSettings( "a8053623-bba1-4ebf-9ded-f42670ceda78", "Пробег", 90, true, "66"),
				new ColumnSettings( "3e15f5f3-fe41-4b09-a8b5-2f390e53710e", "Работы", 180, true, ""),
				new ColumnSettings( "8acd6f5d-1889-4100-8c74-bf021dd9ce29", "Причины ремонта", 180, true, ""),

				new ColumnSettings( "8531f37a-27a9-4e98-84a9-dbd8e377fb13", "Запчасти", 180, true, ""),
				new ColumnSettings( "2CA03DCC-A232-49E7-A3E6-B3BA28899DA1", "Начало", 90, true, "DateTimeFrom"),
				new ColumnSettings( "91146658-FF5A-4E72-8E92-772C48E7CF9D", "Конец",  90, true, "DateTimeTo"),

				new ColumnSettings( "dde9ce48-7a20-4cb6-aa9c-2e4324eb0c7b", "№ заказ-наряд", 90,  true, ""),
				new ColumnSettings( "cb2cb5ea-f8bc-453c-b6d6-74d4f77f02bf", "Цена.Запчасти",  90, true, "CarPartsSum"),

				new ColumnSettings( "ea27eb73-dcd0-4e44-9656-9400edf11152", "Цена.Работы",  90, true, "WorkSum"),
				new ColumnSettings( "fd1e5880-dff1-4ebc-83fd-a54ac2978ab3", "Цена.Итого", 90,  true, "TotalRepaimentSum"),


				new ColumnSettings( "4EE6F67A-A64E-4074-9FF1-DF70ADB0A70C", "Филиал", 100,  false, "52"),
				new ColumnSettings( "0633699d-3ee3-4fbd-b166-292fea199f5b", "Ответственный",  200, true, "76"),
				new ColumnSettings( "586802ff-fd73-432b-be8e-f427f37bd60d", "Сервис",  200, true, "11"),

				new ColumnSettings( "4ea4c57c-1e7c-4cdc-9c03-e8722ba417a9", "Счет.№",  90, true, ""),
				new ColumnSettings( "9ea9b30f-f9c9-4058-b2ba-5efcefe2946a", "Счет.Дата", 90, true, "23"),
				new ColumnSettings( "ae3f8a7a-ee95-42ca-9f7d-3c055b19bfc5", "Дата проводки", 90, true, "32"),
				new ColumnSettings( "6650971b-9bba-4904-8857-977e7c598da8", "Дата оплаты",  90, true, "25"),

				new ColumnSettings( "0E1F6CB4-E621-4DB7-B0B6-520A82AA270E", "Сотрудник",  200, true, "49"),
				new ColumnSettings( "A5E6A19B-A811-4B62-8FD3-2731B36493AE", "Флаги",  70, false, ""),
				new ColumnSettings( "5C6F3B1C-75A7-4EEE-BB37-A60E923E8944", "Комментарий",  300, false, ""),
			};
		}

		/// <summary>
		/// Заполнение таблицы значениями
		/// </summary>
		/// <param name="currentUser">Текущий пользователь</param>
		/// <param name="personalDataAccessLevel">Уровень доступа к персональным данным</param>
		/// <param name="obj"></param>
		/// <returns></returns>
		public override TableRowDto RenderTableRow(User currentUser, CommonPermitionLevels personalDataAccessLevel, IBaseObject obj, out IEnumerable<FlagInfo> userFlags)
		{
			// The contract is converted to its module DTO once, and every cell below reads from
			// that one item.
			var item = (obj as BaseXPContract).ToModuleDto();
			// Row identity and title come from the base object id and name, while Cells is filled
			// below in the same order as GetColumns.
			var row = new TableRowDto()
			{
				Id = item.BaseObjectId,
				Title = item.BaseObjectName,
				Cells = new List<TableCellDto>(),
			};
			// cell and user are reused for every column, and each value is overwritten before it
			// is read.
			TableCellDto cell = null;
			User user = null;

			//Id
			cell = new TableCellDto()
			{
				ColumnId = "90229766-D045-4E57-8D40-BA41EDF5172F",
				CellType = TableCellTypes.Link,
				Value = item.BaseObjectId.ToString()
			};
			// The Id cell is a link whose text is the numeric object id as a string.
			row.Cells.Add(cell);

			//Последнее изменение

			cell = new TableCellDto()
			{
				ColumnId = "a63bd404-06b8-4f01-8758-0b2d6fb1574d",
				Value = item.LastModification > DateTime2.MinSystemDate ? item.LastModification.ToString(Config.DefaultDateFormat) : "",
			};
			// Dates not later than DateTime2.MinSystemDate count as unset and give an empty cell.
			// The invoice, accounting and payment date cells follow the same rule.
			row.Cells.Add(cell);

			//Номер модуля
			cell = new TableCellDto()
			{
				ColumnId = "E626DF9E-9837-4627-AF77-2C483C341CF8",
				CellType = TableCellTypes.Link,
				Value = item.StringNumber
			};
			row.Cells.Add(cell);

			//Статус
			cell = new TableCellDto()
			{
				ColumnId = "04C3BB56-9FCC-48FF-8757-37866F1BF4FB",
				CellType = TableCellTypes.Text,
				Value = item.StateString,
				BackColor = ColorUtils.ConvertColorToHex(XpContractsHelper.GetStateColor(item.ProkatContractStateSt, item.XPContractType))
			};
			// Besides text, the state cell gets a background colour worked out from the state and
			// the contract type, then converted to a hex string.
			row.Cells.Add(cell);

			//Автомобиль
			cell = new TableCellDto()
			{
				ColumnId = "2A848A21-444C-4938-B33F-AA4BAFF55429",
				CellType = TableCellTypes.Text,
				Value = item.AutoTitle,
			};
			row.Cells.Add(cell);

			//Автомобиль код1
			cell = new TableCellDto()
			{
				ColumnId = "8f1b969d-4aa6-4ced-aedd-d46f4330e953",
				CellType = TableCellTypes.Text,
				Value = item.AutoCode1,
			};
			row.Cells.Add(cell);

			//Автомобиль код2
			cell = new TableCellDto()
			{
				ColumnId = "8b96a9e0-e136-4af8-a385-e0c1fec3cf31",
				CellType = TableCellTypes.Text,
				Value = item.AutoCode2,
			};
			row.Cells.Add(cell);

			//Автомобиль статус
			cell = new TableCellDto()
			{
				ColumnId = "ab3c2e21-d86b-4063-a923-546610bc853a",
				CellType = TableCellTypes.Text,
				Value = item.AutoDTO?.AutoState.ToBaseViewRepresentation() ?? "",
			};
			// When AutoDTO is null, the null-conditional chain ends in null and the cell falls
			// back to an empty string.
			row.Cells.Add(cell);

			//Тип ремонта
			cell = new TableCellDto()
			{
				ColumnId = "9d84ff3f-b905-44fb-b844-c3205e3a7092",
				CellType = TableCellTypes.Text,
				Value = item.RepairTypeName,
			};
			row.Cells.Add(cell);

			//Пробег
			cell = new TableCellDto()
			{
				ColumnId = "a8053623-bba1-4ebf-9ded-f42670ceda78",
				CellType = TableCellTypes.Text,
				Value = item.BeginMilleage.ToString("N0"),
			};
			// The N0 format groups thousands and drops decimals using the current culture. For
			// example, 123456 renders as 123,456 under an English culture.
			row.Cells.Add(cell);

			//Работы
			cell = new TableCellDto()
			{
				ColumnId = "3e15f5f3-fe41-4b09-a8b5-2f390e53710e",
				CellType = TableCellTypes.Text,
				Value = item.WorkDescription,
			};
			row.Cells.Add(cell);

			//Причины ремонта
			cell = new TableCellDto()
			{
				ColumnId = "8acd6f5d-1889-4100-8c74-bf021dd9ce29",
				CellType = TableCellTypes.Text,
				Value = item.RepairReasons,
			};
			row.Cells.Add(cell);

			//Запчасти
			cell = new TableCellDto()
			{
				ColumnId = "8531f37a-27a9-4e98-84a9-dbd8e377fb13",
				CellType = TableCellTypes.Text,
				Value = item.CarPartsDescription,
			};
			row.Cells.Add(cell);

			//Начало
			cell = new TableCellDto()
			{
				ColumnId = "2CA03DCC-A232-49E7-A3E6-B3BA28899DA1",
				CellType = TableCellTypes.Text,
				Value = item.DateTimeFrom.ToString(item.DateTimeFrom.Year == DateTime.Now.Year ? Config.NotYearTimeMediumFormat : Config.DefaultTimeMediumFormat)
			};
			// The year-less format is used only when the start date's year equals the current
			// local year, otherwise the full format. Unlike the invoice dates, there is no
			// MinSystemDate check, so an unset date is still formatted.
			row.Cells.Add(cell);

			//Конец
			cell = new TableCellDto()
			{
				ColumnId = "91146658-FF5A-4E72-8E92-772C48E7CF9D",
				CellType = TableCellTypes.Text,
				Value = item.DateTimeTo.ToString(item.DateTimeTo.Year == DateTime.Now.Year ? Config.NotYearTimeMediumFormat : Config.DefaultTimeMediumFormat)
			};
			// Same year-based choice of format as the start cell, applied to DateTimeTo.
			row.Cells.Add(cell);

			//№ заказ-наряд
			cell = new TableCellDto()
			{
				ColumnId = "dde9ce48-7a20-4cb6-aa9c-2e4324eb0c7b",
				CellType = TableCellTypes.Text,
				Value = item.RepaimentOrderNumber,
			};
			row.Cells.Add(cell);

			//Цена.Запчасти
			cell = new TableCellDto()
			{
				ColumnId = "cb2cb5ea-f8bc-453c-b6d6-74d4f77f02bf",
				CellType = TableCellTypes.Text,
				Value = item.CarPartsSum.FormatSumm(),
			};
			// Sums for parts, work and total all go through FormatSumm, so they are formatted the
			// same way.
			row.Cells.Add(cell);

			//Цена.Работы
			cell = new TableCellDto()
			{
				ColumnId = "ea27eb73-dcd0-4e44-9656-9400edf11152",
				CellType = TableCellTypes.Text,
				Value = item.WorkSum.FormatSumm(),
			};
			row.Cells.Add(cell);

			//Цена.Итого
			cell = new TableCellDto()
			{
				ColumnId = "fd1e5880-dff1-4ebc-83fd-a54ac2978ab3",
				CellType = TableCellTypes.Text,
				Value = item.TotalRepaimentSum.FormatSumm(),
			};
			row.Cells.Add(cell);

			//Филиал
			cell = new TableCellDto()
			{
				ColumnId = "4EE6F67A-A64E-4074-9FF1-DF70ADB0A70C",
				CellType = TableCellTypes.Text,
				Value = item.Filial?.Title ?? "",
			};
			// A contract with no filial gives an empty cell instead of a null reference.
			row.Cells.Add(cell);

			//Ответственный
			user = UserItemsFactory.Instance.GetUser(item.SignContractManagerId, true, null);
			// The user is looked up by SignContractManagerId. A missing user or an empty FIO gives
			// an empty cell here, while the employee cell further down shows неизвестно in the
			// same case.
			cell = new TableCellDto()
			{
				ColumnId = "0633699d-3ee3-4fbd-b166-292fea199f5b",
				CellType = TableCellTypes.Text,
				Value = string.IsNullOrEmpty(user?.FIO) ? "" : user.FIO,
			};
			row.Cells.Add(cell);

			//Сервис
			cell = new TableCellDto()
			{
				ColumnId = "586802ff-fd73-432b-be8e-f427f37bd60d",
				CellType = TableCellTypes.Text,
				Value = item.ClientFIO,
			};
			// The service column takes its text from ClientFIO.
			row.Cells.Add(cell);

			//Счет.№
			cell = new TableCellDto()
			{
				ColumnId = "4ea4c57c-1e7c-4cdc-9c03-e8722ba417a9",
				CellType = TableCellTypes.Text,
				Value = item.RepaimentInvoceNumber,
			};
			row.Cells.Add(cell);

			//Счет.Дата
			cell = new TableCellDto()
			{
				ColumnId = "9ea9b30f-f9c9-4058-b2ba-5efcefe2946a",
				CellType = TableCellTypes.Text,
				Value = item.RepaimentInvoceDate > DateTime2.MinSystemDate ? item.RepaimentInvoceDate.ToString(Config.DefaultDateFormat) : "",
			};
			// Invoice date, using the same MinSystemDate rule as the last-modification cell.
			row.Cells.Add(cell);

			//Дата проводки
			cell = new TableCellDto()
			{
				ColumnId = "ae3f8a7a-ee95-42ca-9f7d-3c055b19bfc5",
				CellType = TableCellTypes.Text,
				Value = item.RepaimentInvoceAccountDate > DateTime2.MinSystemDate ? item.RepaimentInvoceAccountDate.ToString(Config.DefaultDateFormat) : "",
			};
			row.Cells.Add(cell);

			//Дата оплаты
			cell = new TableCellDto()
			{
				ColumnId = "6650971b-9bba-4904-8857-977e7c598da8",
				CellType = TableCellTypes.Text,
				Value = item.RepaimentPaymentDate > DateTime2.MinSystemDate ? item.RepaimentPaymentDate.ToString(Config.DefaultDateFormat) : ""
			};
			row.Cells.Add(cell);

			//Сотрудник
			user = UserItemsFactory.Instance.GetUser(item.OpenedDogovorManagerId, true, null);
			// The user variable now holds the user looked up by OpenedDogovorManagerId, replacing
			// the responsible manager fetched earlier.
			cell = new TableCellDto()
			{
				ColumnId = "0E1F6CB4-E621-4DB7-B0B6-520A82AA270E",
				CellType = TableCellTypes.Text,
				Value = string.IsNullOrEmpty(user?.FIO) ? "неизвестно" : user.FIO,
			};
			row.Cells.Add(cell);

			//Флаги
			cell = new TableCellDto()
			{
				ColumnId = "A5E6A19B-A811-4B62-8FD3-2731B36493AE",
				CellType = TableCellTypes.Text,
				Value = base.RenderFlags(currentUser, "RepairsModule", item.Flags, out userFlags),
			};
			// RenderFlags is the only place the method assigns the out parameter userFlags. The
			// language requires it to be assigned before return, so this call cannot be removed
			// without assigning userFlags some other way.
			row.Cells.Add(cell);

			//Комментарий к договору
			cell = new TableCellDto()
			{
				ColumnId = "5C6F3B1C-75A7-4EEE-BB37-A60E923E8944",
				CellType = TableCellTypes.Text,
				Value = item.LastEventTapeComment?.Description,
			};
			// With no last event comment, the value is null rather than an empty string, unlike
			// the other cells that fall back to an empty string.
			row.Cells.Add(cell);

			// The row now holds 29 cells, one for each column from GetColumns, in the same order.
			return row;
		}
	}
}
