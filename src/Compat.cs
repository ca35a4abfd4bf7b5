// What net48 lacks and no package brings: the regex source generator's implementing parts, Rune with
// string.EnumerateRunes, and LINQ's Select on a MatchCollection.
using System.Collections.Concurrent;
using System.Reflection;
using System.Text.RegularExpressions;

namespace System.Text.RegularExpressions
{
    /// <summary>Marks a partial method whose Regex is built from this pattern (by <see cref="GeneratedRegexes"/> here).</summary>
    [AttributeUsage(AttributeTargets.Method)]
    internal sealed class GeneratedRegexAttribute(string pattern, RegexOptions options = RegexOptions.None) : Attribute
    {
        public string Pattern { get; } = pattern;
        public RegexOptions Options { get; } = options;
    }

    internal static class GeneratedRegexes
    {
        private static readonly ConcurrentDictionary<(Type, string), Regex> made = new();

        /// <summary>The Regex of <paramref name="type"/>'s method <paramref name="method"/>, from its attribute, made once.</summary>
        public static Regex Get(Type type, string method) => made.GetOrAdd((type, method), key =>
        {
            var a = key.Item1.GetMethod(key.Item2, BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public, null, Type.EmptyTypes, null)!
                .GetCustomAttribute<GeneratedRegexAttribute>()!;
            return new Regex(a.Pattern, a.Options | RegexOptions.Compiled);
        });
    }

    internal static class MatchCollections
    {
        public static IEnumerable<TResult> Select<TResult>(this MatchCollection matches, Func<Match, TResult> selector) =>
            matches.Cast<Match>().Select(selector);
    }
}

namespace System.Text
{
    /// <summary>One Unicode scalar value; an unpaired surrogate reads as U+FFFD, as in .NET.</summary>
    internal readonly struct Rune(int value)
    {
        public int Value { get; } = value;
        public static bool IsControl(Rune r) => r.Value < 0x20 || r.Value is >= 0x7F and <= 0x9F;
        public override string ToString() => char.ConvertFromUtf32(Value);
    }

    internal static class RuneStrings
    {
        public static IEnumerable<Rune> EnumerateRunes(this string s)
        {
            for (var i = 0; i < s.Length; i++)
            {
                if (char.IsHighSurrogate(s[i]) && i + 1 < s.Length && char.IsLowSurrogate(s[i + 1]))
                    yield return new Rune(char.ConvertToUtf32(s[i], s[++i]));
                else
                    yield return new Rune(char.IsSurrogate(s[i]) ? 0xFFFD : s[i]);
            }
        }
    }
}

namespace GBAForge.Core
{
    public static partial class Ps3Games
    {
        private static partial Regex TitleIdName() => GeneratedRegexes.Get(typeof(Ps3Games), nameof(TitleIdName));
        private static partial Regex BackupFolderName() => GeneratedRegexes.Get(typeof(Ps3Games), nameof(BackupFolderName));
    }

    public static partial class TitleIds
    {
        private static partial Regex IdRegex() => GeneratedRegexes.Get(typeof(TitleIds), nameof(IdRegex));
        private static partial Regex SonyRegex() => GeneratedRegexes.Get(typeof(TitleIds), nameof(SonyRegex));
    }

    public static partial class Localizer
    {
        private static partial Regex Holes() => GeneratedRegexes.Get(typeof(Localizer), nameof(Holes));
    }

    public static partial class ArtSearch
    {
        private static partial Regex GameName() => GeneratedRegexes.Get(typeof(ArtSearch), nameof(GameName));
        private static partial Regex RomCrc() => GeneratedRegexes.Get(typeof(ArtSearch), nameof(RomCrc));
        private static partial Regex RomSerial() => GeneratedRegexes.Get(typeof(ArtSearch), nameof(RomSerial));
        private static partial Regex Revision() => GeneratedRegexes.Get(typeof(ArtSearch), nameof(Revision));
    }
}
