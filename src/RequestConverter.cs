/*
 * Serializes any Request through a private serializer whose contract resolver marks each member
 * that carries JsonRequestIgnoreAttribute as ignored. Writing never uses the serializer handed in,
 * so that serializer's settings and converters have no effect on the request's output. Reading is
 * turned off.
 */
using System.Reflection;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using MauiRouteApp.Datatier.Messages;

namespace MauiRouteApp
{
    /// <summary>
    /// Writes a request as the server expects it: every member except those marked
    /// JsonRequestIgnore, at any depth.
    /// </summary>
    public class RequestConverter : JsonConverter
    {
        private static readonly JsonSerializer RequestSerializer = JsonSerializer.Create(new JsonSerializerSettings
        {
            ContractResolver = new RequestContractResolver()
        });

        public override bool CanConvert(Type objectType) => typeof(Request).IsAssignableFrom(objectType);

        /// <summary>
        /// With CanRead false, Json.NET does not use this converter when reading, so ReadJson is
        /// never called through it.
        /// </summary>
        public override bool CanRead => false;

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            throw new NotSupportedException();
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            RequestSerializer.Serialize(writer, value);
        }

        private class RequestContractResolver : DefaultContractResolver
        {
            protected override JsonProperty CreateProperty(MemberInfo member, MemberSerialization memberSerialization)
            {
                var property = base.CreateProperty(member, memberSerialization);
                // The |= keeps members that Json.NET already ignores, such as those marked
                // JsonIgnore; the attribute can only add to the ignored set.
                property.Ignored |= member.IsDefined(typeof(JsonRequestIgnoreAttribute), true);
                return property;
            }
        }
    }
}
