/*
 * Drives the MainForm through its private fields and methods, found by reflection, on one shared
 * STA thread that runs queued actions in order. RunWindow queues the window's whole life, waits up
 * to two minutes for it to close, and rethrows on the test thread any error caught on the UI
 * thread. Parallel tests are turned off for the assembly because the tests share the patcher.ini
 * beside the exe and the saved folder file in application data.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using WloPatcher;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// The main window, as Program.Main starts it. All windows run on one thread of their own: Mono's
// WinForms posts awaited continuations to the thread that made its first window.
public class WindowTests {
    /// <summary>
    /// This is made once, when the class is first used; the thread is a background thread, so it
    /// doesn't keep the process alive.
    /// </summary>
    static readonly BlockingCollection<Action> uiWork = StartUiThread();

    static BlockingCollection<Action> StartUiThread() {
        var work = new BlockingCollection<Action>();
        // Application.Run blocks until its form closes, so the thread runs only one window at a
        // time.
        var ui = new Thread(() => { foreach (var a in work.GetConsumingEnumerable()) a(); }) { IsBackground = true };
        ui.SetApartmentState(ApartmentState.STA);
        ui.Start();
        return work;
    }

    /// <summary>
    /// This finds only non-public instance fields, and throws if the name is not found.
    /// </summary>
    static T Field<T>(object o, string name) {
        return (T)o.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(o);
    }

    // Runs the window until it is closed; whenShown drives it once it is shown.
    static void RunWindow(Func<MainForm, Task> whenShown) {
        Exception error = null;
        var closed = new ManualResetEventSlim();
        uiWork.Add(() => {
            try {
                // Loading the settings first lets the form see the patcher.ini that Serve just
                // wrote.
                Config.Load();
                var form = new MainForm();
                form.Shown += async (s, e) => {
                    // Closing the form on failure lets Application.Run return, so the test doesn't
                    // wait out the full timeout.
                    try { await whenShown(form); } catch (Exception ex) { error = ex; form.Close(); }
                };
                Application.Run(form);
            } catch (Exception ex) { error = ex; }
            // This is set both after a normal close and after a failure to build or run the
            // window.
            closed.Set();
        });
        Assert.True(closed.Wait(TimeSpan.FromMinutes(2)), "the window did not close");
        if (error != null) throw error;
    }

    [Fact]
    public void WindowShowsSavedFolderAndPlayNeedsTheGame() {
        string dir = UpdateTests.NewFolder(), shown = null;
        bool play = true;
        // The folder is saved before the window opens; it is never created, so Play has no game to
        // start and must be off.
        Config.SaveFolder(dir);
        RunWindow(form => {
            shown = Field<TextBox>(form, "txtFolder").Text;
            play = Field<Button>(form, "btnPlay").Enabled;
            form.Close();
            return Task.CompletedTask;
        });
        Assert.Equal(dir, shown);
        Assert.False(play);
    }

    [Fact]
    public void FolderRules() {
        // These private static methods are looked up by name, so renaming them breaks these
        // lookups.
        var isBad = typeof(MainForm).GetMethod("IsBadFolder", BindingFlags.NonPublic | BindingFlags.Static);
        var localPath = typeof(MainForm).GetMethod("LocalPath", BindingFlags.NonPublic | BindingFlags.Static);
        string game = Path.Combine(Path.GetTempPath(), "game");
        Assert.True((bool)isBad.Invoke(null, new object[] { "/" }));
        Assert.False((bool)isBad.Invoke(null, new object[] { game }));
        Assert.Equal(Path.Combine(game, "data", "a.txt"), localPath.Invoke(null, new object[] { game, "data/a.txt" }));
        // A relative path that leaves the folder through ".." must give null.
        Assert.Null(localPath.Invoke(null, new object[] { game, "../game2/a.txt" }));
    }

    [Fact]
    public void InstallUpdateInstallsAndListsTheFiles() {
        string dir = UpdateTests.NewFolder(), status = null;
        object[] lines = null;
        Config.SaveFolder(dir);
        using (UpdateTests.Serve())
            RunWindow(async form => {
                Field<Button>(form, "btnPatch").PerformClick();
                while (Field<bool>(form, "busy")) await Task.Delay(50);
                status = Field<Label>(form, "lblStatus").Text;
                lines = Field<ListBox>(form, "log").Items.Cast<object>().ToArray();
                form.Close();
            });
        Assert.Equal("The game is up to date. Press Play!", status);
        Assert.Contains("Updated data/maps/town.txt", lines);
        Assert.Contains("Updated data/world.pak", lines);
        Assert.True(File.Exists(Path.Combine(dir, "video/intro.dat")));
    }

    [Fact]
    public void PlayStartsTheGameInTheInstallFolderAndCloses() {
        string dir = UpdateTests.NewFolder(), started = Path.Combine(dir, "game-started.txt");
        string[] log;
        // The folder is installed first through --update, so that Game.exe exists before Play is
        // pressed.
        using (UpdateTests.Serve()) Assert.Equal(0, UpdateTests.Update(dir, out log));
        Config.SaveFolder(dir);
        // The handler never closes the form: RunWindow returns only if Play closes the window
        // itself.
        RunWindow(form => { Field<Button>(form, "btnPlay").PerformClick(); return Task.CompletedTask; });
        // The game runs as another process, so this polls up to 300 times 100 ms (30 seconds)
        // until the file exists and is not empty.
        for (int i = 0; i < 300 && !(File.Exists(started) && new FileInfo(started).Length > 0); i++) Thread.Sleep(100);
        // The stub game writes its working directory, so this match shows the game was started
        // inside the install folder.
        Assert.Equal("The game was started from " + dir, File.ReadAllText(started).Trim());
    }
}
