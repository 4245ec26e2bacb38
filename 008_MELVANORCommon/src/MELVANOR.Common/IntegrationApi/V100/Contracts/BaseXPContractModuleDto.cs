/*
 * Holds the XP contract fields that the contracts module API returns, on top of the base contract
 * DTO. Values are filled by the ToModuleDto overloads. Some read-only members compute display data
 * on demand: two properties look codes up in dictionaries, GetMilleageStString formats mileage,
 * and AutoComplitString builds a one-line label. Delivery and repair fields share this one type
 * and stay at their defaults for other contract kinds.
 */
using System;
using System.Collections.Generic;
using Atis.Aquilon2.Core;
using Newtonsoft.Json;
using XL.Base;
using XL.Base.Classes;
using XL.Base.Common.CoreLink;
using XL.Base.Common.Transactions;
using XL.Base.Contacts;
using XL.Base.Dictionaries;
using XL.Base.Money;
using XL.Base.Utils;
using XL.Base.WebHelpers.IntegrationApi.JsonRpc.V100.BaseContracts;
using XL.Base.WebHelpers.IntegrationApi.JsonRpc.V100.Core;
using MELVANOR.Common.IntegrationApi.V100.Autos;
using MELVANOR.Common.IntegrationApi.V100.Clients;
using MELVANOR.Common.Contracts;
using MELVANOR.Common.Contracts.Base;
using MELVANOR.Common.Contracts.Delivery;
using MELVANOR.Common.Contracts.Repairment;

namespace MELVANOR.Common.IntegrationApi.V100.Contracts
{
	public class BaseXPContractModuleDto : XL.Base.WebHelpers.IntegrationApi.JsonRpc.V100.BaseContracts.BaseContractModuleDto
	{
		public BaseXPContractModuleDto()
		{
		}

		#region("Sons DTO")
		/// <summary>
		/// Neither ToModuleDto overload sets AutoDTO or ClientDTO, so they stay null unless other
		/// code assigns them. Their shapes come from AutosHelper and ClientsHelper.
		/// </summary>
		public LinkedAutoDTO AutoDTO { get; set; }

		public LinkedClientDTO ClientDTO { get; set; }

		/// <summary>
		/// Only the BaseXPContract overload of ToModuleDto copies CurrentDayPrice and TarifChanged.
		/// The repair overload leaves them at 0 and false.
		/// </summary>
		public decimal CurrentDayPrice { get; set; }

		public bool TarifChanged { get; set; }
		#endregion


		#region("XPContractState fields")
		/// <summary>
		/// Ид авто
		/// </summary>
		public long AutoId { get; set; }

		/// <summary>
		/// Модель авто
		/// </summary>
		public string AutoTitle { get; set; }

		/// <summary>
		/// Первичный код авто
		/// </summary>
		public string AutoCode1 { get; set; }

		/// <summary>
		/// Вторичный код авто
		/// </summary>
		public string AutoCode2 { get; set; }

		public XPContractStates ProkatContractStateSt { get; set; }

		public XPContractBaseTypes XPContractType { get; set; }

		public bool IsOverdue { get; set; }

		public SimpleEvent ExpectedClientAction { get; set; }

		public IEnumerable<long> ConflictedIds { get; set; }

		public long TotalPaysSummSt { get; set; }

		public double DepositSummSt { get; set; }

		public decimal FinesGBDDCalculatedSumSt { get; set; }

		public decimal FinesGBDDBalanceSt { get; set; }

		public double RentSummSt { get; set; }

		public string AppliedPromoCode { get; set; }

		public DepositStates DepositStateSt { get; set; }

		public long AvverageMilleageSt { get; set; }

		public long CountUsedDaysSt { get; set; }

		public DateTime MinAutoTaskDeadline { get; set; }

		public DateTime DateTimeFrom { get; set; }

		public DateTime DateTimeTo { get; set; }

		public long FromFilialId { get; set; }

		public TimeSpan OverdueTime { get; set; }

		public long MilleageSt { get; set; }

		public string Comment { get; set; }

		public string DetailedStateString { get; set; }

		public string UsingTerritory { get; set; }

		public bool IsReserve { get; set; }

		public ClientLegalStatusTypes ClientLegalStatus { get; set; }

		public string ClientPrimaryComment { get; set; }

		public ClientLoyaltyStatusTypes ClientLoyaltyStatus { get; set; }

		public DateTime ReturnDepositDateTime { get; set; }

		public double DepositBalanceSt { get; set; }

		public DateTime FirstDebtDateSt { get; set; }

		public DateTime PaymentBeforeDate { get; set; }

		public decimal PrimaryServicePaymentPercent { get; set; }

		public string Location { get; set; }

		public string AutoClassCode { get; set; }

		/// <summary>
		/// Excluded from JSON. Each read does a fresh lookup in the dict_xp_AutoClass dictionary,
		/// and a null or empty AutoClassCode returns null without a lookup.
		/// </summary>
		[JsonIgnore]
		public DictValue AutoClassObject
		{
			get
			{
				if (string.IsNullOrEmpty(AutoClassCode)) return null;
				return XL.Base.Dictionaries.Config.GetValue("dict_xp_AutoClass", AutoClassCode, true);
			}
		}

