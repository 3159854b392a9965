/*
 * Immutable result of one rejoin: the output file's full path, length and hash next to the source
 * hash, the differing segments and any warnings, plus derived flags.
 */
using System.Collections.ObjectModel;

namespace FlashEditor.Core;

public sealed record RawRejoinResult
{
    public RawRejoinResult(
        string outputPath,
        long outputLength,
        string outputSha256,
        string originalSha256,
        IEnumerable<RawChangedSegment> changedSegments,
        IEnumerable<string> warnings)
    {
        // A relative path is stored resolved against the current directory.
        OutputPath = Path.GetFullPath(outputPath);
        OutputLength = outputLength;
        OutputSha256 = outputSha256;
        OriginalSha256 = originalSha256;
        // ToArray copies both sequences, so later edits to the caller's collections do not show
        // here.
        ChangedSegments = new ReadOnlyCollection<RawChangedSegment>(changedSegments.ToArray());
        Warnings = new ReadOnlyCollection<string>(warnings.ToArray());
    }

    public string OutputPath { get; }
    public long OutputLength { get; }
    public string OutputSha256 { get; }
    public string OriginalSha256 { get; }

    public IReadOnlyList<RawChangedSegment> ChangedSegments { get; }
    public IReadOnlyList<string> Warnings { get; }
    public bool IsModified => ChangedSegments.Count > 0;
    /// <summary>
    /// Ignoring case lets uppercase and lowercase hex strings of one digest match.
    /// </summary>
    public bool IsExactOriginal => string.Equals(OutputSha256, OriginalSha256, StringComparison.OrdinalIgnoreCase);

    // Every persisted repack path so far is intentionally not a flash-ready universal file.
    public bool IsAutomaticallyFlashReady => false;
}
