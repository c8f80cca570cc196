using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Localization;
using Fentevex.Shared.Localization;
using Fentevex.Shared.Services;

namespace Fentevex.Shared.Components;

/// <summary>
///     The update prompt, shown above every page while a newer version is ready.  Cancel
///     only hides it; nothing is stopped and nothing downloads until the user agrees.  The
///     hint under the text depends on how this runtime takes an update.
/// </summary>
public partial class UpdateDialog : IDisposable
{
    /// <summary>
    /// Greys the confirm button and swaps its label while the install is running; reset in finally
    /// so a failed install leaves the prompt usable again.
    /// </summary>
    private bool installing;

    [Inject] private IStringLocalizer<AppStrings> L { get; set; } = null!;

    [Inject] private UpdateMonitor Updates { get; set; } = null!;

    protected override void OnInitialized()
    {
        Updates.Changed += OnChanged;
    }

    private void OnChanged()
    {
        // Changed may fire off the renderer's thread, so the re-render is marshalled through
        // InvokeAsync.
        InvokeAsync(StateHasChanged);
    }

    private async Task InstallAsync()
    {
        installing = true;
        try
        {
            await Updates.InstallAsync();
        }
        finally
        {
            installing = false;
        }

        // The page re-establishes its connection on the way down.  Until then there is nothing
        // more this prompt can do.
        Updates.Dismiss();
    }

    public void Dispose()
    {
        // Unhooks from the monitor so it does not keep a disposed dialog alive or render into it.
        Updates.Changed -= OnChanged;
    }
}
