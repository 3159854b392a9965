namespace FlashEditor.Core;

/// <summary>
/// A contiguous span of document offsets; the default value is empty.
/// </summary>
public readonly record struct ByteRange(long Start, long Length)
{
    public long EndExclusive => Start + Length;
    public long EndInclusive => Start + Length - 1;
    public bool IsEmpty => Length <= 0;

    public static ByteRange FromInclusive(long start, long endInclusive) => new(start, endInclusive - start + 1);
}
