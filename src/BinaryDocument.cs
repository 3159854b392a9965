/*
 * Holds an editable byte buffer in memory and records every edit as an EditOperation so that it
 * can be undone and redone. Each public edit checks writability and ranges, then builds an
 * operation that holds the old and new bytes. ApplyNewOperation applies it, appends it to the
 * history, bumps the version and raises Changed. Undo and Redo replay the same operations in
 * either direction. The file also parses hex and ASCII search patterns with wildcard bytes, and
 * defines the options, progress and result types for searching them.
 */
namespace FlashEditor.Core;

/// <summary>
/// Changes are grouped and share a monotonic version token. Snapshots can be checked against that
/// token instead of comparing whole arrays while editing continues.
/// </summary>
public sealed class BinaryDocument
{
    /// <summary>
    /// Entries before _historyIndex are applied; entries from _historyIndex onward can be redone
    /// until the next new edit removes them.
    /// </summary>
    readonly List<EditOperation> _history = [];

    private byte[] _data;
    /// <summary>
    /// Counts the operations currently applied, so CanUndo is true when it is above zero.
    /// </summary>
    private int _historyIndex;
    /// <summary>
    /// Holds the history index at the last save. It is -1 when that point was cut from the history,
    /// which keeps IsDirty true until the next MarkSaved. It starts at 0, so a freshly opened
    /// document is clean.
    /// </summary>
    private int _savedHistoryIndex;
    /// <summary>
    /// Written and read through Interlocked, so another thread can read Version while edits
    /// continue. It grows by one for every applied, undone or redone operation.
    /// </summary>
    private long _version;

    public BinaryDocument(byte[] data, string? filePath, bool isReadOnly)
    {
        _data = data ?? throw new ArgumentNullException(nameof(data));
        FilePath = filePath;
        IsReadOnly = isReadOnly;
    }

    public event EventHandler<DocumentChangedEventArgs>? Changed;

    public string? FilePath { get; private set; }
    public string DisplayName => !string.IsNullOrWhiteSpace(FilePath) ? Path.GetFileName(FilePath) : "Unbenannt";
    public bool IsReadOnly { get; set; }

    public long Length => _data.Length;
    public long Version => Interlocked.Read(ref _version);
    public bool CanUndo => _historyIndex > 0;
    public bool CanRedo => _historyIndex < _history.Count;
    /// <summary>
    /// The document is dirty when the saved point was discarded or when undo and redo have moved
    /// away from it. Undoing back to the saved index makes it clean again.
    /// </summary>
    public bool IsDirty => _savedHistoryIndex < 0 || _historyIndex != _savedHistoryIndex;
    public string? UndoDescription => CanUndo ? _history[_historyIndex - 1].Description : null;
    public string? RedoDescription => CanRedo ? _history[_historyIndex].Description : null;

    public byte GetByte(long offset)
    {
        if (offset < 0 || offset >= Length) throw new ArgumentOutOfRangeException(nameof(offset));
        return _data[(int)offset];
    }

    public byte[] ReadRange(ByteRange range)
    {
        ValidateRange(range);
        // The checked casts throw on ranges beyond int, the largest size the array can hold.
        var result = new byte[checked((int)range.Length)];
        Buffer.BlockCopy(_data, checked((int)range.Start), result, 0, result.Length);
        return result;
    }

    /// <summary>
    /// Gives a separate array, so later edits do not affect the caller's copy.
    /// </summary>
    public byte[] GetDataCopy() => (byte[])_data.Clone();

    /// <summary>
    /// Hands out the live array, not a copy. Edits of equal length write into this same array,
    /// while edits that change the length swap in a new one. The paired Version tells the reader
    /// which state the array belonged to.
    /// </summary>
    public DocumentBuffer CaptureBuffer() => new(_data, Version);

    public void Replace(long offset, ReadOnlySpan<byte> bytes, string description = "Bytes überschrieben")
    {
        EnsureWritable();
        // The bytes must be non-empty and must fit inside the current length. For example, with
        // Length 10, offset 8 and 3 bytes gives 11 > 10 and throws.
        if (offset < 0 || bytes.Length == 0 || offset + bytes.Length > Length) throw new ArgumentOutOfRangeException(nameof(offset));

        // The overwritten bytes are kept so that Undo can write them back.
        var old = new byte[bytes.Length];
        Buffer.BlockCopy(_data, checked((int)offset), old, 0, old.Length);
        ApplyNewOperation(new EditOperation(offset, old, bytes.ToArray(), description));
    }

