/*
 * Backs one tool card in the catalogue view. It derives a single ToolState from the catalogue
 * entry and the installed record, and the flags and labels the card shows are computed from that
 * state. The primary command either launches an installed tool or installs or updates it on a
 * worker thread, reporting progress as a percentage. Uninstall clears the record. Each command
 * clears Error first, and after changing _installed it recomputes State through Refresh.
 */
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DuneToolbox.Core;
using DuneToolbox.Ui;

namespace DuneToolbox.App.ViewModels;

/// <summary>A catalogue entry together with its install state and commands.</summary>
public partial class ToolCardViewModel : ObservableObject
{
    private readonly InstallService _installer;
    /// <summary>
    /// Null means no install is recorded. Refresh compares this record's version with the catalogue
    /// version.
    /// </summary>
    private InstalledTool? _installed;

    /// <summary>
    /// Changing State raises change notices for each state-derived flag and label, so bound
    /// controls update together.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsComingSoon), nameof(IsInstalled), nameof(IsWorking),
        nameof(HasPrimaryAction), nameof(PrimaryLabel), nameof(StatusLabel))]
    private ToolState _state;

    [ObservableProperty] private double _progress;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasError))]
    private string _error = "";

    public ToolCardViewModel(ToolEntry entry, InstalledTool? installed, InstallService installer)
    {
        _installer = installer;
        Entry = entry;
        _installed = installed;
        Icon = Icons.Get(entry.Icon);
        // Sets the initial State from the entry and the record passed in.
        Refresh();
    }

    public ToolEntry Entry { get; }

    public Geometry Icon { get; }

    public string Name => Entry.Name;

    public string Summary => Entry.Summary;

    /// <summary>The category in upper case, to read as a small tag.</summary>
    public string Category => Entry.Category.ToUpperInvariant();

    /// <summary>True when the tool needs administrator rights.</summary>
    public bool NeedsAdmin => Entry.NeedsAdmin;

    public bool IsComingSoon => State == ToolState.ComingSoon;

    public bool IsInstalled => State is ToolState.Installed or ToolState.UpdateAvailable;

    public bool IsWorking => State == ToolState.Working;

    public bool HasPrimaryAction => State is ToolState.NotInstalled or ToolState.Installed or ToolState.UpdateAvailable;

    public bool HasError => Error.Length > 0;

    /// <summary>The label on the single action button, by state.</summary>
    public string PrimaryLabel => State switch
    {
        ToolState.NotInstalled => "Install",
        ToolState.UpdateAvailable => "Update",
        ToolState.Installed => "Open",
        _ => "",
    };

    /// <summary>The short line under the tool name with the version or the install state.</summary>
    public string StatusLabel => State switch
    {
        ToolState.ComingSoon => "Coming soon",
        ToolState.NotInstalled => $"Version {Entry.Version} · {FormatSize(Entry.Package?.SizeBytes ?? 0)}",
        ToolState.Installed => "Installed · version " + _installed?.Version,
        ToolState.UpdateAvailable => "Update to " + Entry.Version,
        ToolState.Working => "Installing…",
        _ => "",
    };

    [RelayCommand]
    private async Task PrimaryAsync()
    {
        Error = "";
        if (State == ToolState.Installed)
        {
            try
            {
                // A false result is taken to mean the files are missing. The record is dropped, so
                // the card falls back to NotInstalled or ComingSoon.
                if (!_installer.Launch(Entry.Id))
                {
                    _installed = null;
                    Refresh();
                    Error = "This tool's files are missing. Install it again.";
                }
            }
            catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException)
            {
                Error = "This tool could not be opened.";
            }
            return;
        }

        // Working and ComingSoon do nothing here, so a second click during an install starts
        // nothing.
        if (State is not (ToolState.NotInstalled or ToolState.UpdateAvailable))
        {
            return;
        }

        State = ToolState.Working;
        Progress = 0;
        try
        {
            // The reported value is scaled to a percent, for example 0.42 becomes 42. Progress<T>
            // posts callbacks to the context it was created on.
            var progress = new Progress<double>(p => Progress = p * 100);
            await Task.Run(() => _installer.InstallAsync(Entry, progress));
            // Re-reads the record so Refresh sees the newly installed version.
            _installed = _installer.GetInstalled(Entry.Id);
        }
        catch (InstallException ex)
        {
            Error = ex.Message;
        }
        // Also leaves Working after a failed install, restoring the state implied by the unchanged
        // record.
        Refresh();
    }

    [RelayCommand]
    private void Uninstall()
    {
        Error = "";
        try
        {
            _installer.Uninstall(Entry.Id);
            // Reached only when Uninstall does not throw, so a failed uninstall keeps the record.
            _installed = null;
        }
        catch (InstallException ex)
        {
            Error = ex.Message;
        }
        Refresh();
    }

    private void Refresh()
    {
        if (_installed is null)
        {
            State = Entry.IsAvailable ? ToolState.NotInstalled : ToolState.ComingSoon;
        }
        else
        {
            // An update is offered only when both strings parse and the catalogue version is
            // strictly greater. For example, "1.10" against "1.9" compares minor 10 with 9, so it
            // is newer. An unparseable version gives Installed.
            var newer = Entry.IsAvailable
                && Version.TryParse(Entry.Version, out var catalogue)
                && Version.TryParse(_installed.Version, out var installed)
                && catalogue > installed;
            State = newer ? ToolState.UpdateAvailable : ToolState.Installed;
        }
        // StatusLabel also reads _installed.Version, which can change while State stays the same,
        // so the notice is raised here.
        OnPropertyChanged(nameof(StatusLabel));
    }

    private static string FormatSize(long bytes)
    {
        if (bytes < 1024 * 1024)
        {
            // Whole kilobytes, rounded down, with at least 1. For example, 500 bytes and 1536
            // bytes both show "1 KB".
            return $"{Math.Max(1, bytes / 1024)} KB";
        }
        // 1572864 bytes gives "1.5 MB". The 0.# format drops a zero fraction, so 2097152 bytes
        // gives "2 MB".
        return $"{bytes / (1024.0 * 1024.0):0.#} MB";
    }
}
