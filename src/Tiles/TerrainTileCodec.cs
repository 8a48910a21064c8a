/*
 * Packs a terrain tile into a self-checking byte blob and unpacks it again. Encode writes each
 * field as byte planes of delta values in a fixed order, appends the rock palette,
 * Brotli-compresses the whole and puts a header in front whose last 32 bytes are a SHA-256 of the
 * compressed bytes. Decode first runs Verify, which runs TryReadHeader and then rehashes, so
 * nothing is decompressed until the stored key matches the requested one and the hash agrees. The
 * Read calls in Decode must match the Write calls in Encode in order and width, since each one
 * advances a shared offset through the planes.
 */
using System;
using System.Buffers.Binary;
using System.IO;
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;

namespace RenraVo.Tiles;

/// <summary>
/// The byte layout of a terrain tile. A tile is stored planar: each field is
/// split into one byte plane per byte of its values, and each value is stored
/// as its difference from a neighbouring sample before the whole is
/// Brotli-compressed. The rock palette follows the planes.
///
/// The 54-byte header names the tile's key, its edge, its fields and the
/// compressed length, and carries a SHA-256 hash of the compressed data:
/// decode rejects a tile whose stored key is not the one it was asked for or
/// whose data does not match its hash.
/// </summary>
internal static class TerrainTileCodec
{
    public const int Magic = 0x31535441; // "ATS1"
    public const byte FormatVersion = 1;
    /// <summary>
    /// Magic, version, step, tile X, tile Z, size, field mask, compressed length and hash, in that
    /// order, make 54 bytes, which puts the hash at offset 22.
    /// </summary>
    public const int HeaderBytes = 4 + 1 + 1 + 4 + 4 + 2 + 2 + 4 + 32;
    public const ushort AllFields = 0xFF;

    const int Edge = TerrainTileKey.SamplesPerSide;
    const ushort TileSize = TerrainTileKey.Cells;
    const int Columns = TerrainTileKey.ColumnCount;
    /// <summary>height LE16 + climate RGB + rainfall + forest + shrub LE16 + rock.</summary>
    const int PlaneBytes = Columns * 2 + Columns + Columns + Columns + Columns + Columns * 2 + Columns * 2 + Columns;
    /// <summary>
    /// One count byte plus at most 256 codes, each with one length byte and up to 255 UTF-8 bytes,
    /// gives 1 + 256 × 256 = 65537, the most EncodePalette can emit, so Decode's buffer can hold
    /// any palette.
    /// </summary>
    const int MostPaletteBytes = 65536 + 1;
    const int BrotliQuality = 5;
    const int BrotliWindow = 22;

    public static byte[] Encode(TerrainTile tile)
    {
        // The palette is built first because its length sets the size of the raw buffer.
        var palette = EncodePalette(tile.RockCodes);
        var rawLength = PlaneBytes + palette.Length;
        var raw = new byte[rawLength];
        Span<byte> byteAt = raw;
        var offset = 0;
        // Height is reinterpreted as unsigned, so negative heights are differenced and wrapped the
        // same way as the other 16-bit fields.
        Write16(MemoryMarshal.Cast<short, ushort>(tile.Height.AsSpan()), byteAt, ref offset);
        Write8(tile.ClimateR, byteAt, ref offset);
        Write8(tile.ClimateG, byteAt, ref offset);
        Write8(tile.ClimateB, byteAt, ref offset);
        Write8(tile.Rainfall, byteAt, ref offset);
        Write16(tile.Forest, byteAt, ref offset);
        Write16(tile.Shrub, byteAt, ref offset);
        Write8(tile.Rock, byteAt, ref offset);
        palette.CopyTo(byteAt[offset..]);

        // Room for the header is left in front so the compressed bytes land straight after it; the
        // final copy cuts off the unused tail.
        var compressed = new byte[HeaderBytes + BrotliEncoder.GetMaxCompressedLength(rawLength)];
        if (!BrotliEncoder.TryCompress(raw, compressed.AsSpan(HeaderBytes), out var compressedLength, BrotliQuality, BrotliWindow))
            throw new InvalidOperationException("Could not compress a terrain tile.");

        var header = compressed.AsSpan(0, HeaderBytes);
        BinaryPrimitives.WriteInt32LittleEndian(header, Magic);
        header[4] = FormatVersion;
        header[5] = (byte)tile.Step;
        BinaryPrimitives.WriteInt32LittleEndian(header[6..], tile.TileX);
        BinaryPrimitives.WriteInt32LittleEndian(header[10..], tile.TileZ);
        BinaryPrimitives.WriteUInt16LittleEndian(header[14..], TileSize);
        BinaryPrimitives.WriteUInt16LittleEndian(header[16..], AllFields);
        BinaryPrimitives.WriteInt32LittleEndian(header[18..], compressedLength);
        // The hash covers only the compressed bytes, not the header, and is written into the
        // header's last 32 bytes.
        SHA256.HashData(compressed.AsSpan(HeaderBytes, compressedLength), header[22..]);
        return compressed.AsSpan(0, HeaderBytes + compressedLength).ToArray();
    }

