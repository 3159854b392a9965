/*
 * Turns a typed size such as "64 KiB", "0x1_000" or "2MiB" into a byte count, reporting failure
 * through SizeExpressionError instead of throwing. Separators are stripped first, then at most one
 * unit suffix is removed. The rest is read as decimal or 0x-prefixed hex, multiplied by the unit
 * and range-checked.
 */
using System.Globalization;

namespace FlashEditor.Core;

/// <summary>
/// Parserul restrictiv pentru câmpul „Forțează la”. Acceptă
/// cifre zecimale, cifre hexadecimale cu prefix 0x și sufixe de unitate
/// B/KiB/MiB. Separatorii utilitari sunt spațiile și underscore, inclusiv între
/// 0 și x în expresii precum 0 x 48.
/// </summary>
public static class SizeExpressionParser
{
    public const long MinimumSizeBytes = 1;
    /// <summary>
    /// The upper bound is 512 MiB, that is 536,870,912 bytes, which keeps every accepted value well
    /// inside long.
    /// </summary>
    public const long MaximumSizeBytes = 512L * 1024 * 1024;

    public static bool TryParse(string? expression, out long bytes,
        out SizeExpressionError error)
    {
        bytes = 0;
        error = SizeExpressionError.None;
        if (string.IsNullOrWhiteSpace(expression))
        {
            error = SizeExpressionError.Empty;
            return false;
        }
        var clean = new System.Text.StringBuilder(expression.Length);
        foreach (char symbol in expression)
            if (!char.IsWhiteSpace(symbol) && symbol != '_')
                clean.Append(symbol);
        string normalized = clean.ToString();
        // Reached by input made only of underscores and whitespace, such as "_ _", which passes
        // the whitespace check above.
        if (normalized.Length == 0)
        {
            error = SizeExpressionError.Empty;
            return false;
        }

        ulong multiplier = 1;
        // KiB and MiB are tested before plain B because both also end with B.
        if (normalized.EndsWith("MiB", StringComparison.OrdinalIgnoreCase))
        {
            multiplier = 1024UL * 1024;
            normalized = normalized[..^3];
        }
        else if (normalized.EndsWith("KiB", StringComparison.OrdinalIgnoreCase))
        {
            multiplier = 1024;
            normalized = normalized[..^3];
        }
        else if (normalized.EndsWith("B", StringComparison.OrdinalIgnoreCase)
            && !normalized.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
        {
            // After 0x a trailing B is a hex digit, not the unit, so "0xAB" parses as 0xAB.
            normalized = normalized[..^1];
        }
        // Catches a bare unit such as "KiB" or "B".
        if (normalized.Length == 0)
        {
            error = SizeExpressionError.InvalidFormat;
            return false;
        }

        bool hexadecimal = normalized.StartsWith("0x", StringComparison.OrdinalIgnoreCase);
        string digits = hexadecimal ? normalized[2..] : normalized;
        if (digits.Length == 0)
        {
            error = SizeExpressionError.InvalidFormat;
            return false;
        }
        // NumberStyles.None accepts only decimal digits, so signs, decimal points and thousands
        // separators fail. AllowHexSpecifier reads the digits after the prefix.
        var styles = hexadecimal ? NumberStyles.AllowHexSpecifier : NumberStyles.None;
        if (!ulong.TryParse(digits, styles, CultureInfo.InvariantCulture, out ulong value))
        {
            error = SizeExpressionError.InvalidFormat;
            return false;
        }

        ulong result;
        // For example, "4 MiB" gives 4 × 1048576 = 4194304. A product past ulong.MaxValue is
        // reported as Overflow instead of wrapping.
        try { result = checked(value * multiplier); }
        catch (OverflowException)
        {
            error = SizeExpressionError.Overflow;
            return false;
        }
        // Zero, as in "0x0", also fails here as OutOfRange.
        if (result < MinimumSizeBytes || result > MaximumSizeBytes)
        {
            error = SizeExpressionError.OutOfRange;
            return false;
        }
        bytes = (long)result;
        return true;
    }
}

public enum SizeExpressionError
{
    None,
    Empty,
    InvalidFormat,
    Overflow,
    OutOfRange,
}
