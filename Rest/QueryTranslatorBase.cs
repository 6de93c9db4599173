/*
 * Turns a query object into a URL query string by reflecting over its public instance properties
 * and skipping null values. Top-level pairs are written as key=value and joined by &. A dictionary
 * or nested object becomes key:value pairs joined by |, and a collection becomes items joined by
 * commas, with reserved characters inside strings escaped by a backslash. Subclasses decide only
 * how a name is written, through SerializeProperty, and every key and value is URL-encoded.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;

namespace Rest
{
    public abstract class QueryTranslatorBase : IQueryTranslator
    {
        /// <summary>
        /// Maps a property name or dictionary key to its query key; the result is URL-encoded
        /// afterwards.
        /// </summary>
        protected abstract string SerializeProperty(string name);

        /// <summary>
        /// With the underscore translator, { FirstName = "a b", Tags = new[] { "x", "y" } } gives
        /// first_name=a+b&amp;tags=x,y, and an object whose properties are all null gives an empty
        /// string.
        /// </summary>
        public string Translate(object query)
        {
            var builder = new StringBuilder();
            if (query != null)
            {
                // inserted stays true only until the first non-null property, so no & precedes the
                // first pair.
                var inserted = true;
                var properties = query.GetType()
                    .GetProperties(BindingFlags.GetProperty | BindingFlags.Public | BindingFlags.Instance);
                foreach (var property in properties)
                {
                    var propertyValue = property.GetValue(query);
                    if (propertyValue != null)
                    {
                        if (!inserted)
                        {
                            builder.Append("&");
                        }

                        var propertyKey = HttpUtility.UrlEncode(SerializeProperty(property.Name));
                        
                        object serializedValue;
                        // The dictionary test comes first because a dictionary is also an
                        // IEnumerable. Strings are kept out of the collection and object branches
                        // so that they are encoded as plain values.
                        var dictionary = propertyValue as IDictionary;
                        if (dictionary != null)
                        {
                            serializedValue = SerializeSubQuery(dictionary);
                        }
                        else if (typeof(IEnumerable).IsAssignableFrom(property.PropertyType) && property.PropertyType != typeof(string))
                        {
                            serializedValue = SerializeSubQuery((IEnumerable)propertyValue);
                        }
                        else if (property.PropertyType.IsClass && property.PropertyType != typeof(string))
                        {
                            // Any other class-typed property, such as a nested filter object,
                            // becomes key:value pairs.
                            serializedValue = SerializeSubQuery(propertyValue);
                        }
                        else
                        {
                            serializedValue = EncodeValue(propertyValue);
                        }

                        // A sub-query with no non-null members returns null, and then no pair is
                        // written for that key.
                        if (serializedValue != null)
                        {
                            builder.AppendFormat("{0}={1}", propertyKey, serializedValue);
                        }
                        inserted = false;
                    }
                }
            }
            return builder.ToString();
        }

        /// <summary>
        /// Writes the non-null properties of an object as key:value pairs separated by |. For
        /// example, { MinAge = 18, City = "Oslo" } gives min_age:18|city:Oslo with the underscore
        /// translator. Values are not nested further: each one is formatted through
        /// EscapeAndEncodeValue.
        /// </summary>
        protected virtual string SerializeSubQuery(object query)
        {
            var builder = new StringBuilder();
            var inserted = true;
            var properties = query.GetType()
                .GetProperties(BindingFlags.GetProperty | BindingFlags.Public | BindingFlags.Instance);
            foreach (var property in properties)
            {
                var propertyValue = property.GetValue(query);
                if (propertyValue != null)
                {
                    if (!inserted)
                    {
                        builder.Append("|");
                    }

                    var propertyKey = HttpUtility.UrlEncode(SerializeProperty(property.Name));
                    var serializedValue = EscapeAndEncodeValue(propertyValue);
                    builder.AppendFormat("{0}:{1}", propertyKey, serializedValue);
                    inserted = false;
                }
            }
            // Returns null when nothing was written, so the caller drops the whole key.
            if (builder.Length <= 0)
            {
                return null;
            }
            return builder.ToString();
        }

        /// <summary>
        /// Uses the same format for dictionary entries. The ToString of each key is passed through
        /// SerializeProperty.
        /// </summary>
        protected virtual string SerializeSubQuery(IDictionary query)
        {
            var builder = new StringBuilder();
            var inserted = true;
            foreach (DictionaryEntry property in query)
            {
                var propertyValue = property.Value;
                if (propertyValue != null)
                {
                    if (!inserted)
                    {
                        builder.Append("|");
                    }

                    var propertyKey = HttpUtility.UrlEncode(SerializeProperty(property.Key.ToString()));
                    var serializedValue = EscapeAndEncodeValue(propertyValue);
                    builder.AppendFormat("{0}:{1}", propertyKey, serializedValue);
                    inserted = false;
                }
            }
            if (builder.Length <= 0)
            {
                return null;
            }
            return builder.ToString();
        }

        /// <summary>
        /// Joins items with commas. Class-typed items other than strings become key:value groups,
        /// so a list of two objects reads a:1|b:2,a:3|b:4.
        /// </summary>
        protected virtual string SerializeSubQuery(IEnumerable query)
        {
            var builder = new StringBuilder();
            var inserted = true;
            foreach (var propertyValue in query)
            {
                if (!inserted)
                {
                    builder.Append(",");
                }

                var serializedValue = propertyValue.GetType().IsClass && !(propertyValue is string)
                    ? SerializeSubQuery(propertyValue)
                    : EscapeAndEncodeValue(propertyValue);

                builder.Append(serializedValue);
                inserted = false;
            }
            // An empty collection returns null, so its key is omitted.
            if (builder.Length <= 0)
            {
                return null;
            }
            return builder.ToString();
        }

        /// <summary>
        /// Formats a DateTime as yyyy-MM-ddTHH:mm:ss with no fraction or zone, and a TimeSpan as
        /// total milliseconds, so 90 seconds gives 90000. Anything else uses the invariant culture,
        /// so 1.5 prints with a dot; the text is then percent-encoded.
        /// </summary>
        protected virtual string EncodeValue(object value)
        {
            string encodedValue;
            if (value is DateTime)
            {
                encodedValue = ((DateTime) value).ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture);
            }
            else if (value is TimeSpan)
            {
                encodedValue = ((TimeSpan)value).TotalMilliseconds.ToString(CultureInfo.InvariantCulture);
            }
            else
            {
                encodedValue = string.Format(CultureInfo.InvariantCulture, "{0}", value);
            }
            return HttpUtility.UrlEncode(encodedValue);
        }

        protected virtual string EscapeAndEncodeValue(object value)
        {
            var stringValue = value as string;
            if (stringValue != null)
            {
                // Prefixes each colon, pipe, comma and backslash in a string with a backslash, so
                // the sub-query separators stay unambiguous; for example a,b becomes a\,b before
                // URL encoding. Non-string values are not escaped.
                return EncodeValue(Regex.Replace(stringValue, @"[:|,\\]", @"\$&"));
            }
            return EncodeValue(value);
        }
    }
}
