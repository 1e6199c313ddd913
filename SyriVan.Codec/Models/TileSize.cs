/*
 * Three tile sizes, each member's integer value being the size itself.
 */
namespace SyriVan.Codec.Models;

public enum TileSize
{
    Small  = 32,
    Medium = 64,
    Large  = 128
}
