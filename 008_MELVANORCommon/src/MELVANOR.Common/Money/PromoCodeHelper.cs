/*
 * Applies a promo code on top of an existing discount percent. Both Get methods return the input
 * unchanged for an empty code, look the code up by its string, and check it with ValidatePromoCode
 * using their own target: 1 for the auto discount, 0 for the client discount. They then combine by
 * code type: ConstantlyDiscount adds to the discount, MaxDiscount takes the larger value. Failures
 * raise exceptions carrying user-facing messages.
 */
using System;
using XL.Base.Clients;
using XL.Base.Money.PromoCode;

namespace MELVANOR.Common.Money
{
    public class PromoCodeHelper
    {
        /// <summary>
        /// Auto discount version; requestId selects the date the code was proposed. With auto 10: a
        /// constant code of 15 gives 25, and a max code of 15 gives 15. A max code of 5 returns 10
        /// when applyMaxDiscount is set and throws otherwise.
        /// </summary>
        public static double GetAutoDiscountWithPromocode(string promostring, double autoDiscount, ClientInfo client, long requestId, bool applyMaxDiscount, bool silentTargetError)
        {
            if (string.IsNullOrEmpty(promostring))
            {
                return autoDiscount;
            }

            var promoCodeFactory = new PromoCodeItemFactory();
            var promoCode = promoCodeFactory.GetByCode(promostring, null);
            var result = autoDiscount;
            // Validation returns false only on a target mismatch with silentTargetError set; the
            // discount is then kept as given. Other validation failures throw.
            if (!ValidatePromoCode(promoCode, client, 1, requestId, silentTargetError))
            {
                return autoDiscount;
            }

            switch (promoCode.PromoCodeType)
            {
                case PromoCodeType.ConstantlyDiscount:
                    var totalDiscount = autoDiscount + promoCode.Value;
                    // Totals above 100 are rejected, while exactly 100 passes; 60 plus 50 gives
                    // 110 and throws.
                    if (totalDiscount > 100)
                    {
                        throw new Exception("С промокодом суммарная скидка получается больше 100%");
                    }
                    result = totalDiscount;
                    break;
                case PromoCodeType.MaxDiscount:
                    if (promoCode.Value > autoDiscount)
                    {
                        result = promoCode.Value;
                    }
                    else if (!applyMaxDiscount)
                    {
                        throw new Exception("Скидка по промокоду не больше установленной в 'авто %'");
                    }
                    break;
                // A Rating code has no case here, so for the auto discount it reaches this branch
                // and throws.
                default:
                    throw new Exception(string.Format("Неизвестный тип промокода: {0}", promoCode.PromoCodeType));
            }

            return result;
        }

        /// <summary>
        /// Client discount version: it validates with target 0 and request -1, and a Rating code
        /// leaves the client discount unchanged.
        /// </summary>
        public static double GetClientDiscountWithPromocode(string promostring, double clientDiscount, ClientInfo client, bool applyMaxDiscount, bool silentTargetError)
        {
            if (string.IsNullOrEmpty(promostring))
            {
                return clientDiscount;
            }

            var promoCodeFactory = new PromoCodeItemFactory();
            var promoCode = promoCodeFactory.GetByCode(promostring, null);
            var result = clientDiscount;
            if (!ValidatePromoCode(promoCode, client, 0, -1, silentTargetError))
            {
                return clientDiscount;
            }

            switch (promoCode.PromoCodeType)
            {
                case PromoCodeType.ConstantlyDiscount:
                    var totalDiscount = clientDiscount + promoCode.Value;
                    if (totalDiscount > 100)
                    {
                        throw new Exception("С промокодом суммарная скидка получается больше 100%");
                    }
                    result = totalDiscount;
                    break;
                case PromoCodeType.MaxDiscount:
                    if (promoCode.Value > clientDiscount)
                    {
                        result = promoCode.Value;
                    }
                    else if (!applyMaxDiscount)
                    {
                        throw new Exception("Скидка по промокоду не больше текущей скидки клиента");
                    }
                    break;
                case PromoCodeType.Rating:
                    // у клиента скидка не изменится
                    break;
                default:
                    throw new Exception(string.Format("Неизвестный тип промокода: {0}", promoCode.PromoCodeType));
            }

            return result;
        }

        /// <summary>
        /// Checks run in a fixed order: missing code, target mismatch, missing client, code already
        /// applied by this client, code not active. Only the target check can return false, when
        /// silentTargetError is set; every other failure throws. Target 0 names the client in the
        /// message, and any other target names the order.
        /// </summary>
        public static bool ValidatePromoCode(PromoCodeItem promoCode, ClientInfo client, long target, long requestId, bool silentTargetError = false)
        {
            if (promoCode == null)
            {
                throw new Exception("Промокод введен некорректно");
            }

            if (promoCode.Target != target)
            {
                if (!silentTargetError)
                {
                    throw new Exception("Промокод не подходит для применения к " + (target == 0 ? "клиенту" : "заказу"));
                }
                return false;
            }

            if (client == null)
            {
                throw new Exception("Невозможно расчитать скидку с учетом промокода, так как не передан клиент");
            }

            if (client.PromocodeWasApplied(promoCode.PromoString))
            {
                throw new Exception("Промокод уже был активирован этим клиентом");
            }

            // Activity is checked against the date the client was offered this code for the
            // request.
            var dateSupriseEvent = client.GetPromoCodeProposeDate(promoCode.PromoString, requestId);
            if (!promoCode.IsActive(dateSupriseEvent))
            {
                throw new Exception("У промокода истёк срок действия");
            }

            return true;
        }
    }
}
