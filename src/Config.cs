using System;
using System.IO;
using System.Reflection;

namespace WloPatcher {

// Settings of the patcher. Load() reads patcher.ini beside the exe: Key=Value lines, one key a
// member below; a key the file doesn't set keeps its default here.
static class Config {
    public static string Title = "Wonderland Online Patcher";
    public static string Repo = "";
    public static string Branch = "main";
    public static string GameExe = "WLO.exe";
    public static string KeepIfExists = "";
    // The four GitHub addresses the patcher talks to; patcher.ini may point them elsewhere.
    public static string ApiHost = "https://api.github.com";
    public static string RawHost = "https://raw.githubusercontent.com";
    public static string MediaHost = "https://media.githubusercontent.com";
    public static string CodeloadHost = "https://codeload.github.com";

    // The install folder chosen last time is kept in the user's application-data folder.
    static string FolderFile { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "WLOPatcher", "folder.txt"); } }

    public static void Load() {
        string ini = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "patcher.ini");
        if (!File.Exists(ini)) return;
        foreach (var line in File.ReadAllLines(ini)) {
            int i = line.IndexOf('=');
            if (i <= 0) continue;
            var field = typeof(Config).GetField(line.Substring(0, i).Trim(), BindingFlags.Public | BindingFlags.Static | BindingFlags.IgnoreCase);
            if (field != null) field.SetValue(null, line.Substring(i + 1).Trim());
        }
    }

    public static string LoadFolder() {
        try { return File.Exists(FolderFile) ? File.ReadAllText(FolderFile).Trim() : ""; } catch { return ""; }
    }

    public static void SaveFolder(string folder) {
        Directory.CreateDirectory(Path.GetDirectoryName(FolderFile));
        File.WriteAllText(FolderFile, folder);
    }
}

}
