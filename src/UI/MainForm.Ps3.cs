/*
 * Drives the PS3 page and the window's event handlers: reading the games installed on the PS3 at
 * the typed address, drawing one row per game with its actions, restoring saves from a backup
 * folder, and removing a game once its saves are backed up. Each PS3 action sets ps3Working and
 * disables ps3Read while it runs, does the network call on the thread pool with Task.Run, then
 * clears both in a finally and calls WorkDone; busy (a build or send) blocks these actions too. A
 * read stores its address in listedHost so row actions only reach the PS3 the rows came from. The
 * rest handles closing, the Credits page, shortcuts, list hover and the option controls, which
 * write into the selected item's job unless loading is set.
 */
using GBAForge.Core;
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.CompilerServices;

namespace GBAForge.UI;

public sealed partial class MainForm : Form
{
    /// <summary>
    /// Holds a Floor value per Control without keeping the control alive: an entry goes away once
    /// its control is collected.
    /// </summary>
    private static readonly ConditionalWeakTable<Control, Floor> grown = new();

    /// <summary>
    /// Puts saves from a chosen backup folder back on the PS3. Nothing on the PS3 is written until
    /// a folder with at least one game is picked, the PS3 has been read, the user has confirmed,
    /// and the PS3's current saves for those games have been backed up.
    /// </summary>
    private async Task RestoreSaves()
    {
        // Trimmed so that stray spaces around a typed or pasted address don't count as part of it.
        string host = ps3Address.Box.Text.Trim();
        if (ps3Working) { Toast(Localizer.Translate("Wait for the PS3 to finish what it's doing on the PS3 page first."), false); return; }
        if (busy) { Toast(Localizer.Translate("Wait for the build or send to finish first."), false); return; }
        if (host.Length == 0) { Toast(Localizer.Translate("Type your PS3's IP address in Settings first."), false); return; }

        // The dialog opens in the default backup folder only if that folder exists; otherwise no
        // folder is preset.
        string backups = Ps3Games.DefaultBackupFolder();
        using FolderBrowserDialog dlg = new()
        {
            Description = Localizer.Translate("Pick a backup: a dated folder (every game in it) or one game's folder."),
            ShowNewFolderButton = false,
            SelectedPath = Directory.Exists(backups) ? backups : "",
        };
        if (dlg.ShowDialog(this) != DialogResult.OK) return;
        string folder = dlg.SelectedPath;

        List<(string Folder, string TitleId, string Crc32)> inBackup;
        // Gives one (Folder, TitleId, Crc32) entry per game in the backup. Only IO and access
        // errors are caught here, and they become a readable message through ErrorLog.Describe.
        try { inBackup = Ps3Games.BackupGames(folder); }
        catch (Exception x) when (x is IOException or UnauthorizedAccessException)
        {
            string why = ErrorLog.Describe("reading a save backup", x);
            Toast(why, false);
            Activity("✕ " + why);
            return;
        }
        // An empty list means the folder wasn't one made by Back up, so the user is told what to
        // pick instead.
        if (inBackup.Count == 0)
        {
            Toast(Localizer.Translate("No game's saves in {0}: pick a folder made by Back up.", folder), false);
            return;
        }

        // From here on ps3Working is set, and every exit below, including the returns inside try,
        // passes through the finally that clears it.
        ps3Working = true;
        ps3Read.Enabled = false;
        ps3Status.Text = Localizer.Translate("Reading the PS3…");
        try
        {
            // Only the games that are both on the PS3 and in this backup get their saves back.
            List<InstalledGame> games = await Task.Run(() => Ps3Games.List(host));
            // Games are matched on TitleId alone. RestoreSaves is given the full games list and
            // reports what it left out in put.Skipped.
            List<InstalledGame> onPs3 = games.Where(g => inBackup.Any(b => b.TitleId == g.TitleId)).ToList();
            if (onPs3.Count == 0)
            {
                string none = Localizer.Translate("None of the games in that backup are on the PS3.");
                ps3Status.Text = none;
                Toast(none, false);
                return;
            }
            // Builds one line per game for the question, e.g. "  •  Title (TitleId)".
            string listed = string.Join("\n", onPs3.Select(g => $"  •  {g.Title} ({g.TitleId})"));
            // Button2 makes No the default, so pressing Enter doesn't start a restore.
            if (Theme.Ask(this, Localizer.Translate(
                "Put the saves from this backup back on the PS3?\n\n{0}\n\nTheir saves on the PS3 now are backed up to this PC first. Quit the game on the PS3 before you go on.",
                listed), "GBA Forge for PS3", MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) != DialogResult.Yes)
            {
                ps3Status.Text = "";
                return;
            }
            // The restore stops before anything is written, and the finally still clears
            // ps3Working.
            if (await BackUpSaves(onPs3, after: true) is null) return; // something on the PS3 wouldn't back up

            ps3Status.Text = Localizer.Translate("Restoring saves…");
            Ps3Games.Restore put = await Task.Run(() => Ps3Games.RestoreSaves(host, folder, games));
            // Plural picks the wording from put.Games; e.g. 1 gives "1 game's saves are back on
            // the PS3.", and any skipped titles are appended, joined by commas.
            string said = Localizer.Plural(put.Games, "{0} game's saves are back on the PS3.", "{0} games' saves are back on the PS3.")
                + (put.Skipped.Count > 0
                    ? "  " + Localizer.Translate("Left out (not on the PS3, or another ROM there now): {0}.", string.Join(", ", put.Skipped))
                    : "");
            ps3Status.Text = said;
            Activity((put.Games > 0 ? "✓ " : "") + said);
            // The toast counts as a success only when at least one game's saves came back.
            Toast(said, put.Games > 0);
        }
        catch (Exception x)
        {
            string why = ErrorLog.Describe("restoring saves to the PS3", x);
            ps3Status.Text = why;
            Toast(why, false);
            Activity("✕ " + why);
        }
        finally
        {
            ps3Working = false;
            ps3Read.Enabled = true;
            WorkDone();
        }

        // Runs after the finally, when ps3Working is false again, so ReadPs3 isn't turned away;
        // rows are reread only if some are shown, so their save details are current.
        if (ps3Rows.Controls.Count > 0) await ReadPs3();
    }

