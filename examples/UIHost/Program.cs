// The host's part for the UI library: starts it on the stand-ins, shows <folder>/index.html in a view, feeds it input
// for some frames, asks it for a few resources, live-reloads it on a change and on the dev server's marker, then
// disposes all.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using cohtml.Net;
using Colossal.IO.AssetDatabase;
using Colossal.Logging;
using Colossal.UI;
using UnityEngine;
using UnityEngine.InputSystem;

// A missing or non-existent folder argument exits with code 1.
if (args.Length < 1 || !Directory.Exists(args[0]))
{
    Console.Error.WriteLine("usage: dotnet run --project examples/UIHost -- <folder>");
    return 1;
}
string folder = Path.GetFullPath(args[0]);
string cssPath = Path.Combine(folder, "style.css");
string markerPath = Path.Combine(folder, ".dev-server-active");
// The original stylesheet is kept so that the end of the run can write it back after the
// live-reload edit.
string css = File.ReadAllText(cssPath);

// Log text goes to the console through the event, not through the writer.
LogManager.writer = TextWriter.Null;
LogManager.messageLogged += (logger, level, message) => Console.WriteLine($"  [{logger} {level.name}] {message}");

// The engine's part: a main camera, the input devices, the asset database over the folder.
var camera = new GameObject("Main Camera") { tag = "MainCamera" }.AddComponent<Camera>();
var mouse = InputSystem.AddDevice<Mouse>();
var keyboard = InputSystem.AddDevice<Keyboard>();
var gamepad = InputSystem.AddDevice<Gamepad>();
AssetDatabase.global.AddDatabase("ui", folder);

// A dev server on a free port, serving the folder (its port also takes a request that is aborted).
var portFinder = new TcpListener(IPAddress.Loopback, 0);
// Port 0 lets the system choose a free port. The listener is stopped at once so that HttpListener
// can bind that port.
portFinder.Start();
int devPort = ((IPEndPoint)portFinder.LocalEndpoint).Port;
portFinder.Stop();
var devServer = new HttpListener();
devServer.Prefixes.Add($"http://localhost:{devPort}/");
devServer.Start();
// As a background thread it does not keep the process alive. The loop ends when Stop or Close
// makes GetContext throw one of the caught exceptions.
new Thread(() =>
{
    try
    {
        while (true)
        {
            var context = devServer.GetContext();
            string file = Path.Combine(folder, context.Request.Url.AbsolutePath.TrimStart('/'));
            // A missing file is answered with 404 and an empty body.
            byte[] body = File.Exists(file) ? File.ReadAllBytes(file) : new byte[0];
            context.Response.StatusCode = File.Exists(file) ? 200 : 404;
            context.Response.OutputStream.Write(body, 0, body.Length);
            context.Response.Close();
        }
    }
    catch (Exception e) when (e is HttpListenerException || e is ObjectDisposedException)
    {
    }
}) { IsBackground = true }.Start();

Console.WriteLine("== start");
var manager = new UIManager(true);
var uiSystem = manager.CreateUISystem(UISystem.Settings.New);
// The cast expects the default handler. Its coroutine host is set before any resource is
// requested.
var handler = (DefaultResourceHandler)uiSystem.resourceHandler;
handler.coroutineHost = new GameObject("UI Coroutines").AddComponent<CoroutineHost>();
// "ui" is served both as a folder host and as an asset database host.
uiSystem.AddHostLocation("ui", folder);
uiSystem.AddDatabaseHostLocation("ui", new Uri("assetdb://ui/"));
var viewSettings = UIView.Settings.New;
// The view is given the dev server's port, which the marker file switch later relies on.
viewSettings.devServerPort = devPort;
var view = uiSystem.CreateView("coui://ui/index.html", viewSettings, camera);
view.enabled = true;
var input = new UIInputSystem(uiSystem);
var nativeView = view.View;
Console.WriteLine($"fonts registered: {string.Join(", ", nativeView.System.RegisteredFonts)}");

