/*
 * Extension methods for a fine's vehicle link: one loads the vehicle by the fine's stored code,
 * using the given transaction when there is one, and the other copies a vehicle's id, title and
 * owner name onto the fine.
 */
using System.Data;

using XL.Base.Auto;
using XL.Base.VehicleFines;
using XL.Base.Common.Transactions;

namespace MELVANOR.Common.Fines
{
    public static class VehicleFinesExtension
    {
        public static AutoInfo GetVehicle(this VehicleFine instance, IDbTransaction transaction = null)
        {
            if (instance == null)
                return null;
            return TransactionHelper.InTransaction<AutoInfo>(t => new VehicleItemsFactory().GetById(instance.VehicleCode, t), transaction);
        }

        public static void SetVehicle(this VehicleFine instance, AutoInfo vehicle)
        {
            if (instance == null)
                return;
            // A null vehicle stores -1 as the code and empty strings as both names.
            instance.VehicleCode = vehicle?.ItemID ?? -1;
            instance.VehicleName = vehicle?.TitleSt ?? "";
            instance.VehicleOwnerName = vehicle?.CompanyViewNameSt ?? "";
        }

    }
}