    /// <summary>
    /// Reads the games on the PS3 and rebuilds the rows. Unlike the other actions, it returns
    /// silently when ps3Working is set or the page's controls are null.
    /// </summary>
    private async Task ReadPs3()
    {
        string host = ps3Address.Box.Text.Trim();
        if (ps3Working || ps3Rows == null || ps3Status == null || ps3Read == null) return;
        if (busy) { Toast(Localizer.Translate("Wait for the build or send to finish first."), false); return; }
        if (host.Length == 0)
        {
            Toast(Localizer.Translate("Type your PS3's IP address in Settings first."), false);
            return;
        }

        ps3Working = true;
        ps3Read.Enabled = false;
        ps3Status.Text = Localizer.Translate("Reading the PS3…");
        try
        {
            // Runs on the thread pool so the window stays responsive while the PS3 answers.
            List<InstalledGame> games = await Task.Run(() => Ps3Games.List(host));
            // The address the games were read from, and the only address an action on these rows may go
            // to: a stale list answers for the PS3 it came from, not for whatever's typed now.
            listedHost = host;
            ShowPs3Games(games);
            ps3Status.Text = games.Count == 0
                ? Localizer.Translate("No games made by GBA Forge for PS3 on this PS3.")
                : Localizer.Plural(games.Count, "{0} game on the PS3.", "{0} games on the PS3.");
        }
        catch (Exception x)
        {
            // A failed read goes to the status line and the activity log but raises no toast.
            string why = ErrorLog.Describe("reading the PS3's games", x);
            ps3Status.Text = why;
            Activity("✕ " + why);
        }
        finally
        {
            ps3Working = false;
            ps3Read.Enabled = true;
            WorkDone();
        }
    }

