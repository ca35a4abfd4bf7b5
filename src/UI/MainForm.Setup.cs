/*
 * Builds the main window: it restores the saved settings and window placement, assembles the pages
 * and wires each control's events to the form's handlers. Closing is held back by the busy and PS3
 * flags. Once a close goes ahead, the window geometry, output folder and PS3 address are written
 * back to settings. On a DPI or language change the form stores in Relaunch a function that builds
 * a new MainForm from the current games and settings, then closes itself. The constructor's carry
 * and keepSettings parameters are how that new form receives them.
 */
using System.Diagnostics;
using System.Drawing.Drawing2D;
using System.Runtime.InteropServices;
using GBAForge.Core;

namespace GBAForge.UI;

public sealed partial class MainForm : Form
{
    /// <summary>
    /// carry holds games from a form being replaced: each gets a thumbnail again and the first is
    /// selected. keepSettings reuses that form's settings object instead of loading from disk.
    /// </summary>
    private MainForm(List<GameItem>? carry, Settings? keepSettings)
    {
        settings = keepSettings ?? Settings.Load();
        // Anything after a '+' in ProductVersion is dropped, so "1.4.0+build" is shown as "1.4.0".
        var version = Application.ProductVersion.Split('+')[0];
        Text = "GBA Forge for PS3 " + version;
        Font = Theme.Body;
        ForeColor = Theme.Ink2;
        BackColor = Theme.Page;
        // Sizes are scaled explicitly through Theme.ScaleInt, so automatic form scaling stays off.
        AutoScaleMode = AutoScaleMode.None;
        if (Localizer.Rtl)
        {
            RightToLeft = RightToLeft.Yes;
            RightToLeftLayout = true;
        }
        AllowDrop = true;
        StartPosition = FormStartPosition.CenterScreen;
        // The form sees Ctrl+O and Ctrl+B before the focused child control does.
        KeyPreview = true;

        // The last window is only restored if it still overlaps a screen that is there now.
        var saved = new Rectangle(settings.WindowX, settings.WindowY, settings.WindowW, settings.WindowH);
        // A saved size of zero or less is never restored, whatever the position.
        bool onScreen = settings.WindowW > 0 && settings.WindowH > 0
                        && Screen.AllScreens.Any(sc => sc.WorkingArea.IntersectsWith(saved));
        // Without a usable saved rectangle, the screen under the mouse pointer sets the size
        // limits.
        var area = (onScreen ? Screen.FromRectangle(saved) : Screen.FromPoint(Cursor.Position)).WorkingArea;
        MinimumSize = new Size(Math.Min(Theme.ScaleInt(1180), area.Width), Math.Min(Theme.ScaleInt(760), area.Height));
        // The default size is capped at 95% of the work area with integer division. For example, a
        // 1280-wide area allows at most 1216.
        Size = new Size(Math.Min(Theme.ScaleInt(1360), area.Width * 19 / 20), Math.Min(Theme.ScaleInt(900), area.Height * 19 / 20));
        if (onScreen)
        {
            StartPosition = FormStartPosition.Manual;
            // The saved size is clamped to the current work area, so a window saved on a larger
            // screen still fits.
            Bounds = new Rectangle(saved.X, saved.Y, Math.Min(saved.Width, area.Width), Math.Min(saved.Height, area.Height));
            if (settings.Maximized) WindowState = FormWindowState.Maximized;
        }

        FormClosing += (_, e) =>
        {
            // The user asked to close during a build or send. The close is cancelled and the user
            // is asked once. If closeWhenDone is already set, later attempts are cancelled
            // silently. A Yes sets closeWhenDone and cancels the job.
            if (busy && e.CloseReason == CloseReason.UserClosing && Relaunch == null)
            {
                e.Cancel = true;
                if (closeWhenDone || Theme.Ask(this,
                        Localizer.Translate("A build or a send to the PS3 is still going. Closing now stops it half way. Close anyway?"),
                        "GBA Forge for PS3", MessageBoxButtons.YesNo, MessageBoxIcon.Warning,
                        MessageBoxDefaultButton.Button2) != DialogResult.Yes)
                    return;
                closeWhenDone = true;
                CancelJob();
                return;
            }
            // While the PS3 is working there is no override: the close is refused with a toast.
            if (ps3Working && e.CloseReason == CloseReason.UserClosing && Relaunch == null)
            {
                e.Cancel = true;
                this.Toast(Localizer.Translate("Wait for the PS3 to finish first: closing now would stop it half way."), false);
                return;
            }
            // This is reached when the close isn't a user close or a Relaunch is set. A running
            // job is then cancelled without asking.
            if (busy) jobCts?.Cancel();

            // When the window is maximized or minimized, RestoreBounds gives the normal-state
            // rectangle that the next start restores.
            var bounds = WindowState == FormWindowState.Normal ? Bounds : RestoreBounds;
            settings.WindowX = bounds.X;
            settings.WindowY = bounds.Y;
            settings.WindowW = bounds.Width;
            settings.WindowH = bounds.Height;
            settings.Maximized = WindowState == FormWindowState.Maximized;
            settings.OutputFolder = output.Box.Text.Trim();
            settings.Ps3Address = ps3Address.Box.Text.Trim();
            // The failure dialog is skipped during a Relaunch and has no owner, because this form
            // is on its way out.
            if (!settings.Save() && Relaunch == null)
                Theme.Ask(null,
                    Localizer.Translate("Your settings couldn't be saved to {0}, so they'll be back to how they were next time. The details are in {1}.",
                        Settings.FilePath(), ErrorLog.FilePath()),
                    "GBA Forge for PS3", MessageBoxButtons.OK, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button1);
        };
        FormClosed += (_, _) =>
        {
            kindTip.Dispose();
            markTip.Dispose();
        };

        try
        {
            // ExtractAssociatedIcon can throw, for example when the executable path can't be read.
            Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
        }
        catch (Exception)
        {
            // Without an icon the window still works.
        }

        LoadLauncher();
        gamesPage.Controls.Add(Body());
        gamesPage.Controls.Add(HeroBar());
        Controls.Add(gamesPage);
        Controls.Add(guidePage = GuidePage());
        Controls.Add(settingsPage = SettingsPage());
        Controls.Add(ps3Page = Ps3Page());
        Controls.Add(creditsPage = CreditsPage(version));
        Controls.Add(TopBar(version));
        // The page controls are kept in fields so ShowPage can switch between them. The games page
        // is shown first.
        ShowPage(gamesPage);

        // HandleCreated fires on every handle creation, so the dark title bar comes back if the
        // handle is recreated.
        HandleCreated += (_, _) => Theme.DarkTitleBar(this);
        if (Environment.OSVersion.Platform == PlatformID.Win32NT) HookDpi();
        Theme.DarkScrollbars(list);
        Theme.DarkScrollbars(right);
        Theme.DarkScrollbars(log);

        // Dragging shows Copy only if at least one dropped file passes IsRom. On drop, only those
        // files are added.
        DragEnter += (_, e) => e.Effect = Files(e).Any(IsRom) ? DragDropEffects.Copy : DragDropEffects.None;
        DragDrop += async (_, e) => await AddRoms(Files(e).Where(IsRom).ToArray());
        KeyDown += (_, e) =>
        {
            if (e.Control && e.KeyCode == Keys.O)
            {
                addButton.PerformClick();
                e.Handled = true;
            }
            if (e.Control && e.KeyCode == Keys.B && buildAll.Enabled)
            {
                buildAll.PerformClick();
                e.Handled = true;
            }
        };

        list.DrawItem += DrawRow;
        list.SelectedIndexChanged += (_, _) =>
        {
            // This skips list rebuilds (relisting) and selections that already match current, so
            // Pick isn't run again for the same game.
            if (!relisting && !ReferenceEquals(list.SelectedItem, current)) Pick(list.SelectedItem as GameItem);
        };
        list.KeyDown += (_, e) =>
        {
            if (e.KeyCode == Keys.Delete) RemoveSelected();
        };
        list.MouseUp += (_, e) =>
        {
            if (e.Button == MouseButtons.Right) RowMenu(e.Location);
        };
        list.MouseMove += (_, e) =>
        {
            int index = list.IndexFromPoint(e.Location);
            // IndexFromPoint gives -1 off the rows. Repainting happens only when the hovered row
            // changes.
            if (index != hoverIndex)
            {
                hoverIndex = index;
                list.Invalidate();
            }
        };
        list.MouseLeave += (_, _) =>
        {
            hoverIndex = -1;
            list.Invalidate();
        };

        titleField.Box.TextChanged += (_, _) =>
        {
            // The loading flag keeps fields being filled by code from writing back into the job.
            // Title edits pass true to Edited and ID edits pass false.
            if (!loading && current != null)
            {
                current.Job.Title = titleField.Box.Text;
                Edited(true);
            }
        };
        idField.Box.CharacterCasing = CharacterCasing.Upper;
        Theme.LeftToRight(idField.Box);
        Theme.LeftToRight(output.Box);
        Theme.LeftToRight(ps3Address.Box);
        Theme.AutoDirection(titleField.Box);
        // The title ID is upper-cased as typed and limited to 9 characters.
        idField.Box.MaxLength = 9;
        idField.Box.TextChanged += (_, _) =>
        {
            if (!loading && current != null)
            {
                current.Job.TitleId = idField.Box.Text.Trim();
                Edited(false);
            }
        };

        // Scale maps the selector index through ScaleOrder. The other selectors cast the index
        // straight to their enum, so their item order must follow the enum's order.
        scale.Changed += (_, _) => ApplyOption(o => o.Scale = ScaleOrder[scale.Selected]);
        filter.Changed += (_, _) => ApplyOption(o => o.Filter = (FilterMode)filter.Selected);
        buttons.Changed += (_, _) => ApplyOption(o => o.Layout = (ButtonLayout)buttons.Selected);
        blend.Changed += (_, _) => ApplyOption(o => o.FrameBlend = blend.On);
        resume.Changed += (_, _) => ApplyOption(o => o.Resume = (ResumeMode)resume.Selected);
        rtc.Changed += (_, _) => ApplyJobOption(o => o.Rtc = (RtcMode)rtc.Selected);
        saveType.Click += (_, _) =>
        {
            if (current == null) return;
            // self pins the game the menu was opened for. The check in the click handler stops a
            // choice from landing on another game if the selection moves while the menu is open.
            var self = current;
            var menu = NewMenu(true);
            menu.ShowItemToolTips = true;
            // There is one entry per SaveType value, and the job's current save type is the
            // checked one.
            foreach (var t in Enum.GetValues<SaveType>())
            {
                var entry = new ToolStripMenuItem(SaveTypeName(t))
                {
                    ForeColor = Theme.Ink,
                    Checked = self.Job.Options.Save == t,
                    Padding = new Padding(0, Theme.ScaleInt(3), 0, Theme.ScaleInt(3)),
                };
                entry.ToolTipText = SaveTypeInfo(t);
                entry.Click += (_, _) =>
                {
                    if (current != self) return;
                    ApplyJobOption(o => o.Save = t);
                    saveType.Text = SaveTypeName(t) + "   ▾";
                    saveTypeNote.Text = SaveTypeInfo(t);
                };
                menu.Items.Add(entry);
            }
            menu.Show(saveType, new Point(0, saveType.Height + Theme.ScaleInt(2)));
        };
        artTimer.Tick += (_, _) =>
        {
            // The timer is stopped before refreshing, so each start gives a single RefreshArt.
            artTimer.Stop();
            RefreshArt();
        };

        addButton.Click += async (_, _) =>
        {
            using var dialog = new OpenFileDialog
            {
                Filter = Localizer.Translate("GBA, Game Boy and Game Boy Color ROMs") + " (*.gba; *.gb; *.gbc; *.mb)|*.gba;*.gb;*.gbc;*.mb",
                Multiselect = true,
                Title = Localizer.Translate("Add games"),
            };
            if (dialog.ShowDialog(this) == DialogResult.OK) await AddRoms(dialog.FileNames);
        };
        // Each batch works on a copy of the list, so adding or removing games during the async
        // build or send doesn't change it.
        buildAll.Click += async (_, _) => await Build(items.ToList());
        sendAll.Click += async (_, _) => await Send(items.ToList());
        sendOne.Click += async (_, _) =>
        {
            if (current != null) await Send(new List<GameItem> {current});
        };
        buildOne.Click += async (_, _) =>
        {
            if (current != null) await Build(new List<GameItem> {current});
        };
        cancel.Click += (_, _) => CancelJob();

        // A blank or whitespace saved folder falls back to PackJob's default.
        output.Box.Text = !string.IsNullOrWhiteSpace(settings.OutputFolder) ? settings.OutputFolder : PackJob.DefaultOutputFolder();
        ps3Address.Box.Text = settings.Ps3Address ?? "";
        ps3Address.Box.TextChanged += (_, _) => RefreshView();

        Activity(Localizer.Translate("GBA Forge for PS3. App icon: \"Game boy advance\" by Rowan Ellery, Flaticon (flaticon.com)."));
        // The fields are first reset to the no-selection state. Carried games are then added and
        // the first one is picked.
        Pick(null);
        RefreshView();
        if (carry != null)
        {
            items.AddRange(carry);
            foreach (var item in items) MakeThumb(item);
            RefreshView();
            if (items.Count > 0) Pick(items[0]);
        }
    }

