/*
 * Picks one start-up path from the command-line flags: each test flag attaches the launching
 * console and returns that test's exit code, --playfile opens a single player window, and
 * otherwise the main window runs. Flags are checked in order, so the first one found wins.
 * Unhandled UI and task exceptions are logged only on the main-window path, because those handlers
 * are registered last.
 */
using System.Runtime.InteropServices;
using System.Windows;
using Application = System.Windows.Application;
using MessageBox = System.Windows.MessageBox;

namespace Alletia;

/// <summary>
/// Entry point. The exe targets the Windows GUI subsystem (so a double-click
/// doesn't open a console), which means --selftest needs an explicit console:
/// AttachConsole(-1) attaches to the launching terminal.
/// </summary>
internal static class Program
{
    [DllImport("kernel32.dll")]
    private static extern bool AttachConsole(int pid);

    [STAThread]
    private static int Main(string[] args)
    {
        // Must happen before any player window opens.
        Update.UseMpv();

        // The first four test flags return before any Application or theme exists, while
        // --playtest is checked after the theme dictionary is merged.
        if (args.Contains("--selftest"))
        {
            AttachConsole(-1);
            return SelfTest.Run();
        }
        if (args.Contains("--synctest"))
        {
            AttachConsole(-1);
            return SelfTest.SyncTest("2312659");
        }
        if (args.Contains("--livetest"))
        {
            AttachConsole(-1);
            return SelfTest.LiveTest();
        }
        if (args.Contains("--e2e"))
        {
            AttachConsole(-1);
            // The argument right after --e2e is passed on, or an empty string when nothing follows
            // it.
            return SelfTest.EndToEnd(args.SkipWhile(x => x != "--e2e").Skip(1).FirstOrDefault() ?? "", "2312659");
        }

        // Run ends when the window given to Run closes, even if other windows are still open.
        var app = new Application { ShutdownMode = ShutdownMode.OnMainWindowClose };
        app.Resources.MergedDictionaries.Add(new ResourceDictionary
        {
            Source = new Uri("/ALLETIA;component/Theme.xaml", UriKind.Relative)
        });
        if (args.Contains("--playtest"))
        {
            AttachConsole(-1);
            return SelfTest.PlayerTest(app, "2312659");
        }
        // --playfile runs one exact local file through the player.
        //   ALLETIA.exe --playfile "C:\path\video.avi"
        var file = args.SkipWhile(x => x != "--playfile").Skip(1).FirstOrDefault();
        if (file != null)
        {
            var ps = Store.Load();
            return app.Run(new PlayerWindow(
                new PlayItem(System.IO.Path.GetFileName(file), file, "", "archive",
                             "", "", 0), ps, new TvLink(ps)));
        }
        app.DispatcherUnhandledException += (_, e) =>
        {
            Log(e.Exception);
            MessageBox.Show("Er ging iets mis: " + e.Exception.Message +
                            "\n\nALLETIA blijft open. Meld het gerust via Instellingen > Feedback.", "ALLETIA");
            // Marking the exception handled keeps the dispatcher running, so the app stays open
            // after the message box.
            e.Handled = true;
        };
        System.Threading.Tasks.TaskScheduler.UnobservedTaskException += (_, e) =>
        {
            Log(e.Exception);
            e.SetObserved();
        };
        return app.Run(new MainWindow());
    }

    public static readonly string ErrorLog = System.IO.Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ALLETIA", "error.log");

    private static void Log(Exception e)
    {
        // Write errors are swallowed so that logging cannot throw from inside the exception
        // handlers.
        try { System.IO.File.AppendAllText(ErrorLog, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {e}\n\n"); }
        catch { }
    }
}
