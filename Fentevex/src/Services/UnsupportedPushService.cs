/*
 * Reports push notifications as unsupported: every state query and enable request yields
 * Unsupported, no native button is needed, and binding does nothing.
 */
using Microsoft.AspNetCore.Components;
using Fentevex.Shared.Services;

namespace Fentevex.Services;

public sealed class UnsupportedPushService : IPushService
{
    public bool NeedsNativeButton => false;

    public Task<PushState> GetStateAsync() => Task.FromResult(PushState.Unsupported);

    public Task<PushState> EnableAsync() => Task.FromResult(PushState.Unsupported);

    public Task BindEnableButtonAsync(ElementReference button, Func<PushState, string, Task> onChanged)
        => Task.CompletedTask;
}
