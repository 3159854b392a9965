/*
 * Exercises the raw image tools on small files written to a per-test temporary directory. Analyze
 * reports a half comparison, padding spans, entropy samples, boundary candidates and a confidence
 * level. Split cuts an image into numbered segment files plus a JSON manifest, and Rejoin rebuilds
 * an image from that manifest. The tests chain these steps, splitting an image, editing a segment
 * on disk and rejoining, so the manifest that Split writes is the input that Rejoin reads and
 * checks. Dispose deletes the directory with everything in it.
 */
using FlashEditor.Core;

namespace FlashEditor.Core.Tests;

public sealed class RawSegmentToolsTests : IDisposable
{
    /// <summary>
    /// Small sample and run sizes let a 512-byte image yield two entropy samples and let its
    /// 32-byte runs count as padding.
    /// </summary>
    private static readonly RawAnalysisOptions SmallOptions = new() { EntropySampleLength = 256, MinimumPaddingRunLength = 16 };

    /// <summary>
    /// Each test instance gets its own directory, so file names such as image.bin can repeat across
    /// tests.
    /// </summary>
    private readonly string _directory = Directory.CreateTempSubdirectory("flash-editor-raw-").FullName;

    public void Dispose() => Directory.Delete(_directory, recursive: true);

    /// <summary>Bytes 1..192 without runs, then 32 × 0x00 and 32 × 0xFF.</summary>
    private static byte[] Half()
    {
        var half = new byte[256];
        for (int i = 0; i < 192; i++)
            half[i] = (byte)(i + 1);
        Array.Fill(half, (byte)0xFF, 224, 32);
        return half;
    }

    private string Write(string name, byte[] data)
    {
        string path = Path.Combine(_directory, name);
        File.WriteAllBytes(path, data);
        return path;
    }

    /// <summary>
    /// Two equal halves make a 512-byte image whose halves match exactly.
    /// </summary>
    private string Image() => Write("image.bin", [.. Half(), .. Half()]);

    [Fact]
    public void AnalyzeFindsDuplicateHalvesPaddingEntropyAndBoundaries()
    {
        var analysis = RawSegmentTools.Analyze(Image(), SmallOptions);

        Assert.Equal(512, analysis.Length);
        Assert.True(analysis.HasExactDuplicateHalves);
        Assert.Equal((256L, 0L, 1d), (analysis.HalfComparison!.HalfLength, analysis.HalfComparison.DifferenceCount, analysis.HalfComparison.IdenticalRatio));
        Assert.Equal(analysis.HalfComparison.FirstHalfSha256, analysis.HalfComparison.SecondHalfSha256);
        // Each 32-byte run meets the 16-byte minimum, and only the last run, which ends at byte
        // 512, is marked Trailing.
        Assert.Equal(
            new[] { new RawPaddingSpan(192, 32, 0x00, RawPaddingLocation.Interior), new RawPaddingSpan(224, 32, 0xFF, RawPaddingLocation.Interior),
                new RawPaddingSpan(448, 32, 0x00, RawPaddingLocation.Interior), new RawPaddingSpan(480, 32, 0xFF, RawPaddingLocation.Trailing) },
            analysis.PaddingSpans);
        Assert.Equal(2, analysis.EntropySamples.Count);
        // Each 256-byte sample holds 192 values once each (192 × 8/256 = 6 bits) plus 0x00 and
        // 0xFF at 1/8 each (2 × 0.375 bits), which gives 6.75 bits per byte.
        Assert.Equal(6.75, analysis.EntropySamples[1].ShannonEntropyBitsPerByte, 9);
        // 32 zero bytes and 32 0xFF bytes out of 256 give 0.125 for each ratio.
        Assert.Equal((0.125, 0.125), (analysis.EntropySamples[0].ZeroRatio, analysis.EntropySamples[0].FilledRatio));
        // Candidates sit where padding runs start and end and at the midpoint, and the file end at
        // 512 is not listed.
        Assert.Equal(new long[] { 192, 224, 256, 448, 480 }, analysis.BoundaryCandidates.Select(c => c.Offset));
        var middle = analysis.BoundaryCandidates[2];
        Assert.True(middle.IsMidpoint && middle.IsPowerOfTwo && middle.DividesFileEvenly);
        Assert.Contains("Dateimitte", middle.Evidence);
        Assert.Contains("Ende eines Füllbereichs mit 0xFF", middle.Evidence);
        Assert.Equal(RawAnalysisConfidence.High, analysis.Confidence);
        Assert.NotEmpty(analysis.Evidence);
        Assert.Empty(analysis.Warnings);
    }

