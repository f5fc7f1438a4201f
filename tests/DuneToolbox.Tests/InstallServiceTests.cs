/*
 * Tests InstallService end to end against the fake site and a temporary home. A good install
 * records the version and the program, keeps only the newest version folder and leaves no download
 * behind. Each faulty install throws InstallException with a specific message and leaves no files
 * and no record. Uninstall, vanished files and unavailable tools are covered too.
 */
using DuneToolbox.Core;

namespace DuneToolbox.Tests;

public sealed class InstallServiceTests : IDisposable
{
    private readonly TempHome _home = new();
    private readonly TestSite _site = new();

    public void Dispose() => _home.Dispose();

    private InstallService Service() => new(_site.Client(), _home.Paths);

    private string ToolsDir(string id) => Path.Combine(_home.Paths.ToolsDir, id);

    [Fact]
    public async Task InstallRecordsTheToolAndRemovesTheOldVersion()
    {
        InstallService service = Service();
        var reports = new List<double>();
        // Progress is collected inline, so the last report can be checked once the install
        // returns.
        await service.InstallAsync(_site.AddTool("timer", "1.0.0"), new SyncProgress(reports.Add));
        await service.InstallAsync(_site.AddTool("timer", "1.1.0"));

        InstalledTool installed = service.GetInstalled("timer")!;
        Assert.Equal("1.1.0", installed.Version);
        Assert.Equal(Path.Combine(ToolsDir("timer"), "1.1.0", "run.sh"), service.EntryPath("timer", installed));
        // After the second install only the newer version folder remains under the tool's folder.
        Assert.Equal([Path.Combine(ToolsDir("timer"), "1.1.0")], Directory.GetDirectories(ToolsDir("timer")));
        Assert.Empty(Directory.GetFiles(_home.Paths.DownloadsDir));
        // A last report of 1 marks the install as complete.
        Assert.Equal(1, reports[^1]);
    }

    [Theory]
    [InlineData("hash", "did not match")]
    [InlineData("path", "unsafe file path")]
    [InlineData("redirect", "not approved")]
    [InlineData("missing", "missing its program file")]
    public async Task AFailedInstallThrowsAndLeavesNothingBehind(string fault, string message)
    {
        // The faults are a hash of 64 a digits that cannot match the zip, a zip holding a
        // ../escape.sh entry, a redirect to an unapproved host, and a program path that the zip
        // lacks.
        ToolEntry tool = fault switch
        {
            "hash" => _site.AddTool("timer", "1.0.0", sha256: new string('a', 64)),
            "path" => _site.AddTool("timer", "1.0.0", null, ("run.sh", "x"), ("../escape.sh", "x")),
            _ => _site.AddTool("timer", "1.0.0"),
        };
        if (fault == "redirect") _site.RedirectTo = "https://elsewhere.example/timer.zip";
        if (fault == "missing") tool.Package!.Entry = "other.sh";

        var error = await Assert.ThrowsAsync<InstallException>(() => Service().InstallAsync(tool));

        Assert.Contains(message, error.Message);
        Assert.Empty(Directory.GetFileSystemEntries(_home.Paths.DownloadsDir));
        // The tool's folder may be left behind, but only if it is empty.
        Assert.False(Directory.Exists(ToolsDir("timer")) && Directory.EnumerateFileSystemEntries(ToolsDir("timer")).Any());
        Assert.False(File.Exists(_home.Paths.InstalledFile));
        // Shows that the ../ entry was not written one level above the tool's folder.
        Assert.False(File.Exists(Path.Combine(_home.Paths.Root, "tools", "escape.sh")));
    }

    [Fact]
    public async Task UninstallRemovesTheFilesAndTheRecord()
    {
        InstallService service = Service();
        await service.InstallAsync(_site.AddTool("timer", "1.0.0"));

        service.Uninstall("timer");

        Assert.False(Directory.Exists(ToolsDir("timer")));
        Assert.DoesNotContain("timer", File.ReadAllText(_home.Paths.InstalledFile));
    }

    [Fact]
    public async Task ARecordWhoseFilesAreGoneReadsAsNotInstalled()
    {
        InstallService service = Service();
        await service.InstallAsync(_site.AddTool("timer", "1.0.0"));
        // Deleting the files leaves the record in installed.json, so GetInstalled must check the
        // disk itself.
        Directory.Delete(ToolsDir("timer"), recursive: true);

        Assert.Null(service.GetInstalled("timer"));
        Assert.False(service.Launch("timer"));
    }

    [Fact]
    public async Task AToolThatIsNotAvailableIsRefused()
    {
        ToolEntry tool = _site.AddTool("timer", "1.0.0");
        // The status alone makes the tool unavailable, even with a valid package.
        tool.Status = "coming-soon";

        await Assert.ThrowsAsync<InstallException>(() => Service().InstallAsync(tool));
    }

    /// <summary>Reports at once, so the test sees every report before InstallAsync returns.</summary>
    private sealed class SyncProgress(Action<double> report) : IProgress<double>
    {
        /// <summary>
        /// Unlike Progress&lt;T&gt;, which posts its callbacks, this reports on the calling thread.
        /// </summary>
        public void Report(double value) => report(value);
    }
}
