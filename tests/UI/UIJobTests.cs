/*
 * Exercises each UI job through a UIRun, which stands up the UI system, a view and its native view
 * over a test folder and is torn down by its using block. Tests advance the UI with Frame, or with
 * FramesUntil until a condition holds. They then inspect what the native side received, served or
 * drew. Several tests depend on state from earlier runs being released, which U1 checks: no
 * manager instance and no current library remain after disposal.
 */
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using cohtml.Net;
using Colossal.IO.AssetDatabase;
using Colossal.Logging;
using Colossal.Tests.Pipeline;
using Colossal.UI;
using Colossal.UI.Fatal;
using UnityEngine;
using UnityEngine.InputSystem;
using static cohtml.Net.ResourceResponse.Status;

namespace Colossal.Tests.UI
{
    /// <summary>
    /// One test per UI job, each through the library as a host joins it.
    /// </summary>
    public class UIJobTests
    {
        [Fact]
        public void U1_StartsLibraryRunsWorkOffTheMainThreadAndDisposes()
        {
            IUISystem nativeSystem;
            using (var ui = new UIRun())
            {
                // While a run is alive its system is the default, and a second UIManager is
                // refused with NotSupportedException.
                Assert.Same(ui.system, UIManager.defaultUISystem);
                Assert.Throws<NotSupportedException>(() => new UIManager(false));
                // The native system is captured here so its destroyed state can be checked after
                // the run is disposed.
                nativeSystem = ui.native.System;
                var library = Library.Current;
                // This waits until layout work has executed and the resource queue is empty.
                Assert.True(ui.FramesUntil(() => library.GetExecutedWorkCount(WorkType.Layout) > 0 && library.GetPendingWorkCount(WorkType.Resources) == 0));
            }
            Assert.Null(UIManager.instance);
            Assert.Null(Library.Current);
            Assert.True(nativeSystem.IsDestroyed);
            // Once the singleton slot is free, a new manager can be created and disposed again.
            new UIManager(false).Dispose();
        }

        [Fact]
        public void U2_CreatesAViewLoadsItsUrlResizesAndDestroysIt()
        {
            // The first frame loads the view's URL, and the served document must match index.html
            // byte for byte.
            using var ui = new UIRun();
            ui.Frame();
            var document = ui.native.DocumentResponse;
            Assert.Equal(SUCCESS, document.FinishStatus);
            Assert.Equal(File.ReadAllBytes(ui.folder.path + "/index.html"), document.Data);
            Assert.True(ui.native.IsReadyForBindings());
            Assert.Equal((1920, 1080), (ui.view.width, ui.view.height));

            // The resize must reach both the native view and the view texture.
            ui.view.Resize(640, 360);
            Assert.Equal((640u, 360u), (ui.native.Width, ui.native.Height));
            Assert.Equal((640, 360), (ui.view.ViewTexture.width, ui.view.ViewTexture.height));
            ui.view.enabled = false;
            Assert.Null(ui.system.activeUIView);

            // The native view is kept before DestroyView so its destroy mark can still be checked
            // afterwards.
            var native = ui.native;
            ui.system.DestroyView(ui.view);
            Assert.True(native.IsMarkedForDestroy);
            Assert.Empty(ui.system.UIViews);
        }

        [Fact]
        public void U3_ServesFilesDataAssetsStreamsAndAborts()
        {
            using var ui = new UIRun();
            var css = ui.native.RequestResource("coui://ui/style.css");
            Assert.Equal((SUCCESS, "body { color: black; }"), (css.FinishStatus, ui.Text(css)));
            Assert.Equal("data:text/plain,hi", ui.Text(ui.native.RequestResource("data:text/plain,hi")));
            Assert.Equal(ui.DataFile("icon.png"), ui.native.RequestResource("assetdb://uitest/icon.png").Data);
            ui.folder.Write("font.ttf", ui.DataFile("Tiny.ttf"));
            var stream = ui.native.RequestStream("coui://ui/font.ttf");
            Assert.Equal(ResourceStreamResponse.Status.SUCCESS, stream.FinishStatus);
            Assert.Equal(ui.DataFile("Tiny.ttf"), stream.Data);

            // A server that takes the request and never answers keeps it pending until it is aborted.
            var server = new TcpListener(IPAddress.Loopback, 0);
            server.Start();
            try
            {
                // Port 0 lets the system pick a free port, which is read back to build the URL.
                var pending = ui.native.RequestResource($"http://localhost:{((IPEndPoint)server.LocalEndpoint).Port}/slow");
                Assert.False(pending.IsFinished);
                ui.native.AbortRequest(pending.Id);
                // An aborted request ends as finished with status SUCCESS.
                Assert.Equal((true, SUCCESS), (pending.IsFinished, pending.FinishStatus));
                ui.Frame();
            }
            finally
            {
                // The listener is stopped in finally so the port is released even if an assertion
                // fails.
                server.Stop();
            }
        }

