/*
 * Copies differing bytes from one compared document into the other at identical offsets, in two
 * phases. The TryCreate methods check a comparison snapshot and both documents, then return a plan
 * holding the chosen ranges and both documents' Version values, or a German message on failure.
 * The Execute methods later refuse to write if either Version has moved since planning, read the
 * source bytes and overwrite the target without changing its length. The batch planners hand each
 * region to the single-region planners and add up their counts. Capture, AnalyzeAgainstTarget,
 * Paste and Insert form a separate copy path built on an ExactTransferPayload.
 */
namespace FlashEditor.Core;

public static class DifferenceBlockTransferService
{
    /// <summary>
    /// Plans an overwrite of the single difference block under currentOffset. TryGetCompleteBlock
    /// makes sure the block lies inside the source, and this method adds the target length check,
    /// so the block must exist at the same offsets in both files. The versions stored in the plan
    /// are what Execute compares against later.
    /// </summary>
    public static bool TryCreatePlan(
        DiffSnapshot? diff,
        BinaryDocument? source,
        BinaryDocument? target,
        long currentOffset,
        out DifferenceBlockTransferPlan plan,
        out string error)
    {
        // The out parameter gets a default value first, so every early false return leaves it
        // defined.
        plan = default;
        if (diff == null || source == null || target == null)
        {
            error = "Zuerst beide Dateien vollständig vergleichen.";
            return false;
        }
        if (target.IsReadOnly)
        {
            error = "Die gegenüberliegende Zieldatei ist schreibgeschützt.";
            return false;
        }
        // On failure TryGetCompleteBlock has already set error, and that message is returned
        // unchanged.
        if (!TryGetCompleteBlock(diff, source, currentOffset, out ByteRange block, out error))
            return false;
        // The block must not run past the target's end, and the file is never resized. Example:
        // block 0x100–0x10F has EndExclusive 0x110, so it fails against a 0x108-byte target.
        if (block.EndExclusive > target.Length)
        {
            error = "Der komplette Unterschied passt nicht 1:1 in beide Dateien. Die Dateigröße wird nicht automatisch verändert.";
            return false;
        }
        plan = new DifferenceBlockTransferPlan(block, source.Version, target.Version);
        error = string.Empty;
        return true;
    }

