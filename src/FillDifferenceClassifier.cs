/*
 * Finds long runs of 0x00 or 0xFF bytes in either of two compared buffers that contain differing
 * positions, and turns them into displayable regions. Classify scans each side with FindCandidates
 * over the shared prefix only. ResolveOverlaps then sweeps both sorted candidate lists so each
 * offset belongs to at most one candidate, with ChooseWinner settling contests. TryCreateRegion
 * trims each owned interval to its first and last difference and counts differences and contiguous
 * faults, and CreateTransferChunks splits the result into pieces of at most 64 KiB. Candidate ids
 * come from one counter shared by both scans, so they are unique across sides.
 */
namespace FlashEditor.Core;

public static class FillDifferenceClassifier
{
    /// <summary>
    /// Runs shorter than this are ignored; a shared length below it makes Classify return no
    /// regions at all.
    /// </summary>
    public const int MinimumFillRunLength = 64;
    /// <summary>
    /// Upper bound for each transfer chunk, 65536 bytes.
    /// </summary>
    public const int MaximumTransferChunkLength = 64 * 1024;

    /// <summary>
    /// Regions come out in ascending offset order, because the sweep emits owned intervals in order
    /// and each region lies inside its interval.
    /// </summary>
    public static FillDifferenceSnapshot Classify(
        byte[] left,
        byte[] right,
        DiffSnapshot diff,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(left);
        ArgumentNullException.ThrowIfNull(right);
        ArgumentNullException.ThrowIfNull(diff);

        // The diff must cover the longer buffer, so a snapshot built for another pair of buffers
        // is rejected here.
        long expectedLength = Math.Max(left.LongLength, right.LongLength);
        if (diff.Length != expectedLength)
        {
            throw new ArgumentException("Die Füllwertklassifizierung gehört zu einem anderen Vergleich.", nameof(diff));
        }

        cancellationToken.ThrowIfCancellationRequested();
        // Only the common prefix is scanned, so bytes beyond the end of the shorter buffer never
        // form a candidate.
        long commonLength = Math.Min(left.LongLength, right.LongLength);
        // There is nothing to classify when the prefix cannot hold one minimum run or no byte
        // differs.
        if (commonLength < MinimumFillRunLength || !diff.HasDifferences)
        {
            return new FillDifferenceSnapshot(diff.Length, diff, Array.Empty<FillDifferenceRegion>());
        }

        // Passed by ref so the right-side ids continue after the left-side ones: three left
        // candidates get 0 to 2, and the first right one gets 3.
        int nextCandidateId = 0;
        List<Candidate> leftCandidates = FindCandidates(left, commonLength, FillDifferenceSide.Left, diff, ref nextCandidateId, cancellationToken);
        List<Candidate> rightCandidates = FindCandidates(right, commonLength, FillDifferenceSide.Right, diff, ref nextCandidateId, cancellationToken);
        List<OwnedInterval> owned = ResolveOverlaps(leftCandidates, rightCandidates, cancellationToken);
        List<FillDifferenceRegion> regions = new(owned.Count);

        foreach (OwnedInterval ownedInterval in owned)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // After the overlap split, an owned interval may hold no differing byte, and then no
            // region is produced.
            if (TryCreateRegion(ownedInterval, diff, cancellationToken, out FillDifferenceRegion region))
            {
                regions.Add(region);
            }
        }

