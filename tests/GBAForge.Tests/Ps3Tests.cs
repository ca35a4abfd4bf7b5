/*
 * Runs the sender and the PS3 game listing against the shared Ps3Stand at the loopback address.
 * Each test packs a PKG from a generated ROM the way the window does, sends it, and then inspects
 * the game folder the stand exposes. Tests in the ps3 collection share the stand and are not run
 * in parallel with each other.
 */
using System.Text;
using GBAForge.Core;

namespace GBAForge.Tests;

[Collection("ps3")]
public class Ps3Tests(Ps3Stand ps3)
{
    const string Host = "127.0.0.1";
    readonly string dir = Make.Folder();

    /// <summary>A PKG built the way the window builds one, and the job it was built from.</summary>
    (GameJob, string) Built(string titleId, string title, int seed, string? music = null)
    {
        var job = new GameJob
        {
            RomPath = Make.File(dir, titleId + ".gba", Make.Gba(seed: seed)), Title = title, TitleId = titleId, Snd0Path = music,
        };
        return (job, LauncherBundle.Load(LauncherBundle.DefaultFolder()).Pack(job, dir, null, null, default).OutputPath);
    }

    /// <summary>
    /// The a =&gt; a() callback runs whatever action the sender hands it at once, on the calling
    /// thread.
    /// </summary>
    static Task<Ps3Sender.Outcome> Send(GameJob job, string pkg, bool removePkg = false) =>
        Ps3Sender.Send(job, pkg, a => a(), null, Host, default, removePkg);

    [Fact]
    public async Task TestFindsThePs3()
    {
        Assert.True(await Ps3Sender.Test(Host));
    }

    [Fact]
    public async Task SendInstallsThenUpdatesKeepingTheSave()
    {
        // A 36-byte buffer with a RIFF WAVE header, which the pack accepts as the game's music, as
        // the SND0.AT3 check after the send shows.
        var at3 = new byte[36];
        Encoding.ASCII.GetBytes("RIFF").CopyTo(at3, 0);
        Encoding.ASCII.GetBytes("WAVEfmt ").CopyTo(at3, 8);
        at3[16] = 16; at3[20] = 0x70; at3[21] = 0x02;
        BitConverter.GetBytes(48000).CopyTo(at3, 24);
        var (job, pkg) = Built("GBAF10001", "Sent Game", 1, Make.File(dir, "m.at3", at3));
        Assert.Equal(Ps3Sender.Outcome.Installed, await Send(job, pkg));
        var game = ps3.Game("GBAF10001");
        Assert.True(File.Exists(Path.Combine(game, "SND0.AT3")));
        Assert.StartsWith("[gbaforge]", File.ReadAllText(Path.Combine(game, "USRDIR", "gbaforge.ini")));
        Directory.CreateDirectory(Path.Combine(game, "USRDIR", "saves"));
        File.WriteAllText(Path.Combine(game, "USRDIR", "saves", "rom.sav"), "my save");
        // This write needs USRDIR/fonts to exist after the install, and the stray file checks that
        // an update clears files the new PKG doesn't bring.
        File.WriteAllText(Path.Combine(game, "USRDIR", "fonts", "Old.ttf"), "old font");

        // Repacking with no music and a new title means the update must drop SND0.AT3 and change
        // the listed title, while the saves folder survives.
        job.Snd0Path = null;
        job.Title = "Sent Game II";
        pkg = LauncherBundle.Load(LauncherBundle.DefaultFolder()).Pack(job, dir, null, null, default).OutputPath;
        Assert.Equal(Ps3Sender.Outcome.Updated, await Send(job, pkg, removePkg: true));
        Assert.Equal("my save", File.ReadAllText(Path.Combine(game, "USRDIR", "saves", "rom.sav")));
        Assert.False(File.Exists(Path.Combine(game, "SND0.AT3")));
        Assert.False(File.Exists(Path.Combine(game, "USRDIR", "fonts", "Old.ttf")));
        Assert.False(File.Exists(pkg));
        // No staging files with the .gbaforge-new suffix may be left once the update completes.
        Assert.Empty(Directory.GetFiles(game, "*.gbaforge-new", SearchOption.AllDirectories));
        var listed = Assert.Single(await Ps3Games.List(Host), g => g.TitleId == "GBAF10001");
        // The listed CRC is the ROM's CRC32 as eight upper-case hex digits, and HasSave is true
        // because of the rom.sav written above.
        Assert.Equal(("Sent Game II", Crc32.Compute(Make.Gba(seed: 1)).ToString("X8"), true), (listed.Title, listed.Crc32, listed.HasSave));
    }

    [Fact]
    public async Task SendLeavesAFolderThatIsNotOursAlone()
    {
        var game = ps3.Game("GBAF10002");
        Directory.CreateDirectory(game);
        File.WriteAllText(Path.Combine(game, "PARAM.SFO"), "someone else's");
        var (job, pkg) = Built("GBAF10002", "Mine", 2);
        // A folder holding a PARAM.SFO the tool didn't write makes the send throw. That file stays
        // as the folder's only content, and the game stays out of the list.
        await Assert.ThrowsAsync<Ps3Exception>(() => Send(job, pkg));
        Assert.Equal(new[] { Path.Combine(game, "PARAM.SFO") }, Directory.GetFiles(game, "*", SearchOption.AllDirectories));
        Assert.DoesNotContain(await Ps3Games.List(Host), g => g.TitleId == "GBAF10002");
    }

    [Fact]
    public async Task BacksUpRestoresAndRemoves()
    {
        var (job, pkg) = Built("GBAF10003", "Saved Game", 3);
        await Send(job, pkg);
        var saves = Path.Combine(ps3.Game("GBAF10003"), "USRDIR", "saves");
        Directory.CreateDirectory(saves);
        File.WriteAllText(Path.Combine(saves, "rom.sav"), "level 5");
        File.WriteAllText(Path.Combine(saves, "auto.ss"), "state");
        var games = (await Ps3Games.List(Host)).Where(g => g.TitleId == "GBAF10003").ToList();

        var backup = await Ps3Games.BackUpSaves(Host, games, Path.Combine(dir, "backups"));
        // One game and two files, rom.sav and auto.ss, kept under a folder named "Title [ID]".
        Assert.Equal((1, 2), (backup.Games, backup.Files));
        var one = Path.Combine(backup.Folder, "Saved Game [GBAF10003]");
        Assert.Equal("level 5", File.ReadAllText(Path.Combine(one, "rom.sav")));

        File.WriteAllText(Path.Combine(saves, "rom.sav"), "level 1");
        // Deleting auto.ss from the backup shows that a restore replaces the saves folder: the
        // PS3's auto.ss goes, and only one file is counted.
        File.Delete(Path.Combine(one, "auto.ss"));
        var put = await Ps3Games.RestoreSaves(Host, backup.Folder, games);
        Assert.Equal((1, 1), (put.Games, put.Files));
        Assert.Equal("level 5", File.ReadAllText(Path.Combine(saves, "rom.sav")));
        Assert.False(File.Exists(Path.Combine(saves, "auto.ss")));

        // Remove refuses a CRC that doesn't match the installed game, and deletes the folder only
        // when given the listed one.
        await Assert.ThrowsAsync<Ps3Exception>(() => Ps3Games.Remove(Host, "GBAF10003", "00000000"));
        await Ps3Games.Remove(Host, "GBAF10003", games[0].Crc32);
        Assert.False(Directory.Exists(ps3.Game("GBAF10003")));
    }
}
