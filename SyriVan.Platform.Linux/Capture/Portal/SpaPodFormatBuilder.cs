using System;
using System.Buffers.Binary;
using System.IO;

namespace SyriVan.Platform.Linux.Capture.Portal;

/// <summary>
/// Hand-rolled SPA-POD serializer in plain C#. Builds an <c>EnumFormat</c> object literal for the
/// PipeWire stream via <c>ScreenCast::SelectSources</c>'s <c>pipewire-format</c> option — encodes
/// <c>raw video · BGRA · any size × 60Hz</c>.
/// </summary>
/// <remarks>
/// SPA_POD wire layout reminders:
/// - Every value is prefixed by 32-bit little-endian <c>size</c> + 32-bit <c>type</c>.
/// - Pods are 8-byte aligned; padding zero-filled.
/// - Object pods carry an object-type id, an object-id, and then a sequence of property entries
///   (<c>key: 32-bit u32, flags: 32-bit u32, value: pod</c>).
/// </remarks>
internal static class SpaPodFormatBuilder
{
    // SPA_TYPE_* from spa/utils/type.h (SPA 0.2.x / PipeWire 1.0.5).
    private const uint SPA_TYPE_Id            = 3;
    private const uint SPA_TYPE_Rectangle     = 10;
    private const uint SPA_TYPE_Fraction      = 11;
    private const uint SPA_TYPE_Object        = 15;
    private const uint SPA_TYPE_Choice        = 19;

    // SPA_TYPE_OBJECT_Format from spa/param/format.h (262144 + 3 = 262147 in PipeWire 1.0.5).
    private const uint SPA_TYPE_OBJECT_Format = 262147;

    // ParamFormat / Format property keys from spa/param/format.h.
    public const uint SPA_PARAM_EnumFormat    = 3;
    private const uint SPA_FORMAT_mediaType       = 1;
    private const uint SPA_FORMAT_mediaSubtype    = 2;
    private const uint SPA_FORMAT_VIDEO_format    = 131073;
    private const uint SPA_FORMAT_VIDEO_size      = 131075;
    private const uint SPA_FORMAT_VIDEO_framerate = 131076;

    // Media type / subtype / video format enums from spa/param/format.h.
    private const uint SPA_MEDIA_TYPE_video   = 2;
    private const uint SPA_MEDIA_SUBTYPE_raw  = 1;
    /// <summary>
    /// Every format listed here is also mapped by BytesPerPixelForVideoFormat; a format added to
    /// the offered options needs a matching entry there, or it will report 0 bytes per pixel.
    /// </summary>
    private const uint SPA_VIDEO_FORMAT_RGBx  = 7;
    private const uint SPA_VIDEO_FORMAT_BGRx  = 8;
    private const uint SPA_VIDEO_FORMAT_xRGB  = 9;
    private const uint SPA_VIDEO_FORMAT_BGRA  = 12;

    // Choice subtypes from spa/utils/defs.h.
    private const uint SPA_CHOICE_None  = 0;
    private const uint SPA_CHOICE_Range = 1;
    private const uint SPA_CHOICE_Enum  = 3;

