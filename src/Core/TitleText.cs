/*
 * Checks a title's text in two ways. Problem scans the UTF-16 code units and returns a translated
 * message for the first broken surrogate or control, format or separator character, or null if it
 * finds none. NotOnXmb walks the title's code points and collects each distinct one that OnXmb
 * rejects. OnXmb tests a code point against a hex range list that is parsed into number pairs when
 * the class is first used.
 */
using System.Globalization;
using System.Text;

namespace GBAForge.Core;

public static class TitleText
{
    // The code point ranges the XMB has symbols for.
    private const string XmbRanges =
        "0-7F,A0-107,10C-113,116-11B,11E-11F,122-123,127-12B,12E-131,136-137,139-13E,141-148,"
      + "14B-14D,150-15B,15E-165,168-16B,16E-173,178-17E,18F,192,1C0,1CD-1D4,1D6,1D8,1DA,1DC,"
      + "1F9,1FD,218-21B,251,254,259-25C,261,275,283,28C,292,2C6-2C7,2C9-2CB,2D0,2D8-2DD,"
      + "300-308,30A-30C,327-328,332,336,338,361,37A,384-38A,38C,38E-3A1,3A3-3CE,3D0-3D1,3D5,"
      + "3DB,401-40C,40E-44F,451-45C,45E-45F,490-493,496-497,49A-49D,4A2-4A3,4AE-4B3,4B8-4BB,"
      + "4C0,4D8-4D9,4E8-4E9,60C,61B,61F,621-63A,640-655,660-6ED,6F0-6FE,F00-F47,F49-F6A,"
      + "F71-F8B,F90-F97,F99-FBC,FBE-FCC,FCF,1200-16A8,1800-180E,1810-1819,1820-1877,"
      + "1880-18A9,1EBC-1EBD,2002-2003,2010-2016,2018-201A,201C-201E,2020-2022,2025-2026,2030,"
      + "2032-2033,2035,2039-203C,203E,2044,2049,2070,2074-2079,2080-2089,20AC,20AF,20DD,2100,"
      + "2103,2105,2109-210A,210F,2113,2116-2117,2121-2122,2126,212B,2135,2153-215E,2160-216B,"
      + "2170-217B,217F,2190-2199,21C4-21C6,21CC,21D0,21D2,21D4,21E6-21E9,2200,2202-2203,"
      + "2205-2208,220A-220B,220F,2211-2213,2215,2219-221A,221D-2220,2223,2225,2227-222E,"
      + "2234-2237,223C-223D,2243,2248,224C,2252,2260-2261,2264-2267,226A-226B,226E-226F,"
      + "2272-2273,2282-2283,2286-2287,2295-2299,229D-229E,22A0,22A5,22BF,22C5,22EE-22EF,2300,"
      + "2307,2312,244A,2460-24EA,2500-254B,2550-2573,2581-258F,2593-2595,25A0-25A2,25AA-25AB,"
      + "25B2-25B3,25B6-25B7,25BC-25BD,25C0-25C1,25C6-25C7,25C9-25CC,25CE-25CF,25E2-25E6,25EF,"
      + "2600-2603,2605-2606,2609,260E,2612,261C-261F,2640,2642,2660-266F,2702,271A,2756,"
      + "2776-277F,27A1,2E81,2E83-2E85,2E87-2E89,2E8B-2E90,2E92-2E99,2E9B,2E9F-2EA4,2EA6-2EAE,"
      + "2EB1-2EB3,2EB6-2EB7,2EB9,2EBB-2EC4,2EC6,2ECA,2ECC-2ECD,2ECF,2ED1-2ED2,2ED6-2ED8,"
      + "2EDD-2EDF,2EE4,2EE8-2EE9,2EEB,2EED,2EEF,2EF2-2EF3,2F00-2FD5,2FF0-2FFB,3000-3017,"
      + "301C-3029,3030,3033-3036,303E,3041-3094,309B-309E,30A1-30FE,3105-312C,3131-318E,"
      + "3190-319F,3200-321C,3220-3243,3260-327B,327F-32B0,32D0-32FE,3300-332B,332D-3357,3371,"
      + "337B-337F,3385-3389,338D-3390,3396-3398,339B-33A6,33B0-33B3,33C2,33C4,33C8,33CA-33CE,"
      + "33D1-33D2,33D4-33D5,33D7-33D8,33DA,3400-4DB5,4E00-9FA5,A000-A48C,A490-A4C6,AC00-D7A3,"
      + "E0C9-E0FF,E180-E1FF,E280-E2FF,E380-E3A6,E400-E577,E78D-E796,E7C7-E7C8,E7E7-E7F3,"
      + "E815-E864,F929,F92C,F979,F995,F9DC,F9E7,F9F1,FA0C-FA2D,FB00-FB04,FE30-FE44,FE49-FE52,"
      + "FE54-FE57,FE59-FE66,FE68-FE6B,FF01-FF5E,FF61-FF9F,FFE0-FFE6,FFE8";

