/*
 * Wraps an item as an XPAuto whose IsActive is true in any state but Archive; setting it true
 * stores Accepted_Emp, and setting it false stores Archive.
 */
using Atis.Aquilon2.Core;
using MELVANOR.Common.Auto;

namespace MELVANOR.Common.AutoModel
{
    public class AutoModel : XPAuto
    {
        public AutoModel(Item item) : base(item)
        {

        }

        public bool IsActive
        {
            get { return AutoState != AutoStates.Archive; }
            set { AutoState = value ? AutoStates.Accepted_Emp : AutoStates.Archive; }
        }
    }
}
