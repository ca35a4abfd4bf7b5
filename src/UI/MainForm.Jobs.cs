// Part of the main window: the game's art previews, building PKGs and sending them to the PS3
// on background tasks with a progress bar on each game and a cancel button, the toasts, and
// the plumbing that shows and lays out the Games, Guide, Settings, Credits and PS3 pages.
namespace GBAForge.UI;

using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Runtime.CompilerServices;
using GBAForge.Core;

public sealed partial class MainForm : Form
{
    private void SearchArt(bool icon)
    {
        if (current is null)
        {
            return;
        }

        var it = current;
        using var dlg = new ArtSearchForm(it.Rom, it.Job.Title, icon, settings.SteamGridDbKey ?? "");
        // The game is captured before the dialog opens, so art picked after the selection changed
        // is dropped rather than put on another game.
        if (InDialog(() => dlg.ShowDialog(this)) != DialogResult.OK
            || dlg.PickedPath is null || !ReferenceEquals(current, it))
        {
            return;
        }

        SetArt(icon, dlg.PickedPath);
    }

    private T InDialog<T>(Func<T> show)
    {
        // The counter goes back down in finally even if the dialog throws, so it can't stay
        // raised.
        modal++;
        try
        {
            return show();
        }
        finally
        {
            modal--;
        }
    }

    private void SetArt(bool icon, string path)
    {
        if (current is null)
        {
            return;
        }

        if (icon)
        {
            current.Job.Icon0Path = path;
        }
        else
        {
            current.Job.Pic1Path = path;
        }

        Edited(false);
        _ = RefreshArt();
    }

    // Shows the art that gets packed (the file you chose, or the generated one otherwise) and says
    // what it is. The decoding runs off the UI thread, and a failure there is logged rather than
    // taking the app down.
    private async Task RefreshArt()
    {
        if (current is null)
        {
            return;
        }

        var it = current;
        // Each call takes a new number, so a slow render that finishes after a later one is
        // recognised at the check below and thrown away.
        var version = ++artVersion;
        MakeThumb(it);
        // A blank or all-space title makes the built-in art say "GBA game" instead.
        var title = it.Job.Title.Trim().Length > 0 ? it.Job.Title.Trim() : Localizer.Translate("GBA game");
        var iconPath = it.Job.Icon0Path;
        var picPath = it.Job.Pic1Path;
        var warnings = new List<string>();

        // Read on the UI thread, which owns the controls.
        var iconBox = icon0.ClientSize;
        var picBox = pic1.ClientSize;

        // Both boxes render one after the other on a single worker.
        Preview ico, p1;
        try
        {
            (ico, p1) = await Task.Run(() => (
                Render(iconPath, p => Art.FitImage(p, 320, 176, warnings), () => Art.DefaultIcon0(title), iconBox),
                Render(picPath, p => Art.FitImage(p, 1920, 1080, warnings), () => Art.DefaultPic1(title), picBox)));
        }
        catch (Exception ex)
        {
            ErrorLog.Write("the art preview", ex);
            return;
        }

        // A newer refresh or a different selected game means these bitmaps will never be shown, so
        // they are disposed here rather than left for the finalizer.
        if (version != artVersion || !ReferenceEquals(current, it) || IsDisposed)
        {
            foreach (var p in new[] { ico, p1 })
            {
                p.Image?.Dispose();
                p.Fallback?.Dispose();
            }

            return;
        }

        foreach (var w in warnings)
        {
            Activity("▲ " + w);
            Toast(w, ok: false);
        }

        // The non-short-circuit | makes both boxes update even when the icon call already returned
        // true; with || the background box would keep its old image and note.
        if (Show(icon0, icon0Note, iconPath, ico, () => it.Job.Icon0Path, v => it.Job.Icon0Path = v)
            | Show(pic1, pic1Note, picPath, p1, () => it.Job.Pic1Path, v => it.Job.Pic1Path = v))
        {
            Edited(false);
            MakeThumb(it);
        }
    }

