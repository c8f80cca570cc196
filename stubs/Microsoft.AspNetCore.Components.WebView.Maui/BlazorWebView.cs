// Stand-in for the Microsoft.AspNetCore.Components.WebView.Maui package, which is not served here. It
// offers what the app uses: BlazorWebView (a MAUI view with HostPage and RootComponents), RootComponent
// and AddMauiBlazorWebView(), which hands on to the served Microsoft.AspNetCore.Components.WebView.
// There is no platform web view on these machines: ServeAsync serves the web view on a loopback address
// instead, for a browser to show. The package's own WebViewManager runs the app with the MAUI app's
// services; Kestrel serves its content and carries its messages over a WebSocket, which a small script
// in the host page offers as window.external, as a platform web view injects it.
using System.Collections.ObjectModel;
using System.Net.WebSockets;
using System.Text;
using System.Threading.Channels;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Extensions;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.FileProviders;
using Microsoft.Extensions.Hosting;
using Microsoft.Maui;
using Microsoft.Maui.Controls;

[assembly: XmlnsDefinition("http://schemas.microsoft.com/dotnet/2021/maui", "Microsoft.AspNetCore.Components.WebView.Maui")]

namespace Microsoft.Extensions.DependencyInjection
{
    public static class BlazorWebViewServiceCollectionExtensions
    {
        /// <summary>The services the web view's components run with.</summary>
        public static IServiceCollection AddMauiBlazorWebView(this IServiceCollection services) => services.AddBlazorWebView();
    }
}

namespace Microsoft.AspNetCore.Components.WebView.Maui
{

    /// <summary>A component the web view shows at a selector of its host page.</summary>
    public class RootComponent
    {
        public string? Selector { get; set; }

        public Type? ComponentType { get; set; }

        public IDictionary<string, object?>? Parameters { get; set; }
    }

    public class RootComponentsCollection : ObservableCollection<RootComponent>
    {
    }

    /// <summary>A view that shows the root components in the host page.</summary>
    public class BlazorWebView : View
    {
        public static readonly BindableProperty HostPageProperty =
            BindableProperty.Create(nameof(HostPage), typeof(string), typeof(BlazorWebView));

        /// <summary>The host page, relative to the app's folder; its folder holds the static content.</summary>
        public string? HostPage
        {
            get => (string?)GetValue(HostPageProperty);
            set => SetValue(HostPageProperty, value);
        }

        public RootComponentsCollection RootComponents { get; } = [];

        /// <summary>
        /// Serves the web view on <paramref name="url"/> with the app's services until the returned handle is
        /// disposed. The static content comes from the host page's folder in the app's folder and from the
        /// static web assets of the program that starts it.
        /// </summary>
        public async Task<IAsyncDisposable> ServeAsync(IServiceProvider services, string url)
        {
            var hostPage = HostPage ?? "wwwroot/index.html";
            var builder = WebApplication.CreateSlimBuilder(new WebApplicationOptions
            {
                ContentRootPath = AppContext.BaseDirectory,
                WebRootPath = Path.GetDirectoryName(hostPage) is { Length: > 0 } folder ? folder : ".",
            });
            builder.WebHost.UseStaticWebAssets();
            builder.WebHost.UseUrls(url);
            var web = builder.Build();

            var baseUri = new Uri(url.TrimEnd('/') + "/");
            var manager = new SocketWebViewManager(services, baseUri, web.Environment.WebRootFileProvider, Path.GetFileName(hostPage), Resume);
            foreach (var component in RootComponents)
            {
                await manager.Dispatcher.InvokeAsync(() => manager.AddRootComponentAsync(component.ComponentType!, component.Selector!,
                    ParameterView.FromDictionary(component.Parameters ?? new Dictionary<string, object?>())));
            }

            web.UseWebSockets();
            web.Run(context => context.WebSockets.IsWebSocketRequest && context.Request.Path == SocketWebViewManager.SocketPath
                ? manager.ConnectAsync(context)
                : manager.ServeAsync(context, baseUri));
            await web.StartAsync();
            return new Serving(web, manager);
        }

        /// <summary>The page is visible again: the window resumes, as it does when a platform brings the app back.</summary>
        private void Resume()
        {
            if (Window is IWindow window)
            {
                window.Resumed();
            }
        }

        private sealed class Serving(WebApplication web, SocketWebViewManager manager) : IAsyncDisposable
        {
            public async ValueTask DisposeAsync()
            {
                await web.StopAsync();
                await manager.DisposeAsync();
                await web.DisposeAsync();
            }
        }
    }

