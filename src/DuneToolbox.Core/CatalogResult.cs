namespace DuneToolbox.Core;

/// <summary>The catalog handed back to the launcher and where it came from.</summary>
public sealed record CatalogResult(Catalog Catalog, CatalogSource Source);
