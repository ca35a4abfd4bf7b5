/*
 * Unit tests for the core library, each building its own inputs with Make. They cover RomInfo's
 * parsing of GBA, Game Boy and Colour headers. They also cover PackJob.Check's title and ID rules,
 * including TitleRegistry persisted across instances. Full package building through
 * LauncherBundle.Pack is read back with PkgBuilder.Read and the PARAM.SFO parser here. A
 * byte-level layout check rebuilds the header digest's keystream. Picture fitting in Art and
 * ATRAC3 checks in Music are also tested.
 */
using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;
using GBAForge.Core;

namespace GBAForge.Tests;

public class RomTests
{
    /// <summary>
    /// Each test class instance gets a fresh temporary folder, so files never collide between
    /// tests.
    /// </summary>
    readonly string dir = Make.Folder();

    [Fact]
    public void ReadsAGbaCartridge()
    {
        var data = Make.Gba("POKEMON_RUBY AGB", "AXVE");
        var rom = RomInfo.Load(Make.File(dir, "ruby.gba", data));
        // FullGameCode is the four-letter code with "AGB-" in front, and the maker code is read
        // from header offset 0xB0.
        Assert.Equal(("GBA", "AXVE", "AGB-AXVE", "01", true), (rom.Platform, rom.GameCode, rom.FullGameCode, rom.MakerCode, rom.ChecksumOk));
        Assert.Equal(Crc32.Compute(data), rom.Crc32);
        // SuggestedTitle turns the raw "POKEMON_RUBY AGB" into "Pokemon Ruby".
        Assert.Equal("Pokemon Ruby", rom.SuggestedTitle());
        Assert.False(rom.Homebrew);
        Assert.Empty(rom.Warnings);
    }

    [Fact]
    public void ReadsGameBoyAndColourCartridges()
    {
        var gb = RomInfo.Load(Make.File(dir, "a.gb", Make.Gb("TETRIS", false)));
        var gbc = RomInfo.Load(Make.File(dir, "b.gbc", Make.Gb("COLOURGAME", true)));
        // The ROM is always packed as rom.gb or rom.gbc, whatever the source file was called.
        Assert.Equal(("GB", "rom.gb", "TETRIS", true), (gb.Platform, gb.RomFileName, gb.InternalTitle, gb.ChecksumOk));
        Assert.Equal(("GBC", "rom.gbc"), (gbc.Platform, gbc.RomFileName));
    }

    [Fact]
    public void SpotsAMultibootProgramAsHomebrew()
    {
        // Make.Gba with size 0x4000 gives a small image with a valid header.
        var data = Make.Gba(size: 0x4000);
        // A word written at 0xC0 alone is enough for the loader to flag multiboot. Multiboot alone
        // makes the ROM homebrew, with the reason text asserted below.
        BitConverter.GetBytes(0xEA000010u).CopyTo(data, 0xC0);
        var rom = RomInfo.Load(Make.File(dir, "demo.mb", data));
        Assert.True(rom.Multiboot);
        Assert.True(rom.Homebrew);
        Assert.Equal("it's a multiboot program", rom.HomebrewWhy);
        // One pc-relative load of a ROM address, read once, beside a work-RAM word.
        data = Make.Gba(size: 0x4000);
        BitConverter.GetBytes(0xE59F0234u).CopyTo(data, 0xC4);
        BitConverter.GetBytes(0x02000000u).CopyTo(data, 0xC8);
        BitConverter.GetBytes(0x08000000u).CopyTo(data, 0x300);
        BitConverter.GetBytes(0x08000000u).CopyTo(data, 0x304);
        Assert.True(RomInfo.Load(Make.File(dir, "boot.gba", data)).Multiboot);
    }

