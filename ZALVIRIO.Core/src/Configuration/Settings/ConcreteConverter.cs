/*
 * Holds two Json.NET converters. ConcreteConverter<T> claims every type and reads any value as T,
 * writing it back unchanged. AppAccountConverter answers each request for IAppAccount with a new
 * AppAccount, which the base converter then fills from the JSON.
 */
using Newtonsoft.Json;
using System;

namespace ZALVIRIO.Configuration.Settings
{
        public class ConcreteConverter<T> : JsonConverter
            {
                /// <summary>
                /// Returning true lets it handle whatever type it is attached to.
                /// </summary>
                public override bool CanConvert(Type objectType)
                {
                    return true;
                }

                public override object ReadJson(JsonReader reader, Type objectType, object existingValue,
                    JsonSerializer serializer)
                {
                    return serializer.Deserialize<T>(reader);
                }

                public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
                {
                    serializer.Serialize(writer, value);
                }
        }

    public class AppAccountConverter : Newtonsoft.Json.Converters.CustomCreationConverter<IAppAccount>
    {
        public override IAppAccount Create(Type objectType)
        {
            return new AppAccount();
        }
    }
}
