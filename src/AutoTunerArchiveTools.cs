/*
 * Reads a whole ZIP file into memory, finds the end record, walks the central directory and checks
 * each entry against the safety limits and name rules before inflating it and verifying its length
 * and CRC-32. The result is an inspection with SHA-256 hashes and memory hints, plus the entry
 * contents in the same order. Extract writes those contents below a destination folder, together
 * with a JSON manifest of each entry's record fields. Rebuild reads that manifest and the files
 * beside it, compresses them again and writes local headers with data, then the central directory
 * and the end record. Neither method overwrites an existing file.
 */
using System.Buffers.Binary;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace FlashEditor.Core;

/// <summary>
/// Inspects, extracts and rebuilds ZIP-based tuning archives. The ZIP records are read and written
/// directly, because the compression method and the raw DOS time and date must be kept as they are.
/// </summary>
public static class AutoTunerArchiveTools
{
    /// <summary>
    /// The manifest lies in the extraction root, and Rebuild resolves every entry name against the
    /// folder that holds it. An archive entry with this name at the root makes the manifest write
    /// throw, because the file already exists.
    /// </summary>
    private const string ManifestFileName = "autotuner-archive-manifest.json";
    /// <summary>
    /// Signatures of the local header, central header and end record, compared as little-endian
    /// 32-bit values.
    /// </summary>
    private const uint LocalHeaderSignature = 0x04034b50;
    private const uint CentralHeaderSignature = 0x02014b50;
    private const uint EndRecordSignature = 0x06054b50;
    /// <summary>
    /// Fixed sizes of these records; the name, extra field and comment of variable length follow
    /// them.
    /// </summary>
    private const int LocalHeaderLength = 30;
    private const int CentralHeaderLength = 46;
    private const int EndRecordLength = 22;

    /// <summary>
    /// The same options are used to write the manifest in Extract and to read it in Rebuild.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    public static AutoTunerArchiveInspection Inspect(string archivePath, ArchiveSafetyOptions? options = null)
    {
        // Inspect runs the full read, so every entry is inflated and its CRC checked even though
        // only the inspection is returned.
        return Read(archivePath, options).Inspection;
    }

    public static AutoTunerArchiveExtractionResult Extract(
        string archivePath,
        string destinationDirectory,
        bool writeManifest = true,
        ArchiveSafetyOptions? options = null)
    {
        var (inspection, contents) = Read(archivePath, options);
        string root = Path.GetFullPath(destinationDirectory);
        Directory.CreateDirectory(root);

        var extracted = new List<ArchiveExtractedEntry>(inspection.Entries.Count);
        for (int index = 0; index < inspection.Entries.Count; index++)
        {
            AutoTunerArchiveEntry entry = inspection.Entries[index];
            // Second guard after IsSafeName: the resolved path must start with the root plus a
            // separator, compared ordinally. With root "/tmp/out", "data/x.bin" gives
            // "/tmp/out/data/x.bin" and passes; a path resolving to "/tmp/outer/x" fails because
            // of the appended separator.
            string path = Path.GetFullPath(Path.Combine(root, entry.Name));
            if (!path.StartsWith(Path.TrimEndingDirectorySeparator(root) + Path.DirectorySeparatorChar, StringComparison.Ordinal))
                throw new ArchiveSafetyException($"Der Eintrag „{entry.Name}“ läge außerhalb des Zielordners.");

            // Nested names such as "data/eeprom.bin" need their parent folders created first.
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            // WriteNewFile throws if the file exists; entries written before that point stay on
            // disk.
            WriteNewFile(path, contents[index]);
            // The index matches contents to entries because Read adds to both lists in the same
            // step.
            extracted.Add(new ArchiveExtractedEntry(entry.Name, path, entry.Length, entry.Sha256));
        }

        string? manifestPath = null;
        if (writeManifest)
        {
            // The manifest keeps every field that Rebuild needs to write the entry records again,
            // and the archive hash that Rebuild compares its output with; only the file name of
            // the archive path is stored.
            var manifest = new AutoTunerArchiveManifest(
                AutoTunerArchiveManifest.CurrentSchema,
                DateTimeOffset.UtcNow,
                Path.GetFileName(inspection.ArchivePath),
                inspection.ArchiveLength,
                inspection.ArchiveSha256,
                inspection.Entries.Select(entry => new AutoTunerArchiveManifestEntry(
                    entry.Order, entry.Name, entry.Length, entry.CompressedLength, entry.Crc32, entry.Sha256,
                    entry.CompressionMethod, entry.DosTime, entry.DosDate, entry.ExternalAttributes)).ToArray());
            manifestPath = Path.Combine(root, ManifestFileName);
            WriteNewFile(manifestPath, JsonSerializer.SerializeToUtf8Bytes(manifest, JsonOptions));
        }

        return new AutoTunerArchiveExtractionResult(root, extracted, manifestPath, inspection.Warnings);
    }

