namespace DuneToolbox.App.ViewModels;

/// <summary>Where a tool card stands, which decides its status line and its button.</summary>
public enum ToolState
{
    ComingSoon,
    NotInstalled,
    Installed,
    UpdateAvailable,
    Working,
}
