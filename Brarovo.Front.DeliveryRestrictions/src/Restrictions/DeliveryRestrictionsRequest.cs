using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Brarovo.Common.Services.DeliveryServices.Restrictions;
using Brarovo.Data;
using Brarovo.Framework.Attributes.JetBrains;

namespace Brarovo.Front.DeliveryRestrictions.Restrictions
{
    /// <summary>
    /// An order to check against the delivery restrictions: how and where it is delivered, when, and for what sum.
    /// </summary>
    public class DeliveryRestrictionsRequest
    {
        [CanBeNull]
        public IDeliveryRestrictions DeliveryRestrictions { get; set; }

        /// <summary>
        /// Whether the restrictions come by replication, so that missing ones are not replicated yet.
        /// </summary>
        public Boolean IsReplicationConfigured { get; set; }

        public Boolean IsCourierDelivery { get; set; }

        [CanBeNull]
        public AssignationAddress DeliveryAddress { get; set; }

        /// <summary>
        /// The point of the address when it is already known; the geocoder then needs no address.
        /// </summary>
        [CanBeNull]
        public OrderLocation OrderLocation { get; set; }

        public Guid? DeliveryId { get; set; }

        public Guid? OrderId { get; set; }

        public DateTime DeliveryDate { get; set; }

        public decimal? DeliverySum { get; set; }

        public decimal? DiscountSum { get; set; }

        /// <summary>
        /// The products of the order.
        /// </summary>
        [CanBeNull]
        public ICollection<Guid> OrderItems { get; set; }

        public long? OverrideTerminalDeliveryDurationInMinutes { get; set; }

        public long SelfServiceDeliveryDuration { get; set; }

        /// <summary>
        /// A hash of the order's data that the check depends on, the same in every process, so that a check result
        /// can be matched with the request that it was made for.
        /// </summary>
        public int CalculateHash()
        {
            var check = this as DeliveryCheckRestrictionsRequest;
            var data = string.Join("|", new object[]
                {
                    IsReplicationConfigured, IsCourierDelivery, DeliveryAddress?.Raw, DeliveryAddress?.StreetId,
                    DeliveryAddress?.Index, DeliveryAddress?.House, OrderLocation?.Latitude, OrderLocation?.Longitude,
                    DeliveryDate.ToString("O"), DeliverySum, DiscountSum, OverrideTerminalDeliveryDurationInMinutes,
                    SelfServiceDeliveryDuration, check?.DepartmentId, check?.DeliveryTerminalId, check?.DisableCheckRestrictions,
                }
                .Concat((OrderItems ?? new Guid[0]).Cast<object>())
                .Select(value => Convert.ToString(value, CultureInfo.InvariantCulture)));

            unchecked
            {
                var hash = 17;
                foreach (var c in data)
                {
                    hash = hash * 31 + c;
                }
                return hash;
            }
        }
    }
}
