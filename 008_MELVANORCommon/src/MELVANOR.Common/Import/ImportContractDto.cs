/*
 * Carries one imported rental-contract row on top of the shared import fields. For client and
 * auto, the external code from the source sits next to an id and an object field. It also holds
 * the sums, act flags, mileage out and in, the rental period, territories, company, branches,
 * number and a note. Both dates default to DateTime2.MinSystemDate.
 */
using System;
using System.Collections.Generic;
using A2.Libs;
using XL.Base.Clients;
using MELVANOR.Common.Auto;

namespace MELVANOR.Common.Import
{
    public class ImportContractDto : BaseImportDto
    {
        public long PaymentSourceCode { get; set; }

        public string PaymentSourceName { get; set; } = "";

        #region Клиент

        public string ClientExternalCode { get; set; } = "";

        public long ClientId { get; set; }

        public ClientInfo Client { get; set; }

        #endregion

        #region Авто

        public string AutoExternalCode { get; set; } = "";

        public long AutoId { get; set; }

        public XPAuto Auto { get; set; }

        #endregion

        public double RentSum { get; set; }

        public double CalcSum { get; set; }

        public double TarifSum { get; set; }

        public double PaydSum { get; set; }

        public bool OutAct { get; set; }

        public bool InAct { get; set; }

        public long MilleageOut { get; set; }

        public long MilleageIn { get; set; }

        public DateTime DateFrom { get; set; } = DateTime2.MinSystemDate;

        public DateTime DateTo { get; set; } = DateTime2.MinSystemDate;

        public List<string> UsingTerritoryTitles { get; set; } = new List<string>();

        /// <summary>
        /// CompanyId starts at -1, while the other long ids here start at 0.
        /// </summary>
        public long CompanyId { get; set; } = -1L;

        public long FromFilialId { get; set; }

        public long ToFilialId { get; set; }

        /// <summary>
        /// The branch names are kept as text next to the numeric FromFilialId and ToFilialId.
        /// </summary>
        public string OriginalFromFilialName { get; set; } = "";

        public string OriginalToFilialName { get; set; } = "";

        public string StringNumber { get; set; } = "";

        public string Annotation { get; set; } = "";
    }
}