    /// <summary>
    /// Plans an overwrite of every difference block inside a list region given as a plain range. It
    /// walks the snapshot's blocks from the first one found for the region and requires each to sit
    /// wholly inside it, so a region whose edge cuts through a block is rejected as out of date.
    /// </summary>
    public static bool TryCreateRegionPlan(
        DiffSnapshot? diff,
        BinaryDocument? source,
        BinaryDocument? target,
        ByteRange region,
        out DifferenceRegionTransferPlan plan,
        out string error)
    {
        plan = default;
        if (diff == null || source == null || target == null)
        {
            error = "Zuerst beide Dateien vollständig vergleichen.";
            return false;
        }
        if (target.IsReadOnly)
        {
            error = "Die ausgewählte Zieldatei ist schreibgeschützt.";
            return false;
        }
        // The region must be non-empty and lie within the compared length; otherwise it does not
        // belong to this comparison.
        if (region.IsEmpty || region.Start < 0 || region.EndExclusive > diff.Length)
        {
            error = "Die ausgewählte Unterschiedsregion gehört nicht mehr zum aktuellen Vergleich.";
            return false;
        }
        // The search starts one byte before region.Start, in the same way the loop below continues
        // from a block's last byte. A null result, or one past the region's last byte, means
        // nothing in the region differs.
        long? firstBlockStart = diff.FindNext(region.Start - 1, false);
        if (firstBlockStart == null || firstBlockStart.Value > region.EndInclusive)
        {
            error = "Dieser Eintrag ist bereits identisch.";
            return false;
        }
        var blocks = new List<ByteRange>();
        long differenceByteCount = 0;
        long blockStart = firstBlockStart.Value;
        // Each pass takes the whole block at blockStart, checks that it is contained, adds it and
        // its length, then moves to the next block after its last byte. The loop ends when no
        // block follows or the next one starts past the region.
        while (blockStart <= region.EndInclusive)
        {
            ByteRange? block = diff.GetBlockAt(blockStart);
            // If GetBlockAt returns null, the walk ends with the blocks gathered so far.
            if (block == null)
                break;
            // A block sticking out of the region on either side means the region no longer matches
            // the snapshot's blocks. Example: region 0x10–0x1F with a block at 0x1C–0x23 fails
            // here.
            if (block.Value.Start < region.Start || block.Value.EndInclusive > region.EndInclusive)
            {
                error = "Die Listenregion umfasst einen Unterschiedsblock nicht vollständig. Bitte den Vergleich aktualisieren.";
                return false;
            }
            blocks.Add(block.Value);
            // checked makes an overflowing sum throw OverflowException instead of wrapping around.
            differenceByteCount = checked(differenceByteCount + block.Value.Length);
            long? nextBlockStart = diff.FindNext(block.Value.EndInclusive, false);
            if (nextBlockStart == null || nextBlockStart.Value > region.EndInclusive)
                break;
            blockStart = nextBlockStart.Value;
        }
        // This is reached only when GetBlockAt returned nothing for the first start.
        if (blocks.Count == 0)
        {
            error = "Dieser Eintrag ist bereits identisch.";
            return false;
        }
        // The transfer range spans from the first block's start to the last block's end, gaps
        // included. The Execute methods use it for bounds, containment and ordering checks, while
        // only the listed blocks are copied. Example: blocks 0x10–0x13 and 0x18–0x1B give the
        // range 0x10–0x1B with 8 difference bytes.
        ByteRange transferRange = ByteRange.FromInclusive(blocks[0].Start, blocks[^1].EndInclusive);
        // Both files must hold the whole span at the same offsets, because sizes are never changed
        // here.
        if (transferRange.EndExclusive > source.Length)
        {
            error = "Die Quelldatei enthält nicht alle unterschiedlichen Bytes dieser Region.";
            return false;
        }
        if (transferRange.EndExclusive > target.Length)
        {
            error = "Die gesamte Unterschiedsregion passt nicht 1:1 in die Zieldatei. Die Dateigröße wird nicht automatisch verändert.";
            return false;
        }
        plan = new DifferenceRegionTransferPlan(
            region,
            transferRange,
            blocks.ToArray(),
            differenceByteCount,
            blocks.Count,
            source.Version,
            target.Version);
        error = string.Empty;
        return true;
    }

