/*
 * Checks the Spanish catalog two ways. It switches the shared Localizer language and reads plain,
 * formatted and plural text. It also scans every C# file under src for literals passed to
 * Translate or Plural, and requires each of those literals to be a key in the embedded Spanish
 * catalog.
 */
using System.Text.RegularExpressions;
using GBAForge.Core;

namespace GBAForge.Tests;

public class LocalizerTests
{
    [Fact]
    public void SpanishComesFromItsCatalogAndAnotherLanguageStaysEnglish()
    {
        try
        {
            Localizer.Use("es");
            Assert.Equal("es", Localizer.Current);
            Assert.Equal("Añadir juegos", Localizer.Translate("Add games"));
            Assert.Equal("Conectado a la PS3 en 127.0.0.1.", Localizer.Translate("Connected to the PS3 at {0}.", "127.0.0.1"));
            Assert.Equal("3 juegos en la lista", Localizer.Plural(3, "{0} game in the list", "{0} games in the list"));
            // A language with no catalog falls back to English, and Current then reports "en"
            // rather than the code that was asked for.
            Localizer.Use("fr");
            Assert.Equal(("en", "Add games"), (Localizer.Current, Localizer.Translate("Add games")));
        }
        finally { Localizer.Use("en"); }
    }

    const string Literal = @"""(?:[^""\\]|\\.)*""";
    const string Joined = Literal + @"(?:\s*\+\s*" + Literal + ")*";

    /// <summary>Every string literal the code hands to Translate or Plural (joined where it is split with +).</summary>
    static IEnumerable<string> Passed(string code)
    {
        // A first argument without quotes, such as a count with at most one level of parentheses,
        // is skipped. Group 1 is the first literal and group 2 a literal right after it, as in
        // Plural(n, "{0} game", "{0} games"), while Translate("At {0}.", host) fills only group 1.
        var call = new Regex(@"\b(?:Translate|Plural)\(\s*(?:[^,()""]+(?:\([^()]*\))?\s*,\s*)?(" + Joined + @")(?:\s*,\s*(" + Joined + "))?");
        foreach (Match m in call.Matches(code))
            foreach (var g in new[] { m.Groups[1], m.Groups[2] }.Where(g => g.Success))
                yield return string.Concat(Regex.Matches(g.Value, Literal).Cast<Match>().Select(p => Regex.Unescape(p.Value[1..^1])));
    }

    [Fact]
    public void EveryStringTheCodeTranslatesHasASpanishLine()
    {
        using var s = typeof(Localizer).Assembly.GetManifestResourceStream("lang.es.txt")!;
        // Keys are the text before the first tab on lines not starting with #, with a written \n
        // turned into a newline so they compare with the unescaped code literals.
        var catalog = new StreamReader(s).ReadToEnd().Split('\n').Where(l => l.Length > 0 && l[0] != '#' && l.IndexOf('\t') > 0)
            .Select(l => l[..l.IndexOf('\t')].Replace("\\n", "\n")).ToHashSet();
        var code = Directory.GetFiles(Path.Combine(Make.Repo(), "src"), "*.cs", SearchOption.AllDirectories).Select(File.ReadAllText);
        var passed = code.SelectMany(Passed).Where(t => t.Length > 0).Distinct().ToList();
        // Guards the scan itself, since a regex that matched nothing would let the next assertion
        // pass.
        Assert.True(passed.Count > 300, "the scan found too few strings");
        Assert.Empty(passed.Where(t => !catalog.Contains(t)));
    }
}