    public static AutoTunerArchiveRebuildResult Rebuild(string manifestPath, string outputPath)
    {
        // A JSON null gives a null result, which is turned into an ArchiveSafetyException.
        var manifest = JsonSerializer.Deserialize<AutoTunerArchiveManifest>(File.ReadAllBytes(manifestPath), JsonOptions)
            ?? throw new ArchiveSafetyException("Das Manifest ist leer.");
        // The schema must match exactly; any other value is refused before files are read.
        if (manifest.Schema != AutoTunerArchiveManifest.CurrentSchema)
            throw new ArchiveSafetyException($"Das Manifest hat ein unbekanntes Schema „{manifest.Schema}“.");

        string root = Path.GetDirectoryName(Path.GetFullPath(manifestPath))!;
        var changed = new List<ArchiveChangedEntry>();
        var warnings = new List<string>();
        using var output = new MemoryStream();
        using var central = new MemoryStream();
        // Sorting by Order writes the entries in their original order even if the manifest array
        // was reordered.
        foreach (AutoTunerArchiveManifestEntry entry in manifest.Entries.OrderBy(entry => entry.Order))
        {
            // The manifest is an editable file, so names are checked again before they are
            // combined with the root.
            if (!IsSafeName(entry.Name))
                throw new ArchiveSafetyException($"Der Eintragsname „{entry.Name}“ ist nicht sicher.");
            string path = Path.Combine(root, entry.Name);
            if (!File.Exists(path))
                throw new ArchiveSafetyException($"Die Datei zum Eintrag „{entry.Name}“ fehlt.");

            byte[] content = File.ReadAllBytes(path);
            string sha256 = Sha256Hex(content);
            // The hash is compared case-insensitively because Sha256Hex produces uppercase hex,
            // while an edited manifest may hold lowercase.
            if (!string.Equals(sha256, entry.Sha256, StringComparison.OrdinalIgnoreCase))
                changed.Add(new ArchiveChangedEntry(entry.Name, entry.Sha256, sha256));
            // A changed length is only a warning; the headers are written with the new length.
            if (content.Length != entry.Length)
                warnings.Add($"Die Länge des Eintrags „{entry.Name}“ hat sich von {entry.Length} auf {content.Length} Bytes geändert.");

            // The CRC-32 is taken over the uncompressed content, as ZIP headers require.
            var crc = new Crc32Accumulator();
            crc.Append(content);
            // Only Deflate is compressed; any other method value is written as is, with the
            // content stored uncompressed.
            byte[] data = entry.CompressionMethod == ArchiveCompressionMethod.Deflate ? Deflate(content) : content;
            byte[] name = Encoding.UTF8.GetBytes(entry.Name);
            // The offset of the local header is recorded before it is written, because the central
            // header must point to it.
            long localHeaderOffset = output.Position;
            WriteHeader(output, false, name, entry, crc.Value, data.Length, content.Length, localHeaderOffset);
            output.Write(data);
            // Central headers collect in a separate stream and are appended only after all local
            // data, which is where the end record expects the directory.
            WriteHeader(central, true, name, entry, crc.Value, data.Length, content.Length, localHeaderOffset);
        }

        long centralOffset = output.Position;
        central.WriteTo(output);
        var end = new byte[EndRecordLength];
        BinaryPrimitives.WriteUInt32LittleEndian(end, EndRecordSignature);
        // Entries on this disk and total entries both get the manifest count; the disk numbers and
        // comment length stay zero from the new array.
        BinaryPrimitives.WriteUInt16LittleEndian(end.AsSpan(8), (ushort)manifest.Entries.Count);
        BinaryPrimitives.WriteUInt16LittleEndian(end.AsSpan(10), (ushort)manifest.Entries.Count);
        BinaryPrimitives.WriteUInt32LittleEndian(end.AsSpan(12), (uint)central.Length);
        BinaryPrimitives.WriteUInt32LittleEndian(end.AsSpan(16), (uint)centralOffset);
        output.Write(end);

        // The SHA-256 is taken over the bytes actually written; any difference in compressed data
        // or header fields, not only in content, leads to the warning below.
        byte[] archive = output.ToArray();
        WriteNewFile(outputPath, archive);
        string outputSha256 = Sha256Hex(archive);
        if (!string.Equals(outputSha256, manifest.OriginalArchiveSha256, StringComparison.OrdinalIgnoreCase))
            warnings.Add("Das neu erstellte Archiv ist nicht byte-identisch mit dem Originalarchiv.");

        return new AutoTunerArchiveRebuildResult(outputPath, archive.Length, outputSha256, changed, warnings);
    }