    /// <summary>
    /// Plans a region whose difference segments were computed beforehand, and accepts them only
    /// while they still agree with the snapshot. Segments must be non-empty, lie inside the region,
    /// and be ascending and non-overlapping. Touching segments are allowed, because only a start
    /// before the previous end fails.
    /// </summary>
    public static bool TryCreateRegionPlan(
        DiffSnapshot? diff,
        BinaryDocument? source,
        BinaryDocument? target,
        DifferenceRegion region,
        out DifferenceRegionTransferPlan plan,
        out string error)
    {
        plan = default;
        if (diff == null || source == null || target == null)
        {
            error = "Zuerst beide Dateien vollständig vergleichen.";
            return false;
        }
        if (target.IsReadOnly)
        {
            error = "Die ausgewählte Zieldatei ist schreibgeschützt.";
            return false;
        }
        if (region.Range.IsEmpty || region.Range.Start < 0 || region.Range.EndExclusive > diff.Length)
        {
            error = "Die ausgewählte Unterschiedsregion gehört nicht mehr zum aktuellen Vergleich.";
            return false;
        }

        // ToArray produces the array that is both validated here and stored in the plan.
        ByteRange[] blocks = region.DifferenceSegments.ToArray();
        if (blocks.Length == 0)
        {
            error = "Dieser Eintrag enthält keine übertragbaren Unterschiedssegmente.";
            return false;
        }

        long differenceByteCount = 0;
        // previousEnd starts at -1 so the first segment may begin at offset 0.
        long previousEnd = -1;
        foreach (ByteRange block in blocks)
        {
            if (block.IsEmpty || block.Start < region.Range.Start || block.EndExclusive > region.Range.EndExclusive || block.Start < previousEnd)
            {
                error = "Die Listenregion enthält ungültige oder überlappende Unterschiedssegmente.";
                return false;
            }
            // Only bytes the snapshot marks as different are counted in each segment, so a segment
            // that contains equal bytes adds less than its length.
            differenceByteCount = checked(differenceByteCount + diff.CountDifferenceBytes(block));
            previousEnd = block.EndExclusive;
        }
        // The region's totals are recomputed from the snapshot and compared below with the values
        // stored in the region and with the segment sum.
        long semanticDifferenceByteCount = diff.CountDifferenceBytes(region.Range);
        long semanticBlockCount = diff.CountBlocks(region.Range);
        long? firstBlockStart = diff.FindNext(region.Range.Start - 1, false);
        // The region is rejected if any stored fact has drifted. The first block must start where
        // the snapshot's first difference in the range starts, lie inside the range and differ in
        // every byte. The stored byte and block counts must match the snapshot, and the segments
        // together must cover every differing byte of the range. Example: a range with 12
        // differing bytes whose segments hold only 10 fails on the last condition.
        if (firstBlockStart == null || firstBlockStart.Value > region.Range.EndInclusive
            || region.FirstBlock.IsEmpty || region.FirstBlock.Start != firstBlockStart.Value
            || region.FirstBlock.EndExclusive > region.Range.EndExclusive
            || diff.CountDifferenceBytes(region.FirstBlock) != region.FirstBlock.Length
            || region.DifferenceByteCount != semanticDifferenceByteCount
            || region.BlockCount != semanticBlockCount
            || differenceByteCount != semanticDifferenceByteCount)
        {
            error = "Die Unterschiedsregion ist nicht mehr konsistent mit dem aktuellen Vergleich.";
            return false;
        }

        // The span runs from the first segment's start to the last segment's end; the ordering
        // check above makes these the lowest and highest offsets.
        ByteRange transferRange = ByteRange.FromInclusive(blocks[0].Start, blocks[^1].EndInclusive);
        if (transferRange.EndExclusive > source.Length)
        {
            error = "Die Quelldatei enthält nicht alle unterschiedlichen Bytes dieser Region.";
            return false;
        }
        if (transferRange.EndExclusive > target.Length)
        {
            error = "Die gesamte Unterschiedsregion passt nicht 1:1 in die Zieldatei. Die Dateigröße wird nicht automatisch verändert.";
            return false;
        }

        // The counts come from the snapshot; the consistency check has already made the region's
        // stored values equal to them.
        plan = new DifferenceRegionTransferPlan(
            region.Range,
            transferRange,
            blocks,
            semanticDifferenceByteCount,
            semanticBlockCount,
            source.Version,
            target.Version);
        error = string.Empty;
        return true;
    }

