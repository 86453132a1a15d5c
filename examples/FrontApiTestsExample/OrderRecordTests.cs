/*
 * Checks that the random order data from the test framework respects the front's limits. SetUp
 * fills each field from Rand, with bounds taken from FrontSystemConstants. The single test asserts
 * every field against the same constants and logs the values.
 */
using System;
using System.Linq;
using Brarovo.Front.Api.Tests.Framework;
using Brarovo.Front.Api.Tests.Framework.Common;
using NUnit.Framework;

namespace FrontApiTestsExample
{
    public class OrderRecordTests : TestFixtureBase
    {
        private string customerName;
        private string phone;
        private string comment;
        private decimal[] amounts;
        private int guests;
        private DateTime deliveryDate;

        protected override void SetUp()
        {
            customerName = Rand.GetRandomStringLatin(1, FrontSystemConstants.MaxCustomerNameLength);
            phone = Rand.GetRandomStringNumber(FrontSystemConstants.MaxPhoneLength);
            comment = Rand.GetRandomStringWitoutSurrogateSymbols(FrontSystemConstants.MaxCommentLength);
            amounts = Rand.CreateSeveralItems(Rand.GetRandomAmount).ToArray();
            // The upper bound is passed as MaxGuestModelCount + 1, while the assertion below stops
            // at MaxGuestModelCount. The test therefore passes only if that bound is exclusive, as
            // in Random.Next.
            guests = Rand.GetRandomInt32(1, FrontSystemConstants.MaxGuestModelCount + 1);
            deliveryDate = Rand.ShiftDateTime(DateTime.Now);
        }

        [Test]
        public void RandomOrderFitsTheFrontLimits()
        {
            Assert.That(customerName.Length, Is.InRange(1, FrontSystemConstants.MaxCustomerNameLength));
            Assert.That(phone.Length, Is.LessThanOrEqualTo(FrontSystemConstants.MaxPhoneLength));
            Assert.That(comment.Length, Is.LessThanOrEqualTo(FrontSystemConstants.MaxCommentLength));
            Assert.That(amounts, Is.All.InRange(FrontSystemConstants.MinStopListProductRemainingAmount,
                FrontSystemConstants.MaxStopListProductRemainingAmount));
            Assert.That(guests, Is.InRange(1, FrontSystemConstants.MaxGuestModelCount));
            // The shifted date is compared with a later reading of the clock, so it must be ahead
            // of the time SetUp ran by more than the time that has passed since.
            Assert.That(deliveryDate, Is.GreaterThan(DateTime.Now));
            TestContext.WriteLine($"Order of {customerName} ({phone}), {guests} guests, {amounts.Length} items, at {deliveryDate}");
        }
    }
}
