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

    public Func<MainForm>? Relaunch { get; private set; }

    // The base-class property is not virtual, so the layout code keeps reading
    // Settings.Language straight from the store.
    public new string Language => settings.Language;

    private readonly Label pillText;
    private readonly Panel pill;
    private Color pillDot = Theme.Clay;
    private double pillProgress;
    private readonly Label headline;
    private readonly Label lead;
    private readonly Btn addButton, buildAll, sendAll, cancel;
    private readonly ListBox list;
    private readonly Label empty, countLabel;
    private readonly Field output, Ps3Address;
    private readonly Label ps3Note;
    private readonly TextBox log;
    private int hoverIndex = -1;

    private readonly Panel right;
    private readonly FlowLayoutPanel sections;
    private readonly Columns detail;
    private Control startBlock = null!;
    private readonly Label sendHint, pickHint, romFile;
    private readonly Dictionary<string, Label> facts;
    private readonly ToolTip kindTip;
    /// <summary>
    /// At most three holders at a time; a fourth waits until one releases.
    /// </summary>
    private readonly SemaphoreSlim thumbGate = new(3);
    private readonly Label romWarn;
    private readonly Field titleField;
    private readonly Label titleNote;
    private readonly Field idField;
    private readonly Label idNote, icon0Note, pic1Note, musicNote;
    private readonly PictureBox icon0, PicPictureBox;
    private readonly Choice scale, filter, buttons, resume, rtc;
    private readonly Btn saveType;
    private Control[] cartRows = null!;
    private readonly Label saveTypeNote;
    private readonly Toggle blend;
    private readonly Btn buildOne, sendOne;
    private readonly List<Control> gameOnly;
    private readonly List<GameItem> items;
    private readonly TitleRegistry registry;
    private readonly Settings settings;
    private readonly System.Windows.Forms.Timer artTimer;
    private LauncherBundle launcher;
    private GameItem? current;
    private bool loading, busy, relisting, sendingAfterBuild, closeWhenDone;
    private int addingNow;
    private int modal;
    private readonly ToolTip markTip;
    private CancellationTokenSource? jobCts;
    /// <summary>
    /// Entries that differ only in letter case count as one.
    /// </summary>
    private readonly HashSet<string> adding = new(StringComparer.OrdinalIgnoreCase);
    private int artVersion;
    private float pendingScale;
    private bool dragging;
    private Btn? ps3Test;
    private bool testing;
    private readonly List<Toast> toasts = new();

    private readonly Panel gamesPage;
    private Control? guidePage, settingsPage, creditsPage, ps3Page;
    private readonly List<(Tab tab, Func<Control> Page)> navTabs;
    private const int PageW = 860;

    private readonly Toggle autoSend, removePkg;
    private readonly Choice defScale, defFilter, defButtons;
    private readonly Toggle defBlend;
    private readonly Choice defResume;
    private bool loadingDefaults;

    private FlowLayoutPanel ps3Rows;
    private Label? ps3Status;
    private Btn? ps3Read;
    private bool ps3Working;
    private string? listedHost;
    /// <summary>
    /// addingNow is a count, so any add still running keeps the form busy.
    /// </summary>
    private bool Working => busy || addingNow > 0 || ps3Working || testing;

    // Menus recoloured and sized to the font they list.
    private ContextMenuStrip NewMenu(bool checks = false)
    {
        // Follows the current language's reading direction.
        var menu = new ContextMenuStrip { RightToLeft = Localizer.Rtl ? RightToLeft.Yes : RightToLeft.No };
        menu.Renderer = new ToolStripProfessionalRenderer(new DarkMenuColors());
        menu.ShowImageMargin = false;
        // The image margin is always hidden. The check margin shows only when the caller's items
        // carry checks.
        menu.ShowCheckMargin = checks;
        menu.Font = Theme.Body;
        menu.BackColor = Theme.Paper;
        menu.ForeColor = Theme.Ink;
        // A menu that is never shown never raises Closed, so every menu made here must be shown or
        // the count stays raised.
        modal++;
        // Closing lowers the open-menu count that WorkDone's rescale waits on. Dispose is queued
        // with BeginInvoke so the menu is not torn down inside its own Closed event.
        menu.Closed += (_, _) => { modal--; BeginInvoke(menu.Dispose); };
        return menu;
    }

    // Pages from a modal are built at a stale scale; resync once none are open.
    private void WorkDone()
    {
        // A pending scale is applied only once nothing is working. IsDisposed is checked because
        // BeginInvoke on a disposed form throws, and the rescale is queued rather than run inside
        // the caller.
        if (pendingScale > 0 && !Working && !IsDisposed)
            BeginInvoke(RescaleIfMoved);
    }

    public MainForm() : this(null, null)
    {
    }

    /// <summary>
    /// Chip names stay untranslated. The default arm covers Automatic and any value without its own
    /// arm.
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
    /// Keep these arms matched with SaveTypeName so a type's label and its explanation agree.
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
