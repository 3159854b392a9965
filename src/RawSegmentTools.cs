/*
 * Reads a whole raw image into memory and reports evidence about it: whether its two halves match,
 * runs of one repeated byte value, per-window entropy with shares of 0x00 and 0xFF, and inner
 * offsets where a cut could fall, each with its reasons and a confidence level. Split cuts the
 * image at caller-chosen offsets into numbered segment files and writes a JSON manifest with each
 * segment's offset, length and SHA-256, plus the whole image's length and hash. Rejoin reads that
 * manifest back and concatenates the segment files in index order from the manifest's own folder.
 * It reports changed hashes and lengths instead of refusing them. The result records copy the
 * sequences they are given into read-only collections, and every file write goes through
 * WriteNewFile, so no existing file is replaced.
 */
using System.Numerics;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace FlashEditor.Core;

public sealed record RawSegmentAnalysis
{
    private readonly string path;
    private readonly long length;
    private readonly string sha256;
    private readonly RawHalfComparison? halfComparison;
    private readonly IReadOnlyList<RawPaddingSpan> paddingSpans;
    private readonly bool paddingSpanListTruncated;
    private readonly IReadOnlyList<RawEntropySample> entropySamples;
    private readonly IReadOnlyList<RawBoundaryCandidate> boundaryCandidates;
    private readonly RawAnalysisConfidence confidence;
    private readonly IReadOnlyList<string> evidence;
    private readonly IReadOnlyList<string> warnings;

    /// <summary>
    /// Path is made absolute with GetFullPath, so a relative path is resolved against the current
    /// directory at construction time. Each sequence is materialized once with ToArray, so later
    /// changes to the caller's lists do not show through.
    /// </summary>
    public RawSegmentAnalysis(string path, long length, string sha256, RawHalfComparison? halfComparison, IEnumerable<RawPaddingSpan> paddingSpans, bool paddingSpanListTruncated, IEnumerable<RawEntropySample> entropySamples, IEnumerable<RawBoundaryCandidate> boundaryCandidates, RawAnalysisConfidence confidence, IEnumerable<string> evidence, IEnumerable<string> warnings)
    {
        this.path = System.IO.Path.GetFullPath(path);
        this.length = length;
        this.sha256 = sha256;
        this.halfComparison = halfComparison;
        this.paddingSpans = new System.Collections.ObjectModel.ReadOnlyCollection<RawPaddingSpan>(paddingSpans.ToArray());
        this.paddingSpanListTruncated = paddingSpanListTruncated;
        this.entropySamples = new System.Collections.ObjectModel.ReadOnlyCollection<RawEntropySample>(entropySamples.ToArray());
        this.boundaryCandidates = new System.Collections.ObjectModel.ReadOnlyCollection<RawBoundaryCandidate>(boundaryCandidates.ToArray());
        this.confidence = confidence;
        this.evidence = new System.Collections.ObjectModel.ReadOnlyCollection<string>(evidence.ToArray());
        this.warnings = new System.Collections.ObjectModel.ReadOnlyCollection<string>(warnings.ToArray());
    }

    public string Path => path;

    public long Length => length;

    public string Sha256 => sha256;

    public RawHalfComparison? HalfComparison => halfComparison;

    public IReadOnlyList<RawPaddingSpan> PaddingSpans => paddingSpans;

    public bool PaddingSpanListTruncated => paddingSpanListTruncated;

    public IReadOnlyList<RawEntropySample> EntropySamples => entropySamples;

    public IReadOnlyList<RawBoundaryCandidate> BoundaryCandidates => boundaryCandidates;

    public RawAnalysisConfidence Confidence => confidence;

    public IReadOnlyList<string> Evidence => evidence;

    public IReadOnlyList<string> Warnings => warnings;

    /// <summary>
    /// False when HalfComparison is null, which is the case for an empty or odd-length file,
    /// because the null-conditional yields null and null never equals ExactDuplicate.
    /// </summary>
    public bool HasExactDuplicateHalves => HalfComparison?.Pattern == RawHalfPattern.ExactDuplicate;

    /// <summary>
    /// Constant false: the analysis never labels an image by itself, in line with the evidence-only
    /// rule of RawSegmentTools.
    /// </summary>
    public bool IsAutomaticallyIdentifiedAsAutoTuner => false;
}

