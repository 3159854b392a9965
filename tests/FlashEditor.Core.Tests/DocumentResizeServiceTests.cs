/*
 * Tests check DocumentResizeService. CreatePlan turns an old length, a new length and a fill byte
 * into an expanded, truncated or unchanged plan, and Preflight weighs the memory it needs against
 * a reserve. Apply performs the plan as an undoable edit, and CreateSavePayload builds resized
 * data from a captured buffer. A plan keeps the length it was made for and is refused on buffers
 * of another length.
 */
using FlashEditor.Core;

namespace FlashEditor.Core.Tests;

public class DocumentResizeServiceTests
{
    [Fact]
    public void PlanIsPreflightedAppliedUndoneAndSavedAsAnImmutablePayload()
    {
        var document = new BinaryDocument([1, 2, 3], null, false);
        var plan = DocumentResizeService.CreatePlan(document.Length, 5, 0xEE);
        Assert.Equal(DocumentResizeKind.Expanded, plan.Kind);
        Assert.Equal(new ByteRange(3, 2), plan.AddedRange);
        Assert.Null(plan.TruncatedRange);
        Assert.True(DocumentResizeService.Preflight(plan).RequiredAdditionalBytes > 0);

        // The payload is made from the unchanged buffer before Apply, yet already holds the
        // resized data.
        var payload = DocumentResizeService.CreateSavePayload(document.CaptureBuffer(), plan);
        DocumentResizeService.Apply(document, plan, "Auf 5 Bytes erweitert");
        Assert.Equal(new byte[] { 1, 2, 3, 0xEE, 0xEE }, document.GetDataCopy());
        Assert.Equal(document.GetDataCopy(), payload.Data);
        Assert.Equal(0, payload.SourceVersion);

        document.Replace(0, [9]);
        // Editing the document afterwards leaves the payload's bytes as they were.
        Assert.Equal(1, payload.Data[0]);
        document.Undo();
        // The first undo reverts the replace, and the second reverts the whole resize.
        document.Undo();
        Assert.Equal(new byte[] { 1, 2, 3 }, document.GetDataCopy());
    }

    [Fact]
    public void TruncationAndStalePlansAndLimits()
    {
        var plan = DocumentResizeService.CreatePlan(4, 2, 0);
        Assert.Equal(DocumentResizeKind.Truncated, plan.Kind);
        Assert.Equal(new ByteRange(2, 2), plan.TruncatedRange);
        // The payload takes its version from the buffer, here 7.
        var payload = DocumentResizeService.CreateSavePayload(new DocumentBuffer([1, 2, 3, 4], 7), plan);
        Assert.Equal(new byte[] { 1, 2 }, payload.Data);
        Assert.Equal(7, payload.SourceVersion);

        var document = new BinaryDocument([1, 2, 3], null, false);
        // The plan was made for four bytes, so a three-byte document is refused.
        Assert.Throws<InvalidOperationException>(() => DocumentResizeService.Apply(document, plan, "kürzen"));
        Assert.Throws<InvalidOperationException>(() => DocumentResizeService.CreateSavePayload(document.CaptureBuffer(), plan));
        Assert.Equal(DocumentResizeKind.Unchanged, DocumentResizeService.CreatePlan(0, 0, 0).Kind);
        // Shrinking a non-empty document to zero is refused while 0 to 0 is allowed, and the upper
        // limit is 512 MiB.
        Assert.Throws<ArgumentOutOfRangeException>(() => DocumentResizeService.CreatePlan(3, 0, 0));
        Assert.Throws<ArgumentOutOfRangeException>(() => DocumentResizeService.CreatePlan(3, 512L * 1024 * 1024 + 1, 0));
    }

    [Fact]
    public void PreflightKeepsAReserveAndRefusesWithoutHeadroom()
    {
        var plan = DocumentResizeService.CreatePlan(100, 150, 0);
        // The test pins the estimate for growing 100 bytes to 150.
        Assert.Equal(1049118, DocumentResizeService.EstimateRequiredAdditionalBytes(plan));

        const long GiB = 1024L * 1024 * 1024;
        var roomy = DocumentResizeService.Preflight(plan, 0, GiB, 4 * GiB, 0);
        // With a GiB as the second argument, the reserve is a fifth of it and the rest is the
        // budget.
        Assert.Equal(GiB / 5, roomy.SafetyReserveBytes);
        Assert.Equal(GiB - GiB / 5, roomy.AvailableBudget);
        Assert.True(roomy.IsSafe);

        // With only 64 MiB there, the budget falls to zero and the plan is unsafe.
        var small = DocumentResizeService.Preflight(plan, 0, 64L * 1024 * 1024, GiB, 0);
        Assert.Equal(0, small.AvailableBudget);
        Assert.False(small.IsSafe);

        // When the first argument equals the second, the plan is refused as unsafe.
        var full = DocumentResizeService.Preflight(plan, GiB, GiB, 4 * GiB, 0);
        Assert.False(full.IsSafe);
    }
}
