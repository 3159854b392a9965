/*
 * Records one range with the source and target versions for a transfer.
 */
namespace FlashEditor.Core;

public readonly record struct DifferenceBlockTransferPlan(ByteRange Range, long SourceVersion, long TargetVersion);
