/*
 * Starts the WinUI application on an STA thread: initializes the WinRT COM wrappers, then, inside
 * Application.Start, installs a dispatcher-queue synchronization context and creates the App.
 */
#pragma warning disable CS1591

using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;

namespace Fentevex.WinUI
{
    public static class Program
    {
        [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.UI.Xaml.Markup.Compiler", " 3.0.0.2609")]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.STAThread]
        static private void Main(string[] args)
        {
            global::WinRT.ComWrappersSupport.InitializeComWrappers();
            global::Microsoft.UI.Xaml.Application.Start((p) => {
                // Installing this context before creating App lets awaited continuations resume on
                // the UI thread's dispatcher queue.
                var context = new global::Microsoft.UI.Dispatching.DispatcherQueueSynchronizationContext(DispatcherQueue.GetForCurrentThread());
                global::System.Threading.SynchronizationContext.SetSynchronizationContext(context);
                new global::Fentevex.WinUI.App();
            });
        }
    }
}
