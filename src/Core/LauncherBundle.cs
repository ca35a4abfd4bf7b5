using System.Security.Cryptography;
using System.Text.Json;

namespace GBAForge.Core;

/// The PS3 launcher on disk: the "launcher" folder shipped beside the program. <see cref="Load"/>
/// checks the interface format and the EBOOT's SHA-1 against launcher.json, and requires the
/// licence files and fonts every package carries.
public sealed class LauncherBundle
{
    /// <summary>
    /// Load refuses any launcher whose manifest states another format.
    /// </summary>
    public const int InterfaceFormat = 1;

    public string Folder { get; private init; } = "";
    public string Version { get; private init; } = "";
    /// The launcher's EBOOT bytes.
    public byte[] Eboot { get; private init; } = Array.Empty<byte>();
    /// mGBA's licence, the source offer and any other notices in the bundle's LICENSES folder:
    /// { file name → content }.
    public SortedDictionary<string, byte[]> Licenses { get; } = new SortedDictionary<string, byte[]>(StringComparer.Ordinal);
    /// The launcher's font files ("fonts/"): { file name → bytes }.
    public SortedDictionary<string, byte[]> Fonts { get; } = new SortedDictionary<string, byte[]>(StringComparer.Ordinal);

    public static string DefaultFolder() => Path.Combine(AppContext.BaseDirectory, "launcher");

    /// Reads the launcher bundle at <paramref name="folder"/>, or throws LauncherException naming
    /// what to do about it.
    public static LauncherBundle Load(string folder)
    {
        var eboot = Path.Combine(folder, "EBOOT.BIN");
        var manifest = Path.Combine(folder, "launcher.json");
        // Existence is checked before anything is read, so a missing folder gets its own message
        // rather than a read error.
        if (!Directory.Exists(folder) || !File.Exists(eboot))
            throw new LauncherException(Localizer.Translate(
                "The PS3 launcher is missing: {0} isn't there. Keep the launcher folder from the GBA Forge for PS3 zip next to GBAForgeForPS3.exe.",
                eboot));
        if (!File.Exists(manifest))
            throw new LauncherException(Localizer.Translate(
                "The PS3 launcher's launcher.json is missing from {0}. Unpack the GBA Forge for PS3 zip again.", folder));

        Manifest m;
        try
        {
            // A manifest holding JSON null yields a default Manifest, whose format 0 then fails
            // the format check.
            m = JsonSerializer.Deserialize<Manifest>(File.ReadAllText(manifest)) ?? new Manifest();
        }
        catch (Exception e)
        {
            // Any read or parse failure becomes a LauncherException, which ErrorLog treats as
            // expected and does not log.
            throw new LauncherException(Localizer.Translate("launcher.json can't be read ({0}).", e.Message));
        }
        if (m.interface_format != InterfaceFormat)
            throw new LauncherException(Localizer.Translate(
                "The PS3 launcher is interface format {0}; this GBA Forge for PS3 writes format {1}. Use the launcher folder that came with this GBA Forge for PS3.",
                m.interface_format, InterfaceFormat));
        var bytes = File.ReadAllBytes(eboot);
        // ToHexString gives upper case, so case is ignored; a manifest without eboot_sha1 never
        // matches.
        if (!string.Equals(Convert.ToHexString(SHA1.HashData(bytes)), m.eboot_sha1, StringComparison.OrdinalIgnoreCase))
            throw new LauncherException(Localizer.Translate(
                "The PS3 launcher's EBOOT.BIN doesn't match launcher.json (damaged or swapped). Unpack the GBA Forge for PS3 zip again."));
        LauncherBundle b = new()
        {
            Folder = folder,
            Version = m.launcher_version ?? "?",
            Eboot = bytes,
        };
        var licenses = Path.Combine(folder, "LICENSES");
        // Only these two files are required; every other top-level file in LICENSES is carried
        // too.
        if (!Directory.Exists(licenses)
            || !File.Exists(Path.Combine(licenses, "mGBA-MPL-2.0.txt"))
            || !File.Exists(Path.Combine(licenses, "SOURCE-OFFER.txt")))
            throw new LauncherException(Localizer.Translate(
                "The launcher's LICENSES folder is incomplete ({0}): every PKG must carry mGBA's licence and the source offer.", licenses));
        // Only top-level files are read; subfolders are ignored. Keys are bare file names.
        foreach (var f in Directory.GetFiles(licenses).OrderBy(f => f, StringComparer.Ordinal))
            b.Licenses[Path.GetFileName(f)] = File.ReadAllBytes(f);
        var fonts = Path.Combine(folder, "fonts");
        // Only DejaVuSans.ttf is required; a missing fonts folder fails here before GetFiles could
        // throw.
        if (!File.Exists(Path.Combine(fonts, "DejaVuSans.ttf")))
            throw new LauncherException(Localizer.Translate(
                "The launcher's fonts folder is missing ({0}): the PS3 menus need it. Unpack the GBA Forge for PS3 zip again.", fonts));
        foreach (var f in Directory.GetFiles(fonts).OrderBy(f => f, StringComparer.Ordinal))
            b.Fonts[Path.GetFileName(f)] = File.ReadAllBytes(f);
        return b;
    }

    /// <summary>Builds <paramref name="job"/>'s PKG with this launcher into <paramref name="outputFolder"/>, reporting
    /// the fraction done.</summary>
    public PackResult Pack(GameJob job, string outputFolder, IProgress<double>? progress, TitleRegistry? registry,
        CancellationToken ct) => PackJob.Build(job, this, outputFolder, registry, (_, f) => progress?.Report(f), ct);

    /// <summary>
    /// Property names must match launcher.json's keys exactly: System.Text.Json matches names
    /// case-sensitively by default.
    /// </summary>
    private sealed class Manifest
    {
        public string? launcher_version { get; set; }
        public int interface_format { get; set; }
        public string? eboot_sha1 { get; set; }
    }
}

public sealed class LauncherException : Exception
{
    public LauncherException(string message) : base(message) { }
}
