/*
 * Builds real archives with System.IO.Compression in a temporary folder for each test, then checks
 * inspection, extraction, manifest round-trips and refusals. Entries whose name contains "eeprom"
 * are stored and all others deflated, so both supported methods appear. The folder is deleted with
 * everything inside on Dispose.
 */
using System.IO.Compression;
using System.Text;
using System.Text.Json;
using FlashEditor.Core;

namespace FlashEditor.Core.Tests;

public sealed class AutoTunerArchiveToolsTests : IDisposable
{
    /// <summary>
    /// Twenty copies of a 16-character text give 320 bytes; the repetition lets Deflate shrink it,
    /// which the first test asserts.
    /// </summary>
    private static readonly byte[] FlashContent = Encoding.ASCII.GetBytes(string.Concat(Enumerable.Repeat("FLASH-0123456789", 20)));
    private static readonly byte[] EepromContent = Encoding.ASCII.GetBytes("EEPROM-DATA-1234");

    /// <summary>
    /// xUnit creates a new instance for each test, so every test gets its own folder.
    /// </summary>
    private readonly string _directory = Directory.CreateTempSubdirectory("flash-editor-archive-").FullName;

    public void Dispose() => Directory.Delete(_directory, recursive: true);

    private string MakeArchive(string fileName, params (string Name, byte[] Content)[] entries)
    {
        string path = Path.Combine(_directory, fileName);
        using (var archive = ZipFile.Open(path, ZipArchiveMode.Create))
        {
            foreach (var (name, content) in entries)
            {
                // The compression level picks the method: NoCompression gives a stored entry,
                // Optimal a deflated one.
                var level = name.Contains("eeprom") ? CompressionLevel.NoCompression : CompressionLevel.Optimal;
                using var stream = archive.CreateEntry(name, level).Open();
                stream.Write(content);
            }
        }
        return path;
    }

    private string MakeTuningArchive() => MakeArchive("tuning.zip", ("flash.bin", FlashContent), ("data/eeprom.bin", EepromContent));

