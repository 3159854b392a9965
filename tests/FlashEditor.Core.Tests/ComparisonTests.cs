/*
 * Tests cover BinaryComparer and the DiffSnapshot it returns: counting and navigating difference
 * blocks, range queries, images of different lengths, and grouping blocks into regions with the
 * pattern and fill classifiers. Images builds a 1024-byte fixture, also used by the transfer
 * service tests, that holds one region of each kind.
 */
using FlashEditor.Core;

namespace FlashEditor.Core.Tests;

public class ComparisonTests
{
    /// <summary>
    /// 1024 bytes: a normal block 10..12 and one at 20, a repeating block 100..163 (0x11 against
    /// 0x22), and a left 0xFF run 300..399 with differences at 320 and 350..352.
    /// </summary>
    internal static (byte[] Left, byte[] Right) Images()
    {
        var left = new byte[1024];
        for (int i = 0; i < left.Length; i++)
            left[i] = (byte)(i * 7 + 3);
        Array.Fill(left, (byte)0xFF, 300, 100);
        // The clone is taken after the 0xFF run is written, so both sides share it, but before the
        // 100..163 fills, which each side gets separately.
        var right = (byte[])left.Clone();
        right[10] ^= 1;
        right[11] ^= 1;
        right[12] ^= 1;
        right[20] ^= 1;
        Array.Fill(left, (byte)0x11, 100, 64);
        Array.Fill(right, (byte)0x22, 100, 64);
        right[320] = 0;
        right[350] = right[351] = right[352] = 0;
        return (left, right);
    }

    [Fact]
    public void CompareFindsBlocksAndNavigatesThem()
    {
        var left = new byte[100];
        var right = new byte[100];
        right[0] = 1;
        Array.Fill(right, (byte)2, 30, 36);
        right[99] = 3;

        // Against zeros, the right side differs at 0, across 30..65 and at 99: 1 + 36 + 1 = 38
        // bytes in three blocks.
        var diff = BinaryComparer.Compare(left, right);

        Assert.Equal(100, diff.Length);
        Assert.Equal(38, diff.DifferenceByteCount);
        Assert.Equal(3, diff.BlockCount);
        // FindNext skips the given offset unless includeOffset is set, and FindPrevious likewise
        // looks strictly before, so from 99 it lands on 65, the last byte of the middle block.
        Assert.Equal(30, diff.FindNext(0));
        Assert.Equal(0, diff.FindNext(0, includeOffset: true));
        Assert.Equal(65, diff.FindPrevious(99));
        Assert.Equal(0, diff.FindPrevious(30));
        Assert.Null(diff.FindNext(99));
        Assert.Equal(new ByteRange(30, 36), diff.GetBlockAt(64));
        // Block ordinals count from 1.
        Assert.Equal(2, diff.GetBlockOrdinal(64));
        Assert.Equal(3, diff.GetBlockOrdinal(99));
        // 66 is the first equal byte after the middle block.
        Assert.Null(diff.GetBlockAt(66));
        Assert.Equal(new[] { new ByteRange(0, 1), new ByteRange(30, 36), new ByteRange(99, 1) }, diff.GetBlocks());
        // The argument caps how many blocks come back, in offset order.
        Assert.Equal(new[] { new ByteRange(0, 1), new ByteRange(30, 36) }, diff.GetBlocks(2));
    }

    [Fact]
    public void RangeCountsIncludeABlockReachingInAndIgnoreInvalidRanges()
    {
        var right = new byte[100];
        Array.Fill(right, (byte)1, 10, 11);
        right[40] = 1;
        var diff = BinaryComparer.Compare(new byte[100], right);

        // The range 15..44 cuts into block 10..20 and holds byte 40: the cut block still counts as
        // a block, but only its bytes 15..20 count as difference bytes, so 6 + 1 = 7.
        Assert.Equal(2, diff.CountBlocks(new ByteRange(15, 30)));
        Assert.Equal(7, diff.CountDifferenceBytes(new ByteRange(15, 30)));
        // An empty range, and one reaching to 105 past the 100-byte length, give zero instead of
        // throwing.
        Assert.Equal(0, diff.CountBlocks(new ByteRange(15, 0)));
        Assert.Equal(0, diff.CountBlocks(new ByteRange(15, 90)));
        Assert.Equal(0, diff.CountDifferenceBytes(new ByteRange(15, 90)));
        Assert.True(diff.HasDifferenceInRange(new ByteRange(0, 11)));
        // 21..39 lies between the two blocks.
        Assert.False(diff.HasDifferenceInRange(new ByteRange(21, 19)));
    }

