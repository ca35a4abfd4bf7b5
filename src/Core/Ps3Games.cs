using System.Globalization;
using System.Text.RegularExpressions;

namespace GBAForge.Core;

/// <summary>Games already installed on the PS3, and their save files.</summary>
public static partial class Ps3Games
{
    /// <summary>
    /// Every game folder lives directly under this path, so a title ID alone gives a game's full
    /// path.
    /// </summary>
    private const string Root = "/dev_hdd0/game";

    /// <summary>Kept next to a game's saves, so a backup knows which game it's from.</summary>
    public const string BackupInfo = "gbaforge-backup.txt";

    private const string AutoState = "auto.ss";

    /// <summary>
    /// Four capital letters then five digits. Remove checks a title ID against this before building
    /// a path from it, so no other path can reach DeleteTree.
    /// </summary>
    [GeneratedRegex(@"^[A-Z]{4}[0-9]{5}$")] private static partial Regex TitleIdName();
    /// <summary>
    /// A backup folder's name must end in "[title ID]". The ID is taken from that bracketed part
    /// only.
    /// </summary>
    [GeneratedRegex(@"\[([A-Z]{4}[0-9]{5})\]$")] private static partial Regex BackupFolderName();

    /// <summary>
    /// The games on the PS3 that were made with GBA Forge for PS3: folders whose gbaforge.ini (or its
    /// unfinished .gbaforge-new copy) carries the make stamp, with the title and crc32 read from it.
    /// </summary>
    public static async Task<List<InstalledGame>> List(
        string host, Action<double>? progress = null, CancellationToken ct = default)
    {
        using var ftp = new Ps3Ftp(host);
        await ftp.Connect(ct);
        var all = await ftp.ListNames(Root, ct)
                  ?? throw new Ps3Exception(Localizer.Translate("Connected to {0}, but it has no /dev_hdd0/game: is it a PS3 " +
                                                "with webMAN MOD?", host));
        var ids = all.Where(n => TitleIdName().IsMatch(n)).Distinct().ToList();
        var found = new List<InstalledGame>();
        for (var i = 0; i < ids.Count; i++)
        {
            ct.ThrowIfCancellationRequested();
            // Example: at the 4th of 16 IDs, i is 3 and the fraction is 3/16 = 0.1875.
            progress?.Invoke(i / (double)Math.Max(1, ids.Count));
            var game = Root + "/" + ids[i];
            // A size of zero or less for both ini names skips the folder without downloading
            // anything.
            if (await ftp.Size(game + "/USRDIR/gbaforge.ini") <= 0 &&
                await ftp.Size(game + "/USRDIR/gbaforge.ini.gbaforge-new") <= 0) continue;
            // The first value says whether the folder exists. The second says whether its ini
            // carries the stamp.
            var (present, ours, crc, title) = await Ps3Sender.Installed(ftp, game, ct);
            if (!(present && ours)) continue;
            var hasSaves = await ftp.Size(game + "/USRDIR/saves/rom.sav") > 0;
            // A game whose ini has no title is listed under its title ID.
            found.Add(new InstalledGame(ids[i], title.Length > 0 ? title : ids[i], crc, hasSaves));
        }
        progress?.Invoke(1);
        // Titles that compare equal are ordered by title ID, so the order is the same on every
        // read.
        return found.OrderBy(g => g.Title, StringComparer.CurrentCultureIgnoreCase)
                    .ThenBy(g => g.TitleId, StringComparer.Ordinal)
                    .ToList();
    }

    /// <summary>The folder save backups go to unless another is chosen.</summary>
    public static string DefaultBackupFolder() => PackJob.FolderBesideApp("Save backups");

