/*
 * Calls the remote courier assignment service synchronously, first asking isServerAvailable
 * whether to try at all. IsEnabled turns an unavailable server or a service exception into false
 * and logs both cases. AssignDeliveryToTerminal turns the same cases into a failed
 * AssignationResponse that carries a localized message.
 */
using System;
using log4net;
using Brarovo.Common.Services.DeliveryServices.Exceptions;
using Brarovo.Data;
using Brarovo.Data.V3;
using Brarovo.Framework.Attributes.JetBrains;
using Brarovo.Framework.Common;
using Brarovo.Front.Localization.Resources;

namespace Brarovo.Front.DeliveryRestrictions.Restrictions
{
    /// <summary>
    /// Client for the remote courier assignment service. It never throws BrarovoServiceException
    /// outward: service failures turn into false or a fallback response.
    /// </summary>
    public class DeliveryRestrictionsExternalAssignationService: IDeliveryExternalAssignationService
    {
        /// <summary>
        /// Serves as the call timeout for IsEnabled only; AssignDeliveryToTerminal calls CallSync
        /// without it.
        /// </summary>
        private readonly TimeSpan geocodingTimeout;
        /// <summary>
        /// Queried before every remote call. The constructor rejects null, so the methods call it
        /// without a null test.
        /// </summary>
        [NotNull]
        private readonly Func<bool> isServerAvailable;

        private readonly ILog log = LogFactory.Instance.GetLogger(typeof(DeliveryRestrictionsExternalAssignationService));

        public DeliveryRestrictionsExternalAssignationService(
            TimeSpan geocodingTimeout,
            [NotNull] Func<bool> isServerAvailable)
        {
            this.geocodingTimeout = geocodingTimeout;
            this.isServerAvailable = isServerAvailable ?? throw new ArgumentNullException(nameof(isServerAvailable));
        }

        /// <summary>
        /// Включено назначение курьеров(через CSA)
        /// </summary>
        public bool IsEnabled()
        {
            // Returns before ServiceClientFactory is touched, so no remote call is made while the
            // server is reported unavailable.
            if (!isServerAvailable())
            {
                log.Debug("Skip checking whether delivery assignation service is enable: server is not available.");

                return false;
            }

            try
            {
                return ServiceClientFactory
                    .DeliveryExternalAssignationService
                    .IsEnabled()
                    .CallSync(geocodingTimeout);
            }
            catch (BrarovoServiceException ex)
            {
                // Only BrarovoServiceException is caught; any other exception from the call
                // reaches the caller.
                log.Error("Couldn't get whether delivery assignation service is available.", ex);
                
                return false;
            }
        }

        /// <summary>
        /// Назначение курьера
        /// </summary>
        /// <param name="request">Запрос на назначение курьера</param>
        /// <returns>Координаты курера и назначен ли он</returns>
        public AssignationResponse AssignDeliveryToTerminal(AssignationRequest request)
        {
            // When the server is unavailable, the caller gets the same fallback as for a service
            // failure, so the two cases look alike.
            if (!isServerAvailable())
            {
                return CreateFallbackResponse();
            }

            try
            {
                return ServiceClientFactory
                    .DeliveryExternalAssignationService
                    .AssignDeliveryToTerminal(request)
                    .CallSync();
            }
            catch (BrarovoServiceException)
            {
                return CreateFallbackResponse();
            }

            // Builds a new response for each failure, with success false, zero suspension duration
            // and no courier, error or coordinates.
            AssignationResponse CreateFallbackResponse()
            {
                return new AssignationResponse(
                    success: false,
                    message: DeliveryRestrictionsLocalResources.DeliveryExternalAssignationServiceError,
                    workTimeSuspensionDuration: 0,
                    courierId: null,
                    error: null,
                    addressFoundLatitude: null,
                    addressFoundLongitude: null);
            }
        }
    }
}