    // Those ranges, parsed once into numbers so a lookup is a binary search.
    private static readonly (int First, int Last)[] xmb = XmbRanges.Split(',').Select(r =>
    {
        // An entry is either one hex code point or an inclusive "first-last" pair. For example,
        // "A0-107" gives (160, 263) and "18F" gives (399, 399).
        int dash = r.IndexOf('-');
        int first = int.Parse(dash < 0 ? r : r[..dash], NumberStyles.HexNumber);
        return (first, dash < 0 ? first : int.Parse(r[(dash + 1)..], NumberStyles.HexNumber));
    }).ToArray();

    // Whether a character on a title has a symbol on the XMB.
    public static bool OnXmb(int cp)
    {
        // The binary search only works while the ranges stay in ascending order and do not
        // overlap. An entry inserted out of order makes some lookups miss.
        int lo = 0, hi = xmb.Length - 1;
        while (lo <= hi)
        {
            // Each step halves the window. A value below the range goes left, a value above goes
            // right, and a value inside it is a match.
            int mid = (lo + hi) >> 1;
            if (cp < xmb[mid].First) hi = mid - 1;
            else if (cp > xmb[mid].Last) lo = mid + 1;
            else return true;
        }
        // The code point falls in a gap between ranges. For example, 0x108 lies after A0-107 and
        // before 10C-113.
        return false;
    }

    // What to call a character that should not be on a title, in words a person understands.
    private static string Name(int cp) => cp switch
    {
        '\t' => Localizer.Translate("a tab"),
        '\n' or '\r' or '\x85' or 0x2028 or 0x2029 => Localizer.Translate("a line break"),
        _ => Localizer.Translate("an invisible character"),
    };

    /// <summary>
    /// What is wrong with a title, said back - or nothing where nothing is to be said: a broken
    /// surrogate, or a control, format or separator character.
    /// </summary>
    public static string? Problem(string title)
    {
        // The scan stops at the first problem, so only one fault is reported per call.
        for (int i = 0; i < title.Length; i++)
        {
            char c = title[i];
            // A valid pair skips its low half. The category check below then runs on the high
            // surrogate, whose category is Surrogate, so the pair passes.
            if (char.IsHighSurrogate(c) && i + 1 < title.Length && char.IsLowSurrogate(title[i + 1])) i++;
            else if (char.IsSurrogate(c)) return Localizer.Translate("The title has a broken character in it (U+{0:X4}): type that part again.", (int)c);
            // Ordinary spaces have the SpaceSeparator category, so they pass this check.
            var cat = char.GetUnicodeCategory(c);
            // IsControl covers tab, CR, LF and U+0085. Format covers zero-width characters such as
            // U+200B, and the two separator categories are U+2028 and U+2029.
            if (char.IsControl(c) || cat == UnicodeCategory.Format
             || cat == UnicodeCategory.LineSeparator || cat == UnicodeCategory.ParagraphSeparator)
                return Localizer.Translate("The title has {0} in it (U+{1:X4}), which a PS3 title can't have: take it out.", Name(c), (int)c);
        }
        // An empty title also reaches here and is treated as having no problem.
        return null;
    }

    /// <summary>
    /// The characters in a title the XMB has no symbol for, each listed once.
    /// </summary>
    public static List<string> NotOnXmb(string title)
    {
        // The list keeps characters in the order they first appear.
        var missing = new List<string>();
        // EnumerateRunes turns an unpaired surrogate into U+FFFD, which lies outside every range,
        // so it is listed. Control runes are skipped here.
        foreach (Rune rune in title.EnumerateRunes())
            if (!Rune.IsControl(rune) && !OnXmb(rune.Value))
            {
                string s = rune.ToString();
                // Duplicates are found by comparing the rune's text, so a repeated character
                // appears once.
                if (!missing.Contains(s)) missing.Add(s);
            }
        // The list is empty when the XMB covers every character.
        return missing;
    }
}
