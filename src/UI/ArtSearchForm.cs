using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using GBAForge.Core;

namespace GBAForge.UI;

/// <summary>
/// Finds, for one game, the picture to use as its icon or as its backdrop, from libretro's databases and,
/// with a key in Settings, SteamGridDB. The title starts out typed with the game's own name, the search
/// runs when the box opens.
/// </summary>
sealed class ArtSearchForm : Form
{
    readonly RomInfo rom;
    readonly bool forIcon; // the icon, or else the background
    readonly string gridKey; // trimmed; empty when SteamGridDB isn't set up
    readonly Field query = new(460);
    readonly Btn go = new(Localizer.Translate("Search"), Btn.Kind.Primary, false);
    readonly Label status = Theme.Text("", Theme.Small, Theme.Slate);
    readonly FlowLayoutPanel results = new() { Dock = DockStyle.Fill, AutoScroll = true, WrapContents = true, BackColor = Theme.Page };
    readonly SemaphoreSlim loading = new(4); // thumbnails come down a few at a time, not all at once
    readonly HashSet<string> seen = new(); // one per picture, whichever site it came from
    readonly ToolTip tips = new();
    CancellationTokenSource? cts;
    bool picking;

    /// <summary>The local file that was downloaded; null when nothing was picked.</summary>
    public string? PickedPath { get; private set; }

    public ArtSearchForm(RomInfo rom, string title, bool forIcon, string gridKey)
    {
        this.rom = rom;
        this.forIcon = forIcon;
        this.gridKey = gridKey.Trim();

        Text = (forIcon ? Localizer.Translate("Icon (ICON0)") : Localizer.Translate("Background (PIC1)")) + "  ·  " + Localizer.Translate("Find art online");
        Font = Theme.Body;
        ForeColor = Theme.Ink2;
        BackColor = Theme.Page;
        // Every size here already goes through Theme.ScaleInt, and automatic scaling stays off so
        // nothing is scaled twice.
        AutoScaleMode = AutoScaleMode.None;
        if (Localizer.Rtl)
        {
            RightToLeft = RightToLeft.Yes;
            RightToLeftLayout = true;
        }
        StartPosition = FormStartPosition.CenterParent;
        Size = new(Theme.ScaleInt(1000), Theme.ScaleInt(740));
        MinimumSize = new(Theme.ScaleInt(620), Theme.ScaleInt(480));
        MinimizeBox = false;
        // Lets the form's KeyDown see Enter and Escape while the title box or a tile has focus.
        KeyPreview = true;
        HandleCreated += (_, _) => Theme.DarkTitleBar(this);
        Theme.DarkScrollbars(results);

        var top = new FlowLayoutPanel
        {
            Dock = DockStyle.Top, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, FlowDirection = FlowDirection.TopDown,
            WrapContents = false, BackColor = Theme.Page,
            Padding = new(Theme.ScaleInt(20), Theme.ScaleInt(18), Theme.ScaleInt(20), Theme.ScaleInt(8)),
        };
        var row = new FlowLayoutPanel
        { AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, WrapContents = false, BackColor = Theme.Page };
        query.Box.Text = title.Trim().Length > 0 ? title.Trim() : rom.InternalTitle;
        Theme.AutoDirection(query.Box);
        go.Margin = new(Theme.ScaleInt(10), 0, 0, 0);
        go.Click += async (_, _) => await Search();
        row.Controls.Add(query); row.Controls.Add(go);
        top.Controls.Add(row);

        var note = Theme.Text(Localizer.Translate("From libretro's thumbnails (title screens, box art, screenshots) and, with a key in Settings, SteamGridDB. What you pick is downloaded for this game."), Theme.Small, Theme.Faint);
        note.MaximumSize = new(Theme.ScaleInt(900), 0);
        note.Margin = new(0, Theme.ScaleInt(10), 0, 0);
        top.Controls.Add(note);
        status.Margin = new(0, Theme.ScaleInt(8), 0, 0);
        status.MaximumSize = new(Theme.ScaleInt(900), 0);
        top.Controls.Add(status);

        results.Padding = new(Theme.ScaleInt(14), Theme.ScaleInt(4), Theme.ScaleInt(14), Theme.ScaleInt(14));
        // Docking runs from the last-added control, so the top strip takes its height first and
        // the results fill what remains.
        Controls.Add(results); Controls.Add(top);

        KeyDown += async (_, e) =>
        {
            // SuppressKeyPress keeps the Enter from also reaching the text box.
            if (e.KeyCode == Keys.Enter && query.Box.Focused) { e.SuppressKeyPress = true; await Search(); }
            else if (e.KeyCode == Keys.Escape) Close();
        };
        Shown += async (_, _) => await Search();
        FormClosed += (_, _) =>
        {
            // Cancelling stops pending thumbnail loads and any download; their tiles and images
            // are disposed next.
            cts?.Cancel();
            foreach (var tile in results.Controls.Cast<Control>().ToList()) DisposeTile(tile);
            tips.Dispose();
        };
    }

