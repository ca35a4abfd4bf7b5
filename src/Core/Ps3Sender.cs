using System.Text;

namespace GBAForge.Core;

public static class Ps3Sender
{
    /// <summary>
    /// Added to the name of a file while its copy is going up: it takes the file's own name only
    /// once the copy has gone up in full.
    /// </summary>
    private const string Temp = ".gbaforge-new";

    /// <summary>The game's settings, inside its folder.</summary>
    private const string Ini = "USRDIR/gbaforge.ini";

    /// <summary>Connects and looks for /dev_hdd0/game, to check the address leads to a PS3 with webMAN MOD.</summary>
    public static async Task<bool> Test(string host, CancellationToken ct = default)
    {
        using var ftp = new Ps3Ftp(host);
        await ftp.Connect(ct);
        return await ftp.DirectoryExists("/dev_hdd0/game");
    }

    /// <summary>
    /// The made-for-GBA-Forge-for-PS3 stamp <c>[gbaforge]</c> in a gbaforge.ini, and the game's rom
    /// crc32 and title. A line the reader doesn't know is skipped.
    /// </summary>
    public static (bool Stamped, string Crc32, string Title) ReadIni(byte[] ini)
    {
        var crc = "";
        var title = "";
        var stamped = false;
        // The byte order mark is dropped and lines split on '\n'. The Trim below then removes
        // '\r', so CRLF files read the same.
        foreach (var raw in Encoding.UTF8.GetString(ini).TrimStart('\uFEFF').Split('\n'))
        {
            var line = raw.Trim();
            if (line.Length == 0 || line[0] is '#' or ';') continue;
            // Any section header is skipped. Only "gbaforge" sets the stamp, in any case and with
            // spaces allowed inside the brackets.
            if (line[0] == '[' && line[^1] == ']')
            {
                if (line[1..^1].Trim().Equals("gbaforge", StringComparison.OrdinalIgnoreCase)) stamped = true;
                continue;
            }
            var eq = line.IndexOf('=');
            // Lines with no '=' or an empty key are skipped.
            if (eq <= 0) continue;
            var key = line[..eq].Trim();
            var value = line[(eq + 1)..].Trim();
            // The last rom_crc32 or title line wins. The crc is upper-cased so comparisons can
            // ignore case.
            if (key.Equals("rom_crc32", StringComparison.OrdinalIgnoreCase)) crc = value.ToUpperInvariant();
            else if (key.Equals("title", StringComparison.OrdinalIgnoreCase)) title = value;
        }
        return (stamped, crc, title);
    }

    /// <summary>
    /// Whether a game folder exists, whether its ini is stamped, and its crc32 and title.
    /// </summary>
    internal static async Task<(bool Present, bool Ours, string Crc32, string Title)> Installed(
        Ps3Ftp ftp, string game, CancellationToken ct)
    {
        if (!await ftp.DirectoryExists(game)) return (false, false, "", "");
        // The unfinished copy is read only when the ini itself gives nothing back. Either one is
        // capped at 64 KiB.
        var ini = await ftp.Download(game + "/" + Ini, 65536, ct)
                  ?? await ftp.Download(game + "/" + Ini + Temp, 65536, ct);
        if (ini == null) return (true, false, "", "");
        var (stamped, crc, title) = ReadIni(ini);
        // An unstamped ini gives no crc32, but its title is still returned.
        return (true, stamped, stamped ? crc : "", title);
    }

    public enum Outcome { Installed, Updated }

    private static readonly string[] LauncherFolders = { "USRDIR/LICENSES", "USRDIR/fonts" };

    private static readonly string[] OptionalFiles = { "SND0.AT3" };
}
