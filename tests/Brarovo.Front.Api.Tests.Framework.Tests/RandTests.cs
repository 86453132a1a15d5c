/*
 * Checks the Rand helpers only through what they return: string lengths and character sets,
 * numeric, price and date ranges, picks and shuffles drawn from a source, how many times the
 * repeat helpers run, and which exception each kind of bad bound throws. Results that vary between
 * runs are asserted inside ExecuteSeveralTimes, so such a bound is checked over 50 or 200 draws
 * rather than one.
 */
using System;
using System.Globalization;
using System.Linq;
using Brarovo.Front.Api.Tests.Framework.Common;
using NUnit.Framework;

namespace Brarovo.Front.Api.Tests.Framework.Tests
{
    [TestFixture]
    public class RandTests
    {
        [Test]
        public void StringsHaveTheRequestedLengthAndAlphabet()
        {
            // The patterns are anchored with ^ and $, so one character outside the set fails the
            // match; the Cyrillic ranges А-Я and а-я leave out Ё and ё.
            Assert.That(Rand.GetRandomStringLatin(40), Has.Length.EqualTo(40).And.Match("^[A-Za-z]+$"));
            Assert.That(Rand.GetRandomStringCyrilic(40), Has.Length.EqualTo(40).And.Match("^[А-Яа-я]+$"));
            Assert.That(Rand.GetRandomStringNumber(40), Has.Length.EqualTo(40).And.Match("^[0-9]+$"));
            Assert.That(Rand.GetRandomStringLatinAlphaNum(40), Has.Length.EqualTo(40).And.Match("^[A-Za-z0-9]+$"));
            Assert.That(Rand.GetRandomString(40), Has.Length.EqualTo(40));

            var withoutSpaces = Rand.GetRandomStringWithoutSpaces(500);
            Assert.That(withoutSpaces, Has.Length.EqualTo(500));
            // Only the SpaceSeparator category is ruled out here, so tabs and line breaks, which
            // are control characters, would not fail this assertion.
            Assert.That(withoutSpaces.Any(c => char.GetUnicodeCategory(c) == UnicodeCategory.SpaceSeparator), Is.False);

            var printable = Rand.GetRandomStringWitoutSurrogateSymbols(500);
            Assert.That(printable, Has.Length.EqualTo(500));
            Assert.That(printable.Any(c => char.IsControl(c) || char.IsSurrogate(c)
                || char.GetUnicodeCategory(c) == UnicodeCategory.LineSeparator), Is.False);

            // For a requested length of 41 the test expects 40 characters, that is 20 whole
            // surrogate pairs; the loop reads chars i and i + 1, so it relies on an even length to
            // stay in bounds.
            var surrogates = Rand.GetRandomStringSurrogateSymbols(41);
            Assert.That(surrogates, Has.Length.EqualTo(40));
            for (var i = 0; i < surrogates.Length; i += 2)
                Assert.That(char.IsSurrogatePair(surrogates[i], surrogates[i + 1]), Is.True);

            // With a minimum and a maximum, the string length is expected to include both ends, 2
            // to 4.
            Rand.ExecuteSeveralTimes(() =>
                Assert.That(Rand.GetRandomStringLatin(2, 4).Length, Is.InRange(2, 4)), 50);
        }

        [Test]
        public void NumbersAndDatesStayInTheirRanges()
        {
            Rand.ExecuteSeveralTimes(() =>
            {
                // The Int32 upper bound is expected to be exclusive, (-5, 5) giving -5 to 4, while
                // the decimal bounds on the next line are checked as inclusive.
                Assert.That(Rand.GetRandomInt32(-5, 5), Is.InRange(-5, 4));
                Assert.That(Rand.GetRandomDecimalBetween(1.5m, 2.5m, 2), Is.InRange(1.5m, 2.5m));
                // The range 0 to 99.999 allows at most two integer digits and three decimal
                // places.
                Assert.That(Rand.GetRandomDecimal(2, 3), Is.InRange(0m, 99.999m));

                var price = Rand.GetRandomPrice();
                Assert.That(price, Is.InRange(0m, 99999.99m));
                // Multiplying by 100 and truncating leaves the value unchanged only when it has at
                // most two decimal places: 12.34 gives 1234 both ways, while 12.345 gives 1234.5
                // against 1234.
                Assert.That(price * 100, Is.EqualTo(Math.Truncate(price * 100)));
                Assert.That(Rand.GetRandomAmount(), Is.InRange(FrontSystemConstants.MinStopListProductRemainingAmount, 999.999m));

                var from = new DateTime(2024, 1, 1, 12, 0, 0);
                Assert.That(Rand.GetRandomDateTime(from, from.AddMinutes(3)), Is.InRange(from, from.AddMinutes(3)));
            }, 200);

            var start = new DateTime(2024, 1, 1);
            var dates = Enumerable.Range(0, 20).Select(_ => Rand.GetRandomDateTime(start, start.AddYears(10))).ToList();
            Assert.That(dates, Is.All.InRange(start, start.AddYears(10)));
            // The earliest and latest of twenty dates over ten years must be more than a day
            // apart, which fails if the generator keeps returning nearly the same date.
            Assert.That(dates.Max() - dates.Min(), Is.GreaterThan(TimeSpan.FromDays(1)));
            // Without bounds, at least one of 20 dates must fall after year 1, so the default
            // range cannot collapse onto DateTime.MinValue.
            Assert.That(Enumerable.Range(0, 20).Max(_ => Rand.GetRandomDateTime().Year), Is.GreaterThan(1));
        }

