/*
 * Byte-sized content labels for tiles; zero, the default value, is Unknown.
 */
namespace SyriVan.Codec.Models;

public enum TileContentType : byte
{
    Unknown = 0,
    Text    = 1,
    UI      = 2,
    Photo   = 3,
    Video   = 4,
    Mixed   = 5,
}
