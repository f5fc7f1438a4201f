namespace DuneToolbox.Core;

/// <summary>The tool catalog document, schema 1, as the website publishes it.</summary>
public sealed class Catalog
{
    public int Schema { get; set; }

    /// <summary>An ISO date, so ordinal comparison orders copies of the catalog by age.</summary>
    public string Updated { get; set; } = "";

    public LauncherInfo? Launcher { get; set; }

    public List<ToolEntry>? Tools { get; set; }
}

/// <summary>The newest launcher release and where to get it.</summary>
public sealed class LauncherInfo
{
    public string Version { get; set; } = "0.0.0";

    public string DownloadPage { get; set; } = "";
}

/// <summary>One tool in the catalog.</summary>
public sealed class ToolEntry
{
    public string Id { get; set; } = "";

    public string Name { get; set; } = "";

    public string Summary { get; set; } = "";

    public string Category { get; set; } = "";

    public string? Icon { get; set; }

    public string Version { get; set; } = "";

    /// <summary>"available" or "coming-soon"; Parse turns anything else into coming-soon.</summary>
    public string Status { get; set; } = "";

    public ToolPackage? Package { get; set; }

    public bool NeedsAdmin { get; set; }

    public bool IsAvailable => Status == "available" && Package is not null;
}

/// <summary>The download of a tool and how to check and start it.</summary>
public sealed class ToolPackage
{
    public string Url { get; set; } = "";

    /// <summary>The SHA-256 of the zip, as 64 hex digits.</summary>
    public string Sha256 { get; set; } = "";

    public long SizeBytes { get; set; }

    /// <summary>The program to start, relative to the unpacked folder.</summary>
    public string Entry { get; set; } = "";
}

/// <summary>Where a loaded catalog came from.</summary>
public enum CatalogSource
{
    Online,
    Cached,
    BuiltIn,
}