    /// <summary>The web view's engine, its messages carried over one WebSocket at a time.</summary>
    internal sealed class SocketWebViewManager(IServiceProvider services, Uri baseUri, IFileProvider files, string hostPage, Action resumed)
        : WebViewManager(services, Microsoft.AspNetCore.Components.Dispatcher.CreateDefault(), baseUri, files, new JSComponentConfigurationStore(), hostPage)
    {
        public const string SocketPath = "/_webview";
        private const string ResumedMessage = "__resumed";
        private const string NavigateMessage = "__navigate:";

        /// <summary>What a platform web view injects: window.external over the socket.</summary>
        private const string Script = """
            <script>
            (() => {
                const socket = new WebSocket((location.protocol === 'https:' ? 'wss://' : 'ws://') + location.host + '/_webview');
                const waiting = [];
                const receivers = [];
                socket.onopen = () => waiting.splice(0).forEach(m => socket.send(m));
                socket.onmessage = e => e.data.startsWith('__navigate:')
                    ? location.assign(e.data.substring(11))
                    : receivers.forEach(r => r(e.data));
                window.external = {
                    sendMessage: m => socket.readyState === WebSocket.OPEN ? socket.send(m) : waiting.push(m),
                    receiveMessage: r => receivers.push(r),
                };
                document.addEventListener('visibilitychange', () => {
                    if (document.visibilityState === 'visible') window.external.sendMessage('__resumed');
                });
            })();
            </script>
            """;

        private readonly Uri baseUri = baseUri;
        private Channel<string> outgoing = Channel.CreateUnbounded<string>();

        protected override void NavigateCore(Uri absoluteUri) => outgoing.Writer.TryWrite(NavigateMessage + absoluteUri);

        protected override void SendMessage(string message) => outgoing.Writer.TryWrite(message);

        /// <summary>Static content and the host page, the page with the script in it.</summary>
        public async Task ServeAsync(HttpContext context, Uri baseUri)
        {
            var address = new Uri(baseUri, context.Request.Path.ToUriComponent().TrimStart('/') + context.Request.QueryString);
            var navigation = !Path.HasExtension(context.Request.Path.Value);
            if (!TryGetResponseContent(address.AbsoluteUri, navigation, out var status, out _, out var content, out var headers))
            {
                context.Response.StatusCode = StatusCodes.Status404NotFound;
                return;
            }

            context.Response.StatusCode = status;
            foreach (var (name, value) in headers)
            {
                context.Response.Headers[name] = value;
            }

            await using (content)
            {
                if (headers.TryGetValue("Content-Type", out var type) && type.StartsWith("text/html", StringComparison.OrdinalIgnoreCase))
                {
                    var page = await new StreamReader(content).ReadToEndAsync();
                    var at = page.IndexOf("<script", StringComparison.OrdinalIgnoreCase);
                    page = at < 0 ? page + Script : page.Insert(at, Script);
                    context.Response.Headers.ContentLength = null;
                    await context.Response.WriteAsync(page);
                }
                else
                {
                    await content.CopyToAsync(context.Response.Body);
                }
            }
        }

        /// <summary>A page connects: it takes over the messages, and what was queued for an earlier page is dropped.</summary>
        public async Task ConnectAsync(HttpContext context)
        {
            using var socket = await context.WebSockets.AcceptWebSocketAsync();
            var channel = Channel.CreateUnbounded<string>();
            Interlocked.Exchange(ref outgoing, channel).Writer.TryComplete();
            using var closed = CancellationTokenSource.CreateLinkedTokenSource(context.RequestAborted);

            var sending = Task.Run(async () =>
            {
                await foreach (var message in channel.Reader.ReadAllAsync(closed.Token))
                {
                    await socket.SendAsync(Encoding.UTF8.GetBytes(message), WebSocketMessageType.Text, true, closed.Token);
                }
            });

            var buffer = new byte[64 * 1024];
            var text = new MemoryStream();
            try
            {
                while (socket.State == WebSocketState.Open)
                {
                    var result = await socket.ReceiveAsync(buffer, closed.Token);
                    if (result.MessageType == WebSocketMessageType.Close)
                    {
                        break;
                    }

                    text.Write(buffer, 0, result.Count);
                    if (!result.EndOfMessage)
                    {
                        continue;
                    }

                    var message = Encoding.UTF8.GetString(text.GetBuffer(), 0, (int)text.Length);
                    text.SetLength(0);
                    if (message == ResumedMessage)
                    {
                        resumed();
                    }
                    else
                    {
                        MessageReceived(baseUri, message);
                    }
                }
            }
            catch (Exception error) when (error is WebSocketException or OperationCanceledException)
            {
            }
            finally
            {
                channel.Writer.TryComplete();
                await closed.CancelAsync();
                await sending.ContinueWith(_ => { });
            }
        }
    }
}