    [Fact]
    public void InspectListsEntriesWithMethodsHashesAndMemoryHints()
    {
        string path = MakeTuningArchive();

        var inspection = AutoTunerArchiveTools.Inspect(path);

        Assert.Equal(new FileInfo(path).Length, inspection.ArchiveLength);
        Assert.Equal(Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(File.ReadAllBytes(path))), inspection.ArchiveSha256);
        // Both entries carry conventional names and no directory entry is present, so no warning
        // is expected.
        Assert.Empty(inspection.Warnings);
        var (flash, eeprom) = (inspection.Entries[0], inspection.Entries[1]);
        Assert.Equal((0, "flash.bin", 320L), (flash.Order, flash.Name, flash.Length));
        Assert.Equal(ArchiveCompressionMethod.Deflate, flash.CompressionMethod);
        Assert.Equal(ConventionalMemoryHint.Flash, flash.MemoryHint);
        Assert.True(flash.CompressedLength < flash.Length);
        // The stored entry keeps compressed and uncompressed length equal at 16 bytes.
        Assert.Equal((1, "data/eeprom.bin", 16L, 16L), (eeprom.Order, eeprom.Name, eeprom.Length, eeprom.CompressedLength));
        Assert.Equal(ArchiveCompressionMethod.Stored, eeprom.CompressionMethod);
        Assert.Equal(ConventionalMemoryHint.Eeprom, eeprom.MemoryHint);
        Assert.Equal(Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(EepromContent)), eeprom.Sha256);
        using var zip = ZipFile.OpenRead(path);
        // The CRCs must agree with those read by the framework's own ZIP reader.
        Assert.Equal(zip.Entries[0].Crc32, flash.Crc32);
        Assert.Equal(zip.Entries[1].Crc32, eeprom.Crc32);
    }

    [Fact]
    public void ExtractWritesEveryEntryAndAManifest()
    {
        string destination = Path.Combine(_directory, "out");

        var result = AutoTunerArchiveTools.Extract(MakeTuningArchive(), destination);

        Assert.Equal(FlashContent, File.ReadAllBytes(Path.Combine(destination, "flash.bin")));
        Assert.Equal(EepromContent, File.ReadAllBytes(Path.Combine(destination, "data", "eeprom.bin")));
        // The returned path uses the platform separator, even though the entry name uses a slash.
        Assert.Equal(Path.Combine(destination, "data", "eeprom.bin"), result.Entries[1].Path);
        Assert.Equal(Path.Combine(destination, "autotuner-archive-manifest.json"), result.ManifestPath);
        var manifest = JsonSerializer.Deserialize<AutoTunerArchiveManifest>(File.ReadAllText(result.ManifestPath!))!;
        Assert.Equal(AutoTunerArchiveManifest.CurrentSchema, manifest.Schema);
        Assert.Equal("tuning.zip", manifest.OriginalArchiveName);
        Assert.Equal(new[] { "flash.bin", "data/eeprom.bin" }, manifest.Entries.Select(entry => entry.Name));
        Assert.Equal(ArchiveCompressionMethod.Stored, manifest.Entries[1].CompressionMethod);

        // Without a manifest, ManifestPath stays null.
        Assert.Null(AutoTunerArchiveTools.Extract(MakeArchive("b.zip", ("x.bin", [1])), Path.Combine(_directory, "b"), writeManifest: false).ManifestPath);
    }

    [Fact]
    public void RebuildReportsTheChangedEntryAndKeepsTheEntryRecords()
    {
        string archive = MakeTuningArchive();
        var original = AutoTunerArchiveTools.Inspect(archive);
        var extraction = AutoTunerArchiveTools.Extract(archive, Path.Combine(_directory, "out"));
        // One byte changes but the length stays the same, so no length warning arises; the single
        // warning expected below is the one about a non-identical archive.
        byte[] changed = (byte[])EepromContent.Clone();
        changed[0] = (byte)'X';
        File.WriteAllBytes(extraction.Entries[1].Path, changed);
        string rebuilt = Path.Combine(_directory, "rebuilt.zip");

        var result = AutoTunerArchiveTools.Rebuild(extraction.ManifestPath!, rebuilt);

        var entry = Assert.Single(result.ChangedEntries);
        Assert.Equal(("data/eeprom.bin", original.Entries[1].Sha256), (entry.Name, entry.OriginalSha256));
        Assert.True(result.IsModified);
        Assert.Equal(new FileInfo(rebuilt).Length, result.OutputLength);
        Assert.Single(result.Warnings);

        var inspection = AutoTunerArchiveTools.Inspect(rebuilt);
        Assert.Equal(result.OutputSha256, inspection.ArchiveSha256);
        Assert.Equal(entry.CurrentSha256, inspection.Entries[1].Sha256);
        // Order, names, lengths, methods, DOS time and date and attributes of every entry survive
        // the rebuild.
        Assert.Equal(
            original.Entries.Select(e => (e.Order, e.Name, e.Length, e.CompressionMethod, e.DosTime, e.DosDate, e.ExternalAttributes)),
            inspection.Entries.Select(e => (e.Order, e.Name, e.Length, e.CompressionMethod, e.DosTime, e.DosDate, e.ExternalAttributes)));
        using var zip = ZipFile.OpenRead(rebuilt);
        using var reader = new StreamReader(zip.GetEntry("flash.bin")!.Open());
        Assert.Equal(Encoding.ASCII.GetString(FlashContent), reader.ReadToEnd());
    }

    [Fact]
    public void UnsafeArchivesAreRefused()
    {
        string tuning = MakeTuningArchive();
        // Each limit is just below what the archive needs: 2 entries, 320 bytes for the largest
        // entry and 336 bytes in total.
        Assert.Throws<ArchiveSafetyException>(() => AutoTunerArchiveTools.Inspect(tuning, new ArchiveSafetyOptions { MaximumEntries = 1 }));
        Assert.Throws<ArchiveSafetyException>(() => AutoTunerArchiveTools.Inspect(tuning, new ArchiveSafetyOptions { MaximumCompressionRatio = 2 }));
        Assert.Throws<ArchiveSafetyException>(() => AutoTunerArchiveTools.Inspect(tuning, new ArchiveSafetyOptions { MaximumEntryLength = 100 }));
        Assert.Throws<ArchiveSafetyException>(() => AutoTunerArchiveTools.Inspect(tuning, new ArchiveSafetyOptions { MaximumTotalUncompressedLength = 330 }));
        // An invalid option fails validation with ArgumentOutOfRangeException, not with an archive
        // error.
        Assert.Throws<ArgumentOutOfRangeException>(() => AutoTunerArchiveTools.Inspect(tuning, new ArchiveSafetyOptions { MaximumEntries = 0 }));
        Assert.Throws<ArchiveSafetyException>(() => AutoTunerArchiveTools.Inspect(MakeArchive("up.zip", ("../x.bin", [1]))));
        Assert.Throws<ArchiveSafetyException>(() => AutoTunerArchiveTools.Inspect(MakeArchive("bs.zip", ("a\\x.bin", [1]))));
        Assert.Throws<ArchiveSafetyException>(() => AutoTunerArchiveTools.Inspect(MakeArchive("twice.zip", ("A.bin", [1]), ("a.bin", [2]))));

        byte[] bytes = File.ReadAllBytes(tuning);
        // The EEPROM entry is stored, so its content appears verbatim in the file; flipping its
        // first byte leaves the headers intact and is caught by the CRC check.
        bytes[bytes.AsSpan().IndexOf(EepromContent)] ^= 0xFF;
        string flipped = Path.Combine(_directory, "flipped.zip");
        File.WriteAllBytes(flipped, bytes);
        var error = Assert.Throws<ArchiveSafetyException>(() => AutoTunerArchiveTools.Inspect(flipped));
        Assert.Contains("CRC-32", error.Message);

        string notZip = Path.Combine(_directory, "plain.bin");
        // A hundred zero bytes contain no end-record signature.
        File.WriteAllBytes(notZip, new byte[100]);
        Assert.Throws<ArchiveSafetyException>(() => AutoTunerArchiveTools.Inspect(notZip));
    }

    [Fact]
    public void DirectoriesAndUnconventionalNamesGiveWarnings()
    {
        // The directory entry is skipped with one warning; the missing flash or EEPROM name gives
        // the second.
        var inspection = AutoTunerArchiveTools.Inspect(MakeArchive("dir.zip", ("maps/", []), ("maps/a.bin", [1])));
        Assert.Equal("maps/a.bin", Assert.Single(inspection.Entries).Name);
        Assert.Equal(2, inspection.Warnings.Count);
        Assert.False(inspection.ContainsConventionalMemoryNames);
    }

    [Fact]
    public void ExistingFilesAreNeverOverwrittenAndBadManifestsAreRefused()
    {
        string archive = MakeTuningArchive();
        string destination = Path.Combine(_directory, "out");
        var extraction = AutoTunerArchiveTools.Extract(archive, destination);
        // A second extraction into the same folder, and a rebuild onto an existing archive path,
        // both stop on existing files.
        Assert.Throws<ArchiveSafetyException>(() => AutoTunerArchiveTools.Extract(archive, destination));
        Assert.Throws<ArchiveSafetyException>(() => AutoTunerArchiveTools.Rebuild(extraction.ManifestPath!, archive));

        // The shorter content is written into the rebuilt archive with a length warning, and the
        // new length of 3 is read back.
        File.WriteAllBytes(extraction.Entries[1].Path, [1, 2, 3]);
        var result = AutoTunerArchiveTools.Rebuild(extraction.ManifestPath!, Path.Combine(_directory, "r.zip"));
        Assert.Contains(result.Warnings, warning => warning.Contains("von 16 auf 3 Bytes"));
        Assert.Equal(3, AutoTunerArchiveTools.Inspect(Path.Combine(_directory, "r.zip")).Entries[1].Length);

        File.Delete(extraction.Entries[0].Path);
        Assert.Throws<ArchiveSafetyException>(() => AutoTunerArchiveTools.Rebuild(extraction.ManifestPath!, Path.Combine(_directory, "r2.zip")));
        // Editing the schema string in the manifest makes it differ from the current schema, which
        // Rebuild refuses.
        File.WriteAllText(extraction.ManifestPath!, File.ReadAllText(extraction.ManifestPath!).Replace("/v1", "/v0"));
        Assert.Throws<ArchiveSafetyException>(() => AutoTunerArchiveTools.Rebuild(extraction.ManifestPath!, Path.Combine(_directory, "r3.zip")));
    }
}
