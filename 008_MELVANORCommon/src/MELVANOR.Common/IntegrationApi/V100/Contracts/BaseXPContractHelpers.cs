/*
 * Converts XP contract objects into the flat BaseXPContractModuleDto used by the contracts module
 * API, and goes back from such a DTO to domain objects. The BaseXPContract overload copies the
 * shared, rental and manager fields, then adds delivery or repair extras based on the runtime
 * type. The RepairmentContract overload copies a smaller set plus the repair details.
 * GetMoneyInfo, GetAuto, GetBaseContract and GetRealContract each build a new factory or money
 * object from ids held in the DTO, optionally in the caller's transaction.
 * GetBaseXPContractsModuleResponceDto wraps a page of DTOs with a total count.
 */
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Atis.Aquilon2.Core;
using XL.Base;
using XL.Base.Auto;
using XL.Base.Common.CoreLink;
using XL.Base.Contracts;
using XL.Base.Dictionaries;
using XL.Base.Dogovors;
using XL.Base.WebHelpers.IntegrationApi.JsonRpc.V100;
using XL.Base.WebHelpers.IntegrationApi.JsonRpc.V100.BaseContracts;
using MELVANOR.Common.IntegrationApi.V100.Autos;
using MELVANOR.Common.Contracts;
using MELVANOR.Common.Contracts.Base;
using MELVANOR.Common.Contracts.Delivery;
using MELVANOR.Common.Contracts.Repairment;