    /// <summary>
    /// Plans several list regions at once and returns one combined plan. Duplicates are dropped and
    /// the rest are sorted by start, so an overlap can be found by comparing each region with the
    /// previous end only. Regions without any difference are skipped, and any other failure from
    /// TryCreateRegionPlan aborts the whole batch with that planner's error.
    /// </summary>
    public static bool TryCreateRegionBatchPlan(
        DiffSnapshot? diff,
        BinaryDocument? source,
        BinaryDocument? target,
        IReadOnlyCollection<ByteRange> regions,
        out DifferenceRegionBatchTransferPlan plan,
        out string error)
    {
        plan = default;
        if (diff == null || source == null || target == null)
        {
            error = "Zuerst beide Dateien vollständig vergleichen.";
            return false;
        }
        if (target.IsReadOnly)
        {
            error = "Die ausgewählte Zieldatei ist schreibgeschützt.";
            return false;
        }
        if (regions == null || regions.Count == 0)
        {
            error = "Keine Unterschiedsregionen ausgewählt.";
            return false;
        }

        // Versions are captured before the regions are planned and compared again after the loop,
        // so all region plans describe one document state.
        long sourceVersion = source.Version;
        long targetVersion = target.Version;
        // Distinct removes identical ranges, which would otherwise fail the overlap check.
        // Example: two selections of 0x10–0x1F collapse into one.
        ByteRange[] orderedRegions = regions.Distinct()
            .OrderBy(region => region.Start)
            .ToArray();
        var regionPlans = new List<DifferenceRegionTransferPlan>(orderedRegions.Length);
        long totalDifferenceByteCount = 0;
        long totalBlockCount = 0;
        long previousEnd = -1;

        foreach (ByteRange region in orderedRegions)
        {
            if (region.IsEmpty || region.Start < 0 || region.EndExclusive > diff.Length)
            {
                error = "Die ausgewählte Unterschiedsregion gehört nicht mehr zum aktuellen Vergleich.";
                return false;
            }
            // After sorting, a start before the previous EndExclusive means two regions share
            // bytes; regions that only touch pass.
            if (region.Start < previousEnd)
            {
                error = "Die ausgewählten Listenregionen überlappen. Bitte den Vergleich aktualisieren.";
                return false;
            }
            previousEnd = region.EndExclusive;

            // This repeats the single planner's emptiness test, so an already identical region is
            // skipped instead of failing the whole batch.
            long? firstBlockStart = diff.FindNext(region.Start - 1, false);
            if (firstBlockStart == null || firstBlockStart.Value > region.EndInclusive)
                continue;

            // error has been set by the region planner and is returned as it is.
            if (!TryCreateRegionPlan(diff, source, target, region, out DifferenceRegionTransferPlan regionPlan, out error))
                return false;
            regionPlans.Add(regionPlan);
            // The totals are sums over the region plans, and ExecuteRegionBatch recomputes and
            // checks them again.
            totalDifferenceByteCount = checked(totalDifferenceByteCount + regionPlan.DifferenceByteCount);
            totalBlockCount = checked(totalBlockCount + regionPlan.BlockCount);
        }

        if (source.Version != sourceVersion || target.Version != targetVersion)
        {
            error = "Eine Datei wurde zwischenzeitlich geändert. Bitte den Vergleich aktualisieren und erneut versuchen.";
            return false;
        }
        // Every region may have been skipped as identical, which leaves nothing to transfer.
        if (regionPlans.Count == 0)
        {
            error = "Die ausgewählten Einträge sind bereits identisch.";
            return false;
        }

        plan = new DifferenceRegionBatchTransferPlan(
            regionPlans.ToArray(),
            totalDifferenceByteCount,
            totalBlockCount,
            sourceVersion,
            targetVersion);
        error = string.Empty;
        return true;
    }

    /// <summary>
    /// Follows the same flow as the range-based batch, but each region carries its own segments and
    /// goes through the validating DifferenceRegion overload.
    /// </summary>
    public static bool TryCreateRegionBatchPlan(
        DiffSnapshot? diff,
        BinaryDocument? source,
        BinaryDocument? target,
        IReadOnlyCollection<DifferenceRegion> regions,
        out DifferenceRegionBatchTransferPlan plan,
        out string error)
    {
        plan = default;
        if (diff == null || source == null || target == null)
        {
            error = "Zuerst beide Dateien vollständig vergleichen.";
            return false;
        }
        if (target.IsReadOnly)
        {
            error = "Die ausgewählte Zieldatei ist schreibgeschützt.";
            return false;
        }
        if (regions == null || regions.Count == 0)
        {
            error = "Keine Unterschiedsregionen ausgewählt.";
            return false;
        }

        long sourceVersion = source.Version;
        long targetVersion = target.Version;
        // Regions are deduplicated by Range alone. When entries share a range, GroupBy keeps them
        // in their original order and First takes the earliest, whatever its other fields hold.
        DifferenceRegion[] orderedRegions = regions
            .GroupBy(region => region.Range)
            .Select(group => group.First())
            .OrderBy(region => region.Range.Start)
            .ToArray();
        var regionPlans = new List<DifferenceRegionTransferPlan>(orderedRegions.Length);
        long totalDifferenceByteCount = 0;
        long totalBlockCount = 0;
        long previousEnd = -1;

        foreach (DifferenceRegion region in orderedRegions)
        {
            if (region.Range.IsEmpty || region.Range.Start < 0 || region.Range.EndExclusive > diff.Length)
            {
                error = "Die ausgewählte Unterschiedsregion gehört nicht mehr zum aktuellen Vergleich.";
                return false;
            }
            if (region.Range.Start < previousEnd)
            {
                error = "Die ausgewählten Listenregionen überlappen. Bitte den Vergleich aktualisieren.";
                return false;
            }
            previousEnd = region.Range.EndExclusive;

            // Here HasDifferenceInRange decides which regions to skip, where the range-based batch
            // uses FindNext.
            if (!diff.HasDifferenceInRange(region.Range))
                continue;

            if (!TryCreateRegionPlan(diff, source, target, region, out DifferenceRegionTransferPlan regionPlan, out error))
                return false;
            regionPlans.Add(regionPlan);
            totalDifferenceByteCount = checked(totalDifferenceByteCount + regionPlan.DifferenceByteCount);
            totalBlockCount = checked(totalBlockCount + regionPlan.BlockCount);
        }

        if (source.Version != sourceVersion || target.Version != targetVersion)
        {
            error = "Eine Datei wurde zwischenzeitlich geändert. Bitte den Vergleich aktualisieren und erneut versuchen.";
            return false;
        }
        if (regionPlans.Count == 0)
        {
            error = "Die ausgewählten Einträge sind bereits identisch.";
            return false;
        }

        plan = new DifferenceRegionBatchTransferPlan(
            regionPlans.ToArray(),
            totalDifferenceByteCount,
            totalBlockCount,
            sourceVersion,
            targetVersion);
        error = string.Empty;
        return true;
    }

