using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using GBAForge.Core;

namespace GBAForge.Tests;

/// <summary>The art search's stand-in (stubs/art/server.py) on a free port, with ArtSearch pointed at it.</summary>
public sealed class ArtStand : IDisposable
{
    public const string Key = "test-key";
    private readonly Process server;

    public ArtStand()
    {
        // Binding to port 0 makes the OS pick a free port. The listener is stopped at once so the
        // Python server can take that number.
        var free = new TcpListener(IPAddress.Loopback, 0);
        free.Start();
        int port = ((IPEndPoint)free.LocalEndpoint).Port;
        free.Stop();
        // The script gets the port and the key as arguments. UseShellExecute is false so the
        // interpreter is started directly.
        server = Process.Start(new ProcessStartInfo("/usr/bin/python3", $"\"{Path.Combine(Make.Repo(), "stubs", "art", "server.py")}\" {port} {Key}")
        { UseShellExecute = false })!;
        // Waits for the server to answer before any request is sent, or up to 20 seconds before
        // throwing.
        Make.WaitForPort(port);
        // These assignments go to ArtSearch itself, not to an instance. Every later ArtSearch call
        // in the test run goes to this server.
        ArtSearch.DatBase = $"http://127.0.0.1:{port}/dat/";
        ArtSearch.ThumbBase = $"http://127.0.0.1:{port}/thumbs/";
        ArtSearch.GridBase = $"http://127.0.0.1:{port}/grid/";
    }

    public void Dispose()
    {
        // The kill and the wait of up to five seconds are best-effort. An exception here, for
        // example from a process that has already exited, is swallowed.
        try { server.Kill(); server.WaitForExit(5000); } catch { }
    }
}

public class ArtSearchTests(ArtStand art) : IClassFixture<ArtStand>
{
    [Fact]
    public async Task FindsAndDownloadsArtAsTheSearchBoxDoes()
    {
        var rom = RomInfo.Load(Make.File(Make.Folder(), "wars.gba", Make.Gba("ADVANCE WARS", "AWRE")));
        var dat = await ArtSearch.Dat(rom.Platform);
        // A CRC, a game code and free text are given together. Two names come back for the text
        // "advance wars".
        var names = ArtSearch.Match(dat, rom.Crc32, rom.GameCode, "advance wars");
        Assert.Equal(new[] { "Advance Wars (USA)", "Advance Wars 2 - Black Hole Rising (USA)" }, names);
        // With CRC 0 and an empty game code, only the words "Kirby dream" are left to match on.
        Assert.Equal(new[] { "Kirby - Nightmare in Dream Land (USA)" }, ArtSearch.Match(dat, 0, "", "Kirby dream"));

        var results = ArtSearch.Libretro(rom.Platform, names, forIcon: true);
        Assert.Equal(("Title screen", "Advance Wars (USA)"), (results[0].Kind, results[0].Game));
        var path = await ArtSearch.Download(results[0]);
        Assert.Equal(ArtSearch.CacheFolder(), Path.GetDirectoryName(path));
        using var picture = Image.FromFile(path);
        Assert.Equal(new Size(160, 120), picture.Size);
    }

    [Fact]
    public async Task DownloadFallsBackToThePictureWithoutItsRevision()
    {
        var r = ArtSearch.Libretro("GBA", ["Metroid Fusion (USA) (Rev 1)"], forIcon: false)[0];
        // The exact "(Rev 1)" URL fetches nothing, so Fetch returns null rather than throwing.
        Assert.Null(await ArtSearch.Fetch(r.Url));
        // Download still produces a file, so it retries with the name stripped of its revision.
        Assert.True(File.Exists(await ArtSearch.Download(r)));
        var gone = ArtSearch.Libretro("GBA", ["Nothing Like It (USA)"], forIcon: false)[0];
        // When even that fails, Download throws ArtSearchException instead of returning null.
        await Assert.ThrowsAsync<ArtSearchException>(() => ArtSearch.Download(gone));
    }

    [Fact]
    public async Task SteamGridOffersTheGamesPicturesButNsfwOnes()
    {
        var icons = await ArtSearch.SteamGrid(ArtStand.Key, "metroid", forIcon: true);
        Assert.Equal(new[] { "Logo", "Grid", "Grid" }, icons.Select(r => r.Kind));
        Assert.All(icons, r => Assert.Equal("Metroid Fusion", r.Game));
        // With forIcon false, the same search gives a single result.
        Assert.Single(await ArtSearch.SteamGrid(ArtStand.Key, "metroid", forIcon: false));
        var picture = await ArtSearch.Fetch(icons[0].ThumbUrl);
        Assert.NotNull(picture);
    }

    [Fact]
    public async Task SteamGridRefusesAWrongKey()
    {
        var e = await Assert.ThrowsAsync<ArtSearchException>(() => ArtSearch.SteamGrid("wrong", "metroid", true));
        Assert.Equal("SteamGridDB didn't accept the API key in Settings.", e.Message);
    }

    [Fact]
    public async Task FetchRefusesWhatIsNotAPicture()
    {
        var e = await Assert.ThrowsAsync<ArtSearchException>(() => ArtSearch.Fetch(ArtSearch.DatBase + Uri.EscapeDataString("Nintendo - Game Boy.dat")));
        Assert.Contains("isn't an image", e.Message);
    }
}
