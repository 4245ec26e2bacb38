/*
 * Static lookups and display-text helpers for vehicle data. Two methods return fixed code lists,
 * and three ToBaseViewRepresentation extension overloads map the vehicle state, ownership contract
 * type and ownership status enums to Russian labels for views. Each overload returns an empty
 * string for any value it does not list, so unmapped or new enum members yield blank text instead
 * of an exception.
 */
using System.Collections.Generic;
using XL.Base.Auto;
using XL.Base.Common.UI;
using XL.Base.Enums;
using Atis.Aquilon2.Core;

namespace MELVANOR.Common.Auto
{
	public static class AutoHelper
	{
		/// <summary>
		/// A new list is built on every call, so a caller may change it without affecting later
		/// callers.
		/// </summary>
		public static List<string> GetDeliveryTaskCodes()
		{
			return new List<string> { "auto_return", "auto_delivery" };
		}

		public static List<long> GetContractTypesVisibleActs()
		{
			return new List<long>
			{
				0L,
				1L,
				2L
			};
		}

		public static string ToBaseViewRepresentation(this AutoStates autoState)
		{
			switch (autoState)
			{
				case AutoStates.Company:
					return "парковка";
				case AutoStates.Client:
					return "аренда";
				case AutoStates.Reserved:
					return "резерв";
				case AutoStates.Defective:
					return "повреждена";
				case AutoStates.Repairs:
					return "ремонт";
				case AutoStates.Moving:
					return "у сотрудника";
				case AutoStates.City:
					return "в городе";
				case AutoStates.Archive:
					return "архив";
				default:
					return "";
			}
		}

		public static string ToBaseViewRepresentation(this OwnContractType autoState)
		{
			switch (autoState)
			{
				case OwnContractType.Leasing:
					return "Лизинг";
				case OwnContractType.SaleContract:
					return "ДКП";
				case OwnContractType.Credit:
					return "Кредит";
				case OwnContractType.Subrent:
					return "Субаренда";
				default:
					return "";
			}
		}

		public static string ToBaseViewRepresentation(this AutoOwnStatus autoState)
		{
			switch (autoState)
			{
				case AutoOwnStatus.Leasing:
					return "Лизинг";
				case AutoOwnStatus.Own:
					return "В собственности";
				case AutoOwnStatus.Subrent:
					return "Субаренда";
				default:
					return "";
			}
		}
	}
}
