namespace Thexder.Feature.Procedural;

/// <summary>How big a random game's levels are, in cells.</summary>
public enum MapSize
{
    /// <summary>
    /// Saves store these by name (string enum converter), so renaming a member breaks existing save
    /// files.
    /// </summary>
    Small, Standard, Large, Huge, Giant
}

internal static class MapSizes
{
    public static readonly MapSize[] All =
    [
        MapSize.Small, MapSize.Standard, MapSize.Large, MapSize.Huge, MapSize.Giant
    ];

    /// <summary>Level width and height in cells.</summary>
    public static (int Width, int Height) Of(MapSize size) => size switch
    {
        MapSize.Small => (200, 68),
        MapSize.Standard => (320, 68),
        MapSize.Large => (520, 102),
        MapSize.Huge => (960, 136),
        MapSize.Giant => (1600, 204),
        _ => (320, 68),
    };

    public static string Name(MapSize size) => size switch
    {
        MapSize.Small => "Small",
        MapSize.Standard => "Standard",
        MapSize.Large => "Large",
        MapSize.Huge => "Huge",
        MapSize.Giant => "Giant",
        _ => "Standard",
    };

    /// <summary>How big a level of this size is in screens (what the menu shows next to the name).</summary>
    public static string Describe(MapSize size)
    {
        var (width, height) = Of(size);
        // Counted at 2040 cells a screen: Standard is 21,760 / 2040 ≈ 10.7, shown as "about 11
        // screens".
        double screens = width * height / 2040.0;
        return $"{width} × {height} cells, about {screens:0} screens";
    }
}