public sealed record RawSegmentManifest
{
    /// <summary>
    /// Split writes this value into every manifest, and Rejoin compares it with an exact string
    /// match, so any other schema text is rejected.
    /// </summary>
    public const string CurrentSchema = "flash-editor.raw-segment-manifest/v1";
    private readonly string schema;
    private readonly DateTimeOffset createdUtc;
    private readonly string originalFileName;
    private readonly long originalLength;
    private readonly string originalSha256;
    private readonly IReadOnlyList<RawSegmentManifestEntry> segments;

    [JsonConstructor]
    public RawSegmentManifest(string schema, DateTimeOffset createdUtc, string originalFileName, long originalLength, string originalSha256, IReadOnlyList<RawSegmentManifestEntry> segments)
    {
        this.schema = schema;
        this.createdUtc = createdUtc;
        this.originalFileName = originalFileName;
        this.originalLength = originalLength;
        this.originalSha256 = originalSha256;
        // System.Text.Json calls this constructor during Rejoin. A manifest without a segments
        // array gets an empty list rather than null, so it rejoins to an empty output and a length
        // warning.
        this.segments = new System.Collections.ObjectModel.ReadOnlyCollection<RawSegmentManifestEntry>((segments ?? Array.Empty<RawSegmentManifestEntry>()).ToArray());
    }

    public string Schema => schema;

    public DateTimeOffset CreatedUtc => createdUtc;

    public string OriginalFileName => originalFileName;

    public long OriginalLength => originalLength;

    public string OriginalSha256 => originalSha256;

    public IReadOnlyList<RawSegmentManifestEntry> Segments => segments;
}

public sealed record RawSegmentManifestEntry
{
    public RawSegmentManifestEntry(int Index, string FileName, long Offset, long Length, string Sha256)
    {
        this.Index = Index;
        this.FileName = FileName;
        this.Offset = Offset;
        this.Length = Length;
        this.Sha256 = Sha256;
    }

    public int Index { get; init; }

    public string FileName { get; init; }

    /// <summary>
    /// Offset is the segment's start in the original image, taken from the cut bounds at split
    /// time.
    /// </summary>
    public long Offset { get; init; }

    public long Length { get; init; }

    public string Sha256 { get; init; }

    public void Deconstruct(out int Index, out string FileName, out long Offset, out long Length, out string Sha256)
    {
        Index = this.Index;
        FileName = this.FileName;
        Offset = this.Offset;
        Length = this.Length;
        Sha256 = this.Sha256;
    }
}

public sealed record RawSplitResult
{
    private readonly string outputDirectory;
    private readonly string manifestPath;
    private readonly IReadOnlyList<RawSegmentManifestEntry> segments;
    private readonly IReadOnlyList<string> warnings;

    public RawSplitResult(string outputDirectory, string manifestPath, IEnumerable<RawSegmentManifestEntry> segments, IEnumerable<string> warnings)
    {
        this.outputDirectory = Path.GetFullPath(outputDirectory);
        this.manifestPath = Path.GetFullPath(manifestPath);
        this.segments = new System.Collections.ObjectModel.ReadOnlyCollection<RawSegmentManifestEntry>(segments.ToArray());
        this.warnings = new System.Collections.ObjectModel.ReadOnlyCollection<string>(warnings.ToArray());
    }

    public string OutputDirectory => outputDirectory;

    public string ManifestPath => manifestPath;

    public IReadOnlyList<RawSegmentManifestEntry> Segments => segments;

    public IReadOnlyList<string> Warnings => warnings;
}

public sealed record RawChangedSegment
{
    public RawChangedSegment(int Index, string FileName, string OriginalSha256, string CurrentSha256)
    {
        this.Index = Index;
        this.FileName = FileName;
        this.OriginalSha256 = OriginalSha256;
        this.CurrentSha256 = CurrentSha256;
    }

    public int Index { get; init; }

    public string FileName { get; init; }

    public string OriginalSha256 { get; init; }

    public string CurrentSha256 { get; init; }

    public void Deconstruct(out int Index, out string FileName, out string OriginalSha256, out string CurrentSha256)
    {
        Index = this.Index;
        FileName = this.FileName;
        OriginalSha256 = this.OriginalSha256;
        CurrentSha256 = this.CurrentSha256;
    }
}

