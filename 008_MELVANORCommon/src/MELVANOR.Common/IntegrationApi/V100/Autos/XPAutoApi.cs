/*
 * Stores detail damage prices on an auto through the integration API. SetDetailDamagePrices checks
 * the user and the object id, runs Validate, reads the validated "DetailDamagePrices" value as a
 * list, and writes that list to the XPAuto inside a transaction. Validate picks a processor by
 * OperationCode. GetValidationProcessors lists the same code with the XPAutoProcessor type, so the
 * code string must stay identical in both places.
 */
using System;
using System.Collections.Generic;
using XL.Base.Auto;
using XL.Base.Common.CoreLink;
using XL.Base.Common.Transactions;
using XL.Base.WebHelpers.IntegrationApi.JsonRpc;
using XL.Base.WebHelpers.IntegrationApi.JsonRpc.V100.Dto;
using XL.Base.WebHelpers.IntegrationApi.JsonRpc.V100.Dto.Params;
using XL.Validator.Validation;
using MELVANOR.Common.Auto;
using MELVANOR.Common.Auto.Processor;
using Newtonsoft.Json;

namespace MELVANOR.Common.IntegrationApi.V100.Autos
{
	public class XPAutoApi
	{
		public VoidRequestParams SetDetailDamagePrices(ValidateObjectInputParams parameters)
		{
			if (parameters.CurrentUser == null) throw new UnauthorizedAccessException("пользователь не авторизован");
			// The id is checked before validation. A zero or negative ObjectId fails with
			// HaveNoRequiredProperty before any validator runs.
			if (parameters.ObjectId <= 0) throw new InteractionApiException(ErrorCodes.HaveNoRequiredProperty, "код авто должен быть > 0");

			// Validate checks the user again and also requires Vals. An OperationCode other than
			// "XPAutoApi.SetDetailDamagePrices" throws NotImplementedException here instead of
			// returning a summary.
			var vs = Validate(parameters);
			
			if (!vs.TotalOk )
			{
				throw new Exception("Объект не прошёл валидацию");
			}
			
			//если всё ок, то сохраняем данные
			var DetailDamagePrices = vs.Results["DetailDamagePrices"].DeserializeValue<List<DetailDamagePrice>>();

			TransactionHelper.InTransaction(
				(t) =>
				{
					// The auto is loaded with the same transaction t that Update uses, so the read
					// and the save share one transaction.
					var autoInfo = new XPAutoFactory().GetById((long)parameters.ObjectId, t);

					var item = autoInfo as XPAuto;
					item.DetailDamagePrices = DetailDamagePrices;

					// A false result from Update is turned into an exception, so a failed save
					// leaves the lambda by throwing rather than by returning normally.
					if (!item.Update(t) )
					{
						throw new Exception("ошибка сохранения авто");
					}

				});

			return new VoidRequestParams();
		}
		
		/// <summary>
		/// Bad input throws instead of producing a failed summary. This covers a missing user, null
		/// Vals or an unknown code.
		/// </summary>
		public ValidationSummary Validate(ValidateObjectInputParams parameters)
		{
			if (parameters.CurrentUser == null) throw new UnauthorizedAccessException("пользователь не авторизован");
			if (parameters.Vals == null) throw new ArgumentNullException("Vals", "Входные значения полей не заданы");

			switch (parameters.OperationCode)
			{
				case "XPAutoApi.SetDetailDamagePrices": return new XPAutoProcessor().Validate(parameters.OperationCode, parameters.Vals);
				default:
					throw new NotImplementedException("Не найдена реализация для проверки: " + parameters.OperationCode);
			}
		}

		/// <summary>
		/// Возвращает список обработчиков сохранения.
		/// </summary>
		/// <returns> Список кортежей вида: у обработчика, код, название и, тип обработчика.</returns>
		public static List<Tuple<string, string, Type>> GetValidationProcessors()
		{
			// The first string must match a case in Validate's switch. Both strings in the single
			// entry are the same code.
			return new List<Tuple<string, string, Type>>()
			{
				new Tuple<string, string, Type>("XPAutoApi.SetDetailDamagePrices", "XPAutoApi.SetDetailDamagePrices", typeof(XPAutoProcessor)),
			};
		}
	}
}
