using System;
using System.IO;
using System.Net;
using System.Xml.Serialization;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace DRCommon
{
    public static class Utils
    {
        public const string APPLICATION_JSON = "application/json";

        private static readonly JsonSerializerSettings JsonSettings = new JsonSerializerSettings
        {
            Converters = { new StringEnumConverter() }
        };

        /// <summary>
        /// JSON with enums written as their EnumMember strings and DataMember names honoured.
        /// </summary>
        public static string SerializeJSON<T>(this T obj)
        {
            return JsonConvert.SerializeObject(obj, JsonSettings);
        }

        /// <summary>
        /// Returns default(T) for text that does not parse as T.
        /// </summary>
        public static T DeserializeJSON<T>(this string json)
        {
            try
            {
                return JsonConvert.DeserializeObject<T>(json, JsonSettings);
            }
            catch (Exception)
            {
                return default(T);
            }
        }

        /// <summary>
        /// XML form of an object (the settings file).
        /// </summary>
        public static string SerializeObject(this object obj)
        {
            using (var writer = new StringWriter())
            {
                new XmlSerializer(obj.GetType()).Serialize(writer, obj);
                return writer.ToString();
            }
        }

        public static T DeserializeObject<T>(this string xml)
        {
            using (var reader = new StringReader(xml))
            {
                return (T)new XmlSerializer(typeof(T)).Deserialize(reader);
            }
        }

        public static string GetHostName()
        {
            return Dns.GetHostName();
        }

        public static string GetHostFromUrl(string url)
        {
            return new Uri(url).Host;
        }
    }
}
