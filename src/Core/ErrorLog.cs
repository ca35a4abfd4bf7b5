using System.Globalization;
using System.Text;

namespace GBAForge.Core;

/// One place any front end writes "something went wrong" to.
///
/// Never throws (logging about a throw can't itself throw) and never prompts: the file is
/// "gbaforge-errors.log" beside the title registry, or in the temp folder when that can't be found.
public static class ErrorLog
{
    public static string FilePath()
    {
        try
        {
            // GetDirectoryName yields null for a root path, so Combine throws; that, like any
            // failure of DefaultPath, lands in the temp folder.
            return Path.Combine(Path.GetDirectoryName(TitleRegistry.DefaultPath())!, "gbaforge-errors.log");
        }
        catch (Exception)
        {
            return Path.Combine(Path.GetTempPath(), "gbaforge-errors.log");
        }
    }
    /// A failure that's an expected branch (bad ROM, missing file, cancelled art search), which every
    /// call site already words as a legible message: not a bug report, no log.
    public static bool Expected(Exception e) =>
        e is RomException or ArtException or MusicException or PackException or LauncherException
            or Ps3Exception or ArtSearchException or IOException or UnauthorizedAccessException;

    /// <summary>
    /// Serialises the size check, the roll and the append, so two threads in this process can't
    /// both roll the file or interleave a record.
    /// </summary>
    static readonly object gate = new();
    /// <summary>
    /// 512 * 1024 = 524,288 bytes. A record is only checked before appending, so the live file can
    /// pass this by one record.
    /// </summary>
    private const long MaxBytes = 512 * 1024;

    /// Appends a timestamped record tagged with where the failure was caught, rolling the file once it
    /// crosses 512 KiB. Returns the path written so the caller can say so.
    public static string Write(string where, Exception e)
    {
        string dest = FilePath();
        try
        {
            lock (gate)
            {
                FileInfo file = new(dest);
                // The roll overwrites any earlier gbaforge-errors.old.log, so at most two files'
                // worth of history stays on disk.
                if (file.Exists && file.Length > MaxBytes)
                    File.Move(dest, Path.ChangeExtension(dest, ".old.log"), overwrite: true);
                File.AppendAllText(dest,
                                   new StringBuilder()
                                       .Append('[')
                                       .Append(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture))
                                       .Append("] ")
                                       .Append("GBA Forge for PS3 ")
                                       .Append(typeof(ErrorLog).Assembly.GetName().Version?.ToString(3))
                                       .Append(", ")
                                       .Append(where)
                                       .AppendLine()

                                       .Append(Environment.OSVersion)
                                       .Append(", .NET ")
                                       .Append(Environment.Version)
                                       .AppendLine()

                                       .AppendLine($"{e}")
                                       .AppendLine()

                                       .ToString(),

                                   Encoding.UTF8);
            }
        }
        catch (Exception) { }
        // Returned even when the write failed, so the path shown to the user may not hold this
        // record.
        return dest;
    }

    /// The whole "an error occurred" sentence a front end shows on an unexpected failure, logging it:
    /// the exception's own message word for word (with any AggregateException's unwrapped) for an
    /// Expected one, else one generic line naming the log.
    public static string Describe(string where, Exception e)
    {
        // Only an AggregateException with exactly one inner is unwrapped; one with several is
        // judged and logged as a whole.
        if (e is AggregateException { InnerExceptions: [var u] })
            e = u;
        if (Expected(e))
            return e.Message;
        string log = Write(where, e);
        return Localizer.Translate("Something unexpected went wrong ({0}: {1}). The details are in {2}.", e.GetType().Name, e.Message, log);
    }
}
