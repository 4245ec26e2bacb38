/*
 * Automatic SMS sending; this class adds only a public parameterless constructor to
 * XL.Base.Smses.Tasks.SmsesAutoProcessor and otherwise behaves as that base.
 */
using XL.Base;
using XL.Base.Clients;
using XL.Base.Common;
using XL.Base.Common.Utils;
using XL.Base.IoT;
using XL.Base.IoT.Trackers;
using XL.Base.Rent.Places.Terminals;
using XL.Base.Smses;
using XL.Base.Smses.Tasks;
using MELVANOR.Common.Contracts;

namespace MELVANOR.Common.Smses
{
    // Авторассылка смс сообщений
    public class SmsesAutoProcessor : XL.Base.Smses.Tasks.SmsesAutoProcessor
    {
        public SmsesAutoProcessor()
        {
   
        }
    }

}
