/*
 * Records which offsets differ between two compared byte sequences as a bitmap of 32-bit words,
 * and answers queries on it without changing it. Bit n of word n >> 5 stands for offset n.
 * Navigation, block lookup and counting use bit operations on whole words instead of per-byte
 * loops. GetRegions walks the bitmap with FindNext and GetBlockAt and interleaves the fill regions
 * of an optional FillDifferenceSnapshot. It groups nearby blocks of the same kind through a
 * private builder and returns DifferenceRegion values filtered by a kind mask. Pattern and fill
 * snapshots must have the same Length as the bitmap.
 */
using System.Collections;
using System.Numerics;

namespace FlashEditor.Core;

/// <summary>Zusammengefasste Unterschiedsregion mit Positionsübersicht.</summary>
public readonly record struct DifferenceRegion
{
    /// <summary>
    /// Copied array of the ranges grouped into this region; null only in a default-constructed
    /// value, which DifferenceSegments turns into an empty list.
    /// </summary>
    private readonly ByteRange[] _differenceSegments;

    /// <summary>Kompatible Variante ohne Füllwertangaben.</summary>
    public DifferenceRegion(
        ByteRange range,
        ByteRange firstBlock,
        long differenceByteCount,
        long blockCount,
        bool isLongOrRepeating)
        : this(range, firstBlock, differenceByteCount, blockCount,
            isLongOrRepeating ? DifferenceRegionKind.LongOrRepeating : DifferenceRegionKind.Normal,
            new[] { firstBlock })
    {
    }

    /// <summary>
    /// The segment list is copied into a new array, so later changes to the caller's list do not
    /// reach the region. FillValue and FillSide are kept only for the Fill kind and are dropped for
    /// every other kind, even when passed.
    /// </summary>
    public DifferenceRegion(
        ByteRange range,
        ByteRange firstBlock,
        long differenceByteCount,
        long blockCount,
        DifferenceRegionKind kind,
        IReadOnlyList<ByteRange> differenceSegments,
        byte? fillValue = null,
        FillDifferenceSide? fillSide = null)
    {
        ArgumentNullException.ThrowIfNull(differenceSegments);
        Range = range;
        FirstBlock = firstBlock;
        DifferenceByteCount = differenceByteCount;
        BlockCount = blockCount;
        Kind = kind;
        _differenceSegments = differenceSegments.ToArray();
        FillValue = kind == DifferenceRegionKind.Fill ? fillValue : null;
        FillSide = kind == DifferenceRegionKind.Fill ? fillSide : null;
    }

    public ByteRange Range { get; }
    public ByteRange FirstBlock { get; }
    public long DifferenceByteCount { get; }
    public long BlockCount { get; }
    public DifferenceRegionKind Kind { get; }
    public IReadOnlyList<ByteRange> DifferenceSegments => _differenceSegments ?? Array.Empty<ByteRange>();
    /// <summary>
    /// TransferChunks returns the same list as DifferenceSegments.
    /// </summary>
    public IReadOnlyList<ByteRange> TransferChunks => DifferenceSegments;
    public byte? FillValue { get; }
    public FillDifferenceSide? FillSide { get; }
    public bool IsLongOrRepeating => Kind == DifferenceRegionKind.LongOrRepeating;
    public bool IsFill => Kind == DifferenceRegionKind.Fill;
}

public enum DifferenceRegionKind
{
    Normal,
    LongOrRepeating,
    Fill,
}

[Flags]
public enum DifferenceRegionKindMask
{
    /// <summary>
    /// Each kind has its own bit so callers can combine kinds; a mask with none of these bits makes
    /// GetRegions return an empty list.
    /// </summary>
    Normal = 1,
    LongOrRepeating = 2,
    Fill = 4,
    All = Normal | LongOrRepeating | Fill,
}

/// <summary>Unveränderlicher Schnappschuss einer bitweisen Unterschiedsmarkierung.</summary>
public sealed class DiffSnapshot
{
    /// <summary>
    /// One bit per offset, least significant bit first: offset 37 is bit 5 of word 1, since 37
    /// &gt;&gt; 5 = 1 and 37 &amp; 31 = 5.
    /// </summary>
    private readonly uint[] _words;

