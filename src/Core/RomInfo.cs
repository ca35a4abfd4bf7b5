using System.Text;
using System.Linq;

namespace GBAForge.Core;

/// <summary>Metadata read from a GBA ROM's 192-byte header.</summary>
public sealed class RomInfo
{
    /// <summary>
    /// 192 bytes covers the GBA header; Load rejects anything shorter before any header byte is
    /// read.
    /// </summary>
    public const int MinSize = 0xC0;          // 192 bytes: header + vectors
    public const int MaxSize = 0x2000000;     // 32 MB
    public const int GbMaxSize = 0x800000;    // 8 MB, the largest Game Boy / Game Boy Colour cartridge

    public string Path { get; private init; } = "";
    /// <summary>File name for the ROM, by platform.</summary>
    public string RomFileName => Platform switch { "GB" => "rom.gb", "GBC" => "rom.gbc", _ => "rom.gba" };
    public long Size { get; private init; }
    public uint Crc32 { get; private init; }

    public string InternalTitle { get; private init; } = "";   // title the game declares (may be empty)
    public string GameCode { get; private init; } = "";        // e.g. "AXVE" for Pokemon Ruby
    public string MakerCode { get; private init; } = "";
    /// <summary>"AGB-XXXX" / "CGB-XXXX": the game code with its platform prefix, or empty when there's no game code.</summary>
    public string FullGameCode => GameCode.Length == 0 ? "" : (Platform == "GBA" ? "AGB-" : "CGB-") + GameCode;
    /// <summary>Software version: the byte at 0xBC on a GBA ROM, at 0x14C on a Game Boy one.</summary>
    public int Version { get; private init; }
    /// <summary>"GBA", "GB" or "GBC".</summary>
    public string Platform { get; private init; } = "GBA";
    public bool ChecksumOk { get; private init; }
    /// <summary>True when the ROM looks like a homebrew/hack: a blank or unlicensed logo, a multiboot program,
    /// or a header with no game code or maker code.</summary>
    public bool Homebrew { get; private init; }
    /// <summary>Which of those spotted the homebrew, for the note under the field.</summary>
    public string HomebrewWhy { get; private init; } = "";
    /// <summary>True when the ROM is a multiboot program, not a cartridge.</summary>
    public bool Multiboot { get; private init; }

    public List<string> Warnings { get; } = new();

    public static RomInfo Load(string path)
    {
        // The ROM bytes are discarded; use the other overload when the caller needs them as well.
        return Load(path, out _);
    }

    /// <summary>Loads and validates a ROM, handing back its bytes so the packager doesn't read the file a second time.</summary>
    public static RomInfo Load(string path, out byte[] data)
    {
        var fi = new FileInfo(path);
        if (!fi.Exists) throw new RomException(Localizer.Translate("{0}: the file isn't there.", fi.Name));
        if (fi.Length < MinSize) throw new RomException(Localizer.Translate("{0}: {1} bytes is too small for a GBA ROM (bad header).", fi.Name, fi.Length));
        // Sizes are checked on FileInfo before ReadAllBytes, so an oversized file is never read
        // into memory. Game Boy ROMs pass this 32 MB test too; their 8 MB limit is applied in
        // ParseGameBoy.
        if (fi.Length > MaxSize) throw new RomException(Localizer.Translate("{0}: {1:0.#} MB is bigger than a GBA cartridge (32 MB).", fi.Name, fi.Length / 1048576.0));

        data = File.ReadAllBytes(path);
        return Parse(data, path);
    }

    /// <summary>A Game Boy or Game Boy Colour ROM, which the emulator runs as a cartridge too.</summary>
    private static bool IsGameBoy(byte[] d) =>
        // The boot logo bytes sit at 0x104 on every Game Boy cartridge; some bootleg games use Sachen's (unlicensed) set instead.
        d.Length >= 0x150 && ((d[0x104] == 0xCE && d[0x105] == 0xED && d[0x106] == 0x66 && d[0x107] == 0x66)
                           || (d[0x104] == 0x7C && d[0x105] == 0xE7 && d[0x106] == 0xC0 && d[0x107] == 0x00));

