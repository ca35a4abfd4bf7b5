/*
 * Builds the bytes of a param.sfo from an ordered list of key/value pairs. Values supplies the
 * fixed set of twelve pairs with the caller's title and title ID, and Build(title, titleId) feeds
 * it to the general Build. That method makes two passes: the first works out each entry's key
 * offset, type, used size, slot size and data offset, and the second writes the header, the index,
 * the key names and the values into one zero-filled buffer. List order sets both index order and
 * data order.
 */
using System.Buffers.Binary;
using System.Linq;
using System.Text;

namespace GBAForge.Core;

/// <summary>Serializes a param.sfo by hand: a 20-byte header, one 16-byte
/// index entry per key, then the keys and the values, each value starting on its own fixed
/// boundary.</summary>
public static class Sfo
{
    public const int TitleMaxBytes = 127;
    public const string License = "This application was created with the official non-official SDK called psl1ght, for more information visit http://www.psl1ght.com/ . This is in no way associated with Sony Computer Entertainment Inc., please do not contact them for help, they will not be able to provide it.";

    public static List<(string Key, object Value)> Values(string title, string titleId) => [
        ("APP_VER", "01.00"), ("ATTRIBUTE", 0), ("BOOTABLE", 1), ("CATEGORY", "HG"),
        ("LICENSE", License), ("PARENTAL_LEVEL", 0), ("PS3_SYSTEM_VER", "01.8000"),
        ("RESOLUTION", 0x3F),                 // every resolution bit set
        ("SOUND_FORMAT", 1),                  // stereo
        ("TITLE", title), ("TITLE_ID", titleId), ("VERSION", "01.00"),
    ];
    /// <summary>
    /// Rounds n up to a multiple of a using a bit mask, so a must be a power of two. For example,
    /// Align(13, 4) is (13 + 3) &amp; ~3 = 16.
    /// </summary>
    private static int Align(int n, int a) => (n + a - 1) & ~(a - 1);
    /// <summary>
    /// A slot of 128 for TITLE holds a title of up to 127 bytes plus its NUL.
    /// </summary>
    private static int Alignment(string key) => key switch
    {
        "TITLE" => TitleMaxBytes + 1,
        "LICENSE" => 512, "TITLE_ID" => 0x10,
        _ => 4, // APP_VER, CATEGORY, PS3_SYSTEM_VER, VERSION
    };

    public static byte[] Build(string title, string titleId) => Build(Values(title, titleId));

    public static byte[] Build(List<(string Key, object Value)> kvs)
    {
        // Index entries (20, count*16), then every key name NUL-terminated back to back, then the value block
        // (4-byte align), each value in a slot padded to its key's alignment. A string value's size counts its
        // terminating NUL.
        var entries = new List<(int KeyOff, byte Type, int Size, int Align, int Off)>();
        int alignedDataOff = 0, keyCursor = 0;
        foreach (var (key, value) in kvs)
        {
            byte type; int size, align;
            switch (value)
            {
                // An int is stored as a four-byte value in a four-byte slot.
                case int: type = 4; size = 4; align = 4; break;
                default:
                    type = 2;
                    size = Encoding.UTF8.GetByteCount((string)value!) + 1; // +1 terminating NUL
                    // The slot width is the used size rounded up to the key's boundary. For
                    // example, "HG" has size 3 and gets a 4-byte slot, while a 7-byte title has
                    // size 8 and gets a 128-byte slot.
                    align = Align(size, Alignment(key));
                    break;
            }
            entries.Add((keyCursor, type, size, align, alignedDataOff));
            // Key offsets count from the start of the key table, and each key is followed by one
            // NUL.
            keyCursor += key.Length + 1;
            alignedDataOff += align;
        }
        int indexEnd = 20 + 16 * kvs.Count;
        // With the twelve default keys, indexEnd is 20 + 192 = 212.
        int dataStart = Align(indexEnd + keyCursor, 4);
        var buf = new byte[dataStart + alignedDataOff];
        var span = buf.AsSpan();

        BinaryPrimitives.WriteUInt32LittleEndian(span[0..], 0x46535000);               // "\0PSF"
        BinaryPrimitives.WriteUInt32LittleEndian(span[4..], 0x0101);                   // little-endian 1.1
        BinaryPrimitives.WriteUInt32LittleEndian(span[8..], (uint)indexEnd);
        BinaryPrimitives.WriteUInt32LittleEndian(span[12..], (uint)dataStart);
        BinaryPrimitives.WriteUInt32LittleEndian(span[16..], (uint)kvs.Count);
        for (int i = 0; i < entries.Count; i++)
        {
            var (keyOff, type, size, align, dataOff) = entries[i];
            // Each entry holds the key offset, two type bytes, the used size, the slot size and
            // the value's offset from dataStart.
            var entry = span[(20 + 16 * i)..];
            BinaryPrimitives.WriteUInt16LittleEndian(entry[0..], (ushort)keyOff);
            entry[2] = 4;
            entry[3] = type;
            BinaryPrimitives.WriteUInt32LittleEndian(entry[4..], (uint)size);
            BinaryPrimitives.WriteUInt32LittleEndian(entry[8..], (uint)align);
            BinaryPrimitives.WriteUInt32LittleEndian(entry[12..], (uint)dataOff);
        }
        int p = indexEnd;
        foreach (var (key, _) in kvs)
        {
            // Only the name bytes are copied, so each NUL comes from the zero-filled buffer.
            Encoding.ASCII.GetBytes(key).CopyTo(buf, p);
            p += key.Length + 1;
        }
        for (int i = 0; i < kvs.Count; i++)
        {
            var value = kvs[i].Value;
            int dst = dataStart + entries[i].Off;
            switch (value)
            {
                case int n: BinaryPrimitives.WriteUInt32LittleEndian(span[dst..], unchecked((uint)n)); break;
                // The string's NUL and the padding up to the end of its slot are left as the
                // buffer's zeros.
                default: Encoding.UTF8.GetBytes((string)value).CopyTo(buf, dst); break;
            }
        }
        return buf;
    }
}
