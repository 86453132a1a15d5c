/*
 * Public extension entry points that pass restriction checks to one shared
 * DeliveryRestrictionsValidator. The date and sum here are not nullable, so the validator's rule
 * of allowing a missing value never applies through these methods.
 */
using System;
using Brarovo.Common.Services.DeliveryServices.Restrictions;
using Brarovo.Data;
using Brarovo.Framework.Attributes.JetBrains;

namespace Brarovo.Front.DeliveryRestrictions.Restrictions
{
    public static class DeliveryRestrictionsExtentions
    {
        /// <summary>
        /// The validator has no fields, so this one static instance serves every call.
        /// </summary>
        private static readonly DeliveryRestrictionsValidator Validator = new DeliveryRestrictionsValidator();

        /// <summary>
        /// Проверить возможность доставить заказ к заданному времени по данным ограничениям.
        /// </summary>
        /// <param name="restrictions">Ограничения на доставку</param>
        /// <param name="item">Отдельно взятое ограничение</param>
        /// <param name="checkedDate">Дата доставки</param>
        /// <param name="deliveryDurationInMinutes">Длительность доставки</param>
        [NotNull]
        public static CheckConditionResult FitToDate(
            this IDeliveryRestrictions restrictions,
            [CanBeNull] IDeliveryRestrictionItem item,
            DateTime checkedDate,
            long deliveryDurationInMinutes)
        {
            // A null restrictions object makes the validator throw ArgumentNullException, even
            // though this parameter carries no attribute.
            return Validator.FitToDate(restrictions, item, checkedDate, deliveryDurationInMinutes);
        }

        [NotNull]
        public static CheckConditionResult CheckMinSum(
            [NotNull] this IDeliveryRestrictions restrictions,
            [CanBeNull] IDeliveryRestrictionItem item,
            decimal checkedSum,
            bool isCourierDelivery,
            long deliveryDurationInMinutes)
        {
            // When isCourierDelivery is false, the validator allows the order before it reads
            // restrictions.
            return Validator.CheckMinSum(restrictions, item, checkedSum, isCourierDelivery, deliveryDurationInMinutes);
        }
    }
}
