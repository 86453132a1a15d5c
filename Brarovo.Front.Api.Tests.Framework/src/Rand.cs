/*
 * Generates random test data from one shared Random: booleans, numbers, prices, dates, strings
 * from chosen character sets, and random picks, subsets and shuffles of collections. It also has
 * helpers that repeat an action, or build items, a random number of times. Most public generators
 * pass their result through WriteLog, which appends a line to a shared log; GetLog returns that
 * log and empties it, so a test can report the values it was given. The string methods build into
 * one shared StringBuilder and clear it first. Upper bounds mostly follow Random.Next and are
 * excluded, but the char helpers add one so that their upper bound is included.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Brarovo.Front.Api.Tests.Framework.Common;

namespace Brarovo.Front.Api.Tests.Framework
{
    public static class Rand
    {
        /// <summary>
        /// Reused by the string generators; each one clears it before appending and converts it
        /// before returning, so characters from one call do not carry into the next.
        /// </summary>
        private static readonly StringBuilder RandomStringBuilder = new StringBuilder();
        /// <summary>
        /// Single default-seeded generator behind the random values here, so sequences differ
        /// between runs and cannot be replayed from a seed; the log is the record of what was
        /// produced.
        /// </summary>
        private static readonly Random RandomNumbers = new Random();

        /// <summary>
        /// Accumulates one line per logged value until GetLog or ClearLog empties it.
        /// </summary>
        private static readonly StringBuilder Log = new StringBuilder();

        /// <summary>
        /// Full tick span of DateTime, used to scale NextDouble onto the whole calendar range.
        /// </summary>
        private static TimeSpan maxOffset = DateTime.MaxValue - DateTime.MinValue;

        /// <summary>
        /// Returns the text gathered so far and resets the log, so the next logged value starts a
        /// fresh block with its header.
        /// </summary>
        internal static string GetLog()
        {
            var log = Log.ToString();
            Log.Length = 0;

            return log;
        }

        internal static void ClearLog()
        {
            Log.Length = 0;
        }

        /// <summary>
        /// Writes the header first when the log is empty, then the message and value, and returns
        /// the value unchanged so a generator can wrap its result in one expression; a first call
        /// with 42 gives the header line followed by an indented line ending in 42.
        /// </summary>
        private static T WriteLog<T>(string message, T value)
        {
            if (Log.Length == 0)
            {
                Log.Append("Randomizer log:").AppendLine();
            }
            Log.AppendFormat("    {0}{1}", message, value).AppendLine();

            return value;
        }

        // Return random bool value
        public static bool GetRandomBool()
        {
            return WriteLog("Random bool: ", GetRandomBoolInternal());
        }

        /// <summary>
        /// Maps true to 1 and false to -1, so the result is never zero.
        /// </summary>
        public static int GetRandomSignum()
        {
            return WriteLog("Random signum: ", GetRandomBoolInternal() ? 1 : -1);
        }

        // Return random char value
        public static char GetRandomChar()
        {
            return WriteLog("Random char: ", GetRandomCharInternal());
        }

        /// <summary>
        /// Both bounds are char codes and both are inclusive, because the internal helper adds one
        /// to maxValue before calling Random.Next.
        /// </summary>
        public static char GetRandomChar(int minValue, int maxValue)
        {
            return WriteLog("Random char: ", GetRandomCharInternal(minValue, maxValue));
        }

        // Return random decimal value with needed number of digits before and after decimal point
        public static decimal GetRandomDecimal(int maxIntSize, int maxFractSize)
        {
            // The value is produced as a double and then cast, so its digit limits come from
            // GetRandomDoubleInternal.
            return WriteLog("Random decimal: ", (decimal)GetRandomDoubleInternal(maxIntSize, maxFractSize));
        }

        /// <summary>
        /// Scales a draw in [0,1) onto the range and rounds to the given decimals; for 1 to 3 a
        /// draw of 0.25 gives 1.5. Rounding can reach maxDecimal itself. This value is not logged.
        /// </summary>
        public static decimal GetRandomDecimalBetween(decimal minDecimal, decimal maxDecimal, int decimals = 3)
        {
            var diff = maxDecimal - minDecimal;
            return Math.Round((decimal)RandomNumbers.NextDouble() * diff + minDecimal, decimals);
        }

        /// <summary>
        /// Возвращает случайную цену - число в пределах от 0 до 99999.99, округленное до сотых
        /// </summary>
        public static decimal GetRandomPrice()
        {
            // Digit counts are drawn uniformly, so small prices come up far more often than a
            // uniform draw over 0 to 99999.99 would give them.
            return WriteLog("Random price: ", (decimal)GetRandomDoubleInternal(5, 2));
        }

        /// <summary>
        /// Возвращает случайное количество (не меньше минимального допустимого)
        /// </summary>
        public static decimal GetRandomAmount()
        {
            // Up to 999.999 with three fraction digits; a draw of zero is raised to
            // MinStopListProductRemainingAmount, 0.001, so the amount is always positive.
            return WriteLog("Random amount: ", Math.Max((decimal)GetRandomDoubleInternal(3, 3), FrontSystemConstants.MinStopListProductRemainingAmount));
        }

        // Return random double value with needed number of digits before and after decimal point
        public static double GetRandomDouble(int maxIntSize, int maxFractSize)
        {
            return WriteLog("Random double: ", GetRandomDoubleInternal(maxIntSize, maxFractSize));
        }

        // Return random integer value
        public static int GetRandomInt32()
        {
            // Int32.MaxValue is the exclusive upper bound, so that value itself is never returned.
            return WriteLog("Random int: ", GetRandomInt32Internal(Int32.MinValue, Int32.MaxValue));
        }

        // Return random integer value in range [minValue; maxValue)
        public static int GetRandomInt32(int minValue, int maxValue)
        {
            return WriteLog("Random int: ", GetRandomInt32Internal(minValue, maxValue));
        }

        // Return random long value
        public static long GetRandomInt64()
        {
            // Reads eight random bytes as one long, so the whole Int64 range, negatives included,
            // is possible; this value is not logged.
            var buffer = new byte[8];
            RandomNumbers.NextBytes(buffer);
            return BitConverter.ToInt64(buffer, 0);
        }

        // Return random TimeSpan value
        public static TimeSpan GetRandomTimeSpan()
        {
            // Any tick count is accepted, so the span can be negative or thousands of years long.
            return TimeSpan.FromTicks(GetRandomInt64());
        }

        // Return random DateTime value
        public static DateTime GetRandomDateTime()
        {
            // Adds a fraction of the full tick range to MinValue, covering the whole calendar.
            return WriteLog("Random date: ", new DateTime(DateTime.MinValue.Ticks + (long)(RandomNumbers.NextDouble() * maxOffset.Ticks)));
        }

        /// <summary>
        /// The upper bound is DateTime.MaxValue, so the result can be any moment from minValue
        /// onward.
        /// </summary>
        public static DateTime GetRandomDateTime(DateTime minValue)
        {
            return GetRandomDateTime(minValue, DateTime.MaxValue);
        }

        /// <summary>
        /// Equal bounds return minValue; otherwise a fraction of the tick difference is added to
        /// minValue. The result is built from ticks alone, so its Kind is Unspecified whatever the
        /// inputs carried.
        /// </summary>
        public static DateTime GetRandomDateTime(DateTime minValue, DateTime maxValue)
        {
            if (minValue > maxValue)
            {
                throw new ArgumentException("Min value cannot be greater than max value.");
            }
            return WriteLog("Random date: ", new DateTime(minValue.Ticks + (long)(RandomNumbers.NextDouble() * (maxValue.Ticks - minValue.Ticks))));
        }

        /// <summary>
        /// GetRandomInt32(1, 5) excludes 5, so the result is one to four whole hours after the
        /// local current time.
        /// </summary>
        public static DateTime GetRandomDateTimeFromNow()
        {
            return DateTime.Now.AddHours(GetRandomInt32(1, 5));
        }

        /// <summary>
        /// Returns DateTime that is current source hours and minutes shifted by random amount
        /// </summary>
        /// <param name="source">
        /// Shift source
        /// </param>
        public static DateTime ShiftDateTime(DateTime source)
        {
            // Adds 1 to 4 hours and then 5 to 29 minutes, both upper bounds being exclusive; for
            // example 10:00 could become 13:17.
            return source.AddHours(GetRandomInt32(1, 5)).AddMinutes(GetRandomInt32(5, 30));
        }

        // Return random character based string with a given length
        public static string GetRandomString(int length)
        {
            // Characters come from codes 0 to 0xFFFE, so the string may hold control characters
            // and unpaired surrogates.
            RandomStringBuilder.Remove(0, RandomStringBuilder.Length);

            for (var i = 0; i < length; i++)
                RandomStringBuilder.Append(GetRandomCharInternal());

            return WriteLog("Random string: ", RandomStringBuilder.ToString());
        }

        // Return random character based string with a given length
        public static string GetRandomStringWitoutSurrogateSymbols(int length)
        {
            RandomStringBuilder.Remove(0, RandomStringBuilder.Length);

            for (var i = 0; i < length; i++)
            {
                var ch = GetRandomCharInternal();
                // Redraws until the char is not a control, surrogate or line separator, so each
                // position stays a uniform choice among the remaining codes.
                while (
                    char.GetUnicodeCategory(ch) == System.Globalization.UnicodeCategory.Control ||
                    char.GetUnicodeCategory(ch) == System.Globalization.UnicodeCategory.Surrogate ||
                    char.GetUnicodeCategory(ch) == System.Globalization.UnicodeCategory.LineSeparator)
                    ch = GetRandomCharInternal();

                RandomStringBuilder.Append(ch);
            }

            return WriteLog("Random string without surrogate symbols: ", RandomStringBuilder.ToString());
        }

        // Return random string with surrogate symbols
        public static string GetRandomStringSurrogateSymbols(int length)
        {
            RandomStringBuilder.Remove(0, RandomStringBuilder.Length);

            // Writes length / 2 high-low pairs, each a valid supplementary character, so an odd
            // length yields one char fewer: 5 gives 4 chars.
            for (var i = 0; i < length / 2; i++)
            {
                // Bounds are inclusive: D800 to DBFF are the high surrogates and DC00 to DFFF the
                // low ones.
                var highSurrogate = GetRandomCharInternal(0xD800, 0xDBFF);
                RandomStringBuilder.Append(highSurrogate);

                var lowSurrogate = GetRandomCharInternal(0xDC00, 0xDFFF);
                RandomStringBuilder.Append(lowSurrogate);
            }

            return WriteLog("Random string surrogate symbols: ", RandomStringBuilder.ToString());
        }

        // Return random character based string with a given length
        public static string GetRandomStringWithoutSpaces(int length)
        {
            RandomStringBuilder.Remove(0, RandomStringBuilder.Length);

            for (var i = 0; i < length; i++)
            {
                var ch = GetRandomCharInternal();
                // Space separators are skipped by stepping to the next code rather than by
                // redrawing, so U+0020 becomes U+0021 and codes just after space characters turn
                // up more often.
                while (char.GetUnicodeCategory(ch) == System.Globalization.UnicodeCategory.SpaceSeparator)
                {
                    ch++;
                }
                RandomStringBuilder.Append(ch);
            }

            return WriteLog("Random string: ", RandomStringBuilder.ToString());
        }

        // Return random Cyrylic string with the given length
        public static string GetRandomStringCyrilic(int length)
        {
            // Built through the public logged methods, so the log gets two lines per character and
            // none for the whole string; А to Я and а to я are the 32 basic letters of each case
            // and leave out Ё and ё.
            var cyrilicBuilder = new StringBuilder();
            for (var i = 0; i < length; i++)
                cyrilicBuilder.Append(GetRandomBool() ? GetRandomChar('А', 'Я') : GetRandomChar('а', 'я'));

            return cyrilicBuilder.ToString();
        }

        // Return random latin character based string with a given length
        public static string GetRandomStringLatin(int length)
        {
            RandomStringBuilder.Remove(0, RandomStringBuilder.Length);

            // A coin flip picks the case, then a letter comes from the inclusive range.
            for (var i = 0; i < length; i++)
                RandomStringBuilder.Append(GetRandomBoolInternal() ? GetRandomCharInternal('A', 'Z') : GetRandomCharInternal('a', 'z'));

            return WriteLog("Random Latin string: ", RandomStringBuilder.ToString());
        }

        // Return random latin character based string with a given length, between minLength and maxLength inclusive
        public static string GetRandomStringLatin(int minLength, int maxLength)
        {
            // Zero is allowed and yields an empty string.
            if (minLength < 0)
            {
                throw new ArgumentOutOfRangeException("minLength", minLength, "minLength should be greater than or equal to zero");
            }
            if (minLength > maxLength)
            {
                throw new ArgumentOutOfRangeException("minLength", minLength, "minLength should be less than or equal to maxLength");
            }

            // maxLength + 1 makes the upper length inclusive: 3 and 5 give 3, 4 or 5 characters.
            return GetRandomStringLatin(GetRandomInt32(minLength, maxLength + 1));
        }

        // Return a random numeric string with a given length
        public static string GetRandomStringNumber(int length)
        {
            RandomStringBuilder.Length = 0;

            // Digits are drawn independently, so the string can begin with zeros.
            for (var i = 0; i < length; i++)
                RandomStringBuilder.Append(GetRandomCharInternal('0', '9'));

            return WriteLog("Random Latin alphanumeric string: ", RandomStringBuilder.ToString());
        }

        // Return a random latin alphanumeric string with a given length
        public static string GetRandomStringLatinAlphaNum(int length)
        {
            // Each character first picks one of the three ranges with equal odds, so digits make
            // up about a third of the string although they are only 10 of the 62 symbols.
            var availableRanges = new[] { new[] { 'A', 'Z' }, new[] { 'a', 'z' }, new[] { '0', '9' } };

            RandomStringBuilder.Remove(0, RandomStringBuilder.Length);

            for (var i = 0; i < length; i++)
            {
                var rangeIndex = GetRandomInt32Internal(0, 3);
                RandomStringBuilder.Append(GetRandomCharInternal(availableRanges[rangeIndex][0], availableRanges[rangeIndex][1]));
            }

            return WriteLog("Random Latin alphanumeric string: ", RandomStringBuilder.ToString());
        }

        /// <summary>
        /// Draws how many integer and fraction digits to use, then a value of that size. With 3 and
        /// 2 drawn, intPart is below 1000 and fractPart below 100, so 457 and 23 give 457.23; a
        /// count of 0 makes the bound 1, so that part is 0.
        /// </summary>
        private static double GetRandomDoubleInternal(int maxIntSize, int maxFractSize)
        {
            var intCount = GetRandomInt32Internal(0, maxIntSize + 1);
            var fractCount = GetRandomInt32Internal(0, maxFractSize + 1);

            var intPart = GetRandomInt32Internal(0, (int)Math.Pow(10, intCount));
            var fractPart = GetRandomInt32Internal(0, (int)Math.Pow(10, fractCount));

            // fractPart is scaled by 0.1 to the power fractCount; as a double, the sum may differ
            // slightly from the exact decimal digits.
            var fractMultiplier = Math.Pow(0.1, fractCount);
            return fractPart * fractMultiplier + intPart;
        }

        // Returns random bool value (using the Random class)
        private static bool GetRandomBoolInternal()
        {
            return GetRandomInt32Internal(0, 2) == 1;
        }

        // Returns random char value (using the Random class)
        private static char GetRandomCharInternal()
        {
            // The upper bound is exclusive, so codes run from 0 to 0xFFFE and 0xFFFF is never
            // produced.
            return (char)GetRandomInt32Internal(0, ushort.MaxValue);
        }

        /// <summary>
        /// Adds one so maxValue is inclusive; with 'a' and 'z' all 26 lowercase letters are
        /// possible.
        /// </summary>
        private static char GetRandomCharInternal(int minValue, int maxValue)
        {
            return (char)GetRandomInt32Internal(minValue, maxValue + 1);
        }

        // Returns random int value (using the Random class)
        private static int GetRandomInt32Internal(int minValue, int maxValue)
        {
            return RandomNumbers.Next(minValue, maxValue);
        }

        /// <summary>
        /// params lets callers list candidates inline, e.g. GetRandomObject(1, 2, 3).
        /// </summary>
        public static T GetRandomObject<T>(params T[] objects)
        {
            return GetRandom(objects);
        }

        /// <summary>
        /// Copies the sequence into a list so it can be indexed; the sequence is enumerated once.
        /// </summary>
        public static T GetRandom<T>(this IEnumerable<T> objects)
        {
            return GetRandom(objects.ToList());
        }

        public static T GetRandom<T>(this IList<T> objects)
        {
            // GetRandomInt32 excludes Count, so any index drawn is within a non-empty list; an
            // empty list gives index 0, which does not exist.
            return objects[GetRandomInt32(0, objects.Count)];
        }

        public static ICollection<T> GetRandomObjects<T>(IReadOnlyCollection<T> objects)
        {
            if (objects == null) throw new ArgumentNullException("objects");
            // Each element is kept on a fair coin flip, so the result can be empty or hold
            // everything; the flips happen while Shuffle copies the filtered sequence.
            return Shuffle(objects.Where(_ => GetRandomBool()));//Shuffle for extra randomness
        }

        public static ICollection<T> GetRandomObjects<T>(IReadOnlyCollection<T> objects, int minCount)
        {
            if (objects == null) throw new ArgumentNullException("objects");

            // The upper count is the whole collection, so any size from minCount up to every
            // element is possible.
            return GetRandomObjects(objects, minCount, objects.Count);
        }

        /// <summary>
        /// Returns random subset of collection with count between minCount and maxCount
        /// </summary>
        public static ICollection<T> GetRandomObjects<T>(IReadOnlyCollection<T> objects, int minCount, int maxCount)
        {
            if (objects == null) throw new ArgumentNullException("objects");
            if (minCount < 0) throw new ArgumentOutOfRangeException("minCount", minCount, "Minimum count must be non-negative");
            if (minCount > objects.Count)
                throw new ArgumentException("source objects count is less than minCount", "minCount");
            if (maxCount > objects.Count)
                throw new ArgumentException("source objects count is less than maxCount", "maxCount");
            if (minCount > maxCount)
                throw new ArgumentException(string.Format("minCount is greater than maxCount ({0} > {1})", minCount, maxCount));

            // One flag per element: maxCount - minCount coin flips, minCount trues and Count -
            // maxCount falses, so the number of trues lies between minCount and maxCount. With 5
            // elements, 1 and 3 there are 2 flips, 1 true and 2 falses, giving 1 to 3 selected.
            var countIndices = Enumerable.Range(0, maxCount - minCount).Select(_ => GetRandomBool())
                                        .Concat(Enumerable.Repeat(true, minCount))
                                        .Concat(Enumerable.Repeat(false, objects.Count - maxCount));

            // Shuffle turns the flags into a list, so each flip is drawn once and the flags can be
            // looked up by element position below.
            var shuffledIndices = Shuffle(countIndices);

            // Element i is kept when flag i is true; the final shuffle also randomises the order
            // of the kept elements.
            return Shuffle(objects.Where((_, index) => shuffledIndices[index])); //Last shuffle for extra randomness
        }

        /// <summary>
        /// Fisher-Yates: k is drawn from 0 to n - 1 before n is decremented, so the last unsettled
        /// slot swaps with any earlier slot or with itself, giving every order equal odds.
        /// </summary>
        public static void ShuffleInPlace<T>(IList<T> items)
        {
            var n = items.Count;
            while (n > 1)
            {
                var k = RandomNumbers.Next(n);
                n--;
                var value = items[n];
                items[n] = items[k];
                items[k] = value;
            }
        }

        /// <summary>
        /// Mixing elements in items collection
        /// </summary>
        /// <returns>mixed collection</returns>
        public static IList<T> Shuffle<T>(IEnumerable<T> items)
        {
            // Copies the input, so the caller's sequence is left untouched and a lazy query is
            // evaluated once.
            var list = new List<T>(items);
            ShuffleInPlace(list);
            return list;
        }

        public static void ExecuteSeveralTimes(Action action)
        {
            // Runs 1 to 9 times, since the maximum passed on is exclusive.
            ExecuteSeveralTimes(action, 1, 10);
        }

        public static void ExecuteSeveralTimes(Action action, int minTimes, int maxTimes)
        {
            // maxTimes is exclusive because it goes through GetRandomInt32.
            ExecuteSeveralTimes(action, GetRandomInt32(minTimes, maxTimes));
        }

        /// <summary>
        /// A count of zero or less runs nothing.
        /// </summary>
        public static void ExecuteSeveralTimes(Action action, int times)
        {
            for (var i = 0; i < times; i++)
            {
                action();
            }
        }

        public static IEnumerable<T> CreateSeveralItems<T>(Func<T> fabric)
        {
            // Creates 1 to 9 items.
            return CreateSeveralItems(fabric, 1, 10);
        }

        public static IEnumerable<T> CreateSeveralItems<T>(Func<T> fabric, int minCount, int maxCount)
        {
            // The count is drawn once here, with maxCount excluded.
            return CreateSeveralItems(fabric, GetRandomInt32(minCount, maxCount));
        }

        public static IEnumerable<T> CreateSeveralItems<T>(Func<T> fabric, int count)
        {
            // Lazy: fabric runs only when the result is enumerated, and again on every later
            // enumeration, so callers that need fixed items should materialise it.
            return Enumerable.Range(0, count).Select(_ => fabric());
        }
    }
}
