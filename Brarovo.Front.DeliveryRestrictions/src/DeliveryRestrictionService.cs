/*
 * Decides whether a delivery order can be served and which terminals or departments may take it,
 * using either configured restriction items or an external assignation service.
 * GetAllowedRestrictions lists every allowed item, and CheckIfDeliveryAllowed verifies one chosen
 * department or terminal. Both paths first apply restriction-wide minimum-sum and date checks.
 * They then find items by address, either through manually defined zones or through the geocode
 * service, and filter those items through the shared validator. Delivery durations come from
 * CalculateDeliveryDuration on every path. The only state kept between calls is the cached flag
 * that says whether external assignation is enabled.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Brarovo.Common.Services.DeliveryServices.Restrictions;
using Brarovo.Data;
using Brarovo.Framework.Attributes.JetBrains;
using Brarovo.Framework.Common;
using Brarovo.Front.DeliveryRestrictions.Exceptions;
using Brarovo.Front.DeliveryRestrictions.Restrictions;
using Brarovo.Front.Localization.Resources;

namespace Brarovo.Front.DeliveryRestrictions
{
	/// <summary>
	/// Holds no per-request state, so one instance can handle a series of requests; the validator
	/// and the two services are fixed at construction.
	/// </summary>
	internal class DeliveryRestrictionService
	{
		[NotNull]
		private readonly IDeliveryExternalAssignationService deliveryExternalAssignationService;
		[NotNull]
		private readonly IDeliveryOrderGeocodeService deliveryOrderGeocodeService;

		[NotNull]
		private readonly log4net.ILog log = LogFactory.Instance.GetLogger(typeof(DeliveryRestrictionService));

		[NotNull]
		private readonly DeliveryRestrictionsValidator validator;

		/// <summary>
		/// Caches the external service's answer after the first successful query; it stays null
		/// while the service cannot be reached, so later calls try again.
		/// </summary>
		private bool? isExternalAssignationEnabled;


		internal DeliveryRestrictionService([NotNull] IDeliveryExternalAssignationService deliveryExternalAssignationService,
			[NotNull] IDeliveryOrderGeocodeService deliveryOrderGeocodeService)
		{
			this.deliveryExternalAssignationService = deliveryExternalAssignationService
				?? throw new ArgumentNullException(nameof(deliveryExternalAssignationService));
			this.deliveryOrderGeocodeService = deliveryOrderGeocodeService
				?? throw new ArgumentNullException(nameof(deliveryOrderGeocodeService));

			// Every check in this class goes through this single validator instance.
			validator = new DeliveryRestrictionsValidator();
		}

		/// <summary>
		/// Builds the text sent for geocoding. A non-empty custom format receives the arguments in
		/// this order: {0} city, {1} street, {2} house, {3} building, {4} index. For example, the
		/// format "{0}, {1} {2}" with city "A", street "B" and house "5" gives "A, B 5". A format
		/// that fails to parse is logged and the built-in formats are used instead.
		/// </summary>
		[NotNull]
		internal string GetAddressForGeocoding([NotNull] string cityName, [NotNull] string streetName, [NotNull] string house,
			[CanBeNull] string building, [NotNull] string index, [CanBeNull] string geocodeFormat)
		{
			if (!string.IsNullOrEmpty(geocodeFormat))
			{
				try
				{
					return string.Format(geocodeFormat, cityName, streetName, house, building, index);
				}
				catch (FormatException e)
				{
					log.Error(geocodeFormat, e);
				}
			}

			// The building part is added only when it has visible characters, so a building made
			// only of whitespace uses the shorter format.
			if (!string.IsNullOrWhiteSpace(building))
			{
				return string.Format(DeliveryRestrictionsLocalResources.DeliveryRegionsMapAddressWithBuildingGeocodingFormat,
					cityName, streetName, house, building);
			}

			return string.Format(DeliveryRestrictionsLocalResources.DeliveryRegionsMapAddressWithoutBuildingGeocodingFormat,
				cityName, streetName, house);
		}

		/// <summary>
		/// Runs the full check and then stamps the result with the request's hash, so a caller can
		/// later tell which request the verdict belongs to.
		/// </summary>
		[NotNull]
		internal CheckConditionResult CheckIfDeliveryAllowed([NotNull] DeliveryCheckRestrictionsRequest request)
		{
			if (request == null) throw new ArgumentNullException(nameof(request));

			CheckConditionResult result = CheckIfDeliveryAllowedInternal(request);
			result.DeliveryRestrictionsRequestHash = request.CalculateHash();

			return result;
		}

		/// <summary>
		/// Returns false without caching when the service reports a connection failure. Any other
		/// exception from IsEnabled passes through to the caller.
		/// </summary>
		internal bool IsExternalAssignationEnabled()
		{
			if (isExternalAssignationEnabled.HasValue) return isExternalAssignationEnabled.Value;

			try
			{
				isExternalAssignationEnabled = deliveryExternalAssignationService.IsEnabled();
				return isExternalAssignationEnabled.Value;
			}
			catch (ServiceConnectionException e)
			{
				log.Debug("Couldn't get whether delivery assignation service is available: " + e);
			}

			return false;
		}

		/// <summary>
		/// Filters lazily with each item's own Restrict test against the given department and
		/// terminal. Callers copy the result with ToList or AddRange, so the test runs once per
		/// enumeration.
		/// </summary>
		internal IEnumerable<IDeliveryRestrictionItem> Restrict(Guid departmentId, Guid? deliveryTerminalId, [NotNull] IEnumerable<IDeliveryRestrictionItem> items)
		{
			if (items == null) throw new ArgumentNullException(nameof(items));

			return items.Where(i => i.Restrict(departmentId, deliveryTerminalId));
		}

		/// <summary>
		/// The steps run in a fixed order: replication rejection, external service, zone sanity
		/// check, restriction-wide checks, then the item search. The first step that fails decides
		/// the response.
		/// </summary>
		[NotNull]
		internal DeliveryRestrictionsResponse GetAllowedRestrictions([NotNull] DeliveryRestrictionsRequest request)
		{
			if (request == null) throw new ArgumentNullException(nameof(request));

			IDeliveryRestrictions restrictions = request.DeliveryRestrictions;
			if (restrictions == null && request.IsReplicationConfigured)
			{
				return DeliveryRestrictionsResponse.Reject(DeliveryRestrictionsLocalResources.MakeReplicationForGettingDeliveryRestrictions);
			}

			if (restrictions == null) throw new NullReferenceException("Delivery restrictions is required.");
			if (restrictions.UseExternalAssignationService)
			{
				return GetAllowedRestrictionsExternally(request);
			}

			// When zones are in use but no restriction names a zone, no item could ever match an
			// address, so the request is treated as a configuration error instead of being
			// rejected.
			if (restrictions.ZonesMode != DeliveryRestrictionsMode.DO_NOT_USE)
			{
				if (restrictions.Restrictions.All(r => string.IsNullOrEmpty(r.Zone)))
				{
					throw new BrarovoException(
						"Cannot find deliveryTerminal by address - restrictions list is empty or all items have empty zone");
				}
			}

			var commonRestrictionsResult = CheckCommonRestrictions(request);
			if (!commonRestrictionsResult.Allow)
			{
				return DeliveryRestrictionsResponse.Reject(commonRestrictionsResult.Error, orderLocation: commonRestrictionsResult.Location);
			}

			FindRestrictionItemsByAddressResult foundRestrictions = GetAllowedRestrictionsInternal(request);
			// A geocoding failure without RejectOnGeocodingError continues on. Such a result has
			// an empty Found list, so it ends in the "cannot find terminal" rejection below.
			if (foundRestrictions.GeocodeServiceError && restrictions.RejectOnGeocodingError)
			{
				return DeliveryRestrictionsResponse.Reject(string.Format(DeliveryRestrictionsLocalResources.GeocodingError, request.DeliveryAddress),
					orderLocation: foundRestrictions.Location);
			}

			if (foundRestrictions.AddressNotFoundError)
			{
				return DeliveryRestrictionsResponse.Reject(string.Format(DeliveryRestrictionsLocalResources.AddressIsIncorrect, request.DeliveryAddress),
					orderLocation: foundRestrictions.Location);
			}

			// Allowed items are sorted by ascending Priority. Each carries its own duration from
			// CalculateDeliveryDuration, and the order location goes with both allowed and
			// rejected responses.
			return foundRestrictions.Found.Any()
				? DeliveryRestrictionsResponse.Allow(foundRestrictions.Found
						.OrderBy(x => x.Priority)
						.Select(x => new AllowedItemWithDuration(
							x.DeliveryTerminalId,
							x.DepartmentId,
							CalculateDeliveryDuration(request, x),
							x.Priority))
						.ToArray(),
					foundRestrictions.Location)
				: DeliveryRestrictionsResponse.Reject(
					foundRestrictions.ConnectionError
						? DeliveryRestrictionsLocalResources.CommunicationWithServerLostAttention
						: DeliveryRestrictionsLocalResources.CannotFindDeliveryTerminalByDeliveryZone,
					orderLocation: foundRestrictions.Location);
		}

		/// <summary>
		/// Decides whether a house number falls within a zone's house rule. Only SPECIFIC_NUMBERS
		/// compares whole strings, with exact ordinal equality. Every other type uses the leading
		/// digits: "12a" becomes 12, while "a12", an empty string, or a digit run too long for an
		/// int fails the parse and returns false.
		/// </summary>
		internal bool HousesRangeIncludes(HousesRangeType type, [NotNull] IEnumerable<string> specificNumbers, bool isUnlimitedRange,
			int startingNumber, int maxNumber, [NotNull] string houseNumber)
		{
			if (specificNumbers == null) throw new ArgumentNullException(nameof(specificNumbers));
			if (houseNumber == null) throw new ArgumentNullException(nameof(houseNumber));

			if (type == HousesRangeType.SPECIFIC_NUMBERS)
			{
				return specificNumbers.Any(sn => sn.Equals(houseNumber));
			}

			// ALL with an unlimited range accepts any house, even one with no leading digits.
			if (type == HousesRangeType.ALL && isUnlimitedRange)
			{
				return true;
			}

			int houseNumberInt;
			if (!int.TryParse(new string(houseNumber.TakeWhile(char.IsDigit).ToArray()), out houseNumberInt))
			{
				return false;
			}

			// The bounds are inclusive: with start 10 and max 20, both 10 and 20 pass and 21
			// fails. This check also applies to ALL when the range is limited.
			if (!isUnlimitedRange)
			{
				if (houseNumberInt < startingNumber
					|| houseNumberInt > maxNumber)
				{
					return false;
				}
			}

			if (type == HousesRangeType.EVEN)
			{
				return houseNumberInt % 2 == 0;
			}

			if (type == HousesRangeType.ODD)
			{
				// The parsed value is built only from digits, so it is never negative and % 2 is
				// only 0 or 1 here.
				return houseNumberInt % 2 == 1;
			}

			return true;
		}

		/// <summary>
		/// The precedence is: a request override, then the self-service duration for non-courier
		/// orders, then the item's own duration unless UseSameDeliveryDuration is set, then the
		/// restriction default. Passing a null item always yields the default for courier orders.
		/// Without an override, a request with no DeliveryRestrictions throws.
		/// </summary>
		private long CalculateDeliveryDuration([NotNull] DeliveryRestrictionsRequest request, [CanBeNull] IDeliveryRestrictionItem allowedItem)
		{
			if (request.OverrideTerminalDeliveryDurationInMinutes != null)
			{
				return request.OverrideTerminalDeliveryDurationInMinutes.Value;
			}

			if (request.DeliveryRestrictions == null) throw new ArgumentNullException("DeliveryRestrictions");

			if (!request.IsCourierDelivery)
			{
				return request.SelfServiceDeliveryDuration;
			}

			return allowedItem != null && !request.DeliveryRestrictions.UseSameDeliveryDuration
				? allowedItem.DeliveryDurationInMinutes
				: request.DeliveryRestrictions.DefaultDeliveryDurationInMinutes;
		}

		/// <summary>
		/// Checks a request against zone-matched items. Courier orders use the items found by
		/// address, filtered to the requested department and terminal. Other orders use all
		/// configured restrictions, filtered the same way. The order location is set only for
		/// courier orders.
		/// </summary>
		[NotNull]
		private CheckConditionResult CheckDeliveryByZones([NotNull] DeliveryCheckRestrictionsRequest request, [CanBeNull] FindRestrictionItemsByAddressResult foundRestrictions)
		{
			if (request == null) throw new ArgumentNullException(nameof(request));

			var items = new List<IDeliveryRestrictionItem>();
			OrderLocation orderLocation = null;
			if (request.IsCourierDelivery)
			{
				if (foundRestrictions == null) throw new ArgumentNullException(nameof(foundRestrictions));

				orderLocation = foundRestrictions.Location;

				var deliveryDuration = CalculateDeliveryDuration(request, null);
				// On a geocoding failure, the order is allowed with the default duration unless
				// the restrictions ask for rejection, because no zone could be determined.
				if (foundRestrictions.GeocodeServiceError)
				{
					if (request.DeliveryRestrictions?.RejectOnGeocodingError ?? false)
					{
						return CheckConditionResult.Reject(string
							.Format(DeliveryRestrictionsLocalResources.GeocodingError, request.DeliveryAddress), deliveryDuration);
					}

					return CheckConditionResult.CreateAllow(deliveryDuration);
				}

				// An address outside every zone is rejected before the department or terminal
				// filter, and the rejection keeps the geocoded location.
				if (!foundRestrictions.Found.Any())
				{
					var errMessage = string.Format(DeliveryRestrictionsLocalResources.AddressIsNotCoveredByZone, request.DeliveryAddress);
					errMessage = AppendDeliveryCostMessage(request, errMessage);
					var result = CheckConditionResult.Reject(errMessage, deliveryDuration);
					result.Location = foundRestrictions.Location;
					return result;
				}

				items.AddRange(Restrict(request.DepartmentId, request.DeliveryTerminalId, foundRestrictions.Found));
			}
			else if (request.DeliveryRestrictions != null)
			{
				items.AddRange(Restrict(request.DepartmentId, request.DeliveryTerminalId, request.DeliveryRestrictions.Restrictions));
			}

			var checkedResult = CheckSuitableRestrictions(request, items);
			checkedResult.Location = orderLocation;
			return checkedResult;
		}

		/// <summary>
		/// Tries the items in ascending Priority and returns the first one that passes both the
		/// date check and the minimum-sum check. For example, with items of priority 2 and 1, the
		/// priority 1 item is tried first. Each failure records one (zone, reason) pair, so when
		/// every item fails there is exactly one error per item.
		/// </summary>
		[NotNull]
		private CheckConditionResult CheckSuitableRestrictions([NotNull] DeliveryCheckRestrictionsRequest request,
			 [NotNull] ICollection<IDeliveryRestrictionItem> allowed)
		{
			if (request == null) throw new ArgumentNullException(nameof(request));
			if (allowed == null) throw new ArgumentNullException(nameof(allowed));

			var zoneErrors = new List<(string zoneName, string reason)>();

			foreach (var item in allowed.OrderBy(ri => ri.Priority))
			{
				var deliveryDuration = CalculateDeliveryDuration(request, item);

				if (request.DeliveryRestrictions != null)
				{
					CheckConditionResult dateValidationResult = validator.FitToDate(request.DeliveryRestrictions, item, request.DeliveryDate, deliveryDuration);
					if (!dateValidationResult.Allow)
					{
						zoneErrors.Add((item.Zone, dateValidationResult.Error));
						continue;
					}
				}

				// Without restriction settings neither check can run, so the first item by
				// priority is accepted as it is.
				if (request.DeliveryRestrictions == null)
				{
					return CheckConditionResult.CreateAllow(item, deliveryDuration);
				}

				var result = validator.CheckMinSum(request.DeliveryRestrictions, item, request.DeliverySum,
					request.IsCourierDelivery, deliveryDuration);

				if (result.Allow)
				{
					return CheckConditionResult.CreateAllow(item, deliveryDuration);
				}

				zoneErrors.Add((item.Zone, result.Error));
			}

			// The rejection carries the default duration, since no item was chosen.
			return CheckConditionResult.Reject(
				ComposeAndLogErrorMessage(request, allowed.Count, zoneErrors),
				CalculateDeliveryDuration(request, null));
		}

		/// <summary>
		/// The user message shows at most three zone errors followed by an ellipsis, while the log
		/// gets every error. For example, five failing zones show three lines plus the ellipsis,
		/// and all five are logged. zoneErrors has one entry per zone here, so indexes below min(3,
		/// zonesCount) are in range.
		/// </summary>
		private string ComposeAndLogErrorMessage([NotNull] DeliveryCheckRestrictionsRequest request,
			int zonesCount, [NotNull] List<(string, string)> zoneErrors)
		{
			if (request == null) throw new ArgumentNullException(nameof(request));
			if (zoneErrors == null) throw new ArgumentNullException(nameof(zoneErrors));

			var errorsListFull = new StringBuilder();
			zoneErrors.ForEach(msg => errorsListFull.AppendLine(string.Format(DeliveryRestrictionsLocalResources.DeliveryZoneNotSuitsForDelivery, msg.Item1, msg.Item2)));

			string errMessage;
			var suitableZoneInfoBuilder = new StringBuilder();
			if (zonesCount > 0)
			{
				var maxErrMessagesCount = zonesCount >= 3 ? 3 : zonesCount;
				for (var i = 0; i < maxErrMessagesCount; ++i)
				{
					suitableZoneInfoBuilder.AppendLine(
						string.Format(DeliveryRestrictionsLocalResources.DeliveryZoneNotSuitsForDelivery,
							zoneErrors[i].Item1, zoneErrors[i].Item2));
				}

				if (zonesCount > 3)
				{
					suitableZoneInfoBuilder.AppendLine(DeliveryRestrictionsLocalResources.Ellipsis);
				}

				errMessage = string.Format(DeliveryRestrictionsLocalResources.CannotFindSuitableZone, zonesCount, suitableZoneInfoBuilder);
				this.log.Info(
						$"The restaurant is unable to process delivery {request.DeliveryId}. There are {zonesCount} suitable delivery zones found,"
						+ $" but restrictions of all of them do not meet details provided (address, date, time and amount):{Environment.NewLine}{errorsListFull}");
			}
			else
			{
				// A count of zero means no zone matched at all, so the message says the address is
				// not covered instead of listing reasons.
				errMessage = string.Format(DeliveryRestrictionsLocalResources.AddressIsNotCoveredByZone, request.DeliveryAddress);
				this.log.Info($"The restaurant is unable to process delivery {request.DeliveryId}. There are no suitable delivery zones found.");
			}

			return AppendDeliveryCostMessage(request, errMessage);
		}

		/// <summary>
		/// Passing a null item tells the validator to apply only the restriction-wide rules. The
		/// minimum sum is checked before the date, and the first failure is returned.
		/// </summary>
		[NotNull]
		private CheckConditionResult CheckCommonRestrictions([NotNull] DeliveryRestrictionsRequest request)
		{
			if (request == null) throw new ArgumentNullException(nameof(request));

			IDeliveryRestrictions restrictions = request.DeliveryRestrictions ?? throw new ArgumentNullException(nameof(request.DeliveryRestrictions));
			var deliveryDuration = CalculateDeliveryDuration(request, null);

			CheckConditionResult checkMinSumResult = validator.CheckMinSum(restrictions, null, request.DeliverySum,
				request.IsCourierDelivery, deliveryDuration);
			if (!checkMinSumResult.Allow)
			{
				return checkMinSumResult;
			}

			return validator.FitToDate(restrictions, null, request.DeliveryDate, deliveryDuration);
		}

		/// <summary>
		/// Courier orders with at least one zoned restriction are matched by address, and the flags
		/// and location from that lookup are copied over. In every other case all configured
		/// restrictions are considered. Either way, only items that pass both the date check and
		/// the minimum-sum check end up in Found.
		/// </summary>
		[NotNull]
		private FindRestrictionItemsByAddressResult GetAllowedRestrictionsInternal([NotNull] DeliveryRestrictionsRequest request)
		{
			if (request == null) throw new ArgumentNullException(nameof(request));

			IDeliveryRestrictions restrictions = request.DeliveryRestrictions
				?? throw new ArgumentNullException(nameof(request.DeliveryRestrictions));

			FindRestrictionItemsByAddressResult result;
			if (request.IsCourierDelivery)
			{
				if (restrictions.Restrictions.Any(r => !string.IsNullOrEmpty(r.Zone)))
				{
					var restrictionsResult = GetRestrictions(request, restrictions);
					result = new FindRestrictionItemsByAddressResult(restrictionsResult.GeocodeServiceError,
						restrictionsResult.ConnectionError, restrictionsResult.AddressNotFoundError) { Location = restrictionsResult.Location };
					// Items are added to the new result rather than kept from restrictionsResult,
					// so its Found starts empty and holds only the items that passed.
					foreach (IDeliveryRestrictionItem restrictionItem in restrictionsResult.Found)
					{
						var deliveryDuration = CalculateDeliveryDuration(request, restrictionItem);
						var fitToDate = validator.FitToDate(restrictions, restrictionItem, request.DeliveryDate, deliveryDuration).Allow;
						var checkMinSum = validator.CheckMinSum(restrictions, restrictionItem, request.DeliverySum,
							request.IsCourierDelivery, deliveryDuration).Allow;

						if (fitToDate && checkMinSum)
						{
							result.Found.Add(restrictionItem);
						}
					}
					return result;
				}
			}

			result = new FindRestrictionItemsByAddressResult();
			foreach (IDeliveryRestrictionItem restrictionItem in restrictions.Restrictions)
			{
				var deliveryDuration = CalculateDeliveryDuration(request, restrictionItem);
				var fitToDate = validator.FitToDate(restrictions, restrictionItem, request.DeliveryDate, deliveryDuration).Allow;
				var checkMinSum = validator.CheckMinSum(restrictions, restrictionItem, request.DeliverySum,
					request.IsCourierDelivery, deliveryDuration).Allow;

				if (fitToDate && checkMinSum)
				{
					result.Found.Add(restrictionItem);
				}
			}
			return result;
		}

		/// <summary>
		/// A non-null manual lookup takes precedence. A manual match therefore never has a location
		/// or an error flag. Only a null lookup falls back to the geocode service.
		/// </summary>
		[NotNull]
		private FindRestrictionItemsByAddressResult GetRestrictions([NotNull] DeliveryRestrictionsRequest request,
		 [NotNull] IDeliveryRestrictions deliveryRestrictions)
		{
			var foundRestrictions = GetRestrictionsByAddress(deliveryRestrictions, request.DeliveryAddress);
			if (foundRestrictions != null)
			{
				return new FindRestrictionItemsByAddressResult(foundRestrictions, null);
			}

			return GetRestrictionsForMap(request, deliveryRestrictions);
		}

		/// <summary>
		/// Returns all restrictions when zones are not used. In manual mode with an address, it
		/// returns the restrictions whose Zone names a zone that covers the address. It returns
		/// null in any other mode, or in manual mode without an address, which tells
		/// GetRestrictions to try the map.
		/// </summary>
		[CanBeNull]
		private IEnumerable<IDeliveryRestrictionItem> GetRestrictionsByAddress(
			[NotNull] IDeliveryRestrictions deliveryRestrictions, [CanBeNull] AssignationAddress address)
		{
			if (deliveryRestrictions.ZonesMode == DeliveryRestrictionsMode.DO_NOT_USE)
			{
				return deliveryRestrictions.Restrictions.ToList();
			}

			if (deliveryRestrictions.ZonesMode == DeliveryRestrictionsMode.MANUALLY_DEFINED && address != null)
			{
				string[] zones = (
					from dz in deliveryRestrictions.DeliveryZones
					where dz.Addresses.Any(a =>
					{
						var houses = a.Houses;
						// An index that is blank on either side acts as a wildcard. A missing
						// house becomes an empty string, which matches only ALL with an unlimited
						// range, or a specific-number list that contains an empty string.
						return a.StreetId == address.StreetId
							&& (string.IsNullOrWhiteSpace(a.Index) || string.IsNullOrWhiteSpace(address.Index)
								|| a.Index == address.Index)
							&& HousesRangeIncludes(houses.Type, houses.SpecificNumbers, houses.IsUnlimitedRange,
								houses.StartingNumber, houses.MaxNumber, address.House ?? string.Empty);
					})
					select dz.Name
				).ToArray();

				return (
					from r in deliveryRestrictions.Restrictions
					where zones.Contains(r.Zone)
					select r
				).ToArray();
			}

			return null;
		}

		/// <summary>
		/// Asks the geocode service for the zones that cover the raw address, sending the stored
		/// coordinates when the request has them. The zones it returns are mapped to restriction
		/// items by the validator.
		/// </summary>
		[NotNull]
		private FindRestrictionItemsByAddressResult GetRestrictionsForMap([NotNull] DeliveryRestrictionsRequest request,
			[NotNull] IDeliveryRestrictions deliveryRestrictions)
		{
			DeliveryGeocodeResponse response;
			try
			{
				response = this.deliveryOrderGeocodeService.FindDeliveryZones(request.DeliveryAddress?.Raw,
					request.OrderLocation != null
						? new DeliveryZonePoint(
							Convert.ToDecimal(request.OrderLocation.Latitude),
							Convert.ToDecimal(request.OrderLocation.Longitude))
						: null,
					deliveryId: request.DeliveryId,
					orderId: request.OrderId);
			}
			catch (ServiceConnectionException)
			{
				// A connection failure is reported as a connection error rather than a geocoding
				// error, so callers can show the "communication lost" warning.
				return new FindRestrictionItemsByAddressResult(false, connectionError: true);
			}
			catch (ServiceException e)
			{
				log.Error(e.ToString());
				return new FindRestrictionItemsByAddressResult(true);
			}

			// Service-reported errors produce a result with no items. The third constructor
			// argument sets AddressNotFoundError.
			if (response.Error || response.AddressNotFoundError)
			{
				return new FindRestrictionItemsByAddressResult(response.Error, false, response.AddressNotFoundError);
			}

			// A location is built only when a latitude came back, and a missing longitude then
			// becomes 0.
			return new FindRestrictionItemsByAddressResult(
				validator.FindItemsByZones(deliveryRestrictions, response.Zones),
				response.Latitude == null
					? null
					: new OrderLocation(Convert.ToDouble(response.Latitude ?? 0), Convert.ToDouble(response.Longitude ?? 0)));
		}

		/// <summary>
		/// The delivery-cost note is added on a new line only for courier orders that add a service
		/// cost and do not use the same service product.
		/// </summary>
		[NotNull]
		private string AppendDeliveryCostMessage([NotNull] DeliveryCheckRestrictionsRequest request, [NotNull] string errorMessage)
		{
			if (request == null) throw new ArgumentNullException(nameof(request));
			if (errorMessage == null) throw new ArgumentNullException(nameof(errorMessage));

			var restrictions = request?.DeliveryRestrictions;
			if (restrictions != null
				&& restrictions.AddDeliveryServiceCost
				&& !restrictions.UseSameDeliveryServiceProduct
				&& request.IsCourierDelivery)
			{
				errorMessage += Environment.NewLine + DeliveryRestrictionsLocalResources.DeliveryCostCannotBeApplied;
			}
			return errorMessage;
		}

		/// <summary>
		/// Carries the items found for an address together with the error flags and location. Found
		/// is a live list that callers append to after construction, and Location is settable for
		/// the same reason.
		/// </summary>
		private sealed class FindRestrictionItemsByAddressResult
		{
			[NotNull]
			private readonly List<IDeliveryRestrictionItem> found = new List<IDeliveryRestrictionItem>();

			[NotNull]
			internal IList<IDeliveryRestrictionItem> Found => this.found;

			internal bool GeocodeServiceError { get; }
			internal bool AddressNotFoundError { get; }

			[CanBeNull]
			internal OrderLocation Location { get; set; }
			internal bool ConnectionError { get; }

			/// <summary>
			/// Used for successful lookups: it copies the items, sets the location, and leaves
			/// every error flag false.
			/// </summary>
			internal FindRestrictionItemsByAddressResult(IEnumerable<IDeliveryRestrictionItem> items, [CanBeNull] OrderLocation orderLocation)
			{
				found.AddRange(items);
				Location = orderLocation;
			}

			internal FindRestrictionItemsByAddressResult(bool geocodeServiceError, bool connectionError = false, bool geocodeError = false)
			{
				GeocodeServiceError = geocodeServiceError;
				ConnectionError = connectionError;
				AddressNotFoundError = geocodeError;
			}

			internal FindRestrictionItemsByAddressResult()
			{
			}
		}

		/// <summary>
		/// Lets the external service pick the terminal. A connection failure or a service failure
		/// rejects the request with a message naming which of the two happened.
		/// </summary>
		[NotNull]
		private DeliveryRestrictionsResponse GetAllowedRestrictionsExternally([NotNull] DeliveryRestrictionsRequest request)
		{
			if (request == null) throw new ArgumentNullException(nameof(request));

			var assignationRequest = ConvertRequest(request, false);

			AssignationResponse result;
			try
			{
				result = deliveryExternalAssignationService.AssignDeliveryToTerminal(assignationRequest);
			}
			catch (ServiceConnectionException)
			{
				return DeliveryRestrictionsResponse.Reject(DeliveryRestrictionsLocalResources.CommunicationWithServerLostAttention);
			}
			catch (ServiceException)
			{
				return DeliveryRestrictionsResponse.Reject(DeliveryRestrictionsLocalResources.DeliveryExternalAssignationServiceError);
			}

			// A response without a terminal is forced to a rejection, with a default cause when
			// the service gave none. The response object itself is modified here.
			if (result.DeliveryTerminalId == null)
			{
				result.IsAllowed = false;
				if (string.IsNullOrEmpty(result.RejectCause))
				{
					result.RejectCause = DeliveryRestrictionsLocalResources.CannotFindDeliveryTerminalByDeliveryZone;
				}
			}

			var orderLocation = new OrderLocation(Convert.ToDouble(result.Latitude), Convert.ToDouble(result.Longitude));
			if (result.IsAllowed)
			{
				// The single allowed item has no department, uses priority 0, and takes its
				// duration from the service rather than from CalculateDeliveryDuration.
				var allowedItems = new List<AllowedItemWithDuration> { new AllowedItemWithDuration(result.DeliveryTerminalId, null, result.DeliveryDurationInMinutes, 0) };
				return DeliveryRestrictionsResponse.Allow(allowedItems, orderLocation, null);
			}

			return DeliveryRestrictionsResponse.Reject(
				DeliveryRestrictionsLocalResources.CannotFindDeliveryTerminalByDeliveryZone + Environment.NewLine + result.RejectCause,
				result.AddressId, orderLocation);
		}

		/// <summary>
		/// Verifies the terminal chosen on the order with the external service. Unlike
		/// GetAllowedRestrictionsExternally, a service failure here still allows the order and
		/// attaches a warning instead of rejecting it.
		/// </summary>
		[NotNull]
		private CheckConditionResult CheckRestrictionsExternally([NotNull] DeliveryCheckRestrictionsRequest request)
		{
			if (request == null) throw new ArgumentNullException(nameof(request));

			AssignationRequest verifyDeliveryRestrictionsRequest = ConvertRequest(request, true);
			// With no terminal selected there is nothing to verify, so the order is allowed with
			// the default duration and the service is not called.
			if (verifyDeliveryRestrictionsRequest.SelectedDeliveryTerminalId == null)
			{
				return CheckConditionResult.CreateAllow(CalculateDeliveryDuration(request, null));
			}

			AssignationResponse result;
			try
			{
				result = deliveryExternalAssignationService.AssignDeliveryToTerminal(verifyDeliveryRestrictionsRequest);
			}
			catch (ServiceConnectionException)
			{
				return CheckConditionResult.CreateAllow(CalculateDeliveryDuration(request, null),
					DeliveryRestrictionsLocalResources.CommunicationWithServerLostAttention);
			}
			catch (ServiceException)
			{
				return CheckConditionResult.CreateAllow(CalculateDeliveryDuration(request, null),
					DeliveryRestrictionsLocalResources.DeliveryExternalAssignationServiceError);
			}

			var orderLocation = new OrderLocation(Convert.ToDouble(result.Latitude),
				Convert.ToDouble(result.Longitude));
			if (result.IsAllowed)
			{
				return CheckConditionResult.CreateAllow(result.DeliveryTerminalId, result.DeliveryDurationInMinutes,
					result.AddressId, orderLocation);
			}

			return CheckConditionResult.Reject(result.RejectCause, result.DeliveryDurationInMinutes, result.AddressId, orderLocation);
		}

		/// <summary>
		/// The terminal id is sent only for check requests, and forVerifying tells the service
		/// whether it is verifying a choice or picking a terminal. The date format escapes "/" and
		/// ":" so those characters appear as they are, instead of being replaced by
		/// culture-specific separators. The time zone offset is included.
		/// </summary>
		[NotNull]
		private AssignationRequest ConvertRequest([NotNull] DeliveryRestrictionsRequest request, bool forVerifying)
		{
			if (request == null) throw new ArgumentNullException(nameof(request));

			Guid? deliveryTerminalId = null;
			if (request is DeliveryCheckRestrictionsRequest checkRestrictionsRequest)
			{
				deliveryTerminalId = checkRestrictionsRequest.DeliveryTerminalId;
			}

			return new AssignationRequest(request.IsCourierDelivery,
				request.DeliveryDate.ToString(@"yyyy\/MM\/dd HH\:mm zzz"), request.DeliverySum, request.DiscountSum, forVerifying,
				request.DeliveryAddress, request.OrderItems, deliveryTerminalId);
		}

		/// <summary>
		/// Because &amp;&amp; binds tighter than ||, checks are skipped when restrictions are
		/// missing under replication, or whenever DisableCheckRestrictions is set.
		/// </summary>
		[NotNull]
		private CheckConditionResult CheckIfDeliveryAllowedInternal([NotNull] DeliveryCheckRestrictionsRequest request)
		{
			if (request == null) throw new ArgumentNullException(nameof(request));

			IDeliveryRestrictions restrictions = request.DeliveryRestrictions;
			if (restrictions == null && request.IsReplicationConfigured || request.DisableCheckRestrictions)
			{
				return CheckConditionResult.CreateAllow(CalculateDeliveryDuration(request, null));
			}

			if (restrictions == null) throw new NullReferenceException("Delivery restrictions is required.");
			if (restrictions.UseExternalAssignationService)
			{
				return CheckRestrictionsExternally(request);
			}

			CheckConditionResult commonRestrictionsResult = CheckCommonRestrictions(request);
			if (!commonRestrictionsResult.Allow) return commonRestrictionsResult;

			// The address lookup runs only for courier orders, and it runs before the
			// empty-restrictions test, so a courier order may still call the geocode service.
			FindRestrictionItemsByAddressResult foundRestrictions =
				request.IsCourierDelivery ? GetRestrictions(request, restrictions) : null;
			var hasConnectionError = foundRestrictions?.ConnectionError ?? false;

			// An empty restriction list, or a lost connection to the geocode service, allows the
			// order. The connection case adds a warning and keeps any location already found.
			if (!restrictions.Restrictions.Any() || hasConnectionError)
			{
				var connectionCheckConditionResult = CheckConditionResult.CreateAllow(CalculateDeliveryDuration(request, null),
					hasConnectionError ? DeliveryRestrictionsLocalResources.CommunicationWithServerLostAttention : null);
				if (foundRestrictions != null)
				{
					connectionCheckConditionResult.Location = foundRestrictions.Location;
				}
				return connectionCheckConditionResult;
			}

			if (foundRestrictions?.AddressNotFoundError ?? false)
			{
				return CheckConditionResult.Reject(
					string.Format(DeliveryRestrictionsLocalResources.AddressIsIncorrect, request.DeliveryAddress),
					CalculateDeliveryDuration(request, null));
			}

			// или зон нету вообще или есть, но для них нет адресов => проверяем только без зон
			if (restrictions.Restrictions.All(r => string.IsNullOrEmpty(r.Zone)))
			{
				return CheckSuitableRestrictions(request, Restrict(request.DepartmentId, request.DeliveryTerminalId, restrictions.Restrictions).ToList());
			}

			// foundRestrictions is non-null whenever CheckDeliveryByZones needs it, because only
			// courier orders read it there.
			return CheckDeliveryByZones(request, foundRestrictions);
		}
	}
}
