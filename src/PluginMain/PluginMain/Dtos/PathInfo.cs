/*
 * Models a JSON listing of one path and the entries under it; each entry carries a name, a type, a
 * read-only flag, and size and last update kept as raw strings.
 */
using Data.Converters;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace PluginMain.Dtos;

public class PathInfo
{
    [JsonPropertyName("path")]
    public string Path { get; set; }

    [JsonPropertyName("items")]
    public List<PathItem> Items { get; set; }
}

public class PathItem
{
    [JsonPropertyName("name")]
    public string Name { get; set; }

    /// <summary>
    /// The type is read through the generic FlexibleEnumConverter instead of
    /// JsonStringEnumConverter.
    /// </summary>
    [JsonPropertyName("type")]
    [JsonConverter(typeof(FlexibleEnumConverter<PathItemType>))]
    public PathItemType Type { get; set; }

    [JsonPropertyName("readonly")]
    public bool IsReadonly { get; set; }

    [JsonPropertyName("size")]
    public string Size { get; set; }

    [JsonPropertyName("lastUpdate")]
    public string LastUpdate { get; set; }
}
