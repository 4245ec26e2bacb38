/*
 * Holds an act's object id, users, times, state, linked act and types as settable members. When
 * the administrative user id or name is unset, it falls back to the ordinary user. The four times
 * start at DateTime2.MinSystemDate until they are assigned.
 */
using System;
using A2.Libs;
using XL.Base.Acts;
using XL.Base.Common.BaseObjects.Import;
using MELVANOR.Common.Contracts.Base;

namespace MELVANOR.Common.Acts
{
    public class XPActJsonInfo
    {
        public long ObjectId;
        public long UserId { get; set; }
        public string UserName { get; set; }
        protected long _administrativeUserId;
        public long AdministrativeUserId
        {
            // Zero or a negative value counts as unset. For example, with UserId 5 and the field
            // at 0, the getter returns 5; after setting 7, it returns 7.
            get { return _administrativeUserId <= 0 ? UserId : _administrativeUserId; }
            set { _administrativeUserId = value; }
        }

        protected string _administrativeUserName = "";
        public string AdministrativeUserName
        {
            // A null or empty value counts as unset and yields UserName. Since the field starts as
            // an empty string, the getter falls back until a non-empty name is set.
            get { return String.IsNullOrEmpty(_administrativeUserName) ? UserName : _administrativeUserName; }
            set { _administrativeUserName = value; }
        }

        public DateTime SelectedTime { get; set; } = DateTime2.MinSystemDate;
        public DateTime StartedTime { get; set; } = DateTime2.MinSystemDate;
        public DateTime FinishedTime { get; set; } = DateTime2.MinSystemDate;
        public DateTime ClientTime { get; set; } = DateTime2.MinSystemDate;
        public ActStates State { get; set; }
        public long LinkedActId { get; set; }

        public XPContractBaseTypes XPContractType { get; set; }

        public ActTypes ActType { get; set; }
    }
}
