namespace GBAForge.Core;

/// One game: the ROM, its identity and art, and the launcher's options. The UI builds
/// one and hands it to Pack; tests build one directly.
public sealed class GameJob
{
    public string RomPath = "";
    public string Title = "";
    public string TitleId = "";
    public GameOptions Options = new GameOptions();
    /// <summary>
    /// Icon0Path, Pic1Path and Snd0Path start null when unset; Copy and SameAs treat them as plain
    /// strings.
    /// </summary>
    public string Icon0Path;
    public string Pic1Path;
    public string Snd0Path;

    /// <summary>
    /// Options is copied through GameOptions.Copy, so editing the copy never changes the original's
    /// options.
    /// </summary>
    public GameJob Copy() => new()
    {
        RomPath = RomPath,
        Title = Title,
        TitleId = TitleId,
        Icon0Path = Icon0Path,
        Pic1Path = Pic1Path,
        Snd0Path = Snd0Path,
        Options = Options.Copy(),
    };
    /// Deep value comparison (the UI uses this to ask about unsaved game settings).
    public bool SameAs(GameJob o) =>
        RomPath == o.RomPath && Title == o.Title && TitleId == o.TitleId &&
        Icon0Path == o.Icon0Path && Pic1Path == o.Pic1Path && Snd0Path == o.Snd0Path &&
        Options.SameAs(o.Options);
}

public sealed class PackResult
{
    public string OutputPath = "";
    public long Size;
    public uint Crc32;
    public string ContentId = "";
    public List<string> Warnings = new List<string>();
}
