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
			long num = CommonTools.GetLong(XL.Base.Money.Config.PartnerPaymentCategoryId);
			if (num <= 0)
			{
				throw new Exception("категория для создания начисления партнеру не задана");
			}
			ClientInfo clientInfo = new ClientItemsFactory().GetById(baseXPContract.PartnerId, transaction);
			MELVANOR.Common.Auto.XPAuto auto = baseXPContract.GetAuto(transaction);
			string externalCode = "partner_calculation_for_contract_" + baseXPContract.ID;
			bool flag = false;
			switch (baseXPContract.PartnerShemeType)
			{
			case PartnerShemeTypes.AvtopleboSutki:
				foreach (CalculationInfo allContractCalculation in baseXPContract.GetAllContractCalculations(primary: false, transaction))
				{
					flag = true;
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
					flag = true;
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
				if (baseXPContract.PartnerShemeType == PartnerShemeTypes.MaterialliDopUslugi)
				{
					foreach (CalculationInfo allContractCalculation2 in baseXPContract.GetAllContractCalculations(primary: false, transaction))
					{
						if (allContractCalculation2.CategoryId == XL.Base.PaymentCategories.Config.PaysCategoryAddServices && baseXPContract.PartnerShemeValue2 > 0m)
						{
							flag = true;
							allContractCalculation2.SetPartnerValues(clientInfo.ID, clientInfo.DisplayName, Convert.ToDouble(baseXPContract.PartnerShemeValue2));
							if (!allContractCalculation2.Update(transaction))
							{
								throw new Exception("не удалось обновить связанное начисление");
							}
						}
					}
				}
				if (baseXPContract.State < DogovorState.Perezaklyu || baseXPContract.State == DogovorState.RewriteAfterClosWithMove)
				{
					break;
				}
				string cmdText = "select max(factCreationDate) from a2_tasks where objectType = @objectType and dogovorClientId = @dogovorClientId and externalCode = @externalCode";
				SqlCommand sqlCommand = new SqlCommand(cmdText, transaction.Connection as SqlConnection)
				{
					Transaction = (transaction as SqlTransaction)
				};
				sqlCommand.Parameters.AddWithValue("@objectType", 1);
				sqlCommand.Parameters.AddWithValue("@dogovorClientId", clientInfo.ID);
				sqlCommand.Parameters.AddWithValue("@externalCode", externalCode);
				object obj = sqlCommand.ExecuteScalar();
				DateTime dateTime = DateTime2.MinSystemDate;
				if (!(obj is DBNull))
				{
					dateTime = Convert.ToDateTime(obj);
				}
				DateTime minSystemDate = DateTime2.MinSystemDate;
				DateTime dateTime2 = DateTime2.MinSystemDate;
				if (dateTime > DateTime2.MinSystemDate)
				{
					dateTime2 = dateTime;
				}
				else
				{
					dateTime2 = baseXPContract.DateTimeFrom;
				}
				List<KeyValuePair<DateTime, DateTime>> list = new List<KeyValuePair<DateTime, DateTime>>();
				minSystemDate = dateTime2.AddDays(1.0);
				while (minSystemDate.Date < DateTime.Now.Date && minSystemDate.Date < baseXPContract.DateTimeTo)
				{
					switch (baseXPContract.PartnerPeriodType)
					{
					case PartnerPeriodTypes.Sutki:
						list.Add(new KeyValuePair<DateTime, DateTime>(dateTime2, minSystemDate));
						dateTime2 = minSystemDate;
						break;
					case PartnerPeriodTypes.YearDay:
						if (minSystemDate.DayOfWeek == DayOfWeek.Friday)
						{
							list.Add(new KeyValuePair<DateTime, DateTime>(dateTime2, minSystemDate));
							dateTime2 = minSystemDate;
						}
						break;
					case PartnerPeriodTypes.Cennoy:
						if (minSystemDate.Day == 15 || minSystemDate.Date == DateTools.GetLastDayOfMonth(minSystemDate).Date)
						{
							list.Add(new KeyValuePair<DateTime, DateTime>(dateTime2, minSystemDate));
							dateTime2 = minSystemDate;
						}
						break;
					case PartnerPeriodTypes.YearHalf:
						if (minSystemDate.Day == 15 || minSystemDate.Day == 1)
						{
							list.Add(new KeyValuePair<DateTime, DateTime>(dateTime2, minSystemDate));
							dateTime2 = minSystemDate;
						}
						break;
					case PartnerPeriodTypes.YearWeek:
						if (minSystemDate.DayOfWeek == DayOfWeek.Monday)
						{
							list.Add(new KeyValuePair<DateTime, DateTime>(dateTime2, minSystemDate));
							dateTime2 = minSystemDate;
						}
						break;
					case PartnerPeriodTypes.YearMonth:
						if (minSystemDate.Date == DateTools.GetLastDayOfMonth(minSystemDate).Date)
						{
							list.Add(new KeyValuePair<DateTime, DateTime>(dateTime2, minSystemDate));
							dateTime2 = minSystemDate;
						}
						break;
					}
					minSystemDate = minSystemDate.AddDays(1.0);
				}
				if (baseXPContract.ContractCustomState >= 50)
				{
					if (list.Count == 0)
					{
						if (DateTools.RemoveSeconds(dateTime2) != DateTools.RemoveSeconds(baseXPContract.DateTimeTo))
						{
							list.Add(new KeyValuePair<DateTime, DateTime>(dateTime2, baseXPContract.DateTimeTo));
						}
					}
					else if (list[list.Count - 1].Value < baseXPContract.DateTimeTo)
					{
						list.Add(new KeyValuePair<DateTime, DateTime>(list[list.Count - 1].Value, baseXPContract.DateTimeTo));
					}
				}
				if (list.Count == 0)
				{
					break;
				}
				flag = true;
				foreach (KeyValuePair<DateTime, DateTime> item in list)
				{
					decimal num2 = (decimal)Math.Round((item.Value - item.Key).TotalDays, 2);
					decimal num3 = num2;
					if (num2 - Math.Truncate(num2) > 0m)
					{
						num3 = Math.Round(num2, 0);
						if (num3 == 0m)
						{
							num3 = 1m;
						}
					}
					double num4 = Math.Round(Convert.ToDouble(num3 * baseXPContract.PartnerShemeValue), 2);
					string calcOtherParamsString = "Договор: " + baseXPContract.StringNumber + ", авто: " + auto.TitleSt + ", период: " + item.Key.ToString(XL.Base.Config.DefaultTimeMediumFormat) + " - " + item.Value.ToString(XL.Base.Config.DefaultTimeMediumFormat) + ", суток (шт.): " + num2 + ", суток (расчет): " + num3 + ", сутки (руб.): " + CommonTools.FormatSumm(baseXPContract.PartnerShemeValue);
					string exsistPeriod = CommonTools.GetTimeIntervalString(item.Value - item.Key);
					new CalculationItemsFactory().AddCalculation(baseXPContract.FromFilialId, baseXPContract.CompanyId, MoneyDirection.OutgoingDogovor, externalCode, baseXPContract, auto, clientInfo, item.Value, isNachalo: true, null, num, "", userId, userName, calcOtherParamsString, "", num4, num2, exsistPeriod, item.Key, item.Value, -1L, "", 0.0, -1L, OperationTypes.None, transaction);
				}
				break;
			}
			}
			if (recalPartnerBalance && flag && clientInfo != null)
			{
				clientInfo.RecalcMoneyBalance(transaction);
			}
		}
	}
}
