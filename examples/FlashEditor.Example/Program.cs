/*
 * Command-line example: reads two files into documents (left read-only, right writable) and
 * compares them byte by byte at equal offsets. It prints the difference regions, grouped with span
 * and gap limits of 16 and the results of two classifiers. It then moves, in one batch, every
 * region that lies inside both files from left into right, compares again and, given a third
 * argument, saves the right document there. Exit code 1 means too few arguments, an unreadable
 * file or a plan that could not be made; 0 means success.
 */
using FlashEditor.Core;

// Compares LEFT with RIGHT, lists the difference regions and moves them from LEFT into RIGHT at
// identical offsets; with OUTPUT the changed right document is written there.
if (args.Length < 2)
{
    // With fewer than two paths the usage line goes to standard error and the program stops with
    // code 1.
    Console.Error.WriteLine("Aufruf: FlashEditor.Example LINKS RECHTS [AUSGABE]");
    return 1;
}

BinaryDocument left, right;
// Only I/O and access errors become exit code 1; any other exception ends the program unhandled.
try
{
    left = new BinaryDocument(File.ReadAllBytes(args[0]), args[0], isReadOnly: true);
    right = new BinaryDocument(File.ReadAllBytes(args[1]), args[1], isReadOnly: false);
}
catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
{
    Console.Error.WriteLine($"Die Datei kann nicht gelesen werden: {ex.Message}");
    return 1;
}

// The comparison and both classifiers work on these same captured arrays, so the regions and their
// classification describe the same bytes.
byte[] leftData = left.CaptureBuffer().Data, rightData = right.CaptureBuffer().Data;
var diff = BinaryComparer.Compare(leftData, rightData);
var regions = diff.GetRegions(
    DifferenceRegionGroupingPolicy.GetMaximumRegionSpan(16),
    DifferenceRegionGroupingPolicy.GetMaximumEqualGap(16),
    10_000,
    DifferencePatternClassifier.Classify(leftData, rightData, diff),
    FillDifferenceClassifier.Classify(leftData, rightData, diff));
Console.WriteLine($"{diff.DifferenceByteCount} unterschiedliche Bytes in {diff.BlockCount} Blöcken, {regions.Count} Regionen:");
foreach (var region in regions)
    Console.WriteLine($"  0x{region.Range.Start:X8}–0x{region.Range.EndInclusive:X8}  {region.Kind,-15} {region.DifferenceByteCount} Bytes");

// The file size is never changed, so only regions inside both files are moved.
long commonLength = Math.Min(left.Length, right.Length);
// BinaryComparer marks every offset past the shorter file as different, so regions can lie in the
// tail. Example: left 1000 bytes, right 1200 bytes; a region at 0x3E0 of 16 bytes ends at 1008 and
// is left out.
var movable = regions.Where(region => region.Range.EndExclusive <= commonLength).ToArray();
if (movable.Length > 0)
{
    // ExecuteRegionBatch is reached only after a plan was created, so a failed plan leaves both
    // documents as they were in this program.
    if (!DifferenceBlockTransferService.TryCreateRegionBatchPlan(diff, left, right, movable, out var plan, out string error))
    {
        Console.Error.WriteLine(error);
        return 1;
    }
    DifferenceBlockTransferService.ExecuteRegionBatch(left, right, plan);
    Console.WriteLine($"{plan.RegionCount} Regionen mit {plan.DifferenceByteCount} Bytes von links nach rechts übertragen.");
}

// The data is captured again after the transfer; the first count covers only offsets present in
// both files, while the total still includes the unmatched tail of the longer file.
var after = BinaryComparer.Compare(left.CaptureBuffer().Data, right.CaptureBuffer().Data);
Console.WriteLine($"Verbleibende Unterschiede im gemeinsamen Bereich: {after.CountDifferenceBytes(new ByteRange(0, commonLength))} Bytes (insgesamt {after.DifferenceByteCount}).");
if (args.Length > 2)
{
    // The bytes are written first, and the document is marked as saved under that path only if the
    // write did not throw.
    File.WriteAllBytes(args[2], right.GetDataCopy());
    right.MarkSaved(args[2]);
    Console.WriteLine($"Rechte Datei gespeichert: {args[2]}");
}
return 0;