    private static (AutoTunerArchiveInspection Inspection, List<byte[]> Contents) Read(
        string archivePath,
        ArchiveSafetyOptions? options)
    {
        // Limits are validated before the file is read, so invalid options throw without any file
        // access.
        options ??= ArchiveSafetyOptions.Default;
        options.Validate();
        byte[] archive = File.ReadAllBytes(archivePath);

        // The end record sits at the end, followed only by an archive comment of up to 65535 bytes.
        int lowest = Math.Max(0, archive.Length - EndRecordLength - ushort.MaxValue);
        int end = archive.Length - EndRecordLength;
        // Scanning backwards finds the signature closest to the end of the file.
        while (end >= lowest && ReadUInt32(archive, end) != EndRecordSignature)
            end--;
        if (end < lowest)
            throw new ArchiveSafetyException("Die Datei ist kein ZIP-Archiv: der Endeintrag des Zentralverzeichnisses fehlt.");

        // End record layout: disk numbers at +4 and +6, entries on this disk at +8, total at +10,
        // directory size at +12, directory offset at +16. Nonzero disk numbers, unequal counts and
        // all-ones values mark multi-disk or ZIP64 archives.
        int entryCount = ReadUInt16(archive, end + 10);
        uint centralLength = ReadUInt32(archive, end + 12);
        uint centralOffset = ReadUInt32(archive, end + 16);
        if (ReadUInt16(archive, end + 4) != 0 || ReadUInt16(archive, end + 6) != 0
            || ReadUInt16(archive, end + 8) != entryCount || entryCount == ushort.MaxValue
            || centralLength == uint.MaxValue || centralOffset == uint.MaxValue)
        {
            throw new ArchiveSafetyException("ZIP64- und mehrteilige Archive werden nicht unterstützt.");
        }
        if (entryCount > options.MaximumEntries)
            throw new ArchiveSafetyException($"Das Archiv enthält {entryCount} Einträge, erlaubt sind höchstens {options.MaximumEntries}.");
        // The sum is formed in long so a large offset plus length cannot wrap; the directory must
        // end before the end record.
        if ((long)centralOffset + centralLength > end)
            throw new ArchiveSafetyException("Das Zentralverzeichnis des Archivs ist beschädigt.");

        var entries = new List<AutoTunerArchiveEntry>(entryCount);
        var contents = new List<byte[]>(entryCount);
        var warnings = new List<string>();
        // Names are compared ignoring case, so "A.bin" and "a.bin" count as duplicates.
        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        long totalLength = 0;
        // The cast cannot overflow, because the directory was just checked to end before the end
        // record.
        int position = (int)centralOffset;
        for (int index = 0; index < entryCount; index++)
        {
            // Every fixed header must fit before the end record and start with the central
            // signature.
            if (position + CentralHeaderLength > end || ReadUInt32(archive, position) != CentralHeaderSignature)
                throw new ArchiveSafetyException("Das Zentralverzeichnis des Archivs ist beschädigt.");
            ushort flags = ReadUInt16(archive, position + 8);
            var method = (ArchiveCompressionMethod)ReadUInt16(archive, position + 10);
            ushort dosTime = ReadUInt16(archive, position + 12);
            ushort dosDate = ReadUInt16(archive, position + 14);
            uint crc32 = ReadUInt32(archive, position + 16);
            uint compressedLength = ReadUInt32(archive, position + 20);
            uint length = ReadUInt32(archive, position + 24);
            int nameLength = ReadUInt16(archive, position + 28);
            // Total header size: the fixed 46 bytes plus name, extra field and comment lengths at
            // +28, +30 and +32.
            int headerLength = CentralHeaderLength + nameLength + ReadUInt16(archive, position + 30) + ReadUInt16(archive, position + 32);
            uint externalAttributes = ReadUInt32(archive, position + 38);
            uint localHeaderOffset = ReadUInt32(archive, position + 42);
            if (position + headerLength > end)
                throw new ArchiveSafetyException("Das Zentralverzeichnis des Archivs ist beschädigt.");
            // Names are read as UTF-8, which also covers plain ASCII names stored without the UTF-8 flag.
            string name = Encoding.UTF8.GetString(archive, position + CentralHeaderLength, nameLength);
            // The position advances before the per-entry checks, so a skipped directory entry does
            // not disturb the walk.
            position += headerLength;

            // An all-ones value in a 32-bit field is how ZIP64 data is signalled.
            if (compressedLength == uint.MaxValue || length == uint.MaxValue || localHeaderOffset == uint.MaxValue)
                throw new ArchiveSafetyException("ZIP64- und mehrteilige Archive werden nicht unterstützt.");
            // Flag bit 0 marks an encrypted entry.
            if ((flags & 1) != 0)
                throw new ArchiveSafetyException($"Der Eintrag „{name}“ ist verschlüsselt.");
            if (method is not (ArchiveCompressionMethod.Stored or ArchiveCompressionMethod.Deflate))
                throw new ArchiveSafetyException($"Der Eintrag „{name}“ verwendet die nicht unterstützte Kompressionsmethode {(ushort)method}.");
            if (!IsSafeName(name))
                throw new ArchiveSafetyException($"Der Eintragsname „{name}“ ist nicht sicher.");
            // The duplicate check runs before directory entries are skipped, so directory names
            // take part in it too.
            if (!names.Add(name))
                throw new ArchiveSafetyException($"Der Eintragsname „{name}“ kommt mehrfach vor.");
            // Directory entries add no entry or content and do not count towards the limits, and
            // later entries still get consecutive Order values.
            if (name.EndsWith('/'))
            {
                warnings.Add($"Der Verzeichniseintrag „{name}“ wird übersprungen.");
                continue;
            }
            // The limits are checked against declared lengths, before any data is inflated.
            if (length > options.MaximumEntryLength)
                throw new ArchiveSafetyException($"Der Eintrag „{name}“ ist mit {length} Bytes größer als erlaubt.");
            totalLength += length;
            if (totalLength > options.MaximumTotalUncompressedLength)
                throw new ArchiveSafetyException("Die Einträge des Archivs sind zusammen größer als erlaubt.");
            // The same ratio as AutoTunerArchiveEntry.CompressionRatio, checked before anything is decompressed.
            double ratio = length == 0 ? 1d : compressedLength == 0 ? double.PositiveInfinity : (double)length / compressedLength;
            if (ratio > options.MaximumCompressionRatio)
                throw new ArchiveSafetyException($"Das Kompressionsverhältnis des Eintrags „{name}“ ist größer als erlaubt.");

            // The local header carries its own name and extra lengths at +26 and +28, which can
            // differ from the central ones, so the data offset is computed from the local header.
            if ((long)localHeaderOffset + LocalHeaderLength > archive.Length || ReadUInt32(archive, (int)localHeaderOffset) != LocalHeaderSignature)
                throw new ArchiveSafetyException($"Der lokale Kopf des Eintrags „{name}“ ist beschädigt.");
            long dataOffset = localHeaderOffset + LocalHeaderLength
                + ReadUInt16(archive, (int)localHeaderOffset + 26) + ReadUInt16(archive, (int)localHeaderOffset + 28);
            if (dataOffset + compressedLength > archive.Length)
                throw new ArchiveSafetyException($"Die Daten des Eintrags „{name}“ reichen über das Dateiende hinaus.");

            byte[] content = ReadContent(archive, (int)dataOffset, (int)compressedLength, method, (int)length, crc32, name);
            // The hint is taken from the part after the last slash, not from folder names;
            // "eeprom" is tested first, so a name containing both words gets Eeprom.
            string fileName = name[(name.LastIndexOf('/') + 1)..];
            ConventionalMemoryHint hint = fileName.Contains("eeprom", StringComparison.OrdinalIgnoreCase) ? ConventionalMemoryHint.Eeprom
                : fileName.Contains("flash", StringComparison.OrdinalIgnoreCase) ? ConventionalMemoryHint.Flash
                : ConventionalMemoryHint.None;
            entries.Add(new AutoTunerArchiveEntry(entries.Count, name, length, compressedLength, crc32, Sha256Hex(content),
                method, hint, dosTime, dosDate, externalAttributes));
            contents.Add(content);
        }

        // An archive with no entries, or only directories, also gets this warning.
        if (!entries.Any(entry => entry.HasConventionalMemoryHint))
            warnings.Add("Kein Eintrag trägt einen üblichen Speichernamen (flash, eeprom).");
        return (new AutoTunerArchiveInspection(archivePath, archive.Length, Sha256Hex(archive), entries, warnings), contents);
    }

