/*
 * Models a serializable manifest of an archive: schema tag, creation time, original name, length
 * and SHA-256, and its entries. System.Text.Json builds it through the annotated constructor.
 */
using System.Collections.ObjectModel;
using System.Text.Json.Serialization;

namespace FlashEditor.Core;

public sealed record AutoTunerArchiveManifest
{
    /// <summary>
    /// The constructor stores whatever schema it is given and does not compare it to this value.
    /// </summary>
    public const string CurrentSchema = "flash-editor.autotuner-archive-manifest/v1";

    [JsonConstructor]
    public AutoTunerArchiveManifest(
        string schema,
        DateTimeOffset createdUtc,
        string originalArchiveName,
        long originalArchiveLength,
        string originalArchiveSha256,
        IReadOnlyList<AutoTunerArchiveManifestEntry> entries)
    {
        Schema = schema;
        CreatedUtc = createdUtc;
        OriginalArchiveName = originalArchiveName;
        OriginalArchiveLength = originalArchiveLength;
        OriginalArchiveSha256 = originalArchiveSha256;
        // A null list, as when JSON omits entries, becomes empty, and the copy keeps the manifest
        // independent of the caller's list.
        Entries = new ReadOnlyCollection<AutoTunerArchiveManifestEntry>(
            (entries ?? Array.Empty<AutoTunerArchiveManifestEntry>()).ToArray());
    }

    public string Schema { get; }

    public DateTimeOffset CreatedUtc { get; }

    public string OriginalArchiveName { get; }

    public long OriginalArchiveLength { get; }

    public string OriginalArchiveSha256 { get; }

    public IReadOnlyList<AutoTunerArchiveManifestEntry> Entries { get; }
}
