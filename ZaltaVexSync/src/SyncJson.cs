/*
 * Shared serializer settings: web defaults give camelCase names and case-insensitive reading,
 * enums travel as names, and null properties are still written.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ZaltaVex.Sync;

/// <summary>Serializer settings for the sync protocol.</summary>
public static class SyncJson
{
    public static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web)
    {
        Converters = { new JsonStringEnumConverter() },
        DefaultIgnoreCondition = JsonIgnoreCondition.Never,
    };
}