    /// <summary>
    /// Finds the whole difference block that contains currentOffset and requires it to lie entirely
    /// inside the source. A negative offset skips the lookup and is treated like a position outside
    /// any block. Example: cursor 0x105 in block 0x100–0x10F fails with a 0x108-byte source,
    /// because EndExclusive 0x110 exceeds the length. The target is not checked here.
    /// </summary>
    public static bool TryGetCompleteBlock(DiffSnapshot? diff, BinaryDocument? source, long currentOffset, out ByteRange block, out string error)
    {
        block = default;
        if (diff == null || source == null)
        {
            error = "Zuerst beide Dateien vollständig vergleichen.";
            return false;
        }
        ByteRange? current = currentOffset >= 0 ? diff.GetBlockAt(currentOffset) : null;
        if (current == null)
        {
            error = "Den Cursor zuerst auf einen markierten Unterschiedsblock setzen.";
            return false;
        }
        if (current.Value.EndExclusive > source.Length)
        {
            error = "Die Quelldatei enthält nicht den vollständigen Unterschiedsblock. Bitte von der längeren Datei aus kopieren.";
            return false;
        }
        block = current.Value;
        error = string.Empty;
        return true;
    }

    /// <summary>
    /// Takes the bytes of range from source, together with its display name, for later Paste,
    /// Insert or AnalyzeAgainstTarget. A range that is empty, negative or past the source's end
    /// throws ArgumentOutOfRangeException.
    /// </summary>
    public static ExactTransferPayload Capture(BinaryDocument source, ByteRange range)
    {
        ArgumentNullException.ThrowIfNull(source);
        if (range.Start < 0 || range.Length <= 0 || range.EndExclusive > source.Length)
            throw new ArgumentOutOfRangeException(nameof(range));
        return new ExactTransferPayload(range, source.ReadRange(range), source.DisplayName);
    }

    /// <summary>
    /// Compares the copied bytes against the target at identical offsets.
    /// </summary>
    public static TransferDifferenceSummary AnalyzeAgainstTarget(ExactTransferPayload payload, BinaryDocument target)
    {
        ArgumentNullException.ThrowIfNull(payload);
        ArgumentNullException.ThrowIfNull(target);

        // The byte count must equal the range length so that each index maps to offset Range.Start
        // + index.
        if (payload.Range.Start < 0 || payload.Range.IsEmpty || payload.Bytes.Length != payload.Range.Length)
            throw new InvalidOperationException("Der kopierte Bereich ist unvollständig oder ungültig.");

        long differenceByteCount = 0;
        long differenceBlockCount = 0;
        bool previousDifferent = false;
        for (int index = 0; index < payload.Bytes.Length; index++)
        {
            long offset = checked(payload.Range.Start + index);
            // Bytes past the target's end count as different. Example: payload 0x10–0x17 against a
            // 0x14-byte target reports 0x14–0x17 as four differing bytes in one run.
            bool different = offset >= target.Length || target.GetByte(offset) != payload.Bytes[index];
            if (different)
            {
                // Counts differing bytes and the runs they form. Example: differences at 0,1 and 5
                // give 3 bytes in 2 blocks.
                differenceByteCount++;
                if (!previousDifferent)
                    differenceBlockCount++;
            }
            // An equal byte clears this flag, so the next differing byte opens a new run.
            previousDifferent = different;
        }
        return new TransferDifferenceSummary(differenceByteCount, differenceBlockCount);
    }

