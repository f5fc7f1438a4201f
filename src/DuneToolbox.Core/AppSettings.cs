using System.Text.Json;

namespace DuneToolbox.Core;

/// <summary>The user's choices, kept in settings.json.</summary>
public sealed class AppSettings
{
    /// <summary>"system", "light" or "dark".</summary>
    public string Theme { get; set; } = "system";

    public bool CheckOnStartup { get; set; } = true;

    /// <summary>A missing or unreadable file gives the defaults, as LoadInstalled does for installed.json.</summary>
    public static AppSettings Load(AppPaths paths)
    {
        try
        {
            if (!File.Exists(paths.SettingsFile)) return new AppSettings();
            return JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(paths.SettingsFile), Json.Options) ?? new AppSettings();
        }
        catch (JsonException) { return new AppSettings(); }
        catch (IOException) { return new AppSettings(); }
    }

    public void Save(AppPaths paths)
    {
        paths.EnsureCreated();
        File.WriteAllText(paths.SettingsFile, JsonSerializer.Serialize(this, Json.Options));
    }
}
