/*
 * Describes one region transfer: ranges, blocks, counts and both document versions.
 */
namespace FlashEditor.Core;

public readonly record struct DifferenceRegionTransferPlan(
    ByteRange Region,
    ByteRange TransferRange,
    ByteRange[] DifferenceBlocks,
    long DifferenceByteCount,
    long BlockCount,
    long SourceVersion,
    long TargetVersion);