    // Decodes one image and shrinks it to fit its box (never enlarging it), so what's kept per
    // art box is a bitmap the size it is shown at.
    private static Preview Render(string? path, Func<string, byte[]> fit, Func<byte[]> make, Size box)
    {
        Image Load(byte[] png)
        {
            using var src = Image.FromStream(new MemoryStream(png));
            // The scale is capped at 1.0, so art only ever shrinks. For example, 1920×1080 into a
            // 480×300 box gives min(1, 0.25, 0.278) = 0.25, so 480×270.
            var scale = Math.Min(1.0, Math.Min((double)box.Width / src.Width, (double)box.Height / src.Height));
            // Rounding a very thin image can give 0, and a Bitmap can't be 0 pixels wide or tall,
            // so each side is at least 1.
            var w = Math.Max(1, (int)Math.Round(src.Width * scale));
            var h = Math.Max(1, (int)Math.Round(src.Height * scale));
            // The decoded image is copied into a new bitmap, so what is returned doesn't depend on
            // the stream or on src, which is disposed on return.
            var room = new Bitmap(w, h);
            using var g = Graphics.FromImage(room);
            g.InterpolationMode = InterpolationMode.HighQualityBicubic;
            g.PixelOffsetMode = PixelOffsetMode.Half;
            g.DrawImage(src, new Rectangle(0, 0, w, h));
            return room;
        }

        // With no file chosen, the built-in art made from the title is shown.
        if (path is null)
        {
            return new Preview(Load(make()), null, null);
        }

        try
        {
            return new Preview(Load(fit(path)), null, null);
        }
        catch (Exception ex)
        {
            // The file is no good, so the box shows the built-in art instead.
            Image? fallback = null;
            try
            {
                fallback = Load(make());
            }
            catch (Exception inner)
            {
                ErrorLog.Write("the built-in art", inner);
            }

            return new Preview(null, ex, fallback);
        }
    }

    // Swaps a box to an already-rendered preview and says what that is. Returns true when it
    // dropped an unusable file, so the packed PKG doesn't keep the art the box just went to the
    // trouble of not showing.
    private bool Show(PictureBox box, Label note, string? path, Preview p, Func<string?> chosen, Action<string?> set)
    {
        // Each preview is a new bitmap, so the one it replaces is disposed.
        var old = box.Image;
        box.Image = p.Image ?? p.Fallback;
        // The new image can be the very one already shown, and disposing it would leave the box
        // drawing a dead bitmap.
        if (!ReferenceEquals(box.Image, old))
        {
            old?.Dispose();
        }

        if (p.Error is null)
        {
            note.Text = path is null ? Localizer.Translate("Built-in, made from the title") : Path.GetFileName(path);
            note.ForeColor = Theme.Faint;
            return false;
        }

        note.Text = ErrorLog.Describe("the art preview", p.Error);
        note.ForeColor = Theme.Bad;

        // Only a file that isn't an image at all, and is still the one chosen, is dropped. Any other
        // error leaves the file in place, with the note saying what is wrong.
        if (p.Error is ArtException ae && ae.NotAnImage && chosen() == path)
        {
            set(null);
            return true;
        }

        return false;
    }

    // Takes this game's options and puts them on every game in the list. Each game keeps its own
    // Save and Clock settings.
    private void ApplyOptionsToAll()
    {
        if (current is null)
        {
            return;
        }

        var src = current.Job.Options;
        foreach (var it in items)
        {
            // Each game gets its own copy, so the games never share one options object and editing
            // one later doesn't change the rest.
            var o = src.Copy();
            o.Save = it.Job.Options.Save;
            o.Rtc = it.Job.Options.Rtc;
            it.Job.Options = o;
            if (it.Status is ItemStatus.Built or ItemStatus.Building or ItemStatus.OnPs3)
            {
                // Building is reset too, so a game in the middle of a build also shows that its
                // PKG lacks the new options.
                it.Status = ItemStatus.Ready;          // its PKG no longer has these options in it
            }
        }

        RefreshView();
        Toast(Localizer.Translate("These options are now set for all {0} games.", items.Count), ok: true);
    }

    private void LoadLauncher()
    {
        try
        {
            launcher = LauncherBundle.Load(LauncherBundle.DefaultFolder()); // LauncherException carries its own message
        }
        catch (LauncherException ex)
        {
            launcher = null;
            Activity("✕ " + ex.Message);
        }
    }

    private void SetPill(string text, Color dot, double prog)
    {
        pillText.Text = text;
        pillText.ForeColor = busy ? Theme.Blue : Theme.Ink2;
        pillDot = dot;
        pillProgress = prog;

        // Also called while the form is still being built, before the pill has a parent.
        if (pill.Parent is { } parent)
        {
            // Layout waits until the pill has a parent, because it is placed relative to that
            // parent.
            LayoutPill(parent);
        }
    }

