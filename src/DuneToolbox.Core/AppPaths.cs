/*
 * Resolves every file and folder the toolbox uses from one root: the environment variable when it
 * holds non-blank text, otherwise a DuneToolbox folder under local application data. The root is
 * made absolute once in the constructor, and each derived path is rebuilt from it on every read.
 */
namespace DuneToolbox.Core;

/// <summary>Locations of everything the toolbox keeps, all under the current user's profile.</summary>
public sealed class AppPaths
{
    /// <summary>Override for the install root.</summary>
    public const string HomeVariable = "DUNE_TOOLBOX_HOME";

    public AppPaths(string root)
    {
        Root = Path.GetFullPath(root);
    }

    public static AppPaths Default()
    {
        string? overridden = Environment.GetEnvironmentVariable(HomeVariable);
        if (!string.IsNullOrWhiteSpace(overridden)) return new AppPaths(overridden);
        return new AppPaths(Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "DuneToolbox"));
    }

    public string Root { get; }
    public string ToolsDir => Path.Combine(Root, "tools");
    public string DownloadsDir => Path.Combine(Root, "downloads");
    public string SettingsFile => Path.Combine(Root, "settings.json");
    public string InstalledFile => Path.Combine(Root, "installed.json");
    public string CatalogCacheFile => Path.Combine(Root, "catalog-cache.json");

    public void EnsureCreated()
    {
        // Only the root and tools folder are created here; the downloads folder is left to callers
        // that need it.
        Directory.CreateDirectory(Root);
        Directory.CreateDirectory(ToolsDir);
    }
}
