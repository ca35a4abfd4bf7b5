/*
 * Builds a 256-entry lookup table once, when the type is first used, then Compute folds each byte
 * of the input through it with one lookup and shift per byte.
 */
namespace GBAForge.Core;

/// CRC-32 with the reflected polynomial 0xEDB88320, as used by zip and PNG.
public static class Crc32
{
    private static readonly uint[] Table = MakeTable();

    private static uint[] MakeTable()
    {
        var table = new uint[256];
        for (uint n = 0; n < 256; n++)
        {
            var c = n;
            for (var k = 0; k < 8; k++)
                c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1;
            table[n] = c;
        }
        return table;
    }

    public static uint Compute(ReadOnlySpan<byte> data)
    {
        // Starting from all ones and inverting at the end means an empty span yields 0.
        var crc = uint.MaxValue;
        foreach (var b in data)
            crc = Table[(crc ^ b) & 0xff] ^ (crc >> 8);
        return crc ^ uint.MaxValue;
    }
}
