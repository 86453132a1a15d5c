// Stand-in for the front server's service clients (Brarovo.Data.V3) and the two delivery servers behind them:
// the external assignation server and the geocode server. Both answer from the data that the caller gives them
// in ServiceClientFactory.Data: whether assignation is on, the zones drawn on the map with their terminals, and
// the known addresses with their points.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Brarovo.Common.Services.DeliveryServices.Exceptions;

namespace Brarovo.Data.V3
{
    public static class ServiceClientFactory
    {
        /// <summary>
        /// The data that the delivery servers answer from; while there is none, every call to them fails.
        /// </summary>
        public static DeliveryServerData Data { get; set; }

        public static DeliveryExternalAssignationServiceClient DeliveryExternalAssignationService { get; } =
            new DeliveryExternalAssignationServiceClient();

        public static DeliveryOrderGeocodeServiceClient DeliveryOrderGeocodeService { get; } = new DeliveryOrderGeocodeServiceClient();

        internal static DeliveryServerData Server() =>
            Data ?? throw new InvalidOperationException("The delivery server has no data.");
    }

    /// <summary>
    /// A call to a server; a failure on the server or a call that outlasts its timeout throws BrarovoServiceException.
    /// </summary>
    public sealed class ServiceCall<T>
    {
        private readonly Func<T> call;

        internal ServiceCall(Func<T> call)
        {
            this.call = call;
        }

        public T CallSync(TimeSpan? timeout = null)
        {
            var task = Task.Run(call);
            try
            {
                if (!task.Wait(timeout ?? Timeout.InfiniteTimeSpan))
                    throw new BrarovoServiceException($"The server did not answer within {timeout}.");
            }
            catch (AggregateException e)
            {
                throw new BrarovoServiceException(e.InnerException.Message, e.InnerException);
            }
            return task.Result;
        }
    }

    public sealed class DeliveryServerData
    {
        public bool IsAssignationEnabled { get; set; }
        public List<DeliveryServerZone> Zones { get; } = new List<DeliveryServerZone>();
        public List<DeliveryServerAddress> Addresses { get; } = new List<DeliveryServerAddress>();

        internal DeliveryServerAddress Find(string raw) => Addresses.FirstOrDefault(a => a.Raw == raw);
    }

    public sealed class DeliveryServerAddress
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public string Raw { get; set; }
        public DeliveryZonePoint Point { get; set; }
    }

    /// <summary>
    /// A zone drawn on the map, and the terminal that delivers there.
    /// </summary>
    public sealed class DeliveryServerZone
    {
        public string Name { get; set; }
        public List<DeliveryZonePoint> Polygon { get; set; } = new List<DeliveryZonePoint>();
        public Guid DeliveryTerminalId { get; set; }
        public long DeliveryDurationInMinutes { get; set; }

        internal bool Contains(DeliveryZonePoint point)
        {
            var inside = false;
            for (int i = 0, j = Polygon.Count - 1; i < Polygon.Count; j = i++)
            {
                var a = Polygon[i];
                var b = Polygon[j];
                if ((a.Longitude > point.Longitude) != (b.Longitude > point.Longitude)
                    && point.Latitude < (b.Latitude - a.Latitude) * (point.Longitude - a.Longitude) / (b.Longitude - a.Longitude) + a.Latitude)
                    inside = !inside;
            }
            return inside;
        }
    }

    public sealed class DeliveryExternalAssignationServiceClient
    {
        public ServiceCall<bool> IsEnabled() => new ServiceCall<bool>(() => ServiceClientFactory.Server().IsAssignationEnabled);

        /// <summary>
        /// Assigns the terminal of the zone that holds the address; when verifying, only the selected terminal may be it.
        /// </summary>
        public ServiceCall<AssignationResponse> AssignDeliveryToTerminal(AssignationRequest request) =>
            new ServiceCall<AssignationResponse>(() =>
            {
                var data = ServiceClientFactory.Server();
                var address = data.Find(request.Address?.Raw);
                if (address == null)
                    return Refuse($"Address '{request.Address}' is not found.", null);

                var zone = data.Zones.FirstOrDefault(z => z.Contains(address.Point));
                if (zone == null)
                    return Refuse($"Address '{request.Address}' is in no delivery zone.", address);
                if (request.ForVerifying && request.SelectedDeliveryTerminalId != zone.DeliveryTerminalId)
                    return Refuse($"Terminal {request.SelectedDeliveryTerminalId} does not deliver to zone {zone.Name}.", address);

                return new AssignationResponse(true, null, 0, null, null, address.Point.Latitude, address.Point.Longitude)
                {
                    DeliveryTerminalId = zone.DeliveryTerminalId,
                    DeliveryDurationInMinutes = zone.DeliveryDurationInMinutes,
                    AddressId = address.Id,
                };
            });

        private static AssignationResponse Refuse(string cause, DeliveryServerAddress address) =>
            new AssignationResponse(false, cause, 0, null, null, address?.Point.Latitude, address?.Point.Longitude)
            {
                AddressId = address?.Id,
            };
    }

    public sealed class DeliveryOrderGeocodeServiceClient
    {
        /// <summary>
        /// Locates the point, or else the address, and names the zones whose polygon holds it. Without either the
        /// request is an error; an unknown address is not found.
        /// </summary>
        public ServiceCall<DeliveryGeocodeResponse> FindDeliveryZones(string address, DeliveryZonePoint point,
            Guid? deliveryId, Guid? orderId) =>
            new ServiceCall<DeliveryGeocodeResponse>(() =>
            {
                var data = ServiceClientFactory.Server();
                var located = point ?? data.Find(address)?.Point;
                if (located == null)
                {
                    var noAddress = string.IsNullOrWhiteSpace(address);
                    return new DeliveryGeocodeResponse { Error = noAddress, AddressNotFoundError = !noAddress };
                }

                return new DeliveryGeocodeResponse
                {
                    Zones = data.Zones.Where(z => z.Contains(located)).Select(z => z.Name).ToList(),
                    Latitude = located.Latitude,
                    Longitude = located.Longitude,
                };
            });
    }
}
