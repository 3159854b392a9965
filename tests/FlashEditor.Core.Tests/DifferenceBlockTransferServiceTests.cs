/*
 * Tests drive DifferenceBlockTransferService on the comparison fixture. Plans for one block, an
 * arbitrary range or a batch of regions are built from a fresh DiffSnapshot and executed from left
 * into right, and are checked against stale state, read-only targets, overlaps and length
 * mismatches. The copy tests resolve a range from a selection or a block, capture it as a payload,
 * measure it against another document, and paste or insert it at the same offset. Each comparison
 * reads the documents' current buffers, so the tests compare again after every edit.
 */
using FlashEditor.Core;

namespace FlashEditor.Core.Tests;

public class DifferenceBlockTransferServiceTests
{
    private static (BinaryDocument Left, BinaryDocument Right) Documents()
    {
        var (left, right) = ComparisonTests.Images();
        return (new BinaryDocument(left, "left.bin", false), new BinaryDocument(right, "right.bin", false));
    }

    /// <summary>
    /// Compares the arrays of freshly captured buffers, so the snapshot shows the documents as they
    /// are at this call.
    /// </summary>
    private static DiffSnapshot Compare(BinaryDocument left, BinaryDocument right) =>
        BinaryComparer.Compare(left.CaptureBuffer().Data, right.CaptureBuffer().Data);

    private static IReadOnlyList<DifferenceRegion> Regions(BinaryDocument left, BinaryDocument right, DiffSnapshot diff)
    {
        byte[] l = left.CaptureBuffer().Data, r = right.CaptureBuffer().Data;
        // Uses the same grouping arguments as the comparison tests, which give the normal,
        // repeating and fill regions at 10..20, 100..163 and 320..352.
        return diff.GetRegions(800, 800, 100,
            DifferencePatternClassifier.Classify(l, r, diff), FillDifferenceClassifier.Classify(l, r, diff));
    }

    [Fact]
    public void BlockRegionAndBatchTransfersMakeTheTargetEqual()
    {
        var (left, right) = Documents();
        var diff = Compare(left, right);

        // Offset 11 lies in block 10..12, so the plan covers exactly that block.
        Assert.True(DifferenceBlockTransferService.TryCreatePlan(diff, left, right, 11, out var blockPlan, out _));
        Assert.Equal(new ByteRange(10, 3), blockPlan.Range);
        // Execute copies from the first document into the second, so right now matches left in
        // 10..12.
        DifferenceBlockTransferService.Execute(left, right, blockPlan);
        Assert.Equal(left.ReadRange(new ByteRange(10, 3)), right.ReadRange(new ByteRange(10, 3)));

        // The old snapshot still lists 10..12, so a new comparison is taken before the next plan.
        diff = Compare(left, right);
        Assert.True(DifferenceBlockTransferService.TryCreateRegionPlan(diff, left, right, new ByteRange(0, 200), out var regionPlan, out _));
        // In 0..199 only the blocks at 20 and 100..163 remain, and the transfer range runs from
        // the first of them to the last.
        Assert.Equal(new[] { new ByteRange(20, 1), new ByteRange(100, 64) }, regionPlan.DifferenceBlocks);
        Assert.Equal(ByteRange.FromInclusive(20, 163), regionPlan.TransferRange);
        DifferenceBlockTransferService.ExecuteRegion(left, right, regionPlan);

        diff = Compare(left, right);
        var regions = Regions(left, right, diff);
        // Only the fill region 320..352 is left, with its four differing bytes.
        Assert.True(DifferenceBlockTransferService.TryCreateRegionBatchPlan(diff, left, right, regions, out var batch, out _));
        Assert.Equal(1, batch.RegionCount);
        Assert.Equal(4, batch.DifferenceByteCount);
        DifferenceBlockTransferService.ExecuteRegionBatch(left, right, batch);

        Assert.Equal(left.GetDataCopy(), right.GetDataCopy());
        Assert.Equal(1024, right.Length);
    }

