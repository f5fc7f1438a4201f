using System.Text.Json;

namespace DuneToolbox.Core;

/// <summary>The one set of JSON options for the catalog, installed.json and settings.json.</summary>
public static class Json
{
    public static readonly JsonSerializerOptions Options = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
        WriteIndented = true,
    };
}
