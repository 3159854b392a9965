using System.Text.Json.Serialization;

namespace FlashEditor.Core;

/// <summary>
/// Record equality compares the list fields by reference, so two analyses with identical contents
/// but separately built lists are not equal.
/// </summary>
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

    public RawSegmentAnalysis(string path, long length, string sha256, RawHalfComparison? halfComparison, IEnumerable<RawPaddingSpan> paddingSpans, bool paddingSpanListTruncated, IEnumerable<RawEntropySample> entropySamples, IEnumerable<RawBoundaryCandidate> boundaryCandidates, RawAnalysisConfidence confidence, IEnumerable<string> evidence, IEnumerable<string> warnings)
    {
        // Relative paths resolve against the process's current working directory when the record
        // is built, so later directory changes don't alter Path. A null or empty path throws here.
        this.path = System.IO.Path.GetFullPath(path);
        this.length = length;
        this.sha256 = sha256;
        this.halfComparison = halfComparison;
        // ToArray takes a snapshot, so later changes to the caller's sequence never show through.
        // A null sequence throws ArgumentNullException.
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
    /// A null HalfComparison yields false, not an exception.
    /// </summary>
    public bool HasExactDuplicateHalves => HalfComparison?.Pattern == RawHalfPattern.ExactDuplicate;

    /// <summary>
    /// Always false, whatever the analysis found.
    /// </summary>
    public bool IsAutomaticallyIdentifiedAsAutoTuner => false;
}

public sealed record RawSegmentManifest
{
    /// <summary>
    /// The constructor never checks schema against this value, so a manifest with another schema
    /// string still loads.
    /// </summary>
    public const string CurrentSchema = "flash-editor.raw-segment-manifest/v1";
    private readonly string schema;
    private readonly DateTimeOffset createdUtc;
    private readonly string originalFileName;
    private readonly long originalLength;
    private readonly string originalSha256;
    private readonly IReadOnlyList<RawSegmentManifestEntry> segments;

    /// <summary>
    /// System.Text.Json matches these parameters to JSON properties by name, so renaming a
    /// parameter without its property breaks deserialization.
    /// </summary>
    [JsonConstructor]
    public RawSegmentManifest(string schema, DateTimeOffset createdUtc, string originalFileName, long originalLength, string originalSha256, IReadOnlyList<RawSegmentManifestEntry> segments)
    {
        this.schema = schema;
        this.createdUtc = createdUtc;
        this.originalFileName = originalFileName;
        this.originalLength = originalLength;
        this.originalSha256 = originalSha256;
        // A null list, such as from a manifest JSON that omits the segments property, becomes an
        // empty list instead of failing.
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
    /// <summary>
    /// Parameter names match the property names so JSON binding and Deconstruct line up like a
    /// positional record.
    /// </summary>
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

    public long Offset { get; init; }

    public long Length { get; init; }

    public string Sha256 { get; init; }

    /// <summary>
    /// This allows positional deconstruction in the same order as the constructor parameters.
    /// </summary>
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
        // Both paths are stored in absolute form, so callers can compare or display them without
        // the original working directory.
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
    /// <summary>
    /// Each entry pairs the hash recorded in the manifest with the hash of the segment file as it
    /// is now.
    /// </summary>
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
