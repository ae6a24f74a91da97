using System.IO;
using System.Reflection;
using System.Windows.Forms;
using WloPatcher;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class WindowTests {
    static T Field<T>(object o, string name) {
        return (T)o.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(o);
    }

    [Fact]
    public void WindowShowsSavedFolderAndPlayNeedsTheGame() {
        string dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        Config.SaveFolder(dir);
        using (var form = new MainForm()) {
            Assert.Equal(dir, Field<TextBox>(form, "txtFolder").Text);
            Assert.False(Field<Button>(form, "btnPlay").Enabled);
        }
    }

    [Fact]
    public void BadFolderRefusesRootAcceptsOrdinaryFolder() {
        var isBad = typeof(MainForm).GetMethod("IsBadFolder", BindingFlags.NonPublic | BindingFlags.Static);
        Assert.True((bool)isBad.Invoke(null, new object[] { "/" }));
        Assert.False((bool)isBad.Invoke(null, new object[] { Path.Combine(Path.GetTempPath(), "game") }));
    }
}