    [Fact]
    public void RefusesWhatIsNoGame()
    {
        // A BIOS-like image: seven words whose top byte is 0xEA, plus 0x96 at 0xB2.
        var bios = new byte[0x4000];
        for (int v = 0; v < 7; v++) bios[4 * v + 3] = 0xEA;
        bios[0xB2] = 0x96;
        Assert.Contains("is a GBA BIOS", Assert.Throws<RomException>(() => RomInfo.Load(Make.File(dir, "bios.gba", bios))).Message);
        // Each bad file gives a RomException with its own message. 100 bytes is too small.
        Assert.Contains("too small", Assert.Throws<RomException>(() => RomInfo.Load(Make.File(dir, "short.gba", new byte[100]))).Message);
        // 0x1000 zero bytes is big enough but has no valid header.
        Assert.Contains("bad ROM header", Assert.Throws<RomException>(() => RomInfo.Load(Make.File(dir, "zero.gba", new byte[0x1000]))).Message);
        // A GBA image named .gb is checked as a Game Boy ROM and refused.
        Assert.Contains("not a Game Boy ROM", Assert.Throws<RomException>(() => RomInfo.Load(Make.File(dir, "x.gb", Make.Gba()))).Message);
    }

    [Fact]
    public void WarnsOfABadChecksum()
    {
        var data = Make.Gba();
        // Flipping the checksum byte still loads the ROM but sets ChecksumOk false, with exactly
        // one "Header checksum" warning.
        data[0xBD] ^= 0xFF;
        var rom = RomInfo.Load(Make.File(dir, "bad.gba", data));
        Assert.False(rom.ChecksumOk);
        Assert.Single(rom.Warnings, w => w.StartsWith("Header checksum"));
    }
}

public class CheckTests
{
    /// <summary>
    /// Jobs with only a title and an ID set. Check is then called with a registry (or null) and the
    /// ROM's CRC.
    /// </summary>
    static GameJob Job(string title, string id) => new() { Title = title, TitleId = id };

    [Fact]
    public void TitleRules()
    {
        // A title of only spaces counts as empty and yields exactly one problem.
        Assert.Equal("The title is empty.", Assert.Single(PackJob.Check(Job("  ", "GBAF00001"), null, 1)).Message);
        Assert.Contains("a tab", Assert.Single(PackJob.Check(Job("A\tB", "GBAF00001"), null, 1)).Message);
        // The limit is in UTF-8 bytes: 'é' takes two, so 64 of them make 128 bytes, which is
        // refused, while 63 make 126, which passes.
        Assert.Contains("longer than 127 bytes", Assert.Single(PackJob.Check(Job(new string('é', 64), "GBAF00001"), null, 1)).Message);
        Assert.Empty(PackJob.Check(Job(new string('é', 63), "GBAF00001"), null, 1));
    }

    [Fact]
    public void TitleIdRules()
    {
        // A lowercase, short ID is reported against the TitleId field.
        Assert.Equal(PackJob.Field.TitleId, Assert.Single(PackJob.Check(Job("Game", "gbaf0001"), null, 1)).Field);
        Assert.Contains("real PS3 games use", Assert.Single(PackJob.Check(Job("Game", "BLUS12345"), null, 1)).Message);
    }

    [Fact]
    public void AnIdBuiltForAnotherRomIsCaughtAfterARestart()
    {
        var path = Path.Combine(Make.Folder(), "gbaforge-titles.json");
        // Record writes the file. The second TitleRegistry on the same path reads "First" back, as
        // after a restart.
        new TitleRegistry(path).Record("GBAF12345", "First", 0xAABBCCDD);
        var again = new TitleRegistry(path);
        Assert.Equal("First", again.TitleOf("GBAF12345"));
        // The same ID with a different CRC is a conflict. With the recorded CRC it passes, even
        // under a new title.
        Assert.Contains("already used for \"First\"", Assert.Single(PackJob.Check(Job("Second", "GBAF12345"), again, 0x11111111)).Message);
        Assert.Empty(PackJob.Check(Job("First again", "GBAF12345"), again, 0xAABBCCDD));
    }

    [Fact]
    public void ADuplicateInTheListIsCaught()
    {
        var a = Job("A", "GBAF00001");
        var b = Job("B", "GBAF00001");
        // The list check skips the job itself, so a list holding only a reports nothing.
        Assert.Contains("another game in this list", Assert.Single(PackJob.Check(a, null, 1, new[] { a, b })).Message);
        Assert.Empty(PackJob.Check(a, null, 1, new[] { a }));
    }
}

