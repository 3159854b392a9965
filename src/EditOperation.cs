namespace FlashEditor.Core;

/// <summary>
/// An undoable edit made of one or more segments. The single-segment members describe the
/// first segment.
/// </summary>
public sealed class EditOperation
{
    private readonly EditSegment[] _segments;

    public EditOperation(long offset, byte[] removedBytes, byte[] insertedBytes, string description)
        : this(new[] { new EditSegment(offset, removedBytes, insertedBytes) }, description)
    {
    }

    internal EditOperation(EditSegment[] segments, string description)
    {
        ArgumentNullException.ThrowIfNull(segments);
        if (segments.Length == 0)
        {
            throw new ArgumentException("Mindestens ein Bearbeitungssegment ist erforderlich.", nameof(segments));
        }

        // The array is kept without copying, so the caller must not change it afterwards; segment
        // 0 backs all single-segment members.
        _segments = segments;
        // A blank description falls back to a default label instead of failing.
        Description = string.IsNullOrWhiteSpace(description) ? "Änderung" : description;
    }

    public long Offset => _segments[0].Offset;
    public byte[] RemovedBytes => _segments[0].RemovedBytes;
    public byte[] InsertedBytes => _segments[0].InsertedBytes;
    public string Description { get; }
    public ByteRange AffectedRange => _segments[0].AffectedRange;

    internal IReadOnlyList<EditSegment> Segments => _segments;

    /// <summary>
    /// A new array is built on every access.
    /// </summary>
    internal IReadOnlyList<ByteRange> AffectedRanges =>
        _segments.Select(segment => segment.AffectedRange).ToArray();
}

/// <summary>
/// One contiguous segment of an edit batch. The segment's offset uses the same meaning as
/// <see cref="EditOperation.Offset"/> for a single operation: the absolute document byte at
/// which the segment begins.
/// </summary>
internal sealed class EditSegment
{
    public EditSegment(long offset, byte[] removedBytes, byte[] insertedBytes)
    {
        // A negative offset is rejected; no upper bound is checked here against the document
        // length.
        if (offset < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(offset));
        }

        Offset = offset;
        RemovedBytes = removedBytes ?? throw new ArgumentNullException(nameof(removedBytes));
        InsertedBytes = insertedBytes ?? throw new ArgumentNullException(nameof(insertedBytes));
        // A segment that neither removes nor inserts anything is rejected, since it would be an
        // edit without effect.
        if (RemovedBytes.Length == 0 && InsertedBytes.Length == 0)
        {
            throw new ArgumentException("Ein Bearbeitungssegment darf nicht leer sein.");
        }
    }

    public long Offset { get; }
    public byte[] RemovedBytes { get; }
    public byte[] InsertedBytes { get; }

    /// <summary>
    /// Covers both sides of a replacement, which is the conservative interval needed to
    /// reverse that one segment synchronously.
    /// </summary>
    public ByteRange AffectedRange =>
        new ByteRange(Offset, Math.Max(RemovedBytes.Length, InsertedBytes.Length));
}

internal readonly record struct BinaryReplacement(ByteRange Range, byte[] Bytes);

/// <summary>
/// One contiguous DIFF that was created by replacing either fill value on each virtual side.
/// <para>
/// <see cref="TransferChunks"/> contains the slices that would actually move. <see cref="Range"/>
/// retains the complete DIFF interval, including unchanged bytes that happen to fall inside it.
/// </para>
/// </summary>
public readonly record struct FillDifferenceRegion(
    ByteRange Range,
    FillDifferenceSide Side,
    byte FillValue,
    IReadOnlyList<ByteRange> TransferChunks,
    ByteRange FirstDifferenceBlock,
    long DifferenceByteCount,
    long DifferenceBlockCount)
{
    /// <summary>Alias of <see cref="TransferChunks"/>; retained for existing panel construction.</summary>
    public IReadOnlyList<ByteRange> DifferenceSegments => TransferChunks;

    /// <summary>Alias of <see cref="DifferenceBlockCount"/>.</summary>
    public long SegmentCount => DifferenceBlockCount;

    /// <summary>Count of slices that are actually transferred.</summary>
    public long TransferChunkCount => TransferChunks.Count;
}

/// <summary>
/// A compact, point-in-time classification of one returned pairwise DIFF. It deliberately copies
/// neither virtual segments nor bytes.
/// </summary>
public sealed class FillDifferenceSnapshot
{
    private readonly DiffSnapshot _diff;
    private readonly FillDifferenceRegion[] _regions;

    internal FillDifferenceSnapshot(
        long length,
        DiffSnapshot diff,
        FillDifferenceRegion[] regions)
    {
        Length = length;
        _diff = diff;
        _regions = regions;
        // The totals are computed once at construction; the regions array is not expected to
        // change afterwards.
        ClassifiedByteCount = regions.Sum(region => region.DifferenceByteCount);
        ClassifiedSegmentCount = regions.Sum(region => region.DifferenceBlockCount);
        TransferChunkCount = regions.Sum(region => region.TransferChunkCount);
    }

    public long Length { get; }
    public IReadOnlyList<FillDifferenceRegion> Regions => _regions;
    public long RegionCount => _regions.Length;
    public long ClassifiedByteCount { get; }
    public long ClassifiedSegmentCount { get; }
    public long TransferChunkCount { get; }

    public bool IsFillDifference(long offset) => GetRegionAt(offset) is not null;

    /// <summary>
    /// Returns a region only when the exact offset is part of this DIFF. A non-DIFF byte, even one
    /// inside a region, returns null.
    /// </summary>
    public FillDifferenceRegion? GetRegionAt(long offset)
    {
        // Bytes that are not different return null even inside a region's range, because a
        // region's range also includes unchanged bytes.
        if (offset < 0 || offset >= Length || !_diff.IsDifferent(offset))
        {
            return null;
        }

        // The binary search assumes that the regions are sorted by start and do not overlap.
        var low = 0;
        var high = _regions.Length - 1;
        while (low <= high)
        {
            // Computing the midpoint this way avoids overflowing int when low plus high is large.
            var middle = low + ((high - low) / 2);
            var candidate = _regions[middle];
            if (offset < candidate.Range.Start)
            {
                high = middle - 1;
            }
            else if (offset >= candidate.Range.EndExclusive)
            {
                low = middle + 1;
            }
            else
            {
                return candidate;
            }
        }

        return null;
    }
}

public enum FillDifferenceSide
{
    Left,
    Right,
}