    /// <summary>
    /// Copies every file in each game's saves folder into a new dated folder under
    /// <paramref name="root"/>, one folder per game, with a note of its title ID, crc32 and title.
    /// A game that isn't ours, or isn't the one listed, is skipped; if nothing was copied, the dated
    /// folder is removed again.
    /// </summary>
    public static async Task<Backup> BackUpSaves(
        string host, IReadOnlyList<InstalledGame>? games, string root,
        Action<string, double>? progress = null, CancellationToken ct = default)
    {
        // With no list given, reading the PS3 fills the first 30% of progress and copying fills
        // the rest.
        games ??= await List(host, f => progress?.Invoke(Localizer.Translate("Reading the PS3…"), 0.3 * f), ct);
        // Hyphens stand in for colons, which Windows won't allow in a folder name. The invariant
        // culture keeps the digits and calendar fixed.
        var stamp = DateTime.Now.ToString("yyyy-MM-dd HH-mm-ss", CultureInfo.InvariantCulture);
        var folder = Path.Combine(root, stamp);
        // A name already taken gets " (2)", then " (3)" and so on, so an earlier backup is never
        // written into.
        for (var n = 2; Directory.Exists(folder) || File.Exists(folder); n++)
            folder = Path.Combine(root, $"{stamp} ({n})");
        using var ftp = new Ps3Ftp(host);
        await ftp.Connect(ct);
        var done = 0;
        var files = 0;
        var bad = Path.GetInvalidFileNameChars();
        try
        {
            for (var i = 0; i < games.Count; i++)
            {
                var g = games[i];
                // Example: the 3rd of 4 games reports 0.3 + 0.7 × 2/4 = 0.65.
                progress?.Invoke(g.Title, 0.3 + 0.7 * i / Math.Max(1, games.Count));
                var (present, ours, crc, _) = await Ps3Sender.Installed(ftp, Root + "/" + g.TitleId, ct);
                if (!present || !ours) continue;
                // A listed game with an empty crc32 is backed up on its title ID alone.
                if (g.Crc32.Length > 0 && !crc.Equals(g.Crc32, StringComparison.OrdinalIgnoreCase)) continue;   // not this game on this PS3
                var saves = Root + "/" + g.TitleId + "/USRDIR/saves";
                var names = await ftp.ListNames(saves, ct);
                if (names == null || names.Count == 0) continue;
                // BackupGames finds this game again only if the name ends in "[title ID]".
                var dir = Path.Combine(folder, Path.GetFileNameWithoutExtension(PackJob.OutputName(g.Title, g.TitleId)));
                var here = 0;
                try
                {
                    foreach (var name in names)
                    {
                        ct.ThrowIfCancellationRequested();
                        // Names Windows can't use, and subfolders, are skipped rather than failing
                        // the backup.
                        if (name.IndexOfAny(bad) >= 0 || await ftp.DirectoryExists(saves + "/" + name)) continue;
                        var data = await ftp.Download(saves + "/" + name, 64 * 1024 * 1024, ct);
                        // A file the download gives nothing back for is skipped.
                        if (data == null) continue;
                        // The game's folder is made only once a first file has arrived.
                        Directory.CreateDirectory(dir);
                        await File.WriteAllBytesAsync(Path.Combine(dir, name), data, ct);
                        here++;
                    }
                }
                catch                                   // leave nothing half-written behind
                {
                    // Only this game's folder goes. Games already finished stay unless no file at
                    // all was copied. The original exception is rethrown either way.
                    try { if (Directory.Exists(dir)) Directory.Delete(dir, true); } catch { }
                    throw;
                }
                if (here == 0) continue;
                // The note goes last, so a folder with a note holds a complete copy. Its "crc32="
                // line is what BackupGames reads back.
                await File.WriteAllTextAsync(Path.Combine(dir, BackupInfo),
                    $"title_id={g.TitleId}\ncrc32={g.Crc32}\ntitle={g.Title}\n", ct);
                done++;
                files += here;
            }
        }
        finally
        {
            // This also runs on cancel or failure. The dated folder is removed only when no file
            // was copied.
            if (files == 0)                             // don't leave an empty folder behind
            {
                try { if (Directory.Exists(folder)) Directory.Delete(folder, true); } catch { }
            }
        }
        progress?.Invoke("", 1);
        // The folder is returned even when it was removed for being empty.
        return new Backup(done, files, folder);
    }

