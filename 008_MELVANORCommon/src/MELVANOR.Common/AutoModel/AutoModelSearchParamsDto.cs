/*
 * Holds the keys for looking up an auto model: a numeric Id and an external string identifier.
 */
using System;
using XL.Base.Utils;
using XL.Base.Model;
using XL.Base.VisualSettings;
using XL.Base.Exceptions;
using XL.Services.Settings;
using XL.Base;
namespace MELVANOR.Common.AutoModel
{
    public class AutoModelSearchParamsDto
    {
        public Int64 Id { get; set; }
        public string ExternalId { get; set; }
    }
}
