/*
 * Holds the settings and result shapes for analysing a raw binary file: options with checked
 * limits, a comparison of the file's two halves, runs of one repeated byte, entropy samples and
 * candidate boundary offsets, plus enums that classify halves, padding location and confidence.
 */
using System.Security.Cryptography;
using System.Text.Json.Serialization;

namespace FlashEditor.Core;

public sealed record RawAnalysisOptions
{
    public static RawAnalysisOptions Default { get; } = new();

    public int EntropySampleLength { get; init; } = 65_536;
    public int MinimumPaddingRunLength { get; init; } = 4096;
    public int MaximumPaddingSpans { get; init; } = 512;

    /// <summary>
    /// Checks the three limits in order and throws ArgumentOutOfRangeException naming the first
    /// property out of range, so an EntropySampleLength of 128 fails because the minimum is 256.
    /// </summary>
    internal void Validate()
    {
        if (EntropySampleLength is < 256 or > 4 * 1024 * 1024) throw new ArgumentOutOfRangeException(nameof(EntropySampleLength));
        if (MinimumPaddingRunLength is < 16 or > 16 * 1024 * 1024) throw new ArgumentOutOfRangeException(nameof(MinimumPaddingRunLength));
        if (MaximumPaddingSpans is < 1 or > 10_000) throw new ArgumentOutOfRangeException(nameof(MaximumPaddingSpans));
    }
}

public sealed record RawHalfComparison(
    long HalfLength,
    string FirstHalfSha256,
    string SecondHalfSha256,
    long DifferenceCount,
    double IdenticalRatio,
    RawHalfPattern Pattern);

public sealed record RawPaddingSpan(
    long Offset,
    long Length,
    byte Value,
    RawPaddingLocation Location)
{
    /// <summary>
    /// Formats as two uppercase hex digits, so a Value of 10 gives "0A".
    /// </summary>
    public string ValueHex => Value.ToString("X2");
}

public sealed record RawEntropySample(
    long Offset,
    int Length,
    double ShannonEntropyBitsPerByte,
    double ZeroRatio,
    double FilledRatio);

public sealed record RawBoundaryCandidate(
    long Offset,
    bool IsPowerOfTwo,
    bool IsMidpoint,
    bool DividesFileEvenly,
    string Evidence);

public enum RawHalfPattern
{
    Different,
    MostlyIdentical,
    ExactDuplicate,
}

public enum RawPaddingLocation
{
    Leading,
    Interior,
    Trailing,
}

public enum RawAnalysisConfidence
{
    Low,
    Medium,
    High,
}
