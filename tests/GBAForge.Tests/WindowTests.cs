/*
 * Drives the real MainForm from xUnit. Every window lives on one background STA thread with its
 * own message loop, and each read or action is marshalled onto that thread through Invoke. Private
 * controls are reached by field name with reflection, and clicks go through the protected OnClick.
 * Long work is awaited by polling a condition on the window thread until a timeout. The tests add
 * generated ROMs, build PKGs and send to the shared PS3 stand, then check the controls, the log
 * box and the error log.
 */
using System.Reflection;
using GBAForge.Core;
using GBAForge.UI;

namespace GBAForge.Tests;

/// <summary>The real window, on the one thread that runs the windows' message loop, driven through its controls.</summary>
sealed class Window : IDisposable
{
    public readonly MainForm Form;

    /// <summary>A control on the window thread, to reach it from the tests.</summary>
    static readonly Lazy<Control> thread = new(() =>
    {
        Control? marshal = null;
        var ready = new ManualResetEventSlim();
        var t = new Thread(() =>
        {
            marshal = new Control();
            marshal.CreateControl();
            ready.Set();
            Application.Run(new ApplicationContext());
        }) { IsBackground = true };
        t.SetApartmentState(ApartmentState.STA);
        t.Start();
        ready.Wait();
        return marshal!;
    });

    public Window()
    {
        Form = (MainForm)thread.Value.Invoke(new Func<MainForm>(() =>
        {
            var form = new MainForm();
            form.Show();
            return form;
        }));
    }

    /// <summary>
    /// Form.Invoke blocks until f has run on the window thread, so its result can be returned
    /// directly.
    /// </summary>
    public T On<T>(Func<T> f) => (T)Form.Invoke(f);

    public void On(Action a) => Form.Invoke(a);

