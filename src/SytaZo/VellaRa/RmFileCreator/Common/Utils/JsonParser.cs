using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Web.Script.Serialization;

namespace SytaZo.VellaRa.RmFileCreator.Common.Utils
{
    /// <summary>
    /// JSON テキストを解析し、値を取り出します。
    /// Objects come back as Dictionary&lt;string, object&gt;, arrays as object[].
    /// </summary>
    public static class JsonParser
    {
        /// <summary>
        /// Reads the stream from its position to the end and leaves it open. An empty stream
        /// gives null.
        /// </summary>
        public static object Parse(Stream stream)
        {
            using (var reader = new StreamReader(stream, Encoding.UTF8, true, 1024, true))
            {
                return Parse(reader.ReadToEnd());
            }
        }

        public static object Parse(string json)
        {
            if (string.IsNullOrWhiteSpace(json))
            {
                return null;
            }
            return new JavaScriptSerializer().DeserializeObject(json);
        }

        public static object ParseFile(string fileName, Encoding encoding)
        {
            return Parse(File.ReadAllText(fileName, encoding));
        }

        /// <summary>
        /// Returns the value under key converted to T, or default(T) when the object or the key is
        /// missing.
        /// </summary>
        public static T JsonWalk<T>(object json, string key)
        {
            return JsonWalk<T>(json, key, default(T));
        }

        public static T JsonWalk<T>(object json, string key, T defaultValue)
        {
            var dict = json as IDictionary<string, object>;
            object value;
            if (dict == null || !dict.TryGetValue(key, out value) || value == null)
            {
                return defaultValue;
            }
            if (value is T)
            {
                return (T)value;
            }
            return (T)Convert.ChangeType(value, typeof(T), CultureInfo.InvariantCulture);
        }
    }
}