    // One row per game: its name and details in a fixed-width column on the left, and a fixed-width
    // strip of actions on the right (remove, save backup, then update where the game has been made here).
    private void ShowPs3Games(List<InstalledGame> games)
    {
        // Measures a button by building a throwaway Btn with the same text and kind, then
        // disposing it.
        int Wide(string text, Btn.Kind k) { using Btn b = new(text, k, true); return b.Width; }

        // Layout is suspended so removing and adding many rows is laid out once, at ResumeLayout.
        ps3Rows.SuspendLayout();
        // The controls are copied with ToList first so the collection isn't changed while being
        // enumerated; each old row is disposed.
        foreach (Control r in ps3Rows.Controls.Cast<Control>().ToList()) { ps3Rows.Controls.Remove(r); r.Dispose(); }
        // The action strip is 290 scaled pixels or the three buttons plus 16 for margins,
        // whichever is wider, so long translated labels still fit; e.g. 100 + 90 + 110 + 16 = 316
        // wins over 290.
        int actions = Math.Max(Theme.ScaleInt(290), Wide(Localizer.Translate("Update"), Btn.Kind.Normal) + Wide(Localizer.Translate("Back up"), Btn.Kind.Ghost)
                                             + Wide(Localizer.Translate("Remove…"), Btn.Kind.Danger) + Theme.ScaleInt(16));
        // The name column gets what's left of 812 scaled pixels, less a 10 pixel gap; e.g. at 100%
        // scale with a 290 strip, 812 − 290 − 10 = 512.
        int name = Theme.ScaleInt(812) - actions - Theme.ScaleInt(10);
        foreach (InstalledGame g in games)
        {
            TableLayoutPanel row = new()
            {
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                ColumnCount = 2,
                Margin = new Padding(0, 0, 0, Theme.ScaleInt(12)),
            };
            // Only the first column gets a fixed width; the second takes the action strip's own
            // width.
            row.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, name));

            FlowLayoutPanel info = Col();
            Label title = Theme.OwnDirection(Theme.Text(g.Title, Theme.Bold, Theme.Ink));
            title.MaximumSize = new Size(name - Theme.ScaleInt(10), 0); // its own line can't run past the name's column
            info.Controls.Add(title);
            Label detail = Theme.Text($"{g.TitleId}  ·  CRC32 {g.Crc32}  ·  {(g.HasSave ? Localizer.Translate("has a save") : Localizer.Translate("no save yet"))}",
                Theme.Small, Theme.Slate);
            detail.Margin = new Padding(0, Theme.ScaleInt(3), 0, 0);
            // Same cap as the title, so long details wrap inside the name column.
            detail.MaximumSize = new Size(name - Theme.ScaleInt(10), 0);
            info.Controls.Add(detail);
            row.Controls.Add(info, 0, 0);

            // Right to left: the first button added, Remove, sits at the right edge, Back up goes
            // to its left, and Update, if any, goes leftmost.
            FlowLayoutPanel acts = new()
            {
                FlowDirection = FlowDirection.RightToLeft,
                WrapContents = false,
                Width = actions,
                Height = Theme.ScaleInt(40),
                Margin = new Padding(0),
            };
            Btn remove = new(Localizer.Translate("Remove…"), Btn.Kind.Danger, true);
            remove.Margin = new Padding(0, Theme.ScaleInt(4), 0, 0);
            // Each handler captures its own g, because a foreach variable is new on every pass.
            remove.Click += async (_, _) => await RemoveFromPs3(g);
            acts.Controls.Add(remove);
            Btn saves = new(Localizer.Translate("Back up"), Btn.Kind.Ghost, true);
            saves.Margin = new Padding(0, Theme.ScaleInt(4), Theme.ScaleInt(4), 0);
            saves.Click += async (_, _) => await BackUpFromRow(g);
            acts.Controls.Add(saves);
            // Update is offered only when a game in the list here has the same TitleId; that item
            // is captured for the click.
            if (items.FirstOrDefault(i => i.Job.TitleId == g.TitleId) is { } made)
            {
                Btn update = new(Localizer.Translate("Update"), Btn.Kind.Normal, true);
                update.Margin = new Padding(0, Theme.ScaleInt(4), Theme.ScaleInt(8), 0);
                // busy is checked at click time, since a build may have started after the row was
                // drawn.
                update.Click += (_, _) => { if (!busy) _ = UpdateItem(made, force: true); };
                acts.Controls.Add(update);
            }
            row.Controls.Add(acts, 1, 0);

