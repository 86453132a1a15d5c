// Stand-in for the maker's XML serialization (Brarovo.Framework.Common.XmlSerialization and
// Brarovo.Framework.Data): XML through the BCL's DataContractSerializer.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization;
using System.Xml;
using Brarovo.Framework.Data;

namespace Brarovo.Framework.Common.XmlSerialization
{
    public static class Serializer
    {
        /// <param name="useRegisteredTypes">Whether the types registered by EntitiesRegistryBase.AddType are known
        /// types, so that members declared as object or as a base type can hold them.</param>
        public static string Serialize<T>(T value, bool useRegisteredTypes = false)
        {
            using (var writer = new StringWriter())
            {
                using (var xml = XmlWriter.Create(writer, new XmlWriterSettings { Indent = true, OmitXmlDeclaration = true }))
                    Create<T>(useRegisteredTypes).WriteObject(xml, value);
                return writer.ToString();
            }
        }

        /// <param name="useRegisteredTypes">See <see cref="Serialize{T}"/>.</param>
        public static T Deserialize<T>(string data, bool useRegisteredTypes = false)
        {
            using (var xml = XmlReader.Create(new StringReader(data)))
                return (T)Create<T>(useRegisteredTypes).ReadObject(xml);
        }

        private static DataContractSerializer Create<T>(bool useRegisteredTypes) =>
            new DataContractSerializer(typeof(T), useRegisteredTypes ? EntitiesRegistryBase.Types : null);
    }
}

namespace Brarovo.Framework.Data
{
    public abstract class EntitiesRegistryBase
    {
        private static readonly Dictionary<string, Type> RegisteredTypes = new Dictionary<string, Type>();

        internal static IEnumerable<Type> Types
        {
            get
            {
                lock (RegisteredTypes)
                    return new List<Type>(RegisteredTypes.Values);
            }
        }

        public static void AddType(Type type, string name)
        {
            lock (RegisteredTypes)
                RegisteredTypes[name] = type;
        }
    }
}