        [Fact]
        public void U4_RegistersPreloadedFontsAndServesThemAsStreams()
        {
            using var ui = new UIRun();
            const string font = "coui://preloaded/fonts/Tiny.ttf";
            // The font is registered at startup, before any page asks for it.
            Assert.Contains(font, ui.native.System.RegisteredFonts);
            var stream = ui.native.RequestStream(font);
            Assert.Equal(ResourceStreamResponse.Status.SUCCESS, stream.FinishStatus);
            Assert.Equal(ui.DataFile("Tiny.ttf"), stream.Data);
        }

        [Fact]
        public void U5_FeedsMouseKeyboardImeAndGamepadIntoTheActiveView()
        {
            using var ui = new UIRun();
            var mouse = ui.Add<Mouse>();
            var keyboard = ui.Add<Keyboard>();
            var gamepad = ui.Add<Gamepad>();
            mouse.MoveTo(new Vector2(480, 270));
            mouse.leftButton.Press();
            keyboard[Key.A].Press();
            keyboard.TypeText("a");
            gamepad.buttonSouth.Press();
            ui.Frame();

            var down = ui.native.ReceivedMouseEvents.Single(e => e.Type == MouseEventData.EventType.MouseDown);
            // The expected Y of 810 is 1080 minus 270 for the 1080-pixel-high view. The key press
            // arrives as KeyDown 65 followed by a Char event for 'a'.
            Assert.Equal((MouseEventData.MouseButton.Primary, 480, 810), (down.Button, down.X, down.Y));
            Assert.Equal(new[] { (KeyEventData.EventType.KeyDown, 65), (KeyEventData.EventType.Char, (int)'a') },
                ui.native.ReceivedKeyEvents.Select(e => (e.Type, e.KeyCode)));
            // The gamepad is looked up by its device id, and its south button shows as button 0 at
            // full value.
            Assert.Equal(1F, ui.native.System.Gamepads[(uint)gamepad.deviceId].Buttons[0]);

            // The composition only reaches the native view after another frame.
            keyboard.SetIMEComposition("にほん");
            ui.Frame();
            Assert.Equal("にほん", ui.native.IMEComposition);
        }

        [Fact]
        public void U6_ReloadsTheViewOnAChangedFileAndSwitchesToTheDevServer()
        {
            // Developer mode watches the folder, so editing style.css reloads the document, which
            // shows up as a new response object.
            using var ui = new UIRun(developerMode: true);
            ui.Frame();
            var document = ui.native.DocumentResponse;
            File.WriteAllText(ui.folder.path + "/style.css", "body { color: red; }");
            Assert.True(ui.FramesUntil(() => ui.native.DocumentResponse != document, 0.1F));
            Assert.Equal(SUCCESS, ui.native.DocumentResponse.FinishStatus);

            // The marker file's presence alone switches the view to the dev server URL on the
            // view's port.
            File.WriteAllText(ui.folder.path + "/.dev-server-active", "");
            Assert.True(ui.FramesUntil(() => ui.native.Url == $"http://localhost:{ui.view.devServerPort}/index.html"));
        }

        [Fact]
        public void U7_LibraryLogsReachTheGameLog()
        {
            using var ui = new UIRun();
            Assert.Contains("Library initialized", ui.Logged(Level.Info));
        }

        [Fact]
        public void U8_RefreshesTheFocusedTextAndMapsCase()
        {
            using var ui = new UIRun();
            var field = ui.native.FocusInput("Hello");
            // RefreshText replaces the focused field's text, and null clears it to empty. Case
            // mapping also covers non-ASCII letters.
            ui.view.textInputHandler.RefreshText("Hello, wörld");
            Assert.Equal("Hello, wörld", field.Text);
            ui.view.textInputHandler.RefreshText(null);
            Assert.Equal("", field.Text);
            Assert.Equal("WÖRLD", ui.native.System.TransformText(CaseOperation.UpperCase, "wörld"));
        }

        [Fact]
        public void U9_EndOfFrameDrawsTheViewAndTheBlitPassGivesItsBackground()
        {
            using var ui = new UIRun();
            // Continuous repaint is on until the first frame is drawn, and that frame also sets up
            // the user background.
            Assert.True(ui.native.IsContinuousRepaint);
            Assert.False(ui.view.isUserBackgroundInitialized);
            ui.Frame();
            Assert.False(ui.native.IsContinuousRepaint);
            Assert.True(ui.view.isUserBackgroundInitialized);

            Screen.SetResolution(1280, 720, false);
            try
            {
                ui.Frame();
                Assert.Equal((1280, 720), (ui.view.ViewTexture.width, ui.view.ViewTexture.height));
            }
            finally
            {
                // The resolution is restored in finally because other tests expect a 1920x1080
                // view.
                Screen.SetResolution(1920, 1080, false);
            }
        }