    /// <summary>
    /// Chooses what to copy in this order: a selection of more than one byte, then the whole
    /// difference block under the cursor, then a one-byte selection. With none of these it fails.
    /// Example: a one-byte selection while the cursor sits on a difference yields the full block,
    /// not the single byte.
    /// </summary>
    public static bool TryResolveCopyRange(DiffSnapshot? diff, BinaryDocument source, long currentOffset,
        ByteRange? selection, out ByteRange range, out bool isDifferenceBlock, out string error)
    {
        ArgumentNullException.ThrowIfNull(source);
        if (selection is ByteRange selected && selected.Length > 1)
        {
            if (selected.Start < 0 || selected.EndExclusive > source.Length)
            {
                range = default; isDifferenceBlock = false;
                error = "Der ausgewählte Bereich liegt außerhalb der Quelldatei.";
                return false;
            }
            range = selected; isDifferenceBlock = false; error = string.Empty; return true;
        }
        // diff may be null; the null-conditional then yields null, and the code falls through to
        // the selection.
        if (diff?.IsDifferent(currentOffset) == true)
        {
            // isDifferenceBlock is set before the lookup, so it stays true even when
            // TryGetCompleteBlock returns false.
            isDifferenceBlock = true;
            return TryGetCompleteBlock(diff, source, currentOffset, out range, out error);
        }
        // Only selections of length one or less reach this point, and the IsEmpty check rejects a
        // zero-length one.
        if (selection is ByteRange fallback)
        {
            if (fallback.Start < 0 || fallback.IsEmpty || fallback.EndExclusive > source.Length)
            {
                range = default; isDifferenceBlock = false;
                error = "Der ausgewählte Bereich liegt außerhalb der Quelldatei.";
                return false;
            }
            range = fallback; isDifferenceBlock = false; error = string.Empty; return true;
        }
        range = default; isDifferenceBlock = false;
        error = "In einen markierten Unterschiedsblock klicken oder zuerst einen Bereich markieren.";
        return false;
    }

    /// <summary>
    /// Overwrites the target at the payload's own offsets. The whole range must already exist in
    /// the target, so its length stays the same. The description passed to Replace gives the range
    /// in hex and the source's name.
    /// </summary>
    public static void Paste(BinaryDocument target, ExactTransferPayload payload)
    {
        ArgumentNullException.ThrowIfNull(target);
        ArgumentNullException.ThrowIfNull(payload);
        if (target.IsReadOnly) throw new InvalidOperationException("Die Zieldatei ist schreibgeschützt.");
        if (payload.Bytes.Length != payload.Range.Length)
            throw new InvalidOperationException("Der kopierte Bereich ist unvollständig.");
        if (payload.Range.Start < 0 || payload.Range.EndExclusive > target.Length)
            throw new InvalidOperationException("Der kopierte Bereich passt nicht vollständig am identischen Offset in die Zieldatei.");
        target.Replace(payload.Range.Start, payload.Bytes, $"Kopierter Bereich 0x{payload.Range.Start:X}–0x{payload.Range.EndInclusive:X} 1:1 aus {payload.SourceName}");
    }

    /// <summary>
    /// Inserts the copied bytes into the target at the start offset of the copied range.
    /// </summary>
    public static void Insert(BinaryDocument target, ExactTransferPayload payload)
    {
        ArgumentNullException.ThrowIfNull(target);
        ArgumentNullException.ThrowIfNull(payload);
        if (target.IsReadOnly) throw new InvalidOperationException("Die Zieldatei ist schreibgeschützt.");
        if (payload.Bytes.Length != payload.Range.Length)
            throw new InvalidOperationException("Der kopierte Bereich ist unvollständig.");
        // Start may equal the target length, which places the bytes directly after the last byte;
        // only a start beyond the end fails.
        if (payload.Range.Start < 0 || payload.Range.Start > target.Length)
            throw new InvalidOperationException("Der Startoffset des kopierten Bereichs liegt hinter dem Ende der Zieldatei.");
        target.Insert(payload.Range.Start, payload.Bytes, $"Kopierter Bereich 0x{payload.Range.Start:X}–0x{payload.Range.EndInclusive:X} aus {payload.SourceName} eingefügt");
    }