    /// <summary>
    /// The games a folder of backups (as written by <see cref="BackUpSaves"/>) holds: each one's
    /// folder and title ID, taken off the folder's name. The folder may be one game's backup or hold
    /// several; the crc32 comes from the backup's note when there is one.
    /// </summary>
    public static List<(string Folder, string TitleId, string Crc32)> BackupGames(string folder)
    {
        var found = new List<(string, string, string)>();
        IEnumerable<string> via;
        // A folder whose own name ends in "[title ID]" is one game's backup. Otherwise its
        // subfolders are read, and a missing folder gives none.
        if (!BackupFolderName().IsMatch(Path.GetFileName(folder.TrimEnd('\\', '/'))))
        {
            if (!Directory.Exists(folder)) via = Enumerable.Empty<string>();
            else via = Directory.GetDirectories(folder).OrderBy(d => d, StringComparer.OrdinalIgnoreCase);
        }
        else via = new[] { folder };
        foreach (var dir in via)
        {
            var m = BackupFolderName().Match(Path.GetFileName(dir.TrimEnd('\\', '/')));
            if (!m.Success) continue;
            var crc = "";
            var infoFile = Path.Combine(dir, BackupInfo);
            if (File.Exists(infoFile))
            {
                foreach (var l in File.ReadAllLines(infoFile))
                    if (l.StartsWith("crc32=", StringComparison.Ordinal))
                        crc = l[6..].Trim().ToUpperInvariant();
            }
            found.Add((dir, m.Groups[1].Value, crc));
        }
        return found;
    }

    /// <summary>
    /// Puts the saves of a backup folder back on the PS3. A backup whose game isn't in
    /// <paramref name="games"/>, or isn't the same game, is left out. Each game's files go up as
    /// .gbaforge-new copies first and replace the originals only once all of them are up; an auto.ss
    /// the backup doesn't have is removed.
    /// </summary>
    public static async Task<Restore> RestoreSaves(
        string host, string folder, IReadOnlyList<InstalledGame> games,
        Action<string, double>? progress = null, CancellationToken ct = default)
    {
        var backups = BackupGames(folder);
        var skipped = new List<string>();
        var bad = Path.GetInvalidFileNameChars();
        using var ftp = new Ps3Ftp(host);
        await ftp.Connect(ct);
        var done = 0;
        var files = 0;
        for (var i = 0; i < backups.Count; i++)
        {
            var (dir, id, crc) = backups[i];
            var fromFolder = Path.GetFileName(dir.TrimEnd('\\', '/'));
            var g = games.FirstOrDefault(x => x.TitleId == id);
            // A backup without a crc32 is put back on its title ID alone.
            if (g == null || crc.Length > 0 && !crc.Equals(g.Crc32, StringComparison.OrdinalIgnoreCase))
            {
                skipped.Add(fromFolder);
                continue;
            }
            progress?.Invoke(g.Title, (double)i / Math.Max(1, backups.Count));
            // The note, leftover .gbaforge-new copies and files over 64 MiB, the cap a backup
            // downloads, are never uploaded.
            var names = Directory.GetFiles(dir).Select(Path.GetFileName).OfType<string>()
                .Where(n => n != BackupInfo && n.IndexOfAny(bad) < 0 &&
                            !n.EndsWith(".gbaforge-new", StringComparison.OrdinalIgnoreCase) &&
                            new FileInfo(Path.Combine(dir, n)).Length <= 64 * 1024 * 1024).ToList();
            if (names.Count == 0) { skipped.Add(fromFolder); continue; }
            var saves = Root + "/" + id + "/USRDIR/saves";
            // The saves folder may not exist yet on a game that has never saved.
            await ftp.MakeDirectory(saves);
            // Every file goes up beside its original first; none is replaced until all are up.
            var up = new List<string>();
            try
            {
                foreach (var n in names)
                {
                    ct.ThrowIfCancellationRequested();
                    // A name is added before its upload, so a copy that went up only in part is
                    // deleted too.
                    up.Add(n);
                    await ftp.Upload(saves + "/" + n + ".gbaforge-new",
                        await File.ReadAllBytesAsync(Path.Combine(dir, n), ct), null, ct);
                }
            }
            catch
            {
                foreach (var n in up)
                {
                    // A failed delete is ignored here. The originals haven't been touched yet.
                    try { await ftp.Delete(saves + "/" + n + ".gbaforge-new"); } catch { }
                }
                throw;
            }
            try
            {
                foreach (var n in names)
                {
                    var to = saves + "/" + n;
                    // A delete that fails is fine when the file is already absent, since a
                    // negative size means it isn't there.
                    if (!await ftp.Delete(to) && await ftp.Size(to) >= 0)
                        throw new Ps3Exception(Localizer.Translate("The PS3 wouldn't delete {0}.", to));
                    await ftp.Rename(to + ".gbaforge-new", to);
                }
                // The result of this delete is not checked; a missing auto.ss is no error.
                if (!names.Contains(AutoState, StringComparer.OrdinalIgnoreCase))
                    await ftp.Delete(saves + "/" + AutoState);
            }
            catch (Ps3Exception e)
            {
                // Only Ps3Exception is reworded. Cancellation and local file errors pass through
                // as they are. Restoring again uploads every file afresh.
                throw new Ps3Exception(Localizer.Translate("Putting the saves back stopped half way, at {0} ({1}). " +
                                           "Restore the backup again to finish it.",
                    g.Title, e.Message.TrimEnd('.')));
            }
            done++;
            files += names.Count;
        }
        progress?.Invoke("", 1);
        return new Restore(done, files, skipped);
    }

