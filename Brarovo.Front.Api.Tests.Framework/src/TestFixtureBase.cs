/*
 * NUnit base fixture whose attributed set-up and tear-down methods call virtual hooks, so derived
 * fixtures override plain SetUp and TearDown without attributes. A recursive helper gathers the
 * instance fields of a fixture type and of each ancestor below this base.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using NUnit.Framework;

namespace Brarovo.Front.Api.Tests.Framework
{
    [TestFixture]
    public abstract class TestFixtureBase
    {
        [SetUp]
        public void BaseSetUp()
        {
            SetUp();
        }

        [TearDown]
        public void BaseTearDown()
        {
            TearDown();
        }

        protected virtual void SetUp()
        {
        }

        protected virtual void TearDown()
        {
        }

        private static IEnumerable<FieldInfo> GetFields(System.Type type)
        {
            var instanceFields = type.GetFields(BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Public);
            // Private fields of a base class are not returned for the derived type, so the walk
            // climbs the hierarchy and stops at the first type whose base is TestFixtureBase.
            return type.BaseType == typeof(TestFixtureBase)
                ? instanceFields
                : instanceFields.Concat(GetFields(type.BaseType));
        }
    }
}
