using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using DuneToolbox.App.ViewModels;
using DuneToolbox.App.Views;
using DuneToolbox.Core;

namespace DuneToolbox.App;

/// <summary>The application: the Fluent theme, the toolbox styles, and the services behind the window.</summary>
public partial class App : Application
{
    /// <summary>Override for the catalog address, such as the website's stand-in on this machine.</summary>
    public const string CatalogVariable = "DUNE_TOOLBOX_CATALOG";

    public override void Initialize() => AvaloniaXamlLoader.Load(this);

    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            MainWindow window = CreateMainWindow(new HttpClient(), AppPaths.Default(), Environment.GetEnvironmentVariable(CatalogVariable));
            desktop.MainWindow = window;
            _ = ((MainWindowViewModel)window.DataContext!).StartAsync();
        }
        base.OnFrameworkInitializationCompleted();
    }

    /// <summary>
    /// Both services share one HttpClient and one policy, and the policy approves the catalog's own
    /// scheme, host and port, so tools download from wherever the catalog is served.
    /// </summary>
    public static MainWindow CreateMainWindow(HttpClient http, AppPaths paths, string? catalogAddress)
    {
        Uri uri = string.IsNullOrWhiteSpace(catalogAddress) ? CatalogService.DefaultUri : new Uri(catalogAddress);
        var policy = new PackagePolicy([uri], PackagePolicy.Default.MaxPackageBytes);
        var viewModel = new MainWindowViewModel(new CatalogService(http, paths, policy, uri), new InstallService(http, paths, policy), paths);
        return new MainWindow { DataContext = viewModel };
    }
}
