/*
 * Serves a toolbox website from memory for tests, keyed by full URL. The Catalog setter stores
 * catalog.json under Root. AddTool zips text files, stores them at Root plus id-version.zip, and
 * returns a matching entry. Client routes every request through SendAsync, and unknown URLs get
 * 404. TempHome gives each test its own folder under the temp directory and deletes it on Dispose.
 */
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using DuneToolbox.Core;

namespace DuneToolbox.Tests;

/// <summary>A toolbox website in memory: the catalog and tool zips, served through the test's own handler.</summary>
public sealed class TestSite : HttpMessageHandler
{
    public const string Root = "https://toolbox.example/toolbox/";

    private readonly Dictionary<string, byte[]> _files = new();

    /// <summary>A download that ends at this address instead, as a redirect would.</summary>
    public string? RedirectTo { get; set; }

    public string Catalog { set => _files[Root + "catalog.json"] = Encoding.UTF8.GetBytes(value); }

    public HttpClient Client() => new(this);

    /// <summary>Packs a zip, serves it and returns the entry that points at it.</summary>
    public ToolEntry AddTool(string id, string version, string? sha256 = null, params (string Name, string Text)[] files)
    {
        // With no files given, a single run.sh script is packed, and it becomes the entry.
        if (files.Length == 0) files = [("run.sh", "#!/bin/sh\necho opened\n")];
        using var buffer = new MemoryStream();
        // Disposing the archive writes the zip's central directory, so ToArray must run after this
        // block; leaveOpen keeps the buffer readable.
        using (var zip = new ZipArchive(buffer, ZipArchiveMode.Create, leaveOpen: true))
            foreach ((string name, string text) in files)
                using (var writer = new StreamWriter(zip.CreateEntry(name).Open()))
                    writer.Write(text);
        byte[] bytes = buffer.ToArray();
        string url = $"{Root}{id}-{version}.zip";
        _files[url] = bytes;
        // A given sha256 replaces the real one, so a test can force a mismatch; otherwise it is
        // the upper-case hex of the zip bytes.
        return new ToolEntry
        {
            Id = id, Name = id, Category = "Classroom", Version = version, Status = "available",
            Package = new ToolPackage { Url = url, Sha256 = sha256 ?? Convert.ToHexString(SHA256.HashData(bytes)), SizeBytes = bytes.Length, Entry = files[0].Name },
        };
    }

    protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
    {
        if (!_files.TryGetValue(request.RequestUri!.ToString(), out byte[]? body))
            return Task.FromResult(new HttpResponseMessage(HttpStatusCode.NotFound));
        var response = new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(body) };
        // The body still comes from the requested URL; only the reported request address changes.
        if (RedirectTo is not null) response.RequestMessage = new HttpRequestMessage(HttpMethod.Get, RedirectTo);
        return Task.FromResult(response);
    }
}

/// <summary>A DUNE_TOOLBOX_HOME of the test's own, removed afterwards.</summary>
public sealed class TempHome : IDisposable
{
    /// <summary>
    /// The "N" format gives 32 hex digits without hyphens, so each instance gets a distinct root.
    /// </summary>
    public AppPaths Paths { get; } = new(Path.Combine(Path.GetTempPath(), "dune-test-" + Guid.NewGuid().ToString("N")));

    public void Dispose()
    {
        if (Directory.Exists(Paths.Root)) Directory.Delete(Paths.Root, recursive: true);
    }
}