    [Fact]
    public void UndoAfterARegionTransferRestoresTheTargetInOneStep()
    {
        var (left, right) = Documents();
        var original = right.GetDataCopy();
        var diff = Compare(left, right);
        var regions = Regions(left, right, diff);

        Assert.True(DifferenceBlockTransferService.TryCreateRegionPlan(diff, left, right, regions[0], out var plan, out _));
        DifferenceBlockTransferService.ExecuteRegion(left, right, plan);
        Assert.Equal(left.ReadRange(regions[0].Range), right.ReadRange(regions[0].Range));
        // The undo description names the two blocks of the region.
        Assert.Contains("2 Blöcken", right.UndoDescription);

        // The whole region transfer is one history step, so a single undo restores the original
        // bytes and leaves nothing to undo.
        Assert.True(right.Undo());
        Assert.Equal(original, right.GetDataCopy());
        Assert.False(right.CanUndo);
    }

    [Fact]
    public void StalePlansAndRegionsAreRefusedAfterAnEdit()
    {
        var (left, right) = Documents();
        var diff = Compare(left, right);
        var regions = Regions(left, right, diff);
        Assert.True(DifferenceBlockTransferService.TryCreatePlan(diff, left, right, 20, out var blockPlan, out _));
        Assert.True(DifferenceBlockTransferService.TryCreateRegionPlan(diff, left, right, regions[1], out var regionPlan, out _));
        Assert.True(DifferenceBlockTransferService.TryCreateRegionBatchPlan(diff, left, right, regions, out var batch, out _));

        // This edit removes the block at 20 and changes right's version, which every plan made
        // before it must detect.
        right.Replace(20, [left.GetByte(20)]);

        Assert.Throws<InvalidOperationException>(() => DifferenceBlockTransferService.Execute(left, right, blockPlan));
        Assert.Throws<InvalidOperationException>(() => DifferenceBlockTransferService.ExecuteRegion(left, right, regionPlan));
        Assert.Throws<InvalidOperationException>(() => DifferenceBlockTransferService.ExecuteRegionBatch(left, right, batch));
        // regions[0] still claims the block at 20, which the fresh comparison no longer has, so
        // the region is refused as inconsistent.
        Assert.False(DifferenceBlockTransferService.TryCreateRegionPlan(Compare(left, right), left, right, regions[0], out _, out var error));
        Assert.Equal("Die Unterschiedsregion ist nicht mehr konsistent mit dem aktuellen Vergleich.", error);
    }

    [Fact]
    public void PlansAreRefusedForCutBlocksReadOnlyTargetsOverlapsAndShortFiles()
    {
        var (left, right) = Documents();
        var diff = Compare(left, right);

        // 0..10 takes only the first byte of block 10..12, and the error says the block is not
        // complete.
        Assert.False(DifferenceBlockTransferService.TryCreateRegionPlan(diff, left, right, new ByteRange(0, 11), out _, out var error));
        Assert.Contains("nicht vollständig", error);
        // 30..39 holds no difference, so the entry is reported as already identical.
        Assert.False(DifferenceBlockTransferService.TryCreateRegionPlan(diff, left, right, new ByteRange(30, 10), out _, out error));
        Assert.Equal("Dieser Eintrag ist bereits identisch.", error);
        // 0..29 and 20..29 overlap.
        Assert.False(DifferenceBlockTransferService.TryCreateRegionBatchPlan(diff, left, right,
            new[] { new ByteRange(0, 30), new ByteRange(20, 10) }, out _, out error));
        Assert.Contains("überlappen", error);
        // Offset 13 is just past block 10..12, so no block is found.
        Assert.False(DifferenceBlockTransferService.TryCreatePlan(diff, left, right, 13, out _, out error));

        var readOnly = new BinaryDocument(right.GetDataCopy(), "ro.bin", isReadOnly: true);
        // A read-only target is refused while planning, before anything runs.
        Assert.False(DifferenceBlockTransferService.TryCreatePlan(diff, left, readOnly, 11, out _, out error));
        Assert.Equal("Die gegenüberliegende Zieldatei ist schreibgeschützt.", error);
        Assert.False(DifferenceBlockTransferService.TryCreateRegionBatchPlan(diff, left, readOnly,
            Regions(left, right, diff), out _, out _));

        var shorter = new BinaryDocument(right.ReadRange(new ByteRange(0, 1000)), "short.bin", false);
        var tailDiff = Compare(left, shorter);
        // 1010 lies in the 24-byte tail only left has: copying into the shorter file is refused
        // with a message about file size, and copying out of it with one about the longer file.
        Assert.False(DifferenceBlockTransferService.TryCreatePlan(tailDiff, left, shorter, 1010, out _, out error));
        Assert.Contains("Dateigröße", error);
        Assert.False(DifferenceBlockTransferService.TryCreatePlan(tailDiff, shorter, left, 1010, out _, out error));
        Assert.Contains("längeren Datei", error);
    }