    // Builds the given games one after another, each with its own progress in the list; a game that
    // fails is marked and the rest carry on. With auto-send on, the ones just built go to the PS3
    // afterwards, and broken ones are skipped by both.
    private async Task Build(List<GameItem> todo)
    {
        if (launcher is null || busy)
        {
            return;
        }

        RefreshView();

        // A game that can't build is marked so and stays that way, so skip it here instead of
        // failing it all over again every pass.
        todo = todo.Where(i => i.Status != ItemStatus.Error).ToList();
        if (todo.Count == 0)
        {
            Toast(Localizer.Translate("Nothing to build: fix the games marked Can't build first."), ok: false);
            return;
        }

        var outDir = output.Box.Text.Trim();
        if (outDir.Length == 0)
        {
            Toast(Localizer.Translate("Choose where the PKGs go."), ok: false);
            return;
        }

        busy = true;
        // When Send has already made the token source, this build shares it and leaves disposing
        // it to Send, so one Stop button covers the build and the sends after it.
        var own = jobCts is null;
        jobCts ??= new CancellationTokenSource();
        var ct = jobCts.Token;
        RefreshView();

        var sw = Stopwatch.StartNew();
        var done = 0;
        var failed = 0;
        try
        {
            // A stop is checked only between games; the game in progress is stopped through the
            // token passed to Pack.
            for (var k = 0; k < todo.Count && !ct.IsCancellationRequested; k++)
            {
                var it = todo[k];
                it.Status = ItemStatus.Building;
                it.Progress = 0;
                list.Invalidate();

                // Progress<T> is made here on the UI thread, so each report comes back on it and
                // can touch the row and the controls.
                var report = new Progress<double>(f =>
                {
                    it.Progress = f;
                    RefreshView();
                });

                try
                {
                    // The build works on a copy, so edits made while it runs don't change what is
                    // packed.
                    var job = it.Job.Copy();
                    var result = await Task.Run(() => launcher.Pack(job, outDir, report, registry, ct));
                    foreach (var w in result.Warnings)
                    {
                        Activity("▲ " + job.Title.Trim() + ": " + w);
                    }

                    Activity("✓ " + Localizer.Translate("{0}  ({1:0.0} MB)", Path.GetFileName(result.OutputPath),
                        result.Size / 1048576.0));
                    it.Output = result.OutputPath;
                    it.Built = job;
                    // If the game was edited while it built, the PKG no longer matches it, so it
                    // is left Ready rather than Built.
                    it.Status = it.Job.SameAs(job) ? ItemStatus.Built : ItemStatus.Ready;
                    done++;
                }
                catch (Exception) when (ct.IsCancellationRequested)
                {
                    // Stopped this one mid-build: leave it ready to build again later.
                    it.Status = ItemStatus.Ready;
                }
                catch (Exception ex)
                {
                    // This one row failing shouldn't stop the rest. It says which exception caused it.
                    it.Status = ItemStatus.Failed;
                    it.Message = ErrorLog.Describe("building " + it.Job.TitleId, ex);
                    Activity("✕ " + it.Job.Title.Trim() + ": " + it.Message);
                    failed++;
                }

                list.Invalidate();
            }
        }
        finally
        {
            // A stop can land before a game's build settles it; anything still building goes back to ready.
            foreach (var it in todo)
            {
                if (it.Status == ItemStatus.Building)
                {
                    it.Status = ItemStatus.Ready;
                }
            }

            busy = false;
            if (own)
            {
                EndJob();
            }
            RefreshView();

            // A change of monitor scale that came in while busy is applied now.
            if (pendingScale > 0)
            {
                // Posted so the rescale runs after this job has fully unwound, not in the middle
                // of its finally.
                BeginInvoke(RescaleIfMoved);
            }
        }

        // The Stopped toast is shown only when this build owns the job. When Send started it, Send
        // shows its own, so the user sees one.
        if (ct.IsCancellationRequested)
        {
            Activity(Localizer.Translate("Stopped: {0} built.", done));
            if (own)
            {
                Toast(Localizer.Translate("Stopped."), ok: false);
            }

            return;
        }

        if (failed == 0)
        {
            Toast(Localizer.Plural(done, "{0} PKG built in {1:0} s.", "{0} PKGs built in {1:0} s.", sw.Elapsed.TotalSeconds), ok: true);
        }
        else
        {
            Toast(Localizer.Translate("{0} built, {1} failed. The failed ones say why.", done, failed), ok: false);
        }

        // The window is closing: don't start sending.
        if (closeWhenDone)
        {
            return;
        }

        // With auto-send on, the games that built go straight to the PS3, unless this build is
        // already part of a send.
        if (settings.AutoSend && !sendingAfterBuild && ps3Address.Box.Text.Trim().Length > 0)
        {
            var sendList = todo.Where(i => i.Status == ItemStatus.Built).ToList();
            if (sendList.Count > 0)
            {
                await Send(sendList);
            }
        }
    }