    /// <summary>Reads the key a tile names (which may not be the one it stands for).</summary>
    public static bool TryReadHeader(ReadOnlySpan<byte> encoded, out TerrainTileKey key)
    {
        key = default;
        if (encoded.Length < HeaderBytes || BinaryPrimitives.ReadInt32LittleEndian(encoded) != Magic)
            return false;
        // The stored compressed length must equal the number of bytes that actually follow the
        // header, so extra or missing bytes fail here before any hashing.
        if (encoded[4] != FormatVersion
            || BinaryPrimitives.ReadUInt16LittleEndian(encoded[14..]) != TileSize
            || BinaryPrimitives.ReadUInt16LittleEndian(encoded[16..]) != AllFields
            || BinaryPrimitives.ReadInt32LittleEndian(encoded[18..]) != encoded.Length - HeaderBytes)
            return false;
        var step = encoded[5];
        key = new TerrainTileKey(step, BinaryPrimitives.ReadInt32LittleEndian(encoded[6..]), BinaryPrimitives.ReadInt32LittleEndian(encoded[10..]));
        // The key is filled in even when the step is invalid, so callers must check the return
        // value.
        return TerrainTileKey.IsValidStep(key.Step);
    }

    public static bool Verify(ReadOnlySpan<byte> encoded, TerrainTileKey expected)
    {
        // A tile with a sound header that names another key fails here, before the cost of
        // hashing.
        if (!TryReadHeader(encoded, out var key) || key != expected)
            return false;
        Span<byte> hash = stackalloc byte[32];
        SHA256.HashData(encoded[HeaderBytes..], hash);
        return hash.SequenceEqual(encoded.Slice(22, 32));
    }

    public static TerrainTile Decode(ReadOnlySpan<byte> encoded, TerrainTileKey expected)
    {
        if (!Verify(encoded, expected))
            throw new InvalidDataException($"Terrain tile data for {expected} is damaged or names another tile.");
        var raw = new byte[PlaneBytes + MostPaletteBytes];
        // A raw length no greater than the planes means the palette's count byte is missing, and
        // DecodePalette would otherwise read past the end.
        if (!BrotliDecoder.TryDecompress(encoded[HeaderBytes..], raw, out var rawLength) || rawLength <= PlaneBytes)
            throw new InvalidDataException($"Terrain tile data for {expected} does not decompress to a whole tile.");

        // The tile is built from the expected key, which Verify has already matched against the
        // header.
        var tile = new TerrainTile(expected);
        ReadOnlySpan<byte> byteAt = raw;
        var offset = 0;
        Read16(byteAt, MemoryMarshal.Cast<short, ushort>(tile.Height.AsSpan()), ref offset);
        Read8(byteAt, tile.ClimateR, ref offset);
        Read8(byteAt, tile.ClimateG, ref offset);
        Read8(byteAt, tile.ClimateB, ref offset);
        Read8(byteAt, tile.Rainfall, ref offset);
        Read16(byteAt, tile.Forest, ref offset);
        Read16(byteAt, tile.Shrub, ref offset);
        Read8(byteAt, tile.Rock, ref offset);
        // The slice ends at rawLength, so the zeroed tail of the oversized buffer is never read as
        // palette.
        tile.RockCodes = DecodePalette(byteAt[offset..rawLength], expected);
        // Each rock plane byte is an index into the palette; with a palette of three codes, a
        // stored 3 is rejected.
        foreach (var rock in tile.Rock)
            if (rock >= tile.RockCodes.Length)
                throw new InvalidDataException($"Terrain tile data for {expected} names a rock its palette does not have.");
        return tile;
    }