        [Test]
        public void PicksSubsetsAndShufflesComeFromTheSource()
        {
            var source = Enumerable.Range(1, 10).ToList();

            Assert.That(source, Has.Member(source.GetRandom()));
            Assert.That(new[] { "a", "b" }, Has.Member(Rand.GetRandomObject("a", "b")));
            Assert.That(Rand.Shuffle(source), Is.EquivalentTo(source));
            Assert.That(Rand.GetRandomObjects(source), Is.SubsetOf(source).And.Unique);

            Rand.ExecuteSeveralTimes(() =>
            {
                var subset = Rand.GetRandomObjects(source, 3, 6);
                Assert.That(subset.Count, Is.InRange(3, 6));
                Assert.That(subset, Is.SubsetOf(source).And.Unique);
                // With only a minimum of 8, the size may run up to all 10 source items.
                Assert.That(Rand.GetRandomObjects(source, 8).Count, Is.InRange(8, 10));
            }, 50);
        }

        [Test]
        public void RepeatsAndItemFactoriesRunTheGivenNumberOfTimes()
        {
            var calls = 0;
            Rand.ExecuteSeveralTimes(() => calls++, 7);
            Assert.That(calls, Is.EqualTo(7));

            calls = 0;
            Rand.ExecuteSeveralTimes(() => calls++, 2, 5);
            // With 2 and 5 the call count is expected in 2 to 4, so this upper bound is exclusive,
            // as for GetRandomInt32 and unlike the string length bounds.
            Assert.That(calls, Is.InRange(2, 4));

            Assert.That(Rand.CreateSeveralItems(() => "x", 4).ToList(), Is.EqualTo(new[] { "x", "x", "x", "x" }));
            Assert.That(Rand.CreateSeveralItems(() => 1, 2, 5).Count(), Is.InRange(2, 4));
        }

        [Test]
        public void InvalidArgumentsAreRefused()
        {
            var source = new[] { 1, 2, 3 };

            Assert.Throws<ArgumentOutOfRangeException>(() => Rand.GetRandomStringLatin(-1, 3));
            // For strings a minimum above the maximum throws ArgumentOutOfRangeException, whereas
            // the same case for GetRandomObjects below throws ArgumentException.
            Assert.Throws<ArgumentOutOfRangeException>(() => Rand.GetRandomStringLatin(4, 3));
            Assert.Throws<ArgumentOutOfRangeException>(() => Rand.GetRandomObjects(source, -1, 2));
            // Assert.Throws matches the exact type, so these three calls must throw
            // ArgumentException itself, not a subclass such as ArgumentOutOfRangeException; they
            // cover a minimum above the maximum (4, 3 and 3, 2) and a maximum above the three
            // source items (1, 4).
            Assert.Throws<ArgumentException>(() => Rand.GetRandomObjects(source, 4, 3));
            Assert.Throws<ArgumentException>(() => Rand.GetRandomObjects(source, 1, 4));
            Assert.Throws<ArgumentException>(() => Rand.GetRandomObjects(source, 3, 2));
            Assert.Throws<ArgumentException>(() => Rand.GetRandomDateTime(DateTime.Today, DateTime.Today.AddDays(-1)));
            Assert.Throws<ArgumentNullException>(() => Rand.GetRandomObjects<int>(null));
        }
    }
}
