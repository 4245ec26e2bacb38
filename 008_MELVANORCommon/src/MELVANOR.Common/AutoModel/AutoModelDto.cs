/*
 * Two plain data carriers for a car model: AutoModelDtoShort holds the scalar fields, and
 * AutoModelDto extends it with tariff objects, images, flags and additional-service templates.
 * Nothing here computes or validates anything; the classes only hold values. Strings start empty,
 * Id starts at -1 and the two cut-off dates start at DateTime2.MinSystemDate, so a fresh instance
 * has no null strings. The list and object properties stay null until assigned.
 */
using A2.Libs;
using Common.Utilities;
using Newtonsoft.Json;
using XL.Base.Common.CoreLink;
using XL.Base.Services;
using MELVANOR.Common.AdditionalServices;
using MELVANOR.Common.Configs;
using MELVANOR.Common.Department;
using MELVANOR.Common.Tarifs;
using System;
using System.Collections.Generic;
using XL.Spec.Classes;
using XL.Base.Flags;
using XL.Images.Dom;
using MELVANOR.Common.Auto;
using XL.Base.AddServices;

namespace MELVANOR.Common.AutoModel
{
    public class AutoModelDto : AutoModelDtoShort
    {
        /// <summary>
        /// Full tariff objects, while the short form carries only TarifIds; nothing in these
        /// classes keeps the two in step.
        /// </summary>
        public List<TarifDto> Tarifs { get; set; }

        public XImagesContainer Images { get; set; }

        public List<FlagInfo> Flags { get; set; }
        public List<ServicePriceItemTemplate> AdditionalServices { get; set; }

        public AutoModelDto()
        {
        }
    }

    public class AutoModelDtoShort
    {

        public long Id { get; set; } = -1;

        public string Title { get; set; } = "";

        public string AutoClassCode { get; set; } = "";
        public string AutoMethodOfUse { get; set; } = "";

        public string AutoBodyWashCode { get; set; } = "";

        public string AutoSalonWashCode { get; set; } = "";

        public string ExternalCode { get; set; } = "";

        public ModificationInfo ModInfo { get; set; }

        public long FranchiseFull { get; set; }

        public long FranchiseLite { get; set; }

        public decimal FranchiseZero { get; set; }

        public List<long> TarifIds { get; set; }

        /// <summary>
        /// Коэффициент залога
        /// </summary>
        public long Deposit { get; set; }

        /// <summary>
        /// Базовая цена на машину
        /// </summary>
        public long DefaultPrice { get; set; }

        public bool IsNullDeposit { get; set; }

        public long MileageLimit { get; set; }
        public long MileageLimitOver { get; set; }
        public long MileageLimitOver2 { get; set; }
        public decimal ExcessMileageCost { get; set; }
        public decimal MilleageLimitOverPrice { get; set; }
        public decimal MilleageLimitOverPrice2 { get; set; }
        public decimal Discount { get; set; }
        public decimal DefaultPriceWithDiscountSt { get; set; }
        public bool DiscountApplyOnlyRentToday { get; set; }
        public decimal UnlimitCost { get; set; }

        /// <summary>
        /// A plain flag here; unlike AutoModel.IsActive, setting it does not change any AutoState.
        /// </summary>
        public bool IsActive { get; set; }

        public PrimaryAutoInfo PrimaryInfo { get; set; }
        
        /// <summary>
        /// Both cut-off dates default to DateTime2.MinSystemDate rather than DateTime.MinValue, the
        /// same sentinel UpdateEmptyRowsTask compares dates against.
        /// </summary>
        public DateTime CurrentCalculatedBonusPercentBeforeDate { get; set; } = DateTime2.MinSystemDate;
        public DateTime TarifDiscountBeforeDate { get; set; } = DateTime2.MinSystemDate;
        public decimal CurrentCalculatedBonusPercent { get; set; }
        public decimal CurrentCost { get; set; }

        public AutoModelDtoShort()
        {
            
        }
    }
}