namespace MELVANOR.Common.IntegrationApi.V100.Contracts
{
	public static class BaseXPContractModuleHelper
	{
		/// <summary>
		/// Extension methods are bound by the static type of the argument. A RepairmentContract
		/// held in a BaseXPContract variable therefore comes here and gets only RepairTypeName from
		/// the repair fields, not the code, sums or invoice data. LastModification is read from
		/// instance.DBItem, so a non-null contract must carry its DB item.
		/// </summary>
		public static BaseXPContractModuleDto ToModuleDto(this BaseXPContract instance)
		{
			// A null contract gives a null DTO, so callers get null back instead of an exception.
			if (instance == null) return null;
			// Each manager name comes from GetContractUser with a fixed key. If no user is found,
			// the numeric id is used as text, and a zero or negative id gives "". Example:
			// KPIManagerId 17 with no user found gives "17", and 0 gives "". The act managers use
			// the UserName of OutActInfo or InActInfo, or "" when that info is null.
			var dto = new BaseXPContractModuleDto
			{
				BaseObjectId = instance.ItemID,
				BaseObjectType = instance.BaseObjectType,
				BaseObjectName = instance.BaseObjectName,
				BaseObjectSlave1_Id = instance.BaseObjectSlave1_Id,
				BaseObjectSlave2_Id = instance.BaseObjectSlave2_Id,
				FilialId = instance.FilialId,
				State = instance.State,
				TasksInfo = instance.TasksInfo,
				StringNumber = instance.StringNumber,
				ClientId = instance.ClientId,
				CreationDate = instance.CreationDate,
				ClientFIO = instance.ClientFIO,
				ClientBalance = instance.ClientBalanceSt,
				ClientCardNumber = instance.ClientCardNumber,
				CountClientCountracts = instance.CountClientCountracts,
				FeedBackReminderTime = instance.FeedBackReminderTime,
				LastEventTapeCommentString = instance.LastEventTapeCommentString,
				ParentContractsIds = instance.ParentContractsIds,
				ParentContractId = instance.ParentContractId,
				LastModification = instance.DBItem.LastModification,

				//контаркт XP
				DateTimeFrom = instance.DateTimeFrom,
				DateTimeTo = instance.DateTimeTo,
				XPContractType = instance.XPContractType,
				AutoId = instance.AutoId,
				FromFilialId = instance.FromFilialId,
				CompanyId = instance.CompanyId,
				CompanyName = instance.CompanyName,
				AutoTitle = instance.AutoTitle,
				AutoCode1 = instance.AutoCode1,
				AutoCode2 = instance.AutoCode2,
				ConflictedIds = instance.ConflictedIds,
				AvverageMilleageSt = instance.AvverageMilleageSt,
				CountUsedDaysSt = instance.CountUsedDaysSt,
				DepositStateSt = instance.DepositStateSt,
				DepositSummSt = instance.DepositSummSt,
				FinesGBDDCalculatedSumSt = instance.FinesGBDDCalculatedSumSt,
				FinesGBDDBalanceSt = instance.FinesGBDDBalanceSt,
				FirstDebtDateSt = instance.FirstDebtDateSt,
				PaymentBeforeDate = instance.PaymentBeforeDate,
				PrimaryServicePaymentPercent = instance.PrimaryServicePaymentPercent,
				AutoClassCode = instance.AutoClassCode,
				ExpectedClientAction = instance.ExpectedClientAction,
				MilleageSt = instance.MilleageSt,
				MinAutoTaskDeadline = instance.MinAutoTaskDeadline,
				ProkatContractStateSt = instance.ProkatContractStateSt,
				RentSummSt = instance.RentSummSt,
				AppliedPromoCode = instance.AppliedPromoCode,
				StateString = instance.StateString,
				TotalBalanceSumSt = instance.TotalBalanceSumSt,
				TotalPaysSummSt = instance.TotalPaysSummSt,
				Comment = instance.Comment,
				DetailedStateString = instance.DetailedStateString,
				IsOverdue = instance.IsOverdue,
				OverdueTime = instance.OverdueTime,
				UsingTerritory = instance.UsingTerritory,
				IsReserve = instance.IsReserve,
				Family = instance.Family,
				FamilyTitle = instance.FamilyTitle,
				Flags = instance.Flags,
				ClientLegalStatus = instance.ClientLegalStatus,
				ClientPrimaryComment = instance.ClientPrimaryComment,
				ClientLoyaltyStatus = instance.ClientLoyaltyStatus,
				ReturnDepositDateTime = instance.ReturnDepositDateTime,
				DepositBalanceSt = instance.DepositBalanceSt,
				CustomCode1 = instance.CustomCode1,
				CustomCode2 = instance.CustomCode2,
				Annotation = instance.Annotation,
				MainPhone = instance.MainClientPhone,
				Location = instance.Location,
				StartContractDateTime = instance.StartContractDateTime,
				TarifChanged = instance.TarifChanged,
				CurrentDayPrice = instance.CurrentDayPrice,
				CustomAttribute1 = instance.CustomAttribute1,
				CustomAttribute2 = instance.CustomAttribute2,
				CustomAttribute3 = instance.CustomAttribute3,
				CustomAttribute4 = instance.CustomAttribute4,
				CustomAttribute5 = instance.CustomAttribute5,
				CustomAttribute6 = instance.CustomAttribute6,
				CustomAttribute7 = instance.CustomAttribute7,
				CustomAttribute8 = instance.CustomAttribute8,
				CustomAttribute9 = instance.CustomAttribute9,
				CustomAttribute10 = instance.CustomAttribute10,
				AccountsReceivableId = instance.AccountsReceivableId,
				ContractMethodOfUse = instance.ContractMethodOfUse,
				ESigns = instance.ESigns,
				RequestCreatorManagerFIO = instance.GetContractUser("RequestCreatorManagerId")?.FIO ?? (instance.RequestCreatorManagerId > 0 ? instance.RequestCreatorManagerId.ToString() : ""),
				OpenedDogovorManagerFIO = instance.GetContractUser("Kod_Menedzhera")?.FIO ?? (instance.OpenedDogovorManagerId > 0 ? instance.OpenedDogovorManagerId.ToString() : ""),
				ContractSignManageFIO = instance.GetContractUser("Na_kogo_zaklyuchen")?.FIO ?? (instance.SignContractManagerId > 0 ? instance.SignContractManagerId.ToString() : ""),
				FirstPaymentManagerFIO = instance.GetContractUser("FirstPaymentManagerId")?.FIO ?? (instance.FirstPaymentManagerId > 0 ? instance.FirstPaymentManagerId.ToString() : ""),
				ClosedDogovorManagerFIO = instance.GetContractUser("closedDogovorManager")?.FIO ?? (instance.CloseContractUserId > 0 ? instance.CloseContractUserId.ToString() : ""),
				OutActManagerFIO = instance.OutActInfo?.UserName ?? "",
				InActManagerFIO = instance.InActInfo?.UserName ?? "",
				KPIManagerName_1 = instance.GetContractUser("KPIManagerId")?.FIO ?? (instance.KPIManagerId > 0 ? instance.KPIManagerId.ToString() : ""),
				KPIManagerName_2 = instance.GetContractUser("KPIManagerId_2")?.FIO ?? (instance.KPIManagerId_2 > 0 ? instance.KPIManagerId_2.ToString() : ""),
				KPIManagerName_3 = instance.GetContractUser("KPIManagerId_3")?.FIO ?? (instance.KPIManagerId_3 > 0 ? instance.KPIManagerId_3.ToString() : ""),
				RequestId = instance.RequestId,
			};

			// DeliveryContract is tested first, so at most one of the two type-specific blocks
			// runs. The other type's fields keep their defaults: null strings, zero ids and
			// default dates.
			if (instance is DeliveryContract)
			{
				var inDelivery = instance as DeliveryContract;
				dto.DeliveryType = inDelivery.DeliveryType;
				dto.DeadlineTime = inDelivery.DeadlineTime;
				dto.ParentClientName = inDelivery.ParentClientName;
				dto.Address = inDelivery.Address;
				dto.ParentXPContractId = inDelivery.ParentXPContractId;
				dto.ParentXPContractTitle = inDelivery.ParentXPContractTitle;
			}
			else if (instance is RepairmentContract)
			{
				var repair = instance as RepairmentContract;
				dto.RepairTypeName = repair.RepairTypeName;
			}
			return dto;
		}

