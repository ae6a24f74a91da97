/*
 * Updates a game client folder from a git repository, either from a Windows Forms window or
 * headless through `--update <folder>`. Patch lists the branch's tree through the API and compares
 * each blob with the local copy by size and git blob SHA-1. Changed files are downloaded from the
 * raw host, following LFS pointer files to the media host, and split files are rebuilt from
 * `.parts` manifests and numbered pieces. When the API reports the listing as truncated, Patch
 * instead downloads a zip of the whole branch. Log and Status post to the UI thread, or in quiet
 * mode collect lines into a list and drop progress, so the same Patch code serves both modes.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Runtime.Serialization;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Diagnostics;
using System.Reflection;
using System.Runtime.Versioning;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using System.Linq;
using System.IO.Compression;
using System.Text.RegularExpressions;

namespace WloPatcher {

partial class MainForm : Form {
    /// <summary>
    /// One shared client for every request; the 30 minute timeout applies to each whole request,
    /// including the single large zip download.
    /// </summary>
    static readonly HttpClient Http = CreateClient();
    static HttpClient CreateClient() {
        // ServicePointManager settings are process-wide and are set here once, before the first
        // request, because the static field initializer runs before any request is made.
        ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12 | SecurityProtocolType.Tls13;
        ServicePointManager.DefaultConnectionLimit = 16;
        var c = new HttpClient { Timeout = TimeSpan.FromMinutes(30) };
        c.DefaultRequestHeaders.UserAgent.ParseAdd("WLO-Patcher/1.0");
        return c;
    }
    readonly TextBox txtFolder = new TextBox();
    readonly Button btnBrowse = new Button(), btnPatch = new Button(), btnPlay = new Button();
    readonly FancyBar bar = new FancyBar();
    readonly Label lblStatus = new Label();
    readonly ListBox log = new ListBox();
    readonly LinkLabel lnkDetails = new LinkLabel();
    /// <summary>
    /// The banner fills the top and the control panel sits under it, so the client area is 405 +
    /// 150 = 555 pixels tall.
    /// </summary>
    const int BannerH = 405, PanelH = 150;
    /// <summary>
    /// True while RunPatch runs; FormClosing asks for confirmation only in that state.
    /// </summary>
    bool busy;

    /// <summary>
    /// Builds a fixed-size window with absolutely positioned controls, restores the last install
    /// folder and wires the buttons.
    /// </summary>
    public MainForm() {
        Text = Config.Title;
        ClientSize = new Size(720, BannerH + PanelH);
        FormBorderStyle = FormBorderStyle.FixedSingle;
        MaximizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        Font = new Font("Segoe UI", 9f);
        BackColor = Color.FromArgb(14, 18, 44);
        ForeColor = Color.White;
        // A missing or unreadable embedded icon is ignored and the window keeps the default icon.
        try { var s = typeof(MainForm).Assembly.GetManifestResourceStream("patcher.ico"); if (s != null) Icon = new Icon(s); } catch { }

        var pic = new PictureBox { Location = new Point(0, 0), Size = new Size(720, BannerH), SizeMode = PictureBoxSizeMode.StretchImage };
        try { var s = typeof(MainForm).Assembly.GetManifestResourceStream("patcher_bg.jpg"); if (s != null) pic.Image = Image.FromStream(s); } catch { }

        // y is the top of the control panel, 12 pixels below the banner (417), and every panel
        // control is placed at an offset from it.
        int y = 12 + BannerH;
        var lab = new Label { Text = "Install folder:", Location = new Point(16, y + 3), AutoSize = true, ForeColor = Color.FromArgb(190, 205, 255), BackColor = Color.Transparent };
        txtFolder.Location = new Point(110, y); txtFolder.Width = 470;
        txtFolder.BackColor = Color.FromArgb(28, 34, 72); txtFolder.ForeColor = Color.White; txtFolder.BorderStyle = BorderStyle.FixedSingle;
        btnBrowse.Text = "Browse..."; btnBrowse.Location = new Point(588, y - 2); btnBrowse.Size = new Size(116, 26);
        Style(btnBrowse, Color.FromArgb(40, 50, 100));

        bar.Location = new Point(16, y + 36); bar.Size = new Size(688, 28);
        bar.Font = new Font("Segoe UI", 10f, FontStyle.Bold);
        bar.Caption = "";
        lblStatus.Location = new Point(16, y + 70); lblStatus.Size = new Size(560, 20);
        lblStatus.Text = "Choose a folder and press Install / Update.";
        lblStatus.ForeColor = Color.FromArgb(200, 215, 255);
        lnkDetails.Text = "Details"; lnkDetails.Location = new Point(650, y + 70); lnkDetails.AutoSize = true;
        lnkDetails.LinkColor = lnkDetails.ActiveLinkColor = Color.FromArgb(150, 180, 255);

        btnPatch.Text = "Install / Update"; btnPatch.Location = new Point(196, y + 96); btnPatch.Size = new Size(200, 36);
        btnPatch.Font = new Font("Segoe UI", 10.5f, FontStyle.Bold);
        Style(btnPatch, Color.FromArgb(60, 90, 200));
        btnPlay.Text = "Play"; btnPlay.Location = new Point(410, y + 96); btnPlay.Size = new Size(200, 36);
        btnPlay.Font = new Font("Segoe UI", 10.5f, FontStyle.Bold);
        Style(btnPlay, Color.FromArgb(200, 80, 160));

        // The log list covers the banner area and stays hidden until Details is clicked or an
        // update fails.
        log.Location = new Point(16, 16); log.Size = new Size(688, 373);
        log.HorizontalScrollbar = true; log.Visible = false; log.BackColor = Color.FromArgb(20, 24, 54);
        log.ForeColor = Color.FromArgb(210, 220, 255); log.BorderStyle = BorderStyle.FixedSingle;

        lnkDetails.Click += (s, e) => { log.Visible = !log.Visible; if (log.Visible) log.BringToFront(); };

        Controls.AddRange(new Control[] { log, pic, lab, txtFolder, btnBrowse, bar, lblStatus, lnkDetails, btnPatch, btnPlay });

        string saved = Config.LoadFolder();
        // With no saved folder, the default is a folder under the user's Documents directory.
        txtFolder.Text = saved.Length > 0 ? saved : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "Wonderland Online");
        // Play is enabled only when the game executable already exists in the chosen folder.
        btnPlay.Enabled = File.Exists(Path.Combine(txtFolder.Text, Config.GameExe));

        btnBrowse.Click += (s, e) => {
            using (var d = new FolderBrowserDialog { Description = "Choose where to install the game", ShowNewFolderButton = true, SelectedPath = txtFolder.Text })
                if (d.ShowDialog(this) == DialogResult.OK) { txtFolder.Text = d.SelectedPath; btnPlay.Enabled = File.Exists(Path.Combine(d.SelectedPath, Config.GameExe)); }
        };
        // RunPatch catches its own exceptions, so this async handler does not let them escape.
        btnPatch.Click += async (s, e) => await RunPatch();
        btnPlay.Click += (s, e) => Play();
        // Closing while busy asks first; answering Yes closes the window while the background
        // Patch is still running.
        FormClosing += (s, e) => { if (busy && MessageBox.Show(this, "The patcher is still working. Stop and close?", Config.Title, MessageBoxButtons.YesNo) == DialogResult.No) e.Cancel = true; };
    }

    /// <summary>
    /// GetUninitializedObject creates a MainForm without running any constructor, so no window or
    /// controls exist. Setting quietLog makes Log and Status skip every control, which lets Patch
    /// run headless and fill the caller's list.
    /// </summary>
    public static void PatchQuiet(string folder, List<string> lines) {
        var f = (MainForm)FormatterServices.GetUninitializedObject(typeof(MainForm));
        f.quietLog = lines;
        f.Patch(folder);
    }

    /// <summary>
    /// Null in window mode. In quiet mode the list is locked on each add because up to four
    /// download tasks log at once.
    /// </summary>
    List<string> quietLog = null;
    void Log(string msg) {
        if (quietLog != null) { lock (quietLog) quietLog.Add(msg); return; }
        // Log is called from worker threads, so it re-posts itself to the UI thread without
        // waiting.
        if (InvokeRequired) { BeginInvoke(new Action<string>(Log), msg); return; }
        // Keeps the newest line in view.
        log.Items.Add(msg); log.TopIndex = Math.Max(0, log.Items.Count - 1);
    }
    /// <summary>
    /// The EnabledChanged handler keeps the button's own color in its closure and swaps to a grey
    /// while the button is disabled.
    /// </summary>
    static void Style(Button b, Color c) {
        b.FlatStyle = FlatStyle.Flat; b.BackColor = c; b.ForeColor = Color.White; b.Cursor = Cursors.Hand;
        b.FlatAppearance.BorderColor = Color.FromArgb(150, 180, 255); b.FlatAppearance.MouseOverBackColor = ControlPaint.Light(c, 0.25f);
        b.EnabledChanged += (s, e) => b.BackColor = b.Enabled ? c : Color.FromArgb(50, 54, 80);
    }
    /// <summary>
    /// Clamps the bar so Maximum is never below 1 and Value stays between 0 and Maximum. For
    /// example, done 5 with total 0 gives Maximum 1 and Value 1.
    /// </summary>
    void Status(string msg, int done, int total, string caption) {
        if (quietLog != null) return;
        if (InvokeRequired) { BeginInvoke(new Action<string, int, int, string>(Status), msg, done, total, caption); return; }
        lblStatus.Text = msg;
        bar.Maximum = Math.Max(1, total); bar.Value = Math.Min(bar.Maximum, Math.Max(0, done));
        bar.Caption = caption ?? "";
    }
    /// <summary>
    /// Rejects drive roots, the Windows folder and any path that starts with it, and any path that
    /// GetFullPath cannot resolve. For example, "C:\" trims to "C:" (length 2) and is rejected,
    /// while "C:\Games" passes.
    /// </summary>
    static bool IsBadFolder(string folder) {
        try {
            string full = Path.GetFullPath(folder).TrimEnd('\\');
            if (full.Length <= 3) return true; // drive root
            string win = Environment.GetFolderPath(Environment.SpecialFolder.Windows).TrimEnd('\\');
            return win.Length > 0 && full.StartsWith(win, StringComparison.OrdinalIgnoreCase);
        } catch { return true; }
    }

    async Task RunPatch() {
        string folder = txtFolder.Text.Trim();
        if (folder.Length == 0 || IsBadFolder(folder)) { MessageBox.Show(this, "Please choose a folder for the game (not a drive root or the Windows folder).", Config.Title); return; }
        // The repository setting must at least look like owner/name before any request is made.
        if (string.IsNullOrWhiteSpace(Config.Repo) || !Config.Repo.Contains("/")) { MessageBox.Show(this, "This patcher has not been set up yet (no client repository).", Config.Title); return; }
        busy = true;
        btnPlay.Enabled = txtFolder.Enabled = btnBrowse.Enabled = btnPatch.Enabled = false;
        log.Items.Clear();
        try {
            Directory.CreateDirectory(folder);
            Config.SaveFolder(folder);
            // Patch blocks on network calls, so it runs on the thread pool and the window stays
            // responsive.
            await Task.Run(() => Patch(folder));
            Status("The game is up to date. Press Play!", 1, 1, "Up to date"); Log("Done.");
        } catch (Exception ex) {
            Log("Error: " + ex.Message);
            Status("Something went wrong (click Details). You can press Install / Update again.", 0, 1, "Update failed");
            // On failure the log is shown so the error lines are visible.
            log.Visible = true; log.BringToFront();
        } finally {
            busy = false;
            btnPatch.Enabled = txtFolder.Enabled = btnBrowse.Enabled = true;
            // Play is re-checked even after a failure, since part of the client may now be
            // present.
            btnPlay.Enabled = File.Exists(Path.Combine(folder, Config.GameExe));
        }
    }

    /// <summary>
    /// Lists remote files, decides which split files and plain files differ from the local copies,
    /// and downloads split files one at a time, then plain files four at a time. Any failed plain
    /// file ends in one exception after the rest have finished.
    /// </summary>
    void Patch(string folder) {
        Status("Checking for updates...", 0, 1, "Checking for updates...");
        Log("Checking for updates...");
        bool truncated;
        var remote = GetRemoteFiles(out truncated);
        // Kept paths use forward slashes and are matched case-insensitively; empty entries from
        // stray commas are dropped.
        var keep = new HashSet<string>(Config.KeepIfExists.Split(',').Select(x => x.Trim().Replace('\\', '/')).Where(x => x.Length > 0), StringComparer.OrdinalIgnoreCase);
        // The zip path overwrites every entry without hash checks, so it always rewrites the whole
        // client but for the kept files that exist.
        if (truncated) { Log("The file list is too big to compare, downloading the whole client instead."); DownloadZip(folder, keep); return; }

        // Manifests and their numbered pieces are taken out of the normal list, so pieces are
        // never compared or saved as files of their own.
        var parts = remote.Where(x => x.Path.EndsWith(".parts")).ToList();
        var partNames = new HashSet<string>(remote.Where(x => Regex.IsMatch(x.Path, PieceName)).Select(x => x.Path));
        remote = remote.Where(x => !x.Path.EndsWith(".parts") && !partNames.Contains(x.Path)).ToList();

        // big files: <name>.parts manifests pointing at .part001, .part002...
        var splitTodo = new List<string[]>();   // repoPath, size, parts, sha
        foreach (var p in parts) {
            // The real file is the manifest path minus ".parts", e.g. "data/big.pak.parts" gives
            // "data/big.pak".
            string real = p.Path.Substring(0, p.Path.Length - ".parts".Length);
            string dest = LocalPath(folder, real);
            if (dest == null) continue;
            var man = ParseManifest(FetchText(RawUrl(p.Path)));
            // Size is compared as text, so the manifest's size must be written in plain decimal to
            // match.
            if (File.Exists(dest) && new FileInfo(dest).Length.ToString() == man["size"] && GitSha(dest) == man["sha"]) continue;
            splitTodo.Add(new string[] { real, man["size"], man["parts"], man["sha"] });
        }
        var todo = new List<RemoteFile>();
        int checkedN = 0;
        foreach (var f in remote) {
            checkedN++;
            // Progress is refreshed only every 50 files.
            if ((checkedN % 50) == 0) Status("Checking your game files...", checkedN, remote.Count, string.Format("Checking {0} / {1}", checkedN, remote.Count));
            string full = LocalPath(folder, f.Path);
            if (full == null) continue;   // unsafe path
            // A missing file is always downloaded, even if kept; an existing kept file is never
            // checked.
            if (!File.Exists(full) || (!keep.Contains(f.Path) && (new FileInfo(full).Length != f.Size || GitSha(full) != f.Sha))) todo.Add(f);
        }
        int updates = todo.Count + splitTodo.Count;
        Log(updates == 0 ? "Everything is up to date." : $"{updates} update(s) to download.");
        int baseN = 0;
        foreach (var f in splitTodo) {
            // Integer division shows whole megabytes: 157286400 bytes shows as 150 MB.
            Status($"Downloading a large update ({long.Parse(f[1]) / 1048576} MB)...", baseN, updates, $"Updating {baseN + 1} / {updates}");
            DownloadSplit(folder, f[0], long.Parse(f[1]), int.Parse(f[2]), f[3]);
            baseN++;
            Log("Updated " + f[0]);
        }
        if (todo.Count == 0) return;
        // Only used for the status text.
        long totalBytes = todo.Sum(x => x.Size);
        int done = 0;
        // At most four downloads run at once. Task.WaitAll blocks this worker thread, and
        // ConfigureAwait(false) keeps continuations from needing the blocked thread's context. A
        // failure is recorded instead of stopping the other downloads.
        var gate = new SemaphoreSlim(4);
        var errors = new List<string>();
        Task.WaitAll(todo.Select(async f => {
            await gate.WaitAsync().ConfigureAwait(false);
            try {
                await DownloadFile(folder, f).ConfigureAwait(false);
                int n = Interlocked.Increment(ref done);
                // Split files were counted first, so plain-file progress continues after them.
                Status($"Downloading updates ({totalBytes / 1048576.0:0.0} MB in total)...", splitTodo.Count + n, updates, $"Updating {splitTodo.Count + n} / {updates}");
                Log("Updated " + f.Path);
            } catch (Exception ex) { lock (errors) errors.Add(f.Path + ": " + ex.Message); }
            finally { gate.Release(); }
        }).ToArray());
        if (errors.Count > 0) {
            // Only the first 20 failures are logged; the exception reports the full count.
            foreach (var er in errors.Take(20)) Log("Failed: " + er);
            throw new Exception(errors.Count + " file(s) could not be downloaded.");
        }
    }

    /// <summary>
    /// Resolves a repository path under the install folder and returns null for anything that lands
    /// outside it, such as "../x" or a rooted path. The appended separator stops "C:\Games\WLO2"
    /// from matching the base "C:\Games\WLO".
    /// </summary>
    static string LocalPath(string folder, string repoPath) {
        string full = Path.GetFullPath(Path.Combine(folder, repoPath.Replace('/', Path.DirectorySeparatorChar)));
        string baseDir = Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        if (!full.StartsWith(baseDir, StringComparison.OrdinalIgnoreCase)) return null;
        return full;
    }

    /// <summary>
    /// Makes one recursive tree request and blocks on the result; the common error statuses are
    /// turned into readable messages before EnsureSuccessStatusCode handles the rest.
    /// </summary>
    static List<RemoteFile> GetRemoteFiles(out bool truncated) {
        string url = Config.ApiHost + "/repos/" + Config.Repo + "/git/trees/" + Uri.EscapeDataString(Config.Branch) + "?recursive=1";
        var resp = Http.GetAsync(url).Result;
        if (resp.StatusCode == HttpStatusCode.NotFound) throw new Exception("The client repository was not found (is it public?).");
        if (resp.StatusCode == HttpStatusCode.Conflict) throw new Exception("The client repository is empty - nothing to download yet.");
        if (resp.StatusCode == HttpStatusCode.Forbidden) throw new Exception("GitHub is limiting requests right now. Please try again in a few minutes.");
        resp.EnsureSuccessStatusCode();
        var json = resp.Content.ReadAsStringAsync().Result;
        var ser = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
        var data = ser.Deserialize<Dictionary<string, object>>(json);
        // Set only when the response has a boolean "truncated" that is true.
        truncated = data.ContainsKey("truncated") && data["truncated"] is bool && (bool)data["truncated"];
        var list = new List<RemoteFile>();
        // Only blobs are kept, so directories and other entry types are skipped; a blob without a
        // size is recorded as 0.
        foreach (Dictionary<string, object> e in (System.Collections.ArrayList)data["tree"]) {
            if ((string)e["type"] != "blob") continue;
            long size = e.ContainsKey("size") ? Convert.ToInt64(e["size"]) : 0;
            list.Add(new RemoteFile { Path = (string)e["path"], Sha = (string)e["sha"], Size = size });
        }
        return list;
    }

    /// <summary>
    /// Hashes the header "blob &lt;length&gt;" plus a NUL byte, then streams the file in 64 KB
    /// blocks. The lowercase hex result can be compared directly with the sha in the tree listing,
    /// with no download needed.
    /// </summary>
    static string GitSha(string path) {
        // same hash git uses for blobs
        using (var sha = SHA1.Create()) {
            using (var fs = File.OpenRead(path)) {
                var header = System.Text.Encoding.ASCII.GetBytes("blob " + fs.Length.ToString() + "\0");
                sha.TransformBlock(header, 0, header.Length, null, 0);
                var buf = new byte[65536]; int n;
                while ((n = fs.Read(buf, 0, buf.Length)) > 0) sha.TransformBlock(buf, 0, n, null, 0);
                sha.TransformFinalBlock(new byte[0], 0, 0);
                return BitConverter.ToString(sha.Hash).Replace("-", "").ToLowerInvariant();
            }
        }
    }

    /// <summary>
    /// Each path segment is escaped on its own so the slashes stay separators; the branch is
    /// escaped as one value.
    /// </summary>
    static string RawUrl(string repoPath) {
        return Config.RawHost + "/" + Config.Repo + "/" + Uri.EscapeDataString(Config.Branch) + "/" + EscapePath(repoPath);
    }
    static string FetchText(string url) {
        using (var resp = Http.GetAsync(url).Result) {
            resp.EnsureSuccessStatusCode();
            return resp.Content.ReadAsStringAsync().Result;
        }
    }
    // The name of a piece of a split file ends in .part and three digits.
    const string PieceName = @"\.part\d{3}$";
    /// <summary>
    /// Reads key=value lines, splitting at the first '=', so values may contain '='. Lines with no
    /// key are ignored, later duplicates win, and Trim removes any carriage returns. The manifest
    /// must contain size, parts and sha.
    /// </summary>
    static Dictionary<string, string> ParseManifest(string text) {
        var d = new Dictionary<string, string>();
        foreach (var line in text.Split('\n')) {
            int i = line.IndexOf('=');
            if (i > 0) d[line.Substring(0, i).Trim()] = line.Substring(i + 1).Trim();
        }
        if (!d.ContainsKey("size") || !d.ContainsKey("parts") || !d.ContainsKey("sha")) throw new Exception("Bad .parts file");
        return d;
    }

    /// <summary>
    /// Pieces are numbered from 1, and each is fetched to a scratch file and appended in order. The
    /// joined file must match the manifest's size and git SHA-1 before it replaces dest; on
    /// mismatch the temp file is removed and dest is left untouched.
    /// </summary>
    static void DownloadSplit(string folder, string basePath, long size, int parts, string sha) {
        // Downloads the pieces one at a time and combines them back into place.
        string dest = LocalPath(folder, basePath);
        Directory.CreateDirectory(Path.GetDirectoryName(dest));
        string tmp = dest + ".patching";
        string piece = tmp + ".piece";
        using (var outFs = File.Create(tmp)) {
            for (int i = 1; i <= parts; i++) {
                // The format pads to three digits, giving names like "big.pak.part001" and
                // "big.pak.part012".
                Fetch(RawUrl(string.Format("{0}.part{1:000}", basePath, i)), piece).Wait();
                using (var inFs = File.OpenRead(piece)) inFs.CopyTo(outFs);
            }
        }
        File.Delete(piece);
        if (new FileInfo(tmp).Length != size || GitSha(tmp) != sha) {
            File.Delete(tmp);
            throw new Exception(basePath + " did not download correctly, please try again.");
        }
        // Attributes are reset so a read-only old copy can still be deleted before the move.
        if (File.Exists(dest)) { File.SetAttributes(dest, FileAttributes.Normal); File.Delete(dest); }
        File.Move(tmp, dest);
    }

    static string EscapePath(string p) { return string.Join("/", p.Split('/').Select(Uri.EscapeDataString)); }

    /// <summary>
    /// Downloads into a ".patching" file next to the target and moves it into place only once the
    /// fetch has completed.
    /// </summary>
    static async Task DownloadFile(string folder, RemoteFile f) {
        string local = LocalPath(folder, f.Path);
        Directory.CreateDirectory(Path.GetDirectoryName(local));
        string tmp = local + ".patching";
        await Fetch(Config.RawHost + "/" + Config.Repo + "/" + Uri.EscapeDataString(Config.Branch) + "/" + EscapePath(f.Path), tmp).ConfigureAwait(false);
        // LFS pointer files are tiny text - grab the real file from media.githubusercontent
        var info = new FileInfo(tmp);
        // A download under 300 bytes that starts with the LFS version line is a pointer, and the
        // same temp file is overwritten with the real content from the media host.
        if (info.Length < 300 && File.ReadAllText(tmp).StartsWith("version https://git-lfs")) {
            await Fetch(Config.MediaHost + "/media/" + Config.Repo + "/" + Uri.EscapeDataString(Config.Branch) + "/" + EscapePath(f.Path), tmp).ConfigureAwait(false);
        }
        if (File.Exists(local)) { File.SetAttributes(local, FileAttributes.Normal); File.Delete(local); }
        File.Move(tmp, local);
    }

    /// <summary>
    /// Fetches the branch as a zip into a uniquely named temp file, which the finally block always
    /// tries to delete.
    /// </summary>
    void DownloadZip(string folder, HashSet<string> keep) {
        string zip = Path.Combine(Path.GetTempPath(), "wlo_client_" + Guid.NewGuid().ToString("N") + ".zip");
        try {
            Status("Downloading the whole game...", 0, 1, "Downloading the game...");
            Fetch(Config.CodeloadHost + "/" + Config.Repo + "/zip/refs/heads/" + Uri.EscapeDataString(Config.Branch), zip).Wait();
            Status("Unpacking...", 0, 1, "Unpacking...");
            using (var arch = ZipFile.OpenRead(zip)) {
                int n = 0;
                foreach (var entry in arch.Entries) {
                    n++;
                    // skip the top folder the zip adds (e.g. "Client-main/")
                    int slash = entry.FullName.IndexOf('/');
                    // Directory entries and entries outside the top folder are skipped.
                    if (slash < 0 || entry.FullName.EndsWith("/")) continue;
                    string rel = entry.FullName.Substring(slash + 1);
                    // Pieces are not saved as files: each .parts manifest joins its pieces into the
                    // real file, in order, straight from the zip.
                    if (Regex.IsMatch(rel, PieceName)) continue;
                    bool split = rel.EndsWith(".parts");
                    string real = split ? rel.Substring(0, rel.Length - ".parts".Length) : rel;
                    string dest = LocalPath(folder, real);
                    // Keep is matched against the path inside the zip, which for a manifest still
                    // ends in ".parts".
                    if (dest == null || (keep.Contains(rel) && File.Exists(dest))) continue;
                    Directory.CreateDirectory(Path.GetDirectoryName(dest));
                    if (!split) entry.ExtractToFile(dest, true);
                    else {
                        Dictionary<string, string> man;
                        using (var r = new StreamReader(entry.Open())) man = ParseManifest(r.ReadToEnd());
                        int parts = int.Parse(man["parts"]);
                        using (var outFs = File.Create(dest))
                            for (int i = 1; i <= parts; i++)
                                using (var inFs = arch.GetEntry(string.Format("{0}{1}.part{2:000}", entry.FullName.Substring(0, slash + 1), real, i)).Open()) inFs.CopyTo(outFs);
                    }
                    // The entry counter includes skipped entries, so progress reaches the full
                    // entry count.
                    if ((n % 100) == 0) Status("Unpacking the game files...", n, arch.Entries.Count, string.Format("Unpacking {0} / {1}", n, arch.Entries.Count));
                }
            }
        } finally { try { File.Delete(zip); } catch { } }
    }

    /// <summary>
    /// Starts the game through the shell with the install folder as its working directory, then
    /// closes the patcher.
    /// </summary>
    void Play() {
        string exe = Path.Combine(txtFolder.Text, Config.GameExe);
        if (!File.Exists(exe)) { MessageBox.Show(this, "The game isn't installed in this folder yet.", Config.Title); return; }
        Process.Start(new ProcessStartInfo { FileName = exe, WorkingDirectory = txtFolder.Text, UseShellExecute = true });
        Close();
    }
}

static class Program {
    [STAThread]
    static int Main(string[] args) {
        // Configuration is loaded before either mode runs.
        Config.Load();
        // Hidden mode: update a given folder from the command line, then exit.
        if (args.Length >= 2 && args[0] == "--update") {
            // The second argument is the folder to update; it is created if missing.
            var dir = args[1];
            var lines = new List<string>();
            int code = 0;
            try { Directory.CreateDirectory(dir); MainForm.PatchQuiet(dir, lines); lines.Add("Done."); }
            catch (Exception ex) { lines.Add("Error: " + ex.Message); code = 1; }
            // The log is written into the updated folder, and a failed write is ignored; the exit
            // code is 0 on success and 1 on any error.
            try { File.WriteAllLines(Path.Combine(dir, "patcher.log"), lines); } catch { }
            return code;
        }
        // Without the update arguments the normal window opens.
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        Application.Run(new MainForm());
        return 0;
    }
}

}
