/*
 * Holds the state of the main window: the games list on the left, the detail editor for the
 * selected game, default-option controls, and the PS3 connection page. Most fields are controls
 * built with their styling and translated text up front. Plain flags and counters (busy,
 * addingNow, ps3Working, testing, modal) record work in progress, and Working combines four of
 * them. Context menus raise the modal count while open, and WorkDone applies a deferred rescale
 * only once every flag in Working has cleared. Save types map to short display names and longer
 * translated explanations.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;
using GBAForge.Client;
using GBAForge.Core;
using static GBAForge.Core.Localizer;

namespace GBAForge.UI;

public sealed partial class MainForm : Form
{
    public const int MaxGames = 100;

    /// <summary>
    /// The setter is private, so only this class can assign it; readers get null until it does.
    /// </summary>
    public Func<MainForm>? Relaunch { get; private set; }

    // The base-class property is not virtual, so the layout code keeps reading
    // Settings.Language straight from the store.
    public new string Language => settings.Language;

    private readonly Label pillText = Theme.Text("", Theme.Small, Theme.Ink2);
    private readonly Panel pill = new() { Height = Theme.ScaleInt(34) };
    private Color pillDot = Theme.Clay;
    private double pillProgress;
    private readonly Label headline = Theme.Text("", Theme.H1, Theme.Ink);
    private readonly Label lead = Theme.Text("", Theme.Body, Theme.Slate);
    /// <summary>
    /// The Stop button starts hidden, while the other three are visible from the start.
    /// </summary>
    private readonly Btn addButton = new(Translate("Add games"), Btn.Kind.Primary, true) { Margin = new Padding(0) },
        buildAll = new(Translate("Build all"), Btn.Kind.Primary), sendAll = new(Translate("Send all to PS3")),
        cancel = new(Translate("Stop"), Btn.Kind.Danger) { Visible = false };
    /// <summary>
    /// Rows are owner-drawn at a fixed 64 scaled pixels. IntegralHeight is off so the list fills
    /// its docked area exactly instead of shrinking to a whole number of rows.
    /// </summary>
    private readonly ListBox list = new()
    {
        Dock = DockStyle.Fill, DrawMode = DrawMode.OwnerDrawFixed, ItemHeight = Theme.ScaleInt(64), BorderStyle = BorderStyle.None,
        IntegralHeight = false, BackColor = Theme.Paper, ForeColor = Theme.Ink,
    };
    /// <summary>
    /// Fills the same docked area as the list; the hand cursor marks it as clickable, matching its
    /// text.
    /// </summary>
    private readonly Label empty = new()
    {
        Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleCenter, Font = Theme.Body, ForeColor = Theme.Faint, Cursor = Cursors.Hand,
        Text = Translate("Drop your ROMs here (.gba, .gb, .gbc, .mb), or click to add games."),
    }, countLabel = Theme.Text("", Theme.Small, Theme.Faint);
    private readonly Field output = new(560), ps3Address = new(220);
    private readonly Label ps3Note = Para(Translate("webMAN MOD's FTP server must be on. The PS3 shows its address under Settings → Network Settings → Settings and Connection Status List."), Theme.Faint, Theme.Small);
    private readonly TextBox log = new()
    {
        Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, BorderStyle = BorderStyle.None,
        BackColor = Theme.LogBg, ForeColor = Theme.Slate, Font = Theme.Small,
    };
    /// <summary>
    /// -1 means no row is under the pointer.
    /// </summary>
    private int hoverIndex = -1;

    private readonly Panel right = new() { Dock = DockStyle.Fill, AutoScroll = true, BackColor = Theme.Page };
    private readonly FlowLayoutPanel sections = Col();
    private readonly Columns detail = new(Theme.ScaleInt(20));
    /// <summary>
    /// null! only silences the nullable warning; the field holds null until it is assigned.
    /// </summary>
    private Control startBlock = null!;
    private readonly Label sendHint = Para("", Theme.Faint, Theme.Small, 350),
        pickHint = Para(Translate("Pick a game on the left to set its title, ID, art and options."), Theme.Slate),
        romFile = Theme.Text("", Theme.Bold, Theme.Ink);
    private readonly Dictionary<string, Label> facts = new();
    private readonly ToolTip kindTip = new();
    /// <summary>
    /// Admits three holders at once; a fourth waiter blocks until one of them releases.
    /// </summary>
    private readonly SemaphoreSlim thumbGate = new(3);
    private readonly Label romWarn = Para("", Theme.Wait, Theme.Small, 350);
    private readonly Field titleField = new(350);
    private readonly Label titleNote = Para("", Theme.Faint, Theme.Small, 350);
    private readonly Field idField = new(130);
    private readonly Label idNote = Para("", Theme.Faint, Theme.Small, 350), icon0Note = Para("", Theme.Faint, Theme.Small, 350),
        pic1Note = Para("", Theme.Faint, Theme.Small, 350), musicNote = Para("", Theme.Faint, Theme.Small, 350);
    private readonly PictureBox icon0 = new() { Size = new Size(Theme.ScaleInt(240), Theme.ScaleInt(132)), SizeMode = PictureBoxSizeMode.Zoom, BackColor = Theme.Sunk },
        pic1 = new() { Size = new Size(Theme.ScaleInt(240), Theme.ScaleInt(135)), SizeMode = PictureBoxSizeMode.Zoom, BackColor = Theme.Sunk };
    private readonly Choice scale = new(Translate("Fit"), Translate("Whole steps"), Translate("Stretch")),
        filter = new(Translate("Sharp"), Translate("Smooth"), Translate("LCD"), Translate("CRT")),
        buttons = new(Translate("PlayStation"), Translate("Nintendo")),
        resume = new(Translate("Ask"), Translate("Always"), Translate("Off")),
        rtc = new(Translate("Automatic"), Translate("On"), Translate("Off"));
    private readonly Btn saveType = new("", Btn.Kind.Normal, true) { Margin = new Padding(0) };
    /// <summary>
    /// null! only silences the nullable warning; the field holds null until it is assigned.
    /// </summary>
    private Control[] cartRows = null!;
    private readonly Label saveTypeNote = Para("", Theme.Faint, Theme.Small, 350);
    private readonly Toggle blend = new();
    private readonly Btn buildOne = new(Translate("Build PKG"), Btn.Kind.Primary) { Margin = new Padding(0) }, sendOne = new(Translate("Send to PS3"));
    private readonly List<Control> gameOnly = new();
    private readonly TitleRegistry registry = new(TitleRegistry.DefaultPath());
    private readonly Settings settings;
    /// <summary>
    /// Interval is in milliseconds, so ticks come 350 ms apart while it runs.
    /// </summary>
    private readonly System.Windows.Forms.Timer artTimer = new() { Interval = 350 };
    private LauncherBundle launcher;
    private GameItem? current;
    private bool loading, busy, relisting, sendingAfterBuild, closeWhenDone;
    private int addingNow;
    /// <summary>
    /// Count of open menus: NewMenu raises it and each menu's Closed handler lowers it.
    /// </summary>
    private int modal;
    private readonly ToolTip markTip = new();
    private CancellationTokenSource? jobCts;
    /// <summary>
    /// Ordinal, case-insensitive comparison, so "Game.GBA" and "game.gba" count as one entry.
    /// </summary>
    private readonly HashSet<string> adding = new(StringComparer.OrdinalIgnoreCase);
    private int artVersion;
    /// <summary>
    /// WorkDone only acts while this is above zero.
    /// </summary>
    private float pendingScale;
    private bool dragging;
    private Btn? ps3Test;
    private bool testing;
    private readonly List<Toast> toasts = new();

    private readonly Panel gamesPage = new() { Dock = DockStyle.Fill, BackColor = Theme.Page };
    private Control? guidePage, settingsPage, creditsPage, ps3Page;
    private const int PageW = 860;

    private readonly Toggle autoSend = new(), removePkg = new();
    private readonly Choice defScale = new(Translate("Fit"), Translate("Whole steps"), Translate("Stretch")),
        defFilter = new(Translate("Sharp"), Translate("Smooth"), Translate("LCD"), Translate("CRT")),
        defButtons = new(Translate("PlayStation"), Translate("Nintendo"));
    private readonly Toggle defBlend = new();
    private readonly Choice defResume = new(Translate("Ask"), Translate("Always"), Translate("Off"));
    private bool loadingDefaults;

    private FlowLayoutPanel ps3Rows;
    private Label? ps3Status;
    private Btn? ps3Read;
    private bool ps3Working;
    private string? listedHost;
    /// <summary>
    /// True while any of the four activities runs; WorkDone waits for all four to be false.
    /// </summary>
    private bool Working => busy || addingNow > 0 || ps3Working || testing;

    // Menus recoloured and sized to the font they list.
    private ContextMenuStrip NewMenu(bool checks = false)
    {
        // Direction follows the current UI language, so menus mirror in right-to-left languages.
        var menu = new ContextMenuStrip { RightToLeft = Localizer.Rtl ? RightToLeft.Yes : RightToLeft.No };
        menu.Renderer = new ToolStripProfessionalRenderer(new DarkMenuColors());
        menu.ShowImageMargin = false;
        // The check margin appears only when the caller asks for it; the image margin is always
        // off.
        menu.ShowCheckMargin = checks;
        menu.Font = Theme.Body;
        menu.BackColor = Theme.Paper;
        menu.ForeColor = Theme.Ink;
        // Counted as soon as it is created, so the count includes a menu that is built but not yet
        // shown.
        modal++;
        // Disposal is posted with BeginInvoke so the menu is not disposed from inside its own
        // Closed handler.
        menu.Closed += (_, _) => { modal--; BeginInvoke(menu.Dispose); };
        return menu;
    }

    // Pages from a modal are built at a stale scale; resync once none are open.
    private void WorkDone()
    {
        // Skips a disposed form, and any time nothing is pending or work is still running; the
        // rescale is posted, not run inline.
        if (pendingScale > 0 && !Working && !IsDisposed)
            BeginInvoke(RescaleIfMoved);
    }

    /// <summary>
    /// The designer-style constructor passes null for both arguments of the full constructor.
    /// </summary>
    public MainForm() : this(null, null)
    {
    }

    /// <summary>
    /// Known types get a fixed name with their size, and those names are not translated. For
    /// example, Flash1M gives "Flash (128 KB)". Any other value, including the default, falls back
    /// to the translated "Automatic".
    /// </summary>
    private static string SaveTypeName(SaveType t) => t switch
    {
        SaveType.Sram => "SRAM (32 KB)",
        SaveType.Eeprom => "EEPROM (8 KB)",
        SaveType.Eeprom512 => "EEPROM (512 B)",
        SaveType.Flash512 => "Flash (64 KB)",
        SaveType.Flash1M => "Flash (128 KB)",
        _ => Translate("Automatic"),
    };

    /// <summary>
    /// Gives a translated explanation for each listed type, with the same fallback to the Automatic
    /// text for any other value.
    /// </summary>
    private static string SaveTypeInfo(SaveType t) => t switch
    {
        SaveType.Sram =>
            Translate("SRAM: 32 KB of memory kept by the cartridge's battery, written a byte at a time. Used by many smaller and earlier games."),
        SaveType.Eeprom =>
            Translate("EEPROM (8 KB): a small save chip that keeps its data without a battery. Used by many games with a few save files."),
        SaveType.Eeprom512 =>
            Translate("EEPROM (512 B): the smallest save chip, enough for settings and a high score table."),
        SaveType.Flash512 =>
            Translate("Flash (64 KB): a bigger save chip that keeps its data without a battery, for games with more to save."),
        SaveType.Flash1M =>
            Translate("Flash (128 KB): two 64 KB banks. Pokémon Ruby, Sapphire, Emerald, FireRed and LeafGreen use it, and so do hacks of them."),
        // Auto-detect is right for almost every game. Forcing the wrong type can
        // break saving, so it's the last resort.
        _ =>
            Translate("Automatic: the emulator works out the save chip from the game itself. Right for almost every game. The wrong type and a game can't save, or says its save is damaged."),
    };
}
