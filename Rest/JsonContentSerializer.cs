/*
 * Serializes request content to JSON and parses response text back. It uses camel-cased property
 * names, ISO dates in UTC and no type names, and it omits null members. TimeSpan values travel as
 * a number of milliseconds through TimeSpanConverter. RestClient reads ContentType, Accept and
 * Encoding from this serializer to set the request headers and the stream encodings.
 */
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace Rest
{
    public class JsonContentSerializer : IContentSerializer
    {
        private const string JsonContentType = @"application/json";

        private readonly JsonSerializerSettings jsonSerializerSettings = new JsonSerializerSettings
        {
            DateFormatHandling = DateFormatHandling.IsoDateFormat,
            ContractResolver = new CamelCasePropertyNamesContractResolver(),
            NullValueHandling = NullValueHandling.Ignore,
            TypeNameHandling = TypeNameHandling.None,
            DateTimeZoneHandling = DateTimeZoneHandling.Utc
        };

        public JsonContentSerializer()
        {
            // UTF-8 without a byte order mark, so written bodies do not begin with BOM bytes.
            Encoding = new UTF8Encoding(false);
            ContentType = JsonContentType;
            Accept = JsonContentType;
            // Registered on the shared settings object, so both Serialize and Deserialize apply
            // it.
            jsonSerializerSettings.Converters.Add(new TimeSpanConverter());
        }

        public string ContentType { get; set; }

        public string Accept { get; set; }
        
        public Encoding Encoding { get; set; }

        public virtual TResult Deserialize<TResult>(string value)
        {
            TResult result = default(TResult);
            // Null, empty or whitespace text yields default(TResult), for example null for a class
            // or 0 for int, instead of a parse error.
            if (!string.IsNullOrWhiteSpace(value))
            {
                result = JsonConvert.DeserializeObject<TResult>(value, jsonSerializerSettings);
            }
            return result;
        }

        public virtual string Serialize(object value, bool indent)
        {
            string data = null;
            // A null value gives null, which RestClient treats as no body.
            if (value != null)
            {
                // Indentation is switched on the shared settings object and restored after the
                // call, so one indented call does not leave later calls indented.
                var formatting = jsonSerializerSettings.Formatting;
                if (indent)
                {
                    jsonSerializerSettings.Formatting = Formatting.Indented;
                }
                data = JsonConvert.SerializeObject(value, jsonSerializerSettings);
                jsonSerializerSettings.Formatting = formatting;
            }
            return data;
        }
    }

    public class TimeSpanConverter : JsonConverter
    {
        public override bool CanConvert(System.Type objectType)
        {
            return objectType == typeof(System.TimeSpan) || objectType == typeof(System.TimeSpan?);
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            // A TimeSpan of 1.5 seconds is written as 1500.
            serializer.Serialize(writer, ((System.TimeSpan)value).TotalMilliseconds);
        }

        public override object ReadJson(JsonReader reader, System.Type objectType, object existingValue, JsonSerializer serializer)
        {
            // A JSON number is read as milliseconds, so 250 becomes 00:00:00.25.
            return System.TimeSpan.FromMilliseconds(serializer.Deserialize<double>(reader));
        }
    }
}