    /// <summary>
    /// Stores the word array without copying it; the counts are taken as given and not recomputed
    /// from the bits, so HasDifferences depends on differenceByteCount.
    /// </summary>
    internal DiffSnapshot(long length, uint[] words, long differenceByteCount, long blockCount)
    {
        Length = length;
        _words = words;
        DifferenceByteCount = differenceByteCount;
        BlockCount = blockCount;
    }

    public long Length { get; }

    /// <summary>Endanzahl unterschiedlicher Bytes im Schnappschuss.</summary>
    public long DifferenceByteCount { get; }

    /// <summary>Zusammenhängende Unterschiedsblöcke, die während des Scans gesehen wurden.</summary>
    public long BlockCount { get; }

    public bool HasDifferences => DifferenceByteCount > 0;

    public bool IsDifferent(long offset)
    {
        // Offsets outside 0 to Length - 1 count as equal instead of throwing.
        if (offset < 0 || offset >= Length)
            return false;
        return (_words[checked((int)(offset >> 5))] & 1u << (int)(offset & 31)) != 0;
    }

    public long? FindNext(long offset, bool includeOffset = false)
    {
        if (!HasDifferences || Length == 0)
            return null;

        // By default the search starts after offset, and includeOffset also tests offset itself;
        // negatives clamp to 0. Example: offset 40 without includeOffset starts at 41, word 1, bit
        // 9, and the shifted mask clears bits 0 to 8.
        long start = includeOffset ? Math.Max(0, offset) : Math.Max(0, offset + 1);
        if (start >= Length)
            return null;

        int wordIndex = checked((int)(start >> 5));
        int bit = (int)(start & 31);
        uint word = _words[wordIndex] & (uint.MaxValue << bit);

        while (true)
        {
            if (word != 0)
            {
                // The lowest set bit is the nearest difference; a bit at or beyond Length is not
                // reported.
                int trailing = BitOperations.TrailingZeroCount(word);
                long found = ((long)wordIndex << 5) + trailing;
                return found < Length ? found : null;
            }

            // Words without any set bit are skipped whole.
            wordIndex++;
            if (wordIndex >= _words.Length)
                return null;
            word = _words[wordIndex];
        }
    }

    public long? FindPrevious(long offset, bool includeOffset = false)
    {
        if (!HasDifferences || Length == 0)
            return null;

        // Mirror of FindNext: searches downward from offset - 1, or from offset with
        // includeOffset, clamped to Length - 1.
        long start = includeOffset ? Math.Min(offset, Length - 1) : Math.Min(offset - 1, Length - 1);
        if (start < 0)
            return null;

        int wordIndex = checked((int)(start >> 5));
        int bit = (int)(start & 31);
        // Keeps bits 0 to bit inclusive; bit 31 needs its own case because 2u << 31 wraps to 0.
        // Example: bit 3 gives 16 - 1 = 15, which is bits 0 to 3.
        uint mask = bit == 31 ? uint.MaxValue : (2u << bit) - 1;
        uint word = _words[wordIndex] & mask;

        while (true)
        {
            if (word != 0)
            {
                // The highest remaining set bit is the nearest difference below the start.
                int leading = 31 - BitOperations.LeadingZeroCount(word);
                return ((long)wordIndex << 5) + leading;
            }

            wordIndex--;
            if (wordIndex < 0)
                return null;
            word = _words[wordIndex];
        }
    }

