/*
 * Records one operation on a contract: its period, the state before the operation, the sum, the
 * user who performed it and the added services. It is saved through Json and read back with
 * RestoreObject.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using XL.Base.Dogovors;
using XL.Base.Utils;

namespace MELVANOR.Common.Contracts
{
    public class XPContractOperationState
    {
        public string Id = "";
        public DateTime DogovorTimeFrom = A2.Libs.DateTime2.MinSystemDate;
        public DateTime DogovorTimeTo = A2.Libs.DateTime2.MinSystemDate;

        /// <summary>
        /// Has no JsonIgnore, so the computed text is written to the saved JSON but rebuilt from
        /// the dates after loading.
        /// </summary>
        public string PeriodLengthString => CommonTools.GetTimeIntervalString(DogovorTimeTo - DogovorTimeFrom, false, true, true);

        public DogovorState PreviousState;
        public double Summ;
        public string UserName = "";
        public long UserId;
        public List<XL.Base.AddServices.ServicePriceItem> AddServices = new List<XL.Base.AddServices.ServicePriceItem>();

        [JsonIgnore]
        public string Json => JsonConvert.SerializeObject(this, XL.Base.Config.JsonDateFormatSettings);

        public static XPContractOperationState RestoreObject(string json)
        {
            // Returns null for empty input and for any deserialization exception, so callers must
            // check the result for null.
            XPContractOperationState result = null;
            if (!string.IsNullOrEmpty(json))
                try
                {
                    result = JsonConvert.DeserializeObject(json, typeof(XPContractOperationState), XL.Base.Config.JsonDateFormatSettings) as XPContractOperationState;
                }
                catch
                {
                    result = null;
                }
            return result;
        }
    }
}
