/*
 * Carries the values for saving an act that has preparation steps, given as field groups, along
 * with its result and damages. Every member is a plain property, and both lists start as null.
 */
using System;
using System.Collections.Generic;
using XL.Base.Acts;
using XL.Base.AutoDamages;
using BD.Fields;

namespace MELVANOR.Common.Acts
{
    public class SavePrepareActParamsContainer
    {
        public SavePrepareActParamsContainer() {}

        public Int64 ActId { get; set; }
        public Int64 AutoId { get; set; }
        public Int64 ResponsibleUserId { get; set; }
        public String ResponsibleUserName { get; set; }
        public DateTime ClientTime { get; set; }
        public Int64 ReturnFilialId { get; set; }
        public List<FieldGroup> Steps { get; set; }
        public ActResultDto ActResult { get; set; }
        public List<DamageInfo> Damages { get; set; }
    }
}