    internal void ReplaceMany(
        IReadOnlyList<BinaryReplacement> replacements,
        string description)
    {
        EnsureWritable();
        ArgumentNullException.ThrowIfNull(replacements);

        if (replacements.Count == 0)
            throw new ArgumentException(
                "Mindestens ein Ersatzbereich ist erforderlich.",
                nameof(replacements));

        // Sorting by start lets overlap be found by comparing each range with the end of the one
        // before it.
        var ordered = replacements.OrderBy(replacement => replacement.Range.Start).ToArray();
        var segments = new EditSegment[ordered.Length];
        long previousRangeEnd = -1;

        for (var index = 0; index < ordered.Length; index++)
        {
            var replacement = ordered[index];
            ArgumentNullException.ThrowIfNull(replacement.Bytes);
            ValidateRange(replacement.Range);
            if (replacement.Bytes.Length != replacement.Range.Length)
                throw new ArgumentException(
                    "Ersatzbereich und Ersatzdaten haben unterschiedliche Längen.",
                    nameof(replacements));
            // Touching ranges are allowed: [0,4) followed by [4,6) passes, but [0,4) followed by
            // [3,5) throws because 3 < 4.
            if (replacement.Range.Start < previousRangeEnd)
                throw new ArgumentException(
                    "Ersatzbereiche dürfen sich nicht überlappen.",
                    nameof(replacements));

            // Old bytes can be read from the current data because no segment has been applied yet.
            // All replacements keep their length, so later offsets do not shift.
            segments[index] = new EditSegment(
                replacement.Range.Start,
                ReadRange(replacement.Range),
                replacement.Bytes);
            previousRangeEnd = replacement.Range.EndExclusive;
        }

        // All segments form a single operation, so one Undo reverts the whole batch.
        ApplyNewOperation(new EditOperation(segments, description));
    }

    public void Insert(long offset, ReadOnlySpan<byte> bytes, string description = "Bytes eingefügt")
    {
        EnsureWritable();
        // Unlike Replace, offset may equal Length, which appends at the end.
        if (offset < 0 || offset > Length || bytes.Length == 0) throw new ArgumentOutOfRangeException(nameof(offset));
        ApplyNewOperation(new EditOperation(offset, Array.Empty<byte>(), bytes.ToArray(), description));
    }

    public void Delete(ByteRange range, string description = "Bytes gelöscht")
    {
        EnsureWritable();
        ValidateRange(range);
        var old = ReadRange(range);
        ApplyNewOperation(new EditOperation(range.Start, old, Array.Empty<byte>(), description));
    }

    public void Resize(long targetLength, byte fillByte, string description = "Dateigröße geändert")
    {
        EnsureWritable();
        if (targetLength < 0 || targetLength > int.MaxValue) throw new ArgumentOutOfRangeException(nameof(targetLength));
        if (targetLength == Length) return;
        // Growing appends fill bytes at the end. For example, Length 10 with target 16 and fill FF
        // inserts six FF bytes at offset 10.
        if (targetLength > Length)
        {
            var inserted = new byte[checked((int)(targetLength - Length))];
            Array.Fill(inserted, fillByte);
            ApplyNewOperation(new EditOperation(Length, Array.Empty<byte>(), inserted, description));
        }
        else
        {
            // Shrinking removes the tail. For example, Length 10 with target 4 removes the range
            // starting at 4 with length 6, and keeps those bytes for Undo.
            var range = new ByteRange(targetLength, Length - targetLength);
            ApplyNewOperation(new EditOperation(targetLength, ReadRange(range), Array.Empty<byte>(), description));
        }
    }

    public void Fill(ByteRange range, byte value)
    {
        EnsureWritable();
        ValidateRange(range, false);
        var bytes = new byte[checked((int)range.Length)];
        Array.Fill(bytes, value);
        // Replace checks the range again and records the fill as one undo step, with the value in
        // hex in its description.
        Replace(range.Start, bytes, $"Bereich mit {value:X2} gefüllt");
    }

    public void Transform(ByteRange range, Func<byte, byte> transform, string description)
    {
        EnsureWritable();
        // ReadRange validates the range and returns a copy, so the transform never touches the
        // live data until Replace applies it as one operation.
        var bytes = ReadRange(range);
        for (var i = 0; i < bytes.Length; i++)
        {
            bytes[i] = transform(bytes[i]);
        }
        Replace(range.Start, bytes, description);
    }

