/*
 * Defines immutable metadata and result types for archive extraction and rebuilding, plus an
 * IOException subtype for archive safety failures. Manifest entries hold each entry's order,
 * sizes, CRC-32, SHA-256 text, compression method, DOS time and date fields and external
 * attributes. Extraction and rebuild results resolve their paths to absolute form and copy the
 * supplied sequences into read-only lists when constructed, so later changes to the caller's
 * collections do not show through.
 */
using System.Buffers.Binary;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace FlashEditor.Core;

public sealed record AutoTunerArchiveManifestEntry
{
    /// <summary>
    /// Lets System.Text.Json deserialize into these get-only properties by matching constructor
    /// parameter names to property names.
    /// </summary>
    [JsonConstructor]
    public AutoTunerArchiveManifestEntry(
        int order,
        string name,
        long length,
        long compressedLength,
        uint crc32,
        string sha256,
        ArchiveCompressionMethod compressionMethod,
        ushort dosTime,
        ushort dosDate,
        uint externalAttributes)
    {
        Order = order;
        Name = name;
        Length = length;
        CompressedLength = compressedLength;
        Crc32 = crc32;
        Sha256 = sha256;
        CompressionMethod = compressionMethod;
        DosTime = dosTime;
        DosDate = dosDate;
        ExternalAttributes = externalAttributes;
    }

    public int Order { get; }

    public string Name { get; }

    public long Length { get; }

    public long CompressedLength { get; }

    public uint Crc32 { get; }

    public string Sha256 { get; }

    public ArchiveCompressionMethod CompressionMethod { get; }

    public ushort DosTime { get; }

    public ushort DosDate { get; }

    public uint ExternalAttributes { get; }
}

public sealed record ArchiveExtractedEntry(
    string Name,
    string Path,
    long Length,
    string Sha256);

public sealed record AutoTunerArchiveExtractionResult
{
    public AutoTunerArchiveExtractionResult(
        string destinationDirectory,
        IEnumerable<ArchiveExtractedEntry> entries,
        string? manifestPath,
        IEnumerable<string> warnings)
    {
        // Relative paths are resolved against the process's current directory at construction
        // time, not when the property is read.
        DestinationDirectory = Path.GetFullPath(destinationDirectory);
        // ToArray enumerates the sequence exactly once, here, so a lazy sequence runs and any
        // exception it throws surfaces in this constructor.
        Entries = new System.Collections.ObjectModel.ReadOnlyCollection<ArchiveExtractedEntry>(entries.ToArray());
        // A null manifest path stays null instead of being passed to GetFullPath.
        ManifestPath = manifestPath is null ? null : Path.GetFullPath(manifestPath);
        Warnings = new System.Collections.ObjectModel.ReadOnlyCollection<string>(warnings.ToArray());
    }

    public string DestinationDirectory { get; }

    public IReadOnlyList<ArchiveExtractedEntry> Entries { get; }

    public string? ManifestPath { get; }

    public IReadOnlyList<string> Warnings { get; }
}

public sealed record ArchiveChangedEntry(string Name, string OriginalSha256, string CurrentSha256);

public sealed record AutoTunerArchiveRebuildResult
{
    public AutoTunerArchiveRebuildResult(
        string outputPath,
        long outputLength,
        string outputSha256,
        IEnumerable<ArchiveChangedEntry> changedEntries,
        IEnumerable<string> warnings)
    {
        OutputPath = Path.GetFullPath(outputPath);
        OutputLength = outputLength;
        OutputSha256 = outputSha256;
        ChangedEntries = new System.Collections.ObjectModel.ReadOnlyCollection<ArchiveChangedEntry>(changedEntries.ToArray());
        Warnings = new System.Collections.ObjectModel.ReadOnlyCollection<string>(warnings.ToArray());
    }

    public string OutputPath { get; }

    public long OutputLength { get; }

    public string OutputSha256 { get; }

    public IReadOnlyList<ArchiveChangedEntry> ChangedEntries { get; }

    public IReadOnlyList<string> Warnings { get; }

    /// <summary>
    /// True as soon as one changed entry is recorded, for example a single entry whose hashes
    /// differ.
    /// </summary>
    public bool IsModified => ChangedEntries.Count > 0;

    /// <summary>
    /// Always false, whatever the result's entries or warnings contain.
    /// </summary>
    public bool IsAutomaticallyFlashReady => false;
}

/// <summary>
/// Deriving from IOException means existing IOException handlers also catch these failures.
/// </summary>
public sealed class ArchiveSafetyException : IOException
{
    public ArchiveSafetyException(string message)
        : base(message)
    {
    }

    public ArchiveSafetyException(string message, Exception innerException)
        : base(message, innerException)
    {
    }
}
