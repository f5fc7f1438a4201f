using Avalonia.Media;
using Material.Icons;

namespace DuneToolbox.Ui;

/// <summary>The launcher's icons as geometries, drawn from Material Design Icons' path data.</summary>
public static class Icons
{
    public static readonly Geometry Tools = From(MaterialIconKind.Tools);
    public static readonly Geometry Download = From(MaterialIconKind.Download);
    public static readonly Geometry Settings = From(MaterialIconKind.Cog);
    public static readonly Geometry Info = From(MaterialIconKind.InformationOutline);

    /// <summary>An icon named by the catalogue, in any case; an unknown or missing name gives the tools icon.</summary>
    public static Geometry Get(string? name)
        => Enum.TryParse(name, ignoreCase: true, out MaterialIconKind kind) && Enum.IsDefined(kind) ? From(kind) : Tools;

    private static Geometry From(MaterialIconKind kind) => Geometry.Parse(MaterialIconDataProvider.GetData(kind));
}
