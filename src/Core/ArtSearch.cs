using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace GBAForge.Core;

/// <summary>One picture we found: from libretro-thumbnails or SteamGridDB, for a game's icon or a game's box.</summary>
public sealed record ArtResult(string Source, string Kind, string Game,
    string ThumbUrl, string Url, string? AltUrl = null);

/// <summary>One game in a No-Intro dat: its name and the checksum of its exact cartridge file.</summary>
public sealed record DatGame(string Name, uint Crc32, string Serial);

/// <summary>
/// Finds a picture for a game: No-Intro names from libretro-database, pictures from libretro-thumbnails or
/// SteamGridDB. Nothing is ever uploaded: only the game's name goes out, in a search or in a picture's address.
/// </summary>
public static partial class ArtSearch
{
    public static string DatBase = Environment.GetEnvironmentVariable("GBAFORGE_DAT_BASE") ?? "https://raw.githubusercontent.com/libretro/libretro-database/master/metadat/no-intro/";
    public static string ThumbBase = Environment.GetEnvironmentVariable("GBAFORGE_THUMB_BASE") ?? "https://thumbnails.libretro.com/";
    public static string GridBase = Environment.GetEnvironmentVariable("GBAFORGE_GRID_BASE") ?? "https://www.steamgriddb.com/api/v2/";

    static readonly Lazy<HttpClient> http = new(() => new HttpClient
    {
        Timeout = TimeSpan.FromSeconds(30),
        DefaultRequestHeaders = { UserAgent = { new ProductInfoHeaderValue(
            "GBAForgeForPS3", typeof(ArtSearch).Assembly.GetName().Version?.ToString(3) ?? "1") } },
    });
    public static HttpClient Http => http.Value;

    public static string CacheFolder() => PackJob.FolderBesideApp("Art cache");

    /// <summary>
    /// Every platform other than GB and GBC, unknown ones included, is treated as Game Boy Advance.
    /// </summary>
    public static string SystemName(string platform) => platform switch
    {
        "GB" => "Nintendo - Game Boy",
        "GBC" => "Nintendo - Game Boy Color",
        _ => "Nintendo - Game Boy Advance",
    };

    /// <summary>Pulls the game names and their CRC32 checksums out of a clrmamepro-style No-Intro dat.</summary>
    [GeneratedRegex("^\\s*name\\s+\"((?:[^\"\\\\]|\\\\.)*)\"\\s*$")]
    private static partial Regex GameName();

    [GeneratedRegex("\\bcrc\\s+([0-9A-Fa-f]{8})\\b")]
    private static partial Regex RomCrc();

    [GeneratedRegex("\\bserial\\s+\"([^\"]*)\"\\s")]
    private static partial Regex RomSerial();

    public static List<DatGame> ParseDat(string text)
    {
        var result = new List<DatGame>();
        string? game = null;
        foreach (var raw in text.Split('\n'))
        {
            var line = raw.TrimEnd('\r');
            var m = GameName().Match(line);
            if (m.Success) { game = m.Groups[1].Value.Replace("\\\"", "\""); continue; }
            // Rom lines before any name line, or after the current game's first rom with a CRC,
            // are skipped.
            if (game is null || !line.TrimStart().StartsWith("rom (")) continue;
            var crc = RomCrc().Match(line);
            if (!crc.Success) continue;
            var serial = RomSerial().Match(line);
            result.Add(new DatGame(game, Convert.ToUInt32(crc.Groups[1].Value, 16),
                serial.Success ? serial.Groups[1].Value : ""));
            // This takes exactly one entry per game: the first rom line that has a CRC.
            game = null;
        }
        return result;
    }

    public static async Task<List<DatGame>> Dat(string platform, CancellationToken ct = default)
        => ParseDat(await Http.GetStringAsync(DatBase + Uri.EscapeDataString(SystemName(platform) + ".dat"), ct));

