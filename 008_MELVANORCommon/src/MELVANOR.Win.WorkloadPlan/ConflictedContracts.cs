/*
 * Wraps a list of contracts, which stays null until a caller assigns it.
 */
using System.Collections.Generic;
using MELVANOR.Common.Contracts.Base;

namespace MELVANOR.Win.WorkloadPlan {

    public class ConflictedContracts {
        public List<BaseXPContract> Contracts { get; set; }

        public ConflictedContracts() { }
    }
}