    /// <summary>One of the window's own controls.</summary>
    public T Get<T>(string field) => (T)typeof(MainForm).GetField(field, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(Form)!;

    /// <summary>
    /// Polls done on the window thread every 100 ms. With the default, a condition still false
    /// after 90 seconds throws a TimeoutException naming what was awaited.
    /// </summary>
    public void Until(Func<bool> done, string what, int seconds = 90)
    {
        for (var end = DateTime.Now.AddSeconds(seconds); !On(done); Thread.Sleep(100))
            if (DateTime.Now > end) throw new TimeoutException("waited for " + what);
    }

    /// <summary>
    /// Calls the protected OnClick, which raises the Click event as a real click would, without any
    /// simulated input.
    /// </summary>
    public void Click(Control c) => On(() => typeof(Control).GetMethod("OnClick", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(c, [EventArgs.Empty]));

    public List<GameItem> Items => On(() => Get<ListBox>("list").Items.Cast<GameItem>().ToList());

    public void Add(params string[] paths)
    {
        // PreviewAddRom starts on the window thread and returns a task, which the test thread then
        // polls.
        var task = On(() => Form.PreviewAddRom(paths));
        Until(() => task.IsCompleted, "the games to be added");
    }

    public void Dispose() => On(Form.Close);
}

[Collection("ps3")]
public class WindowTests(Ps3Stand ps3) : IDisposable
{
    readonly Window w = new();
    readonly string dir = Make.Folder();

    public void Dispose() => w.Dispose();

    /// <summary>
    /// Collects every descendant of type T, children before their parent, with c itself included
    /// when it is a T.
    /// </summary>
    static IEnumerable<T> All<T>(Control c) => c.Controls.Cast<Control>().SelectMany(All<T>).Concat(c is T t ? [t] : []);

    [Fact]
    public void OpensWithItsFivePagesAndEachTabShowsItsOwn()
    {
        var tabs = w.On(() => All<Tab>(w.Form).ToList());
        Assert.Equal(new[] { "Games", "Install guide", "On your PS3", "Settings", "Credits" }, w.On(() => tabs.Select(t => t.Text).ToList()));
        var pages = w.On(() => w.Form.Controls.Cast<Control>().Where(c => c is Panel && c.Dock == DockStyle.Fill).ToList());
        Assert.Equal(5, pages.Count);
        // Each tab is clicked twice, so going back to a page already shown is covered too. Exactly
        // one full-size page must be visible each time, and the final count shows that clicking
        // added no pages.
        foreach (var tab in tabs.Concat(tabs))
        {
            w.Click(tab);
            var shown = w.On(() => pages.Where(p => p.Visible).ToList());
            Assert.True(w.On(() => tab.Active));
            Assert.Single(shown);
        }
        Assert.Equal(5, w.On(() => w.Form.Controls.Cast<Control>().Count(c => c is Panel && c.Dock == DockStyle.Fill)));
    }

    [Fact]
    public void AddedRomsAreListedAndABadOneIsNot()
    {
        // The all-zero bad.gba is rejected with a log line. The two valid ROMs are listed as
        // Ready, with their header names in title case.
        w.Add(Make.File(dir, "one.gba", Make.Gba("FIRST GAME", seed: 101)), Make.File(dir, "bad.gba", new byte[0x400]),
            Make.File(dir, "two.gbc", Make.Gb("SECOND", true)));
        var items = w.Items;
        Assert.Equal(new[] { ("First Game", ItemStatus.Ready), ("Second", ItemStatus.Ready) }, items.Select(i => (i.Job.Title, i.Status)));
        Assert.Equal(TitleIds.Default(items[0].Rom.Crc32), items[0].Job.TitleId);
        Assert.Contains("bad ROM header", w.On(() => w.Get<TextBox>("log").Text));
        // Adding the same file again leaves the list at two entries.
        w.Add(Path.Combine(dir, "one.gba"));
        Assert.Equal(2, w.Items.Count);
    }

    [Fact]
    public void BuildAllMakesThePkgsAndSkipsAGameWithABrokenId()
    {
        var output = Path.Combine(dir, "PKG");
        w.On(() => w.Get<Field>("output").Box.Text = output);
        w.Add(Make.File(dir, "a.gba", Make.Gba("GOOD GAME", seed: 201)), Make.File(dir, "b.gba", Make.Gba("BROKEN GAME", seed: 202)));
        // Typing BLUS00001 into the second game's ID marks it as an error with a note. Build All
        // must then skip it and write only the first game's PKG, named "Title [ID].pkg".
        w.On(() => w.Get<ListBox>("list").SelectedIndex = 1);
        w.On(() => w.Get<Field>("idField").Box.Text = "BLUS00001");
        Assert.Equal(ItemStatus.Error, w.Items[1].Status);
        Assert.Contains("real PS3 games use", w.On(() => w.Get<Label>("idNote").Text));

        w.Click(w.Get<Btn>("buildAll"));
        w.Until(() => w.Items[0].Status == ItemStatus.Built, "the build");
        var good = w.Items[0];
        Assert.Equal(new[] { Path.Combine(output, $"Good Game [{good.Job.TitleId}].pkg") }, Directory.GetFiles(output));
        Assert.Equal(ItemStatus.Error, w.Items[1].Status);
    }

    [Fact]
    public void SendPutsTheGameOnThePs3AndThePs3PageListsIt()
    {
        w.On(() => w.Get<Field>("output").Box.Text = Path.Combine(dir, "PKG"));
        w.On(() => w.Get<Field>("ps3Address").Box.Text = "127.0.0.1");
        w.Add(Make.File(dir, "s.gba", Make.Gba("SENT GAME", seed: 301)));
        var id = w.Items[0].Job.TitleId;

        w.Click(w.Get<Btn>("sendOne"));
        w.Until(() => w.Items[0].Status == ItemStatus.OnPs3, "the send");
        Assert.True(File.Exists(Path.Combine(ps3.Game(id), "USRDIR", "gbaforge.ini")));

        w.On(() => w.Form.PreviewPage(4));
        // Reading the PS3 fills ps3Rows, and the test looks among its labels for the sent title.
        w.Click(w.Get<Btn>("ps3Read"));
        w.Until(() => w.Get<FlowLayoutPanel>("ps3Rows").Controls.Count > 0, "the PS3's games");
        Assert.Contains(w.On(() => All<Label>(w.Get<FlowLayoutPanel>("ps3Rows")).Select(l => l.Text).ToList()), t => t == "Sent Game");
    }

    [Fact]
    public void APicturesWarningIsShownOnceAndNotAgainAfterAnOptionClick()
    {
        w.Add(Make.File(dir, "p.gba", Make.Gba("PICTURE GAME", seed: 401)));
        var png = Path.Combine(dir, "wide.png");
        using (var b = new Bitmap(400, 300)) b.Save(png);
        int Warnings() => w.On(() => w.Get<TextBox>("log").Text.Split('\n').Count(l => l.Contains("different shape")));
        // SetArt is private, so it is called by reflection. The 400×300 picture's shape is what
        // triggers the warning.
        w.On(() => typeof(MainForm).GetMethod("SetArt", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(w.Form, [true, png]));
        w.Until(() => Warnings() > 0, "the picture's warning");
        w.Click(w.Get<Choice>("scale").Controls[2]);
        // Leaves time for a repeated warning to appear after the option click, so a count of one
        // shows none followed.
        Thread.Sleep(1500);
        Assert.Equal(1, Warnings());
    }

    [Fact]
    public void AnUnexpectedErrorOfThePs3TestIsWrittenToTheErrorLog()
    {
        var log = ErrorLog.FilePath();
        // Only text added to the error log after this point is checked, so older entries can't
        // satisfy the test.
        var before = File.Exists(log) ? File.ReadAllText(log).Length : 0;
        w.On(() => w.Get<Field>("ps3Address").Box.Text = "127.0.0.9");
        w.Click(w.Get<Btn>("ps3Test"));
        // Relies on nothing answering at 127.0.0.9. The log box shows ✕, and the socket error is
        // written to the error log.
        w.Until(() => w.Get<TextBox>("log").Text.Contains("✕"), "the test to fail");
        Assert.Contains("SocketException", File.ReadAllText(log).Substring(before));
    }
}
