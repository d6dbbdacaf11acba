using PelroTec.Operator;

namespace PelroTec.Tests;

/// <summary>Runs a hidden form's message loop on its own thread, as the agent and the tray do. One for all
/// tests: Mono's WinForms does not take a second UI thread after the first has ended.</summary>
sealed class UiThread
{
    static readonly Lazy<UiThread> Instance = new(() => new UiThread());
    public static UiThread Shared => Instance.Value;

    public Form Form { get; private set; } = null!;

    UiThread()
    {
        var ready = new ManualResetEventSlim();
        var t = new Thread(() =>
        {
            Form = new Form { ShowInTaskbar = false, Opacity = 0 };
            _ = Form.Handle;
            ready.Set();
            Application.Run();
        }) { IsBackground = true };
        t.SetApartmentState(ApartmentState.STA);
        t.Start();
        ready.Wait();
    }

    public T Run<T>(Func<T> f) => (T)Form.Invoke(f);
}

static class Ui
{
    public static async Task Until(Func<bool> done, string what, int ms = 15000)
    {
        for (var t = 0; t < ms && !done(); t += 50) await Task.Delay(50);
        Assert.True(done(), what);
    }

    /// <summary>The first control below root of the type that matches.</summary>
    public static T? Find<T>(Control root, Func<T, bool> match) where T : Control =>
        root.Controls.Cast<Control>().Select(c => c is T t && match(t) ? t : Find(c, match)).FirstOrDefault(c => c != null);
}

/// <summary>The machine's host.json as it was before a test, put back (or removed) after it.</summary>
sealed class KeptHostConfig : IDisposable
{
    static readonly string FilePath = Path.Combine(HostConfig.Dir, "host.json");
    readonly byte[]? _saved = File.Exists(FilePath) ? File.ReadAllBytes(FilePath) : null;

    public void Dispose()
    {
        if (_saved == null) { File.Delete(FilePath); return; }
        Directory.CreateDirectory(HostConfig.Dir);
        File.WriteAllBytes(FilePath, _saved);
    }
}
