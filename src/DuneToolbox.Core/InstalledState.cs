namespace DuneToolbox.Core;

/// <summary>What installed.json records: the installed tools by id.</summary>
public sealed class InstalledState
{
    public Dictionary<string, InstalledTool> Tools { get; set; } = new();
}

/// <summary>One installed tool: its version folder and the program inside it.</summary>
public sealed class InstalledTool
{
    public string Version { get; set; } = "";

    public string Entry { get; set; } = "";

    public DateTimeOffset InstalledAt { get; set; }
}