    /// <summary>
    /// Reads at most the declared length plus one byte, so the data is never decompressed past what
    /// the header declares; the extra byte only shows that the content is longer.
    /// </summary>
    private static byte[] ReadContent(byte[] archive, int offset, int compressedLength, ArchiveCompressionMethod method,
        int length, uint crc32, string name)
    {
        // The buffer has the declared size; ReadContent never keeps more than that.
        var content = new byte[length];
        int read;
        bool longer;
        try
        {
            using Stream data = new MemoryStream(archive, offset, compressedLength, writable: false);
            using Stream source = method == ArchiveCompressionMethod.Deflate ? new DeflateStream(data, CompressionMode.Decompress) : data;
            // With throwOnEndOfStream false, a stream that ends early returns fewer bytes instead
            // of throwing, which the check below reports.
            read = source.ReadAtLeast(content, length, throwOnEndOfStream: false);
            longer = source.Read(new byte[1]) > 0;
        }
        catch (InvalidDataException ex)
        {
            throw new ArchiveSafetyException($"Die Daten des Eintrags „{name}“ sind beschädigt.", ex);
        }

        // The CRC covers only the bytes actually read, so a short read cannot include stale zero
        // bytes in the check.
        var crc = new Crc32Accumulator();
        crc.Append(content.AsSpan(0, read));
        if (read != length || longer || crc.Value != crc32)
            throw new ArchiveSafetyException($"Länge oder CRC-32 des Eintrags „{name}“ stimmen nicht mit dem Kopf überein.");
        return content;
    }