    /// <summary>Reads the header without going to disk, so a caller validating a picked file doesn't read it twice.</summary>
    public static RomInfo Parse(byte[] data, string path)
    {
        var name = System.IO.Path.GetFileName(path);
        var ext = System.IO.Path.GetExtension(path).ToLowerInvariant();
        // The Game Boy test runs before the extension is looked at, so a Game Boy ROM is parsed as
        // one whatever it is named. IsGameBoy itself demands 0x150 bytes before reading the
        // header.
        if (IsGameBoy(data)) return ParseGameBoy(data, path, name);
        // A .gb or .gbc file that fails the Game Boy test is rejected here and never tried as a
        // GBA ROM.
        if (ext is ".gb" or ".gbc") throw new RomException(Localizer.Translate("{0}: not a Game Boy ROM the emulator recognises (its header isn't one).", name));
        // Parse is public and takes any array, so the size is checked again here. The logo scan
        // and the checksum read as far as 0xBD.
        if (data.Length < MinSize) throw new RomException(Localizer.Translate("{0}: too small for a GBA ROM (bad header).", name));

        // A licensed ROM carries Nintendo's logo at 0x04; some homebrew leaves it blank.
        bool logoBlank = Enumerable.Range(LogoAt, LogoLen).All(i => data[i] == 0), logoOk = data[3] == 0xEA // ARM branch at 0x00, present on every valid ROM
            && (data[0xB2] == 0x96 || logoBlank);                            // fixed value 0x96 at 0xB2
        // A blank logo excuses byte 0xB2, but the branch byte at 3 is required either way.
        if (!logoOk) throw new RomException(Localizer.Translate("{0}: bad ROM header (no ARM entry branch, byte 0xB2 isn't 0x96). Not a GBA ROM?", name));
        // The GBA's own BIOS isn't a game, so say so.
        // The BIOS opens with its exception vectors: seven branches (EA at every fourth byte from 0).
        if (Enumerable.Range(0, 7).All(v => data[4 * v + 3] == 0xEA && data[4 * v + 2] == 0))
            throw new RomException(Localizer.Translate("{0} is a GBA BIOS, not a game. To use your own BIOS, see Your own BIOS in the install guide.", name));

        // Header checksum: sum of bytes 0xA0..0xBC, then 0x19 and the 8-bit complement.
        int sum = 0;
        for (int i = 0xA0; i <= 0xBC; i++) sum += data[i];
        // Example: if bytes 0xA0..0xBC add up to 0x1E7, then 0x1E7 + 0x19 = 0x200, and -(0x200) &
        // 0xFF gives 0x00.
        int expect = (-(sum + 0x19)) & 0xFF;

        var info = new RomInfo
        {
            Path = path,
            Size = data.Length,
            Crc32 = Core.Crc32.Compute(data),
            InternalTitle = Ascii(data, 0xA0, 12),
            GameCode = Ascii(data, 0xAC, 4),
            MakerCode = Ascii(data, 0xB0, 2),
            Version = data[0xBC],
            ChecksumOk = expect == data[0xBD],
            Multiboot = IsMultiboot(data),
            Homebrew = GbaHomebrew(data, logoBlank, ext, out var why),
            HomebrewWhy = why,
        };

        // This is only a warning: the file still loads and is treated as a cartridge.
        if (ext == ".mb" && !info.Multiboot) info.Warnings.Add(Localizer.Translate("It's named as a multiboot program, but the emulator will run it as a cartridge ROM."));
        if (!info.ChecksumOk) info.Warnings.Add(Localizer.Translate("Header checksum is {0:X2}, expected {1:X2} (a bad dump or a homebrew ROM).", data[0xBD], expect));
        // Only files over 1 MB are checked, and only for being a multiple of 64 KB. A 1.5 MB file
        // passes, while 4 MB plus one byte warns.
        if (data.Length % 0x10000 != 0 && data.Length > 0x100000) info.Warnings.Add(Localizer.Translate("The size isn't a usual cartridge size (trimmed or padded dump?)."));
        return info;
    }

