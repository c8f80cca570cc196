/*
 * Wraps MainPage in a titled window and asks the injected SyncService to sync whenever that window
 * resumes.
 */
using Fentevex.Shared.Services;

namespace Fentevex;

public partial class App : Application
{
    private readonly SyncService sync;

    public App(SyncService sync)
    {
        this.sync = sync;
        InitializeComponent();
    }

    protected override Window CreateWindow(IActivationState? activationState)
    {
        var window = new Window(new MainPage()) { Title = "FenteVex" };
        // Runs on every resume of this window, not only the first, and the sync task is not
        // awaited.
        window.Resumed += (_, _) =>
        {
            sync.SyncNowAsync(default);
        };
        return window;
    }
}
