/*
 * Tests pin down how BinaryDocument applies edits, reports them through its Changed event and
 * walks its undo and redo history, including the dirty flag relative to the last save. They also
 * cover the refusal of bad edits and how a captured buffer relates to the live array. The last
 * test wires two documents' Changed events into one GlobalDocumentHistory, so undo and redo follow
 * edit order across files.
 */
using FlashEditor.Core;

namespace FlashEditor.Core.Tests;

public class BinaryDocumentTests
{
    [Fact]
    public void EditsUndoRedoAndDirtyStateFollowTheHistory()
    {
        var document = new BinaryDocument([1, 2, 3, 4], "/tmp/a.bin", isReadOnly: false);
        var events = new List<DocumentChangedEventArgs>();
        document.Changed += (_, e) => events.Add(e);

        // Each edit works on the previous result: [1,2,3,4] becomes [1,9,3,4], then [1,9,3,4,5,6]
        // after inserting at the end, [9,3,4,5,6] after the delete, [FF,FF,4,5,6] after the fill,
        // [FF,FF,5,5,6] after the transform and [FF,FF,5,6,5] after the reverse, and the resize
        // appends two 0xAA bytes.
        document.Replace(1, [9]);
        document.Insert(4, [5, 6]);
        document.Delete(new ByteRange(0, 1));
        document.Fill(new ByteRange(0, 2), 0xFF);
        document.Transform(new ByteRange(2, 1), b => (byte)(b + 1), "plus eins");
        document.Reverse(new ByteRange(3, 2));
        document.Resize(7, 0xAA);

        Assert.Equal(new byte[] { 0xFF, 0xFF, 5, 6, 5, 0xAA, 0xAA }, document.GetDataCopy());
        Assert.Equal(new byte[] { 6, 5 }, document.ReadRange(new ByteRange(3, 2)));
        Assert.True(document.IsDirty);
        // There is one event per edit, and the last one covers only the two bytes added by the
        // resize.
        Assert.Equal(7, events.Count);
        Assert.Equal(new ByteRange(5, 2), events[^1].Range);
        Assert.Equal("a.bin", document.DisplayName);

        long version = document.Version;
        Assert.True(document.Undo());
        Assert.Equal("Dateigröße geändert", document.RedoDescription);
        Assert.Equal(5, document.Length);
        // Version keeps rising on undo instead of returning to an earlier value.
        Assert.True(document.Version > version);
        while (document.Undo())
        {
        }

        Assert.Equal(new byte[] { 1, 2, 3, 4 }, document.GetDataCopy());
        Assert.False(document.IsDirty);
        Assert.True(document.Redo());
        Assert.Equal(9, document.GetByte(1));
        document.MarkSaved("/tmp/b.bin");
        Assert.False(document.IsDirty);
        // Saving raises Changed too, but flags it as not changing content.
        Assert.False(events[^1].ContentChanged);
    }

    [Fact]
    public void SavedStateDroppedByANewEditAfterUndoStaysDirty()
    {
        var document = new BinaryDocument([1, 2], null, false);
        document.Replace(0, [7]);
        document.Replace(1, [8]);
        document.MarkSaved("/tmp/saved.bin");
        document.Undo();
        // The saved point lies on the redo branch this edit drops, so the document can no longer
        // return to it and stays dirty.
        document.Replace(0, [3]);
        Assert.False(document.CanRedo);
        Assert.True(document.IsDirty);
    }

    [Fact]
    public void InvalidEditsAreRefused()
    {
        var readOnly = new BinaryDocument([1, 2], null, isReadOnly: true);
        Assert.Throws<InvalidOperationException>(() => readOnly.Replace(0, [3]));
        Assert.Equal("Unbenannt", readOnly.DisplayName);

        var document = new BinaryDocument([1, 2], null, false);
        // Two bytes at offset 1 would run past the two-byte end, and offset 3 is past the end for
        // an insert, although inserting at the length itself works, as the first test's Insert(4,
        // ...) shows.
        Assert.Throws<ArgumentOutOfRangeException>(() => document.Replace(1, [3, 4]));
        Assert.Throws<ArgumentOutOfRangeException>(() => document.Insert(3, [1]));
        Assert.Throws<ArgumentOutOfRangeException>(() => document.Delete(new ByteRange(2, 1)));
        Assert.Throws<ArgumentOutOfRangeException>(() => document.ReadRange(default));
        // Refused edits leave no undo entry.
        Assert.False(document.CanUndo);
    }

    [Fact]
    public void CapturedBufferSharesTheArrayOnlyUntilTheLengthChanges()
    {
        var document = new BinaryDocument([1, 2, 3], null, false);
        var buffer = document.CaptureBuffer();
        // A same-length edit writes into the array the buffer holds, while the buffer's Version
        // stays at its capture value.
        document.Replace(0, [9]);
        Assert.Equal(9, buffer.Data[0]);
        Assert.NotEqual(buffer.Version, document.Version);
        // The length change moves the document to another array, so the buffer keeps its three
        // bytes.
        document.Insert(0, [4]);
        Assert.Equal(3, buffer.Data.Length);
    }

    [Fact]
    public void GlobalHistoryUndoesAndRedoesAcrossDocumentsInEditOrder()
    {
        var history = new GlobalDocumentHistory();
        var left = new BinaryDocument([1, 1], "left.bin", false);
        var right = new BinaryDocument([2, 2], "right.bin", false);
        // Only content changes are recorded, so events such as the one MarkSaved raises stay out
        // of the global history.
        left.Changed += (_, e) => { if (e.ContentChanged) history.Record(left, e.Range, e.Description); };
        right.Changed += (_, e) => { if (e.ContentChanged) history.Record(right, e.Range, e.Description); };

        left.Replace(0, [5]);
        right.Replace(1, [6]);

        // Undo takes the most recent entry first, whichever document it belongs to.
        Assert.True(history.TryUndo(_ => true, out var entry));
        Assert.Same(right, entry!.Document);
        Assert.Equal(2, right.GetByte(1));
        Assert.True(history.TryUndo(_ => true, out entry));
        Assert.Same(left, entry!.Document);
        Assert.False(history.TryUndo(_ => true, out _));

        Assert.True(history.TryRedo(_ => true, out entry));
        Assert.Equal(5, left.GetByte(0));
        // The only redo entry left belongs to right, which the filter rejects, so TryRedo returns
        // false.
        Assert.False(history.TryRedo(document => document != right, out _));

        right.Replace(0, [7]);
        history.ForgetDocument(right);
        // Forgetting right drops its entries, so the newest undo entry is left's again.
        Assert.True(history.TryPeekUndo(_ => true, out entry));
        Assert.Same(left, entry!.Document);
        Assert.Throws<ArgumentOutOfRangeException>(() => history.Record(left, default, "x"));
    }
}
