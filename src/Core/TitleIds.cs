using System.Text.RegularExpressions;
using System.Linq;

namespace GBAForge.Core;

/// <summary>PS3 title IDs are 4 uppercase letters + 5 digits, shown as "GBAF12345":
/// "GBAF" is our fixed prefix (Game Boy Advance Forge), the trailing five are randomized,
/// as on a real game.</summary>
public static partial class TitleIds
{
    public const string Prefix = "GBAF";
    [GeneratedRegex("^[A-Z]{4}[0-9]{5}$")]
    private static partial Regex IdRegex();
    /// <summary>
    /// A valid shape doesn't mean a usable ID; check IsReserved as well.
    /// </summary>
    public static bool IsValid(string id) => IdRegex().IsMatch(id);
    [GeneratedRegex("^(B[CL]|N[PL]|S[CL]|U[CL])[A-Z]{2}")]
    private static partial Regex SonyRegex();
    /// <summary>
    /// Only the four letters are tested, and the GBAF prefix never matches.
    /// </summary>
    public static bool IsReserved(string id) => SonyRegex().IsMatch(id);
    public static string ReservedMessage(string id) => Localizer.Translate("Title ID {0} is the kind real PS3 games use (disc or PlayStation Store): pick another, such as one starting with GBAF.", id);
    /// <summary>ID derived from the ROM's CRC-32: GBAF + CRC mod 100000, zero-padded to 5, so the same ROM keeps the same title ID on every reinstall.</summary>
    public static string Default(uint crc32) => $"{Prefix}{crc32 % 100000:D5}";
    /// <summary>The package's content ID (UP0001-&lt;title ID&gt;_00-GBAFORGExxxx0000), built from the title ID
    /// and the game code, or XXXX when the game code isn't four letters and digits.</summary>
    public static string ContentId(string titleId, string gameCode)
    {
        var up4 = new string((gameCode ?? "").ToUpperInvariant().Where(c => (c >= 'A' && c <= 'Z') || (c >= '0' && c <= '9')).ToArray());
        // Other characters are removed before the length test, so "ax-ve" gives "AXVE". A null or
        // empty code gives XXXX.
        if (up4.Length != 4) up4 = "XXXX";
        return $"UP0001-{titleId}_00-GBAFORGE{up4}0000";
    }
    /// <summary>Random ID not used by any title already on the console (checked
    /// against the XMB registry we maintain).</summary>
    public static string Random(Func<string, bool> taken, Random? rng = null)
    {
        rng ??= System.Random.Shared;
        // After 1000 random misses, a sequential walk from a fresh random start finds any ID still
        // free.
        for (int i = 0; i < 1000; i++)
        {
            string id = $"{Prefix}{rng.Next(100000):D5}";
            if (!taken(id)) return id;
        }
        return NextFree($"{Prefix}{rng.Next(100000):D5}", taken);
    }
    /// <summary>First free ID after <paramref name="id"/>, walking the five-digit space and wrapping round.</summary>
    public static string NextFree(string id, Func<string, bool> taken)
    {
        string prefix = id[..4];
        // id must have four prefix characters and then only digits, or int.Parse throws.
        int start = int.Parse(id[4..]);
        for (int step = 1; step <= 100000; step++)
        {
            // The count wraps round: after GBAF99999 comes GBAF00000. The last step tests the
            // starting ID itself.
            string next = $"{prefix}{(start + step) % 100000:D5}";
            if (!taken(next)) return next;
        }
        throw new InvalidOperationException("No free title ID left.");
    }
}
