/*
 * Keeps one yes/no flag per compared byte in a bitset, where offset n maps to bit n & 31 of word n
 * >> 5. The internal Mark sets the flags for a range and updates the running totals; the public
 * members only read them. Example: length 33 needs 2 words.
 */
using System.Numerics;

namespace FlashEditor.Core;

/// <summary>
/// Pattern classification for one comparison, stored as one bit per byte in packed 32-bit words.
/// </summary>
public sealed class DifferencePatternSnapshot
{
    private readonly uint[] _words;

    internal DifferencePatternSnapshot(long length)
    {
        Length = length;
        // The word count rounds up, so (33 + 31) / 32 = 2. checked throws if it does not fit in an
        // int.
        _words = new uint[checked((int)((length + 31) / 32))];
    }

    public long Length { get; }
    public long ClassifiedByteCount { get; private set; }
    public long ClassifiedBlockCount { get; private set; }

    /// <summary>
    /// Offsets outside 0..Length-1 return false.
    /// </summary>
    public bool IsLongOrRepeating(long offset) =>
        offset >= 0 && offset < Length
        && (_words[checked((int)(offset >> 5))] & (1u << (int)(offset & 31))) != 0;

    public long CountLongOrRepeating(ByteRange range)
    {
        if (range.IsEmpty || range.Start < 0 || range.EndExclusive > Length)
            return 0;

        long count = 0;
        int firstWord = checked((int)(range.Start >> 5));
        int lastWord = checked((int)(range.EndInclusive >> 5));
        for (int word = firstWord; word <= lastWord; word++)
        {
            long wordStart = (long)word << 5;
            // The mask keeps bits firstBit to bitsInWord-1 of this word. Example: range 40–44 in
            // word 1 (start 32) gives firstBit 8 and bitsInWord 13, so bits 8–12, five bytes.
            int firstBit = (int)Math.Max(0, range.Start - wordStart);
            int bitsInWord = (int)Math.Min(32, range.EndExclusive - wordStart);
            uint start = uint.MaxValue << firstBit;
            // C# masks a uint shift count to 5 bits, so 1u << 32 would give 1; a full word is
            // therefore handled as a separate case.
            uint mask = bitsInWord == 32
                ? uint.MaxValue
                : (1u << bitsInWord) - 1u;
            count += BitOperations.PopCount(_words[word] & start & mask);
        }
        return count;
    }

    internal void Mark(ByteRange range)
    {
        int firstWord = checked((int)(range.Start >> 5));
        int lastWord = checked((int)(range.EndInclusive >> 5));
        for (int word = firstWord; word <= lastWord; word++)
        {
            long wordStart = (long)word << 5;
            int firstBit = (int)Math.Max(0, range.Start - wordStart);
            int bitsInWord = (int)Math.Min(32, range.EndExclusive - wordStart);
            uint start = uint.MaxValue << firstBit;
            uint mask = bitsInWord == 32
                ? uint.MaxValue
                : (1u << bitsInWord) - 1u;
            _words[word] |= start & mask;
        }
        // The totals grow by the full range length and by one block on each call, whether or not
        // the bits were already set.
        ClassifiedByteCount += range.Length;
        ClassifiedBlockCount++;
    }
}
