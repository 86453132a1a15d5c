/*
 * Checks that TestFixtureBase runs the overridden SetUp before each test and TearDown after it,
 * counting both calls in static fields.
 */
using NUnit.Framework;

namespace Brarovo.Front.Api.Tests.Framework.Tests
{
    public class TestFixtureBaseTests : TestFixtureBase
    {
        private static int setUps;
        private static int tearDowns;

        protected override void SetUp()
        {
            setUps++;
        }

        protected override void TearDown()
        {
            tearDowns++;
        }

        [TestCase(1)]
        [TestCase(2)]
        public void SetUpAndTearDownOverridesRunAroundEachTest(int run)
        {
            // During a test SetUp has run once more than TearDown; with two cases, the second
            // passes only if the first one's TearDown ran.
            Assert.That(setUps, Is.EqualTo(tearDowns + 1));
        }
    }
}
