/*
 * Moves a sum between two InnerSourceTypes buckets of one contract inside a database transaction,
 * and describes and cross-checks the matching input form. Execute validates its arguments and
 * loads the contract, its client and ProkatMoneyInfo. It uses GetSourceBeforSum to reject a move
 * that would leave either side negative. It then records one Operation, writes an outgoing payment
 * for the source and an incoming payment for the receiver, and recalculates the contract balance.
 * GetFormFields and ComplexValidation are the ValidationProcessor overrides that limit which
 * source and receiver pairs a form may submit.
 */
using A2.Libs;
using A2.Libs.Services.Tasks;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using XL.Base;
using XL.Base.Calculations;
using XL.Base.Clients;
using XL.Base.Common.CoreLink;
using XL.Base.Common.Exceptions;
using XL.Base.Common.Transactions;
using XL.Base.Contracts;
using XL.Base.Dogovors;
using XL.Base.Filials;
using XL.Base.Modules.DtoFactory;
using XL.Base.Money;
using XL.Base.Operations;
using XL.Base.OperationsExchange;
using XL.Base.PaymentCategories;
using XL.Base.Payments;
using XL.Base.Sources;
using XL.Base.Validation;
using XL.Validator.Validation;
namespace MELVANOR.Common.Contracts.Processor.Money
{
	public class ContractMoneyMove : ValidationProcessor
	{
		/// <summary>
		/// Returns the current balance of one bucket, which Execute uses as the before-value for
		/// its non-negative checks. Raznica is prepayments minus the summed ToPaymentSum of the
		/// calculations to pay, so dues of 300 with prepayments of 100 give -200. Zalog and
		/// Predoplata are read straight from the money info, and DolgPokupatelya or any unlisted
		/// value throws.
		/// </summary>
		private static double GetSourceBeforSum(InnerSourceTypes source, BaseDogovor contract, ClientInfo client, ProkatMoneyInfo moneyInfo, IDbTransaction transaction)
		{
			double result = 0.0;
			switch (source)
			{
			case InnerSourceTypes.LitsSchet:
			{
				long accountId = 0L;
				// Account ID 0 is read unless SplitClientAccountForCompany is exactly the string
				// "1", in which case the contract's CompanyId selects the account.
				if (XL.Base.Money.Config.SplitClientAccountForCompany == "1")
				{
					accountId = contract.CompanyId;
				}
				result = Convert.ToDouble(client.GetClientAccountCurrentBalance(accountId, transaction));
				break;
			}
			case InnerSourceTypes.DolgPokupatelya:
				throw new Exception("источник не поддерживается для данной операции");
			case InnerSourceTypes.Raznica:
				result = (0.0 - moneyInfo.CalculationsToPayment.Sum((CalculationInfo x) => x.ToPaymentSum)) + moneyInfo.ContractPrePaymentsSum;
				break;
			case InnerSourceTypes.Zalog:
				result = moneyInfo.AviableDepositSum;
				break;
			case InnerSourceTypes.Predoplata:
				result = moneyInfo.ContractPrePaymentsSum;
				break;
			default:
				throw new Exception("источник не поддерживается для данной операции");
			}
			return result;
		}