    public void Reverse(ByteRange range)
    {
        EnsureWritable();
        var bytes = ReadRange(range);
        Array.Reverse(bytes);
        Replace(range.Start, bytes, "Byte-Reihenfolge umgekehrt");
    }

    public bool Undo()
    {
        if (!CanUndo) return false;
        // The index is lowered before the lookup, so the most recently applied operation is the
        // one reverted.
        var operation = _history[--_historyIndex];
        ApplyOperation(operation, true);
        RaiseChanged(operation.AffectedRanges, "Rückgängig: " + operation.Description);
        return true;
    }

    public bool Redo()
    {
        if (!CanRedo) return false;
        // The post-increment reads the first redoable entry, then counts it as applied.
        var operation = _history[_historyIndex++];
        ApplyOperation(operation, false);
        RaiseChanged(operation.AffectedRanges, "Wiederholt: " + operation.Description);
        return true;
    }

    public void MarkSaved(string path)
    {
        FilePath = path;
        _savedHistoryIndex = _historyIndex;
        // Saving raises Changed with contentChanged false and leaves the version unchanged,
        // because no bytes moved.
        Changed?.Invoke(this, new DocumentChangedEventArgs(default(ByteRange), "Gespeichert", false));
    }

    void ApplyNewOperation(EditOperation operation)
    {
        // A new edit made after one or more undos throws away the redo tail.
        if (_historyIndex < _history.Count)
        {
            _history.RemoveRange(_historyIndex, _history.Count - _historyIndex);
            // If the saved point lay in the discarded tail, it can no longer be reached. For
            // example, with 5 entries, index 3 and saved 4, two entries are removed and saved
            // becomes -1.
            if (_savedHistoryIndex > _historyIndex) _savedHistoryIndex = -1;
        }

        // The operation is applied before it is recorded, so if ApplyRawCore throws, the history
        // stays unchanged.
        ApplyOperation(operation, false);
        _history.Add(operation);
        _historyIndex++;
        RaiseChanged(operation.AffectedRanges, operation.Description);
    }

    void ApplyOperation(EditOperation operation, bool undo)
    {
        var segments = operation.Segments;

        if (undo)
        {
            // Undo walks the segments backwards and swaps their roles: it removes what was
            // inserted and restores what was removed. This reverses any shifts that the forward
            // order caused.
            for (var index = segments.Count - 1; index >= 0; index--)
            {
                var segment = segments[index];
                ApplyRawCore(segment.Offset, segment.InsertedBytes.Length, segment.RemovedBytes);
            }
        }
        else
        {
            for (var index = 0; index < segments.Count; index++)
            {
                var segment = segments[index];
                ApplyRawCore(segment.Offset, segment.RemovedBytes.Length, segment.InsertedBytes);
            }
        }

        Interlocked.Increment(ref _version);
    }

    void ApplyRawCore(long offset, long removeLength, byte[] inserted)
    {
        // The new size is the current size minus the removed bytes plus the inserted ones.
        var newLength = checked(_data.Length - removeLength + inserted.Length);
        if (newLength > int.MaxValue) throw new InvalidOperationException("Die Datei ist für diese Version zu groß.");

        // When the sizes match, the bytes are overwritten in place and no new array is allocated.
        if (removeLength == inserted.Length)
        {
            Buffer.BlockCopy(inserted, 0, _data, checked((int)offset), inserted.Length);
            return;
        }

        // Builds the new array from three pieces: the prefix before offset, the inserted bytes,
        // then the tail after the removed span. For example, with length 10, offset 2, 3 removed
        // and 1 inserted, the new length is 8 and the 5 tail bytes move from index 5 to index 3.
        var next = new byte[checked((int)newLength)];
        Buffer.BlockCopy(_data, 0, next, 0, checked((int)offset));
        Buffer.BlockCopy(inserted, 0, next, checked((int)offset), inserted.Length);

        var removedEnd = checked((int)(offset + removeLength));
        var insertedEnd = checked((int)(offset + inserted.Length));
        var tail = checked(_data.Length - removedEnd);
        Buffer.BlockCopy(_data, removedEnd, next, insertedEnd, tail);
        _data = next;
    }

    void ValidateRange(ByteRange range, bool allowEnd = false)
    {
        // A valid range has a positive length, starts at or after zero and ends at or before
        // Length.
        if (range.Start < 0 || range.Length <= 0 || range.EndExclusive > Length || (!allowEnd && range.Start >= Length)) throw new ArgumentOutOfRangeException(nameof(range));
    }