    /// <summary>Lowercases, drops accents and turns punctuation into spaces, so "Pokémon - FireRed" and "POKEMON FIRERED" match.</summary>
    static string Fold(string s)
    {
        // Each character here maps to the one at the same index in Plain, so the two strings must
        // stay equal in length.
        const string Accented = "ÀÁÂÃÄÅàáâãäåĀāĂăĄąÇçĆćČčĎďĐđÈÉÊËèéêëĒēĖėĘęĚěÌÍÎÏìíîïĪīĮįİıŁłÑñŃńŇňÒÓÔÕÖØòóôõöøŌōŐőŘřŚśŠšŞşŤťÙÚÛÜùúûüŪūŮůŰűÝýÿŸŹźŻżŽž";
        const string Plain = "AAAAAAaaaaaaAaAaAaCcCcCcDdDdEEEEeeeeEeEeEeEeIIIIiiiiIiIiIiLlNnNnNnOOOOOOooooooOoOoRrSsSsSsTtUUUUuuuuUuUuUuYyyYZzZzZz";
        var b = new StringBuilder();
        foreach (var c in s)
        {
            var i = Accented.IndexOf(c);
            var p = i >= 0 ? Plain[i] : c;
            // ß, Æ and Œ are not in the table and expand to two letters instead.
            if (p == 'ß') { b.Append("ss"); continue; }
            if (p is 'Æ' or 'æ') { b.Append("ae"); continue; }
            if (p is 'Œ' or 'œ') { b.Append("oe"); continue; }
            // A run of non-letters becomes a single space, never a leading one. For example,
            // "Pokémon - FireRed" becomes "pokemon firered".
            if (char.IsLetterOrDigit(p)) b.Append(char.ToLowerInvariant(p));
            else if (b.Length > 0 && b[^1] != ' ') b.Append(' ');
        }
        return b.ToString().Trim();
    }

    /// <summary>
    /// The names in the dat most likely to be this cartridge, best first: the ones with the cartridge's CRC32,
    /// then the ones whose serial is the four-letter game code in the cartridge header, then the ones holding
    /// every word of the query, shortest first.
    /// </summary>
    public static List<string> Match(List<DatGame> dat, uint crc, string gameCode, string query, int max = 8)
    {
        var names = new List<string>();
        // Each name keeps its first and best rank, so a CRC hit isn't repeated lower down as a
        // word hit.
        void add(string n) { if (!names.Contains(n)) names.Add(n); }
        foreach (var g in dat.Where(g => g.Crc32 == crc)) add(g.Name);
        if (gameCode.Length == 4)
            foreach (var g in dat.Where(g => g.Serial.Equals(gameCode, StringComparison.OrdinalIgnoreCase))) add(g.Name);
        // Single letters are dropped but single digits are kept, so "a" is ignored and "2" still
        // counts. w[0] exists because empty entries are removed.
        var words = Fold(query).Split(' ', StringSplitOptions.RemoveEmptyEntries)
            .Where(w => w.Length > 1 || char.IsDigit(w[0])).ToArray();
        if (words.Length > 0)
            foreach (var g in dat.Where(g =>
                        words.All(w => (" " + Fold(g.Name) + " ").Contains(" " + w)))
                     .OrderBy(g => g.Name.Length)) add(g.Name);
        return names.Take(max).ToList();
    }

    /// <summary>
    /// A revision, version, beta or prototype suffix of a dat name; the picture is also tried without it.
    /// </summary>
    [GeneratedRegex("\\s*\\((?:Rev [^)]*|v\\d[^)]*|Beta[^)]*|Proto[^)]*)\\)")]
    private static partial Regex Revision();

    /// <summary>
    /// libretro-thumbnails names its files with &amp;*/:`&lt;&gt;?\| replaced by _.
    /// </summary>
    public static string ThumbFileName(string name)
    {
        var b = new StringBuilder(name);
        foreach (var c in "&*/:`<>?\\|")
            b.Replace(c, '_');
        return b.ToString();
    }