    /// <summary>Searches afresh with whatever is in the title box, and lays the results out again.</summary>
    async Task Search()
    {
        if (picking) return; // the picture is downloading; don't tear its tiles down underneath it
        // The old token is cancelled so the previous search and its thumbnail loads return without
        // touching this layout.
        cts?.Cancel();
        cts = new();
        var ct = cts.Token;
        foreach (var tile in results.Controls.Cast<Control>().ToList()) { results.Controls.Remove(tile); DisposeTile(tile); }
        // Cleared so pictures shown by an earlier search can show again.
        seen.Clear();
        var q = query.Box.Text.Trim();
        status.ForeColor = Theme.Slate;
        status.Text = Localizer.Translate("Searching…");
        go.Enabled = false;

        var found = new List<ArtResult>();
        var problems = new List<string>();
        // If a newer search cancels this one, the button is left alone, because the newer search
        // now owns it.
        try
        {
            // Each source has its own try, so one site failing still leaves the other's results
            // and adds a line to the status.
            if (gridKey.Length > 0)
            {
                try { found.AddRange(await ArtSearch.SteamGrid(gridKey, q, forIcon, ct)); }
                catch (Exception e) when (!ct.IsCancellationRequested) { problems.Add(Problem("SteamGridDB", e)); }
            }
            try
            {
                var dat = await ArtSearch.Dat(rom.Platform, ct);
                found.AddRange(ArtSearch.Libretro(rom.Platform, ArtSearch.Match(dat, rom.Crc32, rom.GameCode, q, 8), forIcon));
            }
            catch (Exception e) when (!ct.IsCancellationRequested) { problems.Add(Problem("libretro", e)); }
        }
        catch (Exception) when (ct.IsCancellationRequested) { return; } // superseded by a newer search
        finally { if (!ct.IsCancellationRequested) go.Enabled = true; }
        // A cancel can land after the last await without any exception, and the tiles must not be
        // laid out then.
        if (ct.IsCancellationRequested) return;

        // Tiles go up at once; each fetches its thumbnail on its own and may remove itself if that
        // fails or repeats a picture.
        foreach (var r in found) results.Controls.Add(Tile(r, ct));
        Say(found.Count == 0
                ? Localizer.Translate("Nothing found for \"{0}\". Try other words.", q)
                : Localizer.Translate("Pick a picture to use it for this game."),
            problems);
    }

    void Say(string text, List<string> problems)
    {
        status.Text = problems.Count == 0 ? text : text + "  " + string.Join("  ", problems);
        status.ForeColor = problems.Count == 0 ? Theme.Slate : Theme.Wait;
    }

    /// <summary>One line that names the source that failed, in plain words rather than an exception trace.</summary>
    static string Problem(string source, Exception e) => e switch
    {
        ArtSearchException a => a.Message, // already in plain words
        HttpRequestException or TaskCanceledException or IOException
            => Localizer.Translate("{0} couldn't be reached ({1}).", source, e.Message.TrimEnd('.')), // the network gave up
        _ => ErrorLog.Describe("searching for art on " + source, e), // a bug in our own handling, not the website
    };

    /// <summary>The kind of picture, in words for the user.</summary>
    static string KindName(string kind) => kind switch
    {
        "Title screen" => Localizer.Translate("Title screen"),
        "Box art" => Localizer.Translate("Box art"),
        "Screenshot" => Localizer.Translate("Screenshot"),
        "Grid" => Localizer.Translate("Wide icon"),
        "Logo" => Localizer.Translate("Logo"),
        "Hero" => Localizer.Translate("Background"),
        _ => kind, // anything else, as it comes
    };

