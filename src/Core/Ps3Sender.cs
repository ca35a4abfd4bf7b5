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

    /// <summary>
    /// Puts the game inside the PKG at <paramref name="pkgPath"/> in /dev_hdd0/game/&lt;title ID&gt;: each file goes up
    /// under a temporary name and takes its own once all are up, gbaforge.ini last. A folder there that isn't one
    /// of ours is refused; one that is is updated, its saves kept. A failure or a stop removes the partial copies.
    /// </summary>
    public static async Task<Outcome> Send(GameJob job, string pkgPath, Action<Action> onWindow,
        IProgress<(string, double)>? progress, string host, CancellationToken ct, bool removePkg)
    {
        var entries = PkgBuilder.Read(File.ReadAllBytes(pkgPath));
        // gbaforge.ini goes last, so a game whose ini is in place is complete.
        var files = entries.Where(e => !e.IsDirectory).OrderBy(e => e.Name == Ini).ToList();
        long total = Math.Max(1, files.Sum(f => (long)f.Data!.Length)), sent = 0;
        var game = "/dev_hdd0/game/" + job.TitleId;
        using var ftp = new Ps3Ftp(host);
        await ftp.Connect(ct);
        var (present, ours, _, _) = await Installed(ftp, game, ct);
        if (present && !ours)
            throw new Ps3Exception(Localizer.Translate("{0} on the PS3 isn't a game made by GBA Forge for PS3, so it's " +
                                       "left as it is.", job.TitleId));
        var up = new List<string>();
        try
        {
            foreach (var dir in entries.Where(e => e.IsDirectory)) await ftp.MakeDirectory(game + "/" + dir.Name);
            foreach (var f in files)
            {
                ct.ThrowIfCancellationRequested();
                var done = sent;
                up.Add(f.Name);
                await ftp.Upload(game + "/" + f.Name + Temp, f.Data!,
                    new Progress<double>(p => progress?.Report((f.Name, (done + p * f.Data!.Length) / total))), ct);
                sent += f.Data!.Length;
                progress?.Report((f.Name, (double)sent / total));
            }
            ct.ThrowIfCancellationRequested();
        }
        catch
        {
            foreach (var name in up)
                try { await ftp.Delete(game + "/" + name + Temp); } catch { }
            throw;
        }
        // The launcher's folders are replaced whole: what the new game doesn't carry goes.
        foreach (var folder in LauncherFolders)
            foreach (var name in await ftp.ListNames(game + "/" + folder, ct) ?? new List<string>())
                if (!files.Any(f => f.Name == folder + "/" + name || f.Name + Temp == folder + "/" + name))
                    await ftp.Delete(game + "/" + folder + "/" + name);
        foreach (var f in files)
        {
            var to = game + "/" + f.Name;
            if (!await ftp.Delete(to) && await ftp.Size(to) >= 0)
                throw new Ps3Exception(Localizer.Translate("The PS3 wouldn't delete {0}.", to));
            await ftp.Rename(to + Temp, to);
        }
        foreach (var optional in OptionalFiles.Where(o => files.All(f => f.Name != o)))
            await ftp.Delete(game + "/" + optional);
        if (removePkg) File.Delete(pkgPath);
        return present ? Outcome.Updated : Outcome.Installed;
    }
}