    [Fact]
    public void BlocksSpanWholeWordsAndTheTailOfTheLongerImage()
    {
        var left = new byte[100];
        var right = new byte[70];
        Array.Fill(right, (byte)1, 31, 34);
        right[69] = 1;

        // The bytes missing from the shorter side count as different, and Length takes the longer
        // size, 100.
        var diff = BinaryComparer.Compare(left, right);

        Assert.Equal(100, diff.Length);
        Assert.Equal(2, diff.BlockCount);
        // 34 bytes come from 31..64, and 69..99 joins the differing byte at 69 with the 30 bytes
        // past right's end, 31 bytes in all.
        Assert.Equal(34 + 31, diff.DifferenceByteCount);
        Assert.Equal(ByteRange.FromInclusive(31, 64), diff.GetBlockAt(32));
        Assert.Equal(ByteRange.FromInclusive(69, 99), diff.GetBlockAt(99));
        Assert.Equal(ByteRange.FromInclusive(69, 99), diff.GetBlockAt(69));
        // An offset past the end finds the last byte, 99.
        Assert.Equal(99, diff.FindPrevious(200));
        Assert.Equal(2, diff.GetBlockOrdinal(96));
        Assert.False(BinaryComparer.Compare([], []).HasDifferences);
        Assert.Throws<ArgumentNullException>(() => BinaryComparer.Compare(null!, right));
    }

    [Fact]
    public void RegionsAreGroupedAndMarkedByKind()
    {
        var (left, right) = Images();
        var diff = BinaryComparer.Compare(left, right);
        var patterns = DifferencePatternClassifier.Classify(left, right, diff);
        var fills = FillDifferenceClassifier.Classify(left, right, diff);

        var regions = diff.GetRegions(
            DifferenceRegionGroupingPolicy.GetMaximumRegionSpan(16),
            DifferenceRegionGroupingPolicy.GetMaximumEqualGap(16),
            10_000,
            patterns,
            fills);

        // Blocks 10..12 and 20 form one normal region, 100..163 stays a long or repeating region
        // on its own, and 320 with 350..352 forms a fill region where the left side holds 0xFF.
        Assert.Equal(3, regions.Count);
        Assert.Equal(DifferenceRegionKind.Normal, regions[0].Kind);
        Assert.Equal(ByteRange.FromInclusive(10, 20), regions[0].Range);
        Assert.Equal(new[] { new ByteRange(10, 3), new ByteRange(20, 1) }, regions[0].DifferenceSegments);
        Assert.Equal(4, regions[0].DifferenceByteCount);
        Assert.Equal(2, regions[0].BlockCount);
        Assert.True(regions[1].IsLongOrRepeating);
        Assert.Equal(new ByteRange(100, 64), regions[1].Range);
        Assert.True(regions[2].IsFill);
        Assert.Equal(ByteRange.FromInclusive(320, 352), regions[2].Range);
        Assert.Equal((byte)0xFF, regions[2].FillValue);
        Assert.Equal(FillDifferenceSide.Left, regions[2].FillSide);
        Assert.Equal(4, regions[2].DifferenceByteCount);
        Assert.Equal(2, regions[2].BlockCount);
        Assert.Equal(new ByteRange(320, 1), regions[2].FirstBlock);
    }

