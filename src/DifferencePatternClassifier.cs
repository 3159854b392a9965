/*
 * Decides which difference blocks are long or follow a short repeating byte pattern in both
 * inputs, and supplies the hex-view limits for grouping regions. Classify walks a DiffSnapshot
 * byte by byte and takes each maximal run of differing bytes. It marks a run in a
 * DifferencePatternSnapshot when it is at least 4096 bytes long or repeats with a period of 1 to 8
 * in both arrays. DiffSnapshot.GetRegions later reads these marks by block start.
 */
using System.Threading;

namespace FlashEditor.Core;

/// <summary>Grenzen für die großzügige Gruppierung von Unterschiedsregionen.</summary>
public static class DifferenceRegionGroupingPolicy
{
    /// <summary>Mindestgröße der als Lücke erlaubten gemeinsamen Daten.</summary>
    public const int MinimumEqualGap = 8;

    /// <summary>Zeilenzahl gemeinsamer Daten, bis zu der zusammengefasst wird.</summary>
    public const int EqualRowsToGroup = 50;

    /// <summary>Berechnet die größte gemeinsame Datenstrecke für diese Hexansicht.</summary>
    public static long GetMaximumEqualGap(int bytesPerRow)
    {
        if (bytesPerRow <= 0)
            throw new ArgumentOutOfRangeException(nameof(bytesPerRow));
        // Example: 16 bytes per row gives 16 × 50 = 800 bytes of equal data that may lie between
        // grouped blocks.
        return Math.Max(MinimumEqualGap, checked(bytesPerRow * (long)EqualRowsToGroup));
    }

    /// <summary>Berechnet die größte Hexansichts-Strecke für eine Unterschiedsregion.</summary>
    public static long GetMaximumRegionSpan(int bytesPerRow)
    {
        if (bytesPerRow <= 0)
            throw new ArgumentOutOfRangeException(nameof(bytesPerRow));
        // The same row-based product, used as the longest span one region may cover.
        return checked(bytesPerRow * (long)EqualRowsToGroup);
    }
}

/// <summary>Erkennt aus Bytepaaren berechenbare Unterschiedsblöcke.</summary>
public static class DifferencePatternClassifier
{
    public const int ConstantPairMinimumLength = 64;
    public const int PeriodicPairMinimumLength = 128;
    public const int MaximumPairPeriod = 8;

    public const int VeryLongBlockMinimumLength = 4096;

    private const int MissingByte = 256;

    public static DifferencePatternSnapshot Classify(
        byte[] left,
        byte[] right,
        DiffSnapshot diff,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(left);
        ArgumentNullException.ThrowIfNull(right);
        ArgumentNullException.ThrowIfNull(diff);

        var patterns = new DifferencePatternSnapshot(diff.Length);
        long offset = 0;
        while (offset < diff.Length)
        {
            // Cancellation is checked once every 65536 offsets instead of on every byte.
            if ((offset & 0xffff) == 0)
                cancellationToken.ThrowIfCancellationRequested();

            if (!diff.IsDifferent(offset))
            {
                offset++;
                continue;
            }

            long start = offset;
            do
            {
                offset++;
                if ((offset & 0xffff) == 0)
                    cancellationToken.ThrowIfCancellationRequested();
            } while (offset < diff.Length && diff.IsDifferent(offset));

            // The run ends at the first equal byte or at Length.
            var block = new ByteRange(start, offset - start);
            if (IsLongOrRepeating(left, right, block, cancellationToken))
                patterns.Mark(block);
        }

        return patterns;
    }

    private static bool IsLongOrRepeating(
        byte[] left,
        byte[] right,
        ByteRange block,
        CancellationToken cancellationToken)
    {
        // Tests in order: length alone, then constant pairs from 64 bytes, then periods 2 to 8
        // from 128 bytes.
        if (block.Length >= VeryLongBlockMinimumLength)
            return true;

        if (block.Length >= ConstantPairMinimumLength
            && HasPairPeriod(left, right, block, period: 1, cancellationToken))
        {
            return true;
        }

        if (block.Length < PeriodicPairMinimumLength)
            return false;

        for (int period = 2; period <= MaximumPairPeriod; period++)
        {
            if (HasPairPeriod(left, right, block, period, cancellationToken))
                return true;
        }

        return false;
    }

    private static bool HasPairPeriod(
        byte[] left,
        byte[] right,
        ByteRange block,
        int period,
        CancellationToken cancellationToken)
    {
        // A period holds when every byte equals the one period positions earlier, in both arrays;
        // since i starts at period, comparisons stay inside the block. Example, period 2: left 01
        // 02 01 02 and right 00 00 00 00 match.
        for (long i = period; i < block.Length; i++)
        {
            if ((i & 0xffff) == 0)
                cancellationToken.ThrowIfCancellationRequested();

            long offset = block.Start + i;
            long sourceOffset = offset - period;
            if (GetByteOrMissing(left, offset) != GetByteOrMissing(left, sourceOffset)
                || GetByteOrMissing(right, offset) != GetByteOrMissing(right, sourceOffset))
            {
                return false;
            }
        }

        return true;
    }

    private static int GetByteOrMissing(byte[] data, long offset)
    {
        // Offsets beyond an array compare as 256, which equals other missing positions but no real
        // byte, so a shorter input can still form a pattern past its end.
        if (offset < 0 || offset >= data.Length)
            return MissingByte;
        return data[checked((int)offset)];
    }
}
