/*
 * Describes one archive entry as an immutable record: sizes, checksums, compression method, memory
 * hint and raw DOS time, date and attribute fields. From these it derives a hex CRC, a hint flag
 * and a compression ratio.
 */
namespace FlashEditor.Core;

public sealed record AutoTunerArchiveEntry
{
    public AutoTunerArchiveEntry(
        int order,
        string name,
        long length,
        long compressedLength,
        uint crc32,
        string sha256,
        ArchiveCompressionMethod compressionMethod,
        ConventionalMemoryHint memoryHint,
        ushort dosTime = 0,
        ushort dosDate = 0,
        uint externalAttributes = 0)
    {
        Order = order;
        Name = name;
        Length = length;
        CompressedLength = compressedLength;
        Crc32 = crc32;
        Sha256 = sha256;
        CompressionMethod = compressionMethod;
        MemoryHint = memoryHint;
        DosTime = dosTime;
        DosDate = dosDate;
        ExternalAttributes = externalAttributes;
    }

    public int Order { get; }

    public string Name { get; }

    public long Length { get; }

    public long CompressedLength { get; }

    public uint Crc32 { get; }

    /// <summary>
    /// Eight uppercase hex digits, zero-padded, so 0x1A2B becomes 00001A2B.
    /// </summary>
    public string Crc32Hex => Crc32.ToString("X8");

    public string Sha256 { get; }

    public ArchiveCompressionMethod CompressionMethod { get; }

    public ConventionalMemoryHint MemoryHint { get; }

    public ushort DosTime { get; }

    public ushort DosDate { get; }

    public uint ExternalAttributes { get; }

    /// <summary>
    /// The default is None, so either Flash or Eeprom counts.
    /// </summary>
    public bool HasConventionalMemoryHint => MemoryHint != default;

    /// <summary>
    /// Uncompressed length over compressed length, so 1000 / 10 gives 100. An empty entry reads as
    /// 1, and a nonempty entry with zero compressed length reads as infinity instead of dividing by
    /// zero.
    /// </summary>
    public double CompressionRatio
    {
        get
        {
            if (Length == 0)
            {
                return 1d;
            }

            if (CompressedLength == 0)
            {
                return double.PositiveInfinity;
            }

            return (double)Length / CompressedLength;
        }
    }
}

/// <summary>
/// The values match the ZIP compression method codes: 0 for stored, 8 for deflate.
/// </summary>
public enum ArchiveCompressionMethod : ushort
{
    Stored = 0,
    Deflate = 8,
}

public enum ConventionalMemoryHint
{
    None = 0,
    Flash,
    Eeprom,
}