    /// <summary>
    /// Carries out a plan from TryCreatePlan. The version comparison rejects the plan if either
    /// document changed after planning. The read-only and length checks are repeated, and the
    /// source bytes are read only now, just before Replace.
    /// </summary>
    public static void Execute(BinaryDocument source, BinaryDocument target, DifferenceBlockTransferPlan plan)
    {
        ArgumentNullException.ThrowIfNull(source);
        ArgumentNullException.ThrowIfNull(target);
        if (source.Version != plan.SourceVersion || target.Version != plan.TargetVersion)
            throw new InvalidOperationException("Eine Datei wurde zwischenzeitlich geändert. Bitte den Vergleich aktualisieren und erneut versuchen.");
        if (target.IsReadOnly) throw new InvalidOperationException("Die Zieldatei ist schreibgeschützt.");
        if (plan.Range.EndExclusive > source.Length || plan.Range.EndExclusive > target.Length)
            throw new InvalidOperationException("Der Unterschied kann nicht vollständig am identischen Offset überschrieben werden.");
        byte[] bytes = source.ReadRange(plan.Range);
        target.Replace(plan.Range.Start, bytes, $"Ganzer Unterschied 0x{plan.Range.Start:X}–0x{plan.Range.EndInclusive:X} 1:1 aus {source.DisplayName}");
    }

    /// <summary>
    /// Applies a selected difference region as one replacement call. Each difference block is
    /// copied separately, so gaps between the blocks are left untouched.
    /// </summary>
    public static void ExecuteRegion(BinaryDocument source, BinaryDocument target,
        DifferenceRegionTransferPlan plan)
    {
        ArgumentNullException.ThrowIfNull(source);
        ArgumentNullException.ThrowIfNull(target);
        if (plan.DifferenceBlocks == null || plan.DifferenceBlocks.Length == 0)
            throw new InvalidOperationException("Der Regionsplan enthält keine Unterschiedsblöcke.");
        // This first version check guards the validation and the source reads that follow.
        if (source.Version != plan.SourceVersion || target.Version != plan.TargetVersion)
            throw new InvalidOperationException("Eine Datei wurde zwischenzeitlich geändert. Bitte den Vergleich aktualisieren und erneut versuchen.");
        if (target.IsReadOnly) throw new InvalidOperationException("Die Zieldatei ist schreibgeschützt.");
        if (plan.TransferRange.EndExclusive > source.Length || plan.TransferRange.EndExclusive > target.Length)
            throw new InvalidOperationException("Die Unterschiedsregion kann nicht vollständig am identischen Offset überschrieben werden.");

        var replacements = new List<BinaryReplacement>(plan.DifferenceBlocks.Length);
        long previousEnd = -1;
        // Each block must lie inside the transfer range and start no earlier than the previous
        // block ended, so the replacements reach ReplaceMany ascending and disjoint.
        foreach (ByteRange block in plan.DifferenceBlocks)
        {
            if (block.Start < plan.TransferRange.Start || block.EndExclusive > plan.TransferRange.EndExclusive
                || block.Start < previousEnd)
            {
                throw new InvalidOperationException("Der Regionsplan enthält einen ungültigen Unterschiedsblock.");
            }
            replacements.Add(new BinaryReplacement(block, source.ReadRange(block)));
            previousEnd = block.EndExclusive;
        }

        // Versions are checked again after all source reads, immediately before the single
        // ReplaceMany call.
        if (source.Version != plan.SourceVersion || target.Version != plan.TargetVersion)
            throw new InvalidOperationException("Eine Datei wurde zwischenzeitlich geändert. Bitte den Vergleich aktualisieren und erneut versuchen.");
        target.ReplaceMany(replacements,
            $"Unterschiedsregion 0x{plan.Region.Start:X}–0x{plan.Region.EndInclusive:X} mit {plan.BlockCount:N0} Blöcken 1:1 aus {source.DisplayName}");
    }

