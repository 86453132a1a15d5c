using System;
using Brarovo.Common.Geocoding;
using Brarovo.Data;
using Brarovo.Framework.Attributes.JetBrains;

namespace Brarovo.Front.DeliveryRestrictions.Restrictions
{
    /// <summary>
    /// Static facade over one lazily created DeliveryRestrictionService, shared by all callers.
    /// </summary>
    public static class CommonDeliveryRestrictionService
    {
        public static readonly TimeSpan GeocodingTimeout = TimeSpan.FromSeconds(10);

        private static Lazy<DeliveryRestrictionService> deliveryRestrictionServiceInstance;

        private static DeliveryRestrictionService Instance => deliveryRestrictionServiceInstance.Value;

        /// <summary>
        /// Sets a default instance so Instance is never null, even if InitializeCustom is never
        /// called.
        /// </summary>
        static CommonDeliveryRestrictionService()
        {
            // инициализируем метод в статическом конструкторе, чтобы не использовать поля Api,
            // которые могут быть еще не инициализированы из статической части
            InitializeCustom(null);
        }

        /// <summary>
        /// Replaces the lazy instance. An instance already created keeps being used only by callers
        /// that got it before the swap. A null delegate means the server is always treated as
        /// available.
        /// </summary>
        public static void InitializeCustom([CanBeNull] Func<bool> isServerAvailable)
        {
            deliveryRestrictionServiceInstance = new Lazy<DeliveryRestrictionService>(
                () =>
                    CreateInstance(isServerAvailable ?? (() => true)));
        }

        [NotNull]
        public static String GetAddressForGeocoding(
            [NotNull] String cityName,
            [NotNull] String streetName,
            [NotNull] String house,
            [CanBeNull] String building,
            [NotNull] String index,
            [CanBeNull] String geocodeFormat)
        {
            return Instance.GetAddressForGeocoding(cityName, streetName, house, building, index, geocodeFormat);
        }

        /// <summary>
        /// Включено назначение курьеров(через CSA)
        /// </summary>
        public static Boolean IsExternalAssignationEnabled()
        {
            return Instance.IsExternalAssignationEnabled();
        }

        /// <summary>
        /// Проверка, что заказ можем быть доставлен заданным способом с учетом адреса заказа.
        /// Является переименованной версией старого EvaluateRestrictions.
        /// </summary>
        /// <param name="request">Запрос на проверку продоставки</param>
        public static CheckConditionResult CheckIfDeliveryAllowed(DeliveryCheckRestrictionsRequest request)
        {   
            return Instance.CheckIfDeliveryAllowed(request);
        }

        /// <summary>
        /// Получает ограничения на доставку с учетом адреса.
        /// </summary>
        /// <param name="request">Запрос на ограничения на доставку, содержащий адрес доставки</param>
        public static DeliveryRestrictionsResponse GetAllowedRestrictions(DeliveryRestrictionsRequest request)
        {
            return Instance.GetAllowedRestrictions(request);
        }

        public static Boolean HousesRangeIncludes(HousesRangeType type, System.Collections.Generic.IEnumerable<string> specificNumbers, Boolean isUnlimitedRange, int startingNumber, int maxNumber, String houseNumber)
        {
            return Instance.HousesRangeIncludes(type, specificNumbers, isUnlimitedRange, startingNumber, maxNumber, houseNumber);
        }

        /// <summary>
        /// Both inner services get the same timeout and availability check, so they stay consistent
        /// with each other.
        /// </summary>
        private static DeliveryRestrictionService CreateInstance(Func<bool> isServerAvailable)
        {
            var deliveryRestrictionsExternalAssignationService
                = new DeliveryRestrictionsExternalAssignationService(GeocodingTimeout, isServerAvailable);
            var deliveryRestrictionsOrderGeocodeService
                = new DeliveryRestrictionsOrderGeocodeService(GeocodingTimeout, isServerAvailable);
            return new DeliveryRestrictionService(deliveryRestrictionsExternalAssignationService, deliveryRestrictionsOrderGeocodeService);
        }
    }
}
