/*
 * Runs the patcher's entry point in this process with --update against a GitHubStub server on
 * loopback, then checks the files and the patcher.log it leaves in the install folder. Serve
 * writes patcher.ini into the test's base directory, which is where Config.Load looks, so the
 * server must be started before Update is called. Each test uses a fresh temporary folder, and
 * disposing the server at the end of its using block stops it.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using GitHubStub;
using WloPatcher;
using Xunit;

// The update job as `WLOPatcher.exe --update <folder>` runs it, against the GitHub stand-in.
public class UpdateTests {
    /// <summary>
    /// Goes five folders up from the test output directory to reach the stub repositories, so it
    /// depends on where the build puts the tests.
    /// </summary>
    internal static readonly string Repos = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../../stubs/repos"));

    // Serves root on a free loopback port and puts the demo patcher.ini, pointed at it, beside the exe.
    internal static Server Serve(string root = null, int limit = 100000, string repo = "demo/client") {
        // Binding to port 0 lets the system pick a free port; stopping the probe frees that port
        // for the Server to bind.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        // Only the demo ini's ":8917" and "Repo=demo/client" are rewritten, so those exact texts
        // must stay in that file.
        string ini = File.ReadAllText(Path.Combine(Repos, "../patcher.ini")).Replace(":8917", ":" + port).Replace("Repo=demo/client", "Repo=" + repo);
        File.WriteAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "patcher.ini"), ini);
        return new Server(root ?? Repos, port, limit);
    }

    /// <summary>
    /// Only a name is made here; the folder is not created.
    /// </summary>
    internal static string NewFolder() { return Path.Combine(Path.GetTempPath(), "wlo-" + Path.GetRandomFileName()); }

    internal static int Update(string dir, out string[] log) {
        // The entry point is called with reflection and its result is cast to int: the tests
        // expect 0 on success and 1 on failure.
        int code = (int)typeof(MainForm).Assembly.EntryPoint.Invoke(null, new object[] { new[] { "--update", dir } });
        // The log is read after the job returns, and this throws if the job wrote no patcher.log.
        log = File.ReadAllLines(Path.Combine(dir, "patcher.log"));
        return code;
    }

    /// <summary>
    /// Sorting ordinally makes the comparison independent of the order in which files were
    /// downloaded.
    /// </summary>
    static string[] Updated(string[] log) { return log.Where(l => l.StartsWith("Updated ")).OrderBy(l => l, StringComparer.Ordinal).ToArray(); }

    [Fact]
    public void UpdateInstallsEverythingThenOnlyWhatDiffers() {
        string dir = NewFolder(), main = Path.Combine(Repos, "demo/client/main");
        string[] log;
        using (Serve()) {
            Assert.Equal(0, Update(dir, out log));
            Assert.Equal("Done.", log.Last());
            foreach (var f in new[] { "readme.txt", "data/items.txt", "data/maps/town.txt", "settings/options.ini", "Game.exe" })
                Assert.Equal(File.ReadAllBytes(Path.Combine(main, f)), File.ReadAllBytes(Path.Combine(dir, f)));
            Assert.Equal("World data joined from two pieces: first piece, second piece.\n", File.ReadAllText(Path.Combine(dir, "data/world.pak")));
            Assert.Equal("Demo intro video, kept in Git LFS.\n", File.ReadAllText(Path.Combine(dir, "video/intro.dat")));
            // The pieces of the split world.pak must not be left in data after they are joined.
            Assert.Empty(Directory.GetFiles(Path.Combine(dir, "data"), "*.part*"));

            // The tree lists the LFS file by its pointer, so only that one is fetched again.
            Assert.Equal(0, Update(dir, out log));
            Assert.Equal(new[] { "Updated video/intro.dat" }, Updated(log));

            // One edited tracked file must be restored, while the edited settings/options.ini must
            // keep the user's text.
            File.WriteAllText(Path.Combine(dir, "data/items.txt"), "edited");
            File.WriteAllText(Path.Combine(dir, "settings/options.ini"), "mine");
            Assert.Equal(0, Update(dir, out log));
            Assert.Equal(new[] { "Updated data/items.txt", "Updated video/intro.dat" }, Updated(log));
            Assert.Equal(File.ReadAllText(Path.Combine(main, "data/items.txt")), File.ReadAllText(Path.Combine(dir, "data/items.txt")));
            Assert.Equal("mine", File.ReadAllText(Path.Combine(dir, "settings/options.ini")));
        }
    }

    [Fact]
    public void TruncatedTreeUnpacksTheWholeZip() {
        string dir = NewFolder();
        string[] log;
        // A limit of 3 makes the stub mark the demo tree as truncated, which forces the zip
        // fallback.
        using (Serve(limit: 3)) Assert.Equal(0, Update(dir, out log));
        Assert.Contains("The file list is too big to compare, downloading the whole client instead.", log);
        Assert.Equal(File.ReadAllText(Path.Combine(Repos, "demo/client/main/data/maps/town.txt")), File.ReadAllText(Path.Combine(dir, "data/maps/town.txt")));
        // The zip puts everything under client-main/; the files must end up in the install folder
        // itself, with that folder gone.
        Assert.False(Directory.Exists(Path.Combine(dir, "client-main")));
        Assert.Equal("World data joined from two pieces: first piece, second piece.\n", File.ReadAllText(Path.Combine(dir, "data/world.pak")));
        Assert.Empty(Directory.GetFiles(Path.Combine(dir, "data"), "*.part*"));
    }

    [Fact]
    public void UnknownRepositoryFails() {
        string dir = NewFolder();
        string[] log;
        // The stub has no demo/missing folder, so the tree request answers 404 and the job must
        // exit with 1.
        using (Serve(repo: "demo/missing")) Assert.Equal(1, Update(dir, out log));
        Assert.Equal("Error: The client repository was not found (is it public?).", log.Last());
    }

    [Fact]
    public void SplitFileThatDoesNotMatchItsManifestLeavesTheOldFile() {
        string root = NewFolder(), main = Path.Combine(root, "demo/client/main"), dir = NewFolder();
        string[] log;
        Directory.CreateDirectory(main);
        // size=5 matches the five bytes of "wrong", so only the hash check can reject the joined
        // file.
        File.WriteAllText(Path.Combine(main, "big.pak.parts"), "size=5\nparts=1\nsha=0000000000000000000000000000000000000000\n");
        File.WriteAllText(Path.Combine(main, "big.pak.part001"), "wrong");
        Directory.CreateDirectory(dir);
        File.WriteAllText(Path.Combine(dir, "big.pak"), "old");
        using (Serve(root)) Assert.Equal(1, Update(dir, out log));
        Assert.Equal("Error: big.pak did not download correctly, please try again.", log.Last());
        Assert.Equal("old", File.ReadAllText(Path.Combine(dir, "big.pak")));
        // The temporary .patching file must be removed after the failure, and the old big.pak must
        // be kept.
        Assert.False(File.Exists(Path.Combine(dir, "big.pak.patching")));
    }
}