    [Fact]
    public void ConfidenceHalfPatternsAndTruncationFollowTheFindings()
    {
        // Forty bytes cycling through 1..20 give two identical 20-byte halves with no run long
        // enough to count as padding.
        var varied = Enumerable.Range(0, 40).Select(i => (byte)(i % 20 + 1)).ToArray();
        var medium = RawSegmentTools.Analyze(Write("medium.bin", varied), SmallOptions);
        Assert.Equal(RawAnalysisConfidence.Medium, medium.Confidence);
        Assert.Equal(RawHalfPattern.ExactDuplicate, medium.HalfComparison!.Pattern);
        varied[0] = 99;
        // One differing byte out of 20 still rates as mostly identical, while the three
        // differences set below rate as different.
        Assert.Equal(RawHalfPattern.MostlyIdentical, RawSegmentTools.Analyze(Write("mostly.bin", varied), SmallOptions).HalfComparison!.Pattern);
        varied[1] = varied[2] = 99;
        Assert.Equal(RawHalfPattern.Different, RawSegmentTools.Analyze(Write("different.bin", varied), SmallOptions).HalfComparison!.Pattern);

        // An odd length of 41 bytes leaves no halves to compare, which drops confidence to Low
        // with one warning.
        var low = RawSegmentTools.Analyze(Write("low.bin", [.. varied, 7]), SmallOptions);
        Assert.Equal(RawAnalysisConfidence.Low, low.Confidence);
        Assert.Null(low.HalfComparison);
        Assert.Empty(low.BoundaryCandidates);
        Assert.Single(low.Warnings);

        var empty = RawSegmentTools.Analyze(Write("empty.bin", []), SmallOptions);
        Assert.Equal(RawAnalysisConfidence.Low, empty.Confidence);
        Assert.Empty(empty.EntropySamples);
        Assert.Single(empty.Warnings);

        // Limiting the list to one span keeps the first span, sets the truncation flag and adds a
        // warning.
        var truncated = RawSegmentTools.Analyze(Image(), SmallOptions with { MaximumPaddingSpans = 1 });
        Assert.Single(truncated.PaddingSpans);
        Assert.True(truncated.PaddingSpanListTruncated);
        Assert.Single(truncated.Warnings);
        Assert.Throws<ArgumentOutOfRangeException>(() => RawSegmentTools.Analyze(Image(), new RawAnalysisOptions { EntropySampleLength = 1 }));
    }

    [Fact]
    public void SplitWritesSegmentsAndAManifest()
    {
        string output = Path.Combine(_directory, "segments");

        // The cuts are given unsorted and with a duplicate, and the result shows them ordered and
        // merged into cuts at 256 and 448, with segments named after the source file stem plus a
        // two-digit index.
        var result = RawSegmentTools.Split(Image(), output, [448, 256, 256]);

        Assert.Equal(Path.Combine(output, "raw-segment-manifest.json"), result.ManifestPath);
        Assert.Equal(new[] { ("image.00.bin", 0L, 256L), ("image.01.bin", 256L, 192L), ("image.02.bin", 448L, 64L) },
            result.Segments.Select(s => (s.FileName, s.Offset, s.Length)));
        Assert.Equal(Half(), File.ReadAllBytes(Path.Combine(output, "image.00.bin")));
        Assert.Equal(Half()[192..], File.ReadAllBytes(Path.Combine(output, "image.02.bin")));
        // With no cuts the whole file becomes a single segment.
        Assert.Single(RawSegmentTools.Split(Image(), Path.Combine(_directory, "whole"), []).Segments);
    }