		/// <summary>
		/// Preconditions are checked before any database work, so a sum of 0 or -5 throws at once.
		/// The body runs through TransactionHelper.InTransaction with the caller's transaction,
		/// which may be null.
		/// </summary>
		public static void Execute(long userId, string userName, long filialId, long contractId, InnerSourceTypes fromSource, InnerSourceTypes toSource, double sum, IDbTransaction transaction = null)
		{
			if (fromSource == InnerSourceTypes.None)
			{
				throw new Exception("не указан источник списания");
			}
			if (toSource == InnerSourceTypes.None)
			{
				throw new Exception("не указан источник зачисления");
			}
			if (sum <= 0.0)
			{
				throw new Exception("сумма операции должна быть больше 0");
			}
			TransactionHelper.InTransaction(delegate(IDbTransaction t)
			{
				BaseDogovor baseDogovor = new ContractItemsFactory().GetById(contractId, t) ?? throw new Exception("не удалось выбрать договор по указанному ID");
				MoneyDirection moneyDirection = MoneyDirection.None;
				moneyDirection = MoneyDirection.InnerSourceMoveOut;
				ClientInfo clientInfo = baseDogovor.GetClient(t);
				ProkatMoneyInfo prokatMoneyInfo = (ProkatMoneyInfo)baseDogovor.GetMoneyInfo(t);
				// The source may end at zero but not below it: with a Zalog balance of 500, moving
				// 500 passes, while moving 700 gives -200 and throws.
				if (GetSourceBeforSum(fromSource, baseDogovor, clientInfo, prokatMoneyInfo, t) - sum < 0.0)
				{
					throw new Exception("баланс источника после совершения операции не может быть отрицательным");
				}
				// Because sum is added here, this only fails when the receiver already stands
				// below -sum; for example, a balance of -800 receiving 300 fails.
				if (GetSourceBeforSum(toSource, baseDogovor, clientInfo, prokatMoneyInfo, t) + sum < 0.0)
				{
					throw new Exception("баланс приемника после совершения операции не может быть отрицательным");
				}
				string filialName = XL.Base.Filials.Config.FilialsBuffer[filialId].Title;
				// One Operation of type PereOceniMato is created first for the absolute sum, and
				// every payment written below passes operation.Id so that both legs are tied to
				// it.
				Operation operation = new OperationItemsFactory().AddOperation(userId, userName, DateTime.Now, moneyDirection, SourcesManager.InnerSource, OperationTypes.PereOceniMato, filialId, filialName, baseDogovor.CompanyId, userId, baseDogovor.ItemID, baseDogovor.ItemID, baseDogovor.StringNumber, baseDogovor.FamilyCode, baseDogovor.ContractTypeName, clientInfo, Math.Abs(sum), "Перемещение средств по договору " + baseDogovor.StringNumber, "", 0, "", "", -1L, async: false, null, syncAutomatically: false, "", t);
				PayTask payTask = null;
				// userTypes is fetched once and reused by the Zalog legs and the LitsSchet
				// receiver leg, while the Predoplata leg fetches it again and the LitsSchet source
				// leg passes null.
				List<ContractUserTypeInfo> userTypes = baseDogovor?.GetUserTypes(t);
				// Writes the outgoing leg. GetSourceBeforSum has already thrown for every source
				// outside these four cases.
				switch (fromSource)
				{
				case InnerSourceTypes.Zalog:
					payTask = new PaymentItemsFactory().AddPayment(MoneyDirection.OutgoingDogovor, "", baseDogovor, null, clientInfo, DateTime.Now, userTypes, PaysStandartCategories.DogovorDeposit, "", userId, userName, "Списание с депозита", Math.Abs(sum), 1L, "", SourcesManager.InnerSource, operation.FilialId, baseDogovor.CompanyId, isReadOnly: false, null, async: false, operation.Id, 0L, t);
					break;
				case InnerSourceTypes.Raznica:
				{
					// Raznica settles open calculations instead of writing one payment of sum. It
					// needs the latest UnloadAndLoad OperationsExchangeItem of the contract's
					// filial to stamp on each payment.
					OperationsExchangeItem lastOperationsExchangeItem = new OperationsExchangeItemsFactory().GetLastOperationsExchangeItem(baseDogovor.FilialId, OperationsExchangeTypes.UnloadAndLoad, t as SqlTransaction);
					if (lastOperationsExchangeItem == null)
					{
						throw new Exception("ошибка инициализации операционной смены");
					}
					// A prepayment balance above zero blocks this branch, so Predoplata has to be
					// moved out first in a separate call.
					if (prokatMoneyInfo.ContractPrePaymentsSum > 0.0)
					{
						throw new Exception("баланс договора включает неразнесенную сумму ПРЕДОПЛАТЫ. вам необходимо предварительно переместить сумму предоплаты, а затем оставшийся баланс договора");
					}
					List<CalculationInfo> paidCalculations = new List<CalculationInfo>();
					// Each calculation with a non-zero ToPaymentSum gets a payment for the
					// absolute value of its own ToPaymentSum, so the sum argument plays no part in
					// these amounts. A calculation whose payment comes back null is skipped and is
					// not recalculated.
					foreach (CalculationInfo toPaymentCa in prokatMoneyInfo.CalculationsToPayment)
					{
						if (toPaymentCa.ToPaymentSum != 0.0)
						{
							payTask = new PaymentItemsFactory().CreatePaymentFromCalculation(clientInfo, toPaymentCa, DateTime.Now, operation.FilialId, 101L, -1L, "", 0.0, t);
							if (payTask != null)
							{
								payTask.PaymentOperationId = operation.Id;
								payTask.OperationsExchangeId = lastOperationsExchangeItem.Id;
								payTask.SetPaymentSum(101L, Math.Abs(toPaymentCa.ToPaymentSum), -1L, "", 0.0);
								payTask.OwnerId = userId;
								payTask.OwnerTitle = userName;
								payTask.CalculationId = toPaymentCa.Id;
								// A false result throws and stops the move before the receiver leg
								// and the balance recalculation.
								if (!payTask.UpdateTask(t as SqlTransaction))
								{
									throw new Exception("ошибка обновления платежа");
								}
								paidCalculations.Add(toPaymentCa);
							}
						}
					}
					if (paidCalculations.Count > 0)
					{
						new CalculationItemsFactory().RecalcCalculations(paidCalculations.Select((CalculationInfo x) => x.Id).ToList(), t);
					}
					break;
				}
				case InnerSourceTypes.Predoplata:
					payTask = new PaymentItemsFactory().AddPayment(MoneyDirection.OutgoingDogovor, "", baseDogovor, null, clientInfo, DateTime.Now, baseDogovor?.GetUserTypes(t), PaysStandartCategories.ContractPrepayment, "", userId, userName, "Предоплата по договору", Math.Abs(sum), 1L, "", SourcesManager.InnerSource, baseDogovor.FilialId, baseDogovor.CompanyId, isReadOnly: false, null, async: false, operation.Id, 0L, t);
					break;
				case InnerSourceTypes.LitsSchet:
					payTask = new PaymentItemsFactory().AddPayment(MoneyDirection.OutgoingDogovor, "", null, null, clientInfo, DateTime.Now, null, XL.Base.PaymentCategories.Config.PaysCategoryClientsDeposit, "", userId, userName, "Списание с лицевого счета", Math.Abs(sum), 1L, "", SourcesManager.InnerSource, baseDogovor.FilialId, baseDogovor.CompanyId, isReadOnly: false, null, async: false, operation.Id, 0L, t);
					break;
				}
				// Writes the incoming leg. Only LitsSchet and Zalog receivers have cases here,
				// which matches the pairs ComplexValidation accepts.
				switch (toSource)
				{
				case InnerSourceTypes.LitsSchet:
					payTask = new PaymentItemsFactory().AddPayment(MoneyDirection.OnpaymentDogovor, "", null, null, clientInfo, DateTime.Now, userTypes, XL.Base.PaymentCategories.Config.PaysCategoryClientsDeposit, "", userId, userName, "Зачисление на лицевой счет", Math.Abs(sum), 1L, "", SourcesManager.InnerSource, baseDogovor.FilialId, baseDogovor.CompanyId, isReadOnly: false, null, async: false, operation.Id, 0L, t);
					break;
				case InnerSourceTypes.Zalog:
					payTask = new PaymentItemsFactory().AddPayment(MoneyDirection.OnpaymentDogovor, "", baseDogovor, null, clientInfo, DateTime.Now, userTypes, PaysStandartCategories.DogovorDeposit, "", userId, userName, "Зачисление на депозит", Math.Abs(sum), 1L, "", SourcesManager.InnerSource, baseDogovor.FilialId, baseDogovor.CompanyId, isReadOnly: false, null, async: false, operation.Id, 0L, t);
					break;
				}
				baseDogovor.RecalcCurrentBalance(t);
			}, transaction);
		}