    public static List<ArtResult> Libretro(string platform, IEnumerable<string> names, bool forIcon)
    {
        var system = Uri.EscapeDataString(SystemName(platform));
        // The folder order sets the result order. Icons prefer title screens, then box art.
        var chosen = forIcon
            ? (new[] { "Named_Titles", "Named_Boxarts", "Named_Snaps" }, new[] { "Title screen", "Box art", "Screenshot" })
            : (new[] { "Named_Titles", "Named_Snaps", "Named_Boxarts" }, new[] { "Title screen", "Screenshot", "Box art" });
        var results = new List<ArtResult>();
        for (var kind = 0; kind < chosen.Item1.Length; kind++)
        {
            var folder = chosen.Item1[kind];
            string Url(string n) => $"{ThumbBase}{system}/{folder}/{Uri.EscapeDataString(ThumbFileName(n))}.png";
            foreach (var n in names)
            {
                // For example, "Game (USA) (Rev 1)" becomes "Game (USA)". AltUrl stays null when
                // nothing is stripped.
                var bare = Revision().Replace(n, "").Trim();
                var url = Url(n);
                results.Add(new("libretro", chosen.Item2[kind], n, url, url, bare != n ? Url(bare) : null));
            }
        }
        return results;
    }

    /// <summary>
    /// Searches SteamGridDB for the name, then takes the logos and grids of the first three hits when it's an icon
    /// or their heroes when it's a box.
    /// </summary>
    public static async Task<List<ArtResult>> SteamGrid(string key, string query, bool forIcon, CancellationToken ct = default)
    {
        var results = new List<ArtResult>();
        if (string.IsNullOrWhiteSpace(key) || string.IsNullOrWhiteSpace(query)) return results;
        async Task<JsonElement> Get(string path) => await GridGet(key, path, ct);

        foreach (var hit in Items(await Get("search/autocomplete/" + Uri.EscapeDataString(query.Trim()))).Take(3))
        {
            if (!hit.TryGetProperty("id", out var idProp) || !idProp.TryGetInt32(out var id)) continue;
            var name = hit.TryGetProperty("name", out var nm) ? nm.GetString() ?? "" : "";
            if (forIcon)
            {
                results.AddRange(ParseGridItems(await Get($"logos/game/{id}"), name, "Logo").Take(8));
                results.AddRange(ParseGridItems(await Get($"grids/game/{id}?dimensions=460x215,920x430"), name, "Grid").Take(8));
            }
            else
                results.AddRange(ParseGridItems(await Get($"heroes/game/{id}"), name, "Hero").Take(8));
        }
        return results;
    }

    static async Task<JsonElement> GridGet(string key, string path, CancellationToken ct)
    {
        using var req = new HttpRequestMessage(HttpMethod.Get, GridBase + path);
        req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", key.Trim());
        using var resp = await Http.SendAsync(req, ct);
        if (resp.StatusCode == HttpStatusCode.Unauthorized)
            throw new ArtSearchException(Localizer.Translate("SteamGridDB didn't accept the API key in Settings."));
        resp.EnsureSuccessStatusCode();
        try
        {
            using var doc = JsonDocument.Parse(await resp.Content.ReadAsStringAsync(ct));
            // Clone is needed because the document is disposed on return. Unparsable JSON gives a
            // default element, which Items reads as no hits.
            return doc.RootElement.Clone();
        }
        catch (JsonException) { return default; }
    }

    static IEnumerable<JsonElement> Items(JsonElement root)
        => root.ValueKind == JsonValueKind.Object
            && root.TryGetProperty("data", out var data) && data.ValueKind == JsonValueKind.Array
            ? data.EnumerateArray() : Enumerable.Empty<JsonElement>();

    public static IEnumerable<ArtResult> ParseGridItems(JsonElement root, string game, string kind)
    {
        bool Flag(string p, JsonElement e) => e.TryGetProperty(p, out var v) && v.ValueKind == JsonValueKind.True;
        foreach (var it in Items(root))
        {
            // Items flagged nsfw, humor or epilepsy are never offered.
            if (Flag("nsfw", it) || Flag("humor", it) || Flag("epilepsy", it)) continue;
            var url = it.TryGetProperty("url", out var u) ? u.GetString() : null;
            var thumb = it.TryGetProperty("thumb", out var t) ? t.GetString() : null;
            if (!string.IsNullOrEmpty(url))
                yield return new("SteamGridDB", kind, game, string.IsNullOrEmpty(thumb) ? url : thumb, url);
        }
    }

