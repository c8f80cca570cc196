// The start program. A platform (WinUI's Program.Main, Android's activity) calls
// MauiProgram.CreateMauiApp() and shows the window; on this machine this program does that part:
// it installs the device stand-in, creates the app and its window, and serves the window's web view on
// a loopback address for a browser to open.
//
//   dotnet run --project examples/Host -- [address] [data folder]
using Fentevex;
using MauiDevice;
using Microsoft.AspNetCore.Components.WebView.Maui;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui;
using Microsoft.Maui.Controls;

var address = args.ElementAtOrDefault(0) ?? "http://127.0.0.1:5080";
var data = args.ElementAtOrDefault(1) ?? Path.Combine(Path.GetTempPath(), "fentevex");

MachineDevice.Install(data);
var app = MauiProgram.CreateMauiApp();
var application = app.Services.GetRequiredService<IApplication>();
var window = (Window)application.CreateWindow(new ActivationState(new MauiContext(app.Services)));
var webView = (BlazorWebView)((ContentPage)window.Page!).Content;

await using var serving = await webView.ServeAsync(app.Services, address);
Console.WriteLine($"Fentevex is served on {address} (data in {Path.GetFullPath(data)}). Ctrl+C stops it.");

var stop = new TaskCompletionSource();
Console.CancelKeyPress += (_, e) =>
{
    e.Cancel = true;
    stop.TrySetResult();
};
AppDomain.CurrentDomain.ProcessExit += (_, _) => stop.TrySetResult();
await stop.Task;