		/// <summary>
		/// Declares the form fields: both sources validated as InnerSourceTypes enum values, the
		/// moved sum and both after-balances as doubles, and the filial code as a long.
		/// ComplexValidation looks fields up by these FieldCode keys.
		/// </summary>
		public override List<FieldValidResult> GetFormFields(string functionName)
		{
			return new List<FieldValidResult>
			{
				new FieldValidResult
				{
					FieldCode = "_fromSource",
					FieldType = FieldType.String,
					FieldTitle = "Источник списания",
					ValidationValueType = ValidationValueType.String,
					Validator = DtoUtils.ValidateEnum<InnerSourceTypes>
				},
				new FieldValidResult
				{
					FieldCode = "_toSource",
					FieldType = FieldType.String,
					FieldTitle = "Приемник списания",
					ValidationValueType = ValidationValueType.String,
					Validator = DtoUtils.ValidateEnum<InnerSourceTypes>
				},
				new FieldValidResult
				{
					FieldCode = "CurrentSum",
					FieldType = FieldType.String,
					FieldTitle = "Сумма перемещения",
					ValidationValueType = ValidationValueType.Double
				},
				new FieldValidResult
				{
					FieldCode = "_fromAfterSum",
					FieldType = FieldType.String,
					FieldTitle = "Баланс источника",
					ValidationValueType = ValidationValueType.Double
				},
				new FieldValidResult
				{
					FieldCode = "_toAfterSum",
					FieldType = FieldType.String,
					FieldTitle = "Баланс приемника",
					ValidationValueType = ValidationValueType.Double
				},
				new FieldValidResult
				{
					FieldCode = "CurrentFilial",
					FieldType = FieldType.String,
					FieldTitle = "Код филиала",
					ValidationValueType = ValidationValueType.Long
				}
			};
		}