    /// <summary>
    /// The picture itself, or null when it isn't there; checked to be one Windows can read and not too big.
    /// </summary>
    public static async Task<byte[]?> Fetch(string url, CancellationToken ct = default)
    {
        using var resp = await Http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct);
        if (resp.StatusCode == HttpStatusCode.NotFound) return null;
        resp.EnsureSuccessStatusCode();
        // 100 MiB is 104,857,600 bytes. A missing Content-Length makes this comparison false, so
        // the counting loop below still enforces the limit.
        if (resp.Content.Headers.ContentLength > 100 * 1024 * 1024)
            throw new ArtSearchException(Localizer.Translate("That picture is too big to use."));
        using var body = await resp.Content.ReadAsStreamAsync(ct);
        using var buf = new MemoryStream();
        var chunk = new byte[81920];
        int n;
        while ((n = await body.ReadAsync(chunk, ct)) > 0)
        {
            // This stops before the buffer ever holds more than the limit, even when the header
            // was absent or understated the size.
            if (buf.Length + n > 100 * 1024 * 1024) throw new ArtSearchException(Localizer.Translate("That picture is too big to use."));
            buf.Write(chunk, 0, n);
        }
        var data = buf.ToArray();
        try
        {
            using var stream = new MemoryStream(data);
            using var img = System.Drawing.Image.FromStream(stream, false, false);
            // Width times height is taken as a long so that, say, 50000 × 50000 cannot overflow an
            // int; 8000 × 8000 = 64,000,000 is the largest square allowed.
            if ((long)img.Width * img.Height > 64_000_000) // checked before anything decodes it at full size
                throw new ArtSearchException(Localizer.Translate("That picture is too big to use."));
        }
        catch (Exception ex) when (ex is ArgumentException or OutOfMemoryException or System.Runtime.InteropServices.ExternalException)
        {
            // The message names the unescaped last path segment, or the whole address when that
            // segment is empty.
            var name = Uri.TryCreate(url, UriKind.Absolute, out var u) ? Uri.UnescapeDataString(Path.GetFileName(u.AbsolutePath)) : url;
            throw new ArtSearchException(Localizer.Translate("{0} isn't an image Windows can read (PNG, JPG, BMP or GIF).", name.Length > 0 ? name : url));
        }
        return data;
    }

    /// <summary>
    /// Caches the picture under a name made from its address, with the extension its bytes show. Falls back to the
    /// picture without the revision suffix when the first one is missing or unreadable.
    /// </summary>
    public static async Task<string> Download(ArtResult r, CancellationToken ct = default)
    {
        ArtSearchException? unreadable = null;
        byte[]? data;
        // Only when there is an AltUrl is an unreadable first picture caught; its error is
        // rethrown if the fallback is also missing.
        try { data = await Fetch(r.Url, ct); }
        catch (ArtSearchException ex) when (r.AltUrl != null) { unreadable = ex; data = null; }
        if (data == null && r.AltUrl != null)
            data = await Fetch(r.AltUrl, ct);
        if (data == null) throw unreadable ?? new ArtSearchException(Localizer.Translate("That picture isn't there any more."));
        // The extension comes from the first bytes: FF D8 gives .jpg, "GI" gives .gif, and
        // anything else gives .png.
        var ext = data.Length > 3 && data[0] == 0xFF && data[1] == 0xD8 ? ".jpg"
                : data.Length > 3 && data[0] == 'G' && data[1] == 'I' ? ".gif" : ".png";
        // The first 16 hex digits (64 bits) of the SHA-1 of the main address, so the same address
        // always maps to the same cache file, even when the bytes came from AltUrl.
        var file = Convert.ToHexString(System.Security.Cryptography.SHA1.HashData(
            Encoding.UTF8.GetBytes(r.Url)))[..16].ToLowerInvariant() + ext;
        Directory.CreateDirectory(CacheFolder());
        var path = Path.Combine(CacheFolder(), file);
        // A unique temporary name per call means two downloads of the same address never write
        // into the same file, and the move puts the finished picture in place in one step.
        var part = $"{path}.{Guid.NewGuid():N}.part";
        try
        {
            await File.WriteAllBytesAsync(part, data, ct);
            // If the move fails but a file of the same length already sits at that path, it is
            // taken as the same picture written by another download, and its path is returned.
            File.Move(part, path, overwrite: true);
        }
        catch (IOException) when (File.Exists(path) && new FileInfo(path).Length == data.Length) { }
        finally { try { File.Delete(part); } catch { } }
        return path;
    }
}
