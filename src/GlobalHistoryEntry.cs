/*
 * One history item: the edited document, its affected byte range and a description.
 */
namespace FlashEditor.Core;

public sealed record GlobalHistoryEntry(BinaryDocument Document, ByteRange Range, string Description);
