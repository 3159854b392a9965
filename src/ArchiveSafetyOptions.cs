/*
 * Holds the limits applied when reading an archive: entry count, per-entry and total uncompressed
 * size, and compression ratio. Validate rejects any out-of-range setting with
 * ArgumentOutOfRangeException naming that property.
 */
namespace FlashEditor.Core;

public sealed record ArchiveSafetyOptions
{
    /// <summary>
    /// 512 MiB (536,870,912 bytes): the upper bound for both length limits and also their default.
    /// </summary>
    private const long MaximumAllowedLength = 512L * 1024 * 1024;

    public int MaximumEntries { get; init; } = 4096;

    public long MaximumEntryLength { get; init; } = MaximumAllowedLength;

    public long MaximumTotalUncompressedLength { get; init; } = MaximumAllowedLength;

    public double MaximumCompressionRatio { get; init; } = 1000d;

    internal void Validate()
    {
        if (MaximumEntries is < 1 or > 100_000)
        {
            throw new ArgumentOutOfRangeException(nameof(MaximumEntries));
        }

        if (MaximumEntryLength is < 1 or > MaximumAllowedLength)
        {
            throw new ArgumentOutOfRangeException(nameof(MaximumEntryLength));
        }

        if (MaximumTotalUncompressedLength is < 1 or > MaximumAllowedLength)
        {
            throw new ArgumentOutOfRangeException(nameof(MaximumTotalUncompressedLength));
        }

        // IsFinite is needed because NaN fails both range comparisons, so the pattern alone would
        // let it through.
        if (!double.IsFinite(MaximumCompressionRatio) || MaximumCompressionRatio is < 1d or > 100_000d)
        {
            throw new ArgumentOutOfRangeException(nameof(MaximumCompressionRatio));
        }
    }

    public static ArchiveSafetyOptions Default { get; } = new();
}
