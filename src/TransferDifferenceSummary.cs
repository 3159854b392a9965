/*
 * Holds counts of differing bytes and blocks.
 */
namespace FlashEditor.Core;

public readonly record struct TransferDifferenceSummary(long DifferenceByteCount, long DifferenceBlockCount)
{
    /// <summary>
    /// Decided by the byte count alone, so the block count is ignored.
    /// </summary>
    public bool HasDifferences => DifferenceByteCount > 0;
}