    /// <summary>
    /// Writes a local header (30 bytes) or a central-directory header (46 bytes); both hold the same
    /// fields from the version needed on, the central one two bytes later.
    /// </summary>
    private static void WriteHeader(Stream output, bool central, byte[] name, AutoTunerArchiveManifestEntry entry,
        uint crc32, long compressedLength, long length, long localHeaderOffset)
    {
        // From the version needed on, local fields start at 4 and central fields at 6; the name
        // length lands at 26 or 28. Extra-field length, comment, disk and internal attributes stay
        // zero.
        int fixedLength = central ? CentralHeaderLength : LocalHeaderLength;
        var header = new byte[fixedLength + name.Length];
        Span<byte> span = header;
        int at = central ? 6 : 4;
        BinaryPrimitives.WriteUInt32LittleEndian(span, central ? CentralHeaderSignature : LocalHeaderSignature);
        if (central)
            BinaryPrimitives.WriteUInt16LittleEndian(span[4..], 20);
        // Version needed: 20 for Deflate, 10 for stored data.
        BinaryPrimitives.WriteUInt16LittleEndian(span[at..], (ushort)(entry.CompressionMethod == ArchiveCompressionMethod.Deflate ? 20 : 10));
        // Bit 11 marks a UTF-8 name; it is needed only for names beyond ASCII.
        BinaryPrimitives.WriteUInt16LittleEndian(span[(at + 2)..], (ushort)(entry.Name.Any(c => c > 0x7f) ? 0x800 : 0));
        BinaryPrimitives.WriteUInt16LittleEndian(span[(at + 4)..], (ushort)entry.CompressionMethod);
        BinaryPrimitives.WriteUInt16LittleEndian(span[(at + 6)..], entry.DosTime);
        BinaryPrimitives.WriteUInt16LittleEndian(span[(at + 8)..], entry.DosDate);
        BinaryPrimitives.WriteUInt32LittleEndian(span[(at + 10)..], crc32);
        BinaryPrimitives.WriteUInt32LittleEndian(span[(at + 14)..], (uint)compressedLength);
        BinaryPrimitives.WriteUInt32LittleEndian(span[(at + 18)..], (uint)length);
        BinaryPrimitives.WriteUInt16LittleEndian(span[(at + 22)..], (ushort)name.Length);
        if (central)
        {
            BinaryPrimitives.WriteUInt32LittleEndian(span[38..], entry.ExternalAttributes);
            BinaryPrimitives.WriteUInt32LittleEndian(span[42..], (uint)localHeaderOffset);
        }
        // The name follows the fixed part directly; no extra field is written.
        name.CopyTo(span[fixedLength..]);
        output.Write(header);
    }