    /// <summary>Die zusammenhängende Unterschiedsregion, die an dieser Position gefunden wurde.</summary>
    public ByteRange? GetBlockAt(long offset)
    {
        // Returns null for an equal or out-of-range offset; otherwise the block extends both ways
        // up to the nearest equal byte.
        if (!IsDifferent(offset))
            return null;

        int wordIndex = checked((int)(offset >> 5));
        int bit = (int)(offset & 31);
        long wordStart = (long)wordIndex << 5;

        // Vorangehende gleiche Bytes finden.
        uint lowerMask = bit == 31 ? uint.MaxValue : (2u << bit) - 1;
        // Set bits here are equal bytes at or below bit; bit itself differs, so the highest one
        // lies strictly below and the block starts one past it. Example: bits 3 to 6 set and
        // offset 4 give equal bits 0 to 2, so the block starts at 3.
        uint lowerEqual = ~_words[wordIndex] & lowerMask;
        long blockStart;
        if (lowerEqual != 0)
        {
            int leading = 31 - BitOperations.LeadingZeroCount(lowerEqual);
            blockStart = wordStart + leading + 1;
        }
        else
        {
            // Fully different words are skipped; reaching past word 0 without an equal byte means
            // the block starts at offset 0.
            int previous = wordIndex - 1;
            while (previous >= 0 && _words[previous] == uint.MaxValue)
                previous--;
            if (previous < 0)
                blockStart = 0;
            else
            {
                int leading = 31 - BitOperations.LeadingZeroCount(~_words[previous]);
                blockStart = ((long)previous << 5) + leading + 1;
            }
        }

        // Nachfolgende gleiche Bytes finden, auch über Wortgrenzen hinweg.
        uint upperMask = uint.MaxValue << bit;
        // The lowest equal bit at or above bit ends the block one byte earlier; in the example bit
        // 7 is equal, so the block ends at 6.
        uint upperEqual = ~_words[wordIndex] & upperMask;
        long blockEnd;
        if (upperEqual != 0)
        {
            int trailing = BitOperations.TrailingZeroCount(upperEqual);
            blockEnd = wordStart + trailing - 1;
        }
        else
        {
            // If every following word is fully different, the block runs to the last offset; the
            // Min keeps the end inside Length.
            int next = wordIndex + 1;
            while (next < _words.Length && _words[next] == uint.MaxValue)
                next++;
            if (next >= _words.Length)
                blockEnd = Length - 1;
            else
            {
                int trailing = BitOperations.TrailingZeroCount(~_words[next]);
                blockEnd = Math.Min(Length - 1, ((long)next << 5) + trailing - 1);
            }
        }

        return ByteRange.FromInclusive(blockStart, blockEnd);
    }

    /// <summary>1-basierte Nummer des Blocks an dieser Position, gezählt über die Blockanfänge.</summary>
    public long? GetBlockOrdinal(long offset)
    {
        // Counts block starts from offset 0 through the start of the block at offset, which yields
        // a 1-based number. Example: word 0 with bits 1, 2, 5 and 6 set and offset 6 gives starts
        // at bits 1 and 5, both within the mask up to bit 5, so the ordinal is 2.
        if (GetBlockAt(offset) is not { } current)
            return null;

        int targetWord = checked((int)(current.Start >> 5));
        int targetBit = (int)(current.Start & 31);
        long ordinal = 0;

        for (int wordIndex = 0; wordIndex <= targetWord; wordIndex++)
        {
            uint word = _words[wordIndex];

            // Anfänge sind unterschiedliche Bits, deren vorheriges Bit gleich ist.
            // Der Linksshift prüft das vorherige Bit innerhalb des Wortes ohne Schleife pro Byte.
            uint starts = word & ~(word << 1);

            // Ein Lauf, der über die obere Kante des vorherigen Wortes reicht, beginnt hier nicht.
            if (wordIndex > 0 && (_words[wordIndex - 1] & 0x80000000u) != 0)
                starts &= ~0x00000001u;

            // Cuts the target word after targetBit so later starts in it are not counted; at bit
            // 31 the whole word is kept because the shift would wrap.
            if (wordIndex == targetWord && targetBit < 31)
                starts &= (2u << targetBit) - 1;

            ordinal += BitOperations.PopCount(starts);
        }

        return ordinal;
    }

