/*
 * Groups per-region transfer plans with their total difference counts and the source and target
 * versions.
 */
namespace FlashEditor.Core;

public readonly record struct DifferenceRegionBatchTransferPlan(
    DifferenceRegionTransferPlan[] RegionPlans,
    long DifferenceByteCount,
    long DifferenceBlockCount,
    long SourceVersion,
    long TargetVersion)
{
    /// <summary>
    /// Zero when RegionPlans is null.
    /// </summary>
    public long RegionCount => RegionPlans?.Length ?? 0;
    public long BlockCount => DifferenceBlockCount;
}