    // "Test my PS3": prove the FTP server is reachable from where this app runs, and that the address
    // points at a PS3 (it has a /dev_hdd0/game folder) and not at something else on the network.
    private async Task TestPs3()
    {
        var host = ps3Address.Box.Text.Trim();
        // This keeps a second click from starting another test while the first one runs.
        if (testing)
        {
            return;
        }

        if (host.Length == 0)
        {
            Toast(Localizer.Translate("Type your PS3's IP address first."), ok: false);
            return;
        }

        testing = true;
        if (ps3Test is not null)
        {
            ps3Test.Enabled = false;
        }

        SetPill(Localizer.Translate("Connecting to {0}…", host), Theme.Blue, -1);
        try
        {
            var gameFolder = await Ps3Sender.Test(host, default);
            // The window may have closed while the test was waiting, so nothing is shown on a
            // disposed form.
            if (IsDisposed)
            {
                return;
            }

            Toast(gameFolder
                ? Localizer.Translate("Connected to the PS3 at {0}.", host)
                : Localizer.Translate("Connected to {0}, but it has no /dev_hdd0/game: is it a PS3 with webMAN MOD?", host),
                ok: gameFolder);
            Activity(gameFolder
                ? "✓ " + Localizer.Translate("PS3 at {0}: FTP works", host)
                : "▲ " + Localizer.Translate("{0}: FTP answered but no /dev_hdd0/game", host));
        }
        catch (Exception ex) when (!IsDisposed)
        {
            var what = ErrorLog.Describe("testing the PS3", ex);
            Toast(what, ok: false);
            Activity("✕ " + what);
        }
        catch
        {
            // Reached only once the form is disposed; any error is dropped because there is
            // nowhere left to show it.
            return; // form closed mid-test
        }
        finally
        {
            testing = false;
            if (!IsDisposed)
            {
                if (ps3Test is not null)
                {
                    ps3Test.Enabled = true;
                }

                WorkDone();
            }
        }

        RefreshView();
    }

