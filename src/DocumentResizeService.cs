namespace FlashEditor.Core;

/// <summary>
/// A resize result captured on the UI thread for asynchronous persistence. Keeping the immutable
/// payload separate from the mutable document prevents a later in-memory operation from changing
/// bytes while the background save is still running.
/// </summary>
public sealed class SavePayload
{
    internal SavePayload(byte[] data, DocumentResizePlan resize, long sourceVersion)
    {
        Data = data;
        Resize = resize;
        SourceVersion = sourceVersion;
    }

    public byte[] Data { get; }
    public DocumentResizePlan Resize { get; }
    public long SourceVersion { get; }
    public long Length => Data.Length;
}

/// <summary>
/// Conservative managed-memory budget evidence for an exact resize request. "Available" describes
/// remaining CLR capacity, not guaranteed available operating-system memory.
/// </summary>
public readonly record struct ResizeMemoryPreflightResult(
    long RequiredAdditionalBytes,
    long AvailableBudget,
    long SafetyReserveBytes,
    bool IsSafe);

/// <summary>
/// Plans a full-file resize and creates an exact save payload. Expansion uses one explicit fill
/// byte, and truncation drops the tail beyond the target length.
/// </summary>
public static class DocumentResizeService
{
    private const long MaximumDocumentBytes = 512L * 1024L * 1024L;
    private const long EstimatedArrayOverheadBytes = 64;
    private const long EstimatedOperationOverheadBytes = 1024 * 1024;
    private const long MinimumSafetyReserveBytes = 128L * 1024L * 1024L;
    private const int ProportionalSafetyReserveDivisor = 5; // A conservative 20 percent reserve.

    /// <summary>
    /// Creates a complete, synchronous resize plan. No bytes are copied; a later apply or save
    /// operation works from the original buffer plus this immutable plan.
    /// </summary>
    public static DocumentResizePlan CreatePlan(long sourceLength, long targetLength, byte fillByte)
    {
        if (sourceLength is < 0 or > MaximumDocumentBytes)
        {
            throw new ArgumentOutOfRangeException(nameof(sourceLength));
        }

        // Only an empty source may target zero bytes; every other target must be between 1 byte
        // and the 512 MiB maximum.
        if (sourceLength == 0 && targetLength == 0)
        {
            // An empty document may keep an empty target length.
        }
        else if (targetLength < 1 || targetLength > MaximumDocumentBytes)
        {
            throw new ArgumentOutOfRangeException(nameof(targetLength));
        }

        return new DocumentResizePlan(sourceLength, targetLength, fillByte);
    }

    public static long EstimateRequiredAdditionalBytes(DocumentResizePlan plan)
    {
        ArgumentNullException.ThrowIfNull(plan);
        var payloadBytes = plan.TargetLength;
        var changedSegmentBytes = plan.Kind == DocumentResizeKind.Unchanged ? 0 : plan.TargetLength;
        var metadataBytes = plan.Kind switch
        {
            DocumentResizeKind.Expanded => plan.TargetLength - plan.SourceLength,
            DocumentResizeKind.Truncated => plan.SourceLength - plan.TargetLength,
            _ => 0,
        };
        // An unchanged plan counts only the payload array; any resize also counts the changed
        // segment and the length delta, three arrays in all.
        var arrayCount = plan.Kind == DocumentResizeKind.Unchanged ? 1 : 3;
        // Worked example: expanding 100 to 150 bytes needs 150 + 150 + 50 + 3 * 64 + 1048576 =
        // 1049118 bytes; checked arithmetic throws instead of wrapping.
        return checked(payloadBytes + changedSegmentBytes + metadataBytes
            + arrayCount * EstimatedArrayOverheadBytes + EstimatedOperationOverheadBytes);
    }

    /// <summary>
    /// Uses one snapshot of process-wide managed memory. The returned safety reserve is deliberately
    /// finite; a caller can accept it explicitly without converting memory reclamation into an
    /// operating-system limit guarantee.
    /// </summary>
    public static ResizeMemoryPreflightResult Preflight(DocumentResizePlan plan)
    {
        var memoryInfo = GC.GetGCMemoryInfo();
        // The larger of heap size and committed bytes is used so the total headroom is never
        // overstated.
        var managedHeapBytes = Math.Max(memoryInfo.HeapSizeBytes, memoryInfo.TotalCommittedBytes);
        return Preflight(
            plan,
            memoryInfo.MemoryLoadBytes,
            memoryInfo.HighMemoryLoadThresholdBytes,
            memoryInfo.TotalAvailableMemoryBytes,
            managedHeapBytes);
    }

