using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;

namespace DuneToolbox.Core;

/// <summary>Downloads a tool, checks it, installs it, and later removes it.</summary>
public sealed class InstallService
{
    /// <summary>More entries than a sensible package has. Guards against a zip that is built to exhaust memory or disk.</summary>
    private const int MaxZipEntries = 20000;

    private readonly HttpClient _http;
    private readonly AppPaths _paths;
    private readonly PackagePolicy _policy;

    public InstallService(HttpClient http, AppPaths paths, PackagePolicy? policy = null)
    {
        _http = http;
        _paths = paths;
        _policy = policy ?? PackagePolicy.Default;
    }

    public InstalledState LoadInstalled()
    {
        try
        {
            if (!File.Exists(_paths.InstalledFile)) return new InstalledState();
            InstalledState? state = JsonSerializer.Deserialize<InstalledState>(File.ReadAllText(_paths.InstalledFile), Json.Options);
            if (state?.Tools is null) return new InstalledState();

            // A record pointing at files that are gone is treated as not installed, so the card offers Install again.
            foreach (string id in state.Tools.Keys.ToList())
                if (EntryPath(id, state.Tools[id]) is null) state.Tools.Remove(id);
            return state;
        }
        catch (JsonException) { return new InstalledState(); }
        catch (IOException) { return new InstalledState(); }
    }

    public InstalledTool? GetInstalled(string id) => LoadInstalled().Tools.TryGetValue(id, out InstalledTool? tool) ? tool : null;

    /// <summary>The program to start after an install, or null if it is not really there.</summary>
    public string? EntryPath(string id, InstalledTool tool)
    {
        // Id, version and entry are checked again because they are read back from installed.json
        // on disk.
        if (!PackagePolicy.IsValidId(id) || !PackagePolicy.IsValidVersion(tool.Version)) return null;
        if (!PackagePolicy.IsSafeRelativePath(tool.Entry)) return null;
        string path = Path.Combine(_paths.ToolsDir, id, tool.Version, tool.Entry);
        return File.Exists(path) ? path : null;
    }

    /// <summary>Downloads, verifies and installs a tool. Existing files are only removed after the new copy is verified, so a failure leaves the old one untouched.</summary>
    public async Task InstallAsync(ToolEntry tool, IProgress<double>? progress = null, CancellationToken ct = default)
    {
        if (!tool.IsAvailable || !_policy.IsInstallable(tool)) throw new InstallException("This tool is not ready to install.");
        ToolPackage package = tool.Package!;
        _paths.EnsureCreated();
        Directory.CreateDirectory(_paths.DownloadsDir);

        // The random suffix gives every download its own file, because the file is opened with
        // CreateNew and would fail on a leftover name.
        string zipPath = Path.Combine(_paths.DownloadsDir, $"{tool.Id}-{tool.Version}-{Guid.NewGuid():N}.zip");
        string toolRoot = Path.Combine(_paths.ToolsDir, tool.Id);
        string target = Path.Combine(toolRoot, tool.Version);
        // Staging sits beside the target inside the same tool folder, so the final Directory.Move
        // is a rename within one volume.
        string staging = target + ".installing-" + Guid.NewGuid().ToString("N");

        try
        {
            string digest = await DownloadAsync(package, zipPath, progress, ct).ConfigureAwait(false);
            if (!string.Equals(digest, package.Sha256, StringComparison.OrdinalIgnoreCase))
                throw new InstallException("The download did not match its safety check, so it was not installed.");

            Extract(zipPath, staging, ct);
            if (!File.Exists(Path.Combine(staging, package.Entry)))
                throw new InstallException("The download is missing its program file.");

            // This is reached only after the hash matches and the entry file exists in staging.
            // The old copy is moved aside, not deleted: a locked file then fails the move as a
            // whole instead of leaving it half deleted, and the clean-up below removes it.
            string? aside = null;
            if (Directory.Exists(target)) Directory.Move(target, aside = target + ".old-" + Guid.NewGuid().ToString("N"));
            try { Directory.Move(staging, target); }
            catch when (aside is not null) { Directory.Move(aside, target); throw; }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException or HttpRequestException)
        {
            // InstallException and cancellation are not in the filter, so they pass through with
            // their own message.
            throw new InstallException(ex is HttpRequestException
                ? "The download failed. Check your internet connection and try again."
                : "The tool could not be installed. Close it if it is open, then try again.");
        }
        finally
        {
            TryDelete(zipPath);
            if (Directory.Exists(staging)) TryDeleteDirectory(staging);
        }

        // The record is written only after the files are in place, so a failed install never
        // leaves a record behind.
        InstalledState state = LoadInstalled();
        state.Tools[tool.Id] = new InstalledTool { Version = tool.Version, Entry = package.Entry, InstalledAt = DateTimeOffset.UtcNow };
        Save(state);

        // Older versions of the same tool are dead weight once the new one works.
        foreach (string dir in Directory.GetDirectories(toolRoot))
            if (!string.Equals(Path.GetFullPath(dir), Path.GetFullPath(target), StringComparison.OrdinalIgnoreCase))
                TryDeleteDirectory(dir);

        progress?.Report(1);
    }

    /// <summary>Removes everything a tool put on this machine. Checked to be inside the tools folder before anything is deleted.</summary>
    public void Uninstall(string id)
    {
        // An invalid id touches nothing on disk.
        if (!PackagePolicy.IsValidId(id)) return;
        string toolRoot = Path.Combine(_paths.ToolsDir, id);
        // Read before the files go: LoadInstalled drops a record whose files are gone, and the
        // record would then never be removed from installed.json.
        InstalledState state = LoadInstalled();
        try
        {
            if (Directory.Exists(toolRoot)) DeleteDirectory(toolRoot);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            throw new InstallException("The tool could not be removed. Close it if it is open, then try again.");
        }

        if (state.Tools.Remove(id)) Save(state);
    }

