/*
 * Carries the values needed to save an act as plain settable properties, with no validation or
 * logic. The nullable members can be left unset, while the non-nullable ones, such as Mileage,
 * ResponsibleUserId and ReturnFilialId, default to zero when a caller does not set them.
 */
using System;
using System.Collections.Generic;
using XL.Base.Acts;
using XL.Base.AutoDamages;
using XL.Base.Dictionaries;
using MELVANOR.Common.Contracts.Base;

namespace MELVANOR.Common.Acts
{
    public class SaveActParamsContainer
    {
        public SaveActParamsContainer() {}

        public Int64 ActId { get; set; }
        public ActTypes ActType { get; set; }
        public Int64? ContractId { get; set; }
        public XPContractBaseTypes ContractType { get; set; }
        public Int64? AutoId { get; set; }
        public Int64 Mileage { get; set; }
        public Int64? FuelCount { get; set; }
        public AutoCleanStatus? BodyStatus { get; set; }
        public AutoCleanStatus? SalonStatus { get; set; }
        public AutoCleanStatus? TruncStatus { get; set; }
        public Int64 ResponsibleUserId { get; set; }
        public String ResponsibleUserName { get; set; }
        public DateTime ClientTime { get; set; }
        public Boolean? HasNewDamages { get; set; }
        public Boolean? SetRepairState { get; set; }
        public SimpleEvent ExpectedClientAction { get; set; }
        public Int64 ReturnFilialId { get; set; }
        public ActResultDto ActResult { get; set; }
        /// <summary>
        /// The constructor does not initialise Damages, so it stays null until a caller assigns a
        /// list, and any consumer must allow for that.
        /// </summary>
        public List<DamageInfo> Damages { get; set; }
        public String ClientComment { get; set; }
        /// <summary>
        /// ActSignState is a non-nullable value, so an unset container carries its default member
        /// rather than null.
        /// </summary>
        public ActSignState ActSignState { get; set; }
    }
}