    /// <summary>
    /// Every part of the tile picks on click, so a click anywhere on it counts.
    /// </summary>
    Control Tile(ArtResult r, CancellationToken ct)
    {
        var tile = new FlowLayoutPanel
        {
            FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
            Margin = new(Theme.ScaleInt(6)), Padding = new(Theme.ScaleInt(8)), BackColor = Theme.Paper, Cursor = Cursors.Hand,
        };
        var pic = new PictureBox
        {
            Width = Theme.ScaleInt(208), Height = Theme.ScaleInt(136), Margin = new(0, 0, 0, Theme.ScaleInt(6)),
            SizeMode = PictureBoxSizeMode.Zoom, BackColor = Theme.Sunk, Cursor = Cursors.Hand,
        };
        var name = new Label
        {
            AutoSize = true, MaximumSize = new(Theme.ScaleInt(208), 0), Margin = new(0), Font = Theme.Small,
            ForeColor = Theme.Ink2, BackColor = Theme.Paper, Text = KindName(r.Kind) + "  ·  " + r.Source, Cursor = Cursors.Hand,
        };
        var where = new Label
        {
            AutoSize = true, MaximumSize = new(Theme.ScaleInt(208), 0), Margin = new(0, Theme.ScaleInt(2), 0, 0),
            Font = Theme.Small, ForeColor = Theme.Faint, BackColor = Theme.Paper, Text = r.Game, Cursor = Cursors.Hand,
        };
        tile.Controls.Add(pic); tile.Controls.Add(name);
        Theme.OwnDirection(where); // it names the game; the tile's caption is still the picture's source
        tile.Controls.Add(where);
        foreach (var c in new Control[] { tile, pic, name, where })
            c.Click += async (_, _) => await Pick(r);
        tips.SetToolTip(pic, r.Game);
        // Not awaited, so the tile shows straight away and the picture fills in when it arrives.
        LoadThumb(r, tile, pic, ct);
        return tile;
    }

    async Task LoadThumb(ArtResult r, Control tile, PictureBox pic, CancellationToken ct)
    {
        byte[]? data = null;
        try
        {
            // Taken outside the inner try, so Release runs only when a slot was acquired; a cancel
            // while waiting throws before that.
            await loading.WaitAsync(ct);
            try
            {
                data = await ArtSearch.Fetch(r.ThumbUrl, ct);
                if (data == null && r.AltUrl != null) data = await ArtSearch.Fetch(r.AltUrl, ct);
            }
            finally { loading.Release(); }
        }
        catch (Exception) when (!ct.IsCancellationRequested) { /* shows as a picture that never loaded */ }
        catch (Exception) when (ct.IsCancellationRequested) { return; }

        if (ct.IsCancellationRequested || tile.IsDisposed) return;
        // Pictures are matched by the SHA-1 of their bytes, so the same file from two sites shows
        // once, and whichever loads first stays.
        if (data == null || !seen.Add(Convert.ToHexString(SHA1.HashData(data))))
        {
            results.Controls.Remove(tile); DisposeTile(tile); // nothing to show, or seen already
            return;
        }
        try
        {
            using var stream = new MemoryStream(data);
            using var image = Image.FromStream(stream);
            pic.Image = new Bitmap(image); // keep the picture, not the stream it came from
        }
        catch (Exception e) when (e is ArgumentException or OutOfMemoryException or ExternalException)
        {
            results.Controls.Remove(tile); DisposeTile(tile); // the CDN sometimes sends an error page in place of a picture
        }
        // go is enabled only after the search has finished and while nothing is being picked. So
        // when the last tile drops out later, the list reports nothing found, and the empty
        // problem list resets the status colour.
        if (results.Controls.Count == 0 && go.Enabled)
            Say(Localizer.Translate("Nothing found for \"{0}\". Try other words.", query.Box.Text.Trim()), new());
    }

    async Task Pick(ArtResult r)
    {
        if (picking) return;
        picking = true;
        go.Enabled = false;
        // Search refuses to run while picking, so only closing the form cancels this token. Before
        // any search, the download can't be cancelled.
        var ct = cts?.Token ?? CancellationToken.None;
        status.ForeColor = Theme.Slate;
        status.Text = Localizer.Translate("Downloading…");
        try
        {
            // A cancelled or failed download leaves PickedPath null.
            PickedPath = await ArtSearch.Download(r, ct);
            DialogResult = DialogResult.OK;
            Close();
        }
        catch (Exception e) when (!ct.IsCancellationRequested)
        {
            // Empty text leaves only the problem showing, and clearing picking lets another tile
            // be tried.
            Say("", new() { Problem(r.Source, e) });
            picking = false;
            go.Enabled = true;
        }
        catch (Exception) when (ct.IsCancellationRequested) { /* the form is closing */ }
    }

    /// <summary>
    /// A PictureBox doesn't dispose its Image when it is disposed, so the bitmap is freed here and
    /// cleared before the control goes.
    /// </summary>
    static void DisposeTile(Control tile)
    {
        foreach (var pic in tile.Controls.OfType<PictureBox>())
        {
            pic.Image?.Dispose();
            pic.Image = null;
        }
        tile.Dispose();
    }
}