		/// <summary>
		/// This overload is chosen when the argument is typed as RepairmentContract. It copies the
		/// common and auto fields plus the repair details. SignContractManagerId and
		/// OpenedDogovorManagerId are passed as raw ids, and no manager names are looked up.
		/// </summary>
		public static BaseXPContractModuleDto ToModuleDto(this RepairmentContract instance)
		{
			if (instance == null) return null;
			var dto = new BaseXPContractModuleDto
			{
				BaseObjectId = instance.ItemID,
				BaseObjectType = instance.BaseObjectType,
				BaseObjectName = instance.BaseObjectName,
				BaseObjectSlave1_Id = instance.BaseObjectSlave1_Id,
				BaseObjectSlave2_Id = instance.BaseObjectSlave2_Id,
				FilialId = instance.FilialId,
				State = instance.State,
				TasksInfo = instance.TasksInfo,
				StringNumber = instance.StringNumber,
				ClientId = instance.ClientId,
				CreationDate = instance.CreationDate,
				ClientFIO = instance.ClientFIO,
				ClientBalance = instance.ClientBalanceSt,
				ClientCardNumber = instance.ClientCardNumber,
				CountClientCountracts = instance.CountClientCountracts,
				FeedBackReminderTime = instance.FeedBackReminderTime,
				LastEventTapeCommentString = instance.LastEventTapeCommentString,
				ParentContractsIds = instance.ParentContractsIds,
				ParentContractId = instance.ParentContractId,
				LastModification = instance.DBItem.LastModification,

				//контаркт XP
				ExpectedClientAction = instance.ExpectedClientAction,
				DateTimeFrom = instance.DateTimeFrom,
				DateTimeTo = instance.DateTimeTo,
				XPContractType = instance.XPContractType,
				AutoId = instance.AutoId,
				FromFilialId = instance.FromFilialId,
				CompanyId = instance.CompanyId,
				CompanyName = instance.CompanyName,
				AutoTitle = instance.AutoTitle,
				AutoCode1 = instance.AutoCode1,
				AutoCode2 = instance.AutoCode2,
				AutoClassCode = instance.AutoClassCode,
				ProkatContractStateSt = instance.ProkatContractStateSt,
				StateString = instance.StateString,
				TotalBalanceSumSt = instance.TotalBalanceSumSt,
				DetailedStateString = instance.DetailedStateString,
				Family = instance.Family,
				FamilyTitle = instance.FamilyTitle,
				Flags = instance.Flags,
				CustomCode1 = instance.CustomCode1,
				CustomCode2 = instance.CustomCode2,
				Annotation = instance.Annotation,
				MainPhone = instance.MainClientPhone,

				RepairTypeName = instance.RepairTypeName,
				RepairTypeCode = instance.RepairTypeCode,
				BeginMilleage = instance.BeginMilleage,
				WorkDescription = instance.WorkDescription,
				RepairReasons = instance.RepairReasons,
				CarPartsDescription = instance.CarPartsDescription,
				CarPartsSum = instance.CarPartsSum,
				WorkSum = instance.WorkSum,
				TotalRepaimentSum = instance.TotalRepaimentSum,
				RepaimentInvoceNumber = instance.RepaimentInvoceNumber,
				SignContractManagerId = instance.SignContractManagerId,
				RepaimentOrderNumber = instance.RepaimentOrderNumber,
				RepaimentInvoceDate = instance.RepaimentInvoceDate,
				RepaimentPaymentDate = instance.RepaimentPaymentDate,
				OpenedDogovorManagerId = instance.OpenedDogovorManagerId,
				RepaimentInvoceAccountDate = instance.RepaimentInvoceAccountDate,
				StartContractDateTime = instance.StartContractDateTime,
			};
			// Fields not assigned above keep their defaults. These include every manager FIO
			// string, IsOverdue, DepositSummSt, Comment and the delivery fields.
			return dto;
		}