    private static RomInfo ParseGameBoy(byte[] data, string path, string name)
    {
        // Load's 32 MB check has already run; this tighter limit applies only once the header says
        // Game Boy.
        if (data.Length > GbMaxSize) throw new RomException(Localizer.Translate("{0}: {1:0.#} MB is bigger than a Game Boy cartridge (8 MB).", name, data.Length / 1048576.0));

        // Bit 7 of 0x143 marks a Colour game. The title then stops at 0x142, because the flag byte
        // would otherwise be read as '?'.
        bool gbc = (data[0x143] & 0x80) != 0;
        // Newer games wrote their serial number into 0x13F-0x142 and shortened the title; only believe it if it's plainly a code.
        bool newer = gbc && Enumerable.Range(0x13F, 4).All(i => (data[i] is >= 0x41 and <= 0x5A) || (data[i] is >= 0x30 and <= 0x39));
        int sum = 0;
        // Each of the 25 bytes is subtracted along with one more, and the result is kept to 8
        // bits. If all 25 bytes are zero, the result is -25 & 0xFF = 0xE7.
        for (int i = 0x134; i <= 0x14C; i++) sum = (sum - data[i] - 1) & 0xFF;
        // When the code at 0x13F is believed, the title shrinks to 11 bytes. A 0x33 at 0x14B sends
        // the maker code to the two characters at 0x144; any other value is shown as two hex
        // digits.
        var info = new RomInfo
        {
            Path = path,
            Size = data.Length,
            Crc32 = Core.Crc32.Compute(data),
            Platform = gbc ? "GBC" : "GB",
            InternalTitle = Ascii(data, 0x134, newer ? 11 : gbc ? 15 : 16),
            GameCode = newer ? Ascii(data, 0x13F, 4) : "",
            MakerCode = data[0x14B] == 0x33 ? Ascii(data, 0x144, 2) : data[0x14B].ToString("X2"),
            Version = data[0x14C],
            ChecksumOk = sum == data[0x14D],
            Homebrew = GbHomebrew(data, out var why),
            HomebrewWhy = why,
        };
        if (!info.ChecksumOk) info.Warnings.Add(Localizer.Translate("Header checksum is {0:X2}, expected {1:X2} (a bad dump or a homebrew ROM).", data[0x14D], sum));
        // The size must be a power of two of at least 32 KB. A 96 KB (0x18000) file warns, because
        // 0x18000 & 0x17FFF is not zero.
        if (data.Length < 0x8000 || (data.Length & (data.Length - 1)) != 0) info.Warnings.Add(Localizer.Translate("The size isn't a usual cartridge size (trimmed or padded dump?)."));
        return info;
    }

    /// <summary>True when <paramref name="off"/>+<paramref name="len"/> is all upper-case letters and digits (Nintendo codes).
    /// <paramref name="firstLetter"/> also demands the first byte is a letter, as a game or publisher code is.</summary>
    private static bool Code(byte[] d, int off, int len, bool firstLetter = false) =>
        Enumerable.Range(off, len).All(i => (d[i] is >= 0x41 and <= 0x5A) || (d[i] is >= 0x30 and <= 0x39))
        && (!firstLetter || d[off] is >= 0x41 and <= 0x5A);

    // The Nintendo logo bitmap at 0x04: present on every licensed cartridge, blank on some homebrew ROMs.
    private const int LogoAt = 0x04, LogoLen = 0x9C;

    /// <summary>Detects a multiboot ROM: a bare program for the multiboot handshake rather than a cartridge image,
    /// judged by the branch at 0xC0 and the code words after it.</summary>
    internal static bool IsMultiboot(byte[] d)
    {
        uint Word(long at) => BitConverter.ToUInt32(d, (int)at);
        // A multiboot program has to fit in 256 KB of work RAM.
        if (d.Length > 256 * 1024 || d.Length < 0xC4) return false;
        // 0x0A in bits 24-27 is a branch without link. Shifting left 8 and then arithmetically
        // right 6 sign-extends the 24-bit field and multiplies it by 4, so a field of 6 gives 24.
        // An offset of zero or less, or of 28, rules multiboot out; 24 falls through to the scan;
        // any other value makes the file multiboot.
        var word = Word(0xC0);
        // A branch at 0xC0 settles most cases.
        if ((word & 0x0F000000) == 0x0A000000) { var o = (int)(word << 8) >> 6; if (o <= 0 || o == 28) return false; if (o != 24) return true; }
        // After each read, at holds the address of the word just taken, 4 behind pc. A pc-relative
        // load is measured from that address.
        long pc = 0xC4, at = 0xC0;
        int ramWords = 0, romWords = 0, romLoads = 0, ramLoads = 0;
        // At most 128 words are examined, and reading past the end of the data stops the scan
        // early.
        for (int n = 0; n < 128; n++)
        {
            if (pc + 4 > d.Length) break;
            word = Word(pc); pc += 4; at += 4;
            // The mask drops only the low 17 bits, so these count words from 0x02000000 to
            // 0x0201FFFF and from 0x08000000 to 0x0801FFFF.
            if ((word & 0xFFFE0000) == 0x02000000) ramWords++;
            if ((word & 0xFFFE0000) == 0x08000000) romWords++;
            if (LdrFromPc(word, out var disp, out var sub))
            {
                // The displacement is taken from the instruction's address plus 8 and wrapped to
                // 32 bits. A load at 0xC8 with +0x10 reads the word at 0xE0.
                long target = (sub ? (uint)(at + 8) - disp : (uint)(at + 8) + disp) & 0xFFFFFFFFL;
                // A subtraction that passes below zero wraps to a huge target, so it also ends the
                // scan here.
                if (target + 4 > d.Length) break;
                var w = Word(target);
                pc = at + 4;
                if ((w & 0xFFFE0000) == 0x02000000) ramLoads++;
                if ((w & 0xFFFE0000) == 0x08000000) romLoads++;
            }
        }
        // Two or more hits in the 0x08 range rule multiboot out, whichever counters they came
        // from. Otherwise, any hit in the 0x02 range makes the file multiboot.
        if (romLoads + romWords >= 2) return false;
        return ramLoads + ramWords > 0;
    }

