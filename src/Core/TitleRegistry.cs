using System.Text.Json;

namespace GBAForge.Core;

/// <summary>Which title IDs have been handed out, and which title each one is for.</summary>
public sealed class TitleRegistry
{
    private static readonly object fileGate = new();
    public sealed class Entry
    {
        public string Title { get; set; } = "";
        /// <summary>The ROM's CRC-32 as eight hex digits.</summary>
        public string Crc32 { get; set; } = "";
        /// <summary>yyyy-MM-dd of when the title was built.</summary>
        public string Built { get; set; } = "";
    }
    private readonly string path;
    private readonly object gate = new();
    /// <summary>
    /// After construction, entries is read only under gate.
    /// </summary>
    private Dictionary<string, Entry> entries = new();
    public TitleRegistry(string path)
    {
        this.path = path;
        // An unreadable registry starts empty; the error is logged.
        try { entries = Read(path); }
        catch (Exception e) { entries = new(); ErrorLog.Write("reading " + Path.GetFileName(path), e); }
    }
    // A missing file is an empty registry; entries without a CRC or a title are dropped.
    private static Dictionary<string, Entry> Read(string path) => File.Exists(path)
        ? (JsonSerializer.Deserialize<Dictionary<string, Entry>>(File.ReadAllText(path)) ?? new())
            .Where(kv => kv.Value is not null && !string.IsNullOrEmpty(kv.Value.Crc32) && !string.IsNullOrEmpty(kv.Value.Title))
            .ToDictionary(kv => kv.Key, kv => kv.Value)
        : new();

    /// <summary>
    /// Keys use the default ordinal comparer, so title IDs are case-sensitive here.
    /// </summary>
    public bool Has(string titleId) { lock (gate) return entries.ContainsKey(titleId); }
    /// <summary>
    /// An unknown ID gives an empty string, not null.
    /// </summary>
    public string TitleOf(string titleId) { lock (gate) return entries.TryGetValue(titleId, out var e) ? e.Title : ""; }

    public static string DefaultPath()
    {
        string primary = Path.Combine(AppContext.BaseDirectory, "gbaforge-titles.json");
        // Probe results are cached per folder for the life of the process, so a folder that
        // becomes writable later is not checked again.
        if (CanWrite(AppContext.BaseDirectory)) return primary;
        // Read-only app folder: keep the registry somewhere writable.
        string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GBAForge");
        // This throws if the folder can't be created; DefaultPath does not catch it.
        Directory.CreateDirectory(dir);
        return Path.Combine(dir, "gbaforge-titles.json");
    }
    private static readonly System.Collections.Concurrent.ConcurrentDictionary<string, bool> writable = new(StringComparer.OrdinalIgnoreCase);
    internal static bool CanWrite(string dir) => writable.GetOrAdd(dir, (d) =>
    {
        // Leaves no trace even with the cleanup below failing: the OS drops the file when the stream closes.
        var probe = Path.Combine(d, $".gbaforge-write-test-{Guid.NewGuid():N}");
        // Any exception outside these three types propagates out of CanWrite and leaves nothing
        // cached.
        try { using var f = File.Create(probe, 1, FileOptions.DeleteOnClose); return true; }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or NotSupportedException) { return false; }
        finally { try { File.Delete(probe); } catch { } }
    });
    /// <summary>Keeps <paramref name="titleId"/> as built today for this title and ROM, and saves the registry
    /// (write then swap, so a crash mid-write can't leave a truncated file).</summary>
    public void Record(string titleId, string title, uint crc32)
    {
        lock (gate)
        {
            entries[titleId] = new Entry
            {
                Title = title,
                Crc32 = crc32.ToString("X8"),
                Built = DateTime.Now.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture),
            };
            var json = JsonSerializer.Serialize(entries, new JsonSerializerOptions { WriteIndented = true });
            lock (fileGate)
            {
                string tmp = path + ".tmp";
                File.WriteAllText(tmp, json);
                File.Move(tmp, path, overwrite: true);
            }
        }
    }
    /// <summary>True if <paramref name="titleId"/> is already registered for a different ROM (different CRC).</summary>
    public bool TakenByOther(string titleId, uint crc32) { lock (gate) return entries.TryGetValue(titleId, out var e) && !string.Equals(e.Crc32, crc32.ToString("X8"), StringComparison.OrdinalIgnoreCase); }
}
