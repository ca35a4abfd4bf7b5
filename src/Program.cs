using System;
using System.Threading;
using System.Windows.Forms;
using GBAForge.Core;
using GBAForge.UI;

namespace GBAForge;

static class Program
{
    static int showing; // one message box at a time, however many things fail at once

    /// <summary>
    /// An exception that nothing else dealt with is logged with its call stack, shown rather than silently
    /// discarded, and survived where the runtime allows. Exits are the ones that would otherwise end the
    /// process without saying a word.
    /// </summary>
    [STAThread]
    static void Main()
    {
        // Must run before any window exists; with CatchException, errors on the window's thread go
        // to ThreadException and the app keeps running instead of ending.
        Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
        Application.ThreadException += (_, e) => Unexpected("the window", e.Exception, false);
        AppDomain.CurrentDomain.UnhandledException += (_, e) =>
        {
            // ExceptionObject need not be an Exception, so anything else is wrapped and still
            // reaches the log with its text.
            var error = e.ExceptionObject as Exception ?? new Exception(e.ExceptionObject?.ToString());
            Unexpected("a background thread", error, e.IsTerminating);
        };
        // A task nobody awaits still runs to its exception; without this it dies unseen.
        System.Threading.Tasks.TaskScheduler.UnobservedTaskException +=
            (_, e) => { ErrorLog.Write("a background task", e.Exception); e.SetObserved(); };

        try
        {
            ApplicationConfiguration.Initialize();
            var settings = Settings.Load();
            Localizer.Use(settings.Language);
            // Scale comes from the monitor under the saved window's centre. For example, X 100 and
            // width 800 give x 500. With no saved size, the cursor's monitor is used.
            Theme.SetScale(Theme.ScaleAt(settings.WindowW > 0
                ? new(settings.WindowX + settings.WindowW / 2, settings.WindowY + settings.WindowH / 2)
                : Cursor.Position));

            var window = new MainForm();
            while (true)
            {
                Application.Run(window); // returns when the window closes...
                if (window.Relaunch == null) break; // ...unless it closed to come back up elsewhere
                Localizer.Use(window.Language); // wherever it came up, the next one states itself there
                window = window.Relaunch();
            }
        }
        catch (Exception e) { Unexpected("starting up", e, fatal: true); }
    }

    static void Unexpected(string where, Exception e, bool fatal)
    {
        var log = ErrorLog.Write(where, e);
        // The log is written first, so a second failure while a box is open is still recorded,
        // just not shown.
        if (Interlocked.Exchange(ref showing, 1) == 1) return;
        try
        {
            var text = fatal
                ? Localizer.Translate("GBA Forge for PS3 hit a problem it can't recover from and has to close.\n\n{0}: {1}\n\nThe details are in {2}.",
                      e.GetType().Name, e.Message, log)
                : Localizer.Translate("Something unexpected went wrong ({0}: {1}). The details are in {2}.", e.GetType().Name, e.Message, log)
                  + "\n\n" + Localizer.Translate("GBA Forge for PS3 carries on; if something looks wrong, restart it.");
            Theme.Ask(null, text, "GBA Forge for PS3", MessageBoxButtons.OK,
                      fatal ? MessageBoxIcon.Error : MessageBoxIcon.Warning);
        }
        catch (Exception) { }
        finally { Interlocked.Exchange(ref showing, 0); }
    }
}
