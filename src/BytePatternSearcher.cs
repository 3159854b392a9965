/*
 * Tries every start offset in the chosen range, compares the pattern byte by byte and skips
 * wildcard positions, stopping at the first mismatch. Every match is counted, but offsets are kept
 * only up to the caller's limit, so a huge number of hits does not grow the list without bound. At
 * every 64 KiB step cancellation is polled and progress reported, and a final report follows the
 * scan. The result also carries the buffer version, data length and searched range, tying it to
 * the captured data.
 */
namespace FlashEditor.Core;

/// <summary>
/// Searches a captured document buffer for a fixed-length pattern with wildcard bytes. Every
/// offset at which the whole pattern fits inside the range counts, overlapping matches included.
/// </summary>
public static class BytePatternSearcher
{
    /// <summary>
    /// Cancellation and progress happen once every 65536 offsets scanned.
    /// </summary>
    private const long ProgressInterval = 64 * 1024;

    public static BytePatternSearchResult Search(
        DocumentBuffer source,
        ByteSearchPattern pattern,
        BytePatternSearchOptions? options = null,
        IProgress<BytePatternSearchProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(pattern);
        if (source.Data is null)
            throw new ArgumentException("Der Dokumentpuffer enthält keine Daten.", nameof(source));
        // Without options the whole buffer is searched with default limits.
        options ??= new();

        byte[] data = source.Data;
        long length = data.LongLength;
        long start = options.StartOffset;
        long end = options.EndOffsetExclusive ?? length;
        // The valid range is 0 ≤ start ≤ end ≤ length; an empty range is allowed and finds
        // nothing.
        if (start < 0 || start > length)
            throw new ArgumentOutOfRangeException(nameof(BytePatternSearchOptions.StartOffset));
        if (end > length || end < start)
            throw new ArgumentOutOfRangeException(nameof(BytePatternSearchOptions.EndOffsetExclusive));
        if (options.MaximumMaterializedMatches < 0)
            throw new ArgumentOutOfRangeException(nameof(BytePatternSearchOptions.MaximumMaterializedMatches));

        ReadOnlySpan<byte> values = pattern.Values;
        var offsets = new List<long>();
        long totalCount = 0;
        long totalBytes = end - start;
        // The last offset at which the whole pattern still ends inside the range.
        long lastStart = end - pattern.Length;
        for (long offset = start; offset <= lastStart; offset++)
        {
            // Offsets are counted from start, so the first report comes at the very start of the
            // scan.
            if ((offset - start) % ProgressInterval == 0)
            {
                cancellationToken.ThrowIfCancellationRequested();
                progress?.Report(new BytePatternSearchProgress(offset - start, totalBytes, totalCount));
            }

            int index = 0;
            while (index < values.Length && (pattern.IsWildcard(index) || data[offset + index] == values[index]))
                index++;
            if (index < values.Length)
                continue;

            totalCount++;
            // With a limit of 0 only the count is gathered.
            if (offsets.Count < options.MaximumMaterializedMatches)
                offsets.Add(offset);
        }

        // The final report always shows the whole range as done, even when no loop step ran.
        progress?.Report(new BytePatternSearchProgress(totalBytes, totalBytes, totalCount));
        return new BytePatternSearchResult(totalCount, offsets.ToArray(), pattern.Length, source.Version, length, start, end);
    }
}
