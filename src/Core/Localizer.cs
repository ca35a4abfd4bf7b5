using System.Globalization;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;

namespace GBAForge.Core;

/// Interface localization. Strings are written in English (Translate) and looked up in the catalog
/// embedded as lang.<code>.txt for the current language.
public static partial class Localizer
{
    /// An interface language: its code, its native name and its English name.
    public sealed record Language(string Code, string Native, string English);

    /// <summary>
    /// SystemLanguage only returns codes listed here; Use takes any code that has an embedded
    /// catalog.
    /// </summary>
    public static readonly Language[] All = {
        new("en", "English", "English"),
        new("es", "Español", "Spanish"),
        new("pt", "Português", "Portuguese"),
        new("fr", "Français", "French"),
        new("de", "Deutsch", "German"),
        new("it", "Italiano", "Italian"),
        new("nl", "Nederlands", "Dutch"),
        new("pl", "Polski", "Polish"),
        new("tr", "Türkçe", "Turkish"),
        new("da", "Dansk", "Danish"),
        new("id", "Bahasa Indonesia", "Indonesian"),
        new("ar", "العربية", "Arabic"),
        new("ru", "Русский", "Russian"),
        new("zh", "中文 (简体)", "Chinese (Simplified)"),
        new("zh-Hant", "中文 (繁體)", "Chinese (Traditional)"),
        new("ja", "日本語", "Japanese"),
        new("ko", "한국어", "Korean"),
    };

    public static string Current { get; private set; } = "en";

    private static Dictionary<string, string>? table;

    [DllImport("kernel32.dll")]
    private static extern ushort GetUserDefaultUILanguage();

    /// <summary>
    /// Arabic is the only right-to-left language listed.
    /// </summary>
    public static bool Rtl => Current == "ar";

    /// <summary>
    /// Matches holes such as {0}, {1,5} or {2:0.0}, capturing only the index.
    /// </summary>
    [GeneratedRegex(@"\{(\d+)(?:[,:][^}]*)?\}")] private static partial Regex Holes();
    /// <summary>
    /// Sorted index list: "Pick {1} of {0}" and "{0}:{1}" both give "0,1", so a translation may
    /// reorder holes. Repeats count, "{0}{0}" gives "0,0".
    /// </summary>
    private static string Holes(string s) => string.Join(",", Holes().Matches(s).Select(m => m.Groups[1].Value).OrderBy(x => x));

    public static void Use(string code)
    {
        if (string.IsNullOrEmpty(code) || code == "auto")
            code = SystemLanguage();
        // a code with no catalog yet falls back to English rather than shipping a half translation
        table = code == "en" ? null : Load(code);
        // Current is "en" whenever no catalog loaded, so it always names the language actually
        // shown.
        Current = table != null || code == "en" ? code : "en";
    }

    public static string SystemLanguage()
    {
        ushort lang;
        int primary;
        try
        {
            lang = GetUserDefaultUILanguage();
            // The low 10 bits of a LANGID are the primary language; the bits above select the
            // sublanguage.
            primary = lang & 0x3ff;
        }
        catch
        {
            // Any failure calling into kernel32, such as running off Windows, means English.
            return "en";
        }
        // Traditional and Simplified Chinese share primary 4 and differ only in the full LANGID.
        if (primary == 4 && lang is 1028 or 3076 or 5124 or 31748)
            return "zh-Hant";
        var two = primary switch
        {
            10 => "es",
            22 => "pt",
            12 => "fr",
            7 => "de",
            16 => "it",
            19 => "nl",
            21 => "pl",
            31 => "tr",
            6 or 20 => "da",
            33 => "id",
            1 => "ar",
            25 => "ru",
            4 => "zh",
            17 => "ja",
            18 => "ko",
            _ => "en",
        };
        // Returns English if a mapped code is ever dropped from All.
        return All.Any(l => l.Code == two) ? two : "en";
    }

    private static Dictionary<string, string>? Load(string code)
    {
        using var s = Assembly.GetExecutingAssembly()
                                 .GetManifestResourceStream($"lang.{code}.txt");
        if (s == null)
            return null;
        Dictionary<string, string> dic = new(StringComparer.Ordinal);
        using StreamReader r = new(s);
        while (r.ReadLine() is { } line)
        {
            if (line.Length == 0 || line[0] == '#')
                continue;
            var tab = line.IndexOf('\t');
            // Lines with no tab, or starting with one, carry no English key and are skipped.
            if (tab <= 0)
                continue;
            // A literal \n in the catalog stands for a newline on both sides of the tab.
            var english = line[..tab].Replace("\\n", "\n");
            var result = line[(tab + 1)..].Replace("\\n", "\n");
            // a hole set differing from English would make string.Format() throw on the result at any use
            if (result.Length > 0 && Holes(english) == Holes(result))
                dic[english] = result;
        }
        return dic;
    }

    public static string Translate(string english) =>
        table != null && table.TryGetValue(english, out var r) ? r : english;

    public static string Translate(string english, params object[] args)
    {
        var s = Translate(english);
        try
        {
            return string.Format(CultureInfo.CurrentCulture, s, args);
        }
        catch (FormatException)
        {
            // A translation that still fails to format falls back to the English text; if that
            // fails too, the FormatException propagates.
            return string.Format(CultureInfo.CurrentCulture, english, args);
        }
    }

    /// Picks the singular or plural English sentence by n and translates it, with n as {0} and
    /// the further arguments after it.
    public static string Plural(long n, string one, string many, params object[] more) =>
        Translate(n == 1 ? one : many, [n, ..more]);
}