public class PackTests
{
    /// <summary>A PARAM.SFO value by key.</summary>
    static string SfoString(byte[] sfo, string key)
    {
        // PARAM.SFO keeps its key table offset at 8, its data table offset at 12 and its entry
        // count at 16. The 16-byte index entries start at 20.
        int keys = BinaryPrimitives.ReadInt32LittleEndian(sfo.AsSpan(8)), values = BinaryPrimitives.ReadInt32LittleEndian(sfo.AsSpan(12));
        for (int i = 0; i < BinaryPrimitives.ReadInt32LittleEndian(sfo.AsSpan(16)); i++)
        {
            var e = sfo.AsSpan(20 + 16 * i);
            int k = keys + BinaryPrimitives.ReadUInt16LittleEndian(e);
            // Each entry's key is read from its offset in the key table up to the next zero byte.
            if (Encoding.ASCII.GetString(sfo, k, Array.IndexOf(sfo, (byte)0, k) - k) != key) continue;
            // The data offset sits at entry byte 12 and the used length at byte 4. One is taken
            // off to drop the string's trailing zero. A missing key returns "".
            return Encoding.UTF8.GetString(sfo, values + BinaryPrimitives.ReadInt32LittleEndian(e[12..]), BinaryPrimitives.ReadInt32LittleEndian(e[4..]) - 1);
        }
        return "";
    }

    [Fact]
    public void BuildsAPkgThatReadsBack()
    {
        var dir = Make.Folder();
        var data = Make.Gba("ZELDA", "BZLE", seed: 7);
        var job = new GameJob { RomPath = Make.File(dir, "zelda.gba", data), Title = "Zelda/Minish", TitleId = "GBAF00777" };
        var registry = new TitleRegistry(Path.Combine(dir, "titles.json"));
        var launcher = LauncherBundle.Load(LauncherBundle.DefaultFolder());
        var steps = new List<double>();
        // SyncProgress records every step in order. default is passed for the cancellation token.
        var result = launcher.Pack(job, Path.Combine(dir, "out"), new SyncProgress(steps.Add), registry, default);

        // The "/" in the title becomes "_" in the file name, and the ID is added in brackets.
        Assert.Equal(Path.Combine(dir, "out", "Zelda_Minish [GBAF00777].pkg"), result.OutputPath);
        Assert.Equal(1.0, steps.Last());
        Assert.True(registry.Has("GBAF00777"));
        var pkg = File.ReadAllBytes(result.OutputPath);
        Assert.Equal("UP0001-GBAF00777_00-GBAFORGEBZLE0000", Encoding.ASCII.GetString(pkg, 0x30, 36));
        Assert.Equal(0x80, pkg[4]);
        // The package ends in 0x20 bytes. Their first 20 bytes must be the SHA-1 of everything
        // before them.
        Assert.Equal(SHA1.Create().ComputeHash(pkg, 0, pkg.Length - 0x20), pkg.AsSpan(pkg.Length - 0x20, 20).ToArray());

        var files = PkgBuilder.Read(pkg).ToDictionary(e => e.Name, e => e.Data);
        // Read gives entries in this order, directories included, with the ROM stored under USRDIR
        // as rom.gba.
        Assert.Equal(new[] { "ICON0.PNG", "PARAM.SFO", "PIC1.PNG", "USRDIR", "USRDIR/EBOOT.BIN", "USRDIR/gbaforge.ini", "USRDIR/rom.gba",
            "USRDIR/LICENSES", "USRDIR/LICENSES/SOURCE-OFFER.txt", "USRDIR/LICENSES/mGBA-MPL-2.0.txt", "USRDIR/fonts", "USRDIR/fonts/DejaVuSans.ttf" },
            files.Keys);
        Assert.Equal(data, files["USRDIR/rom.gba"]);
        Assert.Equal(launcher.Eboot, files["USRDIR/EBOOT.BIN"]);
        Assert.Equal(("Zelda/Minish", "GBAF00777"), (SfoString(files["PARAM.SFO"]!, "TITLE"), SfoString(files["PARAM.SFO"]!, "TITLE_ID")));
        var ini = Ps3Sender.ReadIni(files["USRDIR/gbaforge.ini"]!);
        // ReadIni returns a flag, the ROM's CRC as eight hex digits, and the title.
        Assert.Equal((true, Crc32.Compute(data).ToString("X8"), "Zelda/Minish"), ini);
        using var icon = Image.FromStream(new MemoryStream(files["ICON0.PNG"]!));
        Assert.Equal(new Size(320, 176), icon.Size);
    }

