using System.Diagnostics;
using System.Drawing.Drawing2D;
using GBAForge.Client;
using GBAForge.Core;

namespace GBAForge.UI;

public sealed partial class MainForm : Form
{
    readonly List<GameItem> items = [];

    // The tabs built in TopBar, each with the page it shows.
    readonly List<(Tab tab, Func<Control> page)> navTabs = [];

    Control TopBar(string ver)
    {
        var bar = new Panel
        {
            Dock = DockStyle.Top, Height = Theme.ScaleInt(58),
            // No drawn bottom divider: a soft shadow along the bar's bottom edge
            // that falls off over a few pixels reads the same but gentler.
            BackColor = Theme.Paper
        };
        bar.Paint += (_, e) =>
        {
            using Brush brush = new LinearGradientBrush(
                new Point(0, bar.Height), new Point(0, bar.Height - Theme.ScaleInt(7) - 1),
                Color.FromArgb(30, 76, 54, 34), Color.FromArgb(0, 0, 0, 0));
            e.Graphics.FillRectangle(brush, 0, bar.Height - Theme.ScaleInt(7), bar.Width, Theme.ScaleInt(7));
        };
        var mark = new PictureBox { Size = new Size(Theme.ScaleInt(30), Theme.ScaleInt(30)), BackColor = Theme.Paper, SizeMode = PictureBoxSizeMode.Zoom };
        // A missing resource gives a null stream and leaves the mark blank; a stream that is not a
        // valid image makes Image.FromStream throw ArgumentException.
        try { using var s = typeof(MainForm).Assembly.GetManifestResourceStream("app-256.png"); if (s != null) mark.Image = Image.FromStream(s); }
        catch (ArgumentException) { }    // no icon after all
        // The icon is from Flaticon, so it is credited right where it shows.
        markTip.SetToolTip(mark, Localizer.Translate("App icon: Game boy advance icon by Alex Sample, Flaticon"));
        var name = Theme.Text("GBA Forge for PS3", Theme.Brand, Theme.Ink);
        var verLabel = Theme.Text(ver, Theme.Small, Theme.Faint);
        bar.Controls.Add(mark);
        bar.Controls.Add(name);
        bar.Controls.Add(verLabel);
        // The tabs, one button per page.
        var tabs = new FlowLayoutPanel
        {
            AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, WrapContents = false,
            BackColor = Theme.Paper, Height = Theme.ScaleInt(58), Margin = new Padding(0)
        };
        (string, Func<Control>)[] defs =
        [
            (Localizer.Translate("Games"), Games),          (Localizer.Translate("Install guide"), Instructions),
            (Localizer.Translate("On your PS3"), OnPs3),    (Localizer.Translate("Settings"), () => settingsPage!),
            (Localizer.Translate("Credits"), Credits)
        ];
        foreach (var (label, page) in defs)
        {
            var t = new Tab(label);
            // Each pass of the loop has its own t, so each handler shows its own tab.
            t.Click += (_, _) => ShowTab(t);
            navTabs.Add((t, page));
            tabs.Controls.Add(t);
        }
        bar.Controls.Add(tabs);
        // Lay the bar out again whenever its parts change size.
        foreach (var c in (Control[])[name, verLabel, tabs]) c.SizeChanged += (_, _) => SpreadNav();
        bar.Resize += (_, _) => SpreadNav();
        SpreadNav();
        pill.BackColor = Theme.Paper;
        pill.Paint += (_, pe) =>
        {
            if (pillProgress < 0) return;   // no countdown: plain counter
            var sx = (float)pillProgress;
            // The track's width is the pill's width times the fraction, so 0.25 on a 200 px pill
            // draws a 50 px bar, 4 scaled pixels tall, along the bottom edge.
            var track = new RectangleF(0, pill.Height - Theme.ScaleInt(4), pill.Width * sx, Theme.ScaleInt(4));
            // A fraction of zero gives a zero-width track, which would hand the gradient brush the
            // same start and end point; nothing is drawn instead.
            if (track.Width <= 0) return;
            using Brush fill = new LinearGradientBrush(new PointF(0, 0), new PointF(track.Width, 0),
                Theme.Mid, Theme.GradEnd);
            pe.Graphics.FillRectangle(fill, track);
        };
        pill.Controls.Add(pillText);
        // The counter sits at the far right of the bar and is placed again
        // whenever its text changes size.
        pillText.SizeChanged += (_, _) => LayoutPill(bar);
        bar.Controls.Add(pill);
        // A hidden pill is not placed; it is placed again when its text changes size.
        bar.Resize += (_, _) => { if (pill.Visible) LayoutPill(bar); };
        return bar;
    }