/// <summary>
/// Analyses, splits and rejoins raw flash images. The analysis only reports evidence; it never
/// decides on its own where a file must be cut.
/// </summary>
public static class RawSegmentTools
{
    private const string ManifestFileName = "raw-segment-manifest.json";
    /// <summary>
    /// Cancellation is checked only when an offset is a multiple of 65,536, so the per-byte loops
    /// rarely pay for the check.
    /// </summary>
    private const long CancellationInterval = 64 * 1024;

    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    public static RawSegmentAnalysis Analyze(string path, RawAnalysisOptions? options = null, CancellationToken cancellationToken = default)
    {
        options ??= RawAnalysisOptions.Default;
        // Options are validated before the file is read, so bad options fail without any I/O.
        options.Validate();
        byte[] data = File.ReadAllBytes(path);
        long length = data.LongLength;
        var warnings = new List<string>();
        var evidence = new List<string>();

        RawHalfComparison? halfComparison = null;
        if (length == 0)
        {
            warnings.Add("Die Datei ist leer.");
        }
        else if (length % 2 != 0)
        {
            warnings.Add("Die Dateilänge ist ungerade; die beiden Hälften werden nicht verglichen.");
        }
        else
        {
            // Worked example: the 8 bytes 01 02 03 04 01 02 03 05 give halfLength 4, one
            // difference and a ratio of 0.75, so the pattern is Different. With 10 differences in
            // 100 bytes the ratio is exactly 0.9, which counts as MostlyIdentical.
            int halfLength = data.Length / 2;
            long differenceCount = 0;
            for (int offset = 0; offset < halfLength; offset++)
            {
                // The check also fires at offset 0, so a token that is already cancelled stops the
                // analysis before any comparison.
                if (offset % CancellationInterval == 0)
                    cancellationToken.ThrowIfCancellationRequested();
                if (data[offset] != data[halfLength + offset])
                    differenceCount++;
            }
            double identicalRatio = 1d - (double)differenceCount / halfLength;
            RawHalfPattern pattern = differenceCount == 0 ? RawHalfPattern.ExactDuplicate
                : identicalRatio >= 0.9 ? RawHalfPattern.MostlyIdentical
                : RawHalfPattern.Different;
            // Each half gets its own hash, so a half can be matched against other images without
            // comparing bytes.
            halfComparison = new RawHalfComparison(halfLength, Sha256Hex(data.AsSpan(0, halfLength)),
                Sha256Hex(data.AsSpan(halfLength)), differenceCount, identicalRatio, pattern);
            evidence.Add($"Die Hälften unterscheiden sich in {differenceCount} von {halfLength} Bytes ({identicalRatio:P1} identisch).");
        }

        // Maximal runs of one byte value; only the first MaximumPaddingSpans are kept.
        var paddingSpans = new List<RawPaddingSpan>();
        bool truncated = false;
        long position = 0;
        while (position < length)
        {
            long start = position;
            byte value = data[position];
            // The do-while always advances at least one byte, so every pass of the outer loop
            // consumes a run and the loop ends. For example, FF FF FF 00 with a minimum of 3
            // yields one Leading span of length 3, and the single 00 is skipped.
            do
            {
                position++;
                if (position % CancellationInterval == 0)
                    cancellationToken.ThrowIfCancellationRequested();
            }
            while (position < length && data[position] == value);

            if (position - start < options.MinimumPaddingRunLength)
                continue;
            // The limit is only tested when one more qualifying run turns up. A file with exactly
            // MaximumPaddingSpans runs keeps them all, with no warning and truncated still false.
            if (paddingSpans.Count == options.MaximumPaddingSpans)
            {
                truncated = true;
                warnings.Add($"Es werden nur die ersten {options.MaximumPaddingSpans} Füllbereiche aufgeführt.");
                break;
            }
            // Leading is tested first, so a run that fills the whole file is reported as Leading,
            // not Trailing.
            RawPaddingLocation location = start == 0 ? RawPaddingLocation.Leading
                : position == length ? RawPaddingLocation.Trailing
                : RawPaddingLocation.Interior;
            paddingSpans.Add(new RawPaddingSpan(start, position - start, value, location));
        }

        var entropySamples = new List<RawEntropySample>();
        var counts = new long[256];
        // Windows are EntropySampleLength bytes long, and the last one may be shorter. For
        // example, 10,000 bytes with 4,096-byte windows give windows of 4,096, 4,096 and 1,808
        // bytes. The counts array is shared across windows and cleared for each one.
        for (long sampleStart = 0; sampleStart < length; sampleStart += options.EntropySampleLength)
        {
            int sampleLength = (int)Math.Min(options.EntropySampleLength, length - sampleStart);
            Array.Clear(counts);
            for (long offset = sampleStart; offset < sampleStart + sampleLength; offset++)
            {
                if (offset % CancellationInterval == 0)
                    cancellationToken.ThrowIfCancellationRequested();
                counts[data[offset]]++;
            }
            double entropy = 0;
            // Zero counts are skipped because Log2(0) is negative infinity, and 0 times infinity
            // would make the entropy NaN. The result lies between 0 and 8 bits per byte.
            foreach (long count in counts.Where(count => count > 0))
            {
                double share = (double)count / sampleLength;
                entropy -= share * Math.Log2(share);
            }
            entropySamples.Add(new RawEntropySample(sampleStart, sampleLength, entropy,
                (double)counts[0x00] / sampleLength, (double)counts[0xFF] / sampleLength));
        }

        // Candidate offsets strictly inside the file, with every reason that points at them.
        var reasons = new SortedDictionary<long, List<string>>();
        // Offsets 0 and length are dropped because a cut there would leave an empty segment, which
        // Split also rejects. The same offset reached for several reasons is stored once with all
        // its reasons, and the sorted dictionary yields candidates in ascending order.
        void AddCandidate(long offset, string reason)
        {
            if (offset <= 0 || offset >= length)
                return;
            if (!reasons.TryGetValue(offset, out var list))
                reasons[offset] = list = [];
            list.Add(reason);
        }
        if (length % 2 == 0)
            AddCandidate(length / 2, "Dateimitte");
        foreach (RawPaddingSpan span in paddingSpans)
        {
            AddCandidate(span.Offset, $"Beginn eines Füllbereichs mit 0x{span.ValueHex}");
            // The end of a Trailing span equals length, and the start of a Leading span is 0, so
            // AddCandidate discards both.
            AddCandidate(span.Offset + span.Length, $"Ende eines Füllbereichs mit 0x{span.ValueHex}");
        }
        // Example: for a 0x100000-byte file, offset 0x80000 is a power of two, is the midpoint and
        // divides the length evenly, so all three flags are true.
        var boundaryCandidates = reasons.Select(pair => new RawBoundaryCandidate(pair.Key, BitOperations.IsPow2(pair.Key),
            pair.Key * 2 == length, length % pair.Key == 0, string.Join("; ", pair.Value))).ToList();

        foreach (RawBoundaryCandidate candidate in boundaryCandidates.Where(c => c.IsPowerOfTwo || c.DividesFileEvenly))
        {
            evidence.Add($"Grenze 0x{candidate.Offset:X} ({candidate.Evidence}): Zweierpotenz {(candidate.IsPowerOfTwo ? "ja" : "nein")}, "
                + $"teilt die Dateilänge ohne Rest {(candidate.DividesFileEvenly ? "ja" : "nein")}.");
        }
        // High confidence needs a padding edge inside the file that is a power of two and also
        // divides the length. The midpoint of any even, non-empty file divides the length, so such
        // files reach at least Medium, while an empty or odd file with no qualifying span edges
        // stays Low.
        bool paddingAtPowerOfTwo = paddingSpans
            .SelectMany(span => new[] { span.Offset, span.Offset + span.Length })
            .Any(offset => offset > 0 && offset < length && BitOperations.IsPow2(offset) && length % offset == 0);
        RawAnalysisConfidence confidence = paddingAtPowerOfTwo ? RawAnalysisConfidence.High
            : boundaryCandidates.Any(c => c.IsPowerOfTwo || c.DividesFileEvenly) ? RawAnalysisConfidence.Medium
            : RawAnalysisConfidence.Low;

        return new RawSegmentAnalysis(path, length, Sha256Hex(data), halfComparison, paddingSpans, truncated,
            entropySamples, boundaryCandidates, confidence, evidence, warnings);
    }