    /// <summary>
    /// Pure decision logic for pressure/total-memory snapshots. The budget is the lower remaining
    /// headroom before the pressure threshold and the total container capacity below committed
    /// managed bytes, with a finite reserve that is never divided out of existence for small limits.
    /// </summary>
    public static ResizeMemoryPreflightResult Preflight(
        DocumentResizePlan plan,
        long memoryLoadBytes,
        long highMemoryLoadThresholdBytes,
        long totalAvailableMemoryBytes,
        long managedHeapBytes)
    {
        var required = EstimateRequiredAdditionalBytes(plan);
        var pressureHeadroom = PositiveHeadroom(highMemoryLoadThresholdBytes, memoryLoadBytes);
        var totalHeadroom = PositiveHeadroom(totalAvailableMemoryBytes, managedHeapBytes);
        // Either headroom being zero yields no budget at all, so the request is reported unsafe
        // unless it requires nothing.
        var available = pressureHeadroom == 0 || totalHeadroom == 0
            ? 0
            : Math.Min(pressureHeadroom, totalHeadroom);
        // The reserve is at least 128 MiB or 20 percent of available, but never more than
        // available, so the budget cannot go negative.
        var reserve = available == 0
            ? 0
            : Math.Min(
                available,
                Math.Max(MinimumSafetyReserveBytes, available / ProportionalSafetyReserveDivisor));
        // Example: 1 GiB available gives a reserve of max(128 MiB, 204.8 MiB) = 204.8 MiB and a
        // budget of about 819 MiB.
        var budget = available - reserve;
        return new ResizeMemoryPreflightResult(required, budget, reserve, required <= budget);
    }

    /// <summary>
    /// A missing ceiling, a negative usage or usage at or above the ceiling all count as no
    /// headroom.
    /// </summary>
    private static long PositiveHeadroom(long ceiling, long used) =>
        ceiling <= 0 || used < 0 || used >= ceiling ? 0 : ceiling - used;

    /// <summary>
    /// Applies a previously created logical plan to the current in-memory document. If the document
    /// already changed, this fails rather than applying the plan to unknown bytes.
    /// </summary>
    public static void Apply(BinaryDocument document, DocumentResizePlan plan, string description)
    {
        ArgumentNullException.ThrowIfNull(document);
        ArgumentNullException.ThrowIfNull(plan);
        if (string.IsNullOrWhiteSpace(description))
        {
            throw new ArgumentException("A resize description is required.", nameof(description));
        }

        // The plan is tied to the source length, so a length mismatch means the document changed
        // since planning.
        if (document.Length != plan.SourceLength)
        {
            throw new InvalidOperationException("The document length changed after the resize plan was created.");
        }

        // An unchanged plan records no edit and leaves the document untouched.
        if (plan.Kind == DocumentResizeKind.Unchanged)
        {
            return;
        }

        document.Resize(plan.TargetLength, plan.FillByte, description);
    }

    /// <summary>
    /// Captures an immutable full payload of the resized document from the given buffer.
    /// </summary>
    public static SavePayload CreateSavePayload(DocumentBuffer source, DocumentResizePlan plan)
    {
        ArgumentNullException.ThrowIfNull(plan);
        if (source.Data is null)
        {
            throw new ArgumentException("The document buffer does not contain data.", nameof(source));
        }

        if (source.Data.Length != plan.SourceLength)
        {
            throw new InvalidOperationException("The captured document length does not match the resize plan.");
        }

        // The target is at most 512 MiB by plan construction, so the int cast fits; checked still
        // guards against an out-of-range plan.
        var data = new byte[checked((int)plan.TargetLength)];
        // For truncation this copies only the first TargetLength bytes, dropping the tail.
        var copiedBytes = Math.Min(source.Data.Length, data.Length);
        if (copiedBytes > 0)
        {
            Buffer.BlockCopy(source.Data, 0, data, 0, copiedBytes);
        }

        if (plan.Kind == DocumentResizeKind.Expanded)
        {
            // Only bytes past the old end are filled; the copied prefix is kept as is.
            Array.Fill(data, plan.FillByte, source.Data.Length, data.Length - source.Data.Length);
        }

        // The source version is stored so a later save can be matched to the document state it was
        // taken from.
        return new SavePayload(data, plan, source.Version);
    }
}