    [Fact]
    public void RejoinRestoresTheImageAndReportsChangedSegments()
    {
        string image = Image();
        var split = RawSegmentTools.Split(image, Path.Combine(_directory, "segments"), [256]);

        var same = RawSegmentTools.Rejoin(split.ManifestPath, Path.Combine(_directory, "same.bin"));
        Assert.True(same.IsExactOriginal);
        Assert.False(same.IsModified);
        Assert.Equal(File.ReadAllBytes(image), File.ReadAllBytes(same.OutputPath));

        string second = Path.Combine(split.OutputDirectory, "image.01.bin");
        byte[] changed = Half();
        // Changing one byte keeps the length but alters the hash, so only segment 1 is reported,
        // against the SHA-256 recorded at split time.
        changed[0] = 0x42;
        File.WriteAllBytes(second, changed);
        var edited = RawSegmentTools.Rejoin(split.ManifestPath, Path.Combine(_directory, "edited.bin"));
        var segment = Assert.Single(edited.ChangedSegments);
        Assert.Equal((1, "image.01.bin", split.Segments[1].Sha256), (segment.Index, segment.FileName, segment.OriginalSha256));
        Assert.Equal(512, edited.OutputLength);
        Assert.Empty(edited.Warnings);
        Assert.False(edited.IsExactOriginal);

        // A 3-byte second segment gives 256 + 3 = 259 output bytes and two warnings.
        File.WriteAllBytes(second, [1, 2, 3]);
        var shorter = RawSegmentTools.Rejoin(split.ManifestPath, Path.Combine(_directory, "shorter.bin"));
        Assert.Equal(259, shorter.OutputLength);
        Assert.Equal(2, shorter.Warnings.Count);
        // Rejoin throws rather than overwrite an output file that already exists.
        Assert.Throws<IOException>(() => RawSegmentTools.Rejoin(split.ManifestPath, Path.Combine(_directory, "shorter.bin")));
    }

    [Fact]
    public void BadCutsAndManifestsAreRefused()
    {
        string image = Image();
        // Cuts must lie strictly inside the file, so 0, the length 512 and negative offsets are
        // refused.
        Assert.Throws<ArgumentOutOfRangeException>(() => RawSegmentTools.Split(image, _directory, [0]));
        Assert.Throws<ArgumentOutOfRangeException>(() => RawSegmentTools.Split(image, _directory, [512]));
        Assert.Throws<ArgumentOutOfRangeException>(() => RawSegmentTools.Split(image, _directory, [-1]));

        var split = RawSegmentTools.Split(image, Path.Combine(_directory, "segments"), [256]);
        // Splitting again into a directory that already holds these segments throws instead of
        // overwriting them.
        Assert.Throws<IOException>(() => RawSegmentTools.Split(image, split.OutputDirectory, [256]));
        string manifest = File.ReadAllText(split.ManifestPath);
        // A segment name that climbs out of the manifest directory makes the manifest invalid.
        File.WriteAllText(split.ManifestPath, manifest.Replace("image.01.bin", "../x"));
        Assert.Throws<InvalidDataException>(() => RawSegmentTools.Rejoin(split.ManifestPath, Path.Combine(_directory, "a.bin")));
        // A manifest whose /v1 text is changed to /v2 is refused as well.
        File.WriteAllText(split.ManifestPath, manifest.Replace("/v1", "/v2"));
        Assert.Throws<InvalidDataException>(() => RawSegmentTools.Rejoin(split.ManifestPath, Path.Combine(_directory, "b.bin")));
    }
}
