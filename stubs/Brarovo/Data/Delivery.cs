// Stand-in for the front's delivery data (Brarovo.Data): check results, responses, addresses, and the
// requests and answers of the delivery servers.
using System;
using System.Collections.Generic;
using System.Linq;
using Brarovo.Common.Services.DeliveryServices.Restrictions;

namespace Brarovo.Data
{
    public enum HousesRangeType
    {
        ALL,
        EVEN,
        ODD,
        SPECIFIC_NUMBERS,
    }

    public sealed class OrderLocation
    {
        public OrderLocation(double latitude, double longitude)
        {
            Latitude = latitude;
            Longitude = longitude;
        }

        public double Latitude { get; }
        public double Longitude { get; }
    }

    /// <summary>
    /// The outcome of a delivery check: allowed, perhaps with a warning and the terminal chosen, or refused
    /// with the reason.
    /// </summary>
    public sealed class CheckConditionResult
    {
        private CheckConditionResult(bool allow, string error, string warning, long deliveryDurationInMinutes,
            Guid? deliveryTerminalId = null, Guid? addressId = null, OrderLocation location = null)
        {
            Allow = allow;
            Error = error;
            Warning = warning;
            DeliveryDurationInMinutes = deliveryDurationInMinutes;
            DeliveryTerminalId = deliveryTerminalId;
            AddressId = addressId;
            Location = location;
        }

        public bool Allow { get; }
        public string Error { get; }
        public string Warning { get; }
        public long DeliveryDurationInMinutes { get; }
        public Guid? DeliveryTerminalId { get; }
        public Guid? AddressId { get; }
        public OrderLocation Location { get; set; }
        public int DeliveryRestrictionsRequestHash { get; set; }

        public static CheckConditionResult CreateAllow() => new CheckConditionResult(true, null, null, 0);

        public static CheckConditionResult CreateAllow(long deliveryDurationInMinutes, string warning = null) =>
            new CheckConditionResult(true, null, warning, deliveryDurationInMinutes);

        public static CheckConditionResult CreateAllow(IDeliveryRestrictionItem item, long deliveryDurationInMinutes) =>
            new CheckConditionResult(true, null, null, deliveryDurationInMinutes, item.DeliveryTerminalId);

        public static CheckConditionResult CreateAllow(Guid? deliveryTerminalId, long deliveryDurationInMinutes,
            Guid? addressId, OrderLocation location) =>
            new CheckConditionResult(true, null, null, deliveryDurationInMinutes, deliveryTerminalId, addressId, location);

        public static CheckConditionResult Reject(string error, long deliveryDurationInMinutes, Guid? addressId = null,
            OrderLocation location = null) =>
            new CheckConditionResult(false, error, null, deliveryDurationInMinutes, null, addressId, location);
    }

    public sealed class AllowedItemWithDuration
    {
        public AllowedItemWithDuration(Guid? deliveryTerminalId, Guid? departmentId, long deliveryDurationInMinutes, int priority)
        {
            DeliveryTerminalId = deliveryTerminalId;
            DepartmentId = departmentId;
            DeliveryDurationInMinutes = deliveryDurationInMinutes;
            Priority = priority;
        }

        public Guid? DeliveryTerminalId { get; }
        public Guid? DepartmentId { get; }
        public long DeliveryDurationInMinutes { get; }
        public int Priority { get; }
    }

    public sealed class DeliveryRestrictionsResponse
    {
        private DeliveryRestrictionsResponse(IEnumerable<AllowedItemWithDuration> allowedItems, string rejectReason,
            OrderLocation orderLocation)
        {
            AllowedItems = allowedItems.ToList();
            RejectReason = rejectReason;
            OrderLocation = orderLocation;
        }

        public IReadOnlyList<AllowedItemWithDuration> AllowedItems { get; }
        public string RejectReason { get; }
        public OrderLocation OrderLocation { get; }

        public static DeliveryRestrictionsResponse Allow(IEnumerable<AllowedItemWithDuration> allowedItems,
            OrderLocation orderLocation, Guid? addressId = null) =>
            new DeliveryRestrictionsResponse(allowedItems, null, orderLocation);

        public static DeliveryRestrictionsResponse Reject(string rejectReason, Guid? addressId = null,
            OrderLocation orderLocation = null) =>
            new DeliveryRestrictionsResponse(Enumerable.Empty<AllowedItemWithDuration>(), rejectReason, orderLocation);
    }

    /// <summary>
    /// A delivery address: the raw text that the geocoder reads, and the street, index and house that zones defined
    /// by hand are matched with.
    /// </summary>
    public sealed class AssignationAddress
    {
        public string Raw { get; set; }
        public Guid? StreetId { get; set; }
        public string Index { get; set; }
        public string House { get; set; }

        public override string ToString() => Raw;
    }

    public sealed class AssignationRequest
    {
        public AssignationRequest(bool isCourierDelivery, string deliveryDate, decimal? deliverySum, decimal? discountSum,
            bool forVerifying, AssignationAddress address, ICollection<Guid> orderItems, Guid? selectedDeliveryTerminalId)
        {
            ForVerifying = forVerifying;
            Address = address;
            SelectedDeliveryTerminalId = selectedDeliveryTerminalId;
        }

        /// <summary>Only checks that the selected terminal may deliver the order.</summary>
        public bool ForVerifying { get; }
        public AssignationAddress Address { get; }
        public Guid? SelectedDeliveryTerminalId { get; }
    }

    public sealed class AssignationResponse
    {
        public AssignationResponse(bool success, string message, int workTimeSuspensionDuration, Guid? courierId,
            string error, decimal? addressFoundLatitude, decimal? addressFoundLongitude)
        {
            IsAllowed = success;
            RejectCause = message;
            Latitude = addressFoundLatitude;
            Longitude = addressFoundLongitude;
        }

        public bool IsAllowed { get; set; }
        public string RejectCause { get; set; }
        public decimal? Latitude { get; }
        public decimal? Longitude { get; }
        public Guid? DeliveryTerminalId { get; set; }
        public long DeliveryDurationInMinutes { get; set; }
        public Guid? AddressId { get; set; }
    }

    public sealed class DeliveryZonePoint
    {
        public DeliveryZonePoint(decimal latitude, decimal longitude)
        {
            Latitude = latitude;
            Longitude = longitude;
        }

        public decimal Latitude { get; }
        public decimal Longitude { get; }
    }

    /// <summary>
    /// The geocode server's answer: the point of the address and the names of the zones drawn around it.
    /// </summary>
    public sealed class DeliveryGeocodeResponse
    {
        public bool Error { get; set; }
        public bool AddressNotFoundError { get; set; }
        public ICollection<string> Zones { get; set; } = new List<string>();
        public decimal? Latitude { get; set; }
        public decimal? Longitude { get; set; }
    }

    public interface IDeliveryExternalAssignationService
    {
        bool IsEnabled();

        AssignationResponse AssignDeliveryToTerminal(AssignationRequest request);
    }

    public interface IDeliveryOrderGeocodeService
    {
        DeliveryGeocodeResponse FindDeliveryZones(string address, DeliveryZonePoint point, Guid? deliveryId = null,
            Guid? orderId = null);
    }
}
