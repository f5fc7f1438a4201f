/*
 * Tests CatalogService against a temporary home and a fake site. They check that a live catalog
 * wins and is cached, that offline loading picks the newer of the cache and the built-in copy, and
 * that Parse rejects whole documents or degrades single entries. Document writes catalogs with the
 * shared JSON options, so field names match what the service reads.
 */
using System.Text.Json;
using DuneToolbox.Core;

namespace DuneToolbox.Tests;

public sealed class CatalogServiceTests : IDisposable
{
    private readonly TempHome _home = new();
    private readonly TestSite _site = new();

    public void Dispose() => _home.Dispose();

    private CatalogService Service() => new(_site.Client(), _home.Paths);

    public static string Document(string updated, params ToolEntry[] tools) => Document(updated, null, tools);

    public static string Document(string updated, LauncherInfo? launcher, params ToolEntry[] tools)
        => JsonSerializer.Serialize(new Catalog { Schema = 1, Updated = updated, Launcher = launcher, Tools = [.. tools] }, Json.Options);

    [Fact]
    public async Task LiveCatalogWinsAndIsCached()
    {
        // AddTool also serves the package from the fake site, which is why the entry comes back
        // available.
        _site.Catalog = Document("2026-06-01", _site.AddTool("timer", "1.0.0"));

        CatalogResult result = await Service().LoadAsync(online: true);

        Assert.Equal(CatalogSource.Online, result.Source);
        Assert.True(Assert.Single(result.Catalog.Tools!).IsAvailable);
        Assert.Contains("2026-06-01", File.ReadAllText(_home.Paths.CatalogCacheFile));
    }

    [Theory]
    [InlineData("2025-12-31", CatalogSource.BuiltIn)]
    [InlineData("2026-01-01", CatalogSource.Cached)]
    [InlineData("2026-02-01", CatalogSource.Cached)]
    public async Task OfflineTheNewerOfCacheAndBuiltInWins(string cacheUpdated, CatalogSource expected)
    {
        // Ties the InlineData dates to the built-in copy; if that copy's date changes, these cases
        // must change with it.
        Assert.Equal("2026-01-01", Service().ReadBuiltIn().Updated);
        _home.Paths.EnsureCreated();
        // The site has no catalog set, so the load falls back offline. An older cache loses, while
        // a cache with the same date or later wins, so a tie goes to the cache.
        File.WriteAllText(_home.Paths.CatalogCacheFile, Document(cacheUpdated));

        // Online with a site that has no catalog is the same as offline.
        CatalogResult result = await Service().LoadAsync(online: true);

        Assert.Equal(expected, result.Source);
    }

    [Fact]
    public void ParseRejectsOtherSchemasAndDegradesBadEntries()
    {
        CatalogService service = Service();
        // A schema other than 1, a document with no tools list, and text that is not JSON each
        // make Parse return null.
        Assert.Null(service.Parse(Document("2026-01-01").Replace("\"schema\": 1", "\"schema\": 2")));
        Assert.Null(service.Parse("{ \"schema\": 1 }"));
        Assert.Null(service.Parse("not json"));

        ToolEntry first = _site.AddTool("timer", "1.0.0");
        ToolEntry duplicate = _site.AddTool("timer", "2.0.0");
        ToolEntry badHash = _site.AddTool("quiz", "1.0.0", sha256: "1234");
        ToolEntry elsewhere = _site.AddTool("board", "1.0.0");
        elsewhere.Package!.Url = "https://elsewhere.example/board.zip";
        ToolEntry badId = _site.AddTool("Bad Id", "1.0.0");

        Catalog catalog = service.Parse(Document("2026-01-01", first, duplicate, badHash, elsewhere, badId))!;

        // The later duplicate id is dropped and the first kept, the bad id is dropped, and the bad
        // hash and the unapproved host stay listed.
        Assert.Equal(["timer", "quiz", "board"], catalog.Tools!.Select(t => t.Id));
        Assert.Equal("1.0.0", catalog.Tools![0].Version);
        Assert.True(catalog.Tools[0].IsAvailable);
        // Entries that stay listed but fail the policy lose their package and read as coming-soon.
        Assert.All(catalog.Tools.Skip(1), t => Assert.Equal(("coming-soon", null), (t.Status, t.Package)));
        // A document with no launcher section still yields launcher info, at its default version.
        Assert.Equal("0.0.0", catalog.Launcher!.Version);
    }
}
