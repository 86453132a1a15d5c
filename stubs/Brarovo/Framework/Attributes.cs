// Stand-in for the maker's copy of the JetBrains nullability annotations (Brarovo.Framework.Attributes.JetBrains).
using System;

namespace Brarovo.Framework.Attributes.JetBrains
{
    [AttributeUsage(AttributeTargets.All)]
    public sealed class NotNullAttribute : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.All)]
    public sealed class CanBeNullAttribute : Attribute
    {
    }
}
