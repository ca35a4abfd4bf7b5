using System.Diagnostics;
using System.Net.Sockets;
using System.Text;
using GBAForge.Core;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace GBAForge.Tests;

/// <summary>Small ROMs, folders and the repository's stand-ins for the tests.</summary>
static class Make
{
    public static string Folder()
    {
        // A GUID in the name makes each folder unique. Nothing here deletes it.
        var dir = Path.Combine(Path.GetTempPath(), "gbaforge-test-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }

    /// <summary>A GBA cartridge header with a valid checksum; <paramref name="seed"/> makes its CRC its own.</summary>
    public static byte[] Gba(string title = "TEST GAME", string code = "ATSE", int seed = 0, int size = 0x10000)
    {
        var d = new byte[size];
        d[3] = 0xEA;
        // Filler for bytes 4 to 0x9F, so the area before the title is not all zero.
        for (int i = 4; i < 0xA0; i++) d[i] = (byte)(0x24 + i);
        Encoding.ASCII.GetBytes(title).CopyTo(d, 0xA0);
        Encoding.ASCII.GetBytes(code).CopyTo(d, 0xAC);
        Encoding.ASCII.GetBytes("01").CopyTo(d, 0xB0);
        d[0xB2] = 0x96;
        int sum = 0;
        for (int i = 0xA0; i <= 0xBC; i++) sum += d[i];
        // The GBA header complement check: for a sum of 0x1E7, -(0x1E7 + 0x19) & 0xFF gives 0x00.
        d[0xBD] = (byte)(-(sum + 0x19) & 0xFF);
        // The seed is written at 0x200, outside the summed range. It changes the file's CRC but
        // not the header checksum.
        BitConverter.GetBytes(seed).CopyTo(d, 0x200);
        return d;
    }

    /// <summary>A Game Boy (or Colour) cartridge header with a valid checksum.</summary>
    public static byte[] Gb(string title, bool colour)
    {
        var d = new byte[0x8000];
        new byte[] { 0xCE, 0xED, 0x66, 0x66 }.CopyTo(d, 0x104);
        Encoding.ASCII.GetBytes(title).CopyTo(d, 0x134);
        // 0x80 at 0x143 is the Colour flag.
        if (colour) d[0x143] = 0x80;
        d[0x14B] = 0x01;
        int sum = 0;
        // The Game Boy header checksum: for each byte from 0x134 to 0x14C, x = x − byte − 1, kept
        // to eight bits.
        for (int i = 0x134; i <= 0x14C; i++) sum = (sum - d[i] - 1) & 0xFF;
        d[0x14D] = (byte)sum;
        return d;
    }

    public static string File(string folder, string name, byte[] data)
    {
        var path = Path.Combine(folder, name);
        System.IO.File.WriteAllBytes(path, data);
        return path;
    }

    public static string Repo()
    {
        var dir = AppContext.BaseDirectory;
        while (!Directory.Exists(Path.Combine(dir, "stubs"))) dir = Path.GetDirectoryName(dir.TrimEnd('/'))!;
        return dir;
    }

    /// <summary>Waits until something answers on 127.0.0.1:<paramref name="port"/>.</summary>
    public static void WaitForPort(int port)
    {
        // Tries every 100 ms for up to 20 seconds.
        for (var sw = Stopwatch.StartNew(); sw.Elapsed < TimeSpan.FromSeconds(20); Thread.Sleep(100))
        {
            // Any completed connection counts as up.
            try { using var c = new TcpClient("127.0.0.1", port); return; }
            catch (SocketException) { }
        }
        throw new TimeoutException("nothing answered on port " + port);
    }
}

/// <summary>The PS3 stand-in (stubs/ps3/run), started once over a folder of its own.</summary>
public sealed class Ps3Stand : IDisposable
{
    public readonly string Root = Make.Folder();
    private readonly Process server;

    public string Game(string titleId) => Path.Combine(Root, "dev_hdd0", "game", titleId);

    public Ps3Stand()
    {
        // The script is given the folder it serves as its root.
        server = Process.Start(new ProcessStartInfo("bash", $"\"{Path.Combine(Make.Repo(), "stubs", "ps3", "run")}\" \"{Root}\"")
        {
            UseShellExecute = false, RedirectStandardError = true, RedirectStandardOutput = true,
        })!;
        server.ErrorDataReceived += (_, _) => { };
        // Both redirected pipes are read asynchronously, so the child can't block on a full pipe.
        server.BeginErrorReadLine();
        server.BeginOutputReadLine();
        Make.WaitForPort(21);
        Thread.Sleep(300);
        if (server.HasExited) throw new InvalidOperationException("the PS3 stand-in didn't start: is port 21 taken?");
    }

    public void Dispose()
    {
        try { server.Kill(); server.WaitForExit(5000); } catch { }
    }
}

/// <summary>
/// Test classes marked [Collection("ps3")] share one Ps3Stand for the whole run.
/// </summary>
[CollectionDefinition("ps3")]
public sealed class Ps3Collection : ICollectionFixture<Ps3Stand> { }
