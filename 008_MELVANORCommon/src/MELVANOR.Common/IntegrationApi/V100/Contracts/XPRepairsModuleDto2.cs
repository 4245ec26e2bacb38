using System;
using XL.Base;
using XL.Base.WebHelpers.IntegrationApi.JsonRpc.V100.Dto;

namespace MELVANOR.Common.IntegrationApi.V100.Contracts
{
	/// <summary>
	/// Ремонт. 
	/// using XL.Base.WebHelpers.IntegrationApi.JsonRpc.V100
	/// </summary>
	public class XPRepairsModuleDto2 : BaseXPContractModuleDto
	{
		public XPRepairsModuleDto2()
		{

		}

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
		/// Описание необходимых запчастей
		/// </summary>
		public string CarPartsDescription { get; set; }

		/// <summary>
		/// Сумма на запхасти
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

		public override string AutoComplitString
		{
			get
			{
				return StringNumber + ", " + DateTimeFrom.ToString(XL.Base.Config.DefaultDateFormat) + "-" + DateTimeTo.ToString(XL.Base.Config.DefaultDateFormat) + ", " + StateString;
			}
		}
	}
}
