using FluentFTP;

namespace GBAForge.Core;

/// <summary>webMAN MOD's FTP server on the PS3 (port 21, anonymous), as the PS3 work uses it.</summary>
public sealed class Ps3Ftp : IDisposable
{
    private readonly AsyncFtpClient client;

    public Ps3Ftp(string host)
    {
        client = new AsyncFtpClient(host, "anonymous", "anonymous", 21);
        client.Config.ConnectTimeout = 10000;
        client.Config.ReadTimeout = 30000;
        client.Config.DataConnectionConnectTimeout = 10000;
        client.Config.DataConnectionReadTimeout = 30000;
    }

    public Task Connect(CancellationToken ct) => client.Connect(ct);

    /// <summary>The names in a folder, or null where the folder isn't there.</summary>
    public async Task<List<string>?> ListNames(string path, CancellationToken ct)
    {
        if (!await client.DirectoryExists(path, ct)) return null;
        return (await client.GetListing(path, ct)).Select(i => i.Name).ToList();
    }

    /// <summary>A file's size in bytes; negative where it isn't there.</summary>
    public Task<long> Size(string path) => client.GetFileSize(path, -1);

    public Task<bool> DirectoryExists(string path) => client.DirectoryExists(path);

    /// <summary>A file's bytes, or null where it isn't there or is larger than <paramref name="maxBytes"/>.</summary>
    public async Task<byte[]?> Download(string path, long maxBytes, CancellationToken ct)
    {
        long size = await client.GetFileSize(path, -1, ct);
        if (size < 0 || size > maxBytes) return null;
        return await client.DownloadBytes(path, ct);
    }

    public async Task Upload(string path, byte[] data, IProgress<double>? progress, CancellationToken ct)
    {
        var status = await client.UploadBytes(data, path, FtpRemoteExists.Overwrite, true,
            progress == null ? null : new Progress<FtpProgress>(p => progress.Report(p.Progress / 100)), ct);
        if (status != FtpStatus.Success)
            throw new Ps3Exception(Localizer.Translate("The PS3 wouldn't take {0}.", path));
    }

    /// <summary>Deletes a file; false where nothing was deleted.</summary>
    public async Task<bool> Delete(string path)
    {
        if (!await client.FileExists(path)) return false;
        await client.DeleteFile(path);
        return true;
    }

    public Task Rename(string from, string to) => client.Rename(from, to);

    /// <summary>Makes a folder and any missing above it; one that is there already is no error.</summary>
    public Task MakeDirectory(string path) => client.CreateDirectory(path, true);

    public Task DeleteTree(string path, CancellationToken ct) => client.DeleteDirectory(path, ct);

    public void Dispose() => client.Dispose();
}
