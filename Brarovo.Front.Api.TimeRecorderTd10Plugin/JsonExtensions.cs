/*
 * Provides shared Newtonsoft.Json helpers that all work from one static settings object. The
 * static constructor configures that object once, and the string and byte-array overloads pass it
 * on each call. The settings use camel-case names, indented output and populated defaults.
 * FromJsonObject instead uses a serializer built from the same settings to convert one object into
 * another type.
 */
using System;
using System.IO;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;

namespace Brarovo.Front.Api.TimeRecorderTd10Plugin
{
    internal static class JsonExtensions
    {
        private static readonly JsonSerializerSettings jsonSettings = new JsonSerializerSettings();
        private static readonly JsonSerializer jsonSerializer;

        static JsonExtensions()
        {
            // Initialization has to run before the serializer is created, because
            // JsonSerializer.Create takes the settings as they are at that moment; reversing the
            // two lines would give FromJsonObject a serializer without camel-case names.
            jsonSettings.Initialize();
            jsonSerializer = JsonSerializer.Create(jsonSettings);
        }

        public static void Initialize(this JsonSerializerSettings settings)
        {
            settings.SetupDefaults();
        }

        internal static void SetupDefaults(this JsonSerializerSettings settings)
        {
            // The two false arguments keep dictionary keys and names set explicitly by attributes
            // as written. IgnoreSerializableInterface makes ISerializable types serialize by their
            // members.
            settings.ContractResolver = new CamelCasePropertyNamesContractResolver
            {
                IgnoreSerializableInterface = true,
                NamingStrategy = new CamelCaseNamingStrategy(false, false)
            };
            settings.Formatting = Formatting.Indented;
            // Populate still writes default values, and on read it fills members missing from the
            // JSON with their [DefaultValue] value.
            settings.DefaultValueHandling = DefaultValueHandling.Populate;
        }

        public static string ToJson<T>(this T value)
        {
            return JsonConvert.SerializeObject(value, jsonSettings);
        }

        public static T FromJson<T>(this string value)
        {
            return JsonConvert.DeserializeObject<T>(value, jsonSettings);
        }

        public static object FromJson(this string value)
        {
            return JsonConvert.DeserializeObject(value, jsonSettings);
        }

        public static object FromJson(this string value, Type type)
        {
            return JsonConvert.DeserializeObject(value, type, jsonSettings);
        }

        public static T FromJson<T>(this byte[] value)
        {
            return JsonConvert.DeserializeObject<T>(Encoding.UTF8.GetString(value), jsonSettings);
        }

        public static object FromJson(this byte[] value)
        {
            return JsonConvert.DeserializeObject(Encoding.UTF8.GetString(value), jsonSettings);
        }

        public static T FromJsonObject<T>(this object value)
        {
            // Converts by round-tripping through a JObject with the shared serializer, so names
            // are camel-cased on the way out and matched on the way in. A value that does not
            // serialize to a JSON object, such as a list or a number, makes JObject.FromObject
            // throw.
            return JObject.FromObject(value, jsonSerializer).ToObject<T>(jsonSerializer);
        }
    }
}
