/*
 * Turns an operation's CurrentData JSON into a typed object for its type. Open gives OpenedInfo,
 * Close gives XPContractOperationState, and Return or any other type gives null. A null operation,
 * empty data or any deserialization error also yields null, and GetAdditionalObject returns null
 * in every case.
 */
using System;
using XL.Base;
using XL.Base.Operations;
using XL.Base.Common.Utils;
using Newtonsoft.Json;
using MELVANOR.Common.Contracts;
using Newtonsoft.Json.Converters;

namespace MELVANOR.Common.Operations
{
    // фабрика для производства объектов из свойства CurrentData операции
    public class XPOperationsCurrentDataFactory : IOperationCurrentDataFactory
    {
        public object GetCurrentObject(Operation operation)
        {
            object r = null;

            try
            {
                if (operation != null && !string.IsNullOrEmpty(operation.CurrentData))
                {
                    switch (operation.OperationType)
                    {
                        case OperationTypes.Return:
                            break;

                        case OperationTypes.Open:
                            r = JsonConvert.DeserializeObject(operation.CurrentData, typeof(OpenedInfo));
                            break;

                        case OperationTypes.Close:
                            // Close state dates are parsed in "dd.MM.yyyy HH:mm:ss"; text in
                            // another format fails to parse and the catch returns null.
                            String format = "dd.MM.yyyy HH:mm:ss";
                            IsoDateTimeConverter isoDataTimeConvert = new IsoDateTimeConverter() { DateTimeFormat = format };
                            r = JsonConvert.DeserializeObject<XPContractOperationState>(operation.CurrentData, isoDataTimeConvert);
                            break;
                    }
                }
            }
            catch
            {
                r = null;
            }


            return r;
        }

        public object GetAdditionalObject(Operation operation)
        {
            return null;
        }
    }
}
