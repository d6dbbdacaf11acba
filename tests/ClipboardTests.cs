using System.Diagnostics;
using System.Text;
using PelroTec.Agent;

namespace PelroTec.Tests;

/// <summary>ClipboardWatcher on the X clipboard that other programs (xclip) set, as the host and the session view
/// use it.</summary>
public class ClipboardTests
{
    /// <summary>
    /// Closing standard input ends the text. The process must exit within five seconds once it
    /// holds the clipboard, or the test fails.
    /// </summary>
    static void Xclip(string text, string target)
    {
        using var p = Process.Start(new ProcessStartInfo("xclip", "-selection clipboard -t " + target) { UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true })!;
        var bytes = Encoding.UTF8.GetBytes(text);
        p.StandardInput.BaseStream.Write(bytes, 0, bytes.Length);
        p.StandardInput.Close();
        Assert.True(p.WaitForExit(5000), "xclip did not start serving");
    }

    [Fact]
    public async Task The_watcher_reads_other_programs_text_and_copied_files_after_its_own()
    {
        var ui = UiThread.Shared;
        var watcher = ui.Run(() => new ClipboardWatcher());
        var copied = new List<string>();
        IReadOnlyList<string>? files = null;
        watcher.TextCopied += copied.Add;
        watcher.FilesCopied += f => files = f;
        // The watcher copies its own text first, so this checks that another program's later text
        // is still reported.
        Assert.True(ui.Run(() => watcher.SetText("operatörden")));
        Xclip("müşteriden", "UTF8_STRING");
        await Ui.Until(() => copied.Contains("müşteriden"), "another program's text not read: " + string.Join("|", copied));

        var dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "pelrotec-clip-" + Guid.NewGuid().ToString("N"))).FullName;
        string[] paths = [Path.Combine(dir, "a.txt"), Path.Combine(dir, "b ç.txt")];
        Assert.True(ui.Run(() => watcher.SetFiles([Path.Combine(dir, "kendi.txt")])));
        Xclip(string.Join("\r\n", paths.Select(p => new Uri(p).AbsoluteUri)) + "\r\n", "text/uri-list");
        await Ui.Until(() => files != null, "copied files not seen");
        Assert.Equal(paths, files);
        // With only a file list on the clipboard, no text is read.
        Assert.Null(ui.Run(ClipboardWatcher.ReadText));
        // Only the other program's text is reported. Neither the watcher's own copy nor the file
        // list adds an entry.
        Assert.Single(copied);
        ui.Run(() => { watcher.Dispose(); return 0; });
    }
}
