/*
 * Background task that runs four batch jobs in sequence on each Run: refreshing vehicle data and
 * periodical acts, auto-extending expired rent contracts, creating automatic payments, and
 * recalculating partner calculations. Each job queries its records and handles each record in its
 * own transaction inside ExceptionsEater, so one failure is logged with the record's id and the
 * loop moves on. Each job that runs logs a start message plus either a result or an error message.
 * Run stores LastLaunchTime first, and NeedRun uses it to ask for another run once more than three
 * hours have passed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using A2.Libs;
using Atis.Aquilon2.Core;
using XL.Base;
using XL.Base.AddServices;
using XL.Base.Auto;
using XL.Base.Clients;
using XL.Base.Common.Transactions;
using XL.Base.Common.Utils.Exceptions;
using XL.Base.Common.Utils.TaskManagment;
using XL.Base.Dictionaries;
using XL.Base.Dogovors;
using XL.Base.Operations;
using XL.Base.UserLogs;
using MELVANOR.Common.Acts;
using MELVANOR.Common.Contracts;
using MELVANOR.Common.Contracts.Processor;
using MELVANOR.Common.Contracts.Processor.Money;
using MELVANOR.Common.Money;
using XL.Base.Acts;
using System.Threading;
using XL.Base.Common.Core;
using MELVANOR.Common.ClientNotifications;
using MELVANOR.Common.Contracts.Base;

namespace MELVANOR.Common.Auto
{
	public class XPCustomTasks : ITask
	{
		/// <summary>
		/// Each job is awaited before the next one starts, so within one Run they never overlap.
		/// Task.Run only moves the synchronous work off the caller's thread, and the token is not
		/// checked.
		/// </summary>
		public async Task Run(CancellationToken ct)
		{
			// This is set before the jobs start, so the three-hour window in NeedRun counts from
			// the start of this run even if a job is slow or fails.
			LastLaunchTime = DateTime.UtcNow;
			await Task.Run(() => CheckAutoStates());
			await Task.Run(() => CreateContractAutoExtend());
			await Task.Run(() => CreateContractAutoPayments());
			await Task.Run(() => CreatePartnerCalculations());
		}

		/// <summary>
		/// Selects regular contracts whose custom state is below ClosedBuhBalanced, whose partner
		/// scheme type is 3 or 6, and that match the field 48 conditions. Partner calculations are
		/// recalculated for each contract that has a client, under user -1 named "system", in one
		/// transaction per contract.
		/// </summary>
		public void CreatePartnerCalculations()
		{
			string taskName = "CreatePartnerCalculations";
			Exception exce = null;
			UserLogManager.Instance.AddMessageLog("XPCustomTasks:" + taskName, UserActionType.System, "");

			int processContracts = 0;
			ExceptionsEater.TryCallDefault(() =>
			{
				var q = new Query(BaseInfo.ConfigSettings.DefaultLanguage, (long)XPContractTypes.Regular);
				q.Condition(48L, SearchSign.More, 8);
				q.Condition(48L, SearchSign.NotEqual, 30);
				q.Condition("XPContractBaseType", (int)XPContractBaseTypes.Regular);
				q.Condition("contractCustomState", SearchSign.Less, (int)ContractCustomStates.ClosedBuhBalanced);
				q.Condition("PartnerShemeType", SearchSign.In, new List<long>
						{
							3L,
							6L
						});
				foreach (var contract in new XPContractItemsFactory().GetByFilter(q))
				{
					// Contracts without a positive client id are skipped.
					if (contract.ClientId > 0)
					{
						Exception ex = null;
						ExceptionsEater.TryCallDefault(() =>
						{
							TransactionHelper.InTransaction(t =>
							{
								PartnerRecalcCalculationsByScheme.Execute(-1, "system", contract.ID, true, t);
							});
						}, out ex);
						// A failure inside one contract's transaction is logged with its item id
						// and number, and the loop continues with the next contract.
						if (ex != null)
							UserLogManager.Instance.AddErrorLog($"XPCustomTasks:{taskName}:{contract.ItemID}:{contract.StringNumber}", ex, "");
					}
				}
			}, out exce);
			// Reached only when the query or its enumeration throws. In that case the result
			// message is not logged.
			if (exce != null)
			{
				UserLogManager.Instance.AddErrorLog("XPCustomTasks:" + taskName, exce, "");
				return;
			}
			UserLogManager.Instance.AddMessageLog("XPCustomTasks:" + taskName, UserActionType.SystemResult, $"обработано: {processContracts}");
		}

		/// <summary>
		/// Runs only when the money config flag is the string "1"; otherwise it returns before
		/// logging anything. For each open regular contract that has a client and allows automatic
		/// payment, CreateAutoPayment runs in its own transaction.
		/// </summary>
		public void CreateContractAutoPayments()
		{
			if (XL.Base.Money.Config.CreateAutoPayments != "1")
				return;
			Exception exce = null;
			UserLogManager.Instance.AddMessageLog("XPCustomTasks:CreateContractAutoPayments", UserActionType.System, "");

			int processContracts = 0;
			ExceptionsEater.TryCallDefault(() =>
			{
				var q = new Query(BaseInfo.ConfigSettings.DefaultLanguage, (long)XPContractTypes.Regular);
				q.Condition("XPContractBaseType", (int)XPContractBaseTypes.Regular);
				q.Condition("contractCustomState", (int)ContractCustomStates.Open);
				q.Condition("AutoPaymentAviable", true);
				foreach (var contract in new XPContractItemsFactory().GetByFilter(q))
				{
					if (contract.ClientId > 0)
					{
						Exception ex = null;
						ExceptionsEater.TryCallDefault(() =>
						{
							TransactionHelper.InTransaction(t =>
							{
								// The count grows only for contracts where CreateAutoPayment
								// returns true, so contracts that needed no payment are not
								// counted.
								if (XPContractProcessors.CreateAutoPayment(contract, t))
									processContracts++;
							});
						}, out ex);
						if (ex != null)
							UserLogManager.Instance.AddErrorLog($"XPCustomTasks:CreateContractAutoPayments:{contract.ItemID}:{contract.StringNumber}", ex, "");
					}
				}
			}, out exce);
			if (exce != null)
			{
				UserLogManager.Instance.AddErrorLog("XPCustomTasks:CreateContractAutoPayments", exce, "");
				return;
			}
			UserLogManager.Instance.AddMessageLog("XPCustomTasks:CreateContractAutoPayments", UserActionType.SystemResult, $"обработано: {processContracts}");
		}

		/// <summary>
		/// Extends open regular contracts that have automatic extension on and ended over three
		/// hours ago, adding one day to each. Pricing is rebuilt from the contract's last and
		/// longest periods through RentCalculator, and the result is passed to ExtendContract.
		/// </summary>
		public void CreateContractAutoExtend()
		{
			Exception exce = null;
			UserLogManager.Instance.AddMessageLog("XPCustomTasks:CreateContractAutoExtend", UserActionType.System, "");

			int processContracts = 0;
			ExceptionsEater.TryCallDefault(() =>
			{
				var q = new Query(BaseInfo.ConfigSettings.DefaultLanguage, (long)XPContractTypes.Regular);
				q.Condition("XPContractBaseType", (int)XPContractBaseTypes.Regular);
				q.Condition("contractCustomState", (int)ContractCustomStates.Open);
				q.Condition("AutomaticExtend", true);
				// Uses local time: a contract ending at 10:00 is picked up by runs from just after
				// 13:00 onward.
				q.Condition("DateTimeTo", SearchSign.Less, DateTime.Now.AddHours(-3));
				var contracts = new XPContractItemsFactory().GetByFilter(q);
				// Returning here skips only the lambda, so the result message below still logs
				// zero processed.
				if (contracts.Count() == 0)
					return;
				// Clients are loaded in one batch for all distinct client ids. Contracts whose
				// client is not found are skipped without a log entry.
				var clientsIds = contracts.Select(x => x.ClientId).Distinct();
				var clients = new ClientItemsFactory().GetByIds(clientsIds);
				foreach (var contract in contracts)
				{
					var client = clients.FirstOrDefault(x => x.ItemID == contract.ClientId);
					if (client == null)
						continue;
					Exception ex = null;
					ExceptionsEater.TryCallDefault(() =>
					{
						TransactionHelper.InTransaction(t =>
						{
							// The new period starts exactly where the old one ended and lasts one
							// day. An end at 18:00 gives a period ending at 18:00 the next day.
							var dateFrom = contract.DateTimeTo;
							var dateTo = contract.DateTimeTo.AddDays(1);

							var info = new CreateRentContractInfo();
							info.OperationType = OperationTypes.Extend;
							info.OpenedDate = contract.DateTimeFrom;
							info.DateFrom = dateFrom;
							info.DateTo = dateTo;
							// The last and longest opened periods, taken from the contract's
							// operations, supply the previous prices and period lengths passed to
							// the calculator.
							var operations = contract.GetContractOperations(true, t);
							var lastPeriodInfo = contract.GetLastOpenedInfo(operations, t);
							var longestPeriodInfo = contract.GetLongestOpenedInfo(operations);
							info.LastBasePrice = lastPeriodInfo.BasePrice;
							info.LastCurrentPrice = lastPeriodInfo.CurrentPrice;
							info.LastPeriod = lastPeriodInfo.DateTimeTo - lastPeriodInfo.DateTimeFrom;
							info.LongestPeriod = longestPeriodInfo.DateTimeTo - longestPeriodInfo.DateTimeFrom;
							info.LongestBasePrice = longestPeriodInfo.BasePrice;
							info.LongestCurrentPrice = longestPeriodInfo.CurrentPrice;
							// When this flag is "1", the last period's current price is fixed as a
							// custom price. If the last period already marks its current price as
							// custom, the same value is set again below.
							if (Config.ExtendContractAlwaysWithCurrentPrice == "1")
								info.CustomCurrentPrice = lastPeriodInfo.CurrentPrice;

							var usingTerritoryCodes = XL.Base.Dictionaries.Config.GetValuesByNames("auto_usingTerritory", contract.UsingTerritoryCodes.Values.ToList());
							var addServicesFactory = new XPAddServicesManager();
							var allServicesForContract = addServicesFactory.GetAddServicesForContract(new List<AddCalculationEventTypes>
								{AddCalculationEventTypes.Shown, AddCalculationEventTypes.Offered}, usingTerritoryCodes, lastPeriodInfo.AddServicesList, contract.GetAuto());

							var addServices = new List<ServicePriceItem>();
							// Uses the last period's services, or the services chosen at opening
							// when that list is null. Only services whose code is in the cache, is
							// not marked NonUse, and has a Manual, Offered or Shown calculation
							// type are carried over.
							var fromServices = lastPeriodInfo.AddServicesList ?? contract.OpenedServicesList;
							foreach (var service in fromServices)
							{
								if (
									XL.Base.AddServices.Config.AddServicesCache.Values.Count(
										x =>
											x.Code == service.Code && !x.NonUse &&
											(x.CalculationEventType == AddCalculationEventTypes.Manual ||
											 x.CalculationEventType == AddCalculationEventTypes.Offered ||
											 x.CalculationEventType == AddCalculationEventTypes.Shown)) > 0)

								{
									addServices.Add(service);
								}
							}
							info.TransferCountDays = contract.OpenedInfo.TransferCountDays;
							info.Tarif = contract.Tarif;
							info.AddServices = addServices;
							info.AutoDiscountPercent = lastPeriodInfo.AutoDiscountPercent;
							info.ClientDiscount = client.Discount;
							// The custom discount sum is reset to zero. Custom base and current
							// prices carry over only when the last period flagged them as custom.
							info.CustomDiscountSum = 0;
							if (lastPeriodInfo.IsCustomBasePrice)
								info.CustomBasePrice = lastPeriodInfo.BasePrice;
							if (lastPeriodInfo.IsCustomCurrentPrice)
								info.CustomCurrentPrice = lastPeriodInfo.CurrentPrice;
							var calcRusult = RentCalculator.Calculate(info);

							XPContract newContract;
							// The extension runs as user -1 named "system" with the calculated
							// services, in the same transaction as the reads above.
							XPContractProcessors.ExtendContract(-1, "system", true, contract.ID, calcRusult, calcRusult.ServicesList, dateFrom, dateTo,
								0, false, contract.Tarif.TarifDto, t, out newContract);
							processContracts++;
						});
					}, out ex);
					if (ex != null)
						UserLogManager.Instance.AddErrorLog($"XPCustomTasks:CreateContractAutoExtend:{contract.ItemID}:{contract.StringNumber}", ex, "");
				}
			}, out exce);
			if (exce != null)
			{
				UserLogManager.Instance.AddErrorLog("XPCustomTasks:CreateContractAutoExtend", exce, "");
				return;
			}
			UserLogManager.Instance.AddMessageLog("XPCustomTasks:CreateContractAutoExtend", UserActionType.SystemResult, $"обработано: {processContracts}");
		}

		/// <summary>
		/// For every vehicle not in the Archive state, each in its own transaction, this updates
		/// guarantee days left, the market price from LowPriceCalculator and the periodical check
		/// event. The vehicle is saved only when one of these steps flagged a change.
		/// </summary>
		public void CheckAutoStates()
		{
			Exception exce = null;
			UserLogManager.Instance.AddMessageLog("XPCustomTasks:CheckAutoStates", UserActionType.System, "");

			ExceptionsEater.TryCallDefault(() =>
			{
				VehicleItemsFactory vehicleFactory = new VehicleItemsFactory();
				// OfType keeps only XPAuto items, so other vehicle item types are skipped.
				var autosList = vehicleFactory.GetByFilter(vehicleFactory.CreateNewFilter().Condition("AutoState", SearchSign.NotEqual, (long)AutoStates.Archive)).OfType<XPAuto>();
				foreach (var auto in autosList)
				{
					Exception ex = null;
					ExceptionsEater.TryCallDefault(() =>
					{
					TransactionHelper.InTransaction(t =>
					{
						var needModify = false;
						var now = DateTime.Now;
						// Whenever a guarantee end date is set, days left is recomputed from date
						// parts and the vehicle is flagged for saving, even if the number is
						// unchanged. An end 15 days ahead gives 15; once the end has passed, the
						// value goes negative.
						if (auto.DateGarantEnd != DateTime2.MinSystemDate)
						{
							auto.DaysLeftGuarantee = (auto.DateGarantEnd.Date - now.Date).Days;
							needModify = true;
						}

						// The price for today's date is compared with the stored value, so the
						// vehicle is flagged only when the price actually changed.
						decimal lowPhysPrice = (decimal)LowPriceCalculator.CalculatePrice(auto.LowPercentItems, now.Date, out var applyMarketPrice);
						if (lowPhysPrice != auto.MarketPriceStatic)
						{
							auto.MarketPriceStatic = lowPhysPrice;
							needModify = true;
						}

						//create periodical act
						if (Config.IsPeriodActsEnabled)
						{
							if (auto.AutoState == AutoStates.Client)
							{
								var actsFactory = new XPActItemsFactory();
								var query = actsFactory.CreateNewFilter();
								query.Condition("autoId", auto.ItemID);
								query.Condition("actState", (long)ActStates.Completed);
								query.Condition("actType", SearchSign.In, new List<long> { (long)ActTypes.Delivery, (long)ActTypes.Periodical });
								query.Top(1);
								query.OrderBy("clientTime", SortModes.Desc);
								// The latest completed delivery or periodical act, ordered by
								// client time, marks when the vehicle was last checked.
								var lastAct = actsFactory.GetItemByFilter(query, t);
								if (lastAct != null)
								{
									// Only date parts are compared, so with a size of 30 an act
									// dated 30 calendar days ago triggers at any time of day.
									if ((now.Date - lastAct.ClientTime.Date).TotalDays >= Config.PeriodActsSize)
									{
										// Looks for a periodical act that is neither completed nor
										// performed and is planned between the last act's date and
										// the end of today. This keeps later runs from creating a
										// second pending act.
										query = actsFactory.CreateNewFilter();
										query.Condition("autoId", auto.ItemID);
										query.Condition("actState", SearchSign.NotEqual, (long)ActStates.Completed);
										query.Condition("actState", SearchSign.NotEqual, (long)ActStates.Performed);
										query.Condition("actType", SearchSign.In, new List<long> { (long)ActTypes.Periodical });
										query.Condition("plannedTime", SearchSign.MoreEqual, lastAct.ClientTime.Date);
										query.Condition("plannedTime", SearchSign.Less, DateTime.Now.Date.AddDays(1));
										query.Top(1);
										query.OrderBy("plannedTime", SortModes.Desc);
										var lastPlannedAct = actsFactory.GetItemByFilter(query, t);
										if (lastPlannedAct == null)
										{
											// Creates the act for the vehicle's current contract
											// and client at the current time, then adds the
											// PeriodCheck event if it is absent. The |= keeps any
											// earlier change flagged.
											actsFactory.CreateAct(ActTypes.Periodical, auto.CurrentDogovorId, auto.ContractNumberSt,
												XPContractBaseTypes.Regular, auto.CurrentClientId, auto.ClientFioSt, auto.ItemID, auto.TitleSt, now,
												auto.FilialId, t);
											needModify |= XPAutoFactory.AddSimpleEventIfNotExist(auto.AutoTOEvents, Config.AutoEventsCodes.PeriodCheck, now);
											Exception exce2 = null;
											// The SMS notice runs in its own ExceptionsEater, so a
											// sending failure is logged with the exception's
											// message and stack trace without throwing into the
											// transaction that created the act.
											if (
												!ExceptionsEater.TryCallDefault(() =>
												{
													if (auto.CurrentDogovorId > 0)
													{
														var contract =
															new ContractItemsFactory().GetById(auto.CurrentDogovorId, t);
														UserLogManager.Instance.AddMessageLog("SMS LOG",
															UserActionType.SystemInfo,
															"готовность отправки смс-уведомления при создании периодического акта",
															$"авто ({auto.ItemID}): {auto.TitleSt}, договор: {auto.CurrentDogovorId.ToString()}", "", "");
														// A notice is sent only when the contract loaded for
														// the vehicle is a BaseXPContract. It goes out in
														// the name of the current session user.
														if (contract is BaseXPContract xpContract)
														{
															ClientNotificationsFactory.Send(ClientSession.Instance.CurrentUserId, ClientSession.Instance.CurrentUserName,
																xpContract, xpContract.Filial, ClientNotificationOperationsTypes.PeriodAct);
														}
													}
												}, out exce2))
											{
												UserLogManager.Instance.AddErrorLog("SMS LOG",
													"ошибка отправки смс при формировании периодического акта",
													$"авто ({auto.ItemID}): {auto.TitleSt}, договор: {auto.CurrentDogovorId.ToString()}, {exce2.Message}:{exce2.StackTrace}", "", false);
											}
										}
									}
									else
										needModify |= XPAutoFactory.RemoveSimpleEvent(auto.AutoTOEvents, Config.AutoEventsCodes.PeriodCheck);
								}
								else
									needModify |= XPAutoFactory.RemoveSimpleEvent(auto.AutoTOEvents, Config.AutoEventsCodes.PeriodCheck);
							}
							else
								needModify |= XPAutoFactory.RemoveSimpleEvent(auto.AutoTOEvents, Config.AutoEventsCodes.PeriodCheck);
						}
						else
							needModify |= XPAutoFactory.RemoveSimpleEvent(auto.AutoTOEvents, Config.AutoEventsCodes.PeriodCheck);

						// Vehicles with no flagged change are not written back.
						if (needModify)
							vehicleFactory.Modify(auto, t);
					});
					}, out ex);
					if (ex != null)
						UserLogManager.Instance.AddErrorLog($"XPCustomTasks:CheckAutoStates:{auto.ItemID}", ex, "");
				}
			}, out exce);
			if (exce != null)
			{
				UserLogManager.Instance.AddErrorLog("XPCustomTasks:CheckAutoStates", exce, "");
				return;
			}
			UserLogManager.Instance.AddMessageLog("XPCustomTasks:CheckAutoStates", UserActionType.SystemResult, "");
		}

		/// <summary>
		/// Null until the first Run, which makes NeedRun true straight away.
		/// </summary>
		protected DateTime? LastLaunchTime { get; set; }

		public bool CanRun
		{
			get
			{
				return true;
			}
		}

		/// <summary>
		/// True when the task has never run, or when more than three hours of UTC time have passed
		/// since the last start. CanRun always returns true, so it never blocks a run.
		/// </summary>
		public bool NeedRun
		{
			get
			{
				if (CanRun)
				{
					if (LastLaunchTime.HasValue)
						return DateTime.UtcNow - LastLaunchTime.Value > TimeSpan.FromHours(3);
					return true;
				}
				return false;
			}
		}
	}
}