    /// <summary>
    /// Cuts are deduplicated and sorted, so their order and any repeats do not matter. Example: a
    /// 1,000-byte file with cuts 600, 300 and 300 gives bounds 0, 300, 600 and 1000, so segments
    /// 00, 01 and 02 hold 300, 300 and 400 bytes.
    /// </summary>
    public static RawSplitResult Split(string path, string outputDirectory, IEnumerable<long> cutOffsets)
    {
        ArgumentNullException.ThrowIfNull(cutOffsets);
        byte[] data = File.ReadAllBytes(path);
        long[] cuts = cutOffsets.Distinct().Order().ToArray();
        if (cuts.Any(cut => cut <= 0 || cut >= data.LongLength))
            throw new ArgumentOutOfRangeException(nameof(cutOffsets), "Schnittstellen müssen innerhalb der Datei liegen.");

        string directory = Path.GetFullPath(outputDirectory);
        Directory.CreateDirectory(directory);
        long[] bounds = [0, .. cuts, data.LongLength];
        var segments = new List<RawSegmentManifestEntry>(bounds.Length - 1);
        for (int index = 0; index < bounds.Length - 1; index++)
        {
            byte[] segment = data[(int)bounds[index]..(int)bounds[index + 1]];
            // D2 pads the index to at least two digits, so index 100 becomes three digits.
            string fileName = $"{Path.GetFileNameWithoutExtension(path)}.{index:D2}.bin";
            WriteNewFile(Path.Combine(directory, fileName), segment);
            segments.Add(new RawSegmentManifestEntry(index, fileName, bounds[index], segment.LongLength, Sha256Hex(segment)));
        }

        // The manifest is written only after all segment files, and it records the whole image's
        // hash so a rejoin can be compared with it.
        var manifest = new RawSegmentManifest(RawSegmentManifest.CurrentSchema, DateTimeOffset.UtcNow,
            Path.GetFileName(path), data.LongLength, Sha256Hex(data), segments);
        string manifestPath = Path.Combine(directory, ManifestFileName);
        WriteNewFile(manifestPath, JsonSerializer.SerializeToUtf8Bytes(manifest, JsonOptions));
        return new RawSplitResult(directory, manifestPath, segments, []);
    }

