// Stand-in for the Utf8Json package, which no registry here serves: only the members the app
// calls. The work is handed to System.Text.Json, serialising the value's runtime type.
using System.Text.Json;

namespace Utf8Json
{
    public interface IJsonFormatterResolver
    {
        JsonSerializerOptions Options { get; }
    }

    public static class JsonSerializer
    {
        public static byte[] Serialize(object value, IJsonFormatterResolver resolver)
        {
            return System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(value, value.GetType(), resolver.Options);
        }
    }
}

namespace Utf8Json.Resolvers
{
    public static class StandardResolver
    {
        /// <summary>
        /// camelCase property names.
        /// </summary>
        public static readonly IJsonFormatterResolver AllowPrivateCamelCase = new CamelCaseResolver();

        private sealed class CamelCaseResolver : IJsonFormatterResolver
        {
            public JsonSerializerOptions Options { get; } = new() { PropertyNamingPolicy = JsonNamingPolicy.CamelCase };
        }
    }
}
