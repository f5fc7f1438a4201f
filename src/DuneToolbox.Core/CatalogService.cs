/*
 * Loads the tool catalog by trying a download when online, then the cache file, then the copy
 * embedded in the assembly. Every source goes through Parse, which rejects a document with the
 * wrong schema and rewrites or drops bad entries instead of throwing. A download that parses is
 * written to the cache file. LoadAsync picks that cache over the embedded copy only when its
 * Updated text sorts at or after the embedded one's.
 */
using System.IO;
using System.Net.Http;
using System.Text;
using System.Text.Json;

namespace DuneToolbox.Core;

/// <summary>Finds the tool catalog: live from the website, then a cached copy, then the built-in one.</summary>
public sealed class CatalogService
{
    public static readonly Uri DefaultUri = new("https://toolbox.example/toolbox/catalog.json");

    /// <summary>More catalog than any sensible release needs. A safety limit, not a limit on the feature.</summary>
    private const int MaxCatalogBytes = 2 * 1024 * 1024;

    private readonly HttpClient _http;
    private readonly AppPaths _paths;
    private readonly PackagePolicy _policy;
    private readonly Uri _uri;

    public CatalogService(HttpClient http, AppPaths paths, PackagePolicy? policy = null, Uri? uri = null)
    {
        _http = http;
        _paths = paths;
        _policy = policy ?? PackagePolicy.Default;
        _uri = uri ?? DefaultUri;
    }

    public async Task<CatalogResult> LoadAsync(bool online, CancellationToken ct = default)
    {
        if (online)
        {
            Catalog? live = await TryDownloadAsync(ct).ConfigureAwait(false);
            if (live is not null) return new CatalogResult(live, CatalogSource.Online);
        }

        Catalog? cached = TryReadCache();
        Catalog bundled = ReadBuiltIn();
        // The comparison is ordinal, character by character, so the cache wins a tie, and a later
        // bundled stamp replaces an older cache.
        if (cached is not null && string.CompareOrdinal(cached.Updated, bundled.Updated) >= 0)
            return new CatalogResult(cached, CatalogSource.Cached);

        return new CatalogResult(bundled, CatalogSource.BuiltIn);
    }

    /// <summary>The copy that ships in the launcher. Always available; that is what backs the promise that nothing breaks.</summary>
    public Catalog ReadBuiltIn()
    {
        using Stream stream = typeof(CatalogService).Assembly.GetManifestResourceStream("catalog.json")
            ?? throw new InvalidOperationException("The built-in catalog is missing.");
        using var reader = new StreamReader(stream);
        // Unlike a download, a built-in copy that fails Parse throws, because nothing is left to
        // fall back to.
        return Parse(reader.ReadToEnd()) ?? throw new InvalidOperationException("The built-in catalog is not valid.");
    }

    /// <summary>
    /// Validates a catalog document. Returns null rather than throwing, so a bad download can never crash the launcher.
    /// Tools without a usable download are forced to coming-soon, so one bad entry degrades to nothing rather than breaking.
    /// </summary>
    public Catalog? Parse(string json)
    {
        Catalog? catalog;
        try
        {
            catalog = JsonSerializer.Deserialize<Catalog>(json, Json.Options);
        }
        catch (JsonException)
        {
            return null;
        }
        // Schema 1 is the only version accepted, and a missing tools list rejects the whole
        // document rather than giving an empty catalog.
        if (catalog is null || catalog.Schema != 1 || catalog.Tools is null) return null;

        catalog.Launcher ??= new LauncherInfo();
        // A bad launcher version becomes 0.0.0 and a disallowed download page becomes a fixed site
        // page, so neither passes through unchecked.
        if (!PackagePolicy.IsValidVersion(catalog.Launcher.Version)) catalog.Launcher.Version = "0.0.0";
        if (!_policy.IsAllowedUrl(catalog.Launcher.DownloadPage)) catalog.Launcher.DownloadPage = "https://toolbox.example/";

        var seen = new HashSet<string>();
        var kept = new List<ToolEntry>();
        foreach (ToolEntry tool in catalog.Tools)
        {
            // Null entries, invalid ids, blank names and repeated ids are dropped; for a repeated
            // id the first entry is kept.
            if (tool is null || !PackagePolicy.IsValidId(tool.Id) || string.IsNullOrWhiteSpace(tool.Name) || !seen.Add(tool.Id))
                continue;

            // Only the exact status "available" that also passes the install policy keeps its
            // package; everything else is listed as coming-soon with nothing to download.
            if (tool.Status == "available")
            {
                if (!_policy.IsInstallable(tool))
                {
                    tool.Status = "coming-soon";
                    tool.Package = null;
                }
            }
            else
            {
                tool.Status = "coming-soon";
                tool.Package = null;
            }
            kept.Add(tool);
        }
        catalog.Tools = kept;
        return catalog;
    }

    private async Task<Catalog?> TryDownloadAsync(CancellationToken ct)
    {
        try
        {
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // The 15-second limit is linked to the caller's token, and the final catch tells the
            // two apart by whether the caller asked to stop.
            timeout.CancelAfter(TimeSpan.FromSeconds(15));
            using HttpResponseMessage response = await _http.GetAsync(_uri, HttpCompletionOption.ResponseHeadersRead, timeout.Token).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode) return null;
            // A declared length over the limit is refused before reading; a missing length passes
            // here and is caught by the counting loop.
            if (response.Content.Headers.ContentLength > MaxCatalogBytes) return null;

            // Count while reading, because a server can send more than it declared.
            await using Stream stream = await response.Content.ReadAsStreamAsync(timeout.Token).ConfigureAwait(false);
            using var buffer = new MemoryStream();
            var chunk = new byte[16 * 1024];
            int read;
            while ((read = await stream.ReadAsync(chunk, timeout.Token).ConfigureAwait(false)) > 0)
            {
                // Example: with 2,097,000 bytes buffered, a 16 KiB chunk would pass 2,097,152, so
                // the download is abandoned.
                if (buffer.Length + read > MaxCatalogBytes) return null;
                buffer.Write(chunk, 0, read);
            }
            string text = Encoding.UTF8.GetString(buffer.ToArray());

            Catalog? catalog = Parse(text);
            if (catalog is null) return null;
            // The cache write is best effort: a disk or permission failure still returns the
            // parsed catalog.
            try
            {
                Directory.CreateDirectory(_paths.Root);
                await File.WriteAllTextAsync(_paths.CatalogCacheFile, text, ct).ConfigureAwait(false);
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
            return catalog;
        }
        catch (HttpRequestException) { return null; }
        catch (IOException) { return null; }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested) { return null; }    // The internal timeout, not the caller.
    }

    private Catalog? TryReadCache()
    {
        try
        {
            // A missing, unreadable or invalid cache gives null, so LoadAsync falls back to the
            // built-in catalog.
            return File.Exists(_paths.CatalogCacheFile) ? Parse(File.ReadAllText(_paths.CatalogCacheFile)) : null;
        }
        catch (IOException) { return null; }
        catch (UnauthorizedAccessException) { return null; }
    }
}
