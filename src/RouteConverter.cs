using System.Reflection;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using MauiRouteApp.Datatier.Maindefs;

namespace MauiRouteApp
{
    /// <summary>
    /// Keeps the route's local copy: its stored members, the photo entries of each order item
    /// (local ones included) and the selected stop with its unsaved edits. Computed read-only
    /// properties are left out, so reading does not add to the lists they return.
    /// </summary>
    public class RouteConverter : JsonConverter
    {
        private static readonly JsonSerializer RouteSerializer = JsonSerializer.Create(new JsonSerializerSettings
        {
            ContractResolver = new StoredMembersContractResolver()
        });

        public override bool CanConvert(Type objectType) => objectType == typeof(Route);

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            return RouteSerializer.Deserialize<Route>(reader);
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            RouteSerializer.Serialize(writer, value);
        }

        private class StoredMembersContractResolver : DefaultContractResolver
        {
            protected override JsonProperty CreateProperty(MemberInfo member, MemberSerialization memberSerialization)
            {
                var property = base.CreateProperty(member, memberSerialization);
                property.Ignored |= member is PropertyInfo && !property.Writable;
                return property;
            }
        }
    }
}