    public static RawRejoinResult Rejoin(string manifestPath, string outputPath)
    {
        // Segment names are resolved against the manifest's own folder, not the current directory.
        var manifest = JsonSerializer.Deserialize<RawSegmentManifest>(File.ReadAllBytes(manifestPath), JsonOptions)
            ?? throw new InvalidDataException("Das Segmentmanifest ist leer.");
        if (manifest.Schema != RawSegmentManifest.CurrentSchema)
            throw new InvalidDataException($"Das Segmentmanifest hat ein unbekanntes Schema „{manifest.Schema}“.");

        string directory = Path.GetDirectoryName(Path.GetFullPath(manifestPath))!;
        var changed = new List<RawChangedSegment>();
        var warnings = new List<string>();
        using var output = new MemoryStream();
        // Segments are joined by their Index value, not by their order in the JSON list.
        foreach (RawSegmentManifestEntry segment in manifest.Segments.OrderBy(segment => segment.Index))
        {
            // GetFileName only strips separators of the current platform, so a backslash is
            // checked separately to reject Windows-style folder parts on other systems as well.
            if (Path.GetFileName(segment.FileName) != segment.FileName || segment.FileName.Contains('\\'))
                throw new InvalidDataException($"Der Segmentdateiname „{segment.FileName}“ enthält einen Ordneranteil.");

            byte[] content = File.ReadAllBytes(Path.Combine(directory, segment.FileName));
            string sha256 = Sha256Hex(content);
            // The comparison ignores case, so a hash stored in lower case still matches the
            // upper-case hex from Sha256Hex.
            if (!string.Equals(sha256, segment.Sha256, StringComparison.OrdinalIgnoreCase))
                changed.Add(new RawChangedSegment(segment.Index, segment.FileName, segment.Sha256, sha256));
            // A length change only adds a warning, and the content is still appended as it is.
            if (content.LongLength != segment.Length)
                warnings.Add($"Segment {segment.Index} ({segment.FileName}) ist jetzt {content.Length} statt {segment.Length} Bytes lang; alle späteren Offsets verschieben sich.");
            // The whole output is built in memory first, so a missing segment file or a rejected
            // name throws before anything is written.
            output.Write(content);
        }

        byte[] joined = output.ToArray();
        if (joined.LongLength != manifest.OriginalLength)
            warnings.Add($"Die zusammengefügte Datei ist {joined.Length} statt {manifest.OriginalLength} Bytes lang.");
        // CreateNew refuses an existing outputPath, including the original image itself.
        WriteNewFile(outputPath, joined);
        // The joined hash and the manifest's original hash are both returned for the caller to
        // compare; no equality is enforced here.
        return new RawRejoinResult(outputPath, joined.LongLength, Sha256Hex(joined), manifest.OriginalSha256, changed, warnings);
    }

    private static void WriteNewFile(string path, byte[] content)
    {
        // CreateNew fails with an IOException when the file exists, so nothing is ever overwritten.
        using var stream = new FileStream(path, FileMode.CreateNew, FileAccess.Write);
        stream.Write(content);
    }

    /// <summary>
    /// Convert.ToHexString yields 64 upper-case hex characters for a SHA-256 digest.
    /// </summary>
    private static string Sha256Hex(ReadOnlySpan<byte> data) => Convert.ToHexString(SHA256.HashData(data));
}
