/*
 * Holds the title, code and price of damage to one vehicle part as a JsonObject. It always reports
 * itself valid, complete and non-empty with an Ok warning state, and it passes no data through
 * field groups.
 */
using System.Data.SqlClient;
using BD.Fields;
using XL.Base.Common.Utils.TaskManagment;

namespace MELVANOR.Common.Auto
{
	public class DetailDamagePrice : JsonObject
	{
		public string Title { get; set; }

		public string Code { get; set; }
		public long Price { get; set; }

		public override void Clear()
		{
			Title = null;
			Code = null;
			Price = 0;
		}

		public override BD.Fields.ObjectWarningState WarningState => BD.Fields.ObjectWarningState.Ok;
		public override string ClassDescription => "Стоимость повреждения детали авто";
		/// <summary>
		/// After Clear, Title and Code are null, so they appear empty in this summary and the price
		/// shows as 0.
		/// </summary>
		public override string ShortValue => $"{Title}, {Code}, {Price}";

		public override bool IsEmpty => false;

		public override bool IsValid => true;


		public override bool IsFullyCompleted => true;



		public override void SetFieldsValues(FieldGroup group)
		{
		}

		public override FieldGroup GetFieldsValues()
		{
			return null;
		}
	}
}
