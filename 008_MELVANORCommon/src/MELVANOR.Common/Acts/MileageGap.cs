/*
 * Holds two mileage readings with a contract id and an act id for each, plus a gap size; it has no
 * logic of its own.
 */
namespace MELVANOR.Common.Acts
{
    public class MileageGap
    {
        public long Mileage1 { get; set; }
        public long Mileage2 { get; set; }
        public long GapSize { get; set; }
        public long ContractId1 { get; set; }
        public long ContractId2 { get; set; }
        public long ActId1 { get; set; }
        public long ActId2 { get; set; }
    }
}