    // Sends the given games to the PS3, one after another, each on its own progress bar. Broken ones
    // are skipped; a send that fails is marked and the rest carry on. If some need building first, do
    // that (with their sends following), since there's no game to send yet.
    private async Task Send(List<GameItem> todo)
    {
        if (launcher is null || busy)
        {
            return;
        }

        var host = ps3Address.Box.Text.Trim();
        if (host.Length == 0)
        {
            Toast(Localizer.Translate("Type your PS3's IP address in Settings first."), ok: false);
            return;
        }

        // The PS3 page's own work and a send can't talk to the console at the same time.
        if (ps3Working)
        {
            Toast(Localizer.Translate("Wait for the PS3 to finish what it's doing on the PS3 page first."), ok: false);
            return;
        }

        // Anything without an up-to-date PKG on disk is built first; broken games are left out.
        var build = todo.Where(i => !(i.Status == ItemStatus.Error
            || ((i.Status == ItemStatus.Built || i.Status == ItemStatus.OnPs3)
                && i.Output != null && File.Exists(i.Output) && i.Built is not null
                && i.Job.SameAs(i.Built)))).ToList();   // unchanged PKG on disk: skip the re-build

        // A fresh source made before the build means Build sees one already there and doesn't end
        // the job itself; the finally below does.
        jobCts = new CancellationTokenSource();
        var ct = jobCts.Token;

        var installed = 0;
        var updated = 0;
        var failed = 0;
        try
        {
            // Games whose PKG needs building (or rebuilding after an edit) are built first; their
            // sends are then part of the batch below. This flag keeps the build from starting a
            // second send of its own after it finishes.
            if (build.Count > 0)
            {
                sendingAfterBuild = true;
                try
                {
                    await Build(build);
                }
                finally
                {
                    sendingAfterBuild = false;
                }
            }

            // Whatever's sendable now: the ones built already plus the ones just built.
            var batch = todo.Where(i => i.Status is ItemStatus.Built or ItemStatus.OnPs3 && i.Output is not null).ToList();
            // Build returns early on a stop without saying so to the caller, so the token is
            // checked again before any sending starts.
            if (ct.IsCancellationRequested)
            {
                Toast(Localizer.Translate("Stopped."), ok: false);
                return;
            }

            if (batch.Count == 0)
            {
                return;
            }

            busy = true;
            RefreshView();

            for (var k = 0; k < batch.Count && !ct.IsCancellationRequested; k++)
            {
                var it = batch[k];
                it.Status = ItemStatus.Sending;
                it.Progress = 0;
                list.Invalidate();

                var report = new Progress<(string, double)>(p =>
                {
                    it.Progress = p.Item2;
                    RefreshView();
                });

                try
                {
                    // The job the PKG was built from is sent, so the PS3 gets the title and ID
                    // that are actually inside the file.
                    var job = it.Built ?? it.Job.Copy();      // what was actually built, if known
                    var pkg = it.Output!;
                    var remove = settings.RemoveUploadedPkg;
                    // The load callback is posted to the UI thread, because the send itself runs
                    // on a worker.
                    var outcome = await Task.Run(() => Ps3Sender.Send(job, pkg, load => BeginInvoke(new Action(load)), report, host, ct, remove));
                    // An edit made during the send means the installed game no longer matches, so
                    // it goes back to Ready.
                    it.Status = it.Job.SameAs(job) ? ItemStatus.OnPs3 : ItemStatus.Ready;
                    if (outcome == Ps3Sender.Outcome.Installed)
                    {
                        installed++;
                        Activity("✓ " + Localizer.Translate("{0}: installed on the PS3 ({1})", job.Title.Trim(), job.TitleId));
                    }
                    else
                    {
                        updated++;
                        Activity("✓ " + Localizer.Translate("{0}: updated on the PS3, saves kept ({1})", job.Title.Trim(), job.TitleId));
                    }
                }
                catch (Exception) when (ct.IsCancellationRequested)
                {
                    // A stopped send still has its PKG on disk, so the game goes back to Built and
                    // can be sent again.
                    it.Status = ItemStatus.Built;
                }
                catch (Exception ex)
                {
                    // This one failing doesn't stop the rest; the log says what went wrong.
                    it.Status = ItemStatus.Failed;
                    // Socket errors get a plain message saying the connection dropped, rather than
                    // the general description.
                    it.Message = ex is System.Net.Sockets.SocketException
                        ? Localizer.Translate("The connection to the PS3 dropped: {0}", ex.Message)
                        : ErrorLog.Describe("sending " + it.Job.TitleId, ex);
                    Activity("✕ " + it.Job.Title.Trim() + ": " + it.Message);
                    failed++;
                }

                list.Invalidate();
            }
        }
        finally
        {
            // Anything left mid-send goes back to built.
            foreach (var it in todo)
            {
                if (it.Status == ItemStatus.Sending)
                {
                    it.Status = ItemStatus.Built;
                }
            }

            busy = false;
            EndJob();
            RefreshView();

            // A change of monitor scale that came in while busy is applied now.
            if (pendingScale > 0)
            {
                BeginInvoke(RescaleIfMoved);
            }
        }

        if (ct.IsCancellationRequested)
        {
            Activity(Localizer.Translate("Stopped: {0} sent.", installed + updated));
            Toast(Localizer.Translate("Stopped."), ok: false);
            return;
        }

        // Zero counts are left out. If nothing was installed or updated, bits is empty, which the
        // failure toast allows for.
        var bits = string.Join(", ", new[]
        {
            installed > 0 ? Localizer.Translate("{0} installed", installed) : null,
            updated > 0 ? Localizer.Translate("{0} updated (saves kept)", updated) : null,
        }.Where(s => s is not null));

        if (failed == 0)
        {
            Toast(Localizer.Translate("On your PS3: {0}.", bits), ok: true);
        }
        else
        {
            Toast((bits.Length > 0 ? bits + "; " : "") + Localizer.Translate("{0} couldn't be sent. Activity says why.", failed), ok: false);
        }
    }