    /// <summary>Begrenzte deterministische Blockliste in aufsteigender Reihenfolge.</summary>
    public IReadOnlyList<ByteRange> GetBlocks(int maximumCount = 10_000)
    {
        // Walks block by block: FindNext after the previous block's end finds the next start and
        // GetBlockAt gives its extent, so each block appears once, in ascending order.
        if (maximumCount <= 0 || !HasDifferences)
            return Array.Empty<ByteRange>();

        var blocks = new List<ByteRange>((int)Math.Min(maximumCount, Math.Min(BlockCount, int.MaxValue)));
        // -1 makes the first FindNext begin at offset 0.
        long previousEnd = -1;

        while (blocks.Count < maximumCount && FindNext(previousEnd) is { } offset &&
            GetBlockAt(offset) is { } block)
        {
            blocks.Add(block);
            previousEnd = block.EndInclusive;
        }

        return blocks;
    }

    /// <summary>
    /// Erstellt Unterschiedsregionen ohne Begrenzung der gemeinsamen Datenstrecke zwischen Blöcken.
    /// </summary>
    public IReadOnlyList<DifferenceRegion> GetRegions(long maximumSpan, int maximumCount = 10_000)
    {
        // Passes long.MaxValue as the equal gap, so only maximumSpan limits grouping, and uses
        // neither patterns nor fills.
        return GetRegions(maximumSpan, long.MaxValue, maximumCount, null);
    }

    /// <summary>
    /// Wie <see cref="GetRegions(long,int)"/>, verbindet jedoch Blöcke nur über eine begrenzte
    /// größte gemeinsame Datenstrecke. <c>long.MaxValue</c> entspricht dem vorherigen, unbegrenzten
    /// Verhalten für Kompatibilität bestehender Aufrufer.
    /// </summary>
    public IReadOnlyList<DifferenceRegion> GetRegions(
        long maximumSpan,
        long maximumEqualGap,
        int maximumCount = 10_000)
    {
        return GetRegions(maximumSpan, maximumEqualGap, maximumCount, null, null);
    }

    public IReadOnlyList<DifferenceRegion> GetRegions(
        long maximumSpan,
        long maximumEqualGap,
        int maximumCount,
        DifferencePatternSnapshot? patterns)
    {
        // Without patterns every ordinary block is Normal.
        return GetRegions(maximumSpan, maximumEqualGap, maximumCount, patterns, null);
    }

    public IReadOnlyList<DifferenceRegion> GetRegions(
        long maximumSpan,
        long maximumEqualGap,
        int maximumCount,
        DifferencePatternSnapshot? patterns,
        FillDifferenceSnapshot? fills)
    {
        // Includes every kind.
        return GetRegions(maximumSpan, maximumEqualGap, maximumCount, patterns, fills,
            DifferenceRegionKindMask.All);
    }

