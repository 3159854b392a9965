/*
 * Describes a change of a document's length as the old and new lengths, the kind of change, the
 * affected byte range and a fill byte.
 */
namespace FlashEditor.Core;

/// <summary>Beschreibt die Änderung des logischen Endes eines Dateidokuments.</summary>
public sealed class DocumentResizePlan
{
    internal DocumentResizePlan(long sourceLength, long targetLength, byte fillByte)
    {
        SourceLength = sourceLength;
        TargetLength = targetLength;
        FillByte = fillByte;
        Kind = targetLength.CompareTo(sourceLength) switch
        {
            > 0 => DocumentResizeKind.Expanded,
            < 0 => DocumentResizeKind.Truncated,
            _ => DocumentResizeKind.Unchanged,
        };
        // When expanding, the added bytes run from the old end, so 100 to 150 gives [100,150);
        // when truncating, the removed bytes run from the new end to the old end. The other range
        // stays null.
        AddedRange = Kind == DocumentResizeKind.Expanded
            ? new ByteRange(sourceLength, targetLength - sourceLength)
            : null;
        TruncatedRange = Kind == DocumentResizeKind.Truncated
            ? new ByteRange(targetLength, sourceLength - targetLength)
            : null;
    }

    public long SourceLength { get; }
    public long TargetLength { get; }
    public byte FillByte { get; }
    public DocumentResizeKind Kind { get; }
    public ByteRange? AddedRange { get; }
    public ByteRange? TruncatedRange { get; }
}

public enum DocumentResizeKind
{
    Unchanged,
    Expanded,
    Truncated,
}
