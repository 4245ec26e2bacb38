/*
 * Builds the view data for cars (XPAuto objects) on top of BaseDtoFactory. GetDtoObject picks one
 * of three DTO classes by view type. GetFilter appends the car-specific filter fields to the base
 * filter. GetColumns declares the grid columns by GUID, and DefaultSortColumn and
 * DefaultSortDirection choose the initial sort. RenderTableRow then turns one car into a row whose
 * cells reuse those GUIDs as ColumnId, in the same order. Most cells format a car property and
 * pick a background color from thresholds; a few hold JSON with a caption and a color that
 * GetCurrentHexColor supplies.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

using Atis.Aquilon2.Core;

using Newtonsoft.Json;

using XL.Base.Acts.View;
using XL.Base.Auto;
using XL.Base.BusinessTasks;
using XL.Base.Common.BaseObjects;
using XL.Base.Dictionaries;
using XL.Base.Flags;
using XL.Base.Modules.DtoFactory;
using XL.Base.Modules.DtoFactory.Classes;
using XL.Base.Modules.DtoFactory.Classes.Filters;
using XL.Base.Observers;
using XL.Base.UserRoles.RoleModuleSettings;
using XL.Base.Users.Dto;
using XL.Base.Utils;
using XL.Controls.Colors;

using MELVANOR.Common.Auto;
using MELVANOR.Common.AutoModel;

namespace MELVANOR.Common.Modules.Auto
{
	/// <summary>
	/// Factory for the car module. It holds no fields, so every call works only from its arguments,
	/// configuration lookups and the passed car object.
	/// </summary>
	public class AutoDtoFactory : BaseDtoFactory  
	{
		/// <summary>
		/// Maps a view type to a DTO class. customViewName and filter are accepted but not read
		/// here. userProfile is passed on to every DTO constructor.
		/// </summary>
		public override XL.Base.Modules.DtoFactory.Classes.BaseObjectViewDto GetDtoObject( XL.Base.Modules.DtoFactory.Classes.DtoObjectViewType dtoViewType, string customViewName, System.Collections.Generic.Dictionary<string, string> filter, XL.Base.Common.BaseObjects.Contracts.IBaseObject item, XL.Base.Users.Dto.UserProfileDto userProfile) {
			 // A null item short-circuits to null before the cast, so the DTO constructors are
			 // never reached with a null argument from this path.
			 if( item == null ) return null;

	          XL.Base.Modules.DtoFactory.Classes.BaseObjectViewDto result = null;

	          // The as cast does not throw. The DTO constructors below receive whatever it yields.
	          XPAuto obj = item as XPAuto;

	          // Only ItemObjectView, ItemGridView and ItemTileView produce a DTO. For any other
	          // dtoViewType, result keeps its initial null and that null is returned.
	          switch( dtoViewType )
	          {
	              case XL.Base.Modules.DtoFactory.Classes.DtoObjectViewType.ItemObjectView:
	                   result = new ContextViewAutoDto( obj, userProfile );
	                   break;

	              case XL.Base.Modules.DtoFactory.Classes.DtoObjectViewType.ItemGridView:
	                   result = new PrimaryAutoDto( obj, userProfile );
	                   break;

	              case XL.Base.Modules.DtoFactory.Classes.DtoObjectViewType.ItemTileView:
	                   result = new LiteViewAutoDto( obj, userProfile );
	                   break;
	          }

	          return result;
		}
		
		/// <summary>
		/// Extends the base filter with car fields. Selection lists go to PrimaryFields.
		/// Checkboxes, text boxes, dates, the method-of-use list and the modification range go to
		/// SecondaryFields. Within each list, fields appear in the order they are appended here.
		/// </summary>
		public override XL.Base.Modules.DtoFactory.Classes.Filters.FilterDto GetFilter(System.Collections.Generic.Dictionary<string, string> currentValues, System.Collections.Generic.List<XL.Base.Filials.FilialSimpleDTO> currentFilials, System.Collections.Generic.List<XL.Base.Companies.CompanySimpleDTO> currentCompanies) {
			// The base call creates the FilterDto. Everything below only appends to its
			// PrimaryFields and SecondaryFields, so both lists must already exist when the base
			// returns.
			FilterDto baseDto = base.GetFilter( currentValues, currentFilials, currentCompanies );
			// One variable is reused for every field. Each block assigns a fresh FilterFieldDto
			// before setting properties, because the list keeps the reference. Mutating the
			// variable after Add without reassigning it would change the field already added.
			FilterFieldDto fieldDto = null;

			FilterFieldDto subFieldDto = null;

			// The parking-branch field comes from a base helper that receives the caller's branch
			// list and current values, so the checked branches reflect the request rather than a
			// fixed default.
			fieldDto = base.GetUserCheckedFilialsField( "ddlCheckedFilials", "Филиал парковки", currentFilials, currentValues );
	        baseDto.PrimaryFields.Add( fieldDto );

            // Car status list. The first option "-1" is also the DefaultValue; the next options
            // are AutoStates members.
            fieldDto = new FilterFieldDto();
            fieldDto.FieldTitle = "Статус ТС";
            fieldDto.FieldType = FilterFieldTypes.SelectList;
            fieldDto.FieldId = "ddlAutoState";
            fieldDto.Values = new List<FilterFieldValueDto>();
            fieldDto.Values.Add( new FilterFieldValueDto() { Value = "-1", Title = "Неважно" } );
            // Each option value is the enum member cast to long and formatted as a decimal string.
            // For example, a member whose numeric value is 3 becomes "3". The title comes from
            // AutoHelper.ToBaseViewRepresentation for the same member.
            fieldDto.Values.Add( new FilterFieldValueDto() { Value = String.Format( "{0}", (long) MELVANOR.Common.Auto.AutoStates.Company ), Title = MELVANOR.Common.Auto.AutoHelper.ToBaseViewRepresentation( MELVANOR.Common.Auto.AutoStates.Company ) } );
            fieldDto.Values.Add( new FilterFieldValueDto() { Value = String.Format( "{0}", (long) MELVANOR.Common.Auto.AutoStates.Client ), Title = MELVANOR.Common.Auto.AutoHelper.ToBaseViewRepresentation( MELVANOR.Common.Auto.AutoStates.Client ) } ); 
            fieldDto.Values.Add( new FilterFieldValueDto() { Value = String.Format( "{0}", (long) MELVANOR.Common.Auto.AutoStates.Defective ), Title = MELVANOR.Common.Auto.AutoHelper.ToBaseViewRepresentation( MELVANOR.Common.Auto.AutoStates.Defective ) } ); 
            fieldDto.Values.Add( new FilterFieldValueDto() { Value = String.Format( "{0}", (long) MELVANOR.Common.Auto.AutoStates.Repairs ), Title = MELVANOR.Common.Auto.AutoHelper.ToBaseViewRepresentation( MELVANOR.Common.Auto.AutoStates.Repairs ) } );
            fieldDto.Values.Add( new FilterFieldValueDto() { Value = String.Format( "{0}", (long) MELVANOR.Common.Auto.AutoStates.Moving ), Title = MELVANOR.Common.Auto.AutoHelper.ToBaseViewRepresentation( MELVANOR.Common.Auto.AutoStates.Moving ) } );
            fieldDto.Values.Add( new FilterFieldValueDto() { Value = String.Format( "{0}", (long) MELVANOR.Common.Auto.AutoStates.City ), Title = MELVANOR.Common.Auto.AutoHelper.ToBaseViewRepresentation( MELVANOR.Common.Auto.AutoStates.City ) } );
            // Default "-1" selects the first option added above, so a fresh filter starts on that
            // entry.
            fieldDto.DefaultValue = "-1";
            baseDto.PrimaryFields.Add( fieldDto );

            fieldDto = new FilterFieldDto();
            fieldDto.FieldTitle = "Периодический осмотр";
            fieldDto.FieldType = FilterFieldTypes.YesNoList;
            fieldDto.FieldId = "ddlPeriodCheck";
            // Values here are "-1", then "0" titled "Да" and "1" titled "Нет". The filter value
            // sent back is one of these three strings.
            fieldDto.Values = new List<FilterFieldValueDto>();
            fieldDto.Values.Add( new FilterFieldValueDto() { Value = "-1", Title = "Неважно" } );
            fieldDto.Values.Add( new FilterFieldValueDto() { Value = "0", Title = "Да" } );
            fieldDto.Values.Add( new FilterFieldValueDto() { Value = "1", Title = "Нет" } );
            fieldDto.DefaultValue = "-1";
            baseDto.PrimaryFields.Add( fieldDto );
            
            fieldDto = new FilterFieldDto();
            fieldDto.FieldTitle = "Класс ТС";
            fieldDto.FieldType = FilterFieldTypes.SelectList;
            fieldDto.FieldId = "ddlAutoClass";

            // The car-class options are loaded from the dictionary "dict_xp_AutoClass" on every
            // GetFilter call, so dictionary edits appear without restarting this factory.
            var autoClassDict = XL.Base.Dictionaries.Config.GetDictionary( "dict_xp_AutoClass" );
            
            fieldDto.Values = new List<FilterFieldValueDto>();
            fieldDto.Values.Add( new FilterFieldValueDto() { Value = "-1", Title = "Неважно" } );

            // Each dictionary item adds one option, with Code as the value and Title as the text,
            // in the order Items yields them, after the "-1" entry.
            foreach( var dictItem in autoClassDict.Items )
            {
	            fieldDto.Values.Add( new FilterFieldValueDto() { Value = dictItem.Code, Title = dictItem.Title } );  
            }
            fieldDto.DefaultValue = "-1";
            baseDto.PrimaryFields.Add( fieldDto );

            // Flags multi-select built by the base helper for BaseObjectTypes.Auto, with the
            // request's current values passed through.
            fieldDto = base.GetFlagsMultySelect("ddlFlags", "Флаги", BaseObjectTypes.Auto, currentValues);
            baseDto.PrimaryFields.Add( fieldDto );

            // The same helper is called again with an extra true argument, under a different id
            // and title, giving a second flag selector alongside the first.
            fieldDto = base.GetFlagsMultySelect("ctrlExcludedFlags", "Исключающие флаги", BaseObjectTypes.Auto, currentValues, true);
            baseDto.PrimaryFields.Add( fieldDto );


            // Active-task list. It has two fixed entries, "-1" and "0", followed by the task codes
            // for cars.
            fieldDto = new FilterFieldDto();
            fieldDto.FieldTitle = "Активные задачи";
            fieldDto.FieldType = FilterFieldTypes.SelectList;
            fieldDto.FieldId = "ddlTasks";
            fieldDto.Values = new List<FilterFieldValueDto>();
            fieldDto.Values.Add( new FilterFieldValueDto() { Value = "-1", Title = "Неважно" } );
            // The value "0" stands for the "Нет задач" option. Task dictionary codes share this
            // value space, so a task code equal to "-1" or "0" would be indistinguishable from the
            // fixed entries.
            fieldDto.Values.Add( new FilterFieldValueDto() { Value = "0", Title = "Нет задач" } );

            // The null-conditional chain with an empty-list fallback means that a null task
            // dictionary, or one with null Items, leaves just the two fixed entries instead of
            // throwing.
            var tasks = XL.Base.Dictionaries.Config.GetTaskDictOnTheObjectCode(XL.Base.Common.BaseObjects.BaseObjectTypes.Auto)?.Items ?? new List<DictValue>();
            foreach( var dictItem in tasks )
            {
	            fieldDto.Values.Add( new FilterFieldValueDto() { Value = dictItem.Code, Title = dictItem.Title } );  
            }

            fieldDto.DefaultValue = "-1";
            baseDto.PrimaryFields.Add( fieldDto );

            fieldDto = new FilterFieldDto();
            fieldDto.FieldTitle = "ТС чистый-грязный";
            fieldDto.FieldType = FilterFieldTypes.YesNoList;
            // Clean-or-dirty list with values "-1", then the numeric AutoCleanStatus values. The
            // titles come from the same ActsExtention call that the grid's condition cell uses, so
            // filter text and cell text match.
            fieldDto.FieldId = "ddlCleanStatus";
            fieldDto.Values = new List<FilterFieldValueDto>();
            fieldDto.Values.Add( new FilterFieldValueDto() { Value = "-1", Title = "Неважно" } );
            fieldDto.Values.Add( new FilterFieldValueDto() { Value = String.Format( "{0}", (long) XL.Base.Acts.AutoCleanStatus.Clean ), Title = XL.Base.Acts.View.ActsExtention.ToBaseViewRentRepresentation( XL.Base.Acts.AutoCleanStatus.Clean ) } );
            fieldDto.Values.Add( new FilterFieldValueDto() { Value = String.Format( "{0}", (long) XL.Base.Acts.AutoCleanStatus.Dirty ), Title = XL.Base.Acts.View.ActsExtention.ToBaseViewRentRepresentation( XL.Base.Acts.AutoCleanStatus.Dirty ) } );
            fieldDto.DefaultValue = "-1";
            baseDto.PrimaryFields.Add( fieldDto );

            fieldDto = new FilterFieldDto();
            fieldDto.FieldTitle = "ТС подготовлено";
            fieldDto.FieldType = FilterFieldTypes.YesNoList;
            // Prepared list. Here "1" is titled "Да" and "0" is titled "Нет".
            fieldDto.FieldId = "ddlAutoPrepared";
            fieldDto.Values = new List<FilterFieldValueDto>();
            fieldDto.Values.Add( new FilterFieldValueDto() { Value = "-1", Title = "Неважно" } );
            fieldDto.Values.Add( new FilterFieldValueDto() { Value = "1", Title = "Да" } );
            fieldDto.Values.Add( new FilterFieldValueDto() { Value = "0", Title = "Нет" } );
            fieldDto.DefaultValue = "-1";
            baseDto.PrimaryFields.Add( fieldDto );

            fieldDto = new FilterFieldDto();
            fieldDto.FieldTitle = "Выезд ТС за зону";
            fieldDto.FieldType = FilterFieldTypes.SelectList;
            // Territory list with "-1" followed by five ObserverLocationUsingTerritory members,
            // each value being the enum cast to long.
            fieldDto.FieldId = "ddlOutOfUsingTerritory";
            fieldDto.Values = new List<FilterFieldValueDto>();//4-3-2-1-0
            fieldDto.Values.Add( new FilterFieldValueDto() { Value = "-1", Title = "Неважно" } );

            //OK:'В зоне',MayBeUsable:'Был в зоне',OutOfUsing:'За зоной',MayBeOutOfUsing:'Был за зоной',Unknown:'Неизвестно'
            fieldDto.Values.Add( new FilterFieldValueDto() { Value = String.Format( "{0}", (long) ObserverLocationUsingTerritory.OK ), Title = XL.Base.Auto.BaseAutoHelper.ToBaseViewRepresentation( ObserverLocationUsingTerritory.OK ) } );
            // These titles come from BaseAutoHelper. The grid cell for the same enum in
            // RenderTableRow hard-codes its own captions, so changing one does not change the
            // other.
            fieldDto.Values.Add( new FilterFieldValueDto() { Value = String.Format( "{0}", (long) ObserverLocationUsingTerritory.OutOfUsing ), Title = XL.Base.Auto.BaseAutoHelper.ToBaseViewRepresentation( ObserverLocationUsingTerritory.OutOfUsing ) } );
            fieldDto.Values.Add( new FilterFieldValueDto() { Value = String.Format( "{0}", (long) ObserverLocationUsingTerritory.MayBeUsable ), Title = XL.Base.Auto.BaseAutoHelper.ToBaseViewRepresentation( ObserverLocationUsingTerritory.MayBeUsable ) } );
            fieldDto.Values.Add( new FilterFieldValueDto() { Value = String.Format( "{0}", (long) ObserverLocationUsingTerritory.MayBeOutOfUsing ), Title = XL.Base.Auto.BaseAutoHelper.ToBaseViewRepresentation( ObserverLocationUsingTerritory.MayBeOutOfUsing ) } );
            fieldDto.Values.Add( new FilterFieldValueDto() { Value = String.Format( "{0}", (long) ObserverLocationUsingTerritory.Unknown ), Title = XL.Base.Auto.BaseAutoHelper.ToBaseViewRepresentation( ObserverLocationUsingTerritory.Unknown ) } );
            fieldDto.DefaultValue = "-1";
            baseDto.PrimaryFields.Add( fieldDto );


            // Model selector. The id "ctrlModel" is filled with the id and title of every model.
            fieldDto = new FilterFieldDto();
            fieldDto.FieldTitle = "Модель ТС";
            fieldDto.FieldType = FilterFieldTypes.YesNoList;
            fieldDto.FieldId = "ctrlModel";
            // A new items factory is created on each call.
            var modelItemsFactory = new AutoModelItemsFactory();
            // GetByFilter runs with a freshly created default filter and no transaction, so this
            // call lists all models the default filter allows. Each result is reduced to a short
            // DTO that supplies Id and Title.
            var models = modelItemsFactory.GetByFilter(modelItemsFactory.CreateNewFilter(), (IDbTransaction) null).Select(model => AutoModelDtoHelper.ToDtoShort(model));
            fieldDto.Values = new List<FilterFieldValueDto>();
            fieldDto.Values.Add( new FilterFieldValueDto() { Value = "-1", Title = "Неважно" } );
            // Each model becomes one option whose value is its Id as a string, after the "-1"
            // entry. An empty model list leaves only "-1".
            foreach (var model in models)
            {
	            fieldDto.Values.Add( new FilterFieldValueDto() { Value = model.Id.ToString(), Title = model.Title } );
            }
            fieldDto.DefaultValue = "-1";
            baseDto.PrimaryFields.Add(fieldDto);

            // The secondary checkboxes below all default to "0", meaning unchecked at start.
            fieldDto = new FilterFieldDto();
            fieldDto.FieldTitle = "Нужен перегон";
            fieldDto.FieldType = FilterFieldTypes.Checkbox;
            fieldDto.FieldId = "chbNeedMove";
            fieldDto.DefaultValue = "0";
            baseDto.SecondaryFields.Add( fieldDto );

            fieldDto = new FilterFieldDto();
            fieldDto.FieldTitle = "Показать ТС в архиве";
            fieldDto.FieldType = FilterFieldTypes.Checkbox;
            fieldDto.FieldId = "chbArchiv";
            fieldDto.DefaultValue = "0";
            baseDto.SecondaryFields.Add( fieldDto );

            fieldDto = new FilterFieldDto();
            fieldDto.FieldTitle = "Неучтенный пробег";
            fieldDto.FieldType = FilterFieldTypes.Checkbox;
            fieldDto.FieldId = "chbMileageGaps";
            fieldDto.DefaultValue = "0";
            baseDto.SecondaryFields.Add( fieldDto ); 

            fieldDto = new FilterFieldDto();
            fieldDto.FieldTitle = "Запланирован ремонт";
            fieldDto.FieldType = FilterFieldTypes.Checkbox;
            fieldDto.FieldId = "chbPlannedRepair";
            fieldDto.DefaultValue = "0";
            baseDto.SecondaryFields.Add( fieldDto ); 

            fieldDto = new FilterFieldDto();
            fieldDto.FieldTitle = "Авто заблокировано";
            fieldDto.FieldType = FilterFieldTypes.Checkbox;
            fieldDto.FieldId = "chbAutoIsAlreadyDisabled"; // chbAutoIsAlreadyDisabled
            fieldDto.DefaultValue = "0";
            baseDto.SecondaryFields.Add( fieldDto );

            fieldDto = new FilterFieldDto();
            fieldDto.FieldTitle = "Пробег до ТО";
            fieldDto.FieldType = FilterFieldTypes.Checkbox;
            fieldDto.FieldId = "chbMilleageBeforeNextTO";
            fieldDto.DefaultValue = "0";
            baseDto.SecondaryFields.Add( fieldDto );

            // Free-text kilometre value that sits next to the checkbox chbMilleageBeforeNextTO.
            // Its empty default means no number is pre-filled.
            fieldDto = new FilterFieldDto();
            fieldDto.FieldTitle = "от км";
            fieldDto.FieldType = FilterFieldTypes.TextBox;
            fieldDto.FieldId = "txtMilleageBeforeNextTO";
            fieldDto.DefaultValue = "";
            baseDto.SecondaryFields.Add( fieldDto ); 

            fieldDto = new FilterFieldDto();
            // Free-text field for a number of days. No numeric validation happens here, so parsing
            // is left to whoever reads the filter values.
            fieldDto.FieldTitle = "Дней до выдачи";
            fieldDto.FieldType = FilterFieldTypes.TextBox;
            fieldDto.FieldId = "txtDaysToReserv";
            fieldDto.DefaultValue = "";
            baseDto.SecondaryFields.Add( fieldDto );

            // Date field with an empty default, so no date is pre-selected.
            fieldDto = new FilterFieldDto();
            fieldDto.FieldTitle = "Изменения маяков";
            fieldDto.FieldType = FilterFieldTypes.Date;
            fieldDto.FieldId = "dateObjserversDateFrom";
            fieldDto.DefaultValue = "";
            baseDto.SecondaryFields.Add( fieldDto );

            fieldDto = new FilterFieldDto();
            fieldDto.FieldTitle = "Статус маяков";
            fieldDto.FieldType = FilterFieldTypes.YesNoList;
            fieldDto.FieldId = "ddlObserverState";
			// Beacon-state options use the fixed codes "1" to "8" after "-1". Any code change here
			// must match the code that interprets ddlObserverState.
			fieldDto.Values = new List<FilterFieldValueDto>();
			fieldDto.Values.Add( new FilterFieldValueDto() { Value = "-1", Title = "Неважно" } );
			fieldDto.Values.Add( new FilterFieldValueDto() { Value = "1", Title = "Все включены" } );
			fieldDto.Values.Add( new FilterFieldValueDto() { Value = "2", Title = "Все выключены" } );
			fieldDto.Values.Add( new FilterFieldValueDto() { Value = "3", Title = "Все неивестны" } );
			fieldDto.Values.Add( new FilterFieldValueDto() { Value = "4", Title = "Различные статусы" } );
			fieldDto.Values.Add( new FilterFieldValueDto() { Value = "5", Title = "Есть включенные" } );
			fieldDto.Values.Add( new FilterFieldValueDto() { Value = "6", Title = "Нет включенных" } );
			fieldDto.Values.Add( new FilterFieldValueDto() { Value = "7", Title = "Выключены > 8 часов" } );
			fieldDto.Values.Add( new FilterFieldValueDto() { Value = "8", Title = "Выключены > 24 часов" } );
			fieldDto.DefaultValue = "-1";
            baseDto.SecondaryFields.Add( fieldDto );


			// Two separate date fields for the beacon on and off state changes, both starting
			// empty.
			fieldDto = new FilterFieldDto();
            fieldDto.FieldTitle = "Маяк Включен с даты";
            fieldDto.FieldType = FilterFieldTypes.Date;
            fieldDto.FieldId = "dateObserversChangeStateOn";
            fieldDto.DefaultValue = "";
            baseDto.SecondaryFields.Add( fieldDto );

            fieldDto = new FilterFieldDto();
            fieldDto.FieldTitle = "Маяк Выключен с даты";
            fieldDto.FieldType = FilterFieldTypes.Date;
            fieldDto.FieldId = "dateObserversChangeStateOff";
            fieldDto.DefaultValue = "";
            baseDto.SecondaryFields.Add( fieldDto );


            fieldDto = new FilterFieldDto();
            fieldDto.FieldTitle = "Способ использования";
            fieldDto.FieldType = FilterFieldTypes.SelectList;
            fieldDto.FieldId = "ddlAutoMethodOfUse";

            // Method-of-use options come from the dictionary whose code is read from
            // Config.MethodOfUseDictionaryCode. Items are appended as Code/Title pairs after "-1",
            // as with the car-class list.
            var autoMethodOfUse = XL.Base.Dictionaries.Config.GetDictionary( Config.MethodOfUseDictionaryCode );
            
            fieldDto.Values = new List<FilterFieldValueDto>();
            fieldDto.Values.Add( new FilterFieldValueDto() { Value = "-1", Title = "Неважно" } );

            foreach( var dictItem in autoMethodOfUse.Items )
            {
	            fieldDto.Values.Add( new FilterFieldValueDto() { Value = dictItem.Code, Title = dictItem.Title } );  
            }
            fieldDto.DefaultValue = "-1";
            baseDto.SecondaryFields.Add( fieldDto );


            // Compound field without a FieldType of its own. Its FieldId joins the prefix
            // "subField-" with the ids of the two sub-fields it contains, "dtLastModificationFrom"
            // and "dtLastModificationTo".
            fieldDto = new FilterFieldDto();
            fieldDto.FieldTitle = "Последнее изменение";
            fieldDto.FieldId = "subField-dtLastModificationFrom-dtLastModificationTo";
            fieldDto.SubItems = new List<FilterFieldDto>();
            // The parent is added to SecondaryFields before its SubItems are filled. This works
            // because the list holds the reference, so the two later SubItems.Add calls still show
            // up in the returned DTO.
            baseDto.SecondaryFields.Add( fieldDto );

             subFieldDto = new FilterFieldDto();
            subFieldDto.FieldTitle = "с";
            subFieldDto.FieldId = "dtLastModificationFrom";
            // Both range ends are created with Disabled set to true and empty defaults.
            subFieldDto.Disabled = true;
            subFieldDto.FieldType = FilterFieldTypes.Date;
            subFieldDto.DefaultValue = "";
            fieldDto.SubItems.Add( subFieldDto );

            subFieldDto = new FilterFieldDto();
            subFieldDto.FieldTitle = "по";
            subFieldDto.FieldId = "dtLastModificationTo";
            subFieldDto.Disabled = true;
            subFieldDto.FieldType = FilterFieldTypes.Date;
            subFieldDto.DefaultValue = "";
             fieldDto.SubItems.Add( subFieldDto );

            // The returned DTO holds the base fields, followed by everything appended above.
            return baseDto;
		}
		
		/// <summary>
		/// Default sort uses the GUID of the first column in GetColumns, the item-code column.
		/// </summary>
		public override System.String DefaultSortColumn { get { return "9458FACF-70B5-4CFE-8DE8-8503C5E9E157"; } }
        
		/// <summary>
		/// Combined with the column above, the grid opens sorted by item code in descending order.
		/// </summary>
		public override SortModes DefaultSortDirection { get { return SortModes.Desc; } }

		/// <summary>
		/// Declares the grid columns. Each GUID here reappears as a ColumnId in RenderTableRow,
		/// which emits one cell per column in this same order. Adding, removing or reordering a
		/// column therefore needs the matching change there. IndexColumn and IsUsage are set per
		/// column and read by the base grid code.
		/// </summary>
		public override System.Collections.Generic.List<XL.Base.TableViewSettings.ColumnSettings> GetColumns()
		{
			// The four attribute-column titles are read from
			// XL.Base.Payments.Config.InterafaceSettings when the list is built, so their captions
			// follow configuration rather than fixed text.
			return new List<XL.Base.TableViewSettings.ColumnSettings>() {
				 new XL.Base.TableViewSettings.ColumnSettings( "9458FACF-70B5-4CFE-8DE8-8503C5E9E157", "Код", 70, true, "-4" )

				 ,new XL.Base.TableViewSettings.ColumnSettings( "d7e81918-0bb9-4e06-a5f8-8fac2e419349", "Последнее изменение", 120, false, "-5" ) {IsUsage = false}
				 ,new XL.Base.TableViewSettings.ColumnSettings( "798e9f8a-1f49-48fc-a8d8-8b43ce85fa1e", "Дата добавления", 110, false, "-4" )
				 
				 ,new XL.Base.TableViewSettings.ColumnSettings( "7410AEFA-1F03-488D-A6EE-11F1C1B019B0", "Код 1", 70, false, "CustomCode1" ) {IsUsage = false}
				 ,new XL.Base.TableViewSettings.ColumnSettings( "8F16F700-C1BD-43D5-AF50-F99DB03F08E9", "Код 2", 70, false, "CustomCode2" ) {IsUsage = false}
				 

				 ,new XL.Base.TableViewSettings.ColumnSettings( "6EE03E1B-ED95-4E68-91FC-1E555BA340A5", "Автомобиль", 300, true ) { IndexColumn = "TitleSt" }
				 ,new XL.Base.TableViewSettings.ColumnSettings( "f48c1f89-46fc-40e1-bd21-75d3a62c36b2", "Марка", 100, false ) {IsUsage = false}
				 ,new XL.Base.TableViewSettings.ColumnSettings( "cfe73c4d-558b-4780-891d-2351f6559601", "Модель", 100, false ) {IsUsage = false}
				 ,new XL.Base.TableViewSettings.ColumnSettings( "F9873CFB-0E4A-4F06-B442-363FBD2FB3AB", "Название Альтер", 200, true ) { IndexColumn = "-1", IsUsage = false}
				 ,new XL.Base.TableViewSettings.ColumnSettings( "3E71F7F0-45B3-4AE7-B416-2E9438496CBC", "Госномер", 100, true ) { IndexColumn = "gosNumber" }
				 ,new XL.Base.TableViewSettings.ColumnSettings( "1650422a-14db-46a7-862b-69776cf4f092", "Год", 50, true ) { IndexColumn = "AutoYearSt" }
				 ,new XL.Base.TableViewSettings.ColumnSettings( "7B95AE9D-800D-474A-BF61-91DCBD43C3E4", "Цена", 100, true ) { IndexColumn = "44" }
				 ,new XL.Base.TableViewSettings.ColumnSettings( "5B3A2E41-15EB-4E61-86D6-623BC256F7C8", "Залог", 100, false ) { IndexColumn = "Deposit" }
				 ,new XL.Base.TableViewSettings.ColumnSettings( "9CE6C84A-9B29-43D3-B2D8-DB89F78A27B3", "Скидка", 60, false ) {IndexColumn = "Discount", IsUsage = false}
				 ,new XL.Base.TableViewSettings.ColumnSettings( "9A860F27-2B8F-488C-96EF-2FA923196C0A", "Цена со скидкой", 120, false ) {IndexColumn = "DefaultPriceWithDiscountSt", IsUsage = false}
				 ,new XL.Base.TableViewSettings.ColumnSettings( "79fe58a3-aeda-454f-9bae-cf359b15f6d3", "Цена.X", 120, false ) {IndexColumn = "44", IsUsage = false}
				 ,new XL.Base.TableViewSettings.ColumnSettings( "4FCB9680-1757-40C9-A380-8B15F04C6F69", "Лимит пробега", 110, false ) {IndexColumn = "MileageLimit", IsUsage = false}
				 ,new XL.Base.TableViewSettings.ColumnSettings( "183bc4e6-53a8-4a37-acce-06bc97873348", "Лимит пробега+", 110, false ) {IndexColumn = "MileageLimitOver", IsUsage = false}
				 ,new XL.Base.TableViewSettings.ColumnSettings( "D68E245D-ADC6-48F5-B604-EA6DCD3C0D52", "Перепробег", 100, false ) {IndexColumn = "ExcessMileageCost", IsUsage = false}

				 ,new XL.Base.TableViewSettings.ColumnSettings( "7DEADFFD-2D1A-45A4-9EC2-D7E428CF8C97", "Защита 100%", 100, false ) {IndexColumn = "ZeroFranchise", IsUsage = false}
				 ,new XL.Base.TableViewSettings.ColumnSettings( "41DD2EEB-33F6-4478-908B-F4307D471077", "Безлимит", 90, false ) {IndexColumn = "UnlimitCost", IsUsage = false}
				 ,new XL.Base.TableViewSettings.ColumnSettings( "2323acf1-290e-44aa-a158-4ac4111ef9bc", "Лимит+", 90, false ) {IndexColumn = "UpperLimitCost", IsUsage = false}
				 ,new XL.Base.TableViewSettings.ColumnSettings( "bf2a1351-8150-47a8-abf3-d0c7650171d8", "Лимит++", 90, false ) {IndexColumn = "UpperLimitCost2", IsUsage = false}
				 ,new XL.Base.TableViewSettings.ColumnSettings( "f606b0c5-dbae-4ee0-8df4-912333b415a4", "ЛО.Полный", 90, false ) {IndexColumn = "19", IsUsage = false}
				 ,new XL.Base.TableViewSettings.ColumnSettings( "e602cd42-7c02-4215-b2ce-f23e888b3783", "ЛО.Частичный", 90, false ) {IndexColumn = "20", IsUsage = false}

				 
				 ,new XL.Base.TableViewSettings.ColumnSettings( "BD001114-13CA-4B2D-97B6-17B1995027D5", "Класс ТС", 100, false ) { IndexColumn = "AutoClassCode" }
				 ,new XL.Base.TableViewSettings.ColumnSettings( "C2DC1588-F711-4C3A-9000-F3E6C01F8638", "Использование", 120, false ) { IndexColumn = "AutoMethodOfUse" }
				 ,new XL.Base.TableViewSettings.ColumnSettings( "D497E8F3-2E0D-44E7-A990-B460812987CD", "Пробег", 100, false ) { IndexColumn = "7" }

				 ,new XL.Base.TableViewSettings.ColumnSettings( "526A724D-5F1B-45D1-80F3-7288B3A9E1E7", "пробег ТО", 80, false ) {IndexColumn = "nextTOMilleage", IsUsage = false}
				 ,new XL.Base.TableViewSettings.ColumnSettings( "44441301-2803-4E78-A30B-6E01A7CB31E6", "до ТО", 80, false ) {IndexColumn = "MilleageBeforeNextTO", IsUsage = false}
				 ,new XL.Base.TableViewSettings.ColumnSettings( "228B5018-9CFB-4D57-AF0E-99FA68FDE8A9", "Топливо", 80, false ) {IndexColumn = "fuelCount", IsUsage = false}
				 ,new XL.Base.TableViewSettings.ColumnSettings( "5a6d1618-5872-459b-9273-7adf1b59cdee", "Кузов.Статус", 80, false ) {IndexColumn = "BodyStatus", IsUsage = false}
				 ,new XL.Base.TableViewSettings.ColumnSettings( "d5bc5bae-f473-4c7f-ac27-1698fa3cff84", "Салон.Статус", 80, false ) {IndexColumn = "SalonStatus", IsUsage = false}
				 ,new XL.Base.TableViewSettings.ColumnSettings( "3bb1f55a-e4fb-45cb-920f-7dbb7c85cfc6", "Шины", 80, false ) {IndexColumn = "TiresType", IsUsage = false}
				 ,new XL.Base.TableViewSettings.ColumnSettings( "7BDA7C1F-246E-4FED-8F73-661551A72AC1", "Статус", 100, true ) { IndexColumn = "AutoState" }
				 ,new XL.Base.TableViewSettings.ColumnSettings( "DE10F720-BBAB-404E-A882-2B257B5F199E", "Блокировка", 100, false ) { IndexColumn = "AutoIsAlreadyDisabled" }
				 ,new XL.Base.TableViewSettings.ColumnSettings( "dc7ec2f3-cff2-4869-95e8-8e941ffdf474", "Цена, оценка", 100, false ) {IndexColumn = "CurrentCost", IsUsage = false}
				 ,new XL.Base.TableViewSettings.ColumnSettings( "3fb0cce8-f3f1-465f-8df9-0a072fbc7388", "Цена, рынок", 100, false ) {IndexColumn = "MarketPriceStatic", IsUsage = false}
				 ,new XL.Base.TableViewSettings.ColumnSettings( "4EE6F67A-A64E-4074-9FF1-DF70ADB0A70C", "Парковка", 100, false ) { IndexColumn = "10" }
				 ,new XL.Base.TableViewSettings.ColumnSettings( "2af93f54-a6bf-44ec-a8e9-88b291f998c7", "Парковка.Место", 100, false ) { IndexColumn = "ParkingPlaceNumber" }

				 
				 ,new XL.Base.TableViewSettings.ColumnSettings( "10d20ed7-021a-46a5-946c-eabb364cda7f", "О", 25, false ) { IndexColumn = "osagoDateTo" }
				 ,new XL.Base.TableViewSettings.ColumnSettings( "22CFFA99-5746-493D-895E-B54D9C3709A5", "ОСАГО.Номер", 130, false ) { IndexColumn = "osagoDateTo", IsUsage = false }
				 ,new XL.Base.TableViewSettings.ColumnSettings( "8B660935-C424-4428-A755-2F9EC0383DCC", "ОСАГО.Дата", 110, false ) { IndexColumn = "osagoDateTo" , IsUsage = false}
				 
				 ,new XL.Base.TableViewSettings.ColumnSettings( "2614773e-ad30-4b5c-9851-ec1ceccf75e5", "К", 25, false ) { IndexColumn = "kaskoDateTo" }
				 ,new XL.Base.TableViewSettings.ColumnSettings( "C3852FB6-7792-4D65-BE56-F43E06AD97D9", "КАСКО.Номер", 130, false ) {IsUsage = false}
				 ,new XL.Base.TableViewSettings.ColumnSettings( "98A2CD33-5D57-48E3-B15A-5C2A6D098600", "КАСКО.Дата", 110, false ) { IndexColumn = "kaskoDateTo" , IsUsage = false}
				 ,new XL.Base.TableViewSettings.ColumnSettings( "10780fee-b4c7-4de6-be9c-c0e97d6f0fb0", "КАСКО.СтрахСумма", 90, false ) {IsUsage = false}
				 ,new XL.Base.TableViewSettings.ColumnSettings( "defa5dd0-18c8-43df-94be-5b2d9c44ae4c", "КАСКО.СтрахПремия", 90, false ) {IsUsage = false}
				 ,new XL.Base.TableViewSettings.ColumnSettings( "3cf95c6c-2385-4b02-b3eb-2813c1156e6e", "КАСКО.Возраст", 90, false ) {IsUsage = false}
				 ,new XL.Base.TableViewSettings.ColumnSettings( "362c2d58-e653-4272-8245-9f1c72724f16", "КАСКО.Стаж", 90, false ) {IsUsage = false}
				 ,new XL.Base.TableViewSettings.ColumnSettings( "8295d14e-04c5-40e9-a6bc-18443f99add8", "КАСКО.Франшиза", 90, false ) {IsUsage = false}
				 
				 ,new XL.Base.TableViewSettings.ColumnSettings( "64A89C8F-520C-4755-A4E9-18C2217B5757", "Д", 25, false ) 
				 ,new XL.Base.TableViewSettings.ColumnSettings( "B06AE828-B3D4-49F4-8994-46EE86DF4611", "Д.Окончание", 110, false ) { IndexColumn = "diagnosticCardDateTo" , IsUsage = false}

				 ,new XL.Base.TableViewSettings.ColumnSettings( "0AD9F5C2-7C99-4579-B314-85BBF301C67B", "Гарантия.Дней", 120, false ) { IndexColumn = "DaysLeftGuarantee" , IsUsage = false}
				 ,new XL.Base.TableViewSettings.ColumnSettings( "7F29F564-9485-4D98-BE18-872CD4738435", "Гарантия.Км", 120, false ) { IndexColumn = "KmLeftGuarantee" , IsUsage = false}

				 ,new XL.Base.TableViewSettings.ColumnSettings( "D7C346A6-28C9-4FC2-94AD-ED865EF554B3", "Состояние", 90, false ) { IndexColumn = "IsDirty" }
				 ,new XL.Base.TableViewSettings.ColumnSettings( "F6436048-FE4B-4B64-BF75-2F492B9239C3", "Подготовлено", 90, false ) {IndexColumn = "IsPrepared", IsUsage = false}
				 ,new XL.Base.TableViewSettings.ColumnSettings( "092849c0-d708-4729-82cf-d33af2629d11", "Ремонт.План", 90, false ) { IndexColumn = "ScheduledRepairDate" }
				 
				 ,new XL.Base.TableViewSettings.ColumnSettings( "373e42fe-7c29-45a1-95cf-e48d8223442c", "Осмотр", 65, false ) 
				 ,new XL.Base.TableViewSettings.ColumnSettings( "6d17437e-f775-4264-b17e-8b746f872f5a", "Автоглушение", 65, true ) {IndexColumn = "AutomaticStopEngine", IsUsage = false}
				 ,new XL.Base.TableViewSettings.ColumnSettings( "e7fcf352-c27b-466f-a85e-8b7dae4057c2", "Маяки", 100, true ) {IsUsage = false}
				 ,new XL.Base.TableViewSettings.ColumnSettings( "3b4c0ead-4f6a-4955-b5d2-439d00ee852c", "Маяки.Активность", 100, true ) {IndexColumn = "ObserverLastActiveTime", IsUsage = false}
				 ,new XL.Base.TableViewSettings.ColumnSettings( "d908fe81-c96f-4bfa-b86c-ba636c93f18f", "Маяки.ДатаИзм", 100, true ) {IndexColumn = "ObserverStateLastChangeTime", IsUsage = false}
				 ,new XL.Base.TableViewSettings.ColumnSettings( "83b43139-c113-452e-89f9-fbb9fcd831ce", "Маяки.ДатаИзм.ON", 100, true ) {IndexColumn = "ObserverOnStateLastChangeTime", IsUsage = false}
				 ,new XL.Base.TableViewSettings.ColumnSettings( "297b9ffd-a289-458d-bba8-40f3210c76e7", "Маяки.ДатаИзм.OFF", 100, true ) {IndexColumn = "ObserverOffStateLastChangeTime", IsUsage = false}
				 ,new XL.Base.TableViewSettings.ColumnSettings( "1A88DA23-5492-4BD3-A1C3-F2AB7713E7B9", "Выезд из зоны", 110, false ) {IndexColumn = "OutOfUsingTerritoryType", IsUsage = false}

				 
				 ,new XL.Base.TableViewSettings.ColumnSettings( "793ACF04-5FA9-4D06-964D-CFDE95CC5C9E", "Доставка/Забор", 170, false ) { IndexColumn = "minAutoTaskDeadline" }
				 ,new XL.Base.TableViewSettings.ColumnSettings( "59C80776-741E-4B44-9995-6CBBD78F2D40", "Адрес", 170, false ) {IsUsage = false}
				 ,new XL.Base.TableViewSettings.ColumnSettings( "a60a8f07-2074-40ce-9db2-4d78969c644a", "Передача", 90, false ) {IsUsage = false}
				 ,new XL.Base.TableViewSettings.ColumnSettings( "2FE9E879-279D-4C56-9F93-E1A5E35E3306", "Возврат", 90, false )
				 ,new XL.Base.TableViewSettings.ColumnSettings( "6caef746-786a-4eaa-8338-c28d98a06367", "Резерв", 150, false ) { IndexColumn = "MinReservedTimeFromSt"}
				 ,new XL.Base.TableViewSettings.ColumnSettings( "AD71F284-AE26-4F7E-8340-4F853C77DA1D", "Резерв.Филиал", 150, false ) {IndexColumn = "MinReservFromFilialId", IsUsage = false}
				 ,new XL.Base.TableViewSettings.ColumnSettings( "402AF5F9-158D-48EB-960C-6AA555FB6C8B", "Заявки", 150, false ) { IndexColumn = "RequestReservedStringSt" }
				 ,new XL.Base.TableViewSettings.ColumnSettings( "c503867e-e2b1-4575-806d-2cff4a79b831", "Ближайшее время", 140, false ) { IndexColumn = "nearestFreeTime" }
				 ,new XL.Base.TableViewSettings.ColumnSettings( "ef125ba7-a17e-4ef8-a291-75536b6d8df9", "Без аренды", 80, false ) {IndexColumn = "LastContractDateTimeTo", IsUsage = false}
				 
				 
				 ,new XL.Base.TableViewSettings.ColumnSettings( "849C74C6-37BF-424E-BEEE-9FC7FBE09166", "План", 50, false )
				 ,new XL.Base.TableViewSettings.ColumnSettings( "554962dc-378a-40e1-a0d7-e16fd5cb48a3", "Клиент", 250, false )
				 ,new XL.Base.TableViewSettings.ColumnSettings( "622187a2-7c0c-495b-92a7-a42e822f215f", "Баланс.К", 90, false ) {IndexColumn = "ClientBalanceSt", IsUsage = false}
				 ,new XL.Base.TableViewSettings.ColumnSettings( "3dccca6f-bf4c-475e-b22d-40cf663fc120", "Текущая цена", 90, true ) {IndexColumn = "CurrentDayPriceForCurrentConract", IsUsage = false}

				 
				 ,new XL.Base.TableViewSettings.ColumnSettings( "b0e58f70-56ec-4781-9c9b-6355dc3b75fd", "Телефон", 110, false )

				 
				 ,new XL.Base.TableViewSettings.ColumnSettings( "FB0EBFAC-D61B-4DC5-BF22-6B4152570B5F", "Штрафы", 90, false ) {IndexColumn = "FinesGBDDBalanceSt", IsUsage = false}
				 
				 
				 ,new XL.Base.TableViewSettings.ColumnSettings( "91850037-41c7-4f1d-8519-4022a074a36d", "Собственник", 200, false )
				 ,new XL.Base.TableViewSettings.ColumnSettings( "508903E7-30ED-4DAD-AAB6-C8D0643A5017", "Цвет", 90, false ) {IsUsage = false}
				 ,new XL.Base.TableViewSettings.ColumnSettings( "7114912F-9D96-4A7D-A087-E2FCE3D6CB96", "Кузов", 60, false ) {IsUsage = false}
				 ,new XL.Base.TableViewSettings.ColumnSettings( "556D789A-A298-40CA-AE05-0FE4DD502ABD", "Двигатель", 60, false ) {IsUsage = false}
				 ,new XL.Base.TableViewSettings.ColumnSettings( "0FCFC66C-B4D1-4E1F-B069-03211C155627", "КПП", 80, false ) {IsUsage = false}
				 ,new XL.Base.TableViewSettings.ColumnSettings( "7399823B-4563-4DBB-B51C-6B8CAA7ECA3E", "Мощность", 60, false ) {IsUsage = false}
				 ,new XL.Base.TableViewSettings.ColumnSettings( "46AEC0BB-78A8-47A7-89EF-8DC247EB013F", "VIN", 100, false ) {IsUsage = false}
				 
				 ,new XL.Base.TableViewSettings.ColumnSettings( "FC30C43B-A936-439B-ABDB-83B23F6693EB", "ПТС", 100, false ) {IsUsage = false}
				 ,new XL.Base.TableViewSettings.ColumnSettings( "E1A5B411-92BA-4736-9277-6A224DD46A4D", "СТС", 100, false ) {IsUsage = false}
				 ,new XL.Base.TableViewSettings.ColumnSettings( "475F823B-B75B-4C70-AC92-2C00F28ED2E9", "Договор собственности", 150, false ) {IsUsage = false}
				 ,new XL.Base.TableViewSettings.ColumnSettings( "EDE50A92-C41E-439C-8BF5-D75EE51C8323", "Статус собственности", 150, false ) {IndexColumn = "AutoOwnStatus", IsUsage = false}
				 ,new XL.Base.TableViewSettings.ColumnSettings( "E9A3777E-C98D-4053-A26E-F8E849214D91", "Документ приобретения", 150, false ) {IndexColumn = "OwnContractType", IsUsage = false}
				
				 ,new XL.Base.TableViewSettings.ColumnSettings( "3B0E12A9-1989-4AA8-AA6B-CF6B24D3F412", "Флаги", 70, false )
				 ,new XL.Base.TableViewSettings.ColumnSettings( "E52027A4-317D-4AF6-B0E3-63DDFE3DC495", "Задачи", 70, false )

                 
				 ,new XL.Base.TableViewSettings.ColumnSettings( "711E9A05-1065-4CE8-AD47-00D7F0CC20D9", "Комментарий", 300, false )

                 ,new XL.Base.TableViewSettings.ColumnSettings( "8026f9a1-0ec9-4c3f-ae57-2d3fe9946b52", XL.Base.Payments.Config.InterafaceSettings.AutoAttributeTitle1, 90, false, "" ) {IsUsage = false}
				 ,new XL.Base.TableViewSettings.ColumnSettings( "90b8b769-f67d-40d3-aeeb-bca74e0a3431", XL.Base.Payments.Config.InterafaceSettings.AutoAttributeTitle2, 90, false, "" ) {IsUsage = false}
				 ,new XL.Base.TableViewSettings.ColumnSettings( "25e9d184-d64a-489b-8cba-060a9d0abf74", XL.Base.Payments.Config.InterafaceSettings.AutoAttributeTitle3, 90, false, "" ) {IsUsage = false}
				 ,new XL.Base.TableViewSettings.ColumnSettings( "9b05eded-ec97-4e0e-af49-ea2ab1b62ae8", XL.Base.Payments.Config.InterafaceSettings.AutoAttributeTitle4, 90, false, "" ) {IsUsage = false}
				 
				 ,new XL.Base.TableViewSettings.ColumnSettings( "3E665C74-BBC5-47C5-9341-F6C2D0CDE700", "Запрет API", 100, false, "DisableAPIExport" ) {IsUsage = false}
				};
		}
		
		/// <summary>
		/// Builds one grid row for a car. The row Id and Title come from the base object. Cells are
		/// then added one per column, in column order. personalDataAccessLevel is used only for the
		/// phone cell. The out parameter userFlags is set by the RenderFlags call near the end.
		/// </summary>
		public override XL.Base.Modules.DtoFactory.Classes.TableRowDto RenderTableRow(Atis.Aquilon2.Core.User currentUser, CommonPermitionLevels personalDataAccessLevel,XL.Base.Common.BaseObjects.Contracts.IBaseObject obj, out IEnumerable<FlagInfo> userFlags ) {
			// The row is built from this cast result, and every later line dereferences baseObj.
			// The method therefore requires obj to be an XPAuto.
			XPAuto baseObj = obj as XPAuto;
			
			TableRowDto tableRow = new TableRowDto();
            tableRow.Id = baseObj.BaseObjectId;
            tableRow.Title = baseObj.BaseObjectName;
            tableRow.Cells = new List<TableCellDto>();
			
			// One cell variable is reused throughout. Each block starts with a new TableCellDto
			// before Add, because the row's list keeps the reference.
			TableCellDto tableCell = null;

			tableCell = new TableCellDto();
			tableCell.ColumnId = "9458FACF-70B5-4CFE-8DE8-8503C5E9E157";
			// The item-code cell gets its own cell type, and the value is the numeric ItemID as a
			// string.
			tableCell.CellType = TableCellTypes.ItemDescriptionWithoutPrefix;
            tableCell.Value = baseObj.ItemID.ToString();
			tableRow.Cells.Add( tableCell );

			tableCell = new TableCellDto();
			tableCell.ColumnId = "d7e81918-0bb9-4e06-a5f8-8fac2e419349";
			// MinSystemDate acts as the "no value" sentinel. A modification time not later than it
			// renders as an empty string instead of a sentinel date.
			tableCell.Value = baseObj.DBItem.LastModification > A2.Libs.DateTime2.MinSystemDate ? baseObj.DBItem.LastModification.ToString( XL.Base.Config.DefaultDateFormat ) : "";
			tableRow.Cells.Add( tableCell );

			tableCell = new TableCellDto();
			tableCell.ColumnId = "798e9f8a-1f49-48fc-a8d8-8b43ce85fa1e";
			// The creation date is formatted without a sentinel check, unlike the modification
			// time above.
			tableCell.Value = baseObj.CreationDate.ToString( XL.Base.Config.DefaultDateFormat);
			tableRow.Cells.Add( tableCell );

			tableCell = new TableCellDto();
			tableCell.ColumnId = "7410AEFA-1F03-488D-A6EE-11F1C1B019B0";
			tableCell.CellType = TableCellTypes.String;
            tableCell.Value = baseObj.CustomCode1;
			tableRow.Cells.Add( tableCell );

			tableCell = new TableCellDto();
			tableCell.ColumnId = "8F16F700-C1BD-43D5-AF50-F99DB03F08E9";
			tableCell.CellType = TableCellTypes.String;
            tableCell.Value = baseObj.CustomCode2;
			tableRow.Cells.Add( tableCell );

			tableCell = new TableCellDto();
			tableCell.ColumnId = "6EE03E1B-ED95-4E68-91FC-1E555BA340A5";
			tableCell.CellType = TableCellTypes.String;
            tableCell.Value = baseObj.TitleSt;
            // The title cell turns to the Danger color when IsScheduledRepair is set; otherwise it
            // uses the system window color.
            tableCell.BackColor = ColorUtils.ConvertColorToHex( baseObj.IsScheduledRepair ? AlterColors.Danger : System.Drawing.SystemColors.Window );
			tableRow.Cells.Add( tableCell );

			tableCell = new TableCellDto();
			tableCell.ColumnId = "f48c1f89-46fc-40e1-bd21-75d3a62c36b2";
			tableCell.CellType = TableCellTypes.String;
            // The null-conditional chain yields a null Value when ModInfo, Marka or its title is
            // missing, instead of throwing.
            tableCell.Value = baseObj.ModInfo?.Marka?.title;
			tableRow.Cells.Add( tableCell );

			tableCell = new TableCellDto();
			tableCell.ColumnId = "cfe73c4d-558b-4780-891d-2351f6559601";
			tableCell.CellType = TableCellTypes.String;
            tableCell.Value = baseObj.ModInfo?.Model?.title;
			tableRow.Cells.Add( tableCell );

			tableCell = new TableCellDto();
			tableCell.ColumnId = "F9873CFB-0E4A-4F06-B442-363FBD2FB3AB";
			tableCell.CellType = TableCellTypes.String;
            tableCell.Value = baseObj.ModInfo?.MarkaModelString;
			tableRow.Cells.Add( tableCell );

			tableCell = new TableCellDto();
			tableCell.ColumnId = "3E71F7F0-45B3-4AE7-B416-2E9438496CBC";
			tableCell.CellType = TableCellTypes.String;
            tableCell.Value = baseObj.GosNumber;
			tableRow.Cells.Add( tableCell );

			tableCell = new TableCellDto();
			tableCell.ColumnId = "1650422a-14db-46a7-862b-69776cf4f092";
			tableCell.CellType = TableCellTypes.String;
            // A year of 0 or less renders as empty. For example, 0 gives "" and 2015 gives "2015".
            tableCell.Value = baseObj.AutoYearSt > 0 ? baseObj.AutoYearSt.ToString() : "";
			tableRow.Cells.Add( tableCell );

			tableCell = new TableCellDto();
			tableCell.ColumnId = "7B95AE9D-800D-474A-BF61-91DCBD43C3E4";
			tableCell.CellType = TableCellTypes.String;
            // Money values go through CommonTools.FormatSumm so the amount cells in the grid are
            // formatted one way.
            tableCell.Value = CommonTools.FormatSumm( baseObj.DefaultPrice );
			tableRow.Cells.Add( tableCell );

			tableCell = new TableCellDto();
			tableCell.ColumnId = "5B3A2E41-15EB-4E61-86D6-623BC256F7C8";
			tableCell.CellType = TableCellTypes.String;
            tableCell.Value = CommonTools.FormatSumm( baseObj.Deposit );
			tableRow.Cells.Add( tableCell );

			tableCell = new TableCellDto();
			tableCell.ColumnId = "9CE6C84A-9B29-43D3-B2D8-DB89F78A27B3";
			tableCell.CellType = TableCellTypes.String;
            tableCell.Value = CommonTools.FormatSumm( baseObj.Discount );
			tableRow.Cells.Add( tableCell );

			tableCell = new TableCellDto();
			tableCell.ColumnId = "9A860F27-2B8F-488C-96EF-2FA923196C0A";
			tableCell.CellType = TableCellTypes.String;
            tableCell.Value = CommonTools.FormatSumm( baseObj.DefaultPriceWithDiscountSt );
			tableRow.Cells.Add( tableCell );

			tableCell = new TableCellDto();
			tableCell.ColumnId = "79fe58a3-aeda-454f-9bae-cf359b15f6d3";
			tableCell.CellType = TableCellTypes.String;
            tableCell.Value = CommonTools.FormatSumm( baseObj.CalculatedPrice );
			tableRow.Cells.Add( tableCell );

			tableCell = new TableCellDto();
			tableCell.ColumnId = "4FCB9680-1757-40C9-A380-8B15F04C6F69";
			tableCell.CellType = TableCellTypes.String;
            // Both mileage-limit cells use a plain ToString rather than FormatSumm, so they appear
            // without that formatting.
            tableCell.Value = baseObj.MileageLimit.ToString();
			tableRow.Cells.Add( tableCell );

			tableCell = new TableCellDto();
			tableCell.ColumnId = "183bc4e6-53a8-4a37-acce-06bc97873348";
			tableCell.CellType = TableCellTypes.String;
            tableCell.Value = baseObj.MileageLimitOver.ToString();
			tableRow.Cells.Add( tableCell );

			tableCell = new TableCellDto();
			tableCell.ColumnId = "D68E245D-ADC6-48F5-B604-EA6DCD3C0D52";
			tableCell.CellType = TableCellTypes.String;
            tableCell.Value = CommonTools.FormatSumm( baseObj.ExcessMileageCost );
			tableRow.Cells.Add( tableCell );

			tableCell = new TableCellDto();
			tableCell.ColumnId = "7DEADFFD-2D1A-45A4-9EC2-D7E428CF8C97";
			tableCell.CellType = TableCellTypes.String;
            tableCell.Value = CommonTools.FormatSumm( baseObj.FranchiseZero );
			tableRow.Cells.Add( tableCell );

			tableCell = new TableCellDto();
			tableCell.ColumnId = "41DD2EEB-33F6-4478-908B-F4307D471077";
			tableCell.CellType = TableCellTypes.String;
            tableCell.Value = CommonTools.FormatSumm( baseObj.UnlimitCost );
			tableRow.Cells.Add( tableCell );

			tableCell = new TableCellDto();
			tableCell.ColumnId = "2323acf1-290e-44aa-a158-4ac4111ef9bc";
			tableCell.CellType = TableCellTypes.String;
            tableCell.Value = CommonTools.FormatSumm( baseObj.UpperLimitCost );
			tableRow.Cells.Add( tableCell );

			tableCell = new TableCellDto();
			tableCell.ColumnId = "bf2a1351-8150-47a8-abf3-d0c7650171d8";
			tableCell.CellType = TableCellTypes.String;
            tableCell.Value = CommonTools.FormatSumm( baseObj.UpperLimitCost2 );
			tableRow.Cells.Add( tableCell );

			tableCell = new TableCellDto();
			tableCell.ColumnId = "f606b0c5-dbae-4ee0-8df4-912333b415a4";
			tableCell.CellType = TableCellTypes.String;
            tableCell.Value = CommonTools.FormatSumm( baseObj.FranchiseFull );
			tableRow.Cells.Add( tableCell );

			tableCell = new TableCellDto();
			tableCell.ColumnId = "e602cd42-7c02-4215-b2ce-f23e888b3783";
			tableCell.CellType = TableCellTypes.String;
            tableCell.Value = CommonTools.FormatSumm( baseObj.FranchiseLite );
			tableRow.Cells.Add( tableCell );

			tableCell = new TableCellDto();
			tableCell.ColumnId = "BD001114-13CA-4B2D-97B6-17B1995027D5";
			tableCell.CellType = TableCellTypes.String;
            tableCell.Value = baseObj.AutoClassObject?.Title ?? "";
			// The car-class cell's background comes from the class's ColorCode. The window color
			// is passed to ConvertToColor as the fallback, and a null AutoClassObject passes a
			// null code.
			tableCell.BackColor = ColorUtils.ConvertColorToHex( ColorUtils.ConvertToColor( baseObj.AutoClassObject?.ColorCode, System.Drawing.SystemColors.Window ) );
			tableRow.Cells.Add( tableCell );

			tableCell = new TableCellDto();
			tableCell.ColumnId = "C2DC1588-F711-4C3A-9000-F3E6C01F8638";
			tableCell.CellType = TableCellTypes.String;
            // Method-of-use cell. It follows the same title and color pattern as the car-class
            // cell.
            tableCell.Value = baseObj.AutoMethodOfUseObject?.Title ?? "";
			tableCell.BackColor = ColorUtils.ConvertColorToHex( ColorUtils.ConvertToColor( baseObj.AutoMethodOfUseObject?.ColorCode, System.Drawing.SystemColors.Window ) );
			tableRow.Cells.Add( tableCell );

			tableCell = new TableCellDto();
			tableCell.ColumnId = "D497E8F3-2E0D-44E7-A990-B460812987CD";
			tableCell.CellType = TableCellTypes.String;
            tableCell.Value = CommonTools.FormatSumm( baseObj.Milleage );
            // Mileage is pink only when the "MileageGaps" alias property holds a non-empty string
            // and Config.DisableUnaccountedMileage is not "1". Setting that configuration value to
            // "1" suppresses the highlight for every car.
            tableCell.BackColor = ColorUtils.ConvertColorToHex( (!string.IsNullOrEmpty( baseObj.DBItem.AliasProperties["MileageGaps"].StringValue )) && Config.DisableUnaccountedMileage != "1" ? System.Drawing.Color.Pink : System.Drawing.SystemColors.Window );
			tableRow.Cells.Add( tableCell );

			tableCell = new TableCellDto();
			tableCell.ColumnId = "526A724D-5F1B-45D1-80F3-7288B3A9E1E7";
			tableCell.CellType = TableCellTypes.String;
            tableCell.Value = CommonTools.FormatSumm( baseObj.NextTOMilleage );
			tableRow.Cells.Add( tableCell );

			tableCell = new TableCellDto();
			tableCell.ColumnId = "44441301-2803-4E78-A30B-6E01A7CB31E6";
			tableCell.CellType = TableCellTypes.String;
            tableCell.Value = CommonTools.FormatSumm( baseObj.MilleageBeforeNextTO );
            // Remaining distance before the next TO is pink at 0 or below and yellow from 1 to
            // 1000. For example, -5 gives pink, 1000 gives yellow and 1001 gives the window color.
            tableCell.BackColor = ColorUtils.ConvertColorToHex( baseObj.MilleageBeforeNextTO <= 0 ? System.Drawing.Color.Pink : baseObj.MilleageBeforeNextTO <= 1000 ? System.Drawing.Color.Yellow : System.Drawing.SystemColors.Window );
			tableRow.Cells.Add( tableCell );

			tableCell = new TableCellDto();
			tableCell.ColumnId = "228B5018-9CFB-4D57-AF0E-99FA68FDE8A9";
			tableCell.CellType = TableCellTypes.String;
            tableCell.Value = CommonTools.FormatSumm( baseObj.FuelCount );
			tableRow.Cells.Add( tableCell );

			tableCell = new TableCellDto();
			tableCell.ColumnId = "5a6d1618-5872-459b-9273-7adf1b59cdee";
			tableCell.CellType = TableCellTypes.String;
            // Body and interior statuses are rendered through the ToBaseViewRentRepresentation
            // extension on their enum values.
            tableCell.Value = baseObj.BodyStatus.ToBaseViewRentRepresentation();
			tableRow.Cells.Add( tableCell );

			tableCell = new TableCellDto();
			tableCell.ColumnId = "d5bc5bae-f473-4c7f-ac27-1698fa3cff84";
			tableCell.CellType = TableCellTypes.String;
            tableCell.Value = baseObj.SalonStatus.ToBaseViewRentRepresentation();
			tableRow.Cells.Add( tableCell );

			tableCell = new TableCellDto();
			tableCell.ColumnId = "3bb1f55a-e4fb-45cb-920f-7dbb7c85cfc6";
			tableCell.CellType = TableCellTypes.String;
            tableCell.Value = baseObj.TiresType;
			tableRow.Cells.Add( tableCell );

			tableCell = new TableCellDto();
			tableCell.ColumnId = "7BDA7C1F-246E-4FED-8F73-661551A72AC1";
			tableCell.CellType = TableCellTypes.String;
            tableCell.Value = baseObj.StringState;
            // The status text comes from StringState, while its color comes from the car's own
            // GetAutoStatesColor.
            tableCell.BackColor = ColorUtils.ConvertColorToHex( baseObj.GetAutoStatesColor() );
			tableRow.Cells.Add( tableCell );

			tableCell = new TableCellDto();
			tableCell.ColumnId = "DE10F720-BBAB-404E-A882-2B257B5F199E";
			tableCell.CellType = TableCellTypes.String;
            // Booleans in this row are shown as "Да"/"Нет", except the engine-stop cell below,
            // which leaves false empty.
            tableCell.Value = baseObj.AutoIsAlreadyDisabled ? "Да" : "Нет";
			tableRow.Cells.Add( tableCell );

			tableCell = new TableCellDto();
			tableCell.ColumnId = "dc7ec2f3-cff2-4869-95e8-8e941ffdf474";
			tableCell.CellType = TableCellTypes.String;
            tableCell.Value = CommonTools.FormatSumm( baseObj.CurrentCost );
			tableRow.Cells.Add( tableCell );

			tableCell = new TableCellDto();
			tableCell.ColumnId = "3fb0cce8-f3f1-465f-8df9-0a072fbc7388";
			tableCell.CellType = TableCellTypes.String;
            tableCell.Value = CommonTools.FormatSumm( baseObj.MarketPriceStatic);
			tableRow.Cells.Add( tableCell );

			tableCell = new TableCellDto();
			tableCell.ColumnId = "4EE6F67A-A64E-4074-9FF1-DF70ADB0A70C";
			tableCell.CellType = TableCellTypes.String;
            // A car without a branch shows an empty parking cell rather than null.
            tableCell.Value = baseObj.Filial?.Title ?? "";
			tableRow.Cells.Add( tableCell );

			tableCell = new TableCellDto();
			tableCell.ColumnId = "2af93f54-a6bf-44ec-a8e9-88b291f998c7";
			tableCell.CellType = TableCellTypes.String;
            tableCell.Value = baseObj.ParkingPlaceNumber;
			tableRow.Cells.Add( tableCell );

			tableCell = new TableCellDto();
			tableCell.ColumnId = "10d20ed7-021a-46a5-946c-eabb364cda7f";
			tableCell.CellType = TableCellTypes.String;
            // The short OSAGO cell carries JSON rather than plain text. Caption is the document
            // state, and Color is the hex value GetCurrentHexColor maps that state to.
            tableCell.Value = JsonConvert.SerializeObject( new { Caption = baseObj.OSAGOState, Color = GetCurrentHexColor( baseObj.OSAGOState ) } );
			tableRow.Cells.Add( tableCell );

			tableCell = new TableCellDto();
			tableCell.ColumnId = "22CFFA99-5746-493D-895E-B54D9C3709A5";
			tableCell.CellType = TableCellTypes.String;
            // A missing OSAGO document renders as an empty number.
            tableCell.Value = baseObj.OSAGO?.Number ?? "";
			tableRow.Cells.Add( tableCell );

			tableCell = new TableCellDto();
			tableCell.ColumnId = "8B660935-C424-4428-A755-2F9EC0383DCC";
			tableCell.CellType = TableCellTypes.String;
            // The OSAGO date is blank when it equals the MinSystemDate sentinel. Its background is
            // chosen from the state below and set after the switch.
            tableCell.Value = baseObj.OsagoDateTo != A2.Libs.DateTime2.MinSystemDate ? baseObj.OsagoDateTo.ToString( XL.Base.Config.DefaultDateFormat ) : "";
			
			// backColor is declared once here and reused by the KASKO, diagnostic-card and
			// territory cells, so each of those resets or assigns it before use.
			var backColor = System.Drawing.Color.White;
			// The same state-to-color mapping as GetCurrentHexColor, kept inline. A state not
			// listed keeps White.
			switch (baseObj.OSAGOState)
			{
				case XL.Base.Auto.AutoDocumentStateTypes.None:
					backColor = System.Drawing.Color.White;
					break;
				case XL.Base.Auto.AutoDocumentStateTypes.Valid:
					backColor = System.Drawing.Color.Aquamarine;
					break;
				case XL.Base.Auto.AutoDocumentStateTypes.SoonDeprecated:
					backColor = System.Drawing.Color.Yellow;
					break;
				case XL.Base.Auto.AutoDocumentStateTypes.Expired:
					backColor = System.Drawing.Color.Pink;
					break;
			}

			// The color is applied only after the switch, and the cell is added after that, so the
			// row gets the finished cell.
			tableCell.BackColor = ColorUtils.ConvertColorToHex( backColor );
			tableRow.Cells.Add( tableCell );

			tableCell = new TableCellDto();
			tableCell.ColumnId = "2614773e-ad30-4b5c-9851-ec1ceccf75e5";
			tableCell.CellType = TableCellTypes.String;
            // Short KASKO cell. It uses the same JSON shape and color helper as the OSAGO cell.
            tableCell.Value = JsonConvert.SerializeObject( new { Caption = baseObj.KASKOState, Color = GetCurrentHexColor( baseObj.KASKOState ) } );
			tableRow.Cells.Add( tableCell );

			tableCell = new TableCellDto();
			tableCell.ColumnId = "C3852FB6-7792-4D65-BE56-F43E06AD97D9";
			tableCell.CellType = TableCellTypes.String;
            tableCell.Value = baseObj.KASKO?.Number ?? "";
			tableRow.Cells.Add( tableCell );

			tableCell = new TableCellDto();
			tableCell.ColumnId = "98A2CD33-5D57-48E3-B15A-5C2A6D098600";
			tableCell.CellType = TableCellTypes.String;
            tableCell.Value = baseObj.KaskoDateTo != A2.Libs.DateTime2.MinSystemDate ? baseObj.KaskoDateTo.ToString( XL.Base.Config.DefaultDateFormat ) : "";
			
			// Reset before the KASKO switch. Without it, a KASKOState outside the four listed
			// cases would inherit the OSAGO color left in backColor.
			backColor = System.Drawing.Color.White;
			switch (baseObj.KASKOState)
			{
				case XL.Base.Auto.AutoDocumentStateTypes.None:
					backColor = System.Drawing.Color.White;
					break;
				case XL.Base.Auto.AutoDocumentStateTypes.Valid:
					backColor = System.Drawing.Color.Aquamarine;
					break;
				case XL.Base.Auto.AutoDocumentStateTypes.SoonDeprecated:
					backColor = System.Drawing.Color.Yellow;
					break;
				case XL.Base.Auto.AutoDocumentStateTypes.Expired:
					backColor = System.Drawing.Color.Pink;
					break;
			}

			// The KASKO date cell gets its color from the switch just above.
			tableCell.BackColor = ColorUtils.ConvertColorToHex( backColor );

			tableRow.Cells.Add( tableCell );

			tableCell = new TableCellDto();
			tableCell.ColumnId = "10780fee-b4c7-4de6-be9c-c0e97d6f0fb0";
			tableCell.CellType = TableCellTypes.String;
            // The KASKO detail cells read the policy's properties with a null-conditional chain,
            // so a car with no KASKO shows empty strings in all five.
            tableCell.Value = baseObj.KASKO?.InsuredSum ?? "";
			tableRow.Cells.Add( tableCell );

			tableCell = new TableCellDto();
			tableCell.ColumnId = "defa5dd0-18c8-43df-94be-5b2d9c44ae4c";
			tableCell.CellType = TableCellTypes.String;
            tableCell.Value = baseObj.KASKO?.InsuredPremium ?? "";
			tableRow.Cells.Add( tableCell );

			tableCell = new TableCellDto();
			tableCell.ColumnId = "3cf95c6c-2385-4b02-b3eb-2813c1156e6e";
			tableCell.CellType = TableCellTypes.String;
            tableCell.Value = baseObj.KASKO?.InsuredAge ?? "";
			tableRow.Cells.Add( tableCell );

			tableCell = new TableCellDto();
			tableCell.ColumnId = "362c2d58-e653-4272-8245-9f1c72724f16";
			tableCell.CellType = TableCellTypes.String;
            tableCell.Value = baseObj.KASKO?.InsuredExperience ?? "";
			tableRow.Cells.Add( tableCell );

			tableCell = new TableCellDto();
			tableCell.ColumnId = "8295d14e-04c5-40e9-a6bc-18443f99add8";
			tableCell.CellType = TableCellTypes.String;
            tableCell.Value = baseObj.KASKO?.InsuredFranchise ?? "";
			tableRow.Cells.Add( tableCell );

			tableCell = new TableCellDto();
			tableCell.ColumnId = "64A89C8F-520C-4755-A4E9-18C2217B5757";
			tableCell.CellType = TableCellTypes.String;
			// Diagnostic-card color. Pink when the card is valid and expired. Aquamarine when it
			// is valid and not expired, turning yellow when its end date is at most 14 days from
			// today. White when there is no card or it is not valid.
			backColor = System.Drawing.Color.White;
			if( (baseObj.DiagnosticCard != null) && baseObj.DiagnosticCard.IsValid && baseObj.DiagnosticCard.IsExpired )
			{
				backColor = System.Drawing.Color.Pink;
			}
			else if( (baseObj.DiagnosticCard != null) && baseObj.DiagnosticCard.IsValid && !baseObj.DiagnosticCard.IsExpired )
			{
				backColor = System.Drawing.Color.Aquamarine;
				if( baseObj.DiagnosticCardDateTo > A2.Libs.DateTime2.MinSystemDate )
				{
					// Both sides are midnight dates, so TotalDays is a whole number. For example,
					// an end date 10 days ahead gives 10, which is yellow, and 20 days ahead gives
					// aquamarine. A past date on a card not flagged expired gives a negative
					// value, which is also yellow.
					TimeSpan interval = (baseObj.DiagnosticCardDateTo.Date - System.DateTime.Today);
					if (interval.TotalDays <= 14)
					{
						backColor = System.Drawing.Color.Yellow;
					}
				}
			}
			

			// With a card, the cell is JSON with Caption, the hex Color chosen above, IsValid and
			// DocumentIsExpired. Without a card, the cell is an empty string.
			tableCell.Value = baseObj.DiagnosticCard != null ? JsonConvert.SerializeObject( new
			{
				Caption = baseObj.DiagnosticCard.DocumentTitle,
				Color = backColor.ConvertColorToHex(),
				IsValid = baseObj.DiagnosticCard.IsValid,
				DocumentIsExpired = baseObj.DiagnosticCard.IsExpired,
			} ) : "";
			
			tableRow.Cells.Add( tableCell );

			tableCell = new TableCellDto();
			tableCell.ColumnId = "B06AE828-B3D4-49F4-8994-46EE86DF4611";
			tableCell.CellType = TableCellTypes.String;
            // Card end date as text. It is blank at or below the sentinel date.
            tableCell.Value = baseObj.DiagnosticCardDateTo > A2.Libs.DateTime2.MinSystemDate ? baseObj.DiagnosticCardDateTo.ToString( XL.Base.Config.DefaultDateFormat ) : "";
			tableRow.Cells.Add( tableCell );

			tableCell = new TableCellDto();
			tableCell.ColumnId = "0AD9F5C2-7C99-4579-B314-85BBF301C67B";
			tableCell.CellType = TableCellTypes.String;
            // Days left on the warranty show only when DateGarantEnd is set. The number is passed
            // to FormatSumm as a string.
            tableCell.Value = baseObj.DateGarantEnd != A2.Libs.DateTime2.MinSystemDate ? CommonTools.FormatSumm( baseObj.DaysLeftGuarantee.ToString() ) : "";
			// Warranty days: below 0 is pink, 0 to 29 is yellow and 30 or more is the window
			// color. For example, 29 is yellow and 30 is not. When DateGarantEnd is the sentinel,
			// no color applies regardless of DaysLeftGuarantee.
			tableCell.BackColor = ColorUtils.ConvertColorToHex( baseObj.DateGarantEnd != A2.Libs.DateTime2.MinSystemDate && baseObj.DaysLeftGuarantee < 0 ? System.Drawing.Color.Pink : ( baseObj.DateGarantEnd != A2.Libs.DateTime2.MinSystemDate && baseObj.DaysLeftGuarantee < 30 ? System.Drawing.Color.Yellow : System.Drawing.SystemColors.Window) );
			tableRow.Cells.Add( tableCell );

			tableCell = new TableCellDto();
			tableCell.ColumnId = "7F29F564-9485-4D98-BE18-872CD4738435";
			tableCell.CellType = TableCellTypes.String;
            // Kilometres left under warranty show only when MileageGarantEnd is positive.
            tableCell.Value = baseObj.MileageGarantEnd > 0 ? CommonTools.FormatSumm( baseObj.KmLeftGuarantee.ToString() ) : "";
			// With MileageGarantEnd positive, a negative KmLeftGuarantee is pink and 0 to 1999 is
			// yellow. For example, 1999 is yellow and 2000 is the window color.
			tableCell.BackColor = ColorUtils.ConvertColorToHex( baseObj.MileageGarantEnd > 0 && baseObj.KmLeftGuarantee < 0 ? System.Drawing.Color.Pink : ( baseObj.MileageGarantEnd > 0 && baseObj.KmLeftGuarantee < 2000 ? System.Drawing.Color.Yellow : System.Drawing.SystemColors.Window) );
			tableRow.Cells.Add( tableCell );

			tableCell = new TableCellDto();
			tableCell.ColumnId = "D7C346A6-28C9-4FC2-94AD-ED865EF554B3";
			tableCell.CellType = TableCellTypes.String;
            // The condition text uses the same AutoCleanStatus representations as the
            // ddlCleanStatus filter options, with IsDirty choosing between them.
            tableCell.Value = baseObj.IsDirty ? XL.Base.Acts.View.ActsExtention.ToBaseViewRentRepresentation( XL.Base.Acts.AutoCleanStatus.Dirty ) : XL.Base.Acts.View.ActsExtention.ToBaseViewRentRepresentation( XL.Base.Acts.AutoCleanStatus.Clean );
			tableRow.Cells.Add( tableCell );

			tableCell = new TableCellDto();
			tableCell.ColumnId = "F6436048-FE4B-4B64-BF75-2F492B9239C3";
			tableCell.CellType = TableCellTypes.String;
            tableCell.Value = baseObj.IsPrepared ? "Да" : "Нет";
			tableRow.Cells.Add( tableCell );

			tableCell = new TableCellDto();
			tableCell.ColumnId = "092849c0-d708-4729-82cf-d33af2629d11";
			tableCell.CellType = TableCellTypes.String;
            tableCell.Value = baseObj.ScheduledRepairDate > A2.Libs.DateTime2.MinSystemDate ? baseObj.ScheduledRepairDate.ToString( XL.Base.Config.DefaultDateFormat ) : "";
			tableRow.Cells.Add( tableCell );

			tableCell = new TableCellDto();
			tableCell.ColumnId = "373e42fe-7c29-45a1-95cf-e48d8223442c";
			tableCell.CellType = TableCellTypes.String;
			// Inspection events become a JSON array of Caption/Color pairs. A car with no events
			// produces "[]" rather than an empty string.
			tableCell.Value = JsonConvert.SerializeObject( baseObj.AutoTOEvents.Select( x => new { Caption = x.Value, Color = x.ColorCode } ).ToList() );
			tableRow.Cells.Add( tableCell );

			tableCell = new TableCellDto();
			tableCell.ColumnId = "6d17437e-f775-4264-b17e-8b746f872f5a";
			tableCell.CellType = TableCellTypes.String;
            // Only true is displayed here. False leaves the cell empty instead of "Нет".
            tableCell.Value = baseObj.AutomaticStopEngine ? "Да" : "";
			tableRow.Cells.Add( tableCell );

			tableCell = new TableCellDto();
			tableCell.ColumnId = "e7fcf352-c27b-466f-a85e-8b7dae4057c2";
			tableCell.CellType = TableCellTypes.String;
			// The beacons cell is added with no Value, so the column still has its cell in order.
			tableRow.Cells.Add( tableCell );

			tableCell = new TableCellDto();
			tableCell.ColumnId = "3b4c0ead-4f6a-4955-b5d2-439d00ee852c";
			tableCell.CellType = TableCellTypes.String;
            // Beacon times are converted with ToLocalTime before formatting. The last-activity
            // cell includes the time, while the three change-date cells use the date format only.
            tableCell.Value = baseObj.ObserverLastActiveTime > A2.Libs.DateTime2.MinSystemDate ? baseObj.ObserverLastActiveTime.ToLocalTime().ToString( XL.Base.Config.DefaultTimeMediumFormat ) : "";
			tableRow.Cells.Add( tableCell );

			tableCell = new TableCellDto();
			tableCell.ColumnId = "d908fe81-c96f-4bfa-b86c-ba636c93f18f";
			tableCell.CellType = TableCellTypes.String;
            tableCell.Value = baseObj.ObserverStateLastChangeTime > A2.Libs.DateTime2.MinSystemDate ? baseObj.ObserverStateLastChangeTime.ToLocalTime().ToString( XL.Base.Config.DefaultDateFormat ) : "";
			tableRow.Cells.Add( tableCell );

			tableCell = new TableCellDto();
			tableCell.ColumnId = "83b43139-c113-452e-89f9-fbb9fcd831ce";
			tableCell.CellType = TableCellTypes.String;
            tableCell.Value = baseObj.ObserverOnStateLastChangeTime > A2.Libs.DateTime2.MinSystemDate ? baseObj.ObserverOnStateLastChangeTime.ToLocalTime().ToString( XL.Base.Config.DefaultDateFormat ) : "";
			tableRow.Cells.Add( tableCell );

			tableCell = new TableCellDto();
			tableCell.ColumnId = "297b9ffd-a289-458d-bba8-40f3210c76e7";
			tableCell.CellType = TableCellTypes.String;
            tableCell.Value = baseObj.ObserverOffStateLastChangeTime > A2.Libs.DateTime2.MinSystemDate ? baseObj.ObserverOffStateLastChangeTime.ToLocalTime().ToString( XL.Base.Config.DefaultDateFormat ) : "";
			tableRow.Cells.Add( tableCell );

			tableCell = new TableCellDto();
			tableCell.ColumnId = "1A88DA23-5492-4BD3-A1C3-F2AB7713E7B9";
			tableCell.CellType = TableCellTypes.String;
			// Each territory state sets both the caption and the color. Any value outside the five
			// listed members gets the Disabled color and an empty caption.
			switch( baseObj.OutOfUsingTerritoryType ) {
				case XL.Base.Observers.ObserverLocationUsingTerritory.OutOfUsing:
					backColor = AlterColors.Danger;
					tableCell.Value = "За зоной";
					break;
				
				case XL.Base.Observers.ObserverLocationUsingTerritory.MayBeOutOfUsing:
					backColor = AlterColors.Warning;
					tableCell.Value = "Был за зоной";
					break;
				
				case XL.Base.Observers.ObserverLocationUsingTerritory.MayBeUsable:
					backColor = AlterColors.CurrentItem;
					tableCell.Value = "Был в зоне";
					break;
				
				case XL.Base.Observers.ObserverLocationUsingTerritory.OK:
					backColor = AlterColors.Success;
					tableCell.Value = "В зоне";
					break;
				
				case XL.Base.Observers.ObserverLocationUsingTerritory.Unknown:
					backColor = AlterColors.Normal;
					tableCell.Value = "Неизвестно";
					break;
				
				default:
					backColor = AlterColors.Disabled;
					tableCell.Value = string.Empty;
					break;
			}
			// The color from the switch above is applied before the territory cell is added.
			tableCell.BackColor = ColorUtils.ConvertColorToHex( backColor);
			tableRow.Cells.Add( tableCell );

			tableCell = new TableCellDto();
			tableCell.ColumnId = "793ACF04-5FA9-4D06-964D-CFDE95CC5C9E";
			tableCell.CellType = TableCellTypes.String;
			// Picks the delivery/pick-up task shown in this cell. Tasks are kept if their code is
			// among AutoHelper.GetDeliveryTaskCodes() and ordered by MinDeadline, with a null
			// deadline treated as MaxSystemDate so undated tasks sort last. FirstOrDefault then
			// takes the earliest, or null when none match.
			var minAutoTask = baseObj.TasksInfo.Where( t => AutoHelper.GetDeliveryTaskCodes().Contains( t.TaskItemCode ) ).
			                                    OrderBy( t => t.MinDeadline ?? A2.Libs.DateTime2.MaxSystemDate ).FirstOrDefault();
			var valueString = "";
			if (minAutoTask != null)
			{
				// The code "auto_delivery" gets one label and any other delivery code gets the
				// other. After the colon comes either "без срока" for a null deadline, or the
				// deadline converted to local time and formatted by GetSmartYearTimeString.
				valueString = (minAutoTask.TaskItemCode == "auto_delivery" ? "Доставка ТС" : "Забор ТС") + ":" + (minAutoTask.MinDeadline == null
					              ? "без срока"
					              : CommonTools.GetSmartYearTimeString( ((DateTime) minAutoTask.MinDeadline).ToLocalTime() ));
			}

			// The color is driven by baseObj.MinAutoTaskDeadline rather than by the task chosen
			// above, and it stays the window color when that deadline is the sentinel.
			System.Drawing.Color deliveryCellBackcolor = System.Drawing.SystemColors.Window;
			if( A2.Libs.DateTime2.MinSystemDate != baseObj.MinAutoTaskDeadline ) {
				// The deadline is compared against UtcNow, so it is treated as a UTC value.
				var nowDate = DateTime.UtcNow;
				// A past deadline gives Danger. A deadline within the next hour gives Warning; for
				// example, one due 30 minutes from now. Later deadlines take the chosen task's own
				// ColorCode, falling back to the window color.
				if( baseObj.MinAutoTaskDeadline < nowDate ) {
					deliveryCellBackcolor = AlterColors.Danger;
				} else if( baseObj.MinAutoTaskDeadline < nowDate.AddHours( 1 ) ) {
					deliveryCellBackcolor = AlterColors.Warning;
				} else if( minAutoTask != null ) {
					deliveryCellBackcolor = ColorUtils.ConvertToColor( minAutoTask.ColorCode, System.Drawing.SystemColors.Window );
				}
			}
			tableCell.BackColor = ColorUtils.ConvertColorToHex( deliveryCellBackcolor );
			
			// The value is set after the color block, and valueString stays empty when no delivery
			// task matched.
			tableCell.Value = valueString;
			tableRow.Cells.Add( tableCell );

			tableCell = new TableCellDto();
			tableCell.ColumnId = "59C80776-741E-4B44-9995-6CBBD78F2D40";
			tableCell.CellType = TableCellTypes.String;
			// The address cell repeats the same task selection, with a null-conditional on
			// TasksInfo, and shows that task's CustomString or an empty string.
			minAutoTask = baseObj.TasksInfo?.Where( t => AutoHelper.GetDeliveryTaskCodes().Contains( t.TaskItemCode ) ).OrderBy( t => t.MinDeadline ?? A2.Libs.DateTime2.MaxSystemDate ).FirstOrDefault();
			tableCell.Value = minAutoTask?.CustomString ?? "";
			tableRow.Cells.Add( tableCell );

			tableCell = new TableCellDto();
			tableCell.ColumnId = "a60a8f07-2074-40ce-9db2-4d78969c644a";
			tableCell.CellType = TableCellTypes.String;
            // Contract start, contract end and reservation times use the format without a year,
            // and each is blank at the sentinel date.
            tableCell.Value = baseObj.CurrentContractFromTime != A2.Libs.DateTime2.MinSystemDate ? baseObj.CurrentContractFromTime.ToString( XL.Base.Config.NotYearTimeMediumFormat ) : "";
			tableRow.Cells.Add( tableCell );

			tableCell = new TableCellDto();
			tableCell.ColumnId = "2FE9E879-279D-4C56-9F93-E1A5E35E3306";
			tableCell.CellType = TableCellTypes.String;
            tableCell.Value = baseObj.CurrentContractToTime != A2.Libs.DateTime2.MinSystemDate ? baseObj.CurrentContractToTime.ToString( XL.Base.Config.NotYearTimeMediumFormat ) : "";
			tableRow.Cells.Add( tableCell );

			tableCell = new TableCellDto();
			tableCell.ColumnId = "6caef746-786a-4eaa-8338-c28d98a06367";
			tableCell.CellType = TableCellTypes.String;
            tableCell.Value = baseObj.MinReservedTimeFromSt != A2.Libs.DateTime2.MinSystemDate ? baseObj.MinReservedTimeFromSt.ToString( XL.Base.Config.NotYearTimeMediumFormat ) : "";
			tableRow.Cells.Add( tableCell );

			tableCell = new TableCellDto();
			tableCell.ColumnId = "AD71F284-AE26-4F7E-8340-4F853C77DA1D";
			tableCell.CellType = TableCellTypes.String;
            tableCell.Value = baseObj.MinReservFromFilial?.Title ?? "";
			tableRow.Cells.Add( tableCell );

			tableCell = new TableCellDto();
			tableCell.ColumnId = "402AF5F9-158D-48EB-960C-6AA555FB6C8B";
			tableCell.CellType = TableCellTypes.String;
            tableCell.Value = baseObj.RequestReservedStringSt;
			tableRow.Cells.Add( tableCell );

			tableCell = new TableCellDto();
			tableCell.ColumnId = "c503867e-e2b1-4575-806d-2cff4a79b831";
			tableCell.CellType = TableCellTypes.String;
            tableCell.Value = baseObj.NearestFreeTimeString;
			// Nearest free time checks run in order. A set time already before DateTime.Now is
			// pink, then today is aquamarine, then tomorrow is yellow, otherwise the window color.
			// A past time marked as today is therefore pink, because the first test wins.
			tableCell.BackColor = ColorUtils.ConvertColorToHex( (baseObj.NearestFreeTime != A2.Libs.DateTime2.MinSystemDate && baseObj.NearestFreeTime < DateTime.Now) ? System.Drawing.Color.Pink : (baseObj.NearestFreeTimeToday ? System.Drawing.Color.Aquamarine : (baseObj.NearestFreeTimeTomorrow ? System.Drawing.Color.Yellow : System.Drawing.SystemColors.Window)) );
			tableRow.Cells.Add( tableCell );

			tableCell = new TableCellDto();
			tableCell.ColumnId = "ef125ba7-a17e-4ef8-a291-75536b6d8df9";
			tableCell.CellType = TableCellTypes.String;
            // A negative day count renders as empty. For example, 3 or more is yellow, exactly 2
            // is light blue, and 0 or 1 use the window color.
            tableCell.Value =  baseObj.WithotRentCountDays < 0 ? "" : baseObj.WithotRentCountDays.ToString();
            tableCell.BackColor = ColorUtils.ConvertColorToHex( baseObj.WithotRentCountDays >= 3 ? System.Drawing.Color.Yellow : (baseObj.WithotRentCountDays >= 2 ? System.Drawing.Color.LightBlue : System.Drawing.SystemColors.Window) );
			tableRow.Cells.Add( tableCell );

			tableCell = new TableCellDto();
			tableCell.ColumnId = "849C74C6-37BF-424E-BEEE-9FC7FBE09166";
			tableCell.CellType = TableCellTypes.String;
            // The planned-action cell shows only the hour and minute of EventTime. A null
            // ExpectedClientAction gives an empty string.
            tableCell.Value = baseObj.ExpectedClientAction?.EventTime.ToString( "HH:mm" ) ?? "";
            // The action's ColorCode is turned into a color through BaseDtoFactory.GetColor only
            // when it is non-empty; otherwise the window color is used.
            tableCell.BackColor = ColorUtils.ConvertColorToHex( !string.IsNullOrEmpty( baseObj.ExpectedClientAction?.ColorCode ) ? BaseDtoFactory.GetColor( baseObj.ExpectedClientAction.ColorCode ) : System.Drawing.SystemColors.Window );
			tableRow.Cells.Add( tableCell );

			tableCell = new TableCellDto();
			tableCell.ColumnId = "554962dc-378a-40e1-a0d7-e16fd5cb48a3";
			tableCell.CellType = TableCellTypes.String;
            tableCell.Value = baseObj.ClientFioSt;
			tableRow.Cells.Add( tableCell );

			tableCell = new TableCellDto();
			tableCell.ColumnId = "622187a2-7c0c-495b-92a7-a42e822f215f";
			tableCell.CellType = TableCellTypes.String;
            tableCell.Value = CommonTools.FormatSumm( baseObj.ClientBalanceSt );
            // Client balance below 0 is pink, above 0 is aquamarine, and exactly 0 uses the window
            // color.
            tableCell.BackColor = ColorUtils.ConvertColorToHex( 0 > baseObj.ClientBalanceSt ? System.Drawing.Color.Pink : (0 < baseObj.ClientBalanceSt ? System.Drawing.Color.Aquamarine : System.Drawing.SystemColors.Window) );
			tableRow.Cells.Add( tableCell );

			tableCell = new TableCellDto();
			tableCell.ColumnId = "3dccca6f-bf4c-475e-b22d-40cf663fc120";
			tableCell.CellType = TableCellTypes.String;
            tableCell.Value = CommonTools.FormatSumm( baseObj.CurrentDayPriceForCurrentConract );
			tableRow.Cells.Add( tableCell );

			tableCell = new TableCellDto();
			tableCell.ColumnId = "b0e58f70-56ec-4781-9c9b-6355dc3b75fd";
			tableCell.CellType = TableCellTypes.String;
            // The phone is the one cell rendered through the caller's personal-data access level,
            // via the base RenderPhone.
            tableCell.Value = base.RenderPhone( personalDataAccessLevel, baseObj.ClientPhoneSt );
			tableRow.Cells.Add( tableCell );

			tableCell = new TableCellDto();
			tableCell.ColumnId = "FB0EBFAC-D61B-4DC5-BF22-6B4152570B5F";
			tableCell.CellType = TableCellTypes.String;
            tableCell.Value = CommonTools.FormatSumm( baseObj.FinesGBDDBalanceSt );
            // Any positive fines balance is pink; zero or negative uses the window color.
            tableCell.BackColor = ColorUtils.ConvertColorToHex( baseObj.FinesGBDDBalanceSt > 0 ? System.Drawing.Color.Pink : System.Drawing.SystemColors.Window );
			tableRow.Cells.Add( tableCell );

			tableCell = new TableCellDto();
			tableCell.ColumnId = "91850037-41c7-4f1d-8519-4022a074a36d";
			tableCell.CellType = TableCellTypes.String;
            tableCell.Value = baseObj.OwnerDisplayName;
			tableRow.Cells.Add( tableCell );

			tableCell = new TableCellDto();
			tableCell.ColumnId = "508903E7-30ED-4DAD-AAB6-C8D0643A5017";
			tableCell.CellType = TableCellTypes.String;
            // The color, body-type and modification cells read ModInfo without a null-conditional,
            // so they require ModInfo to be present.
            tableCell.Value = baseObj.ModInfo.Color;
			tableRow.Cells.Add( tableCell );

			tableCell = new TableCellDto();
			tableCell.ColumnId = "7114912F-9D96-4A7D-A087-E2FCE3D6CB96";
			tableCell.CellType = TableCellTypes.String;
            tableCell.Value = baseObj.ModInfo.BodyType;
			tableRow.Cells.Add( tableCell );

			tableCell = new TableCellDto();
			tableCell.ColumnId = "556D789A-A298-40CA-AE05-0FE4DD502ABD";
			tableCell.CellType = TableCellTypes.String;
            // Each modification detail prefers the value from Modification. When that value is
            // null or empty, it falls back to the same property of ModificationFilterValue.
            tableCell.Value = string.IsNullOrEmpty( baseObj.ModInfo.Modification?.V3 ) ? baseObj.ModInfo.ModificationFilterValue?.V3 : baseObj.ModInfo.Modification?.V3;
			tableRow.Cells.Add( tableCell );

			tableCell = new TableCellDto();
			tableCell.ColumnId = "0FCFC66C-B4D1-4E1F-B069-03211C155627";
			tableCell.CellType = TableCellTypes.String;
            tableCell.Value = string.IsNullOrEmpty( baseObj.ModInfo.Modification?.Transmission) ? baseObj.ModInfo.ModificationFilterValue?.Transmission : baseObj.ModInfo.Modification?.Transmission;
			tableRow.Cells.Add( tableCell );

			tableCell = new TableCellDto();
			tableCell.ColumnId = "7399823B-4563-4DBB-B51C-6B8CAA7ECA3E";
			tableCell.CellType = TableCellTypes.String;
            tableCell.Value = string.IsNullOrEmpty( baseObj.ModInfo.Modification?.PowerLS ) ? baseObj.ModInfo.ModificationFilterValue?.PowerLS : baseObj.ModInfo.Modification?.PowerLS;
			tableRow.Cells.Add( tableCell );

			tableCell = new TableCellDto();
			tableCell.ColumnId = "46AEC0BB-78A8-47A7-89EF-8DC247EB013F";
			tableCell.CellType = TableCellTypes.String;
            // PTS, STS and ownership-contract numbers each fall back to an empty string when their
            // document is null.
            tableCell.Value = baseObj.Pts?.Vin ?? "";
			tableRow.Cells.Add( tableCell );

			tableCell = new TableCellDto();
			tableCell.ColumnId = "FC30C43B-A936-439B-ABDB-83B23F6693EB";
			tableCell.CellType = TableCellTypes.String;
            tableCell.Value = baseObj.Pts?.Number ?? "";
			tableRow.Cells.Add( tableCell );

			tableCell = new TableCellDto();
			tableCell.ColumnId = "E1A5B411-92BA-4736-9277-6A224DD46A4D";
			tableCell.CellType = TableCellTypes.String;
            tableCell.Value = baseObj.Sts?.Number ?? "";
			tableRow.Cells.Add( tableCell );

			tableCell = new TableCellDto();
			tableCell.ColumnId = "475F823B-B75B-4C70-AC92-2C00F28ED2E9";
			tableCell.CellType = TableCellTypes.String;
            tableCell.Value = baseObj.OwnContract?.Number ?? "";
			tableRow.Cells.Add( tableCell );

			tableCell = new TableCellDto();
			tableCell.ColumnId = "EDE50A92-C41E-439C-8BF5-D75EE51C8323";
			tableCell.CellType = TableCellTypes.String;
            // Ownership status and acquisition document type are rendered through the
            // ToBaseViewRepresentation extension on their enums.
            tableCell.Value = baseObj.AutoOwnStatus.ToBaseViewRepresentation();
			tableRow.Cells.Add( tableCell );

			tableCell = new TableCellDto();
			tableCell.ColumnId = "E9A3777E-C98D-4053-A26E-F8E849214D91";
			tableCell.CellType = TableCellTypes.String;
            tableCell.Value = baseObj.OwnContractType.ToBaseViewRepresentation();
			tableRow.Cells.Add( tableCell );
			
			tableCell = new TableCellDto();
			tableCell.ColumnId = "3B0E12A9-1989-4AA8-AA6B-CF6B24D3F412";
			tableCell.CellType = TableCellTypes.String;
			// RenderFlags is the only assignment of the out parameter userFlags. The module key
			// "AutosModule" and the current user are passed with the car's flags.
			tableCell.Value = base.RenderFlags( currentUser, "AutosModule", baseObj.Flags, out userFlags );
			tableRow.Cells.Add( tableCell );


			tableCell = new TableCellDto();
			tableCell.ColumnId = "E52027A4-317D-4AF6-B0E3-63DDFE3DC495";
			tableCell.CellType = TableCellTypes.String;
			// Tasks become a JSON list with the short keys C for the color code and T for the
			// title, or an empty string when TasksInfo is null.
			tableCell.Value = baseObj.TasksInfo != null ? JsonConvert.SerializeObject(
				baseObj.TasksInfo.Select( x => new
				{
					C = x.ColorCode,
					T = x.Title,
				} ).ToList() ) : "";
			tableRow.Cells.Add( tableCell );

			
			tableCell = new TableCellDto();
			tableCell.ColumnId = "711E9A05-1065-4CE8-AD47-00D7F0CC20D9";
			tableCell.CellType = TableCellTypes.String;
            // When there is no last comment, the Value is null rather than an empty string.
            tableCell.Value = baseObj.LastEventTapeComment?.Description;
			tableRow.Cells.Add( tableCell );

            tableCell = new TableCellDto();
            tableCell.ColumnId = "8026f9a1-0ec9-4c3f-ae57-2d3fe9946b52";
            tableCell.CellType = TableCellTypes.String;
            // The four attribute cells map Attr1 to Attr4 onto the columns whose titles come from
            // InterafaceSettings.
            tableCell.Value = baseObj.Attr1;
            tableRow.Cells.Add( tableCell );

            tableCell = new TableCellDto();
            tableCell.ColumnId = "90b8b769-f67d-40d3-aeeb-bca74e0a3431";
            tableCell.CellType = TableCellTypes.String;
            tableCell.Value = baseObj.Attr2;
            tableRow.Cells.Add( tableCell );

            tableCell = new TableCellDto();
            tableCell.ColumnId = "25e9d184-d64a-489b-8cba-060a9d0abf74";
            tableCell.CellType = TableCellTypes.String;
            tableCell.Value = baseObj.Attr3;
            tableRow.Cells.Add( tableCell );

            tableCell = new TableCellDto();
            tableCell.ColumnId = "9b05eded-ec97-4e0e-af49-ea2ab1b62ae8";
            tableCell.CellType = TableCellTypes.String;
            tableCell.Value = baseObj.Attr4;
            tableRow.Cells.Add( tableCell );

            tableCell = new TableCellDto();
            tableCell.ColumnId = "3E665C74-BBC5-47C5-9341-F6C2D0CDE700";
            tableCell.CellType = TableCellTypes.String;
            // The last cell closes the row in the same position as the final column in GetColumns.
            tableCell.Value = baseObj.DisableAPIExport ? "Да" : "Нет";
            tableRow.Cells.Add( tableCell );
			

			// The row is returned with its cells in column order. userFlags has been assigned by
			// the flags cell.
			return tableRow;
		}

		/// <summary>
		/// Maps a document state to a hex color: None to White, Valid to Aquamarine, SoonDeprecated
		/// to Yellow and Expired to Pink. Any other value keeps White. RenderTableRow uses it for
		/// the Color of the short OSAGO and KASKO cells.
		/// </summary>
		public string GetCurrentHexColor( XL.Base.Auto.AutoDocumentStateTypes instance ) {
			var backColor = System.Drawing.Color.White;
			switch (instance)
			{
				case XL.Base.Auto.AutoDocumentStateTypes.None:
					backColor = System.Drawing.Color.White;
					break;
				case XL.Base.Auto.AutoDocumentStateTypes.Valid:
					backColor = System.Drawing.Color.Aquamarine;
					break;
				case XL.Base.Auto.AutoDocumentStateTypes.SoonDeprecated:
					backColor = System.Drawing.Color.Yellow;
					break;
				case XL.Base.Auto.AutoDocumentStateTypes.Expired:
					backColor = System.Drawing.Color.Pink;
					break;
			}

			// The Color is converted to a hex string by the ConvertColorToHex extension, the same
			// conversion used for every cell background in RenderTableRow.
			return backColor.ConvertColorToHex();
		}
	}
}