    // A pc-relative load as the boot code reaches the ROM: ldr rd,[pc,#+imm] or ldr rd,[pc,#-imm].
    private static bool LdrFromPc(uint op, out uint offset, out bool subtract)
    {
        offset = 0;
        // Bit 23 is the U bit. subtract is set even when the method returns false with offset 0.
        subtract = (op & 0x00800000) == 0;                              // U clear means subtract
        bool load = (op & 0x00100000) != 0, pc = ((op >> 16) & 0xF) == 0xF;
        if (!load || !pc) return false;
        // Bits 26-27 = 01 is a single data transfer. A set bit 25 means a register offset, which
        // has no fixed displacement.
        if ((op & 0x0C000000) == 0x04000000)
        {
            if ((op & 0x02000000) != 0) return false;                   // shifted index register
            offset = op & 0xFFFu;
            return true;
        }
        // Bits 4 and 7 set, with bits 5-6 nonzero, pick the halfword and signed transfers and
        // leave out multiplies and swaps.
        if ((op & 0x0E000090) == 0x00000090 && (op & 0x00000060) != 0)  // ldrh/ldrsb/ldrsh
        {
            if ((op & 0x00400000) == 0) return false;                   // register offset
            // The 8-bit immediate is split across two fields: 0x2 in bits 8-11 and 0x4 in bits 0-3
            // give 0x24.
            offset = (op & 0xFu) | ((op & 0xF00u) >> 4);
            return true;
        }
        return false;
    }

    private static bool GbaHomebrew(byte[] d, bool blank, string ext, out string why)
    {
        why = "";
        // The checks run in order, and only the first match is reported. A maker code of "00"
        // counts as none.
        if (blank) why = Localizer.Translate("its header has no Nintendo logo (mGBA runs it, though a real GBA wouldn't)");
        else if (IsMultiboot(d)) why = Localizer.Translate("it's a multiboot program");
        else if (!Code(d, 0xAC, 4, firstLetter: true)) why = Localizer.Translate("it has no game code");
        else if (!Code(d, 0xB0, 2) || (d[0xB0] == '0' && d[0xB1] == '0')) why = Localizer.Translate("it has no maker code");
        return why.Length > 0;
    }

    private static bool GbHomebrew(byte[] d, out string why)
    {
        why = "";
        // Only 0x104 is tested because IsGameBoy has already matched all four bytes, and 0x7C
        // starts only the second set.
        if (d[0x104] == 0x7C) why = Localizer.Translate("it has Sachen's logo, not Nintendo's (unlicensed)");
        else if (d[0x14B] == 0) why = Localizer.Translate("it has no maker code");
        else if (d[0x14B] == 0x33 && (!Code(d, 0x144, 2) || (d[0x144] == '0' && d[0x145] == '0'))) why = Localizer.Translate("it has no maker code");
        return why.Length > 0;
    }

    /// <summary>Reads a NUL-terminated ASCII field, turning unprintable bytes into '?'.</summary>
    private static string Ascii(byte[] d, int off, int len)
    {
        var sb = new StringBuilder();
        for (int i = 0; i < len; i++)
        {
            byte b = d[off + i];
            // Reading stops at the first NUL and the result is trimmed. A field that starts with
            // NUL, or holds only spaces, reads as empty.
            if (b == 0) break;
            sb.Append(b < 32 || b >= 127 ? '?' : (char)b);
        }
        return sb.ToString().Trim();
    }

    /// <summary>Best title guess for a game on its way in: the header title, title-cased and without trailing
    /// platform tags, or the file name when the header has no title.</summary>
    public string SuggestedTitle()
    {
        string title = InternalTitle.Length > 0 ? InternalTitle : System.IO.Path.GetFileNameWithoutExtension(Path);
        // Only a header title is tidied; a file-name fallback is returned as it is.
        if (InternalTitle.Length == 0) return title;
        // Platform tags at the end (agb, gba, dmg, cgb) don't name the game, so they're left off.
        var words = title.ToLowerInvariant().Split(new char[]{' ', '_'}, StringSplitOptions.RemoveEmptyEntries).ToList();
        while (words.Count > 1 && words[^1] is "agb" or "gba" or "dmg" or "cgb") words.RemoveAt(words.Count - 1);
        // "POKEMON_RUBY AGB" becomes "Pokemon Ruby". A title made only of spaces and underscores
        // splits into no words and gives an empty string.
        return string.Join(' ', words.Select(w => char.ToUpperInvariant(w[0]) + w[1..]));
    }
}

public sealed class RomException(string message) : Exception(message);