    /// <summary>
    /// Places the progress counter at the right end of the bar, sized to its
    /// text plus room for the bar while a countdown runs.
    /// </summary>
    void LayoutPill(Control bar)
    {
        // At 100% scale, text 60 px wide gives a 104 px pill, or 190 px while a countdown runs.
        pill.Width = pillText.Width + Theme.ScaleInt(44)
                   + (pillProgress >= 0 ? Theme.ScaleInt(86) : 0);   // + the bar
        // The pill sits 24 scaled pixels from the right edge and is centred vertically in the bar.
        Theme.Put(pill, bar.Width - pill.Width - Theme.ScaleInt(24), (bar.Height - pill.Height) / 2);
        Theme.Put(pillText, Theme.ScaleInt(28), (pill.Height - pillText.Height) / 2);
        pill.Invalidate();
    }

    // The lower bar: the headline and the actions.
    Control HeroBar()
    {
        var hero = new Hero { Dock = DockStyle.Top, Height = Theme.ScaleInt(136) };
        // A height of 0 leaves the height unbounded; only the width is capped, so long text wraps
        // at 760 scaled pixels.
        lead.MaximumSize = new Size(Theme.ScaleInt(760), 0);
        hero.Controls.Add(headline);
        hero.Controls.Add(lead);
        var acts = new FlowLayoutPanel
        {
            AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, WrapContents = false,
            BackColor = Color.Transparent
        };
        buildAll.Margin = new Padding(0);
        var folderBtn = new Btn(Localizer.Translate("Open PKG folder"), Btn.Kind.Normal, false);
        folderBtn.Click += (_, _) => OpenFolder(Env.LocalFolder);
        // A FlowLayoutPanel places controls left to right in the order added, so Build all ends up
        // rightmost.
        acts.Controls.Add(cancel);
        acts.Controls.Add(folderBtn);
        acts.Controls.Add(sendAll);
        acts.Controls.Add(buildAll);
        hero.Controls.Add(acts);
        hero.Resize += (_, _) => PlaceActions();
        // Lay the band out again whenever the actions or the text change size.
        foreach (Control c in (Control[])[acts, headline, lead]) c.SizeChanged += (_, _) => LayoutHero();
        LayoutHero();
        // The controls inside show the hero's own background through them.
        foreach (Control c in hero.Controls) c.BackColor = Color.Transparent;
        return hero;
    }