    void EnsureWritable() { if (IsReadOnly) throw new InvalidOperationException("Die Datei ist schreibgeschützt."); }

    void RaiseChanged(ByteRange range, string description) =>
        Changed?.Invoke(this, new DocumentChangedEventArgs(range, description, true));

    void RaiseChanged(IReadOnlyList<ByteRange> ranges, string description) =>
        Changed?.Invoke(this, new DocumentChangedEventArgs(ranges, description, true));
}

public readonly record struct DocumentBuffer(byte[] Data, long Version);

public sealed class DocumentChangedEventArgs : EventArgs
{
    /// <summary>
    /// An empty range becomes an empty list of affected ranges.
    /// </summary>
    public DocumentChangedEventArgs(ByteRange range, string description, bool contentChanged) : this(
        range.IsEmpty ? [] : [range], description, contentChanged)
    {
    }

    public DocumentChangedEventArgs(
        IReadOnlyList<ByteRange> affectedRanges,
        string description,
        bool contentChanged)
    {
        ArgumentNullException.ThrowIfNull(affectedRanges);
        // Copying the list keeps later changes to the caller's list out of the event.
        AffectedRanges = affectedRanges.ToArray();
        // Range exposes the first affected range, or default when there is none.
        Range = AffectedRanges.Count > 0 ? AffectedRanges[0] : default;
        Description = description;
        ContentChanged = contentChanged;
    }

    public ByteRange Range { get; }
    public IReadOnlyList<ByteRange> AffectedRanges { get; }
    public string Description { get; }
    public bool ContentChanged { get; }
}

/// <summary>
/// Fixed-length byte pattern with support for wildcard bytes. Hexadecimal patterns
/// and ASCII string patterns use the same compact in-memory representation.
/// </summary>
public sealed class ByteSearchPattern
{
    /// <summary>
    /// Parallel arrays: where _wildcards is true, the value at the same index is ignored and stays
    /// 0.
    /// </summary>
    readonly byte[] _values;
    readonly bool[] _wildcards;

    ByteSearchPattern(byte[] values, bool[] wildcards)
    {
        _values = values;
        _wildcards = wildcards;
    }

    public int Length => _values.Length;
    public bool HasWildcards => Array.IndexOf(_wildcards, true) >= 0;
    /// <summary>
    /// Returns null for a wildcard position and the literal byte otherwise.
    /// </summary>
    public byte? this[int index] => _wildcards[index] ? null : _values[index];
    internal ReadOnlySpan<byte> Values => _values;
    internal bool IsWildcard(int index) => _wildcards[index];

    public static bool TryParseHex(
        string? text,
        out ByteSearchPattern? pattern,
        out BytePatternParseError error)
    {
        pattern = null;
        error = BytePatternParseError.None;
        var input = (text ?? string.Empty).Trim();
        if (input.Length == 0)
        {
            error = BytePatternParseError.Empty;
            return false;
        }

        var nibbles = new System.Text.StringBuilder(input.Length);
        for (var i = 0; i < input.Length; i++)
        {
            var c = input[i];
            // Whitespace and the listed separators are skipped, so "4D-5A", "4D:5A" and "4D 5A"
            // all give the same nibbles.
            if (char.IsWhiteSpace(c) || c is ',' or '-' or ':' or ';' or '_')
                continue;
            // A "0x" or "0X" pair is skipped wherever it appears, so "0x4D 0x5A" reduces to
            // "4D5A".
            if (c == '0' && i + 1 < input.Length && (input[i + 1] == 'x' || input[i + 1] == 'X'))
            {
                i++;
                continue;
            }
            nibbles.Append(c);
        }

        if (nibbles.Length == 0)
        {
            error = BytePatternParseError.Empty;
            return false;
        }
        // Each byte needs two nibbles, so "4D5" fails.
        if ((nibbles.Length & 1) != 0)
        {
            error = BytePatternParseError.OddNibbleCount;
            return false;
        }

        var values = new byte[nibbles.Length / 2];
        var wildcards = new bool[values.Length];
        for (var i = 0; i < values.Length; i++)
        {
            var highCharacter = nibbles[i * 2];
            var lowCharacter = nibbles[i * 2 + 1];
            // A byte is a wildcard only when both of its nibbles are '?'. "??" passes, while "4?"
            // gives PartialWildcard.
            if (highCharacter == '?' || lowCharacter == '?')
            {
                if (highCharacter != lowCharacter)
                {
                    error = BytePatternParseError.PartialWildcard;
                    return false;
                }
                wildcards[i] = true;
                continue;
            }

            // For example, "4D5A??00" gives the values 4D 5A 00 00, with index 2 marked as a
            // wildcard.
            if (!byte.TryParse(
                    [highCharacter, lowCharacter],
                    System.Globalization.NumberStyles.AllowHexSpecifier,
                    System.Globalization.CultureInfo.InvariantCulture,
                    out values[i]))
            {
                error = BytePatternParseError.InvalidHexCharacter;
                return false;
            }
        }

        pattern = new ByteSearchPattern(values, wildcards);
        return true;
    }

