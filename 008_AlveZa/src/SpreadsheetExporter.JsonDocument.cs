/*
 * Parses JSON into plain nested dictionaries, lists and primitive values, so later code can read
 * it without Newtonsoft types. A document can come from text or from a reader positioned inside a
 * larger stream, and its top-level value must be an object for the Root cast to succeed.
 */
using Jint;
using Newtonsoft.Json;
using System;
using System.Text;
using Encoding = System.Text.Encoding;
using System.Collections.Generic;
using static AlveZa.Report;
using Dynamic = System.Dynamic;

internal sealed partial class SpreadsheetExporter
{
    public sealed partial class JsonDocument
    {
        private Newtonsoft.Json.JsonReader jsonReader;
        public Dictionary<string, Object> Root;

        internal JsonDocument(string text)
            : this(new JsonTextReader(new System.IO.StringReader(text)))
        {
        }

        /// <summary>The object the reader is at (or at the name of), or a string that holds one.</summary>
        internal JsonDocument(Newtonsoft.Json.JsonReader reader)
        {
            jsonReader = reader;
            // A fresh reader has not read anything yet, and a reader on a property name sits
            // before its value, so one Read moves to the value itself.
            if (reader.TokenType == JsonToken.None || reader.TokenType == JsonToken.PropertyName)
                reader.Read();
            // A string value is treated as JSON text nested in the outer document and parsed on
            // its own. Any other value is read from the reader, which moves the reader past that
            // value.
            var token = reader.TokenType == JsonToken.String
                ? Newtonsoft.Json.Linq.JToken.Parse((string)reader.Value)
                : Newtonsoft.Json.Linq.JToken.ReadFrom(reader);
            Root = (Dictionary<string, Object>)ToPlain(token);
        }

        private static Object ToPlain(Newtonsoft.Json.Linq.JToken token)
        {
            if (token is Newtonsoft.Json.Linq.JObject jObject)
            {
                var result = new Dictionary<string, Object>();
                foreach (var property in jObject.Properties())
                    result[property.Name] = ToPlain(property.Value);
                return result;
            }
            if (token is Newtonsoft.Json.Linq.JArray jArray)
            {
                var result = new List<Object>();
                foreach (var item in jArray)
                    result.Add(ToPlain(item));
                return result;
            }
            // Anything that is not an object or an array is cast to JValue and unwrapped, so a
            // JSON null becomes a null entry.
            return ((Newtonsoft.Json.Linq.JValue)token).Value;
        }
    }
}