		/// <summary>
		/// Builds a new ProkatMoneyInfo from the DTO and its ClientId on every call. The
		/// transaction is handed to the constructor unchanged.
		/// </summary>
		public static ContractMoneyInfo GetMoneyInfo(this BaseXPContractModuleDto instance, IDbTransaction transaction)
		{
			return new MELVANOR.Common.Contracts.ProkatMoneyInfo(instance, instance.ClientId, true, transaction);
		}

		/// <summary>
		/// Loads the auto by AutoId through a new VehicleItemsFactory on each call. Nothing is
		/// cached on the DTO, and tran left null means the factory gets no transaction.
		/// </summary>
		public static AutoInfo GetAuto(this BaseXPContractModuleDto instance, IDbTransaction tran = null)
		{
			return new VehicleItemsFactory().GetById(instance.AutoId, tran);
		}

		/// <summary>
		/// Reloads the contract by BaseObjectId as a BaseDogovor through ContractItemsFactory.
		/// </summary>
		public static BaseDogovor GetBaseContract(this BaseXPContractModuleDto instance, IDbTransaction transaction = null)
		{
			return new ContractItemsFactory().GetById(instance.BaseObjectId, transaction);
		}

		/// <summary>
		/// Does the same BaseObjectId lookup through the XP factory and returns the BaseXPContract
		/// type that ToModuleDto accepts. BaseObjectId is the ItemID that ToModuleDto copied, so
		/// the DTO and the domain object round-trip.
		/// </summary>
		public static BaseXPContract GetRealContract(this BaseXPContractModuleDto instance, IDbTransaction transaction = null)
		{
			return new MELVANOR.Common.Contracts.Base.BaseXPContractItemsFactory().GetById(instance.BaseObjectId, transaction);
		}
	}
}

namespace MELVANOR.Common.IntegrationApi.V100.Contracts
{
	/// <summary>
	/// Contract (#Contract#) API model of JsonRpc API response.
	/// using XL.Base.WebHelpers.IntegrationApi.JsonRpc.V100
	/// </summary>
	public class GetBaseXPContractsModuleResponceDto : IBaseObjectsApiResponce<BaseXPContractModuleDto>
	{
		/// <summary>
		/// Serialized under the name "Contracts" while the interface sees it as Items. The getter
		/// returns the backing list itself, so callers who add to Items change this response.
		/// </summary>
		[Newtonsoft.Json.JsonProperty("Contracts")]
		public List<BaseXPContractModuleDto> Items
		{
			get { return _contracts; }
			// Assignment replaces the contents of the backing list rather than the reference, so
			// one list object serves the whole life of the response. A null value leaves the list
			// empty.
			set
			{
				_contracts.Clear();
				_contracts.AddRange(value ?? Enumerable.Empty<BaseXPContractModuleDto>());
			}
		}

		/// <summary>
		/// Set separately from Items, since assigning Items leaves it unchanged. It can therefore
		/// carry a total larger than the page held in Items.
		/// </summary>
		public long TotalCount { get; set; }

		/// <summary>
		/// Created once and never reassigned. It is the only storage behind Items.
		/// </summary>
		[Newtonsoft.Json.JsonIgnore]
		private readonly List<BaseXPContractModuleDto> _contracts = new List<BaseXPContractModuleDto>();
	}
}