		/// <summary>
		/// Checks the pair only when both source fields already passed their own enum validation,
		/// and marks only the receiver field invalid. Together the two rules leave just LitsSchet
		/// to Zalog, or any source other than LitsSchet to LitsSchet. LitsSchet to LitsSchet fails
		/// the first rule, and Zalog to Predoplata fails the second.
		/// </summary>
		public override void ComplexValidation(string functionName, Dictionary<string, FieldValidResult> fields)
		{
			FieldValidResult fromSourceField = fields["_fromSource"];
			FieldValidResult toSourceField = fields["_toSource"];
			if (fromSourceField.State == FieldValidStates.IsValid && toSourceField.State == FieldValidStates.IsValid)
			{
				DtoUtils.TryParseEnum<InnerSourceTypes>(fromSourceField.IntValue.Value, out var fromSource);
				DtoUtils.TryParseEnum<InnerSourceTypes>(toSourceField.IntValue.Value, out var toSource);
				if (fromSource == InnerSourceTypes.LitsSchet && toSource != InnerSourceTypes.Zalog)
				{
					toSourceField.State = FieldValidStates.IsNotValid;
					toSourceField.ErrorDesription = "Перемещение с лицевого счета возможно только на залог по договору.";
				}
				if (fromSource != InnerSourceTypes.LitsSchet && toSource != InnerSourceTypes.LitsSchet)
				{
					toSourceField.State = FieldValidStates.IsNotValid;
					toSourceField.ErrorDesription = "Перемещение на залог по договору невозможно.";
				}
			}
		}
	}
}