            ps3Rows.Controls.Add(row);
        }
        ps3Rows.ResumeLayout();
        Relayout(ps3Rows);
    }

    /// <summary>
    /// Removes one game from the PS3 after backing up its saves, then rereads the PS3.
    /// </summary>
    private async Task RemoveFromPs3(InstalledGame g)
    {
        // Uses the address the rows were read from, not whatever is typed now.
        string host = listedHost;
        if (ps3Working || busy || host.Length == 0) return; // nothing's been read from this PS3 yet
        // Compared case-insensitively, so a change that only differs in letter case doesn't block
        // the removal.
        if (!string.Equals(ps3Address.Box.Text.Trim(), host, StringComparison.OrdinalIgnoreCase))
        {
            Toast(Localizer.Translate("The PS3's IP address changed since the PS3 was read. Read the PS3 again first."), false);
            return;
        }
        if (Theme.Ask(this, Localizer.Translate(
                "Remove \"{0}\" ({1}) from the PS3? Its saves are backed up to this PC first, then deleted from the PS3 with the game.",
                g.Title, g.TitleId),
                "GBA Forge for PS3", MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.Yes) return;

        ps3Working = true;
        ps3Read.Enabled = false;
        // ps3Working is set before the backup so nothing else starts meanwhile. This return is
        // outside the try, so the flags are cleared by hand.
        if (await BackUpSaves([g], after: true) is null)
        {
            ps3Working = false;
            ps3Read.Enabled = true;
            WorkDone();
            return;
        }
        ps3Status.Text = Localizer.Translate("Removing {0}…", g.Title);
        try
        {
            // The CRC32 is passed along with the TitleId to identify which build to remove.
            await Task.Run(() => Ps3Games.Remove(host, g.TitleId, g.Crc32));
            Activity("✓ " + Localizer.Translate("{0} removed from the PS3 ({1}).", g.Title, g.TitleId));
            Toast(Localizer.Translate("{0} removed from the PS3 ({1}).", g.Title, g.TitleId), true);
            // The copy made here is still here, just no longer on the PS3.
            foreach (GameItem i in items.Where(i => i.Job.TitleId == g.TitleId && i.Status == ItemStatus.OnPs3))
                i.Status = ItemStatus.Built;
            // Redraws the list so the changed statuses show.
            RefreshView();
        }
        catch (Exception x)
        {
            string why = ErrorLog.Describe("removing a game from the PS3", x);
            Toast(why, false);
            Activity("✕ " + why);
        }
        finally
        {
            ps3Working = false;
            ps3Read.Enabled = true;
            WorkDone();
        }

        // Runs after the finally, whether or not the removal worked, so the rows match the PS3.
        await ReadPs3(); // show what's left
    }

    // The Credits page: the emulator core's own terms, and where the source can be had.
    private Control CreditsPage(string ver)
    {
        (Panel p, Columns c) = Page(Localizer.Translate("Credits"),
            Localizer.Translate("GBA Forge for PS3 {0}, with the PS3 launcher {1}. Free software: no games, BIOS files or box art are included.",
                ver, LauncherVersionText()));

        FlowLayoutPanel made = Col();
        made.Controls.Add(Rows([
            (Localizer.Translate("GBA Forge for PS3"), Localizer.Translate("by jaldetor · forge-home.example · GPL-3.0-or-later (the Windows app), GPL-2.0-or-later (the PS3 launcher)")),
        ]));
        Section(c, Localizer.Translate("Made by"), PageW).Controls.Add(made);

        FlowLayoutPanel inside = Col();
        inside.Controls.Add(Rows([
            (Localizer.Translate(""), Localizer.Translate("the Game Boy Advance emulator inside every game, by Alex Morrow (amorrow) and contributors · MPL-2.0 · mgba.io")),
            (Localizer.Translate("blip_buf"), Localizer.Translate("sound resampling (in mGBA), by Dana Holt · LGPL-2.1")),
            (Localizer.Translate("inih"), Localizer.Translate("reading gbaforge.ini (in mGBA), by Chris Lane · BSD")),
            ("stb_truetype", Localizer.Translate("draws the launcher's text on the PS3, by Robin Hale · public domain / MIT")),
            ("DejaVu Sans", Localizer.Translate("the launcher's font (Japanese, Korean and Chinese use the PS3's own) · DejaVu fonts team · Bitstream Vera licence")),
            (Localizer.Translate("PSL1GHT"), Localizer.Translate("the open PS3 SDK the launcher is built with; its pkg.py and sfo.py are the basis of this app's PKG and PARAM.SFO writers · PSL1GHT Development Team · MIT")),
            (Localizer.Translate("package_finalize"), Localizer.Translate("from ps3publictools, ported to make the PKGs installable · rhdev · GPL-3.0")),
            (Localizer.Translate("ps3gba"), Localizer.Translate("lessons on running mGBA on the PS3 (no code copied), by Tamsin Ruiz · MPL-2.0 · code-host.example/ps3gba")),
            (Localizer.Translate("App icon"), Localizer.Translate("\"Game boy advance\" by Noel Hart, Flaticon (flaticon.com), recoloured")),
            (Localizer.Translate(".NET"), Localizer.Translate("the runtime inside the app · Microsoft · MIT")),
        ]));
        Section(c, Localizer.Translate("Built with"), PageW).Controls.Add(inside);

        FlowLayoutPanel where = Col();
        where.Controls.Add(Para(Localizer.Translate("Every PKG carries the launcher's licences and a written offer of its source code (USRDIR/LICENSES). The same files are in the LICENSES folder next to this app."), null, null, 812));
        FlowLayoutPanel acts = new()
        { AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, WrapContents = false, Margin = new Padding(0, Theme.ScaleInt(6), 0, 0) };
        Btn lic = new(Localizer.Translate("Open the licences"));
        // Opens the LICENSES folder that sits next to the app's executable.
        lic.Click += (_, _) => OpenFolder(Path.Combine(AppContext.BaseDirectory, "LICENSES"));
        Btn src = new(Localizer.Translate("Source code offer"), Btn.Kind.Ghost);
        src.Click += (_, _) =>
        {
            string file = Path.Combine(AppContext.BaseDirectory, "LICENSES", "SOURCE-OFFER.txt");
            // Checked first, so a missing file gives a plain hint instead of a shell error.
            if (!File.Exists(file))
            {
                Toast(Localizer.Translate("SOURCE-OFFER.txt isn't next to the app: unpack the zip again."), false);
                return;
            }
            // UseShellExecute opens the text file in its default program rather than trying to run
            // it; only the three listed exception kinds are caught.
            try { _ = Process.Start(new ProcessStartInfo(file) { UseShellExecute = true }); }
            catch (Exception x) when (x is Win32Exception or InvalidOperationException or IOException)
            { Toast(Localizer.Translate("Couldn't open {0}: {1}", Path.GetFileName(file), x.Message), false); }
        };
        acts.Controls.Add(lic);
        acts.Controls.Add(src);
        where.Controls.Add(acts);
        Section(c, Localizer.Translate("Licences and source"), PageW).Controls.Add(where);

        return p;
    }

    /// <summary>
    /// Shows "(missing)" when no launcher is loaded.
    /// </summary>
    private string LauncherVersionText() => launcher is null ? Localizer.Translate("(missing)") : launcher.Version;

    /// <summary>
    /// Guards closing while work is running, then saves the window's place and the settings.
    /// </summary>
    private void OnFormClosing(object? sender, FormClosingEventArgs e)
    {
        // Only a close started by the user is held back, and not when Relaunch is set. The first
        // attempt asks; on Yes, closeWhenDone is set and the job cancelled, and this close is
        // still cancelled. Later attempts while closeWhenDone is set are cancelled without asking
        // again.
        if (busy && e.CloseReason == CloseReason.UserClosing && Relaunch == null)
        {
            e.Cancel = true;
            if (closeWhenDone || Theme.Ask(this, Localizer.Translate(
                    "A build or a send to the PS3 is still going. Closing now stops it half way. Close anyway?"),
                    "GBA Forge for PS3", MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.Yes)
                return;
            closeWhenDone = true;
            CancelJob();
            return;
        }
        // PS3 work can't be stopped from here, so a user close just waits with a hint.
        if (ps3Working && e.CloseReason == CloseReason.UserClosing && Relaunch == null)
        {
            e.Cancel = true;
            Toast(Localizer.Translate("Wait for the PS3 to finish first: closing now would stop it half way."), false);
            return;
        }
        // Reached while busy only for closes not started by the user, or when relaunching; the
        // running job's token is cancelled.
        if (busy)
            jobCts?.Cancel();
        // RestoreBounds is used when minimised or maximised, so the saved size is the normal
        // window's.
        Rectangle b = WindowState == FormWindowState.Normal ? Bounds : RestoreBounds;
        (settings.WindowX, settings.WindowY, settings.WindowW, settings.WindowH) = (b.X, b.Y, b.Width, b.Height);
        settings.Maximized = WindowState == FormWindowState.Maximized;
        settings.OutputFolder = output.Box.Text.Trim();
        settings.Ps3Address = ps3Address.Box.Text.Trim();
        // Save returns false on failure; the warning is skipped when relaunching, and has no owner
        // since the form is going away.
        if (!settings.Save() && Relaunch == null)
            Theme.Ask(null, Localizer.Translate(
                    "Your settings couldn't be saved to {0}, so they'll be back to how they were next time. The details are in {1}.",
                    Settings.FilePath(), ErrorLog.FilePath()),
                "GBA Forge for PS3", MessageBoxButtons.OK, MessageBoxIcon.Warning);
    }

    private void OnFormClosed(object? sender, FormClosedEventArgs e)
    {
        // The two tooltips are disposed with the form.
        kindTip.Dispose();
        markTip.Dispose();
    }

    private void OnLoaded(object? sender, EventArgs e)
    {
        Theme.DarkTitleBar(this);
    }

    /// <summary>
    /// async void because it's an event handler; only dropped files that pass IsRom are added.
    /// </summary>
    private async void OnFilesDropped(object? sender, DragEventArgs e)
    {
        await AddRoms(Files(e).Where(IsRom).ToArray());
    }

    private void OnKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Control && e.KeyCode == Keys.O) { addButton.PerformClick(); e.Handled = true; }
        // Ctrl+B only acts while the Build all button is enabled.
        if (e.Control && e.KeyCode == Keys.B && buildAll.Enabled) { buildAll.PerformClick(); e.Handled = true; }
    }

    private void OnSelectionChanged(object? sender, EventArgs e)
    {
        // relisting keeps a list rebuild from firing Pick, and picking the item already shown is
        // skipped.
        if (!relisting && list.SelectedItem != current) Pick(list.SelectedItem as GameItem);
    }

    private void OnListKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.KeyCode == Keys.Delete) RemoveSelected();
    }

    private void OnListMouseUp(object? sender, MouseEventArgs e)
    {
        if (e.Button == MouseButtons.Right) RowMenu(e.Location);
    }

    private void OnListMouseMove(object? sender, MouseEventArgs e)
    {
        int i = list.IndexFromPoint(e.Location);
        // IndexFromPoint gives -1 off the items; the list is redrawn only when the hovered index
        // changes.
        if (i != hoverIndex) { hoverIndex = i; list.Invalidate(); }
    }

    private void OnListMouseLeave(object? sender, EventArgs e)
    {
        // -1 clears the hover highlight.
        hoverIndex = -1;
        list.Invalidate();
    }

    private void OnTitleChanged(object? sender, EventArgs e)
    {
        // loading keeps the filling of fields on a pick from counting as an edit. The title is
        // kept as typed and marks the list dirty, since the list shows titles.
        if (!loading && current != null) { current.Job.Title = titleField.Box.Text; Edited(listDirty: true); }
    }

    private void OnTitleIdChanged(object? sender, EventArgs e)
    {
        // The ID is trimmed, unlike the title, and doesn't mark the list dirty.
        if (!loading && current != null) { current.Job.TitleId = idField.Box.Text.Trim(); Edited(listDirty: false); }
    }

    /// <summary>
    /// Writes an option into the selected game and also stores it with settings.RememberOptions.
    /// </summary>
    private void ApplyOption(Action<GameOptions> set)
    {
        if (loading || current == null) return;
        set(current.Job.Options);
        settings.RememberOptions(current.Job.Options);
        Edited(listDirty: false);
    }

    private void OnScaleChanged(object? sender, EventArgs e)
    {
        // ScaleOrder maps the picker's index to a scale value; the other pickers cast their index
        // straight to the enum, so their item order must match it.
        ApplyOption(o => o.Scale = ScaleOrder[scale.Selected]);
    }

    private void OnFilterChanged(object? sender, EventArgs e)
    {
        ApplyOption(o => o.Filter = (FilterMode)filter.Selected);
    }

    private void OnButtonsChanged(object? sender, EventArgs e)
    {
        ApplyOption(o => o.Layout = (ButtonLayout)buttons.Selected);
    }

    private void OnBlendChanged(object? sender, EventArgs e)
    {
        ApplyOption(o => o.FrameBlend = blend.On);
    }

    private void OnResumeChanged(object? sender, EventArgs e)
    {
        ApplyOption(o => o.Resume = (ResumeMode)resume.Selected);
    }

    /// <summary>
    /// Like ApplyOption but changes only this game; the value isn't stored with RememberOptions.
    /// </summary>
    private void ApplyJobOption(Action<GameOptions> set)
    {
        if (loading || current == null) return;
        set(current.Job.Options);
        Edited(listDirty: false);
    }

    private void OnRtcChanged(object? sender, EventArgs e)
    {
        ApplyJobOption(o => o.Rtc = (RtcMode)rtc.Selected);
    }
}
