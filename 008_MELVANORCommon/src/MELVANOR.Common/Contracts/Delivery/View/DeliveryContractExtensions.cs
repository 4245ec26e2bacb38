/*
 * Turns contract states and delivery types into Russian display labels for the delivery panel.
 * ToBaseDeliveryViewRepresentation uses the delivery type to choose wording for the waiting,
 * in-progress and finished states, and ToBaseViewRepresentation labels the type itself. Values
 * neither method matches fall back to "Неизвестно".
 */
namespace MELVANOR.Common.Contracts.Delivery.View
{
    /// <summary>
    /// Расширения для вывода на экран представление состояний договоров доставки.
    /// </summary>
    public static class DeliveryContractExtensions
    {
        /// <summary>
        /// Текст представления состояния договора проката для панели доставки
        /// </summary>
        /// <param name="instance">объект-состояние</param>
        /// <param name="deliveryType">тип договора доставки</param>
        /// <returns>текстовое представление состояния</returns>
        public static string ToBaseDeliveryViewRepresentation(this XPContractStates instance, DeliveryContractType deliveryType)
        {
            switch (instance)
            {
                case XPContractStates.None:
                    return "Нет";
                case XPContractStates.InError:
                    return "Ошибка";
                case XPContractStates.Reserved:
                    return "Резерв";
                case XPContractStates.WaitingDelivery:
                    // When the type is neither DeliveryTo nor DeliveryFrom, even a known state is
                    // shown as "Неизвестно".
                    return deliveryType == DeliveryContractType.DeliveryTo ? "Ожидает доставки" :
                           deliveryType == DeliveryContractType.DeliveryFrom ? "Ожидает забора" : "Неизвестно";
                case XPContractStates.ClientRefuse:
                    return "Отказ клиента";
                // These three states share one in-progress label, chosen by delivery direction.
                case XPContractStates.Delivering:
                case XPContractStates.OnPassDelivering:
                case XPContractStates.InWork:
                    return deliveryType == DeliveryContractType.DeliveryTo
                               ? "Доставляется" : deliveryType == DeliveryContractType.DeliveryFrom ? "Забирается" : "Неизвестно";
                case XPContractStates.DeliveryDone:
                    return deliveryType == DeliveryContractType.DeliveryTo ? "Доставка завершена" :
                           deliveryType == DeliveryContractType.DeliveryFrom ? "Забор завершен" : "Неизвестно";
                case XPContractStates.Closed:
                    return "Отменена";
                // Any state not listed above shows "Неизвестно".
                default:
                    return "Неизвестно";
            }
        }

        /// <summary>
        /// Текстовое представление типа договора доставки
        /// </summary>
        /// <param name="instance">Объект-тип договора доставки</param>
        /// <returns>Текстовое представление типа договора доставки</returns>
        public static string ToBaseViewRepresentation(this DeliveryContractType instance)
        {
            switch (instance)
            {
                case DeliveryContractType.DeliveryTo:
                    return "Доставка авто";
                case DeliveryContractType.DeliveryFrom:
                    return "Забор авто";
                // Any other type value shows "Неизвестно".
                default:
                    return "Неизвестно";
            }
        }
    }
}