// Each frame dispatches input, updates the manager, then advances the engine by deltaTime.
void Frame(float deltaTime = 1F / 60F)
{
    input.DispatchInputEvents();
    manager.Update();
    EngineLoop.Tick(deltaTime);
}

string Answer(ResourceResponse response) => $"{response.Url}: {(response.IsFinished ? response.FinishStatus.ToString() : "pending")}, {response.Data.Length} bytes";

// Runs frames until done (a watcher or a server answers on its own thread), at most maxFrames.
int FramesUntil(Func<bool> done, int maxFrames, float deltaTime = 1F / 60F)
{
    // This returns the 1-based frame on which done first held, or -1 after maxFrames frames.
    for (int frame = 1; frame <= maxFrames; frame++)
    {
        Frame(deltaTime);
        if (done())
            return frame;
        // The short sleep gives the watcher and server threads time between frames.
        Thread.Sleep(5);
    }
    return -1;
}

Console.WriteLine("== load");
Frame();
Console.WriteLine($"document {Answer(nativeView.DocumentResponse)}; view {view.width}x{view.height}, ready for bindings: {nativeView.IsReadyForBindings()}");

Console.WriteLine("== requests (as the page asks)");
// This throws when the folder has no image asset.
var icon = AssetDatabase.global.GetAssets<ImageAsset>().First();
string iconPath = new Uri(icon.ToUri()).AbsolutePath;
var fallbackQuery = new UrlQuery { { "fallback", iconPath.TrimStart('/') } };
foreach (string url in new[] { "coui://ui/style.css", "coui://ui" + iconPath, "data:text/plain,hello", icon.ToUri(), icon.ToGlobalUri(), "assetdb://ui/missing.png?" + fallbackQuery, "coui://ui/missing.png" })
    Console.WriteLine(Answer(nativeView.RequestResource(url)));
Console.WriteLine($"{icon.ToGlobalUri()} resolves to {UIExtensions.ResolveUri(icon.ToGlobalUri())}");
foreach (string url in new[] { "coui://ui" + new Uri(AssetDatabase.global.GetAssets<FontAsset>().First().ToUri()).AbsolutePath, nativeView.System.RegisteredFonts[0] })
{
    var stream = nativeView.RequestStream(url);
    Console.WriteLine($"stream {stream.Url}: {stream.FinishStatus}, {stream.Data.Length} bytes");
}
var aborted = nativeView.RequestResource($"http://localhost:{devPort}/index.html");
nativeView.AbortRequest(aborted.Id);
Console.WriteLine($"aborted {Answer(aborted)}");
Frame();

Console.WriteLine("== input");
// Earlier events are cleared so that only this section's input is printed below.
nativeView.ClearReceivedEvents();
mouse.MoveTo(new Vector2(480, 270));
mouse.leftButton.Press();
Frame();
mouse.leftButton.Release();
mouse.Scroll(new Vector2(0, 120));
Frame();
keyboard.rightShiftKey.Press();
Frame();
// The text is typed while right Shift is held.
keyboard.TypeText("H");
Frame();
keyboard.rightShiftKey.Release();
keyboard.TypeText("i");
foreach (var key in new[] { Key.Enter, Key.Numpad5, Key.PrintScreen })
{
    keyboard[key].Press();
    Frame();
    keyboard[key].Release();
    Frame();
}
keyboard.SetIMEComposition("にほん");
Frame();
keyboard.SetIMEComposition("");
keyboard.TypeText("日本");
Frame();
keyboard[Key.Backspace].Press();
// Backspace stays held for 45 frames, 0.75 s at the default step, so the repeat column shows any
// auto-repeat.
FramesUntil(() => false, 45);
keyboard[Key.Backspace].Release();
gamepad.buttonSouth.Press();
gamepad.leftStick.SetValue(new Vector2(0, 1));
Frame();
foreach (var e in nativeView.ReceivedMouseEvents)
    Console.WriteLine($"mouse {e.Type} {e.Button} at {e.X},{e.Y} wheel {e.WheelY} left down {e.MouseModifiers.IsLeftButtonDown}");
