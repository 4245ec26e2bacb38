/*
 * Extension methods that turn contract base types and contract service types into Russian display
 * labels.
 */
namespace MELVANOR.Common.Contracts.Base.View
{
    public static class BaseXPContractExtensions
    {
        public static string ToBaseViewRentRepresentation(this XPContractBaseTypes instance)
        {
            switch (instance)
            {
                case XPContractBaseTypes.Delivery: return "Доставка";
                case XPContractBaseTypes.Repairment: return "Ремонт";
                case XPContractBaseTypes.Regular: return "Аренда";
                case XPContractBaseTypes.VehicleMovement: return "Перемещение";
                // Unlisted contract types show a generic "unknown type" label rather than failing.
                default:
                    return "Неизвестный тип";
            }
        }

        public static string ToBaseViewRentRepresentation(this ContractServiceTypes instance)
        {
            switch (instance)
            {
                case ContractServiceTypes.AllServices: return "Все услуги";
                case ContractServiceTypes.AddServices: return "Дополнительные услуги";
                case ContractServiceTypes.DefaultServices: return "Аренда";
                case ContractServiceTypes.Deposit: return "Залог";
                case ContractServiceTypes.VehicleFines: return "Штрафы";
                case ContractServiceTypes.Other: return "Прочее";
                // Unlisted service types show an empty string, unlike the contract-type method
                // above.
                default:
                    return "";
            }
        }
    }
}
