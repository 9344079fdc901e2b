/*
 * Carries a force-update request as JSON: the component is read and written by its enum name, and
 * the version passes through VersionConverter.
 */
using Data.Converters;
using Data.Enums;
using System;
using System.Text.Json.Serialization;

namespace PluginMain.Dtos;

public class ForceUpdateRequestDto
{
    [JsonPropertyName("component")]
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public PluginComponentType Component { get; set; }

    [JsonPropertyName("version")]
    [JsonConverter(typeof(VersionConverter))]
    public Version Version { get; set; }
}