        [Fact]
        public void U10_BuildsAndResolvesAssetUris()
        {
            using var ui = new UIRun();
            // A global URI resolves back to the asset's own URI, null resolves to the placeholder,
            // and coui URIs pass through unchanged. Only image assets count as images.
            var icon = (AssetData)AssetDatabase.global.GetAsset("assetdb://uitest/icon.png");
            Assert.Equal("assetdb://uitest/icon.png", icon.ToUri());
            Assert.Equal(icon.ToUri(), UIExtensions.ResolveUri(icon.ToGlobalUri()));
            Assert.Equal(UIExtensions.kPlaceholderIcon, UIExtensions.ResolveUri(null));
            Assert.Equal("coui://ui/a.png", UIExtensions.ResolveUri("coui://ui/a.png"));
            Assert.True(UIExtensions.TryGetImageAsset("assetdb://uitest/icon.png", out _));
            Assert.False(UIExtensions.TryGetImageAsset("assetdb://uitest/Tiny.ttf", out _));

            var texture = (TextureAsset)AssetDatabase.global.GetAsset("assetdb://uitest/tex.tga");
            // The mip bias is added as a query. A null texture falls back to the texture argument,
            // or to the placeholder when none is given.
            Assert.Equal("assetdb://uitest/tex.tga?mipBias=2", texture.ToUri(null, 2));
            Assert.Equal("assetdb://uitest/tex.tga?mipBias=1", ((TextureAsset)null).ToUri(texture, 1));
            Assert.Equal(UIExtensions.kPlaceholderIcon, ((TextureAsset)null).ToUri());

            // Read parses typed values, including an enum and a %20-decoded string. A bare key
            // with no value reads as false.
            var query = new UrlQuery("/App.html?n=5&on=true&key=Numpad5&s=a%20b&bare");
            Assert.Equal((true, true, true, true), (query.Read("n", out int n), query.Read("on", out bool on), query.Read("key", out Key key), query.Read("s", out string s)));
            Assert.Equal((5, true, Key.Numpad5, "a b"), (n, on, key, s));
            Assert.False(query.Read("bare", out string _));
        }

        [Fact]
        public void U11_PlaysTheSoundOfTheViewsMediaThroughItsAudioSource()
        {
            using var ui = new UIRun();
            var gameObject = new GameObject("UI Audio");
            var source = ui.view.AudioSource = gameObject.AddComponent<AudioSource>();
            var listener = ui.view.Listener;
            // Stream 7 is opened with 2 channels at rate 100. Data sent for stream 8, which was
            // never opened, must not reach this clip.
            listener.OnAudioStreamCreated(7, 2, 100F);
            listener.OnAudioDataReceived(7, new[] { new[] { 0.1F, 0.2F, 0.3F }, new[] { -0.1F, -0.2F, -0.3F } });
            listener.OnAudioDataReceived(8, new[] { new[] { 1F }, new[] { 1F } });
            listener.OnAudioStreamPlay(7);
            Assert.True(source.isPlaying);

            // Unity's audio thread pulls the interleaved samples through the streamed clip's reader.
            var read = (AudioClip.PCMReaderCallback)typeof(AudioClip).GetField("m_Reader", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(source.clip);
            var samples = new float[8];
            read(samples);
            // The two channels come out interleaved, left then right, and samples past the
            // received data are zero.
            Assert.Equal(new[] { 0.1F, -0.1F, 0.2F, -0.2F, 0.3F, -0.3F, 0F, 0F }, samples);
            listener.OnAudioStreamPause(7);
            Assert.False(source.isPlaying);
            // Closing the stream takes the clip off the audio source.
            listener.OnAudioStreamClosed(7);
            Assert.Null(source.clip);
            UnityEngine.Object.DestroyImmediate(gameObject);
        }

        [Fact]
        public void U12_ServesTheFatalPageFromItsFolderAndReloadsIt()
        {
            using var page = new TestFolder();
            var template = File.ReadAllBytes(page.Write("fatal.template.html", "<html><link rel=\"stylesheet\" href=\"fatal.css\"></html>"));
            page.Write("fatal.css", "body { color: black; }");
            using var ui = new UIRun(true, systemSettings: s => { s.resourceHandler = new FatalResourceHandler(page.path + "/", false); return s; }, url: "coui://fatal/");
            ui.Frame();
            var document = ui.native.DocumentResponse;
            Assert.Equal(SUCCESS, document.FinishStatus);
            Assert.Equal(template, document.Data);
            Assert.Equal(template, ui.native.RequestStream("coui://fatal/").Data);
            // A file that is missing from the folder fails rather than being served.
            Assert.Equal(FAILURE, ui.native.RequestResource("coui://fatal/missing.css").FinishStatus);

            // Editing the stylesheet makes the page reload, even though the page is served through
            // a different handler.
            File.WriteAllText(page.path + "/fatal.css", "body { color: red; }");
            Assert.True(ui.FramesUntil(() => ui.native.DocumentResponse != document, 0.1F));
            Assert.Equal(SUCCESS, ui.native.DocumentResponse.FinishStatus);
        }
    }
}
