// Stand-in for the front's delivery restriction settings (Brarovo.Common.Services.DeliveryServices.*): the
// interfaces that the checks read and one plain data class for each, filled in by the caller.
using System;
using System.Collections.Generic;
using Brarovo.Data;

namespace Brarovo.Common.Services.DeliveryServices.Restrictions
{
    public enum DeliveryRestrictionsMode
    {
        DO_NOT_USE,
        MANUALLY_DEFINED,
        DRAWN_ON_MAP,
    }

    /// <summary>
    /// A time of day, in minutes from midnight.
    /// </summary>
    public sealed class DayTime
    {
        public DayTime(int hours, int minutes)
        {
            Minutes = hours * 60 + minutes;
        }

        public int Minutes { get; }

        public TimeSpan ToTimeSpan() => TimeSpan.FromMinutes(Minutes);
    }

    public interface IDeliveryRestrictions
    {
        IEnumerable<IDeliveryRestrictionItem> Restrictions { get; }
        IEnumerable<DeliveryZone> DeliveryZones { get; }
        DeliveryRestrictionsMode ZonesMode { get; }
        bool UseSameRestrictionsOnAllWeek { get; }
        bool UseSameWorkTimeInterval { get; }
        DayTime DefaultFrom { get; }
        DayTime DefaultTo { get; }
        bool UseSameMinSum { get; }
        decimal? DefaultMinSum { get; }
        bool UseSameDeliveryDuration { get; }
        long DefaultDeliveryDurationInMinutes { get; }
        bool UseExternalAssignationService { get; }
        bool RejectOnGeocodingError { get; }
        bool AddDeliveryServiceCost { get; }
        bool UseSameDeliveryServiceProduct { get; }
    }

    /// <summary>
    /// The restriction of one zone for a department or one of its delivery terminals.
    /// </summary>
    public interface IDeliveryRestrictionItem
    {
        Guid? DepartmentId { get; }
        Guid? DeliveryTerminalId { get; }
        string Zone { get; }
        int Priority { get; }
        /// <summary>Allowed days, one bit a day from Monday (bit 0) to Sunday (bit 6).</summary>
        int WeekMap { get; }
        DayTime From { get; }
        DayTime To { get; }
        decimal? MinSum { get; }
        long DeliveryDurationInMinutes { get; }
    }

    public sealed class DeliveryRestrictions : IDeliveryRestrictions
    {
        public IEnumerable<IDeliveryRestrictionItem> Restrictions { get; set; } = new List<IDeliveryRestrictionItem>();
        public IEnumerable<DeliveryZone> DeliveryZones { get; set; } = new List<DeliveryZone>();
        public DeliveryRestrictionsMode ZonesMode { get; set; }
        public bool UseSameRestrictionsOnAllWeek { get; set; }
        public bool UseSameWorkTimeInterval { get; set; }
        public DayTime DefaultFrom { get; set; }
        public DayTime DefaultTo { get; set; }
        public bool UseSameMinSum { get; set; }
        public decimal? DefaultMinSum { get; set; }
        public bool UseSameDeliveryDuration { get; set; }
        public long DefaultDeliveryDurationInMinutes { get; set; }
        public bool UseExternalAssignationService { get; set; }
        public bool RejectOnGeocodingError { get; set; }
        public bool AddDeliveryServiceCost { get; set; }
        public bool UseSameDeliveryServiceProduct { get; set; }
    }

    public sealed class DeliveryRestrictionItem : IDeliveryRestrictionItem
    {
        public Guid? DepartmentId { get; set; }
        public Guid? DeliveryTerminalId { get; set; }
        public string Zone { get; set; }
        public int Priority { get; set; }
        public int WeekMap { get; set; } = 0x7F;
        public DayTime From { get; set; }
        public DayTime To { get; set; }
        public decimal? MinSum { get; set; }
        public long DeliveryDurationInMinutes { get; set; }
    }

    /// <summary>
    /// A zone defined by hand: the streets, indexes and house ranges that it covers.
    /// </summary>
    public sealed class DeliveryZone
    {
        public string Name { get; set; }
        public List<DeliveryZoneAddress> Addresses { get; set; } = new List<DeliveryZoneAddress>();
    }

    public sealed class DeliveryZoneAddress
    {
        public Guid? StreetId { get; set; }
        public string Index { get; set; }
        public HousesRange Houses { get; set; }
    }

    public sealed class HousesRange
    {
        public HousesRangeType Type { get; set; }
        public List<string> SpecificNumbers { get; set; } = new List<string>();
        public bool IsUnlimitedRange { get; set; }
        public int StartingNumber { get; set; }
        public int MaxNumber { get; set; }
    }
}

namespace Brarovo.Common.Services.DeliveryServices.Exceptions
{
    /// <summary>
    /// A call to a front server failed.
    /// </summary>
    public class BrarovoServiceException : Exception
    {
        public BrarovoServiceException(string message, Exception innerException = null) : base(message, innerException)
        {
        }
    }
}
