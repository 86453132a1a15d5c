/*
 * Runs the delivery restriction service end to end from top-level statements. It seeds the static
 * ServiceClientFactory.Data with two map zones, each tied to its own terminal, and one known
 * address. It then prints address formatting, a house range test, two courier order checks, the
 * allowed terminals and the helper results. All checks share one DeliveryRestrictions object and
 * one request builder, and the data is filled in before the service is first called. The last part
 * calls the external assignation service directly, once with its delegate returning true and once
 * false.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Brarovo.Common.Services.DeliveryServices.Restrictions;
using Brarovo.Data;
using Brarovo.Data.V3;
using Brarovo.Front.DeliveryRestrictions.Restrictions;

var north = Guid.NewGuid();
var south = Guid.NewGuid();
var department = Guid.NewGuid();

// The servers' data: two zones drawn on the map, one terminal each, and the addresses that the geocoder knows.
static List<DeliveryZonePoint> Square(decimal lat, decimal lon) => new()
{
    new(lat, lon), new(lat, lon + 1), new(lat + 1, lon + 1), new(lat + 1, lon),
};
ServiceClientFactory.Data = new DeliveryServerData { IsAssignationEnabled = true };
// Square(1, 0) spans latitude 1 to 2 and longitude 0 to 1, and Square(0, 0) spans latitude 0 to 1,
// so the two zones share the edge at latitude 1.
ServiceClientFactory.Data.Zones.Add(new DeliveryServerZone { Name = "North", Polygon = Square(1, 0), DeliveryTerminalId = north, DeliveryDurationInMinutes = 40 });
ServiceClientFactory.Data.Zones.Add(new DeliveryServerZone { Name = "South", Polygon = Square(0, 0), DeliveryTerminalId = south, DeliveryDurationInMinutes = 50 });
// The point 1.5, 0.5 lies inside North's square and outside South's.
ServiceClientFactory.Data.Addresses.Add(new DeliveryServerAddress { Raw = "Springfield, Main St, 12", Point = new(1.5m, 0.5m) });

CommonDeliveryRestrictionService.InitializeCustom(() => true);

// 1. Addresses for the geocoder, 2. house ranges.
Console.WriteLine(CommonDeliveryRestrictionService.GetAddressForGeocoding("Springfield", "Main St", "12", "B", "12345", null));
Console.WriteLine(CommonDeliveryRestrictionService.GetAddressForGeocoding("Springfield", "Main St", "12", null, "12345", "{4}, {0}, {1} {2}"));
Console.WriteLine($"House 14B in even houses 10-20: {CommonDeliveryRestrictionService.HousesRangeIncludes(HousesRangeType.EVEN, new string[0], false, 10, 20, "14B")}");

// 3. Checks of two courier orders against restrictions whose zones are drawn on the map.
var restrictions = new DeliveryRestrictions
{
    ZonesMode = DeliveryRestrictionsMode.DRAWN_ON_MAP,
    UseSameMinSum = true,
    DefaultMinSum = 20,
    DefaultDeliveryDurationInMinutes = 60,
    Restrictions = new List<IDeliveryRestrictionItem>
    {
        new DeliveryRestrictionItem { Zone = "North", DepartmentId = department, DeliveryTerminalId = north, Priority = 1, DeliveryDurationInMinutes = 45, From = new DayTime(10, 0), To = new DayTime(23, 0) },
        new DeliveryRestrictionItem { Zone = "South", DepartmentId = department, DeliveryTerminalId = south, Priority = 2, DeliveryDurationInMinutes = 55 },
    },
};
// Each call builds a new request over the same restrictions. 14:00 today falls inside North's
// 10:00 to 23:00 window, while South sets no window, so its From and To stay null.
DeliveryCheckRestrictionsRequest Order(decimal sum) => new()
{
    DeliveryRestrictions = restrictions,
    IsCourierDelivery = true,
    DepartmentId = department,
    DeliveryAddress = new AssignationAddress { Raw = "Springfield, Main St, 12" },
    DeliveryDate = DateTime.Today.AddHours(14),
    DeliverySum = sum,
};
// The two sums sit on either side of DefaultMinSum, which is 20.
foreach (var sum in new[] { 35m, 10m })
{
    var check = CommonDeliveryRestrictionService.CheckIfDeliveryAllowed(Order(sum));
    // Any terminal id other than north, null included, prints as South.
    Console.WriteLine(check.Allow
        ? $"Order of {sum}: allowed, terminal {(check.DeliveryTerminalId == north ? "North" : "South")}, {check.DeliveryDurationInMinutes} min, hash {check.DeliveryRestrictionsRequestHash}"
        : $"Order of {sum}: refused: {check.Error}");
}

// 4. The terminals allowed for the order, 5. whether external assignation is on.
var allowed = CommonDeliveryRestrictionService.GetAllowedRestrictions(Order(35));
Console.WriteLine($"Allowed terminals: {string.Join(", ", allowed.AllowedItems.Select(i => $"{(i.DeliveryTerminalId == north ? "North" : "South")} ({i.DeliveryDurationInMinutes} min)"))}");
Console.WriteLine($"External assignation enabled: {CommonDeliveryRestrictionService.IsExternalAssignationEnabled()}");

// 6. The public helpers on restrictions, items and requests.
var item = restrictions.Restrictions.First();
// 23.5 hours is 23:30, half an hour past North's To of 23:00; 45 matches North's duration.
Console.WriteLine($"Fits 23:30: {restrictions.FitToDate(item, DateTime.Today.AddHours(23.5), 45).Allow}");
// 15 lies below the shared minimum of 20.
Console.WriteLine($"Min sum for 15: {restrictions.CheckMinSum(item, 15, true, 45).Error}");
// Both items carry the same DepartmentId as the request.
Console.WriteLine($"Items of the department: {Order(35).Restrict(restrictions.Restrictions).Count()}");

// 7. The external assignation service itself.
var external = new DeliveryRestrictionsExternalAssignationService(TimeSpan.FromSeconds(5), () => true);
// The "O" format writes the date in the round-trip ISO 8601 form.
var assigned = external.AssignDeliveryToTerminal(new AssignationRequest(true, DateTime.Now.ToString("O"), 35, null, false,
    new AssignationAddress { Raw = "Springfield, Main St, 12" }, new List<Guid>(), null));
Console.WriteLine($"External service enabled: {external.IsEnabled()}; assigned: {assigned.IsAllowed}, terminal {(assigned.DeliveryTerminalId == north ? "North" : "South")}");
// Uses the same request type, but with an empty date and no address.
var fallback = new DeliveryRestrictionsExternalAssignationService(TimeSpan.FromSeconds(5), () => false)
    .AssignDeliveryToTerminal(new AssignationRequest(true, "", 35, null, false, null, null, null));
Console.WriteLine($"Without the server: {fallback.IsAllowed}, {fallback.RejectCause}");
