// Stand-in for GitHub, for running the patcher where GitHub can't be reached; it is not GitHub.
// It serves on loopback the repositories kept in a folder as <folder>/<owner>/<name>/<branch>/<files>,
// each of GitHub's four addresses behind a prefix of its own (patcher.ini points the patcher at them):
//   /api/repos/<owner>/<name>/git/trees/<branch>        the tree listing        (ApiHost)
//   /raw/<owner>/<name>/<branch>/<path>                 a file as it is stored  (RawHost)
//   /lfs/media/<owner>/<name>/<branch>/<path>           the Git LFS object that a pointer file names,
//                                                       kept in <folder>/<owner>/<name>/.lfs/<sha256> (MediaHost)
//   /codeload/<owner>/<name>/zip/refs/heads/<branch>    the branch as a zip     (CodeloadHost)
// Every answer is made from the files at the time of the request.
// Usage: GitHubStub <folder> <port> [most tree entries listed before the tree is truncated]
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;

namespace GitHubStub {

public class Server : IDisposable {
    readonly string root;
    readonly int limit;
    readonly HttpListener listener = new HttpListener();

    public Server(string root, int port, int limit) {
        this.root = Path.GetFullPath(root);
        this.limit = limit;
        listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
        listener.Start();
        new Thread(() => {
            while (listener.IsListening) {
                HttpListenerContext ctx;
                try { ctx = listener.GetContext(); } catch { return; }
                ThreadPool.QueueUserWorkItem(_ => Answer(ctx));
            }
        }) { IsBackground = true }.Start();
    }

    public void Dispose() { listener.Close(); }

    static void Main(string[] args) {
        new Server(args[0], int.Parse(args[1]), args.Length > 2 ? int.Parse(args[2]) : 100000);
        Console.WriteLine("Serving " + args[0] + " on http://127.0.0.1:" + args[1] + "/");
        Thread.Sleep(Timeout.Infinite);
    }

    void Answer(HttpListenerContext ctx) {
        string[] s = ctx.Request.RawUrl.Split('?')[0].Split('/').Skip(1).Select(Uri.UnescapeDataString).ToArray();
        int status = 404;
        byte[] body = new byte[0];
        try {
            if (s[0] == "api" && s.Length == 7 && s[1] == "repos" && s[4] == "git" && s[5] == "trees") status = Tree(s[2], s[3], s[6], out body);
            else if (s[0] == "raw" && s.Length > 4) status = RawFile(s[1], s[2], string.Join("/", s.Skip(3)), false, out body);
            else if (s[0] == "lfs" && s.Length > 5 && s[1] == "media") status = RawFile(s[2], s[3], string.Join("/", s.Skip(4)), true, out body);
            else if (s[0] == "codeload" && s.Length == 7 && s[3] == "zip") status = Zip(s[1], s[2], s[6], out body);
        } catch (Exception ex) { status = 500; body = Encoding.UTF8.GetBytes(ex.Message); }
        ctx.Response.StatusCode = status;
        ctx.Response.ContentLength64 = body.Length;
        ctx.Response.OutputStream.Write(body, 0, body.Length);
        ctx.Response.Close();
    }

    static string[] Files(string dir) {
        return Directory.Exists(dir) ? Directory.GetFiles(dir, "*", SearchOption.AllDirectories).OrderBy(f => f, StringComparer.Ordinal).ToArray() : new string[0];
    }

    static string Relative(string dir, string path) { return path.Substring(dir.Length + 1).Replace('\\', '/'); }

    int Tree(string owner, string name, string branch, out byte[] body) {
        body = new byte[0];
        string dir = Path.Combine(root, owner, name, branch);
        if (!Directory.Exists(Path.Combine(root, owner, name))) return 404;
        if (Files(dir).Length == 0) return 409;
        var tree = new List<Dictionary<string, object>>();
        foreach (var p in Directory.GetFileSystemEntries(dir, "*", SearchOption.AllDirectories).OrderBy(f => f, StringComparer.Ordinal)) {
            var e = new Dictionary<string, object> { { "path", Relative(dir, p) } };
            if (Directory.Exists(p)) e["type"] = "tree";
            else {
                // git's blob hash: SHA-1 over "blob <length>\0" and the content
                byte[] data = File.ReadAllBytes(p);
                byte[] hash = SHA1.Create().ComputeHash(Encoding.ASCII.GetBytes("blob " + data.Length + "\0").Concat(data).ToArray());
                e["type"] = "blob";
                e["sha"] = BitConverter.ToString(hash).Replace("-", "").ToLowerInvariant();
                e["size"] = data.LongLength;
            }
            tree.Add(e);
        }
        var json = new Dictionary<string, object> { { "tree", tree.Take(limit).ToList() }, { "truncated", tree.Count > limit } };
        body = Encoding.UTF8.GetBytes(new JavaScriptSerializer { MaxJsonLength = int.MaxValue }.Serialize(json));
        return 200;
    }

    // A file as stored; with lfs, a pointer file is answered with the object its oid names.
    int RawFile(string owner, string name, string branchPath, bool lfs, out byte[] body) {
        body = new byte[0];
        string path = Path.Combine(root, owner, name, branchPath);
        if (!File.Exists(path)) return 404;
        body = File.ReadAllBytes(path);
        if (!lfs) return 200;
        var oid = Regex.Match(Encoding.UTF8.GetString(body), @"^version https://git-lfs\S*\noid sha256:([0-9a-f]{64})\n");
        if (!oid.Success) return 200;
        string obj = Path.Combine(root, owner, name, ".lfs", oid.Groups[1].Value);
        if (!File.Exists(obj)) return 404;
        body = File.ReadAllBytes(obj);
        return 200;
    }

    // Every file of the branch under one top folder <name>-<branch>/, as GitHub's archives are.
    int Zip(string owner, string name, string branch, out byte[] body) {
        body = new byte[0];
        string dir = Path.Combine(root, owner, name, branch);
        var files = Files(dir);
        if (files.Length == 0) return 404;
        using (var ms = new MemoryStream()) {
            using (var zip = new ZipArchive(ms, ZipArchiveMode.Create, true))
                foreach (var f in files)
                    using (var e = zip.CreateEntry(name + "-" + branch + "/" + Relative(dir, f)).Open()) {
                        byte[] data = File.ReadAllBytes(f);
                        e.Write(data, 0, data.Length);
                    }
            body = ms.ToArray();
        }
        return 200;
    }
}

}