    /// <summary>
    /// Takes a game off the PS3: its folder, just that one, where nothing else that's been put on
    /// the PS3 is touched. One that isn't a GBA Forge for PS3 game, or isn't the game that was
    /// listed (its crc32 differs), is <i>refused</i>, not removed.
    /// </summary>
    public static async Task Remove(string host, string titleId, string? crc32 = null,
        CancellationToken ct = default)
    {
        if (!TitleIdName().IsMatch(titleId))
            throw new Ps3Exception(Localizer.Translate("\"{0}\" isn't a title ID.", titleId));
        using var ftp = new Ps3Ftp(host);
        await ftp.Connect(ct);
        var game = Root + "/" + titleId;
        var (present, ours, crc, _) = await Ps3Sender.Installed(ftp, game, ct);
        // A title ID with no folder on the PS3 is nothing to remove and returns quietly.
        if (!present) return;
        if (!ours)
            throw new Ps3Exception(Localizer.Translate("{0} on the PS3 isn't a game made by GBA Forge for PS3, so it's " +
                                       "left as it is.", titleId));
        // With no crc32 given, any stamped game is removed. An empty one matches only an ini
        // without a crc.
        if (crc32 != null && !crc32.Equals(crc, StringComparison.OrdinalIgnoreCase))
            throw new Ps3Exception(Localizer.Translate("{0} on this PS3 isn't the game that was listed, so it's left as it " +
                                       "is. Read the PS3 again.", titleId));
        // The whole folder goes, leftover .gbaforge-new copies and saves included.
        await ftp.DeleteTree(game, ct);
    }

    /// <summary>How many games and files a backup saved, and the folder it saved them in.</summary>
    public sealed record Backup(int Games, int Files, string Folder);
    /// <summary>How many games and files went back, and the folders that were left alone.</summary>
    public sealed record Restore(int Games, int Files, List<string> Skipped);
}