		/// <summary>
		/// DeliveryType through ParentXPContractTitle are filled only when the source is a
		/// DeliveryContract. Otherwise they keep defaults such as a null Address and a
		/// ParentXPContractId of 0.
		/// </summary>
		public DeliveryContractType DeliveryType { get; set; }

		public DateTime DeadlineTime { get; set; }

		public string ParentClientName { get; set; }

		public Address Address { get; set; }

		public long ParentXPContractId { get; set; }

		public string ParentXPContractTitle { get; set; }

		/// <summary>
		/// Название типа ремонта
		/// </summary>
		public string RepairTypeName { get; set; }

		/// <summary>
		/// Код типа ремонта
		/// </summary>
		public string RepairTypeCode { get; set; }

		/// <summary>
		/// Пробег при начале ремонта
		/// </summary>
		public long BeginMilleage { get; set; }

		/// <summary>
		/// Описание выполняемых работ
		/// </summary>
		public string WorkDescription { get; set; }

		/// <summary>
		/// Причины ремонта
		/// </summary>
		public string RepairReasons { get; set; }

		/// <summary>
		/// Описание необходимых запчастей
		/// </summary>
		public string CarPartsDescription { get; set; }

		/// <summary>
		/// Сумма на запчасти
		/// </summary>
		public decimal CarPartsSum { get; set; }

		/// <summary>
		/// Сумма на работы
		/// </summary>
		public decimal WorkSum { get; set; }

		/// <summary>
		/// Итоговая стоимость ремонта
		/// </summary>
		public decimal TotalRepaimentSum { get; set; }

		/// <summary>
		/// Номер акта выполненых работ \ накладной на запчасти  \ счет-фактуры)
		/// </summary>
		public string RepaimentInvoceNumber { get; set; }

		/// <summary>
		/// На кого подписан
		/// </summary>
		public long SignContractManagerId { get; set; }

		/// <summary>
		/// Номер заказ-наряда
		/// </summary>
		public string RepaimentOrderNumber { get; set; }

		/// <summary>
		/// Дата счет-фактуры
		/// </summary>
		public DateTime RepaimentInvoceDate { get; set; }

		/// <summary>
		/// Дата оплаты
		/// </summary>
		public DateTime RepaimentPaymentDate { get; set; }

		/// <summary>
		/// Менеджер, открывший договор
		/// </summary>
		public long OpenedDogovorManagerId { get; set; }

		/// <summary>
		/// Дата акта выполненных работ \ накладной на запчасти  \ счет-фактуры)
		/// </summary>
		public DateTime RepaimentInvoceAccountDate { get; set; }

		public string ContractMethodOfUse { get; set; }

		public List<ESign> ESigns { get; set; }

		/// <summary>
		/// Unlike AutoClassObject, this has no JsonIgnore, so Json.NET serializes it by default and
		/// each serialization runs the dictionary lookup. A null or empty ContractMethodOfUse gives
		/// null.
		/// </summary>
		public DictValue ContractMethodOfUseObject
		{
			get
			{
				if (!string.IsNullOrEmpty(ContractMethodOfUse)) return XL.Base.Dictionaries.Config.GetValue(Config.MethodOfUseDictionaryCode, ContractMethodOfUse);
				return null;
			}
		}

		/// <summary>
		/// Each FIO field holds a user name, a numeric id as text when no user was found, or "" for
		/// a non-positive id. The repair overload leaves them all null.
		/// </summary>
		public string RequestCreatorManagerFIO { get; set; }

		public string OpenedDogovorManagerFIO { get; set; }

		public string ContractSignManageFIO { get; set; }

		public string FirstPaymentManagerFIO { get; set; }

		public string ClosedDogovorManagerFIO { get; set; }

		public string OutActManagerFIO { get; set; }

		public string InActManagerFIO { get; set; }

		public string KPIManagerName_1 { get; set; }

		public string KPIManagerName_2 { get; set; }

		public string KPIManagerName_3 { get; set; }

		/// <summary>
		/// Copied only by the BaseXPContract overload, so it is 0 for DTOs built from the repair
		/// overload.
		/// </summary>
		public long RequestId { get; set; }

		/// <summary>
		/// Returns "" unless MilleageSt is positive, and adds the average only when that is
		/// positive too. Example: MilleageSt 120000 with AvverageMilleageSt 0 gives only the
		/// formatted 120000. MilleageSt 0 gives "" whatever the average is.
		/// </summary>
		public string GetMilleageStString()
		{
			string miliageString = "";
			if (MilleageSt > 0)
			{
				miliageString = CommonTools.FormatSumm(MilleageSt);

				if (AvverageMilleageSt > 0)
				{
					miliageString += " / " + CommonTools.FormatSumm(AvverageMilleageSt);
				}
			}
			return miliageString;
		}

		/// <summary>
		/// Builds a label from the number, the from and to dates in
		/// XL.Base.Config.DefaultDateFormat, and the state. A null StringNumber or StateString adds
		/// nothing to the result.
		/// </summary>
		public override string AutoComplitString
		{
			get { return StringNumber + ", " + DateTimeFrom.ToString(XL.Base.Config.DefaultDateFormat) + "-" + DateTimeTo.ToString(XL.Base.Config.DefaultDateFormat) + ", " + StateString; }
		}
		#endregion
	}
}
