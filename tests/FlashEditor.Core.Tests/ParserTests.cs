/*
 * Checks the two text parsers of the core library through their Try methods: byte search patterns
 * built from hex or ASCII text, and size expressions with units. Each failure case asserts the
 * named error, and for sizes it also asserts that the out value stays zero.
 */
using FlashEditor.Core;

namespace FlashEditor.Core.Tests;

public class ParserTests
{
    [Fact]
    public void HexPatternsAcceptSeparatorsPrefixesAndWildcards()
    {
        // Spaces, commas, dashes and colons separate bytes, 0x prefixes are dropped, and ToString
        // prints upper-case hex, so this input yields four bytes with one wildcard.
        Assert.True(ByteSearchPattern.TryParseHex(" 0x41, 42-?? :0a ", out var pattern, out var error));
        Assert.Equal(BytePatternParseError.None, error);
        Assert.Equal("41 42 ?? 0A", pattern!.ToString());
        Assert.True(pattern.HasWildcards);
        // The indexer gives null at a wildcard position and the byte value elsewhere.
        Assert.Null(pattern[2]);
        Assert.Equal((byte)0x0A, pattern[3]);
    }

    [Theory]
    [InlineData("", BytePatternParseError.Empty)]
    [InlineData(" , 0x ", BytePatternParseError.Empty)]
    [InlineData("414", BytePatternParseError.OddNibbleCount)]
    [InlineData("4?", BytePatternParseError.PartialWildcard)]
    [InlineData("4G", BytePatternParseError.InvalidHexCharacter)]
    public void HexPatternErrorsAreNamed(string text, BytePatternParseError expected)
    {
        Assert.False(ByteSearchPattern.TryParseHex(text, out var pattern, out var error));
        Assert.Null(pattern);
        Assert.Equal(expected, error);
    }

    [Fact]
    public void AsciiPatternsTakeQuestionMarksLiterallyAndRefuseOtherCharacters()
    {
        // In ASCII mode a question mark becomes the literal byte 0x3F, so no wildcard is made.
        Assert.True(ByteSearchPattern.TryParseAscii("A?", out var pattern, out _));
        Assert.Equal("41 3F", pattern!.ToString());
        Assert.False(pattern.HasWildcards);
        Assert.False(ByteSearchPattern.TryParseAscii("Ä", out _, out var error));
        Assert.Equal(BytePatternParseError.NonAsciiCharacter, error);
        Assert.False(ByteSearchPattern.TryParseAscii(null, out _, out error));
        Assert.Equal(BytePatternParseError.Empty, error);
    }

    [Theory]
    [InlineData("4096", 4096)]
    [InlineData("1_000 B", 1000)]
    [InlineData("0 x 48", 0x48)]
    [InlineData("0xAB", 0xAB)]
    [InlineData("0x10KiB", 16384)]
    [InlineData("2 mib", 2 * 1024 * 1024)]
    public void SizeExpressionsParseEachUnit(string text, long expected)
    {
        Assert.True(SizeExpressionParser.TryParse(text, out long bytes, out var error));
        Assert.Equal(SizeExpressionError.None, error);
        Assert.Equal(expected, bytes);
    }

    [Theory]
    [InlineData("  ", SizeExpressionError.Empty)]
    [InlineData("KiB", SizeExpressionError.InvalidFormat)]
    [InlineData("0x", SizeExpressionError.InvalidFormat)]
    [InlineData("-5", SizeExpressionError.InvalidFormat)]
    [InlineData("18446744073709551615KiB", SizeExpressionError.Overflow)]
    [InlineData("0", SizeExpressionError.OutOfRange)]
    [InlineData("513MiB", SizeExpressionError.OutOfRange)]
    public void SizeExpressionErrorsAreNamed(string text, SizeExpressionError expected)
    {
        Assert.False(SizeExpressionParser.TryParse(text, out long bytes, out var error));
        Assert.Equal(0, bytes);
        Assert.Equal(expected, error);
    }
}
