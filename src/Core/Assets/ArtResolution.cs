/*
 * Three art resolutions, each of which ResourceLibrary maps to its own library file and cell size.
 */
namespace Thexder.Core.Assets
{
    internal enum ArtResolution
    {
        Low,
        Medium,
        High,
    }
}