    [Fact]
    public void BuildRefusesABrokenJobAndSavesNothing()
    {
        var dir = Make.Folder();
        var job = new GameJob { RomPath = Make.File(dir, "g.gba", Make.Gba()), Title = "", TitleId = "GBAF00001" };
        var launcher = LauncherBundle.Load(LauncherBundle.DefaultFolder());
        // Pack throws for the empty title before anything is written, so the out folder is never
        // created.
        Assert.Throws<PackException>(() => launcher.Pack(job, Path.Combine(dir, "out"), null, null, default));
        Assert.False(Directory.Exists(Path.Combine(dir, "out")));
    }

    [Fact]
    public void LayoutFollowsTheWorkedExample()
    {
        // Ordinal sorting fixes the entry order, and a null value marks a directory.
        var tree = new SortedDictionary<string, byte[]?>(StringComparer.Ordinal)
        {
            ["PARAM.SFO"] = new byte[0x410], ["USRDIR"] = null, ["USRDIR/EBOOT.BIN"] = new byte[4],
        };
        var entries = PkgBuilder.FromTree(tree);
        // The progress callback is ignored, since only the bytes are checked.
        var pkg = PkgBuilder.Build(entries, "UP0001-ABCD12345_00-0000000000000000", false, _ => { });
        Assert.Equal(0x650, pkg.Length);
        Assert.Equal("7F504B47000000010000 00C000000005000000800000 0003".Replace(" ", ""), Convert.ToHexString(pkg, 0, 0x18));
        Assert.Equal(0x4B0UL, BinaryPrimitives.ReadUInt64BigEndian(pkg.AsSpan(0x28)));
        Assert.Equal(0x4B0UL, BinaryPrimitives.ReadUInt64BigEndian(pkg.AsSpan(0xC0 + 36 + 8)));
        var back = PkgBuilder.Read(pkg);
        Assert.Equal(new[] { "PARAM.SFO", "USRDIR", "USRDIR/EBOOT.BIN" }, back.Select(e => e.Name));
        Assert.True(back[1].IsDirectory);
        Assert.Equal(new byte[0x60], pkg.AsSpan(0x5F0).ToArray());
        // The header digest block: h, then the metadata block's 0x30 bytes XORed with the debug keystream K(h).
        var h = pkg.Skip(0x80).Take(16).ToArray();
        // The keystream is three SHA-1 digests. Each is taken over h's first half twice, its
        // second half twice, 0x1F zero bytes and a counter byte of 0, 1 or 2. Only each digest's
        // first 16 bytes are kept, giving 0x30 bytes in all.
        var k = Enumerable.Range(0, 3).SelectMany(b => SHA1.Create().ComputeHash(h.Take(8).Concat(h.Take(8)).Concat(h.Skip(8))
            .Concat(h.Skip(8)).Concat(new byte[0x1F]).Append((byte)b).ToArray()).Take(16));
        Assert.Equal(pkg.Skip(0x110).Take(0x30).Zip(k, (a, b) => (byte)(a ^ b)), pkg.Skip(0x90).Take(0x30));
    }

    [Fact]
    public void LauncherBundleIsRefusedWhenItsEbootIsSwapped()
    {
        var dir = Make.Folder();
        // The whole default bundle is copied into a new folder, keeping the relative paths of
        // subfolders.
        foreach (var f in Directory.GetFiles(LauncherBundle.DefaultFolder(), "*", SearchOption.AllDirectories))
        {
            var to = Path.Combine(dir, f.Substring(LauncherBundle.DefaultFolder().Length + 1));
            Directory.CreateDirectory(Path.GetDirectoryName(to)!);
            File.Copy(f, to);
        }
        // One extra byte in EBOOT.BIN is enough for Load to refuse the bundle against
        // launcher.json.
        File.AppendAllText(Path.Combine(dir, "EBOOT.BIN"), "x");
        Assert.Contains("doesn't match launcher.json", Assert.Throws<LauncherException>(() => LauncherBundle.Load(dir)).Message);
    }
}

/// <summary>An IProgress that reports on the caller's thread, so a test sees every report.</summary>
sealed class SyncProgress(Action<double> report) : IProgress<double>
{
    /// <summary>
    /// The value is passed straight to the delegate on the calling thread. Progress&lt;T&gt; would
    /// post it elsewhere and could miss the last report.
    /// </summary>
    public void Report(double value) => report(value);
}

public class ArtTests
{
    readonly string dir = Make.Folder();