    /// <summary>
    /// Erstellt und filtert sortierte Unterschiedsregionen. Ein Merge zwischen normalen
    /// Regionen überspringt dabei nicht deren Muster; die Musterdetektion beginnt immer an einer
    /// ursprünglichen Blockgrenze.
    /// </summary>
    public IReadOnlyList<DifferenceRegion> GetRegions(
        long maximumSpan,
        long maximumEqualGap,
        int maximumCount,
        DifferencePatternSnapshot? patterns,
        FillDifferenceSnapshot? fills,
        DifferenceRegionKindMask includedKinds)
    {
        if (maximumSpan <= 0)
            throw new ArgumentOutOfRangeException(nameof(maximumSpan));
        if (maximumEqualGap < 0)
            throw new ArgumentOutOfRangeException(nameof(maximumEqualGap));
        if (patterns is not null && patterns.Length != Length)
            throw new ArgumentException("Die Musterklassifizierung gehört zu einem anderen Vergleich.",
                nameof(patterns));
        if (fills is not null && fills.Length != Length)
            throw new ArgumentException("Die Füllwertklassifizierung gehört zu einem anderen Vergleich.",
                nameof(fills));

        if (maximumCount <= 0 || !HasDifferences || (includedKinds & DifferenceRegionKindMask.All) == 0)
            return Array.Empty<DifferenceRegion>();

        // searchOffset is the first offset not yet placed in a region. ordinaryBlock caches the
        // block that holds the next difference, so a block split by a fill is not looked up again.
        // pending collects segments until a rule forces a flush.
        var regions = new List<DifferenceRegion>(Math.Min(maximumCount, 256));
        var fillRegions = fills?.Regions ?? Array.Empty<FillDifferenceRegion>();
        int fillRegionIndex = 0;
        long searchOffset = 0;
        ByteRange? ordinaryBlock = null;
        DifferenceRegionBuilder? pending = null;

        while (regions.Count < maximumCount)
        {
            // Fill regions ending at or before searchOffset are already consumed and are skipped.
            while (fillRegionIndex < fillRegions.Count &&
                fillRegions[fillRegionIndex].Range.EndExclusive <= searchOffset)
            {
                fillRegionIndex++;
            }

            if (FindNext(searchOffset, includeOffset: true) is not { } nextDifference)
                break;

            // A new block is looked up only when the next difference lies outside the cached one.
            if (ordinaryBlock is not { } currentOrdinary ||
                nextDifference < currentOrdinary.Start ||
                nextDifference >= currentOrdinary.EndExclusive)
            {
                ordinaryBlock = GetBlockAt(nextDifference);
                if (ordinaryBlock is null)
                    break;
            }

            FillDifferenceRegion? nextFill = fillRegionIndex < fillRegions.Count
                ? fillRegions[fillRegionIndex]
                : null;

            // A fill starting at or before the next difference takes precedence. Pending is
            // flushed first so no ordinary region spans a fill, then the fill is emitted on its
            // own and the search resumes at its end. Excluded kinds are dropped and do not count
            // toward maximumCount.
            if (nextFill is { } fill && fill.Range.Start <= nextDifference)
            {
                FlushPendingRegion(regions, ref pending, maximumCount, includedKinds);
                if (regions.Count >= maximumCount)
                    break;

                if (IsIncluded(DifferenceRegionKind.Fill, includedKinds))
                    regions.Add(CreateFillRegion(fill));
                searchOffset = fill.Range.EndExclusive;
                fillRegionIndex++;
                // If the fill covered the rest of the cached block, the cache is cleared so the
                // next difference triggers a fresh lookup.
                if (ordinaryBlock is { } consumedByFill &&
                    searchOffset >= consumedByFill.EndExclusive)
                {
                    ordinaryBlock = null;
                }
                continue;
            }

            ByteRange block = ordinaryBlock.Value;
            // The segment is the unconsumed part of the block, cut before a following fill so no
            // byte is claimed twice.
            long previewMatchStart = Math.Max(searchOffset, block.Start);
            long previewMatchEnd = block.EndExclusive;
            if (nextFill is { } boundingFill && boundingFill.Range.Start < previewMatchEnd)
                previewMatchEnd = boundingFill.Range.Start;
            if (previewMatchEnd <= previewMatchStart)
            {
                // Leerer Abschnitt: Suche dahinter fortsetzen.
                searchOffset = Math.Max(searchOffset + 1, previewMatchEnd);
                continue;
            }

            var segment = new ByteRange(previewMatchStart, previewMatchEnd - previewMatchStart);
            // LongOrRepeating applies only when the segment is the whole block and the pattern
            // snapshot marks its start; a block cut by a fill, or any block without patterns,
            // becomes Normal.
            DifferenceRegionKind kind = segment.Start == block.Start &&
                segment.EndExclusive == block.EndExclusive &&
                patterns?.IsLongOrRepeating(segment.Start) == true
                ? DifferenceRegionKind.LongOrRepeating
                : DifferenceRegionKind.Normal;

            if (pending is null)
            {
                pending = new DifferenceRegionBuilder(segment, kind);
            }
            else
            {
                // Segments merge only if they have the same kind, the first segment is shorter
                // than maximumSpan, the equal gap is at most maximumEqualGap and the grown span is
                // at most maximumSpan. Example with span 100 and gap 8: pending [0,10) plus
                // [15,20) has a gap of 5 and a span of 20, so they merge. Adding [200,210) instead
                // would give a span of 210, so it starts a new region.
                long equalGap = segment.Start - pending.LastSegment.EndExclusive;
                long candidateSpan = segment.EndExclusive - pending.FirstSegment.Start;
                if (pending.Kind != kind ||
                    pending.FirstSegment.Length >= maximumSpan ||
                    equalGap > maximumEqualGap ||
                    candidateSpan > maximumSpan)
                {
                    FlushPendingRegion(regions, ref pending, maximumCount, includedKinds);
                    if (regions.Count >= maximumCount)
                        break;
                    pending = new DifferenceRegionBuilder(segment, kind);
                }
                else
                {
                    pending.Add(segment);
                }
            }

            // The search continues at the segment end, and the cache is cleared once that reaches
            // the block end.
            searchOffset = segment.EndExclusive;
            if (searchOffset >= block.EndExclusive)
                ordinaryBlock = null;
        }

        // The last pending region is emitted only while there is still room.
        if (regions.Count < maximumCount)
            FlushPendingRegion(regions, ref pending, maximumCount, includedKinds);

        return regions;
    }