    // Signals the running job to stop; its task notices and unwinds.
    private void CancelJob()
    {
        // Null once the job has ended; a second Stop click on a job already stopping does nothing.
        if (jobCts is null || jobCts.IsCancellationRequested)
        {
            return;
        }

        jobCts.Cancel();
        cancel.Enabled = false;
        SetPill(Localizer.Translate("Stopping…"), Theme.Wait, -1);
        Activity(Localizer.Translate("Stopping…"));
    }

    private void EndJob()
    {
        jobCts?.Dispose();
        jobCts = null;

        // The build/send was stopped to get this window shut; now the window can go.
        if (closeWhenDone && !IsDisposed)
        {
            // Closing is posted rather than done here, so the job's own finally and RefreshView
            // finish first.
            BeginInvoke(Close);
        }
    }

    private void Activity(string line)
    {
        // A line break goes before each line except the first, so the log never starts with a
        // blank line.
        log.AppendText((log.TextLength > 0 ? Environment.NewLine : "") + $"{DateTime.Now:HH:mm:ss}  {line}");
    }

    // Tells the user something happened. Several can be up at once, stacked bottom-right; they go
    // away after a few seconds, or straight away on a click.
    private void Toast(string text, bool ok)
    {
        var t = new Toast(text, ok);
        Controls.Add(t);
        t.BringToFront();
        toasts.Add(t);
        PlaceToasts();

        // Failure toasts stay 8 s and success toasts 4.5 s, so there is longer to read what went
        // wrong.
        var timer = new System.Windows.Forms.Timer { Interval = ok ? 4500 : 8000 };

        void Dismiss()
        {
            // Stopping the timer first keeps a tick from running Dismiss a second time after a
            // click.
            timer.Stop();
            timer.Dispose();
            toasts.Remove(t);
            Controls.Remove(t);
            t.Dispose();
            PlaceToasts();
        }

        timer.Tick += (_, _) => Dismiss();
        t.Click += (_, _) => Dismiss();
        timer.Start();
    }

    private void PlaceToasts()
    {
        var y = ClientSize.Height - Theme.ScaleInt(20);
        // Walking from the newest toast backwards puts the newest at the bottom and stacks the
        // older ones above it, 8 scaled pixels apart.
        for (var k = toasts.Count - 1; k >= 0; k--)
        {
            y -= toasts[k].Height;
            var right = SystemInformation.VerticalScrollBarWidth + Theme.ScaleInt(40);
            toasts[k].Location = new Point(ClientSize.Width - toasts[k].Width - right, y);
            y -= Theme.ScaleInt(8);
        }
    }

    protected override void OnResize(EventArgs e)
    {
        base.OnResize(e);
        PlaceToasts();
    }

    internal Task PreviewAddRom(string[] paths)
    {
        return AddRoms(paths);
    }

    internal void PreviewPage(int i)
    {
        // The index follows this order: 0 Games, 1 Guide, 2 Settings, 3 Credits, 4 PS3.
        ShowPage(new Control?[] { gamesPage, guidePage, settingsPage, creditsPage, ps3Page }[i]!);
    }

    private void ShowPage(Control page)
    {
        foreach (var c in new Control?[] { gamesPage, guidePage, settingsPage, creditsPage, ps3Page })
        {
            if (c is not null)
            {
                // Null pages haven't been built and are skipped; the others are hidden unless they
                // are the page asked for.
                c.Visible = ReferenceEquals(c, page);
            }
        }

        page.BringToFront();
        foreach (var (tab, get) in navTabs)
        {
            tab.Active = ReferenceEquals(get(), page);
        }

        Relayout(page);
    }

