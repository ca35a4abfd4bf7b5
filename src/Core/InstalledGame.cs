namespace GBAForge.Core;

/// <summary>A game of ours on the PS3: its folder's title ID, the title and ROM crc32 its gbaforge.ini gives,
/// and whether it has a save yet.</summary>
public sealed record InstalledGame(string TitleId, string Title, string Crc32, bool HasSave);
