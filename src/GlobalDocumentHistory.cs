/*
 * Keeps one undo stack and one redo stack across several documents and hands the actual undo or
 * redo to the document an entry belongs to. Record pushes onto the undo stack and clears redo.
 * TryUndo and TryRedo move the top entry to the other stack before applying it, and move it back
 * if the document refuses or throws. Entries whose document is unavailable or cannot apply are
 * dropped from the top during lookup.
 */
namespace FlashEditor.Core;

public sealed class GlobalDocumentHistory
{
    private readonly List<GlobalHistoryEntry> _undoEntries = new();
    private readonly List<GlobalHistoryEntry> _redoEntries = new();

    /// <summary>
    /// True only while TryUndo or TryRedo is calling into a document. Record ignores calls in this
    /// window, so applying history adds no new entries.
    /// </summary>
    public bool IsApplying { get; private set; }

    public void Record(BinaryDocument document, ByteRange range, string description)
    {
        ArgumentNullException.ThrowIfNull(document);
        // Arguments are checked before IsApplying, so bad input throws even while history is being
        // applied.
        if (range.Start < 0 || range.IsEmpty)
        {
            throw new ArgumentOutOfRangeException(nameof(range));
        }

        if (string.IsNullOrWhiteSpace(description))
        {
            throw new ArgumentException("Eine Beschreibung ist erforderlich.", nameof(description));
        }

        if (IsApplying)
        {
            return;
        }

        _undoEntries.Add(new GlobalHistoryEntry(document, range, description));
        _redoEntries.Clear();
    }

    /// <summary>
    /// Looking up is not free of side effects: stale entries above the first usable one are removed
    /// for good.
    /// </summary>
    public bool TryPeekUndo(Func<BinaryDocument, bool> isAvailable, out GlobalHistoryEntry? entry)
    {
        return TryPeekValid(_undoEntries, isAvailable, static document => document.CanUndo, out entry);
    }

    public bool TryPeekRedo(Func<BinaryDocument, bool> isAvailable, out GlobalHistoryEntry? entry)
    {
        return TryPeekValid(_redoEntries, isAvailable, static document => document.CanRedo, out entry);
    }

    public bool TryUndo(Func<BinaryDocument, bool> isAvailable, out GlobalHistoryEntry? entry)
    {
        if (!TryPeekUndo(isAvailable, out entry))
        {
            return false;
        }

        // The entry moves before Undo is called, so the stacks already reflect success; the false
        // path and the catch return it to the top of the undo stack.
        MoveLast(_undoEntries, _redoEntries, entry!);
        IsApplying = true;
        try
        {
            if (entry!.Document.Undo())
            {
                return true;
            }

            MoveLast(_redoEntries, _undoEntries, entry);
            entry = null;
            return false;
        }
        catch
        {
            MoveLast(_redoEntries, _undoEntries, entry!);
            throw;
        }
        finally
        {
            // Reset in finally, so an exception from the document does not leave Record disabled.
            IsApplying = false;
        }
    }

    public bool TryRedo(Func<BinaryDocument, bool> isAvailable, out GlobalHistoryEntry? entry)
    {
        if (!TryPeekRedo(isAvailable, out entry))
        {
            return false;
        }

        MoveLast(_redoEntries, _undoEntries, entry!);
        IsApplying = true;
        try
        {
            if (entry!.Document.Redo())
            {
                return true;
            }

            MoveLast(_undoEntries, _redoEntries, entry);
            entry = null;
            return false;
        }
        catch
        {
            MoveLast(_undoEntries, _redoEntries, entry!);
            throw;
        }
        finally
        {
            IsApplying = false;
        }
    }

    public void ForgetDocument(BinaryDocument document)
    {
        ArgumentNullException.ThrowIfNull(document);
        // Matching is by reference, so only entries for this exact document instance are removed
        // from both stacks.
        _undoEntries.RemoveAll(entry => ReferenceEquals(entry.Document, document));
        _redoEntries.RemoveAll(entry => ReferenceEquals(entry.Document, document));
    }

    private static bool TryPeekValid(
        List<GlobalHistoryEntry> entries,
        Func<BinaryDocument, bool> isAvailable,
        Func<BinaryDocument, bool> canApply,
        out GlobalHistoryEntry? entry)
    {
        ArgumentNullException.ThrowIfNull(isAvailable);
        while (entries.Count > 0)
        {
            entry = entries[^1];
            if (isAvailable(entry.Document) && canApply(entry.Document))
            {
                return true;
            }

            entries.RemoveAt(entries.Count - 1);
        }

        entry = null;
        return false;
    }

    /// <summary>
    /// The entry being moved must be the top of the source. Otherwise the stacks have drifted, and
    /// the call fails instead of moving the wrong entry.
    /// </summary>
    private static void MoveLast(List<GlobalHistoryEntry> source, List<GlobalHistoryEntry> destination, GlobalHistoryEntry expectedEntry)
    {
        if (source.Count == 0 || !ReferenceEquals(source[^1], expectedEntry))
        {
            throw new InvalidOperationException("Der globale Bearbeitungsverlauf ist inkonsistent.");
        }

        source.RemoveAt(source.Count - 1);
        destination.Add(expectedEntry);
    }
}