    // Lays a page out from the innermost controls up. An auto-sized top-down stack that comes out
    // shorter than its visible children is given a minimum height that fits them; that floor is
    // taken off again first on the next pass, so the stack can shrink back.
    private static void Relayout(Control c)
    {
        // Children are laid out first, so the stack's own layout uses their final sizes.
        foreach (Control child in c.Controls)
        {
            Relayout(child);
        }

        if (c.Controls.Count == 0)
        {
            return;
        }

        c.PerformLayout();
        if (c is FlowLayoutPanel flow && flow.AutoSize && flow.FlowDirection == FlowDirection.TopDown)
        {
            // The floor is taken off only if MinimumSize is still the value set here; a minimum
            // set by anything else is left alone.
            if (grown.TryGetValue(flow, out var floor) && flow.MinimumSize.Height == floor.Height)
            {
                grown.Remove(flow);
                flow.MinimumSize = new Size(flow.MinimumSize.Width, floor.Old);
                flow.PerformLayout();
            }

            // With no visible children, DefaultIfEmpty makes the bottom 0, so only the padding
            // counts.
            var bottom = flow.Controls.Cast<Control>()
                .Where(k => k.Visible)
                .Select(k => k.Bottom + k.Margin.Bottom)
                .DefaultIfEmpty(0)
                .Max() + flow.Padding.Bottom;
            if (bottom > flow.Height)
            {
                grown.Remove(flow); grown.Add(flow, new Floor(bottom, flow.MinimumSize.Height));
                flow.MinimumSize = new Size(flow.MinimumSize.Width, bottom);
            }
        }
    }

    // A scrolling page for the content area: a title, a lead paragraph and the columns the caller fills in.
    private (Panel, Columns) Page(string title, string lead)
    {
        var page = new Panel
        {
            Dock = DockStyle.Fill,
            AutoScroll = true,
            BackColor = Theme.Page,
            Padding = new Padding(Theme.ScaleInt(40), Theme.ScaleInt(28), Theme.ScaleInt(24), Theme.ScaleInt(40)),
            Visible = false,
        };
        Theme.DarkScrollbars(page);

        var stack = new FlowLayoutPanel
        {
            FlowDirection = FlowDirection.TopDown,
            WrapContents = false,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            BackColor = Theme.Page,
            Location = new Point(Theme.ScaleInt(40), Theme.ScaleInt(28)),
            Padding = new Padding(0, 0, 0, Theme.ScaleInt(40)),
        };

        var heading = Theme.Text(title, Theme.H1, Theme.Ink);
        heading.Margin = new Padding(0, 0, 0, Theme.ScaleInt(6));
        stack.Controls.Add(heading);

        var intro = Theme.Text(lead, Theme.Body, Theme.Slate);
        intro.MaximumSize = new Size(Theme.ScaleInt(1720), 0);
        intro.Margin = new Padding(0, 0, 0, Theme.ScaleInt(26));
        stack.Controls.Add(intro);

        var cols = new Columns(Theme.ScaleInt(26));
        stack.Controls.Add(cols);
        page.Controls.Add(stack);

        // Gives the columns the width the page has to offer.
        void UpdateAvailableWidth()
        {
            // A page narrower than its padding would give a negative width, so the columns get 0
            // instead.
            cols.Width = Math.Max(0, page.ClientSize.Width - stack.Left - page.Padding.Right);
        }

        page.Resize += (_, _) => UpdateAvailableWidth();
        // The stack moving or resizing changes the room left, so the width is worked out again
        // then too.
        stack.SizeChanged += (_, _) => UpdateAvailableWidth();
        UpdateAvailableWidth();
        return (page, cols);
    }

    private static Label Para(string text, Color? colour = null, Font? font = null, int width = 812)
    {
        return new Label
        {
            Text = text,
            Font = font ?? Theme.Body,
            ForeColor = colour ?? Theme.Ink2,
            AutoSize = true,
            MaximumSize = new Size(Theme.ScaleInt(width), 0),
            Margin = new Padding(0, 0, 0, Theme.ScaleInt(10)),
            BackColor = Color.Transparent,
        };
    }

    // A numbered list: the step's number in blue on the left, its text beside it.
    private static Control Steps(params string[] steps)
    {
        var table = new TableLayoutPanel
        {
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            ColumnCount = 2,
            Margin = new Padding(0, 0, 0, Theme.ScaleInt(8)),
        };

        for (var k = 0; k < steps.Length; k++)
        {
            // With two columns, each number and its text fill one row, left to right.
            table.Controls.Add(new Label
            {
                Text = $"{k + 1}",
                Font = Theme.Bold,
                ForeColor = Theme.Blue,
                AutoSize = true,
                Margin = new Padding(0, Theme.ScaleInt(2), Theme.ScaleInt(12), Theme.ScaleInt(8)),
            });
            table.Controls.Add(Para(steps[k], width: 770));
        }

        return table;
    }
}