    private static byte[] Deflate(byte[] content)
    {
        using var compressed = new MemoryStream();
        // The deflate stream must be disposed before ToArray so its final block is flushed;
        // leaveOpen keeps the memory stream readable after that.
        using (var deflate = new DeflateStream(compressed, CompressionLevel.Optimal, leaveOpen: true))
            deflate.Write(content);
        return compressed.ToArray();
    }

    /// <summary>
    /// Rejects empty names, backslashes, drive prefixes such as "C:", rooted paths and any ".."
    /// segment. "../x.bin" fails; "a..b/x.bin" passes, because only whole segments are compared.
    /// </summary>
    private static bool IsSafeName(string name) =>
        name.Length > 0 && !name.Contains('\\') && !(name.Length >= 2 && name[1] == ':')
        && !Path.IsPathRooted(name) && !name.Split('/').Contains("..");

    /// <summary>
    /// The existence check gives a clear message, and FileMode.CreateNew still refuses a file that
    /// appears between the check and the open.
    /// </summary>
    private static void WriteNewFile(string path, byte[] content)
    {
        if (File.Exists(path))
            throw new ArchiveSafetyException($"Die Datei „{path}“ existiert bereits und wird nicht überschrieben.");
        using var stream = new FileStream(path, FileMode.CreateNew, FileAccess.Write);
        stream.Write(content);
    }

    /// <summary>
    /// Produces uppercase hex, which is the form stored in inspections and manifests.
    /// </summary>
    private static string Sha256Hex(byte[] data) => Convert.ToHexString(SHA256.HashData(data));

    private static ushort ReadUInt16(byte[] data, int offset) => BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(offset));

    private static uint ReadUInt32(byte[] data, int offset) => BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(offset));
}