    public static bool TryParseAscii(
        string? text,
        out ByteSearchPattern? pattern,
        out BytePatternParseError error)
    {
        pattern = null;
        error = BytePatternParseError.None;
        // Unlike TryParseHex, the text is not trimmed, so spaces count as bytes.
        if (string.IsNullOrEmpty(text))
        {
            error = BytePatternParseError.Empty;
            return false;
        }

        var values = new byte[text.Length];
        for (var i = 0; i < text.Length; i++)
        {
            // Only characters up to 0x7F are accepted, so each character maps to exactly one byte.
            if (text[i] > 0x7f)
            {
                error = BytePatternParseError.NonAsciiCharacter;
                return false;
            }
            values[i] = unchecked((byte)text[i]);
        }
        // ASCII patterns never contain wildcards, so every flag is false.
        pattern = new ByteSearchPattern(values, new bool[values.Length]);
        return true;
    }

    public override string ToString()
    {
        var parts = new string[Length];
        for (var i = 0; i < Length; i++)
        {
            parts[i] = _wildcards[i]
                ? "??"
                : _values[i].ToString("X2", System.Globalization.CultureInfo.InvariantCulture);
        }
        // Writes wildcards as "??", which TryParseHex reads back as the same pattern.
        return string.Join(' ', parts);
    }
}

public enum BytePatternParseError
{
    None,
    Empty,
    OddNibbleCount,
    PartialWildcard,
    InvalidHexCharacter,
    NonAsciiCharacter,
}

public sealed record BytePatternSearchOptions
{
    public const int DefaultMaximumMaterializedMatches = 100_000;

    public long StartOffset { get; init; }

    public long? EndOffsetExclusive { get; init; }

    /// <summary>
    /// Limits how many match offsets are stored. The total count can be larger, as
    /// BytePatternSearchResult's IsTruncated shows.
    /// </summary>
    public int MaximumMaterializedMatches { get; init; } = DefaultMaximumMaterializedMatches;
}

public readonly record struct BytePatternSearchProgress(
    long ProcessedBytes,
    long TotalBytes,
    long MatchesFound)
{
    /// <summary>
    /// When there are no bytes to process, the progress reports 100. For example, 250 of 1000 bytes
    /// gives 25.0.
    /// </summary>
    public double Percent => TotalBytes > 0
        ? ProcessedBytes * 100.0 / TotalBytes
        : 100.0;
}

/// <summary>
/// The total match count and the materialised offsets are kept separate; the source
/// version and length identify the document state the result was computed for.
/// </summary>
public sealed class BytePatternSearchResult
{
    internal BytePatternSearchResult(
        long totalCount,
        long[] materializedOffsets,
        int matchLength,
        long sourceVersion,
        long sourceLength,
        long startOffset,
        long endOffsetExclusive)
    {
        TotalCount = totalCount;
        MaterializedOffsets = materializedOffsets;
        MatchLength = matchLength;
        SourceVersion = sourceVersion;
        SourceLength = sourceLength;
        StartOffset = startOffset;
        EndOffsetExclusive = endOffsetExclusive;
    }

    public long TotalCount { get; }
    public IReadOnlyList<long> MaterializedOffsets { get; }
    public int MaterializedCount => MaterializedOffsets.Count;
    /// <summary>
    /// For example, 150000 matches with 100000 stored offsets is truncated.
    /// </summary>
    public bool IsTruncated => TotalCount > MaterializedCount;
    public int MatchLength { get; }
    /// <summary>
    /// Comparing SourceVersion and SourceLength with the document tells whether it has been edited
    /// since the search ran.
    /// </summary>
    public long SourceVersion { get; }
    public long SourceLength { get; }
    public long StartOffset { get; }
    public long EndOffsetExclusive { get; }
}
