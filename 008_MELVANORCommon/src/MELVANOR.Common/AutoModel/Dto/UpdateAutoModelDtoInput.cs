/*
 * Request for updating an auto model: the model data, whether to update only its financial data,
 * and whether to push descriptive or financial data to its autos.
 */
using XL.Base.Exceptions;
using XL.Base.Flags;
using XL.Base.Model;
using XL.Spec.Classes;
using XL.Base.Tarifs;
using Newtonsoft.Json;
using Libs.Bytes;
using XL.Services.Utils;

namespace MELVANOR.Common.AutoModel.Dto
{
    public class UpdateAutoModelDtoInput
    {
        public AutoModelDto ModelData { get; set; }
        public bool UpdateOnlyFinDataInModel { get; set; }
        public bool IsUpdateInfoInAutos { get; set; }
        public bool IsUpdateFinanceInAutos { get; set; }
    }
}
