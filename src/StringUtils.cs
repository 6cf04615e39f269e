/*
 * JSON helpers share two option sets: parsing matches property names case-insensitively, while
 * stringifying writes camelCase names. ReplacePlaceholders fills numbered {0}, {1} markers.
 */
using System.Text.Json;

namespace ZalleZo.LocalApp
{
    public static class StringUtils
    {
        private static readonly JsonSerializerOptions parseOptions = new()
        {
            PropertyNameCaseInsensitive = true
        };

        private static readonly JsonSerializerOptions stringifyOptions = new()
        {
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase
        };

        public static T? JsonParse<T>(string str)
        {
            return JsonSerializer.Deserialize<T>(str, parseOptions);
        }

        /// <summary>
        /// Reads one JSON value from the reader and leaves the reader past that value.
        /// </summary>
        public static T? JsonParse<T>(ref Utf8JsonReader reader)
        {
            return JsonSerializer.Deserialize<T>(ref reader, parseOptions);
        }

        public static string JsonStringify(object obj)
        {
            return JsonSerializer.Serialize(obj, stringifyOptions);
        }

        /// <summary>
        /// Replacements run in index order, so "{0} of {1}" with (3, 5) gives "3 of 5"; text
        /// inserted for {0} that contains "{1}" is itself replaced next.
        /// </summary>
        public static string ReplacePlaceholders(this string resourceString, params object[] replaceStrings)
        {
            for (int i = 0; i < replaceStrings.Length; i++)
            {
                resourceString = resourceString.Replace($"{{{i}}}", replaceStrings[i].ToString());
            }
            return resourceString;
        }
    }
}
