namespace Brarovo.Front.Api.Tests.Framework.Common
{
    /// <summary>
    /// These limits bound the values the tests generate and check. Rand.GetRandomAmount uses
    /// MinStopListProductRemainingAmount as its floor. The stop-list bounds both have three
    /// decimals, and 999.999 is exactly the largest value GetRandomDouble(3, 3) can yield. The text
    /// limits count C# string characters, which means UTF-16 code units. A surrogate pair therefore
    /// uses two of them.
    /// </summary>
    public static class FrontSystemConstants
    {
        #region Constants taken from Brarovo.Data.Env.Constaints
        /// <summary>
        /// Максимальное кол-во символов в комментарии
        /// </summary>
        public const int MaxCommentLength = 255;

        /// <summary>
        /// Максимальное кол-во символов в комментарии к позиции заказа
        /// </summary>
        public const int MaxOrderItemCommentLength = 255;

        /// <summary>
        /// Максимальное кол-во символов в проблеме доставки
        /// </summary>
        public const int MaxDeliveryProblemCommentLength = 1000;

        /// <summary>
        /// Максимальное кол-во символов в комментарии к клиенту
        /// </summary>
        public const int MaxCustomerCommentLength = 500;

        /// <summary>
        /// Максимальное кол-во символов в комментарии к доставке
        /// </summary>
        public const int MaxDeliveryCommentLength = 500;

        /// <summary>
        /// Максимальное кол-во символов в описании БР
        /// </summary>
        public const int MaxBanquetesAndReservesCommentLength = 250;

        /// <summary>
        /// Максимальное кол-во символов в номере предварительного заказа
        /// </summary>
        public const int MaxPreliminaryOrderNumberLength = 50;

        /// <summary>
        /// Максимальное кол-во символов в имени идентификатора заказа
        /// </summary>
        public const int MaxOrderOriginNameLength = 20;

        /// <summary>
        /// Максимальное кол-во гостей в заказе
        /// </summary>
        public const int MaxGuestModelCount = 50;

        /// <summary>
        /// Максимальное реальное кол-во гостей в заказе
        /// </summary>
        public const int MaxRealGuestCount = 1000;

        /// <summary>
        /// Максимальное кол-во символов в имени гостя
        /// </summary>
        public const int MaxGuestNameLength = 255;

        /// <summary>
        /// Максимальное кол-во символов в имени клиента
        /// </summary>
        public const int MaxCustomerNameLength = 60;

        /// <summary>
        /// Максимальное кол-во символов в фамилии клиента
        /// </summary>
        public const int MaxCustomerSurnameLength = 60;

        /// <summary>
        /// Максимальное кол-во символов в телефончике клиента
        /// </summary>
        public const int MaxPhoneLength = 15;

        /// <summary>
        /// Максимальное кол-во символов в email клиента
        /// </summary>
        public const int MaxEmailLength = 60;

        /// <summary>
        /// Максимальное кол-во символов в номере карты клиента
        /// </summary>
        public const int MaxCustomerCardNumberLength = 60;

        /// <summary>
        /// Максимальное кол-во символов в дополнительной информации в адресе при доставке
        /// </summary>
        public const int MaxAddressAdditionalInfoLength = 500;

        /// <summary>
        /// Максимальная длина поля "Дом" в адресе доставки
        /// </summary>
        public const int AddressHouseMaxLength = 10;

        /// <summary>
        /// Максимальная длина поля "Строение" в адресе доставки
        /// </summary>
        public const int AddressBuildingMaxLength = 10;

        /// <summary>
        /// Максимальная длина поля "Квартира/офис" в адресе доставки
        /// </summary>
        public const int AddressFlatMaxLength = 10;

        /// <summary>
        /// Максимальная длина поля "Подъезд" в адресе доставки
        /// </summary>
        public const int AddressEntranceMaxLength = 10;

        /// <summary>
        /// Максимальная длина поля "Этаж" в адресе доставки
        /// </summary>
        public const int AddressFloorMaxLength = 10;

        /// <summary>
        /// Максимальная длина поля "Домофон" в адресе доставки
        /// </summary>
        public const int AddressDoorphoneMaxLength = 10;

        /// <summary>
        /// Минимальный размер остатка продукта в стоп-листе
        /// </summary>
        public const decimal MinStopListProductRemainingAmount = 0.001m;

        /// <summary>
        /// Максимальный размер остатка продукта в стоп-листе
        /// </summary>
        public const decimal MaxStopListProductRemainingAmount = 999.999m;
        #endregion Constants taken from Brarovo.Data.Env.Constaints
    }
}
