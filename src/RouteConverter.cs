using System.Reflection;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;
using MauiRouteApp.Datatier.Maindefs;

namespace MauiRouteApp
{
    /// <summary>
    /// Keeps the route's local copy: its stored members, the photo entries of each order item
    /// (local ones included) and the selected stop, which comes back as the same object as its
    /// entry in stops. Computed read-only properties are left out, so reading does not add to the
    /// lists they return.
    /// </summary>
    public class RouteConverter : JsonConverter
    {
        private const string SelectedStopIdKey = "SelectedStop_id";

        private static readonly JsonSerializer RouteSerializer = JsonSerializer.Create(new JsonSerializerSettings
        {
            ContractResolver = new StoredMembersContractResolver()
        });

        public override bool CanConvert(Type objectType) => objectType == typeof(Route);

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            if (reader.TokenType == JsonToken.Null) return null;

            var jObject = JObject.Load(reader);
            var selectedStopId = (string)jObject[SelectedStopIdKey];
            jObject.Remove(SelectedStopIdKey);

            var route = jObject.ToObject<Route>(RouteSerializer);
            route.SelectedStop = selectedStopId == null ? null : route.GetStopById(selectedStopId);
            return route;
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            var route = (Route)value;
            var jObject = JObject.FromObject(route, RouteSerializer);
            jObject[SelectedStopIdKey] = route.SelectedStop?._id;
            jObject.WriteTo(writer);
        }

        private class StoredMembersContractResolver : DefaultContractResolver
        {
            protected override JsonProperty CreateProperty(MemberInfo member, MemberSerialization memberSerialization)
            {
                var property = base.CreateProperty(member, memberSerialization);
                property.Ignored |= (member is PropertyInfo && !property.Writable) || member.Name == nameof(Route.SelectedStop);
                return property;
            }
        }
    }
}
