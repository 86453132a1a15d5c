using System;
using System.Collections.Generic;
using System.Linq;
using Brarovo.Common.Services.DeliveryServices.Restrictions;
using Brarovo.Framework.Attributes.JetBrains;

namespace Brarovo.Front.DeliveryRestrictions.Restrictions
{
    /// <summary>
    /// Adds to the base request the department, the optional terminal and flags that are used for
    /// the check.
    /// </summary>
    public class DeliveryCheckRestrictionsRequest : DeliveryRestrictionsRequest
    {
        /// <summary>
        /// Звонок в КЦ?
        /// </summary>
        public Boolean IsCallCenter { get; set; }

        /// <summary>
        /// Id заведения, в котором сформирован заказ
        /// </summary>
        public Guid DepartmentId { get; set; }

        /// <summary>
        /// Id терминала доставки
        /// </summary>
        public Guid? DeliveryTerminalId { get; set; }

        /// <summary>
        /// Флаг для отключения проверок(проверки добавления, ограничений в режиме реального времени по расписанию), нужны в режиме реального времени
        /// </summary>
        public Boolean DisableCheckRestrictions { get; set; }

        /// <summary>
        /// Keeps only items that belong to this request's department and terminal. The result is
        /// lazy and is evaluated on each enumeration.
        /// </summary>
        public IEnumerable<IDeliveryRestrictionItem> Restrict([NotNull] IEnumerable<IDeliveryRestrictionItem> items)
        {
            return items.Where(i => i.Restrict(DepartmentId, DeliveryTerminalId));
        }
    }

    public static class DeliveryRestrictionItemExtentions
    {

        /// <summary>
        /// Ограничивает item своим объектом(ом)
        /// </summary>
        public static Boolean Restrict(
            this IDeliveryRestrictionItem item,
            Guid departmentId,
            Guid? deliveryTerminalId)
        {
            if (item == null)
                throw new ArgumentNullException(nameof(item));

            if (!deliveryTerminalId.HasValue)
            {
                return item.DepartmentId.GetValueOrDefault().Equals(departmentId);
            }
            if (item.DepartmentId.GetValueOrDefault() == departmentId)
            {
                if (item.DeliveryTerminalId.HasValue)
                {
                    return item.DeliveryTerminalId.Value.Equals(deliveryTerminalId);
                }
                return true;
            }
            return false;
        }
    }
}
