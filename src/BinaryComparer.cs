namespace FlashEditor.Core;

/// <summary>
/// Compares two images byte by byte at identical offsets and records every differing offset in a
/// <see cref="DiffSnapshot"/> covering the longer image.
/// </summary>
public static class BinaryComparer
{
    public static DiffSnapshot Compare(byte[] left, byte[] right, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(left);
        ArgumentNullException.ThrowIfNull(right);

        long length = Math.Max(left.LongLength, right.LongLength);
        long commonLength = Math.Min(left.LongLength, right.LongLength);
        var words = new uint[checked((int)((length + 31) / 32))];
        long differenceByteCount = 0;
        long blockCount = 0;
        bool previousDifferent = false;
        for (long offset = 0; offset < length; offset++)
        {
            // Polled every 65536 offsets, as the classifiers do.
            if ((offset & 0xffff) == 0)
                cancellationToken.ThrowIfCancellationRequested();

            // An offset past the end of the shorter image has no counterpart and always differs.
            bool different = offset >= commonLength || left[offset] != right[offset];
            if (different)
            {
                DiffSnapshot.SetDifferent(words, offset);
                differenceByteCount++;
                if (!previousDifferent)
                    blockCount++;
            }
            previousDifferent = different;
        }

        return new DiffSnapshot(length, words, differenceByteCount, blockCount);
    }
}