    /// <summary>
    /// Build a SPA-POD for the EnumFormat param, encoding
    /// <c>raw video · BGRA · width=[1..7680] × height=[1..4320] × framerate=[0..240/1]</c>.
    /// Bytes are ready to pass verbatim as the <c>format</c> field of <c>PodInfo</c>.
    /// </summary>
    /// <returns>Byte array containing the serialized SPA-POD.</returns>
    public static byte[] BuildVideoFormatPod()
    {
        using var ms = new MemoryStream();

        // Leave room for the object header; we patch it after writing the body.
        var headerStart = (int)ms.Position;
        // This zero must be overwritten once the body length is known; BuildVideoFormatPod patches
        // it in the array copy, never in the stream.
        WriteU32(ms, 0); // size placeholder (filled at end)
        WriteU32(ms, SPA_TYPE_Object);

        // The object-type and object-id that follow count toward the body size, unlike the two
        // header words above.
        var bodyStart = (int)ms.Position;
        WriteU32(ms, SPA_TYPE_OBJECT_Format);
        WriteU32(ms, SPA_PARAM_EnumFormat);

        // mediaType = video (single non-choice property).
        WriteProperty(ms, SPA_FORMAT_mediaType, SPA_MEDIA_TYPE_video);

        // mediaSubtype = raw.
        WriteProperty(ms, SPA_FORMAT_mediaSubtype, SPA_MEDIA_SUBTYPE_raw);

        // videoFormat = BGRA, with BGRx / xRGB / RGBx as acceptable alternatives.
        // PipeWire's videotestsrc emits BGRA by default; we accept the listed
        // alternatives so the producer and our memcpy can negotiate a non-default.
        WritePropertyHeader(ms, SPA_FORMAT_VIDEO_format);
        // The default is written separately from the options, so BGRA appears twice in the wire
        // list; the Enum choice treats the first value as the preferred one and the rest as the
        // allowed set.
        WriteChoiceEnumId(
            ms,
            defaultValue: SPA_VIDEO_FORMAT_BGRA,
            options: new[]
            {
                SPA_VIDEO_FORMAT_BGRA,
                SPA_VIDEO_FORMAT_xRGB,
                SPA_VIDEO_FORMAT_BGRx,
                SPA_VIDEO_FORMAT_RGBx,
            });

        // videoSize = choice rectangle, default 1920×1080, range 1×1..7680×4320.
        WritePropertyHeader(ms, SPA_FORMAT_VIDEO_size);
        // The default must lie between min and max or the Range choice describes no valid default.
        WriteChoiceRangeRectangle(
            ms,
            defaultW: 1920, defaultH: 1080,
            minW: 1,        minH: 1,
            maxW: 7680,     maxH: 4320);

        // videoFramerate = choice fraction (60/1; range 0..240/1) — required by some PipeWire
        // producers (without it the negotiation can fail with "no more input formats").
        WritePropertyHeader(ms, SPA_FORMAT_VIDEO_framerate);
        // A minimum of 0/1 leaves the producer free to offer any rate up to 240/1, with 60/1 as
        // the preferred value.
        WriteChoiceRangeFraction(
            ms,
            defaultNum: 60,  defaultDen: 1,
            minNum: 0,       minDen: 1,
            maxNum: 240,     maxDen: 1);

        // Measured before ToArray so the body length includes every trailing pad written by the
        // property helpers.
        var totalSize = (int)ms.Position - bodyStart;
        var bytes = ms.ToArray();
        // The size field counts only the object body, not its own 8-byte size/type prefix, so it
        // is patched as Position minus bodyStart; for the current properties that is 8 + 24 + 24 +
        // 56 + 56 + 56 = 224 bytes.
        BinaryPrimitives.WriteUInt32LittleEndian(bytes.AsSpan(headerStart, 4), (uint)totalSize);
        return bytes;
    }

    /// <summary>
    /// Writes a single non-choice property with an Id value type.
    /// </summary>
    /// <param name="ms">Output memory stream.</param>
    /// <param name="key">Property key.</param>
    /// <param name="idValue">Id value (e.g., SPA_MEDIA_TYPE_video).</param>
    private static void WriteProperty(MemoryStream ms, uint key, uint idValue)
    {
        WriteU32(ms, key);
        WriteU32(ms, 0); // flags
        // Value pod: Id with size 4 (Id is fixed 4-byte payload).
        WriteU32(ms, 4); // payload size
        WriteU32(ms, SPA_TYPE_Id);
        WriteU32(ms, idValue);
        // An Id value pod is 8 bytes of header plus 4 bytes of payload, so this always adds 4 zero
        // bytes to return to 8-byte alignment for the next property.
        PadTo8(ms);
    }

    /// <summary>
    /// Writes a property header (key + flags) so the caller can then write the value pod.
    /// </summary>
    /// <param name="ms">Output memory stream.</param>
    /// <param name="key">Property key.</param>
    private static void WritePropertyHeader(MemoryStream ms, uint key)
    {
        // The caller must follow this with exactly one value pod; the key/flags pair alone is 8
        // bytes and keeps alignment.
        WriteU32(ms, key);
        WriteU32(ms, 0); // flags
    }

    /// <summary>
    /// Emits an Id-typed Choice with SPA_CHOICE_Enum subtype.
    /// </summary>
    /// <param name="ms">Output memory stream.</param>
    /// <param name="defaultValue">Default option value.</param>
    /// <param name="options">List of valid option values, written after the default.</param>
    private static void WriteChoiceEnumId(MemoryStream ms, uint defaultValue, uint[] options)
    {
        // Body layout for Id-typed Choice:
        //   sub_type (u32) = SPA_CHOICE_Enum
        //   flags    (u32) = 0
        //   child_size (u32) = sizeof(u32) = 4
        //   child_type (u32) = SPA_TYPE_Id
        //   default    (u32) = default value
        //   options[]  (u32) = all accepted option values
        var bodyPayload = 16 + 4 * (1 + options.Length);

        // With four options the payload is 16 + 4 × 5 = 36 bytes, which is not a multiple of 8, so
        // PadTo8 adds 4 zero bytes that the size field does not count.
        WriteU32(ms, (uint)bodyPayload);
        WriteU32(ms, SPA_TYPE_Choice);
        WriteU32(ms, SPA_CHOICE_Enum);    // sub_type = Enum
        WriteU32(ms, 0);                  // flags
        WriteU32(ms, 4);                  // child_size
        WriteU32(ms, SPA_TYPE_Id);

        WriteU32(ms, defaultValue);       // choice default
        foreach (var v in options)
            WriteU32(ms, v);
        PadTo8(ms);
    }

