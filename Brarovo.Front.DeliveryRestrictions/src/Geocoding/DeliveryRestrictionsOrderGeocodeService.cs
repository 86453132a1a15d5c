/*
 * Looks up the delivery zones around an order by a synchronous call to the remote geocode service,
 * which waits no longer than the timeout given at construction. Before each call it asks the
 * availability delegate and throws ServiceConnectionException without calling when that answers
 * false. A BrarovoServiceException from the call comes back as a ServiceException that wraps it.
 */
using System;
using Brarovo.Common.Services.DeliveryServices.Exceptions;
using Brarovo.Data;
using Brarovo.Data.V3;
using Brarovo.Framework.Attributes.JetBrains;
using Brarovo.Front.DeliveryRestrictions.Exceptions;

namespace Brarovo.Common.Geocoding
{
    /// <summary>
    /// Client for the remote geocode server, which finds the delivery zones drawn on the map around an order.
    /// </summary>
    public class DeliveryRestrictionsOrderGeocodeService : IDeliveryOrderGeocodeService
    {
        private readonly TimeSpan geocodingTimeout;
        [NotNull]
        private readonly Func<bool> isServerAvailable;

        public DeliveryRestrictionsOrderGeocodeService(
            TimeSpan geocodingTimeout,
            [NotNull] Func<bool> isServerAvailable)
        {
            this.geocodingTimeout = geocodingTimeout;
            // The delegate runs on every lookup, so a null one is rejected here and not at the
            // first lookup.
            this.isServerAvailable = isServerAvailable ?? throw new ArgumentNullException(nameof(isServerAvailable));
        }

        /// <exception cref="ServiceConnectionException">The server is not available.</exception>
        /// <exception cref="ServiceException">The server call failed.</exception>
        public DeliveryGeocodeResponse FindDeliveryZones(string address, DeliveryZonePoint point, Guid? deliveryId = null,
            Guid? orderId = null)
        {
            if (!isServerAvailable())
            {
                throw new ServiceConnectionException("Cannot find delivery zones: server is not available.");
            }

            try
            {
                // CallSync waits at most geocodingTimeout for the remote answer.
                return ServiceClientFactory
                    .DeliveryOrderGeocodeService
                    .FindDeliveryZones(address, point, deliveryId, orderId)
                    .CallSync(geocodingTimeout);
            }
            catch (BrarovoServiceException ex)
            {
                // Only BrarovoServiceException is wrapped; any other exception passes through as
                // it is, so catching ServiceException alone does not catch it.
                throw new ServiceException("Couldn't find delivery zones: " + ex.Message, ex);
            }
        }
    }
}