foreach (var e in nativeView.ReceivedKeyEvents)
    Console.WriteLine($"key {e.Type} {(e.Type == KeyEventData.EventType.Char ? "'" + (char)e.KeyCode + "'" : e.KeyCode.ToString())} {e.Location} numpad {e.IsNumPad} numlock {e.Modifiers.IsNumLockOn} shift {e.Modifiers.IsShiftDown} repeat {e.IsAutoRepeat}");
foreach (var e in nativeView.ReceivedIMEEvents)
    Console.WriteLine($"ime {e.Type} \"{e.Composition}\" {e.TargetStart}-{e.TargetEnd}");
foreach (var pad in nativeView.System.Gamepads)
    Console.WriteLine($"gamepad {pad.Key} {pad.Value.Name}: {pad.Value.AxesCount} axes [{string.Join(" ", pad.Value.Axes)}], {pad.Value.ButtonsCount} buttons [{string.Join(" ", pad.Value.Buttons)}]");

Console.WriteLine("== text");
var field = nativeView.FocusInput("Hello");
view.textInputHandler.RefreshText("Hello, wörld");
nativeView.BlurInput();
Console.WriteLine($"text field: \"{field.Text}\"");
Console.WriteLine($"upper case of \"wörld\": \"{nativeView.System.TransformText(CaseOperation.UpperCase, "wörld")}\", lower case of \"ÀB\": \"{nativeView.System.TransformText(CaseOperation.LowerCase, "ÀB")}\"");

Console.WriteLine("== frame");
// Changing the resolution lets the next frame show how the view and its texture follow the screen.
Screen.SetResolution(1280, 720, false);
Frame();
Console.WriteLine($"screen 1280x720: view {view.width}x{view.height}, texture {view.ViewTexture.width}x{view.ViewTexture.height}, user background from the blit pass: {view.isUserBackgroundInitialized}");
Console.WriteLine($"work run by the scheduler's {TaskScheduler.ThreadCount} thread(s): layout {Library.Current.GetExecutedWorkCount(WorkType.Layout)}, resources {Library.Current.GetExecutedWorkCount(WorkType.Resources)}");

Console.WriteLine("== live reload");
// A reload is detected as a different DocumentResponse object, so the old one is kept for
// comparison.
var document = nativeView.DocumentResponse;
File.WriteAllText(cssPath, css + "body { color: red; }\n");
int frames = FramesUntil(() => nativeView.DocumentResponse != document, 300);
Console.WriteLine($"style.css changed: reloaded after {frames} frames, document {Answer(nativeView.DocumentResponse)}");

File.WriteAllText(markerPath, "");
// The switch counts as done only once the URL is http and the new document has finished.
frames = FramesUntil(() => nativeView.Url.StartsWith("http:") && nativeView.DocumentResponse.IsFinished, 300);
Console.WriteLine($"dev server marker: switched after {frames} frames, document {Answer(nativeView.DocumentResponse)}");
Console.WriteLine($"webpackOk handlers: {nativeView.RaiseEvent("webpackOk")}");
nativeView.RaiseEvent("webpackClose");
Frame();
nativeView.RaiseEvent("webpackOk");
// 120 frames of 0.1 s each advance the engine by 12 s.
FramesUntil(() => false, 120, 0.1F);
Console.WriteLine($"dev server socket reconnected: view on {nativeView.Url}");
// With the server stopped, the close event should bring the view back to the coui URL.
devServer.Stop();
nativeView.RaiseEvent("webpackClose");
frames = FramesUntil(() => nativeView.Url == "coui://ui/index.html", 120, 0.1F);
Frame();
Console.WriteLine($"dev server gone: back after {frames} frames, document {Answer(nativeView.DocumentResponse)}, marker kept: {File.Exists(markerPath)}");

Console.WriteLine("== dispose");
input.Dispose();
manager.Dispose();
devServer.Close();
// The stylesheet is restored and the marker deleted, so the folder ends as it started.
File.WriteAllText(cssPath, css);
File.Delete(markerPath);
return 0;

/// <summary>
/// An empty component whose only use is hosting the resource handler's coroutines.
/// </summary>
class CoroutineHost : MonoBehaviour
{
}