    // The body: the game list and the activity on the left, the rest on the right.
    Control Body()
    {
        var row = new TableLayoutPanel
        {
            Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1, BackColor = Theme.Page,
            Padding = new Padding(Theme.ScaleInt(24), Theme.ScaleInt(22), Theme.ScaleInt(6), 0)
        };
        // Pixels, not percent, for the left column.
        row.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, Theme.ScaleInt(440)));
        row.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        row.Controls.Add(LeftColumn(), 0, 0);
        row.Controls.Add(RightColumn(), 1, 0);
        return row;
    }

    /// <summary>
    /// A section header: title on the left, an optional extra and an optional
    /// action on the right. One mold, so the section headers line up.
    /// </summary>
    static Control SecHead(string title, Control? extra = null, Control? act = null)
    {
        var row = new Panel { Dock = DockStyle.Top, Height = Theme.ScaleInt(40), BackColor = Theme.Page };
        var h = Theme.Text(title, Theme.H2, Theme.Ink);
        row.Controls.Add(h);
        if (extra != null) row.Controls.Add(extra);
        if (act != null) row.Controls.Add(act);
        void LayoutRow()
        {
            foreach (var c in (Control?[])[h, extra, act])
                if (c != null) CenterIn(row, c);
        }
        foreach (var c in (Control?[])[h, extra, act])
            if (c != null) c.SizeChanged += (_, _) => LayoutRow();
        row.Resize += (_, _) => LayoutRow();
        LayoutRow();
        return row;
    }

    Control LeftColumn()
    {
        var col = new TableLayoutPanel
        {
            Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 4, BackColor = Theme.Page,
            Margin = new Padding(0, 0, Theme.ScaleInt(26), 0)
        };
        // Rows from the top: section header 40, game list taking what is left, activity header 50,
        // log 150.
        col.RowStyles.Add(new RowStyle(SizeType.Absolute, Theme.ScaleInt(40)));
        col.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        col.RowStyles.Add(new RowStyle(SizeType.Absolute, Theme.ScaleInt(50)));
        col.RowStyles.Add(new RowStyle(SizeType.Absolute, Theme.ScaleInt(150)));
        // Actions bundled with its title in one cell of the header row.
        var actions = new FlowLayoutPanel
        {
            AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, WrapContents = false,
            BackColor = Theme.Page
        };
        var clear = new Btn(Localizer.Translate("Clear"), Btn.Kind.Ghost, true) { Margin = new Padding(0) };
        clear.Click += (_, _) =>
        {
            if (busy || items.Count == 0) return;
            // The dialog is modal, so a job can start while it is open; busy is checked again
            // after the answer, and No is the default button so a stray Enter keeps the list.
            if (Theme.Ask(this, Localizer.Plural(items.Count,
                    "Clear the list? Its {0} game goes, with everything set for it here (title, ID, art, options). The ROM files and the PKGs already built stay.",
                    "Clear the list? Its {0} games go, with everything set for them here (titles, IDs, art, options). The ROM files and the PKGs already built stay."),
                "GBA Forge for PS3", MessageBoxButtons.YesNo, MessageBoxIcon.Warning,
                MessageBoxDefaultButton.Button2) != DialogResult.Yes || busy) return;
            // Each item is forgotten before the list is emptied, while the items can still be
            // reached.
            foreach (var i in items) Forget(i);
            items.Clear();
            Pick(null);
            RefreshView();
        };
        actions.Controls.Add(addButton);
        actions.Controls.Add(clear);
        col.Controls.Add(SecHead(Localizer.Translate("Your games"), countLabel, actions), 0, 0);
        var games = new Surface
        {
            Dock = DockStyle.Fill,
            // Inset so the list keeps clear of the Surface border.
            Padding = new Padding(Theme.ScaleInt(1), Theme.ScaleInt(6), Theme.ScaleInt(1), Theme.ScaleInt(6)),
            Margin = new Padding(0)
        };
        games.Controls.Add(list);
        games.Controls.Add(empty);
        // Clicking the empty-list message acts as pressing Add.
        empty.Click += delegate { addButton.PerformClick(); };
        // The list and the empty label cover the surface and receive drag events themselves, so
        // all three need the handlers for a drop to work anywhere on it.
        foreach (Control c in (Control[])[list, empty, games])
        {
            // Drop ROMs straight into the list, same as Add.
            c.AllowDrop = true;
            c.DragEnter += delegate (object? _, DragEventArgs e)
            {
                // A drag is accepted if at least one file is a ROM; on drop, the other files are
                // left out.
                e.Effect = Files(e).Any(IsRom) ? DragDropEffects.Copy : DragDropEffects.None;
                games.Dropping = e.Effect != DragDropEffects.None;
                games.Invalidate();
            };
            c.DragLeave += delegate { games.Dropping = false; games.Invalidate(); };
            c.DragDrop += async delegate (object? _, DragEventArgs e)
            {
                games.Dropping = false;
                games.Invalidate();
                await AddRoms(Files(e).Where(IsRom).ToArray());
            };
        }
        col.Controls.Add(games, 0, 1);
        // The activity sits under the game list.
        var actHead = SecHead(Localizer.Translate("Activity"));
        // Fill replaces the Top dock from SecHead so the header takes the whole cell.
        actHead.Dock = DockStyle.Fill;
        // Air between the lists and the activity head.
        col.Controls.Add(Pad(actHead, 12), 0, 2);
        var logHold = new Surface
        {
            Dock = DockStyle.Fill, Fill = Theme.LogBg,
            Padding = new Padding(Theme.ScaleInt(12), Theme.ScaleInt(10), Theme.ScaleInt(4), Theme.ScaleInt(10)),
            Margin = new Padding(0, 0, 0, Theme.ScaleInt(34))
        };
        logHold.Controls.Add(log);
        col.Controls.Add(logHold, 0, 3);
        return col;
    }

    // ---- actions ----

    /// <summary>
    /// Opens the PKG folder in Explorer, creating it first: a fresh setup has
    /// no output folder until the first build, and the button exists from the
    /// start.
    /// </summary>
    void OpenFolder(string folder)
    {
        try
        {
            // Creating a folder that already exists does nothing, so this is also safe on later
            // clicks.
            Directory.CreateDirectory(folder);
            // The quotes keep a path with spaces as one argument to Explorer.
            Process.Start(new ProcessStartInfo("explorer.exe", $"\"{folder}\"") { UseShellExecute = true })?.Dispose();
        }
        // explorer.exe itself refusing to start says nothing worth a stack trace.
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
                                       or System.ComponentModel.Win32Exception or ArgumentException)
        { Toast(ex.Message, false); }
    }

    /// <summary>A panel that pushes a control down by <paramref name="top"/>
    /// scaled pixels.</summary>
    static Control Pad(Control c, int top)
    {
        var p = new Panel
        {
            Dock = DockStyle.Fill,
            Padding = new Padding(0, Theme.ScaleInt(top), 0, 0),
            BackColor = Theme.Page,
            Margin = new Padding(0)
        };
        // Any Dock the caller set on the control is replaced here, so it fills the padded panel.
        c.Dock = DockStyle.Fill;
        p.Controls.Add(c);
        return p;
    }
}
