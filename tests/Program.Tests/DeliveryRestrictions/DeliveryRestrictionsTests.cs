/*
 * Drives CommonDeliveryRestrictionService as a front would, against the stubbed delivery servers
 * in ServiceClientFactory. The constructor loads two unit-square zones, North over latitude 1 to 2
 * and South over 0 to 1, both over longitude 0 to 1, an address inside North and one at 5, 5
 * outside both, and ties the service's server-availability check to the serverAvailable field. The
 * helpers build map-drawn restrictions and a courier order for 50 to North street 1 at 14:00 on a
 * Monday; each test changes a few inputs, calls CheckIfDeliveryAllowed or GetAllowedRestrictions,
 * and compares the terminal, duration, location or exact message.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Brarovo.Common.Services.DeliveryServices.Restrictions;
using Brarovo.Data;
using Brarovo.Data.V3;
using Brarovo.Framework.Common;
using Brarovo.Front.DeliveryRestrictions.Restrictions;

namespace Program.Tests.DeliveryRestrictions;

using DeliveryRestrictions = Brarovo.Common.Services.DeliveryServices.Restrictions.DeliveryRestrictions;

/// <summary>
/// Calls the static service as a front does, against the delivery servers' stand-ins and their static data.
/// </summary>
public sealed class DeliveryRestrictionsTests
{
    /// <summary>
    /// The weekday tests rely on this being a Monday: an item with WeekMap 1 delivers on it and
    /// refuses the next day.
    /// </summary>
    private static readonly DateTime Monday = new(2026, 12, 14);
    private readonly Guid department = Guid.NewGuid();
    private readonly Guid north = Guid.NewGuid();
    private readonly Guid south = Guid.NewGuid();
    private readonly Guid street = Guid.NewGuid();
    /// <summary>
    /// Lies inside the North square; kept as a field so the tests can compare the AddressId they
    /// get back with its generated Id.
    /// </summary>
    private readonly DeliveryServerAddress northAddress = new() { Raw = "North street 1", Point = new(1.5m, 0.5m) };
    /// <summary>
    /// Read through the callbacks given to InitializeCustom and to the external assignation
    /// service; setting it to false makes them report the server as unreachable.
    /// </summary>
    private bool serverAvailable = true;

    /// <summary>
    /// xUnit builds a new instance for each test, so this constructor resets the static server data
    /// and the availability callback before every test, and a test that clears Data or flips a flag
    /// does not carry over into the next.
    /// </summary>
    public DeliveryRestrictionsTests()
    {
        // The invariant culture keeps numbers and times in the expected messages in one format, so
        // they can be compared as exact strings.
        CultureInfo.CurrentCulture = CultureInfo.CurrentUICulture = CultureInfo.InvariantCulture;
        ServiceClientFactory.Data = new DeliveryServerData { IsAssignationEnabled = true };
        ServiceClientFactory.Data.Zones.Add(new() { Name = "North", Polygon = Square(1), DeliveryTerminalId = north, DeliveryDurationInMinutes = 40 });
        ServiceClientFactory.Data.Zones.Add(new() { Name = "South", Polygon = Square(0), DeliveryTerminalId = south, DeliveryDurationInMinutes = 50 });
        ServiceClientFactory.Data.Addresses.Add(northAddress);
        ServiceClientFactory.Data.Addresses.Add(new() { Raw = "Far street 3", Point = new(5m, 5m) });
        CommonDeliveryRestrictionService.InitializeCustom(() => serverAvailable);
    }

    /// <summary>
    /// The corners go round the square in order, as the stub's crossing test needs, from the given
    /// latitude to one above it and from longitude 0 to 1.
    /// </summary>
    private static List<DeliveryZonePoint> Square(decimal latitude) =>
        new() { new(latitude, 0), new(latitude, 1), new(latitude + 1, 1), new(latitude + 1, 0) };

    /// <summary>
    /// The duration is 30 plus the priority, so an expected value names the item that was picked:
    /// 32 is the priority-2 item.
    /// </summary>
    private DeliveryRestrictionItem Item(string zone, Guid terminal, int priority, decimal minSum = 0) =>
        new() { Zone = zone, DepartmentId = department, DeliveryTerminalId = terminal, Priority = priority, DeliveryDurationInMinutes = 30 + priority, MinSum = minSum };

    /// <summary>
    /// Without items the North item gets priority 2 and the South item priority 1; the default of
    /// 60 minutes shows up whenever no item fixes the duration.
    /// </summary>
    private DeliveryRestrictions MapRestrictions(params IDeliveryRestrictionItem[] items) => new()
    {
        ZonesMode = DeliveryRestrictionsMode.DRAWN_ON_MAP,
        DefaultDeliveryDurationInMinutes = 60,
        Restrictions = items.Length > 0 ? items : new IDeliveryRestrictionItem[] { Item("North", north, 2), Item("South", south, 1) },
    };

    /// <summary>
    /// A null address leaves DeliveryAddress null, which the manual-zone and located-order tests
    /// rely on before setting their own address or location.
    /// </summary>
    private DeliveryCheckRestrictionsRequest Order(IDeliveryRestrictions restrictions, string? address = "North street 1", decimal sum = 50) => new()
    {
        DeliveryRestrictions = restrictions,
        IsCourierDelivery = true,
        DepartmentId = department,
        DeliveryAddress = address == null ? null : new AssignationAddress { Raw = address },
        DeliveryDate = Monday.AddHours(14),
        DeliverySum = sum,
        OrderItems = new List<Guid> { Guid.NewGuid() },
    };

    private static CheckConditionResult Check(DeliveryCheckRestrictionsRequest request) =>
        CommonDeliveryRestrictionService.CheckIfDeliveryAllowed(request);

    private static DeliveryRestrictionsResponse Allowed(DeliveryRestrictionsRequest request) =>
        CommonDeliveryRestrictionService.GetAllowedRestrictions(request);

    [Fact]
    public void AddressForGeocodingUsesTheCustomFormatOrElseTheResourceFormats()
    {
        // Format argument {4} is the fifth part, "5", so the custom format gives "5, c, s 1 b";
        // "{5}" points past the five parts and the resource format is used instead, and with a
        // blank building that part is dropped.
        Assert.Equal("5, c, s 1 b", CommonDeliveryRestrictionService.GetAddressForGeocoding("c", "s", "1", "b", "5", "{4}, {0}, {1} {2} {3}"));
        Assert.Equal("c, s, 1, building b", CommonDeliveryRestrictionService.GetAddressForGeocoding("c", "s", "1", "b", "5", "{5}"));
        Assert.Equal("c, s, 1", CommonDeliveryRestrictionService.GetAddressForGeocoding("c", "s", "1", " ", "5", null));
    }

    /// <summary>
    /// With bounds 10 to 20 and the listed number 12A: a bounded ALL range takes 20 but not 21,
    /// EVEN takes 10B but not 15, an unlimited ODD range takes 99 but not A1, an unlimited ALL
    /// range takes A12, and SPECIFIC_NUMBERS takes the listed 12A but not 12 when unlimited.
    /// </summary>
    [Theory]
    [InlineData(HousesRangeType.SPECIFIC_NUMBERS, false, "12A", true)]
    [InlineData(HousesRangeType.SPECIFIC_NUMBERS, true, "12", false)]
    [InlineData(HousesRangeType.ALL, true, "A12", true)]
    [InlineData(HousesRangeType.ALL, false, "20", true)]
    [InlineData(HousesRangeType.ALL, false, "21", false)]
    [InlineData(HousesRangeType.EVEN, false, "10B", true)]
    [InlineData(HousesRangeType.EVEN, false, "15", false)]
    [InlineData(HousesRangeType.ODD, true, "99", true)]
    [InlineData(HousesRangeType.ODD, true, "A1", false)]
    public void HouseRangesIncludeSpecificNumbersOrNumbersOfTheirKindWithinTheBounds(HousesRangeType type, bool unlimited, string house, bool expected)
    {
        Assert.Equal(expected, CommonDeliveryRestrictionService.HousesRangeIncludes(type, new[] { "12A" }, unlimited, 10, 20, house));
    }

    [Fact]
    public void ACourierOrderIsCheckedInTheZoneDrawnAroundItsAddress()
    {
        var request = Order(MapRestrictions());

        var result = Check(request);

        Assert.True(result.Allow);
        // 32 is the North item's 30 plus priority 2, not the 40 minutes stored on the server zone,
        // so a map-drawn check takes its duration from the restriction item.
        Assert.Equal((north, 32L), (result.DeliveryTerminalId!.Value, result.DeliveryDurationInMinutes));
        Assert.Equal((1.5, 0.5), (result.Location.Latitude, result.Location.Longitude));
        // The result carries the request's hash, and the same order for 51 hashes differently, so
        // the sum is part of it.
        Assert.Equal(request.CalculateHash(), result.DeliveryRestrictionsRequestHash);
        Assert.NotEqual(request.CalculateHash(), Order(MapRestrictions(), sum: 51).CalculateHash());
    }

    [Fact]
    public void APickupOrderIsCheckedAgainstTheItemsOfItsDepartmentAndTerminalWithoutALookUp()
    {
        var otherDepartment = Item("North", north, 0);
        otherDepartment.DepartmentId = Guid.NewGuid();
        // The priority-0 item is of another department and Atlantis 1 is unknown to the server, so
        // a pass shows that items are filtered by department and no address is looked up.
        var pickup = Order(MapRestrictions(otherDepartment, Item("North", north, 1, 100), Item("South", south, 2)), "Atlantis 1");
        pickup.IsCourierDelivery = false;
        pickup.SelfServiceDeliveryDuration = 15;

        var result = Check(pickup);
        pickup.DeliveryTerminalId = south;

        // The North item wins at priority 1 although its minimum of 100 exceeds the sum of 50,
        // since minimum sums apply only to courier orders, and the duration is the self-service 15
        // minutes.
        Assert.Equal((true, north, 15L), (result.Allow, result.DeliveryTerminalId!.Value, result.DeliveryDurationInMinutes));
        Assert.Null(result.Location);
        // With the terminal set to south after the first check, only the South item is left and it
        // is picked.
        Assert.Equal(south, Check(pickup).DeliveryTerminalId);
    }

    [Fact]
    public void TheOverriddenDurationWinsAndUseSameDeliveryDurationGivesTheDefault()
    {
        var restrictions = MapRestrictions();
        // With UseSameDeliveryDuration the default 60 replaces the item's 32; an explicit override
        // of 5 then beats both.
        restrictions.UseSameDeliveryDuration = true;
        var request = Order(restrictions);

        var same = Check(request);
        request.OverrideTerminalDeliveryDurationInMinutes = 5;

        Assert.Equal((north, 60L), (same.DeliveryTerminalId!.Value, same.DeliveryDurationInMinutes));
        Assert.Equal(5L, Check(request).DeliveryDurationInMinutes);
    }

    [Fact]
    public void DisabledChecksOrRestrictionsNotReplicatedYetAllowTheCheck()
    {
        // Disabled checks pass although the address is unknown and the only item needs 100, giving
        // no terminal and the default 60.
        var disabled = Order(MapRestrictions(Item("North", north, 1, 100)), "Atlantis 1");
        disabled.DisableCheckRestrictions = true;
        // Null restrictions with replication configured count as not yet replicated: the check
        // allows with the overridden 45 minutes, while GetAllowedRestrictions refuses with the
        // message below.
        var notReplicated = Order(null!);
        notReplicated.IsReplicationConfigured = true;
        notReplicated.OverrideTerminalDeliveryDurationInMinutes = 45;

        var allowed = Check(disabled);
        var notChecked = Check(notReplicated);

        Assert.Equal((true, (Guid?)null, 60L), (allowed.Allow, allowed.DeliveryTerminalId, allowed.DeliveryDurationInMinutes));
        Assert.Equal((true, 45L), (notChecked.Allow, notChecked.DeliveryDurationInMinutes));
        Assert.Equal("The delivery restrictions are not replicated yet: run the replication to get them.", Allowed(notReplicated).RejectReason);
    }

    [Fact]
    public void ItemsWithoutZonesAreTriedByPriorityAndNoItemsAllowTheOrder()
    {
        // Zone-less items are tried by priority: priority 1 (north, minimum 100) fails the sum of
        // 50, so priority 2 (south) is taken with 32 minutes.
        var restrictions = MapRestrictions(Item(null!, north, 3), Item(null!, south, 2), Item(null!, north, 1, 100));
        // No items at all allow the order with no terminal and the default duration.
        var empty = new DeliveryRestrictions { ZonesMode = DeliveryRestrictionsMode.DRAWN_ON_MAP, DefaultDeliveryDurationInMinutes = 60 };

        var result = Check(Order(restrictions));
        var none = Check(Order(empty));

        Assert.Equal((south, 32L), (result.DeliveryTerminalId!.Value, result.DeliveryDurationInMinutes));
        Assert.Equal((true, (Guid?)null, 60L), (none.Allow, none.DeliveryTerminalId, none.DeliveryDurationInMinutes));
        // GetAllowedRestrictions throws for the same zone-less items in map-drawn mode, where the
        // check above succeeds.
        Assert.Throws<BrarovoException>(() => Allowed(Order(restrictions)));
    }

    [Fact]
    public void CommonRestrictionsRefuseBeforeAnyZoneIsLookedAt()
    {
        var restrictions = MapRestrictions();
        restrictions.UseSameMinSum = true;
        restrictions.DefaultMinSum = 100;

        // The address is unknown, yet the error is about the common minimum sum, so common limits
        // are checked before any zone is looked up.
        var tooSmall = Check(Order(restrictions, "Atlantis 1"));
        restrictions.DefaultMinSum = 0;
        restrictions.UseSameWorkTimeInterval = true;
        restrictions.DefaultFrom = new DayTime(18, 0);
        restrictions.DefaultTo = new DayTime(23, 0);
        var tooEarly = Check(Order(restrictions, "Atlantis 1"));

        Assert.Equal("The order sum 50 is less than the minimum sum 100.", tooSmall.Error);
        // The delivery is taken to start one duration before DeliveryDate: 14:00 minus the default
        // 60 minutes gives the 13:00 in the message, before the 18:00 opening.
        Assert.Equal("A delivery that starts at 13:00 and takes 01:00 does not fit the delivery hours 18:00-23:00.", tooEarly.Error);
    }

    [Fact]
    public void AnAddressIsNotCoveredWhenNoZoneHoldsItOrNoItemOfTheOrderIsLeftInItsZones()
    {
        var otherTerminal = Order(MapRestrictions());
        // The order's terminal, south, removes the only item for the North zone, so the address
        // counts as not covered though it lies in North, and the default 60 stays.
        otherTerminal.DeliveryTerminalId = south;

        // Far street 3 lies outside both squares; the error still comes with its point 5, 5.
        var farAway = Check(Order(MapRestrictions(), "Far street 3"));
        var noItem = Check(otherTerminal);

        Assert.Equal(("The address Far street 3 is not covered by any delivery zone.", 5.0, 5.0),
            (farAway.Error, farAway.Location.Latitude, farAway.Location.Longitude));
        Assert.Equal((false, "The address North street 1 is not covered by any delivery zone.", 60L),
            (noItem.Allow, noItem.Error, noItem.DeliveryDurationInMinutes));
    }

    [Fact]
    public void AllowedRestrictionsListTheTerminalsByPriorityOrAreRefused()
    {
        // No ZonesMode is set and the items have no zone; AllowedItems come out by priority, south
        // at 31 before north at 32.
        var restrictions = new DeliveryRestrictions { Restrictions = new[] { Item(null!, north, 2), Item(null!, south, 1) }, UseSameMinSum = true, DefaultMinSum = 20 };

        var allowed = Allowed(Order(restrictions));
        var tooSmall = Allowed(Order(restrictions, sum: 10));
        var farAway = Allowed(Order(MapRestrictions(), "Far street 3"));

        Assert.Equal(new[] { (south, 31L), (north, 32L) }, allowed.AllowedItems.Select(i => (i.DeliveryTerminalId!.Value, i.DeliveryDurationInMinutes)));
        Assert.Equal("The order sum 10 is less than the minimum sum 20.", tooSmall.RejectReason);
        // The refusal still carries the location found for the address.
        Assert.Equal("No delivery terminal serves the delivery zone of this address.", farAway.RejectReason);
        Assert.Equal(5, farAway.OrderLocation.Latitude);
    }

    [Fact]
    public void ExternalAssignationIsAskedOnceAndItsAnswerKept()
    {
        // The first call asks the server, which says true.
        Assert.True(CommonDeliveryRestrictionService.IsExternalAssignationEnabled());
        ServiceClientFactory.Data!.IsAssignationEnabled = false;
        // The server now says no, but the kept answer is returned.
        Assert.True(CommonDeliveryRestrictionService.IsExternalAssignationEnabled());

        // Calling InitializeCustom again drops the kept answer, so the next call asks the server
        // and gets false.
        CommonDeliveryRestrictionService.InitializeCustom(() => true);
        Assert.False(CommonDeliveryRestrictionService.IsExternalAssignationEnabled());
    }

    [Fact]
    public void RequestsKeepTheItemsOfTheirDepartmentAndTerminal()
    {
        // C names no terminal and D is moved to another department just below.
        var items = new IDeliveryRestrictionItem[]
        {
            Item("A", north, 1), Item("B", south, 2), new DeliveryRestrictionItem { Zone = "C", DepartmentId = department }, Item("D", north, 3),
        };
        ((DeliveryRestrictionItem)items[3]).DepartmentId = Guid.NewGuid();
        var request = Order(MapRestrictions());

        // Restrict drops D for its department; with terminal north it also drops B but keeps C,
        // which names no terminal.
        Assert.Equal("A,B,C", string.Join(",", request.Restrict(items).Select(i => i.Zone)));
        request.DeliveryTerminalId = north;
        Assert.Equal("A,C", string.Join(",", request.Restrict(items).Select(i => i.Zone)));
    }

    [Fact]
    public void TheExternalAssignationServiceAnswersFromTheServerOrFallsBack()
    {
        var service = new DeliveryRestrictionsExternalAssignationService(TimeSpan.FromSeconds(5), () => serverAvailable);
        var request = new AssignationRequest(true, "", 50, null, false, new AssignationAddress { Raw = "North street 1" }, null, null);

        var assigned = service.AssignDeliveryToTerminal(request);
        Assert.True(service.IsEnabled());
        // The duration is the server zone's 40, not an item's, and the AddressId is the server's
        // id for North street 1.
        Assert.Equal((true, north, 40L, northAddress.Id), (assigned.IsAllowed, assigned.DeliveryTerminalId!.Value, assigned.DeliveryDurationInMinutes, assigned.AddressId!.Value));

        ServiceClientFactory.Data = null;
        // With no server data the stub throws, and IsEnabled gives false rather than throwing.
        Assert.False(service.IsEnabled());
        var failed = service.AssignDeliveryToTerminal(request);
        serverAvailable = false;
        var unavailable = service.AssignDeliveryToTerminal(request);
        // A failing server and an unreachable one give the same refusal with no terminal.
        foreach (var fallback in new[] { failed, unavailable })
            Assert.Equal((false, "The delivery assignation service could not assign the order to a terminal.", (Guid?)null),
                (fallback.IsAllowed, fallback.RejectCause, fallback.DeliveryTerminalId));
    }

    [Fact]
    public void WeekdaysAndHoursAreCheckedFromTheStartOfDeliveryAndWrapPastMidnight()
    {
        var restrictions = MapRestrictions();
        // WeekMap 1 means Monday only, as the message below shows; the night item's hours run past
        // midnight from 22:00 to 02:00.
        var mondays = new DeliveryRestrictionItem { Zone = "N", WeekMap = 1 };
        var nights = new DeliveryRestrictionItem { Zone = "N", From = new DayTime(22, 0), To = new DayTime(2, 0) };

        Assert.True(restrictions.FitToDate(mondays, Monday.AddHours(23), 0).Allow);
        // Tuesday 00:30 with 60 minutes starts at Monday 23:30, so the Monday-only item allows it;
        // Tuesday 01:00 with no duration starts on Tuesday and is refused.
        Assert.True(restrictions.FitToDate(mondays, Monday.AddDays(1).AddMinutes(30), 60).Allow);
        Assert.Equal("There is no delivery on Tuesday: deliveries are made on Mon.", restrictions.FitToDate(mondays, Monday.AddDays(1).AddHours(1), 0).Error);
        restrictions.UseSameRestrictionsOnAllWeek = true;
        // With UseSameRestrictionsOnAllWeek the item's WeekMap no longer refuses Tuesday.
        Assert.True(restrictions.FitToDate(mondays, Monday.AddDays(1), 0).Allow);

        Assert.True(restrictions.FitToDate(nights, Monday.AddHours(23).AddMinutes(10), 0).Allow);
        // 01:30 minus 60 minutes starts at 00:30, inside the wrapped interval; 22:30 minus 60
        // starts at 21:30, before it.
        Assert.True(restrictions.FitToDate(nights, Monday.AddHours(1.5), 60).Allow);
        Assert.Equal("A delivery that starts at 21:30 and takes 01:00 does not fit the zone's delivery hours 22:00-02:00.",
            restrictions.FitToDate(nights, Monday.AddHours(22.5), 60).Error);

        restrictions.UseSameWorkTimeInterval = true;
        restrictions.DefaultFrom = new DayTime(10, 0);
        restrictions.DefaultTo = new DayTime(0, 0);
        // With UseSameWorkTimeInterval the common 10:00-00:00 replaces the item's night hours, so
        // noon passes; 23:54 passes as well, so a To of 00:00 acts as the end of the day.
        Assert.True(restrictions.FitToDate(nights, Monday.AddHours(12), 0).Allow);
        Assert.True(restrictions.FitToDate(null, Monday.AddHours(23.9), 0).Allow);
        Assert.Equal("A delivery that starts at 09:00 and takes 00:00 does not fit the delivery hours 10:00-00:00.",
            restrictions.FitToDate(null, Monday.AddHours(9), 0).Error);
        // A null To prints as nothing after the dash, and 09:00 is still refused by the From of
        // 10:00.
        restrictions.DefaultTo = null;
        Assert.Equal("A delivery that starts at 09:00 and takes 00:00 does not fit the delivery hours 10:00-.",
            restrictions.FitToDate(null, Monday.AddHours(9), 0).Error);
        restrictions.UseSameWorkTimeInterval = false;
        // Back on item hours, an item with only To 20:00 refuses 21:00 and prints an empty From.
        Assert.Equal("A delivery that starts at 21:00 and takes 00:00 does not fit the zone's delivery hours -20:00.",
            restrictions.FitToDate(new DeliveryRestrictionItem { Zone = "N", To = new DayTime(20, 0) }, Monday.AddHours(21), 0).Error);
    }

    [Fact]
    public void MinimumSumsApplyToCourierOrdersCommonlyOrPerItem()
    {
        var restrictions = MapRestrictions();
        var item = Item("N", north, 1, 30);

        // The zone's minimum is inclusive: 30 passes and 25 fails for a courier order.
        Assert.True(restrictions.CheckMinSum(item, 30, true, 0).Allow);
        Assert.Equal("The order sum 25 is less than the zone's minimum sum 30.", restrictions.CheckMinSum(item, 25, true, 0).Error);
        // A pickup order, a null item or an item without a minimum sum pass regardless of the sum.
        Assert.True(restrictions.CheckMinSum(item, 25, false, 0).Allow);
        Assert.True(restrictions.CheckMinSum(null, 25, true, 0).Allow);
        Assert.True(restrictions.CheckMinSum(new DeliveryRestrictionItem { Zone = "N" }, 25, true, 0).Allow);

        // With UseSameMinSum the common minimum replaces the item's 30: 25 passes while it is
        // unset and again at 20.
        restrictions.UseSameMinSum = true;
        Assert.True(restrictions.CheckMinSum(item, 25, true, 0).Allow);
        restrictions.DefaultMinSum = 20;
        Assert.True(restrictions.CheckMinSum(item, 25, true, 0).Allow);
        var withoutSum = Order(restrictions, sum: 0);
        // A null order sum passes even with the common minimum of 20.
        withoutSum.DeliverySum = null;
        Assert.True(Check(withoutSum).Allow);
    }

    [Fact]
    public void ZonesDefinedByHandMatchTheStreetIndexAndHouse()
    {
        var restrictions = new DeliveryRestrictions
        {
            ZonesMode = DeliveryRestrictionsMode.MANUALLY_DEFINED,
            DefaultDeliveryDurationInMinutes = 60,
            Restrictions = new[] { Item("A", north, 1), Item("B", south, 2) },
            DeliveryZones = new[]
            {
                new DeliveryZone { Name = "A", Addresses = { new() { StreetId = street, Index = "101", Houses = new() { Type = HousesRangeType.EVEN, StartingNumber = 2, MaxNumber = 10 } } } },
                new DeliveryZone { Name = "B", Addresses = { new() { StreetId = street, Houses = new() { Type = HousesRangeType.ODD, IsUnlimitedRange = true } } } },
            },
        };
        // The address is matched by StreetId, Index and House against the manual zones, not by
        // looking up its raw text.
        CheckConditionResult CheckAt(string index, string house)
        {
            var request = Order(restrictions, null);
            request.DeliveryAddress = new AssignationAddress { Raw = $"{index} {house}", StreetId = street, Index = index, House = house };
            return Check(request);
        }

        // 101 4 fits zone A (index 101, even 2 to 10) and a blank index still matches A; 999 7
        // falls to zone B (any index, odd, unlimited); 999 4 is even, so B refuses it and A's
        // index does not match.
        Assert.Equal(north, CheckAt("101", "4").DeliveryTerminalId);
        Assert.Equal(north, CheckAt(" ", "4").DeliveryTerminalId);
        Assert.Equal(south, CheckAt("999", "7").DeliveryTerminalId);
        Assert.Equal("The address 999 4 is not covered by any delivery zone.", CheckAt("999", "4").Error);
    }

    [Fact]
    public void GeocodingErrorsRejectOnlyWhenRejectOnGeocodingErrorIsSet()
    {
        var restrictions = MapRestrictions();
        // With no server data the geocoding call fails.
        ServiceClientFactory.Data = null;

        var allowed = Check(Order(restrictions));
        var notAllowed = Allowed(Order(restrictions));
        // The check then allows with no terminal and the default 60, while GetAllowedRestrictions
        // refuses; RejectOnGeocodingError turns both into the geocoding error.
        Assert.Equal((true, (Guid?)null, 60L), (allowed.Allow, allowed.DeliveryTerminalId, allowed.DeliveryDurationInMinutes));
        Assert.Equal("No delivery terminal serves the delivery zone of this address.", notAllowed.RejectReason);

        restrictions.RejectOnGeocodingError = true;
        Assert.Equal("The address North street 1 could not be geocoded.", Check(Order(restrictions)).Error);
        Assert.Equal("The address North street 1 could not be geocoded.", Allowed(Order(restrictions)).RejectReason);
    }

    [Fact]
    public void AnUnknownAddressIsIncorrectAndAnAddressOrPointIsNeeded()
    {
        var restrictions = MapRestrictions();
        restrictions.RejectOnGeocodingError = true;

        // An address that the server does not know, with RejectOnGeocodingError set, is reported
        // as incorrect rather than as a geocoding failure.
        Assert.Equal("The address Atlantis 1 is incorrect.", Check(Order(restrictions, "Atlantis 1")).Error);
        Assert.Equal("The address Atlantis 1 is incorrect.", Allowed(Order(restrictions, "Atlantis 1")).RejectReason);

        var located = Order(restrictions, null);
        located.OrderLocation = new OrderLocation(0.5, 0.5);
        // With no address but a location of 0.5, 0.5, the point lies in the South square and
        // South's terminal is picked.
        Assert.Equal(south, Check(located).DeliveryTerminalId);
    }

    [Fact]
    public void ALostServerAllowsTheCheckWithAWarning()
    {
        serverAvailable = false;
        const string lost = "Attention: the connection with the server is lost, so the delivery restrictions were not checked.";

        var result = Check(Order(MapRestrictions()));

        // An unreachable server allows with a warning and the default 60; GetAllowedRestrictions
        // instead refuses with the same text.
        Assert.Equal((true, lost, 60L), (result.Allow, result.Warning, result.DeliveryDurationInMinutes));
        Assert.Equal(lost, Allowed(Order(MapRestrictions())).RejectReason);
    }

    [Fact]
    public void TheZoneErrorShowsThreeZonesThenAnEllipsis()
    {
        // Four North items, priorities 1 to 4, each need 100 against a sum of 50, so all fail.
        var restrictions = MapRestrictions(Enumerable.Range(1, 4).Select(i => (IDeliveryRestrictionItem)Item("North", north, i, 100)).ToArray());
        restrictions.AddDeliveryServiceCost = true;

        var error = Check(Order(restrictions)).Error;

        Assert.StartsWith("4 delivery zones cover the address, but none suits the order:", error);
        Assert.Equal(3, Regex.Matches(error, "Zone North: The order sum 50 is less than the zone's minimum sum 100.").Count);
        // Only three failures are listed before the ellipsis, and with AddDeliveryServiceCost set
        // a blank line and the cost note follow.
        Assert.EndsWith("..." + Environment.NewLine + Environment.NewLine + "The delivery cost cannot be applied.", error);
    }

    [Fact]
    public void ExternalAssignationVerifiesTheChosenTerminalOrAssignsOne()
    {
        // No ZonesMode and no items are set, so the terminal comes from the external assignation
        // stub.
        var restrictions = new DeliveryRestrictions { UseExternalAssignationService = true, DefaultDeliveryDurationInMinutes = 60 };
        var chosen = Order(restrictions);
        chosen.DeliveryTerminalId = north;
        var wrong = Order(restrictions);
        wrong.DeliveryTerminalId = south;

        var verified = Check(chosen);
        // A chosen terminal is sent for verification: north matches the North zone and gets the
        // server zone's 40 minutes and the address id.
        Assert.Equal((true, north, 40L, northAddress.Id), (verified.Allow, verified.DeliveryTerminalId!.Value, verified.DeliveryDurationInMinutes, verified.AddressId!.Value));
        // The stub's refusal, given only when verifying, comes through word for word as the error.
        Assert.Equal($"Terminal {south} does not deliver to zone North.", Check(wrong).Error);
        var unchosen = Check(Order(restrictions));
        // Without a chosen terminal the check allows with the default 60.
        Assert.Equal((true, 60L), (unchosen.Allow, unchosen.DeliveryDurationInMinutes));

        // GetAllowedRestrictions has the server assign a terminal and lists the one it names.
        var assigned = Allowed(Order(restrictions)).AllowedItems.Single();
        Assert.Equal((north, 40L), (assigned.DeliveryTerminalId!.Value, assigned.DeliveryDurationInMinutes));
        // An unknown address is refused with the common message, a line break and then the stub's
        // cause.
        Assert.Equal("No delivery terminal serves the delivery zone of this address." + Environment.NewLine + "Address 'Atlantis 1' is not found.",
            Allowed(Order(restrictions, "Atlantis 1")).RejectReason);
    }
}
