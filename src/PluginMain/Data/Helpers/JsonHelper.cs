using System.Text.Json;
using System.Text.Json.Serialization;
using Data.Converters;

namespace Data.Helpers
{
    public static class JsonHelper
    {
        public static JsonSerializerOptions JsonSerializerOptions { get; } = new JsonSerializerOptions
        {
            PropertyNameCaseInsensitive = true,
            Converters = { new JsonStringEnumConverter(), new VersionConverter(), new CultureInfoConverter() }
        };
    }
}