    [Fact]
    public void RegionMergingFollowsGapSpanKindAndMask()
    {
        var (left, right) = Images();
        var diff = BinaryComparer.Compare(left, right);
        var patterns = DifferencePatternClassifier.Classify(left, right, diff);
        var fills = FillDifferenceClassifier.Classify(left, right, diff);

        // The normal blocks at 10..12 and 20 are seven equal bytes apart (13..19), so a maximum
        // gap of 7 keeps them together and 6 splits them into a fourth region.
        Assert.Equal(3, diff.GetRegions(800, 7, 100, patterns, fills).Count);
        Assert.Equal(4, diff.GetRegions(800, 6, 100, patterns, fills).Count);
        // The span limit splits as well: 10..20 covers 11 bytes, more than 10.
        Assert.Equal(4, diff.GetRegions(10, 800, 100, patterns, fills).Count);
        // With 2 as the third argument only two regions come back.
        Assert.Equal(2, diff.GetRegions(800, 800, 2, patterns, fills).Count);

        // Without classifiers every block is normal, and with a span of 800 all of them merge into
        // one region from 10 to 352.
        var withoutClassifiers = diff.GetRegions(800);
        Assert.Single(withoutClassifiers);
        Assert.Equal(ByteRange.FromInclusive(10, 352), withoutClassifiers[0].Range);

        // Without the fill classifier, the blocks at 320 and 350..352 stay normal and merge.
        var withoutFills = diff.GetRegions(800, 800, 100, patterns);
        Assert.Equal(3, withoutFills.Count);
        Assert.Equal(DifferenceRegionKind.Normal, withoutFills[2].Kind);
        Assert.Equal(new[] { new ByteRange(320, 1), new ByteRange(350, 3) }, withoutFills[2].DifferenceSegments);

        // The mask filters which kinds of region are returned.
        var fillOnly = diff.GetRegions(800, 800, 100, patterns, fills, DifferenceRegionKindMask.Fill);
        Assert.True(Assert.Single(fillOnly).IsFill);
        var noFill = diff.GetRegions(800, 800, 100, patterns, fills,
            DifferenceRegionKindMask.Normal | DifferenceRegionKindMask.LongOrRepeating);
        Assert.Equal(new[] { DifferenceRegionKind.Normal, DifferenceRegionKind.LongOrRepeating }, noFill.Select(r => r.Kind));

        // A classifier built from a 1000-byte comparison does not fit this 1024-byte snapshot and
        // is refused.
        Assert.Throws<ArgumentException>(() => diff.GetRegions(800, 800, 100,
            DifferencePatternClassifier.Classify(left, right, BinaryComparer.Compare(left[..1000], right[..1000]))));
    }

    [Fact]
    public void ClassifiersMarkOnlyLongRepeatingBlocksAndFillRunsInTheCommonLength()
    {
        var left = new byte[200];
        var right = new byte[200];
        // Both sides repeat with period three over the first 128 bytes and differ in each of them,
        // which the pattern classifier marks as long or repeating, unlike the single byte at 150.
        for (int i = 0; i < 128; i++)
        {
            left[i] = (byte)(i % 3 + 1);
            right[i] = (byte)(i % 3 + 5);
        }
        right[150] = 0xFF;
        var diff = BinaryComparer.Compare(left, right);

        var patterns = DifferencePatternClassifier.Classify(left, right, diff);
        Assert.True(patterns.IsLongOrRepeating(0));
        Assert.False(patterns.IsLongOrRepeating(150));
        Assert.Equal(128, patterns.CountLongOrRepeating(new ByteRange(0, 200)));

        var fills = FillDifferenceClassifier.Classify(left, right, diff);
        var fill = Assert.Single(fills.Regions);
        Assert.Equal(new ByteRange(150, 1), fill.Range);
        Assert.Equal(FillDifferenceSide.Left, fill.Side);
        // The left byte at 150 is 0 inside a run of zeros, so the fill value is 0 and the side is
        // Left.
        Assert.Equal((byte)0x00, fill.FillValue);
        Assert.True(fills.IsFillDifference(150));
        Assert.False(fills.IsFillDifference(0));

        var shortDiff = BinaryComparer.Compare(left, right[..60]);
        // Cut to 60 bytes, right ends before 150, so offset 150 falls in the length difference and
        // no fill region is found.
        Assert.Empty(FillDifferenceClassifier.Classify(left, right[..60], shortDiff).Regions);
        var otherDiff = BinaryComparer.Compare(left[..100], right[..100]);
        // A snapshot of other lengths is refused here too.
        Assert.Throws<ArgumentException>(() => FillDifferenceClassifier.Classify(left, right, otherDiff));
    }
}
