/*
 * Tests check BytePatternSearcher on captured document buffers: parsed hex patterns with
 * wildcards, overlapping matches, offset windows, a cap on stored offsets, argument checks,
 * cancellation and the progress it reports.
 */
using FlashEditor.Core;

namespace FlashEditor.Core.Tests;

public class BytePatternSearcherTests
{
    private sealed class Recorder : IProgress<BytePatternSearchProgress>
    {
        public List<BytePatternSearchProgress> Reports { get; } = [];
        public void Report(BytePatternSearchProgress value) => Reports.Add(value);
    }

    private static ByteSearchPattern Hex(string text)
    {
        // Fails the test at once if the hex text is rejected.
        Assert.True(ByteSearchPattern.TryParseHex(text, out var pattern, out _));
        return pattern!;
    }

    [Fact]
    public void SearchFindsOverlappingMatchesInADocument()
    {
        var document = new BinaryDocument([0xAA, 0xAA, 0xAA, 0x01, 0xAA, 0xAA], null, false);
        // The replacement moves the document's version away from its initial value, so the
        // SourceVersion check shows the captured version is carried into the result.
        document.Replace(3, [0x02]);
        var progress = new Recorder();

        var result = BytePatternSearcher.Search(document.CaptureBuffer(), Hex("AA AA"), progress: progress);

        // Matches may overlap: "AA AA" hits at 0 and 1, the 0x02 at 3 stops a hit at 2, and the
        // last two bytes give 4.
        Assert.Equal(new long[] { 0, 1, 4 }, result.MaterializedOffsets);
        Assert.Equal(3, result.TotalCount);
        Assert.False(result.IsTruncated);
        Assert.Equal(2, result.MatchLength);
        Assert.Equal(document.Version, result.SourceVersion);
        Assert.Equal(6, result.SourceLength);
        // The final report is (6, 6, 3): the six-byte length twice and the three matches.
        Assert.Equal(new BytePatternSearchProgress(6, 6, 3), progress.Reports[^1]);
    }

    [Fact]
    public void WildcardsRangesAndTheMaterializationLimitShapeTheResult()
    {
        var buffer = new DocumentBuffer([0x10, 0x20, 0x30, 0x10, 0x99, 0x30, 0x10, 0x20], 4);
        var pattern = Hex("10 ?? 30");

        // "10 ?? 30" matches 10 20 30 at 0 and 10 99 30 at 3, while the 10 20 at 6 is cut off by
        // the end.
        Assert.Equal(new long[] { 0, 3 }, BytePatternSearcher.Search(buffer, pattern).MaterializedOffsets);
        var ranged = BytePatternSearcher.Search(buffer, pattern, new BytePatternSearchOptions { StartOffset = 1, EndOffsetExclusive = 5 });
        // A match must lie wholly in the window: the one at 3 needs byte 5, which the exclusive
        // end 5 leaves out, and the one at 0 starts before 1.
        Assert.Equal(0, ranged.TotalCount);
        Assert.Equal((1L, 5L), (ranged.StartOffset, ranged.EndOffsetExclusive));
        Assert.Equal(1, BytePatternSearcher.Search(buffer, pattern, new BytePatternSearchOptions { EndOffsetExclusive = 5 }).TotalCount);

        // "??" matches every byte, so all eight are counted while only two offsets are kept and
        // the result is flagged truncated.
        var limited = BytePatternSearcher.Search(buffer, Hex("??"), new BytePatternSearchOptions { MaximumMaterializedMatches = 2 });
        Assert.Equal(8, limited.TotalCount);
        Assert.Equal(new long[] { 0, 1 }, limited.MaterializedOffsets);
        Assert.True(limited.IsTruncated);
    }

    [Fact]
    public void InvalidArgumentsAreRefused()
    {
        var buffer = new DocumentBuffer([1, 2, 3], 0);
        var pattern = Hex("01");
        Assert.Throws<ArgumentOutOfRangeException>(() => BytePatternSearcher.Search(buffer, pattern, new() { StartOffset = -1 }));
        // A start of 4 lies past the three-byte buffer, and so does an end of 4.
        Assert.Throws<ArgumentOutOfRangeException>(() => BytePatternSearcher.Search(buffer, pattern, new() { StartOffset = 4 }));
        Assert.Throws<ArgumentOutOfRangeException>(() => BytePatternSearcher.Search(buffer, pattern, new() { EndOffsetExclusive = 4 }));
        Assert.Throws<ArgumentOutOfRangeException>(() => BytePatternSearcher.Search(buffer, pattern, new() { StartOffset = 2, EndOffsetExclusive = 1 }));
        Assert.Throws<ArgumentOutOfRangeException>(() => BytePatternSearcher.Search(buffer, pattern, new() { MaximumMaterializedMatches = -1 }));
        Assert.Throws<ArgumentNullException>(() => BytePatternSearcher.Search(buffer, null!));
        Assert.Throws<ArgumentException>(() => BytePatternSearcher.Search(default, pattern));
        // An already-cancelled token throws instead of returning a result.
        Assert.Throws<OperationCanceledException>(() => BytePatternSearcher.Search(buffer, pattern, cancellationToken: new CancellationToken(true)));
    }
}
