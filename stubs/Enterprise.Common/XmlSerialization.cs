// Replacement of the maker's framework (Enterprise.Common.XmlSerialization): serializer providers over
// System.Xml.Serialization.XmlSerializer. See the README.
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Xml.Serialization;

namespace Enterprise.Common.XmlSerialization
{
    public interface IXmlSerializerProvider
    {
        XmlSerializer GetSerializer(Type type);

        T Deserialize<T>(string serialized);

        string Serialize<T>(T value);
    }

    /// <summary>
    /// Serializes and deserializes with the serializer that <see cref="GetSerializer"/> gives.
    /// </summary>
    public abstract class XmlSerializerProviderBase : IXmlSerializerProvider
    {
        public abstract XmlSerializer GetSerializer(Type type);

        public virtual T Deserialize<T>(string serialized)
        {
            using (var reader = new StringReader(serialized))
            {
                return (T)GetSerializer(typeof(T)).Deserialize(reader);
            }
        }

        public virtual string Serialize<T>(T value)
        {
            using (var writer = new StringWriter())
            {
                GetSerializer(typeof(T)).Serialize(writer, value);
                return writer.ToString();
            }
        }
    }

    /// <summary>
    /// Keeps each serializer that the inner provider gives, so that it is made once per type.
    /// </summary>
    public class XmlSerializersCache : XmlSerializerProviderBase
    {
        private readonly IXmlSerializerProvider _innerProvider;
        private readonly ConcurrentDictionary<Type, XmlSerializer> _serializers = new ConcurrentDictionary<Type, XmlSerializer>();

        public XmlSerializersCache(IXmlSerializerProvider innerProvider)
        {
            _innerProvider = innerProvider;
        }

        public override XmlSerializer GetSerializer(Type type)
        {
            return _serializers.GetOrAdd(type, _innerProvider.GetSerializer);
        }
    }

    /// <summary>
    /// Serializes a Nullable&lt;T&gt; as its value, and a null one as an empty string.
    /// </summary>
    public class NullableTypesSupportingXmlSerializersProvider : XmlSerializerProviderBase
    {
        private readonly IXmlSerializerProvider _innerProvider;

        public NullableTypesSupportingXmlSerializersProvider(IXmlSerializerProvider innerProvider)
        {
            _innerProvider = innerProvider;
        }

        public override XmlSerializer GetSerializer(Type type)
        {
            return _innerProvider.GetSerializer(Nullable.GetUnderlyingType(type) ?? type);
        }

        public override T Deserialize<T>(string serialized)
        {
            return IsNullable<T>() && string.IsNullOrEmpty(serialized) ? default(T) : base.Deserialize<T>(serialized);
        }

        public override string Serialize<T>(T value)
        {
            return IsNullable<T>() && value == null ? string.Empty : base.Serialize(value);
        }

        private static bool IsNullable<T>()
        {
            return Nullable.GetUnderlyingType(typeof(T)) != null;
        }
    }

    /// <summary>
    /// Gives the serializers of the named serializer set; here they are generated from the types at run time.
    /// </summary>
    public class StoredXmlSerializersProvider : XmlSerializerProviderBase
    {
        private readonly string _storedSerializersName;

        public StoredXmlSerializersProvider(string storedSerializersName)
        {
            _storedSerializersName = storedSerializersName;
        }

        public override XmlSerializer GetSerializer(Type type)
        {
            return new XmlSerializer(type);
        }
    }
}
