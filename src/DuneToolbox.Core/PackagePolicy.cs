using System.Text.RegularExpressions;

namespace DuneToolbox.Core;

/// <summary>The rules a catalog entry and its download must meet before anything is written to disk.</summary>
public sealed partial class PackagePolicy
{
    /// <summary>Approves only the toolbox website that the catalog comes from.</summary>
    public static readonly PackagePolicy Default = new([CatalogService.DefaultUri], 256L * 1024 * 1024);

    private readonly Uri[] _approved;

    /// <summary>A download is approved when its scheme, host and port match one of these addresses.</summary>
    public PackagePolicy(IEnumerable<Uri> approved, long maxPackageBytes)
    {
        _approved = approved.ToArray();
        MaxPackageBytes = maxPackageBytes;
    }

    public long MaxPackageBytes { get; }

    /// <summary>Ids name folders on disk, so only short lower-case names that are safe as a file name pass.</summary>
    public static bool IsValidId(string? id) => id is not null && IdPattern().IsMatch(id);

    /// <summary>Dotted numbers only, so a version is also safe as a folder name.</summary>
    public static bool IsValidVersion(string? version) => version is not null && VersionPattern().IsMatch(version);

    /// <summary>A relative path that stays inside its folder: no root, no drive, no "..", no empty part.</summary>
    public static bool IsSafeRelativePath(string? path)
    {
        if (string.IsNullOrEmpty(path) || Path.IsPathRooted(path) || path.Contains(':')) return false;
        foreach (string part in path.Split('/', '\\'))
            if (part.Length == 0 || part == "..") return false;
        return true;
    }

    public bool IsAllowedUrl(string? url)
    {
        if (!Uri.TryCreate(url, UriKind.Absolute, out Uri? uri)) return false;
        return _approved.Any(a => a.Scheme == uri.Scheme
            && string.Equals(a.Host, uri.Host, StringComparison.OrdinalIgnoreCase)
            && a.Port == uri.Port);
    }

    public bool IsInstallable(ToolEntry tool)
        => IsValidId(tool.Id)
            && IsValidVersion(tool.Version)
            && tool.Package is { } package
            && IsAllowedUrl(package.Url)
            && package.Sha256 is not null && Sha256Pattern().IsMatch(package.Sha256)
            && IsSafeRelativePath(package.Entry)
            && package.SizeBytes >= 0 && package.SizeBytes <= MaxPackageBytes;

    [GeneratedRegex("^[a-z0-9][a-z0-9-]{0,63}$")]
    private static partial Regex IdPattern();

    [GeneratedRegex("^[0-9]{1,9}(\\.[0-9]{1,9}){0,3}$")]
    private static partial Regex VersionPattern();

    [GeneratedRegex("^[0-9a-fA-F]{64}$")]
    private static partial Regex Sha256Pattern();
}
