/*
 * Event handlers and small helpers of the main form that turn button and menu actions into calls
 * on the form's shared item list and current selection. Add-games passes the chosen file paths to
 * AddRoms, and the build and send handlers pass either a snapshot of all items or just the current
 * one. The save-type handler fills a popup menu with every SaveType value, checks the current
 * job's value, and applies a choice through ApplyJobOption.
 */
using System.Drawing.Drawing2D;
using GBAForge.Core;
using static GBAForge.Core.Localizer;

namespace GBAForge.UI;

public sealed partial class MainForm : Form
{
    internal static int ScaleDip(float v) => Theme.ScaleInt(v);

    private Rectangle MirrorRect(Rectangle r, ref DrawContext row) => Theme.Mirror(row.bounds, r);

    TextFormatFlags GetTextFlags(string text, TextFormatFlags f, ref DrawContext row) => Theme.TextFlags(list, text, f);

    /// <summary>
    /// Paths are compared case-insensitively, so "Game.GBA" and "game.gba" count as the same ROM.
    /// </summary>
    private bool HasRomPath(string p) => items.Any(i => string.Equals(i.Rom.Path, p, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// An unknown code falls back to the native name of the first language in Localizer.All.
    /// </summary>
    internal static string NativeNameOf(string code) =>
        Localizer.All.FirstOrDefault(l => l.Code == code)?.Native ?? Localizer.All[0].Native;

    private sealed record Preview(Image? Image, Exception? Error, Image? Fallback);

    private sealed record Floor(int Height, int Old);

    // ---- The save type: a drop-down with a line of tips rather than a bare combo box. ----

    void ShowSaveTypeMenu(object? sender, EventArgs e)
    {
        if (current is null) return;
        // The item selected when the menu opens is captured so that a later click can be checked
        // against it.
        var self = current;
        var menu = NewMenu(true);
        menu.ShowItemToolTips = true;
        foreach (var t in Enum.GetValues<SaveType>())
        {
            var item = new ToolStripMenuItem(SaveTypeName(t))
            {
                ForeColor = Theme.Ink,
                Checked = self.Job.Options.Save == t,
                Padding = new Padding(0, Theme.ScaleInt(3), 0, Theme.ScaleInt(3)),
                ToolTipText = SaveTypeInfo(t)
            };
            item.Click += (_, _) =>
            {
                // If another game was selected while the menu stayed open, the click is ignored
                // rather than changing the newly selected game.
                if (!ReferenceEquals(current, self)) return;
                ApplyJobOption(o => o.Save = t);
                saveType.Text = SaveTypeName(t) + "   ▾";
                saveTypeNote.Text = SaveTypeInfo(t);
            };
            menu.Items.Add(item);
        }
        // The menu opens just below the save-type button, with a gap of 2 scaled pixels.
        menu.Show(saveType, new Point(0, saveType.Height + Theme.ScaleInt(2)));
    }

    void OnArtTimerTick(object? sender, EventArgs e)
    {
        // Stopping first makes the timer fire once, so each start leads to exactly one RefreshArt.
        artTimer.Stop();
        RefreshArt();
    }

    async void OnAddGamesClick(object? sender, EventArgs e)
    {
        using var dialog = new OpenFileDialog
        {
            Filter = Translate("GBA, Game Boy and Game Boy Color ROMs") + " (*.gba; *.gb; *.gbc; *.mb)|*.gba;*.gb;*.gbc;*.mb",
            Multiselect = true,
            Title = Translate("Add games")
        };
        if (dialog.ShowDialog(this) == DialogResult.OK)
            await AddRoms(dialog.FileNames);
    }

    /// <summary>
    /// ToList hands Build its own list, so later changes to items do not alter the batch.
    /// </summary>
    async void OnBuildAllClick(object? sender, EventArgs e) => await Build(items.ToList());

    async void OnSendAllClick(object? sender, EventArgs e) => await Send(items.ToList());

    async void OnSendCurrentClick(object? sender, EventArgs e)
    {
        // Nothing happens when no game is selected.
        if (current is not null) await Send([current]);
    }

    async void OnBuildCurrentClick(object? sender, EventArgs e)
    {
        if (current is not null) await Build([current]);
    }

    void OnCancelClick(object? sender, EventArgs e) => CancelJob();

    void OnRefreshClick(object? sender, EventArgs e) => RefreshView();
}
