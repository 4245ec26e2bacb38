/*
 * Describes one imported payment row: accounting date, category code with its category object and
 * subcategory, money direction, payment source, calculation and payment sums, and description.
 * Contract, client and auto links each come as an external code beside an object field.
 */
using System;
using XL.Base.Clients;
using XL.Base.Dogovors;
using XL.Base.PaymentCategories;
using XL.Base.Sources;
using MELVANOR.Common.Auto;
using A2.Libs;
using XL.Base.Money;

namespace MELVANOR.Common.Import
{
    public class ImportPaymentDto : BaseImportDto
    {
        public DateTime AccountDate { get; set; } = DateTime2.MinSystemDate;

        #region Категория

        public string ExternalCategoryCode { get; set; } = "";

        public FinCategory Category { get; set; }

        public string SubCategory { get; set; } = "";

        #endregion

        /// <summary>
        /// Direction has no initializer, so it holds the enum's zero value until it is assigned.
        /// </summary>
        public MoneyDirection Direction { get; set; }

        #region Источник

        public string SourceExternalCode { get; set; } = "";

        /// <summary>
        /// PaymentSource is set to null explicitly; the other object fields in this class are also
        /// null until assigned.
        /// </summary>
        public SourceObject PaymentSource { get; set; } = null;

        #endregion

        public double CalculationSum { get; set; }

        public double PaymentSum { get; set; }

        public string Description { get; set; } = "";

        #region Договор

        public string ContractExternalCode { get; set; } = "";

        public BaseDogovor Contract { get; set; }

        #endregion


        #region Клиент

        public string ClientExternalCode { get; set; } = "";

        public ClientInfo Client { get; set; }

        #endregion

        #region Авто

        public string AutoExternalCode { get; set; } = "";

        public XPAuto Auto { get; set; }

        #endregion
    }
}