    /// <summary>
    /// Applies a disjoint multi-selection as one replacement call. Every difference block
    /// is copied separately.
    /// </summary>
    public static void ExecuteRegionBatch(BinaryDocument source, BinaryDocument target,
        DifferenceRegionBatchTransferPlan plan)
    {
        ArgumentNullException.ThrowIfNull(source);
        ArgumentNullException.ThrowIfNull(target);
        if (plan.RegionPlans == null || plan.RegionPlans.Length == 0)
            throw new InvalidOperationException("Der Mehrfachplan enthält keine Unterschiedsregionen.");
        if (source.Version != plan.SourceVersion || target.Version != plan.TargetVersion)
            throw new InvalidOperationException("Eine Datei wurde zwischenzeitlich geändert. Bitte den Vergleich aktualisieren und erneut versuchen.");
        if (target.IsReadOnly) throw new InvalidOperationException("Die Zieldatei ist schreibgeschützt.");

        // Plans are sorted by transfer start, so each overlap check only needs the previous end.
        DifferenceRegionTransferPlan[] orderedPlans = plan.RegionPlans
            .OrderBy(regionPlan => regionPlan.TransferRange.Start)
            .ToArray();
        var replacements = new List<BinaryReplacement>();
        long previousTransferEnd = -1;
        // previousBlockEnd carries over between region plans, so blocks must ascend across the
        // whole batch and not only within one region.
        long previousBlockEnd = -1;
        long differenceByteCount = 0;
        long blockCount = 0;
        foreach (DifferenceRegionTransferPlan regionPlan in orderedPlans)
        {
            if (regionPlan.DifferenceBlocks == null || regionPlan.DifferenceBlocks.Length == 0)
                throw new InvalidOperationException("Der Regionsplan enthält keine Unterschiedsblöcke.");
            // Each region plan must carry the batch's versions; a region plan made for another
            // state is refused even if the documents now match the batch.
            if (regionPlan.SourceVersion != plan.SourceVersion || regionPlan.TargetVersion != plan.TargetVersion)
                throw new InvalidOperationException("Der Mehrfachplan enthält einen veralteten Regionsplan.");
            if (regionPlan.TransferRange.Start < previousTransferEnd)
                throw new InvalidOperationException("Der Mehrfachplan enthält überlappende Transferbereiche.");
            if (regionPlan.TransferRange.EndExclusive > source.Length || regionPlan.TransferRange.EndExclusive > target.Length)
            {
                throw new InvalidOperationException("Die Unterschiedsregion kann nicht vollständig am identischen Offset überschrieben werden.");
            }
            foreach (ByteRange block in regionPlan.DifferenceBlocks)
            {
                if (block.Start < regionPlan.TransferRange.Start || block.EndExclusive > regionPlan.TransferRange.EndExclusive
                    || block.Start < previousBlockEnd)
                {
                    throw new InvalidOperationException("Der Regionsplan enthält einen ungültigen Unterschiedsblock.");
                }
                replacements.Add(new BinaryReplacement(block, source.ReadRange(block)));
                previousBlockEnd = block.EndExclusive;
            }
            previousTransferEnd = regionPlan.TransferRange.EndExclusive;
            differenceByteCount = checked(differenceByteCount + regionPlan.DifferenceByteCount);
            blockCount = checked(blockCount + regionPlan.BlockCount);
        }
        // The recomputed sums must equal the batch's stored totals, or the batch is rejected.
        // Example: region plans with 6 and 4 bytes require a batch total of 10.
        if (differenceByteCount != plan.DifferenceByteCount || blockCount != plan.DifferenceBlockCount)
            throw new InvalidOperationException("Der Mehrfachplan enthält widersprüchliche Summen.");

        // Versions are checked once more after all source reads, right before the single
        // ReplaceMany call.
        if (source.Version != plan.SourceVersion || target.Version != plan.TargetVersion)
            throw new InvalidOperationException("Eine Datei wurde zwischenzeitlich geändert. Bitte den Vergleich aktualisieren und erneut versuchen.");
        target.ReplaceMany(replacements,
            $"Mehrfachauswahl {plan.RegionCount} Regionen, {plan.BlockCount} Blöcke 1:1 aus {source.DisplayName}");
    }
}
