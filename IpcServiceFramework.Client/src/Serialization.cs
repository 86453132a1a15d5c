/*
 * Turns IPC messages into UTF-8 JSON bytes and back with Json.NET's default settings. It also
 * converts loosely typed values to a required type by passing them through a JToken.
 */
using System;
using System.Text;
using IpcServiceFramework.Data.Exceptions;
using IpcServiceFramework.Interfaces;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace IpcServiceFramework
{
    /// <summary>
    /// Serializes messages as UTF-8 JSON.
    /// </summary>
    public class DefaultIpcMessageSerializer : IIpcMessageSerializer
    {
        public byte[] Serialize(object message)
        {
            return Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(message));
        }

        public object Deserialize(byte[] binary, Type type)
        {
            try
            {
                // Only a JsonException is wrapped. Other exceptions pass through unchanged, such
                // as the ArgumentNullException that GetString raises for a null array.
                return JsonConvert.DeserializeObject(Encoding.UTF8.GetString(binary), type);
            }
            catch (JsonException e)
            {
                throw new IpcSerializationException($"Unable to deserialize a message as '{type.Name}'.", e);
            }
        }
    }

    /// <summary>
    /// Converts values that JSON left as numbers, strings or objects back to the types that they were sent as.
    /// </summary>
    public class DefaultValueConverter : IValueConverter
    {
        public bool TryConvert(object origValue, Type destType, out object destValue)
        {
            try
            {
                // Null, and values already of the target type, come back as they are, even when
                // destType is a value type. Anything else is rebuilt, so a long 5 becomes the int
                // 5 and the string "42" becomes the int 42.
                destValue = origValue == null || destType.IsInstanceOfType(origValue)
                    ? origValue
                    : JToken.FromObject(origValue).ToObject(destType);
                return true;
            }
            catch (Exception e) when (e is JsonException || e is ArgumentException || e is FormatException || e is InvalidCastException
                || e is OverflowException)
            {
                // A failed conversion gives false and null, for example 3000000000 into int, which
                // raises OverflowException. Exceptions of types not listed in the filter still
                // propagate.
                destValue = null;
                return false;
            }
        }
    }
}