        return new FillDifferenceSnapshot(diff.Length, diff, regions.ToArray());
    }

    /// <summary>
    /// Walks the buffer once, grouping each maximal run of equal 0x00 or 0xFF bytes and recording
    /// the first and last differing offset inside it. Runs are disjoint and found in ascending
    /// order, which ResolveOverlaps relies on.
    /// </summary>
    private static List<Candidate> FindCandidates(
        byte[] data,
        long commonLength,
        FillDifferenceSide side,
        DiffSnapshot diff,
        ref int nextId,
        CancellationToken cancellationToken)
    {
        List<Candidate> candidates = new();
        long offset = 0;
        while (offset < commonLength)
        {
            // Checks for cancellation once every 65536 offsets, whenever the low 16 bits of the
            // offset are zero.
            if ((offset & 0xFFFFL) == 0)
            {
                cancellationToken.ThrowIfCancellationRequested();
            }

            // offset stays below commonLength, which is at most the array length, so the checked
            // cast cannot overflow.
            byte value = data[checked((int)offset)];
            if (value is not 0x00 and not 0xFF)
            {
                offset++;
                continue;
            }

            long runStart = offset;
            long firstDifference = -1;
            long lastDifference = -1;
            // The body consumes the starting byte before the condition is tested, so every run has
            // length at least 1 and offset always advances.
            do
            {
                if (diff.IsDifferent(offset))
                {
                    if (firstDifference < 0)
                    {
                        firstDifference = offset;
                    }

                    lastDifference = offset;
                }

                offset++;
                if ((offset & 0xFFFFL) == 0)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                }
            }
            while (offset < commonLength && data[checked((int)offset)] == value);

            ByteRange rawRun = new(runStart, offset - runStart);
            // A run qualifies only if it reaches 64 bytes and holds at least one difference.
            // RawRun is the whole run; Range spans only the first to the last difference.
            if (rawRun.Length >= MinimumFillRunLength && firstDifference >= 0)
            {
                candidates.Add(new Candidate(
                    nextId++,
                    rawRun,
                    ByteRange.FromInclusive(firstDifference, lastDifference),
                    side,
                    value));
            }
        }

        return candidates;
    }

    /// <summary>
    /// Counts differing bytes and faults, where a fault is a maximal stretch of consecutive
    /// differing offsets. For differences at 10, 11, 12 and 20 inside the interval, the range is
    /// 10..20 inclusive, differenceCount is 4, faultCount is 2, and the first fault is 10..12 with
    /// length 3.
    /// </summary>
    private static bool TryCreateRegion(
        OwnedInterval owned,
        DiffSnapshot diff,
        CancellationToken cancellationToken,
        out FillDifferenceRegion region)
    {
        long visualStart = -1;
        long visualEnd = -1;
        long firstDifference = -1;
        long firstFaultEnd = -1;
        long differenceCount = 0;
        long faultCount = 0;
        // Starts false, so a difference at the interval's first offset opens a new fault even if
        // the byte just before the interval also differed.
        bool previousWasDifferent = false;

        for (long offset = owned.Range.Start; offset < owned.Range.EndExclusive; offset++)
        {
            if ((offset & 0xFFFFL) == 0)
            {
                cancellationToken.ThrowIfCancellationRequested();
            }

            bool isDifferent = diff.IsDifferent(offset);
            if (isDifferent)
            {
                if (visualStart < 0)
                {
                    visualStart = offset;
                    firstDifference = offset;
                }

                visualEnd = offset;
                differenceCount++;
                if (!previousWasDifferent)
                {
                    faultCount++;
                }

                // The end keeps moving only while still inside the first fault; later faults leave
                // it unchanged.
                if (faultCount == 1)
                {
                    firstFaultEnd = offset + 1;
                }
            }

            previousWasDifferent = isDifferent;
        }

        // No difference in this interval, so the caller skips it.
        if (visualStart < 0)
        {
            region = default;
            return false;
        }

        ByteRange range = ByteRange.FromInclusive(visualStart, visualEnd);
        region = new FillDifferenceRegion(
            range,
            owned.Candidate.Side,
            owned.Candidate.FillValue,
            CreateTransferChunks(range),
            new ByteRange(firstDifference, firstFaultEnd - firstDifference),
            differenceCount,
            faultCount);
        return true;
    }

    /// <summary>
    /// Splits the range into consecutive 65536-byte chunks with a shorter last one. For length
    /// 150000 the count is (150000 + 65535) / 65536 = 3, giving 65536, 65536 and 18928 bytes.
    /// </summary>
    private static ByteRange[] CreateTransferChunks(ByteRange range)
    {
        int chunkCount = checked((int)((range.Length + MaximumTransferChunkLength - 1) / MaximumTransferChunkLength));
        ByteRange[] chunks = new ByteRange[chunkCount];
        long start = range.Start;
        for (int index = 0; index < chunks.Length; index++)
        {
            long length = Math.Min(MaximumTransferChunkLength, range.EndExclusive - start);
            chunks[index] = new ByteRange(start, length);
            start += length;
        }

        return chunks;
    }

    /// <summary>
    /// Sweeps both ascending lists at once, cutting at every candidate start and end so each
    /// segment has a fixed set of covering candidates, and gives it to one winner. Example: left
    /// [100,300) and right [200,250) give segments [100,200), [200,250) and [250,300). The longer
    /// left run wins each one, and they merge into a single owned interval [100,300).
    /// </summary>
    private static List<OwnedInterval> ResolveOverlaps(
        IReadOnlyList<Candidate> left,
        IReadOnlyList<Candidate> right,
        CancellationToken cancellationToken)
    {
        List<OwnedInterval> owned = new(left.Count + right.Count);
        int leftIndex = 0;
        int rightIndex = 0;
        // long.MaxValue means no candidate remains, and it ends the sweep.
        long segmentStart = long.MaxValue;
        if (leftIndex < left.Count)
        {
            segmentStart = left[leftIndex].Range.Start;
        }

        if (rightIndex < right.Count)
        {
            segmentStart = Math.Min(segmentStart, right[rightIndex].Range.Start);
        }

        while (segmentStart != long.MaxValue)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Skips candidates that end at or before the segment start, since they cannot cover
            // any later offset.
            while (leftIndex < left.Count && left[leftIndex].Range.EndExclusive <= segmentStart)
            {
                leftIndex++;
            }

            while (rightIndex < right.Count && right[rightIndex].Range.EndExclusive <= segmentStart)
            {
                rightIndex++;
            }

            Candidate? leftCurrent = leftIndex < left.Count && left[leftIndex].Range.Start <= segmentStart
                ? left[leftIndex]
                : null;
            Candidate? rightCurrent = rightIndex < right.Count && right[rightIndex].Range.Start <= segmentStart
                ? right[rightIndex]
                : null;

            // This is a gap between candidates, so the sweep jumps to the next start without
            // emitting anything.
            if (leftCurrent is null && rightCurrent is null)
            {
                long nextStart = long.MaxValue;
                if (leftIndex < left.Count)
                {
                    nextStart = left[leftIndex].Range.Start;
                }

                if (rightIndex < right.Count)
                {
                    nextStart = Math.Min(nextStart, right[rightIndex].Range.Start);
                }

                segmentStart = nextStart;
                continue;
            }

            // The segment ends at the nearest boundary: either the end of a covering candidate or
            // the start of the next candidate on a side that has none covering yet.
            long segmentEnd = long.MaxValue;
            segmentEnd = Math.Min(
                segmentEnd,
                leftCurrent?.Range.EndExclusive ?? (leftIndex < left.Count ? left[leftIndex].Range.Start : long.MaxValue));
            segmentEnd = Math.Min(
                segmentEnd,
                rightCurrent?.Range.EndExclusive ?? (rightIndex < right.Count ? right[rightIndex].Range.Start : long.MaxValue));
            Candidate winner = ChooseWinner(leftCurrent, rightCurrent);
            AppendOwnedInterval(owned, winner, new ByteRange(segmentStart, segmentEnd - segmentStart));
            segmentStart = segmentEnd;
        }

        return owned;
    }

    /// <summary>
    /// Picks the covering candidate by, in order: longer raw run, longer span of differences, lower
    /// Side value, higher fill value, then lower id. At least one argument must be non-null, which
    /// ResolveOverlaps guarantees.
    /// </summary>
    private static Candidate ChooseWinner(Candidate? left, Candidate? right)
    {
        if (left is null)
        {
            return right!.Value;
        }

        if (right is null)
        {
            return left.Value;
        }

        Candidate leftValue = left.Value;
        Candidate rightValue = right.Value;

        int rawLength = leftValue.RawRun.Length.CompareTo(rightValue.RawRun.Length);
        if (rawLength != 0)
        {
            return rawLength > 0 ? leftValue : rightValue;
        }

        int visibleLength = leftValue.Range.Length.CompareTo(rightValue.Range.Length);
        if (visibleLength != 0)
        {
            return visibleLength > 0 ? leftValue : rightValue;
        }

        if (leftValue.Side != rightValue.Side)
        {
            return leftValue.Side < rightValue.Side ? leftValue : rightValue;
        }

        if (leftValue.FillValue != rightValue.FillValue)
        {
            return leftValue.FillValue > rightValue.FillValue ? leftValue : rightValue;
        }

        return leftValue.Id <= rightValue.Id ? leftValue : rightValue;
    }

    /// <summary>
    /// A segment that is contiguous with the last owned interval and has the same candidate extends
    /// it. This way a run cut only by overlap boundaries still yields one interval.
    /// </summary>
    private static void AppendOwnedInterval(List<OwnedInterval> owned, Candidate candidate, ByteRange range)
    {
        if (range.IsEmpty)
        {
            return;
        }

        if (owned.Count > 0 &&
            owned[^1].Candidate.Id == candidate.Id &&
            owned[^1].Range.EndExclusive == range.Start)
        {
            OwnedInterval previous = owned[^1];
            owned[^1] = previous with
            {
                Range = new ByteRange(previous.Range.Start, range.EndExclusive - previous.Range.Start),
            };
            return;
        }

        owned.Add(new OwnedInterval(candidate, range));
    }

    /// <summary>
    /// Id identifies the run across both sides and drives the final tie-break and the merging of
    /// segments.
    /// </summary>
    private readonly record struct Candidate(
        int Id,
        ByteRange RawRun,
        ByteRange Range,
        FillDifferenceSide Side,
        byte FillValue);

    private readonly record struct OwnedInterval(Candidate Candidate, ByteRange Range);
}
