/*
 * Describes one imported fine row: its unique id, sum, fine and upload dates, user name,
 * description and paid flag. Contract, client and auto each have an external code beside an object
 * field, and the object fields start null.
 */
using System;
using A2.Libs;
using XL.Base.Clients;
using XL.Base.Dogovors;
using MELVANOR.Common.Auto;

namespace MELVANOR.Common.Import
{
    public class ImportFineDto : BaseImportDto
    {
        public string UniqueFineId { get; set; } = "";

        /// <summary>
        /// Sum is an int here, while the contract, payment and repair import records use double
        /// sums.
        /// </summary>
        public int Sum { get; set; } = 0;
        
        public DateTime FineDate { get; set; } = DateTime2.MinSystemDate;
        public DateTime UploadDate { get; set; } = DateTime2.MinSystemDate;

        public string UserFio { get; set; } = "";

        public string Description { get; set; } = "";

        public bool IsPayd { get; set; }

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