    // Mono's Windows Forms has no DpiChangedEventArgs (a Form overriding OnDpiChanged fails to load there, and so
    // does a stack trace through a member naming it), so this handles the DpiChanged event, hooked up on Windows
    // alone, and takes its arguments as EventArgs.
    private void HookDpi() => DpiChanged += OnDpiChanged;

    private void OnDpiChanged(object? sender, EventArgs args)
    {
        // The cast holds because HookDpi only subscribes on Windows, where the real
        // DpiChangedEventArgs is passed.
        var e = (DpiChangedEventArgs)args;
        // Cancelling stops the window from being resized in place. Instead, the form is rebuilt at
        // the new scale.
        e.Cancel = true;
        // 96 DPI is a scale of 1, so 144 DPI gives 1.5.
        pendingScale = e.DeviceDpiNew / 96f;
        // During a drag, the rescale waits for OnResizeEnd. Otherwise it is queued to run after
        // the current message.
        if (!dragging) BeginInvoke(new Action(RescaleIfMoved));
    }

    protected override void OnResizeBegin(EventArgs e)
    {
        dragging = true;
        base.OnResizeBegin(e);
    }

    protected override void OnResizeEnd(EventArgs e)
    {
        dragging = false;
        base.OnResizeEnd(e);
        // A positive pendingScale means a DPI change arrived mid-drag and still needs handling.
        if (pendingScale > 0) BeginInvoke(new Action(RescaleIfMoved));
    }

