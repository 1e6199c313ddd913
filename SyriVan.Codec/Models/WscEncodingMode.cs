/*
 * Byte-backed WSC encoding modes, numbered consecutively from 0 to 3.
 */
namespace SyriVan.Codec.Models;

public enum WscEncodingMode : byte
{
    REFERENCE = 0,
    LOSSLESS = 1,
    DELTA = 2,
    MOTION_COMPENSATION = 3
}
