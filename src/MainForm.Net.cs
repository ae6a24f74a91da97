using System.IO;
using System.Net.Http;
using System.Threading.Tasks;

namespace WloPatcher {

// One file of the remote tree.
class RemoteFile {
    public string Path, Sha;
    public long Size;
}

partial class MainForm {
    // Downloads url into the file at path, replacing it; throws when the answer is not a success.
    static async Task Fetch(string url, string path) {
        using (var resp = await Http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead).ConfigureAwait(false)) {
            resp.EnsureSuccessStatusCode();
            using (var fs = File.Create(path)) await resp.Content.CopyToAsync(fs).ConfigureAwait(false);
        }
    }
}

}