    // Rebuilds the window at the new screen's scale, keeping the games and the window's place.
    private void RescaleIfMoved()
    {
        float dpiScale = pendingScale;
        // An early return here leaves pendingScale set, so a later resize end can try again.
        if (dpiScale <= 0 || Working || Relaunch != null || dragging || IsDisposed) return;
        pendingScale = 0;
        // Differences under 0.01 are ignored, for example when the window moves back to a screen
        // at the current scale.
        if (Math.Abs(dpiScale - Theme.Scale) < 0.01f) return;

        bool max = WindowState == FormWindowState.Maximized;
        var from = max ? RestoreBounds : Bounds;
        // Moving a 1360x900 window from scale 1.0 to 1.5 gives a ratio of 1.5 and a 2040x1350
        // target.
        float ratio = dpiScale / Theme.Scale;
        var target = new Rectangle(from.X, from.Y, (int)(from.Width * ratio), (int)(from.Height * ratio));
        var keep = items.ToList();
        Relaunch = () =>
        {
            // The new scale is read at the target rectangle's centre, the screen the window will
            // mostly sit on.
            Theme.SetScale(Theme.ScaleAt(new Point(target.X + target.Width / 2, target.Y + target.Height / 2)));
            settings.WindowX = target.X;
            settings.WindowY = target.Y;
            settings.WindowW = target.Width;
            settings.WindowH = target.Height;
            settings.Maximized = max;
            // The new constructor restores placement from these settings values, just as it would
            // at startup.
            return new MainForm(keep, settings);
        };
        // Because Relaunch is set, this close skips the busy and PS3 prompts and the save-failure
        // dialog.
        Close();
    }

    private void RebuildInLanguage(string code)
    {
        // A build or send gets its own message. Working covers the other running tasks named in
        // the second toast.
        if (busy)
        {
            this.Toast(Localizer.Translate("Wait for the build or send to finish, then change the language."), false);
            return;
        }
        if (Working)
        {
            this.Toast(Localizer.Translate("Wait for what's running to finish (adding games, the PS3), then change the language."), false);
            return;
        }
        settings.Language = code;
        var keep = items.ToList();
        // A copy of the list goes to the rebuilt form, together with settings that now hold the
        // new language code.
        Relaunch = () => new MainForm(keep, settings);
        Close();
    }
}