    /// <summary>
    /// Keeps the fill's transfer chunks as segments, together with its fill value and side.
    /// </summary>
    private static DifferenceRegion CreateFillRegion(FillDifferenceRegion fill)
    {
        return new DifferenceRegion(
            fill.Range,
            fill.FirstDifferenceBlock,
            fill.DifferenceByteCount,
            fill.DifferenceBlockCount,
            DifferenceRegionKind.Fill,
            fill.TransferChunks,
            fill.FillValue,
            fill.Side);
    }

    /// <summary>
    /// Accumulates consecutive segments of one kind; it always holds at least one segment, so
    /// FirstSegment and LastSegment are always valid.
    /// </summary>
    private sealed class DifferenceRegionBuilder
    {
        private readonly List<ByteRange> _segments;

        public DifferenceRegionBuilder(ByteRange firstSegment, DifferenceRegionKind kind)
        {
            _segments = new List<ByteRange> { firstSegment };
            Kind = kind;
            DifferenceByteCount = firstSegment.Length;
        }

        public DifferenceRegionKind Kind { get; }
        public ByteRange FirstSegment => _segments[0];
        public ByteRange LastSegment => _segments[^1];
        public long DifferenceByteCount { get; private set; }

        public void Add(ByteRange segment)
        {
            _segments.Add(segment);
            // The byte total throws on overflow instead of wrapping.
            DifferenceByteCount = checked(DifferenceByteCount + segment.Length);
        }

        /// <summary>
        /// The region spans from the first segment's start to the last segment's end, equal gaps
        /// included. DifferenceByteCount counts only segment bytes, and BlockCount is the number of
        /// segments.
        /// </summary>
        public DifferenceRegion Build()
        {
            return new DifferenceRegion(
                ByteRange.FromInclusive(FirstSegment.Start, LastSegment.EndInclusive),
                FirstSegment,
                DifferenceByteCount,
                _segments.Count,
                Kind,
                _segments);
        }
    }

    private static void FlushPendingRegion(
        List<DifferenceRegion> regions,
        ref DifferenceRegionBuilder? pending,
        int maximumCount,
        DifferenceRegionKindMask includedKinds)
    {
        // Once maximumCount is reached, pending is left untouched. Otherwise the region is added
        // if its kind is included, and pending is cleared either way, so an excluded kind is
        // discarded.
        if (pending is null || regions.Count >= maximumCount)
            return;

        if (IsIncluded(pending.Kind, includedKinds))
            regions.Add(pending.Build());
        pending = null;
    }

    private static bool IsIncluded(DifferenceRegionKind kind, DifferenceRegionKindMask includedKinds)
    {
        // Values outside the three defined kinds are never included.
        return kind switch
        {
            DifferenceRegionKind.Normal => (includedKinds & DifferenceRegionKindMask.Normal) != 0,
            DifferenceRegionKind.LongOrRepeating =>
                (includedKinds & DifferenceRegionKindMask.LongOrRepeating) != 0,
            DifferenceRegionKind.Fill => (includedKinds & DifferenceRegionKindMask.Fill) != 0,
            _ => false,
        };
    }

