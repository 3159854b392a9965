/*
 * Computes the standard reflected CRC-32 incrementally. Append can be called repeatedly over
 * chunks, and Value returns the checksum of every byte appended so far.
 */
namespace FlashEditor.Core;

internal sealed class Crc32Accumulator
{
    private static readonly uint[] Table = BuildTable();
    private uint _state = 0xFFFFFFFFu;

    internal uint Value => ~_state;

    internal void Append(ReadOnlySpan<byte> data)
    {
        foreach (byte value in data)
        {
            // Each byte indexes the table by the low eight bits of the state XOR the byte, and the
            // shifted state is folded in, as the reflected form requires.
            _state = Table[(_state ^ value) & 0xFF] ^ (_state >> 8);
        }
    }

    private static uint[] BuildTable()
    {
        var table = new uint[256];
        for (uint i = 0; i < table.Length; i++)
        {
            uint value = i;
            for (int bit = 0; bit < 8; bit++)
            {
                value = (value & 1u) != 0 ? 0xEDB88320u ^ (value >> 1) : value >> 1;
            }
            table[i] = value;
        }

        return table;
    }
}
