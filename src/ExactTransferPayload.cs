/*
 * Pairs a byte range with its exact bytes and source name.
 */
namespace FlashEditor.Core;

public sealed record ExactTransferPayload(ByteRange Range, byte[] Bytes, string SourceName);
