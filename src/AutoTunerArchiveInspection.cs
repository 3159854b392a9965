/*
 * Bundles the result of inspecting an archive: its full path, length, SHA-256, entries and
 * warnings, plus a flag for entries that carry a memory hint.
 */
using System.Collections.ObjectModel;

namespace FlashEditor.Core;

public sealed record AutoTunerArchiveInspection
{
    public AutoTunerArchiveInspection(
        string archivePath,
        long archiveLength,
        string archiveSha256,
        IEnumerable<AutoTunerArchiveEntry> entries,
        IEnumerable<string> warnings)
    {
        // A relative path is resolved against the current directory once, when the record is
        // built.
        ArchivePath = Path.GetFullPath(archivePath);
        ArchiveLength = archiveLength;
        ArchiveSha256 = archiveSha256;
        // Both sequences are copied into arrays, so later changes to the caller's collections do
        // not show here.
        Entries = new ReadOnlyCollection<AutoTunerArchiveEntry>(entries.ToArray());
        Warnings = new ReadOnlyCollection<string>(warnings.ToArray());
    }

    public string ArchivePath { get; }

    public long ArchiveLength { get; }

    public string ArchiveSha256 { get; }

    public IReadOnlyList<AutoTunerArchiveEntry> Entries { get; }

    public IReadOnlyList<string> Warnings { get; }

    public bool ContainsConventionalMemoryNames => Entries.Any(entry => entry.HasConventionalMemoryHint);
}
