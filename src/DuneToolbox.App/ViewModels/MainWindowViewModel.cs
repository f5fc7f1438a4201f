/*
 * Backs the launcher window by loading the catalog, pairing each entry with its installed record
 * into tool cards, and deriving two lists from those cards: the filtered list the Tools section
 * shows and the list of installed tools. LoadAsync is the only place that rebuilds this state. It
 * replaces every card, resets the category chips to All, sets the update toast and the footer, and
 * then recomputes both lists. Search text and chip clicks both end in Refilter, which reads the
 * shared _category and SearchText. Card state changes end in RefreshInstalled. Theme and start-up
 * choices are saved to the settings file on each change.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using Avalonia;
using Avalonia.Styling;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DuneToolbox.Core;

namespace DuneToolbox.App.ViewModels;

/// <summary>The window: its four sections, the tool cards, and the settings behind them.</summary>
public partial class MainWindowViewModel : ObservableObject
{
    /// <summary>
    /// Serves both as the first chip's label and as the value of _category that turns the category
    /// filter off.
    /// </summary>
    private const string AllCategories = "All";

    private readonly CatalogService _catalog;
    private readonly InstallService _installer;
    private readonly AppPaths _paths;
    private readonly AppSettings _settings;
    /// <summary>
    /// The cards from the latest load. LoadAsync replaces this list wholesale, and FilteredTools
    /// and InstalledTools are new lists drawn from it.
    /// </summary>
    private List<ToolCardViewModel> _tools = [];
    /// <summary>
    /// Replaced from the catalog on each load, and read by RequestUpdate for the download page.
    /// </summary>
    private LauncherInfo _launcher = new();
    /// <summary>
    /// The selected chip's name, read by Refilter; every load resets it to All together with the
    /// chip marked Selected.
    /// </summary>
    private string _category = AllCategories;

    /// <summary>
    /// Section is the only stored value here; the four flags and both titles are computed from it,
    /// so each change must raise their notices as well.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsToolsSection), nameof(IsInstalledSection), nameof(IsSettingsSection),
        nameof(IsAboutSection), nameof(Heading), nameof(Subheading))]
    private string _section = "Tools";

    [ObservableProperty] private string _searchText = "";

    /// <summary>
    /// Refilter always assigns a fresh list rather than editing one, so the setter fires and
    /// IsEmpty follows.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsEmpty))]
    private IReadOnlyList<ToolCardViewModel> _filteredTools = [];

    [ObservableProperty, NotifyPropertyChangedFor(nameof(NoToolsInstalled))]
    private IReadOnlyList<ToolCardViewModel> _installedTools = [];

    [ObservableProperty, NotifyPropertyChangedFor(nameof(ToastVisible))]
    private string _toastMessage = "";

    [ObservableProperty] private string _footerHint = "";

    public MainWindowViewModel(CatalogService catalog, InstallService installer, AppPaths paths)
    {
        _catalog = catalog;
        _installer = installer;
        _paths = paths;
        // Settings are read before ApplyTheme, so the saved theme is in force before the window
        // first draws.
        _settings = AppSettings.Load(paths);
        ApplyTheme();
    }

    public ObservableCollection<CategoryChip> Categories { get; } = [];

    public bool IsToolsSection => Section == "Tools";

    public bool IsInstalledSection => Section == "Installed";

    public bool IsSettingsSection => Section == "Settings";

    public bool IsAboutSection => Section == "About";

    public string Heading => Titles.Heading;

    public string Subheading => Titles.Subheading;

    /// <summary>
    /// Any section name other than Installed, Settings and About falls through to the Tools titles.
    /// </summary>
    private (string Heading, string Subheading) Titles => Section switch
    {
        "Installed" => ("Installed", "Tools on this computer, ready to open, update or remove."),
        "Settings" => ("Settings", "How Dune Toolbox looks, updates and keeps its files."),
        "About" => ("About", "Free tools for teachers, made by LanmeVex."),
        _ => ("Tools", "Free tools for your classroom. Install the ones you want."),
    };

    public bool IsEmpty => FilteredTools.Count == 0;

    public bool NoToolsInstalled => InstalledTools.Count == 0;

    public bool ToastVisible => ToastMessage.Length > 0;

    /// <summary>The launcher's own version, three parts as the catalog writes it.</summary>
    public string Version { get; } = typeof(MainWindowViewModel).Assembly.GetName().Version!.ToString(3);

    public string DataFolder => _paths.Root;

    /// <summary>
    /// Three bools over one string let three radio buttons bind to a single choice; at most one
    /// getter is true at a time, and every setter goes through SetTheme.
    /// </summary>
    public bool FollowSystem { get => _settings.Theme == "system"; set => SetTheme(value, "system"); }

    public bool LightThemeSelected { get => _settings.Theme == "light"; set => SetTheme(value, "light"); }

    public bool DarkThemeSelected { get => _settings.Theme == "dark"; set => SetTheme(value, "dark"); }

    public bool CheckOnStartup
    {
        get => _settings.CheckOnStartup;
        set
        {
            _settings.CheckOnStartup = value;
            // Each toggle writes the settings file at once; there is no separate save step.
            _settings.Save(_paths);
            OnPropertyChanged();
        }
    }

    /// <summary>The first load goes online only when the user asked for a check at start.</summary>
    public Task StartAsync() => LoadAsync(CheckOnStartup);

    [RelayCommand]
    private void ShowSection(string section) => Section = section;

    [RelayCommand]
    private Task CheckUpdatesAsync() => LoadAsync(online: true);

    [RelayCommand]
    private void OpenDataFolder()
    {
        // Creating the folder first gives the opener something to open on a machine where nothing
        // has been saved yet.
        Directory.CreateDirectory(_paths.Root);
        Open(_paths.Root);
    }

    [RelayCommand]
    private void OpenLanmeVex() => Open("https://lanmevex.com");

    [RelayCommand]
    private void RequestUpdate() => Open(_launcher.DownloadPage);

    partial void OnSearchTextChanged(string value) => Refilter();

    private async Task LoadAsync(bool online)
    {
        // The installed records are read after the catalog, and each card is matched to its record
        // by entry id. A tool that is installed but missing from the catalog therefore gets no
        // card.
        CatalogResult result = await _catalog.LoadAsync(online);
        InstalledState installed = _installer.LoadInstalled();
        _tools = result.Catalog.Tools!
            .Select(entry => new ToolCardViewModel(entry, installed.Tools.GetValueOrDefault(entry.Id), _installer))
            .ToList();
        // The handler is what moves a card into or out of InstalledTools once its install or
        // removal ends.
        foreach (ToolCardViewModel card in _tools) card.PropertyChanged += OnCardChanged;

        Categories.Clear();
        // Distinct keeps first-seen order, so tools in Classroom then Assessment give the chips
        // All, Classroom, Assessment.
        foreach (string name in _tools.Select(t => t.Entry.Category).Distinct().Prepend(AllCategories))
            Categories.Add(new CategoryChip(name, SelectCategory) { Selected = name == AllCategories });
        _category = AllCategories;

        _launcher = result.Catalog.Launcher!;
        // The toast shows only when the catalog's launcher version parses and is strictly newer
        // than this build. For example, 1.1.0 against a running 1.0.0 shows it, an equal version
        // clears it, and an unparsable version also clears it.
        ToastMessage = System.Version.TryParse(_launcher.Version, out System.Version? latest) && latest > System.Version.Parse(Version)
            ? $"Dune Toolbox {_launcher.Version} is ready to download."
            : "";
        FooterHint = result.Source switch
        {
            CatalogSource.Online => "This is the latest list from the toolbox website.",
            CatalogSource.Cached => $"This is the saved list from {result.Catalog.Updated}.",
            _ => "This is the list that came with Dune Toolbox.",
        };
        // Both lists must be rebuilt because _tools now holds new card objects.
        Refilter();
        RefreshInstalled();
    }

    private void SelectCategory(CategoryChip chosen)
    {
        // Clears every other chip, so exactly one chip is selected after a click.
        foreach (CategoryChip chip in Categories) chip.Selected = chip == chosen;
        _category = chosen.Name;
        Refilter();
    }

    private void Refilter()
    {
        // The text is trimmed, and an empty string is contained in every string, so blank search
        // keeps all cards in the category. Matching ignores case, so CLASS finds Class Timer.
        string text = SearchText.Trim();
        FilteredTools = _tools
            .Where(t => _category == AllCategories || t.Entry.Category == _category)
            .Where(t => t.Name.Contains(text, StringComparison.OrdinalIgnoreCase)
                || t.Summary.Contains(text, StringComparison.OrdinalIgnoreCase)
                || t.Entry.Category.Contains(text, StringComparison.OrdinalIgnoreCase))
            .ToList();
    }

    /// <summary>A card that is busy keeps its place in Installed until its install or removal ends.</summary>
    private void OnCardChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only State changes on a card that has finished working count, so a card stays in place
        // during its install or removal.
        if (e.PropertyName == nameof(ToolCardViewModel.State) && sender is ToolCardViewModel { IsWorking: false })
            RefreshInstalled();
    }

    private void RefreshInstalled() => InstalledTools = _tools.Where(t => t.IsInstalled).ToList();

    private void SetTheme(bool chosen, string theme)
    {
        // The radio button that is cleared writes false; only the one that is checked counts.
        if (!chosen || _settings.Theme == theme) return;
        // The choice is saved, then applied, and then all three flags are notified, because
        // choosing one clears the other two.
        _settings.Theme = theme;
        _settings.Save(_paths);
        ApplyTheme();
        OnPropertyChanged(nameof(FollowSystem));
        OnPropertyChanged(nameof(LightThemeSelected));
        OnPropertyChanged(nameof(DarkThemeSelected));
    }

    private void ApplyTheme()
    {
        // With no running Application the choice is only saved. The Default variant follows the
        // system theme.
        if (Application.Current is { } app)
            app.RequestedThemeVariant = _settings.Theme switch
            {
                "light" => ThemeVariant.Light,
                "dark" => ThemeVariant.Dark,
                _ => ThemeVariant.Default,
            };
    }

    /// <summary>Hands a folder or a web page to the system, as InstallService.Launch does for a tool.</summary>
    private static void Open(string target)
    {
        try
        {
            // Shell execute lets the system pick the opener, so one call serves both folders and
            // web addresses.
            Process.Start(new ProcessStartInfo(target) { UseShellExecute = true });
        }
        // No opener on this machine: nothing opens, and the launcher carries on.
        catch (Exception ex) when (ex is Win32Exception or InvalidOperationException) { }
    }
}

/// <summary>One category filter above the cards; "All" shows every card.</summary>
public partial class CategoryChip(string name, Action<CategoryChip> select) : ObservableObject
{
    /// <summary>
    /// Set only by SelectCategory, which updates every chip in one pass.
    /// </summary>
    [ObservableProperty] private bool _selected;

    public string Name { get; } = name;

    /// <summary>
    /// Calls back into the view model's SelectCategory with this chip.
    /// </summary>
    [RelayCommand]
    private void Select() => select(this);
}