    static byte[] EncodePalette(string[] codes)
    {
        var count = Math.Min(codes.Length, 256);
        using var stream = new MemoryStream();
        // A palette of 256 codes wraps to a count byte of 0, which DecodePalette reads back as
        // 256.
        stream.WriteByte((byte)(count & 0xFF));
        for (var i = 0; i < count; i++)
        {
            // A null code is written as an empty one, and a code longer than 255 UTF-8 bytes is
            // cut to its first 255 bytes.
            var utf8 = Encoding.UTF8.GetBytes(codes[i] ?? "");
            var length = Math.Min(utf8.Length, 255);
            stream.WriteByte((byte)length);
            stream.Write(utf8, 0, length);
        }
        return stream.ToArray();
    }

    static string[] DecodePalette(ReadOnlySpan<byte> bytes, TerrainTileKey expected)
    {
        // A count byte of 0 stands for 256 codes, matching the wrap in EncodePalette.
        var count = bytes[0] is 0 ? 256 : bytes[0];
        var codes = new string[count];
        var at = 1;
        for (var i = 0; i < count; i++)
        {
            // Checks both that the length byte exists and that the code it announces fits in what
            // remains.
            if (at >= bytes.Length || at + 1 + bytes[at] > bytes.Length)
                throw new InvalidDataException($"Terrain tile data for {expected} has a damaged rock palette.");
            var length = bytes[at];
            codes[i] = Encoding.UTF8.GetString(bytes.Slice(at + 1, length));
            at += 1 + length;
        }
        return codes;
    }

    /// <summary>The sample a value is predicted from: the one before it in its row,
    /// or, at the start of a row, the first sample of the row before.</summary>
    static int Previous(int i) => i % Edge == 0 ? i - Edge : i - 1;

    static void Write8(ReadOnlySpan<byte> values, Span<byte> planes, ref int offset)
    {
        var plane = planes.Slice(offset, Columns);
        for (var i = 0; i < Columns; i++)
        {
            var previous = Previous(i);
            // Byte arithmetic wraps: a 5 after a 250 is stored as 11, and Read8 adds the 250 back
            // to get 261 mod 256 = 5.
            plane[i] = (byte)(values[i] - (previous < 0 ? 0 : values[previous]));
        }
        offset += Columns;
    }

    static void Write16(ReadOnlySpan<ushort> values, Span<byte> planes, ref int offset)
    {
        // Each 16-bit field takes two planes, all of its low bytes first and then all of its high
        // bytes.
        var low = planes.Slice(offset, Columns);
        var high = planes.Slice(offset + Columns, Columns);
        for (var i = 0; i < Columns; i++)
        {
            var previous = Previous(i);
            var back = previous < 0 ? 0 : values[previous];
            // The difference wraps modulo 65536: a 98 after a 100 becomes 65534, which is stored
            // as low byte 0xFE and high byte 0xFF.
            var wrapped = (ushort)(values[i] - back);
            low[i] = (byte)wrapped;
            high[i] = (byte)(wrapped >> 8);
        }
        offset += 2 * Columns;
    }

    static void Read8(ReadOnlySpan<byte> planes, Span<byte> values, ref int offset)
    {
        var plane = planes.Slice(offset, Columns);
        for (var i = 0; i < Columns; i++)
        {
            var previous = Previous(i);
            // Previous(i) is always a smaller index than i, so that sample has already been
            // rebuilt when sample i needs it.
            values[i] = (byte)(plane[i] + (previous < 0 ? 0 : values[previous]));
        }
        offset += Columns;
    }

    static void Read16(ReadOnlySpan<byte> planes, Span<ushort> values, ref int offset)
    {
        var low = planes.Slice(offset, Columns);
        var high = planes.Slice(offset + Columns, Columns);
        for (var i = 0; i < Columns; i++)
        {
            var previous = Previous(i);
            var wrapped = (ushort)(low[i] | (high[i] << 8));
            // Adding the rebuilt previous sample undoes the wrapped subtraction in Write16: 65534
            // + 100 = 65634, which wraps to 98.
            values[i] = (ushort)(wrapped + (previous < 0 ? 0 : values[previous]));
        }
        offset += 2 * Columns;
    }
}