    /// <summary>Ob der angegebene Byte-Bereich mindestens ein unterschiedliches Byte enthält.</summary>
    public bool HasDifferenceInRange(ByteRange range)
    {
        // An empty range or a negative start contains no difference.
        if (range.IsEmpty || range.Start < 0)
            return false;

        // FindNext(Start - 1) without includeOffset begins exactly at Start; the hit counts only
        // if it lies before the range end.
        if (FindNext(range.Start - 1) is { } start)
            return start < range.EndExclusive;
        return false;
    }

    /// <summary>Zählt unterschiedliche Bytes innerhalb des angegebenen Offset-Bereichs.</summary>
    public long CountDifferenceBytes(ByteRange range)
    {
        long count = 0;
        // Adds the set bits of each word under its mask; an empty range, one starting below 0 or
        // one ending past Length yields 0 because no masks are produced.
        foreach (var (wordIndex, mask) in EnumerateWordMasks(range))
            count += BitOperations.PopCount(_words[wordIndex] & mask);
        return count;
    }

    /// <summary>
    /// Zählt die zusammenhängenden unterschiedlichen Blöcke, die den Bereich berühren. Ein Block,
    /// der vor dem Bereich beginnt und in ihn hineinreicht, zählt ebenfalls.
    /// </summary>
    public long CountBlocks(ByteRange range)
    {
        long count = 0;
        // Counts block starts inside the range word by word, with the same start detection as
        // GetBlockOrdinal.
        foreach (var (wordIndex, mask) in EnumerateWordMasks(range))
        {
            uint word = _words[wordIndex];
            // Der Linksshift findet Anfänge: ein unterschiedliches Bit, dessen vorheriges Bit gleich ist.
            uint starts = word & ~(word << 1);

            // Ein Lauf, der über die obere Kante des vorherigen Wortes reicht, beginnt hier nicht.
            if (wordIndex > 0 && (_words[wordIndex - 1] & 0x80000000u) != 0)
                starts &= ~1u;

            count += BitOperations.PopCount(starts & mask);
        }

        // Ein Block, der vor dem Bereich beginnt und in ihn hineinreicht, zählt ebenfalls.
        if (!range.IsEmpty && range.EndExclusive <= Length && range.Start > 0 && IsDifferent(range.Start) && IsDifferent(range.Start - 1))
            count++;

        return count;
    }

    private IEnumerable<(int WordIndex, uint Mask)> EnumerateWordMasks(ByteRange range)
    {
        // For each word the range touches, yields a mask of the range's bits in that word.
        // Example: [40,70) gives word 1 with bits 8 to 31 and word 2 with bits 0 to 5.
        if (range.IsEmpty || range.Start < 0 || range.EndExclusive > Length)
            yield break;

        int firstWord = checked((int)(range.Start >> 5));
        int lastWord = checked((int)(range.EndInclusive >> 5));
        for (int wordIndex = firstWord; wordIndex <= lastWord; wordIndex++)
        {
            long wordStart = (long)wordIndex << 5;
            int localStart = (int)Math.Max(0, range.Start - wordStart);
            int localEnd = (int)Math.Min(32, range.EndExclusive - wordStart);
            uint lowerMask = uint.MaxValue << localStart;
            // localEnd of 32 needs its own case; for smaller values the 64-bit shift builds the
            // mask of bits below localEnd.
            uint upperMask = localEnd == 32 ? uint.MaxValue : (uint)((1L << localEnd) - 1);
            yield return (wordIndex, lowerMask & upperMask);
        }
    }

    internal static void SetDifferent(uint[] words, long offset)
    {
        // Sets the bit for offset in a word array under construction; the checked cast throws for
        // word indexes beyond int.
        words[checked((int)(offset >> 5))] |= 1u << (int)(offset & 31);
    }
}