    /// <summary>
    /// Saves a blank PNG of the given size, named after it.
    /// </summary>
    static string Picture(string dir, int w, int h)
    {
        using var bmp = new Bitmap(w, h);
        var path = Path.Combine(dir, $"{w}x{h}.png");
        bmp.Save(path, System.Drawing.Imaging.ImageFormat.Png);
        return path;
    }

    static Size SizeOf(byte[] png)
    {
        using var img = Image.FromStream(new MemoryStream(png));
        return img.Size;
    }

    [Fact]
    public void FitsAPictureToTheExactSize()
    {
        var warnings = new List<string>();
        // A 960 by 540 picture is enlarged to 1920 by 1080 with one "enlarged" warning. The same
        // 16:9 shape gives no shape warning.
        Assert.Equal(new Size(1920, 1080), SizeOf(Art.FitImage(Picture(dir, 960, 540), 1920, 1080, warnings)));
        Assert.Single(warnings, w => w.Contains("enlarged"));
        warnings.Clear();
        // A 400 by 400 square forced to 320 by 176 gives a "different shape" warning.
        Assert.Equal(new Size(320, 176), SizeOf(Art.FitImage(Picture(dir, 400, 400), 320, 176, warnings)));
        Assert.Single(warnings, w => w.Contains("different shape"));
    }

    [Fact]
    public void RefusesAFileThatIsNoPicture()
    {
        var e = Assert.Throws<ArtException>(() => Art.FitImage(Make.File(dir, "notes.png", Encoding.ASCII.GetBytes("hello")), 320, 176, new()));
        Assert.True(e.NotAnImage);
        // A missing file also throws ArtException, but with NotAnImage false, so callers can tell
        // the two apart.
        Assert.False(Assert.Throws<ArtException>(() => Art.FitImage(Path.Combine(dir, "gone.png"), 320, 176, new())).NotAnImage);
    }

    [Fact]
    public void BuiltInArtHasThePs3Sizes()
    {
        Assert.Equal(new Size(320, 176), SizeOf(Art.DefaultIcon0("Game")));
        Assert.Equal(new Size(1920, 1080), SizeOf(Art.DefaultPic1("Game")));
    }
}

public class MusicTests
{
    /// <summary>
    /// A 36-byte WAVE header: RIFF at 0 and "WAVEfmt " at 8. A fmt chunk size of 16 sits at 16, the
    /// format tag at 20 and the sample rate at 24. The RIFF size is left zero.
    /// </summary>
    static byte[] Wave(ushort format, int rate)
    {
        var d = new byte[12 + 8 + 16];
        Encoding.ASCII.GetBytes("RIFF").CopyTo(d, 0);
        Encoding.ASCII.GetBytes("WAVEfmt ").CopyTo(d, 8);
        BitConverter.GetBytes(16).CopyTo(d, 16);
        BitConverter.GetBytes(format).CopyTo(d, 20);
        BitConverter.GetBytes(rate).CopyTo(d, 24);
        return d;
    }

    [Fact]
    public void PassesAtrac3AndWarnsOfAnotherRate()
    {
        var dir = Make.Folder();
        var warnings = new List<string>();
        var at3 = Wave(0x0270, 48000);
        // A file that passes comes back byte for byte unchanged. 48000 Hz gives no warning.
        Assert.Equal(at3, Music.Load(Make.File(dir, "a.at3", at3), warnings));
        Assert.Empty(warnings);
        Music.Load(Make.File(dir, "b.at3", Wave(0x0270, 44100)), warnings);
        // Another rate still loads, but adds one warning naming the rate.
        Assert.Contains("44100 Hz", Assert.Single(warnings));
    }

    [Fact]
    public void RefusesWhatIsNotAtrac3()
    {
        var dir = Make.Folder();
        // An "ID3" start is recognised as MP3, and format tag 1 as PCM WAV. Both are refused with
        // MusicException.
        Assert.Contains("is an MP3", Assert.Throws<MusicException>(() => Music.Load(Make.File(dir, "a.at3", new byte[] { (byte)'I', (byte)'D', (byte)'3', 0 }), new())).Message);
        Assert.Contains("is PCM WAV", Assert.Throws<MusicException>(() => Music.Load(Make.File(dir, "b.at3", Wave(1, 48000)), new())).Message);
    }
}