    [Fact]
    public void ExactCopyIsResolvedAnalysedPastedAndInsertedAtTheSameOffset()
    {
        var (left, right) = Documents();
        var diff = Compare(left, right);

        // With no selection, the block under offset 11 is used and isBlock is set.
        Assert.True(DifferenceBlockTransferService.TryResolveCopyRange(diff, left, 11, null, out var range, out bool isBlock, out _));
        Assert.True(isBlock);
        Assert.Equal(new ByteRange(10, 3), range);
        // 8..21 takes in block 10..12 and the byte at 20, so against right it finds 4 differing
        // bytes in 2 blocks.
        var payload = DifferenceBlockTransferService.Capture(left, new ByteRange(8, 14));
        Assert.Equal("left.bin", payload.SourceName);
        Assert.Equal(new TransferDifferenceSummary(4, 2), DifferenceBlockTransferService.AnalyzeAgainstTarget(payload, right));

        // Paste overwrites at the payload's own offset 8.
        DifferenceBlockTransferService.Paste(right, payload);
        Assert.False(DifferenceBlockTransferService.AnalyzeAgainstTarget(payload, right).HasDifferences);
        // Insert also places the bytes at offset 8 and shifts the rest, so the length grows by 14.
        DifferenceBlockTransferService.Insert(right, payload);
        Assert.Equal(1024 + 14, right.Length);
        Assert.Equal(payload.Bytes, right.ReadRange(new ByteRange(8, 14)));
    }

    [Fact]
    public void CopyRangeResolutionPrefersSelectionsThenBlocks()
    {
        var (left, right) = Documents();
        var diff = Compare(left, right);

        // A two-byte selection wins even though offset 11 lies in a block.
        Assert.True(DifferenceBlockTransferService.TryResolveCopyRange(diff, left, 11, new ByteRange(0, 2), out var range, out bool isBlock, out _));
        Assert.Equal((new ByteRange(0, 2), false), (range, isBlock));
        // A one-byte selection at 5 gives way to the block under offset 11, but with offset 5,
        // outside any block, the selection itself is used.
        Assert.True(DifferenceBlockTransferService.TryResolveCopyRange(diff, left, 11, new ByteRange(5, 1), out range, out isBlock, out _));
        Assert.Equal((new ByteRange(10, 3), true), (range, isBlock));
        Assert.True(DifferenceBlockTransferService.TryResolveCopyRange(diff, left, 5, new ByteRange(5, 1), out range, out isBlock, out _));
        Assert.Equal((new ByteRange(5, 1), false), (range, isBlock));
        // With no selection and no block under 5 there is nothing to copy, and a selection running
        // past 1024 is refused too.
        Assert.False(DifferenceBlockTransferService.TryResolveCopyRange(diff, left, 5, null, out _, out _, out _));
        Assert.False(DifferenceBlockTransferService.TryResolveCopyRange(diff, left, 5, new ByteRange(1020, 10), out _, out _, out _));

        var payload = DifferenceBlockTransferService.Capture(left, new ByteRange(1020, 4));
        var shorter = new BinaryDocument(new byte[1022], null, false);
        // The target ends at 1022, so all four payload bytes, two of them past its end, count as
        // different in one block.
        Assert.Equal(new TransferDifferenceSummary(4, 1), DifferenceBlockTransferService.AnalyzeAgainstTarget(payload, shorter));
        // Paste needs the whole range inside the target, so 1020..1023 fails on 1022 bytes, and
        // inserting at 1020 into 10 bytes fails as well.
        Assert.Throws<InvalidOperationException>(() => DifferenceBlockTransferService.Paste(shorter, payload));
        Assert.Throws<InvalidOperationException>(() => DifferenceBlockTransferService.Insert(new BinaryDocument(new byte[10], null, false), payload));
        // 1020 + 5 runs past 1024.
        Assert.Throws<ArgumentOutOfRangeException>(() => DifferenceBlockTransferService.Capture(left, new ByteRange(1020, 5)));
    }
}
