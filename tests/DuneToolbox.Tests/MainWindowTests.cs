/*
 * Drives the real window and view model on Avalonia's headless platform. StartAsync builds the
 * window through CreateMainWindow, as App does, but with the test site's client and a temporary
 * home, then awaits the first load. Publish sets the site's catalog to two tools in different
 * categories so chips and search can be checked; calling it again models a new release. The tests
 * cover sections, filtering, installing, updating and removing a card, missing files, saved
 * settings across a restart, and the update bar.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Styling;
using Avalonia.Threading;
using Avalonia.VisualTree;
using DuneToolbox.App;
using DuneToolbox.App.ViewModels;
using DuneToolbox.App.Views;
using DuneToolbox.Core;

[assembly: AvaloniaTestApplication(typeof(DuneToolbox.Tests.MainWindowTests))]

namespace DuneToolbox.Tests;

public sealed class MainWindowTests : IDisposable
{
    private readonly TempHome _home = new();
    private readonly TestSite _site = new();

    /// <summary>
    /// Found through the AvaloniaTestApplication attribute above; it runs App with the headless
    /// platform instead of a desktop.
    /// </summary>
    public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<DuneToolbox.App.App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());

    public void Dispose() => _home.Dispose();

    /// <summary>Opens the window as App does, against the test's site, and waits for the first load.</summary>
    private async Task<(MainWindow Window, MainWindowViewModel ViewModel)> StartAsync()
    {
        // The catalog address sits under the test site's root, so the policy built from it also
        // approves the site's downloads.
        MainWindow window = DuneToolbox.App.App.CreateMainWindow(_site.Client(), _home.Paths, TestSite.Root + "catalog.json");
        window.Show();
        var viewModel = (MainWindowViewModel)window.DataContext!;
        // Awaited here because the test builds the window itself rather than going through App's
        // start-up, which does not wait for the first load.
        await viewModel.StartAsync();
        return (window, viewModel);
    }

    private void Publish(string version, string launcher = "1.0.0")
    {
        // The timer keeps AddTool's category, while the quiz is moved to Assessment, which gives
        // three chips.
        ToolEntry timer = _site.AddTool("timer", version);
        timer.Name = "Class Timer";
        ToolEntry quiz = _site.AddTool("quiz", version);
        quiz.Category = "Assessment";
        _site.Catalog = CatalogServiceTests.Document("2026-06-01", new LauncherInfo { Version = launcher, DownloadPage = TestSite.Root }, timer, quiz);
    }

    [AvaloniaFact]
    public async Task TheWindowOpensOnToolsWithTheLiveCatalog()
    {
        Publish("1.0.0");

        (MainWindow window, MainWindowViewModel viewModel) = await StartAsync();
        // Running pending UI jobs lets bindings and layout settle, so the card's text is in the
        // visual tree.
        Dispatcher.UIThread.RunJobs();

        Assert.Equal(("Tools", true), (viewModel.Heading, viewModel.IsToolsSection));
        Assert.Equal(["All", "Classroom", "Assessment"], viewModel.Categories.Select(c => c.Name));
        Assert.Contains(window.GetVisualDescendants().OfType<TextBlock>(), t => t.Text == "Class Timer");
        Assert.Equal("This is the latest list from the toolbox website.", viewModel.FooterHint);
        Assert.True(viewModel.NoToolsInstalled);

        viewModel.ShowSectionCommand.Execute("Installed");
        Assert.Equal(("Installed", false), (viewModel.Heading, viewModel.IsToolsSection));
    }

    [AvaloniaFact]
    public async Task SearchAndCategoryNarrowTheCards()
    {
        Publish("1.0.0");
        (_, MainWindowViewModel viewModel) = await StartAsync();

        // CLASS matches Class Timer regardless of case, but not the quiz.
        viewModel.SearchText = "CLASS";
        Assert.Equal(["timer"], viewModel.FilteredTools.Select(t => t.Entry.Id));

        // Index 2 is Assessment, after All and Classroom.
        CategoryChip assessment = viewModel.Categories[2];
        assessment.SelectCommand.Execute(null);
        Assert.True(assessment.Selected && !viewModel.Categories[0].Selected);
        // CLASS inside Assessment matches nothing; clearing the search then brings the quiz back.
        Assert.True(viewModel.IsEmpty);

        viewModel.SearchText = "";
        Assert.Equal(["quiz"], viewModel.FilteredTools.Select(t => t.Entry.Id));
    }

    [AvaloniaFact]
    public async Task ACardInstallsUpdatesAndIsRemoved()
    {
        Publish("1.0.0");
        (_, MainWindowViewModel viewModel) = await StartAsync();

        ToolCardViewModel card = viewModel.FilteredTools[0];
        await card.PrimaryCommand.ExecuteAsync(null);
        Assert.Equal(ToolState.Installed, card.State);
        Assert.Equal([card], viewModel.InstalledTools);

        Publish("1.1.0");
        await viewModel.CheckUpdatesCommand.ExecuteAsync(null);
        // The card is fetched again because the check rebuilt every card from the new catalog.
        card = viewModel.InstalledTools[0];
        Assert.Equal(("Update", "Update to 1.1.0"), (card.PrimaryLabel, card.StatusLabel));
        await card.PrimaryCommand.ExecuteAsync(null);
        Assert.Equal("Installed · version 1.1.0", card.StatusLabel);

        card.UninstallCommand.Execute(null);
        Assert.Equal(ToolState.NotInstalled, card.State);
        Assert.True(viewModel.NoToolsInstalled);
    }

    [AvaloniaFact]
    public async Task OpenWithItsFilesGoneOffersInstallAgain()
    {
        Publish("1.0.0");
        (_, MainWindowViewModel viewModel) = await StartAsync();
        ToolCardViewModel card = viewModel.FilteredTools[0];
        await card.PrimaryCommand.ExecuteAsync(null);
        // The record stays while the files are gone, so the primary button still offers Open.
        Directory.Delete(Path.Combine(_home.Paths.ToolsDir, "timer"), recursive: true);

        await card.PrimaryCommand.ExecuteAsync(null);

        Assert.Equal("This tool's files are missing. Install it again.", card.Error);
        Assert.Equal("Install", card.PrimaryLabel);
    }

    [AvaloniaFact]
    public async Task ThemeAndCheckAtStartSurviveARestart()
    {
        Publish("1.0.0");
        (_, MainWindowViewModel first) = await StartAsync();
        first.DarkThemeSelected = true;
        first.CheckOnStartup = false;
        // Resetting the shared theme makes the second window restore dark from the settings file
        // rather than from leftover state.
        Application.Current!.RequestedThemeVariant = ThemeVariant.Default;

        // Offline at start, the saved copy is shown; Check now replaces it with the live list.
        Publish("1.1.0");
        (_, MainWindowViewModel second) = await StartAsync();
        Assert.Equal(ThemeVariant.Dark, Application.Current.RequestedThemeVariant);
        Assert.True(second.DarkThemeSelected && !second.FollowSystem && !second.CheckOnStartup);
        Assert.Equal(("1.0.0", "This is the saved list from 2026-06-01."), (second.FilteredTools[0].Entry.Version, second.FooterHint));

        await second.CheckUpdatesCommand.ExecuteAsync(null);
        Assert.Equal("1.1.0", second.FilteredTools[0].Entry.Version);
        // Puts the shared Application back on the Default theme for the tests that follow.
        second.FollowSystem = true;
    }

    [AvaloniaTheory]
    [InlineData("1.1.0", true)]
    [InlineData("1.0.0", false)]
    public async Task TheBarShowsOnlyForANewerLauncher(string launcher, bool shown)
    {
        // The bar should show only when the published launcher is strictly newer than the running
        // build; an equal version keeps it hidden.
        Publish("1.0.0", launcher);

        (_, MainWindowViewModel viewModel) = await StartAsync();

        Assert.Equal(shown, viewModel.ToastVisible);
    }
}
