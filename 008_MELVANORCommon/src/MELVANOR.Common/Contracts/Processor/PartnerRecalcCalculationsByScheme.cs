/*
 * Applies a contract's partner scheme inside the caller's transaction. Depending on the scheme, it
 * either stamps partner values on existing contract calculations or payments, or generates new
 * partner charge calculations period by period. The per-period schemes resume from the latest
 * charge stored under the contract's externalCode, cut the time up to today or the contract end
 * into periods by PartnerPeriodType, and price each period from PartnerShemeValue. The partner's
 * balance is recalculated only when asked and only when something changed.
 */
using A2.Libs;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using XL.Base;
using XL.Base.Calculations;
using XL.Base.Clients;
using XL.Base.Common.Core;
using XL.Base.Contracts;
using XL.Base.Dogovors;
using XL.Base.Money;
using XL.Base.Operations;
using XL.Base.PaymentCategories;
using XL.Base.Payments;
using XL.Base.Utils;
namespace MELVANOR.Common.Contracts.Processor
{
	public class PartnerRecalcCalculationsByScheme
	{
		/// <summary>
		/// A transaction is required because the raw SQL below takes its connection from it. A
		/// contract without a partner, or with scheme None, returns unchanged.
		/// </summary>
		public static void Execute(long userId, string userName, long contractId, bool recalPartnerBalance, IDbTransaction transaction)
		{
			if (transaction == null)
			{
				throw new NullReferenceException("не задана транзакция");
			}
			MELVANOR.Common.Contracts.Base.BaseXPContract baseXPContract = new ContractItemsFactory().GetById(contractId, transaction) as MELVANOR.Common.Contracts.Base.BaseXPContract;
			if (baseXPContract.PartnerId <= 0)
			{
				return;
			}
			if (baseXPContract.PartnerShemeType == PartnerShemeTypes.None)
			{
				return;
			}
			// The partner category comes from configuration and must be a positive ID even for the
			// schemes that never create calculations.
			long partnerCategoryId = CommonTools.GetLong(XL.Base.Money.Config.PartnerPaymentCategoryId);
			if (partnerCategoryId <= 0)
			{
				throw new Exception("категория для создания начисления партнеру не задана");
			}
			ClientInfo clientInfo = new ClientItemsFactory().GetById(baseXPContract.PartnerId, transaction);
			MELVANOR.Common.Auto.XPAuto auto = baseXPContract.GetAuto(transaction);
			string externalCode = "partner_calculation_for_contract_" + baseXPContract.ID;
			bool partnerMoneyChanged = false;
			switch (baseXPContract.PartnerShemeType)
			{
			case PartnerShemeTypes.AvtopleboSutki:
				// AvtopleboSutki and MateriallyGossuma only set partner ID, name and scheme value
				// on existing calculations or payments respectively, and any failed Update throws.
				foreach (CalculationInfo allContractCalculation in baseXPContract.GetAllContractCalculations(primary: false, transaction))
				{
					partnerMoneyChanged = true;
					allContractCalculation.SetPartnerValues(clientInfo.ID, clientInfo.DisplayName, Convert.ToDouble(baseXPContract.PartnerShemeValue));
					if (!allContractCalculation.Update(transaction))
					{
						throw new Exception("не удалось обновить связанное начисление");
					}
				}
				break;
			case PartnerShemeTypes.MateriallyGossuma:
			{
				foreach (PayTask allContractPayment in baseXPContract.GetAllContractPayments(primary: false, transaction))
				{
					partnerMoneyChanged = true;
					allContractPayment.SetPartnerValues(clientInfo.ID, clientInfo.DisplayName, Convert.ToDouble(baseXPContract.PartnerShemeValue));
					if (!allContractPayment.Update(transaction))
					{
						throw new Exception("не удалось обновить связанное начисление");
					}
				}
				break;
			}
			case PartnerShemeTypes.MaterialliSutki:
			case PartnerShemeTypes.MaterialliDopUslugi:
			{
				// MaterialliDopUslugi first stamps PartnerShemeValue2 on add-service calculations,
				// but only when that value is above zero. It then continues into the same
				// per-period charging as MaterialliSutki.
				if (baseXPContract.PartnerShemeType == PartnerShemeTypes.MaterialliDopUslugi)
				{
					foreach (CalculationInfo allContractCalculation2 in baseXPContract.GetAllContractCalculations(primary: false, transaction))
					{
						if (allContractCalculation2.CategoryId == XL.Base.PaymentCategories.Config.PaysCategoryAddServices && baseXPContract.PartnerShemeValue2 > 0m)
						{
							partnerMoneyChanged = true;
							allContractCalculation2.SetPartnerValues(clientInfo.ID, clientInfo.DisplayName, Convert.ToDouble(baseXPContract.PartnerShemeValue2));
							if (!allContractCalculation2.Update(transaction))
							{
								throw new Exception("не удалось обновить связанное начисление");
							}
						}
					}
				}
				// Periods are charged only from state Perezaklyu onward, and never in state
				// RewriteAfterClosWithMove.
				if (baseXPContract.State < DogovorState.Perezaklyu || baseXPContract.State == DogovorState.RewriteAfterClosWithMove)
				{
					break;
				}
				// Finds when the last partner charge under this externalCode was created. When
				// there is none the result is DBNull, and charging starts at the contract's
				// DateTimeFrom.
				string cmdText = "select max(factCreationDate) from a2_tasks where objectType = @objectType and dogovorClientId = @dogovorClientId and externalCode = @externalCode";
				SqlCommand sqlCommand = new SqlCommand(cmdText, transaction.Connection as SqlConnection)
				{
					Transaction = (transaction as SqlTransaction)
				};
				sqlCommand.Parameters.AddWithValue("@objectType", 1);
				sqlCommand.Parameters.AddWithValue("@dogovorClientId", clientInfo.ID);
				sqlCommand.Parameters.AddWithValue("@externalCode", externalCode);
				object lastChargeDateValue = sqlCommand.ExecuteScalar();
				DateTime lastChargeDate = DateTime2.MinSystemDate;
				if (!(lastChargeDateValue is DBNull))
				{
					lastChargeDate = Convert.ToDateTime(lastChargeDateValue);
				}
				DateTime day = DateTime2.MinSystemDate;
				DateTime periodStart = DateTime2.MinSystemDate;
				if (lastChargeDate > DateTime2.MinSystemDate)
				{
					periodStart = lastChargeDate;
				}
				else
				{
					periodStart = baseXPContract.DateTimeFrom;
				}
				List<KeyValuePair<DateTime, DateTime>> periods = new List<KeyValuePair<DateTime, DateTime>>();
				// Candidate boundaries keep periodStart's time of day. A day closes a period when
				// it matches the rule for PartnerPeriodType: Sutki every day, YearDay on Fridays,
				// Cennoy on the 15th or month end, YearHalf on the 1st or 15th, YearWeek on
				// Mondays, YearMonth at month end. Example with Sutki, a start of the 10th at
				// 14:00 and today the 13th: the loop cuts 10th–11th and 11th–12th and stops before
				// today.
				day = periodStart.AddDays(1.0);
				while (day.Date < DateTime.Now.Date && day.Date < baseXPContract.DateTimeTo)
				{
					switch (baseXPContract.PartnerPeriodType)
					{
					case PartnerPeriodTypes.Sutki:
						periods.Add(new KeyValuePair<DateTime, DateTime>(periodStart, day));
						periodStart = day;
						break;
					case PartnerPeriodTypes.YearDay:
						if (day.DayOfWeek == DayOfWeek.Friday)
						{
							periods.Add(new KeyValuePair<DateTime, DateTime>(periodStart, day));
							periodStart = day;
						}
						break;
					case PartnerPeriodTypes.Cennoy:
						if (day.Day == 15 || day.Date == DateTools.GetLastDayOfMonth(day).Date)
						{
							periods.Add(new KeyValuePair<DateTime, DateTime>(periodStart, day));
							periodStart = day;
						}
						break;
					case PartnerPeriodTypes.YearHalf:
						if (day.Day == 15 || day.Day == 1)
						{
							periods.Add(new KeyValuePair<DateTime, DateTime>(periodStart, day));
							periodStart = day;
						}
						break;
					case PartnerPeriodTypes.YearWeek:
						if (day.DayOfWeek == DayOfWeek.Monday)
						{
							periods.Add(new KeyValuePair<DateTime, DateTime>(periodStart, day));
							periodStart = day;
						}
						break;
					case PartnerPeriodTypes.YearMonth:
						if (day.Date == DateTools.GetLastDayOfMonth(day).Date)
						{
							periods.Add(new KeyValuePair<DateTime, DateTime>(periodStart, day));
							periodStart = day;
						}
						break;
					}
					day = day.AddDays(1.0);
				}
				// Once ContractCustomState reaches ReturnedFromClient, the open tail up to
				// DateTimeTo is charged too. It is a single period when nothing was cut and the
				// start differs from DateTimeTo beyond seconds; otherwise it runs from the last
				// cut to DateTimeTo, if that is later.
				if (baseXPContract.ContractCustomState >= (long)MELVANOR.Common.Contracts.XPContractStates.ReturnedFromClient)
				{
					if (periods.Count == 0)
					{
						if (DateTools.RemoveSeconds(periodStart) != DateTools.RemoveSeconds(baseXPContract.DateTimeTo))
						{
							periods.Add(new KeyValuePair<DateTime, DateTime>(periodStart, baseXPContract.DateTimeTo));
						}
					}
					else if (periods[periods.Count - 1].Value < baseXPContract.DateTimeTo)
					{
						periods.Add(new KeyValuePair<DateTime, DateTime>(periods[periods.Count - 1].Value, baseXPContract.DateTimeTo));
					}
				}
				if (periods.Count == 0)
				{
					break;
				}
				partnerMoneyChanged = true;
				foreach (KeyValuePair<DateTime, DateTime> item in periods)
				{
					// Days are rounded to two decimals. A fractional count is rounded to whole
					// days with decimal Math.Round's midpoint-to-even default, with a minimum of
					// 1, while an exact 0 stays 0. So 1.75 becomes 2, 2.5 becomes 2 and 0.3
					// becomes 1; at PartnerShemeValue 1000, 1.75 days charge 2000.
					decimal days = (decimal)Math.Round((item.Value - item.Key).TotalDays, 2);
					decimal chargedDays = days;
					if (days - Math.Truncate(days) > 0m)
					{
						chargedDays = Math.Round(days, 0);
						if (chargedDays == 0m)
						{
							chargedDays = 1m;
						}
					}
					double periodSum = Math.Round(Convert.ToDouble(chargedDays * baseXPContract.PartnerShemeValue), 2);
					string calcOtherParamsString = "Договор: " + baseXPContract.StringNumber + ", авто: " + auto.TitleSt + ", период: " + item.Key.ToString(XL.Base.Config.DefaultTimeMediumFormat) + " - " + item.Value.ToString(XL.Base.Config.DefaultTimeMediumFormat) + ", суток (шт.): " + days + ", суток (расчет): " + chargedDays + ", сутки (руб.): " + CommonTools.FormatSumm(baseXPContract.PartnerShemeValue);
					string exsistPeriod = CommonTools.GetTimeIntervalString(item.Value - item.Key);
					// Each period becomes a calculation under externalCode and partnerCategoryId,
					// carrying the actual day count and the period bounds.
					new CalculationItemsFactory().AddCalculation(baseXPContract.FromFilialId, baseXPContract.CompanyId, MoneyDirection.OutgoingDogovor, externalCode, baseXPContract, auto, clientInfo, item.Value, isNachalo: true, null, partnerCategoryId, "", userId, userName, calcOtherParamsString, "", periodSum, days, exsistPeriod, item.Key, item.Value, -1L, "", 0.0, -1L, OperationTypes.None, transaction);
				}
				break;
			}
			}
			// The partner balance is recalculated only on request, and only when some calculation
			// or payment was touched or added.
			if (recalPartnerBalance && partnerMoneyChanged && clientInfo != null)
			{
				clientInfo.RecalcMoneyBalance(transaction);
			}
		}
	}
}
