using System.Drawing;
using GBAForge.Core;

namespace GBAForge.UI;

/// <summary>One row in the list. It stays even as its files come and go, so it never jumps around.</summary>
sealed class GameItem
{
    /// <summary>
    /// Both must be given when an item is made; required turns leaving either out into a compile
    /// error.
    /// </summary>
    public required RomInfo Rom;
    public required GameJob Job;

    public Image? Thumb;          // the cover art, shown small; null falls back to the big letter
    public int ThumbVersion;      // bumps each time a new image is read, so a slow read can't overwrite a newer one
    public GameJob? Built;        // what was last put into the project, for the Remove button

    public ItemStatus Status = ItemStatus.Ready;
    public string Message = "";   // what it says next to its letter, if not blank
    public string? Output;        // where the finished .pkg ended up
    public double Progress;       // -1 while there's no count to show
}