    /// <summary>
    /// Emits a Rectangle-typed Choice with SPA_CHOICE_Range subtype (default/min/max).
    /// </summary>
    /// <param name="ms">Output memory stream.</param>
    /// <param name="defaultW">Default width.</param>
    /// <param name="defaultH">Default height.</param>
    /// <param name="minW">Minimum width.</param>
    /// <param name="minH">Minimum height.</param>
    /// <param name="maxW">Maximum width.</param>
    /// <param name="maxH">Maximum height.</param>
    private static void WriteChoiceRangeRectangle(
        MemoryStream ms,
        uint defaultW, uint defaultH,
        uint minW,     uint minH,
        uint maxW,     uint maxH)
    {
        // Body: 4 (sub_type) + 4 (flags) + 4 (child size=8) + 4 (TYPE_Rectangle) + 3*8 (default + min + max) = 40 bytes.
        const uint payload = 40;

        // 40 is already a multiple of 8, so with an aligned start PadTo8 writes nothing here.
        WriteU32(ms, payload);
        WriteU32(ms, SPA_TYPE_Choice);
        WriteU32(ms, SPA_CHOICE_Range);
        WriteU32(ms, 0);            // flags
        WriteU32(ms, 8);            // child_size (rectangle = 8 bytes: u32 width + u32 height)
        WriteU32(ms, SPA_TYPE_Rectangle);

        WriteU32(ms, defaultW);
        WriteU32(ms, defaultH);
        WriteU32(ms, minW);
        WriteU32(ms, minH);
        WriteU32(ms, maxW);
        WriteU32(ms, maxH);

        PadTo8(ms);
    }

    /// <summary>
    /// Emits a Fraction-typed Choice with SPA_CHOICE_Range subtype (default/min/max).
    /// </summary>
    /// <param name="ms">Output memory stream.</param>
    /// <param name="defaultNum">Default numerator.</param>
    /// <param name="defaultDen">Default denominator.</param>
    /// <param name="minNum">Minimum numerator.</param>
    /// <param name="minDen">Minimum denominator.</param>
    /// <param name="maxNum">Maximum numerator.</param>
    /// <param name="maxDen">Maximum denominator.</param>
    private static void WriteChoiceRangeFraction(
        MemoryStream ms,
        uint defaultNum, uint defaultDen,
        uint minNum,     uint minDen,
        uint maxNum,     uint maxDen)
    {
        // Kept equal to the Rectangle payload because both children are two u32 values; changing
        // child_size or the number of values means recomputing this constant.
        const uint payload = 40; // same layout as Rectangle — the child is just fraction-shaped

        WriteU32(ms, payload);
        WriteU32(ms, SPA_TYPE_Choice);
        WriteU32(ms, SPA_CHOICE_Range);
        WriteU32(ms, 0);            // flags
        WriteU32(ms, 8);            // child_size (fraction = 8 bytes: u32 num + u32 denom)
        WriteU32(ms, SPA_TYPE_Fraction);

        WriteU32(ms, defaultNum);
        WriteU32(ms, defaultDen);
        WriteU32(ms, minNum);
        WriteU32(ms, minDen);
        WriteU32(ms, maxNum);
        WriteU32(ms, maxDen);

        PadTo8(ms);
    }

    /// <summary>
    /// Writes a 32-bit unsigned integer little-endian to the stream.
    /// </summary>
    /// <param name="ms">Output memory stream.</param>
    /// <param name="value">Value to write.</param>
    private static void WriteU32(MemoryStream ms, uint value)
    {
        // Little-endian is fixed regardless of host byte order, matching the wire layout in the
        // class remarks.
        Span<byte> buf = stackalloc byte[4];
        BinaryPrimitives.WriteUInt32LittleEndian(buf, value);
        ms.Write(buf);
    }

    /// <summary>
    /// Pads the stream to the next 8-byte boundary with zero bytes.
    /// </summary>
    /// <param name="ms">Output memory stream.</param>
    private static void PadTo8(MemoryStream ms)
    {
        // The outer modulo makes an already aligned position yield 0 rather than 8; for example
        // Position 36 gives (8 - 4) % 8 = 4 bytes of padding.
        var missing = (8 - (int)(ms.Position % 8)) % 8;
        for (var i = 0; i < missing; i++)
            ms.WriteByte(0);
    }

    /// <summary>
    /// Maps a <c>SPA_VIDEO_FORMAT_*</c> enum value to its bytes-per-pixel.
    /// </summary>
    /// <param name="videoFormat">SPA_VIDEO_FORMAT_* enum value.</param>
    /// <returns>Bytes per pixel, or 0 if the format is unknown.</returns>
    public static int BytesPerPixelForVideoFormat(uint videoFormat) => videoFormat switch
    {
        SPA_VIDEO_FORMAT_BGRA     => 4,
        SPA_VIDEO_FORMAT_BGRx     => 4,
        SPA_VIDEO_FORMAT_xRGB     => 4,
        SPA_VIDEO_FORMAT_RGBx     => 4,
        _                          => 0,
    };
}