    /// <summary>Starts an installed tool. These are windows programs, so the system starts them.</summary>
    public bool Launch(string id)
    {
        InstalledTool? tool = GetInstalled(id);
        string? path = tool is null ? null : EntryPath(id, tool);
        if (path is null) return false;
        // The working directory is the tool's own version folder, so the tool finds files next to
        // itself.
        Process.Start(new ProcessStartInfo(path) { UseShellExecute = true, WorkingDirectory = Path.GetDirectoryName(path)! });
        return true;
    }

    private async Task<string> DownloadAsync(ToolPackage package, string zipPath, IProgress<double>? progress, CancellationToken ct)
    {
        using HttpResponseMessage response = await _http.GetAsync(package.Url, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);

        // The address can change without a new request being made, so the download is checked again where it is finally served.
        string? finalUri = response.RequestMessage?.RequestUri?.ToString();
        // This check runs before the status check, so a redirect to an unapproved address is
        // reported as such even on an error response.
        if (finalUri is not null && !_policy.IsAllowedUrl(finalUri))
            throw new InstallException("The download came from an address that is not approved.");
        response.EnsureSuccessStatusCode();

        // A total of 0 turns off progress during the download. The download itself still runs.
        long total = response.Content.Headers.ContentLength ?? package.SizeBytes;
        if (total > _policy.MaxPackageBytes) throw new InstallException("The download is too large.");

        using var sha = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        await using Stream input = await response.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
        await using var output = new FileStream(zipPath, FileMode.CreateNew, FileAccess.Write, FileShare.None);

        var buffer = new byte[80 * 1024];
        long done = 0;
        int read;
        while ((read = await input.ReadAsync(buffer, ct).ConfigureAwait(false)) > 0)
        {
            done += read;
            if (done > _policy.MaxPackageBytes) throw new InstallException("The download is too large.");
            sha.AppendData(buffer, 0, read);
            await output.WriteAsync(buffer.AsMemory(0, read), ct).ConfigureAwait(false);
            // Progress is capped at 0.9, leaving the rest for unpacking. For example, 5 MB of 10
            // MB reports 0.45, and 1 is reported only after the install is recorded.
            if (total > 0) progress?.Report(Math.Min(0.9, 0.9 * done / total));
        }
        // The hex string is upper case, which is why the comparison with the published hash
        // ignores case.
        return Convert.ToHexString(sha.GetHashAndReset());
    }

    private void Extract(string zipPath, string staging, CancellationToken ct)
    {
        Directory.CreateDirectory(staging);
        // The trailing separator stops a sibling folder whose name starts with the staging name
        // from passing the prefix check.
        string prefix = Path.GetFullPath(staging) + Path.DirectorySeparatorChar;
        using ZipArchive archive = ZipFile.OpenRead(zipPath);
        if (archive.Entries.Count > MaxZipEntries) throw new InstallException("The download has too many files.");

        long totalBytes = 0;
        foreach (ZipArchiveEntry entry in archive.Entries)
        {
            ct.ThrowIfCancellationRequested();
            // Backslashes are normalised so that archives packed on Windows go through the same
            // path checks.
            string name = entry.FullName.Replace('\\', '/');
            bool isDirectory = name.EndsWith('/');
            string trimmed = name.TrimEnd('/');
            // Entries made only of slashes are skipped.
            if (trimmed.Length == 0) continue;
            if (!PackagePolicy.IsSafeRelativePath(trimmed)) throw new InstallException("The download contains an unsafe file path, so it was not installed.");

            // Belt and braces: even if the path check somehow missed something, nothing is written outside the staging folder.
            string destination = Path.GetFullPath(Path.Combine(staging, trimmed));
            if (!destination.StartsWith(prefix, StringComparison.Ordinal)) throw new InstallException("The download contains an unsafe file path, so it was not installed.");

            if (isDirectory) Directory.CreateDirectory(destination);
            else
            {
                // The running total adds up the uncompressed sizes the archive declares for each
                // file.
                totalBytes += entry.Length;
                if (totalBytes > _policy.MaxPackageBytes) throw new InstallException("The download is too large.");
                Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
                // With overwrite set to false, a second entry for the same path throws
                // IOException, and the install fails.
                entry.ExtractToFile(destination, overwrite: false);
            }
        }
    }

    private void Save(InstalledState state)
    {
        _paths.EnsureCreated();
        // Writing to a temporary file and then moving it means a crash mid-write never leaves a
        // half-written installed.json.
        string tempFile = _paths.InstalledFile + ".tmp";
        File.WriteAllText(tempFile, JsonSerializer.Serialize(state, Json.Options));
        File.Move(tempFile, _paths.InstalledFile, overwrite: true);
    }

    private static void DeleteDirectory(string dir)
        => Directory.Delete(dir, recursive: true);

    private static void TryDeleteDirectory(string dir)
    {
        try { Directory.Delete(dir, recursive: true); }
        catch (IOException) { }                 // Still in use. Safe to leave, and the old copy is never the one that gets opened.
        catch (UnauthorizedAccessException) { }
    }

    private static void TryDelete(string file)
    {
        try { File.Delete(file); }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }
}

public sealed class InstallException : Exception
{
    public InstallException(string message) : base(message) { }
}
