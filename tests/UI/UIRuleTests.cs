/*
 * Tests the UI layer's rules through UIRun, a per-test harness that builds a manager, a system, a
 * view and an input system over a temporary folder. Each test then asserts on what the native view
 * received: resource responses, key and mouse events, its URL and the UI log. Frames are driven by
 * hand, since UIRun.Frame dispatches input, updates the manager and ticks the engine, so each
 * assertion follows the ui.Frame calls that produce it. Tests that change process-wide state, such
 * as the log level, the current culture or the backend property, put it back in finally blocks so
 * later tests start from the defaults.
 */
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text;
using cohtml.Net;
using Colossal.Logging;
using Colossal.Tests.Pipeline;
using Colossal.UI;
using UnityEngine;
using UnityEngine.InputSystem;
using static cohtml.Net.KeyEventData;
using static cohtml.Net.ResourceResponse.Status;

namespace Colossal.Tests.UI
{
    /// <summary>
    /// The rules and error paths the UI jobs rest on.
    /// </summary>
    public class UIRuleTests
    {
        [Fact]
        public void HostLocationsAreTriedInPriorityOrderAndFailuresAreLogged()
        {
            using var ui = new UIRun();
            using var second = new TestFolder();
            using var first = new TestFolder();
            second.Write("a.css", "second");
            second.Write("b.css", "only second");
            first.Write("a.css", "first");
            // The folder with priority 1 is added before the one with priority 0, so the results
            // show that order comes from the priority value and not from the order of adding.
            // a.css exists in both folders and answers from priority 0, while b.css exists only in
            // the priority 1 folder and still resolves through it.
            ui.system.AddHostLocation("mod", second.path, false, 1);
            ui.system.AddHostLocation("mod", first.path, false, 0);
            Assert.Equal("first", ui.Text(ui.native.RequestResource("coui://mod/a.css")));
            Assert.Equal("only second", ui.Text(ui.native.RequestResource("coui://mod/b.css")));

            // Clears the log so that only the errors from the requests below count, in the order
            // they are made.
            ui.ClearLogs();
            // A missing file whose name starts with Fallback_ fails without logging an error,
            // unlike c.css below, which logs its URL.
            Assert.Equal(FAILURE, ui.native.RequestResource("coui://mod/Fallback_c.css").FinishStatus);
            Assert.Empty(ui.Logged(Level.Error));
            Assert.Equal(FAILURE, ui.native.RequestResource("coui://mod/c.css").FinishStatus);
            Assert.Equal(FAILURE, ui.native.RequestResource("coui://nohost/a.css").FinishStatus);
            // No request has ID 999, so the abort only logs. It is the third expected error, after
            // the c.css miss and the unknown host.
            ui.native.AbortRequest(999);
            Assert.Collection(ui.Logged(Level.Error),
                m => Assert.Contains("coui://mod/c.css", m),
                m => Assert.Contains("Invalid host locations map.", m),
                m => Assert.Contains("Cannot abort request with ID: 999", m));

            // A stream request finishes on another thread, so frames are played until it reports
            // finished before its status is read.
            var stream = ui.native.RequestStream("coui://preloaded/fonts/NotThere.ttf");
            Assert.True(ui.FramesUntil(() => stream.IsFinished));
            Assert.Equal(ResourceStreamResponse.Status.FAILURE, stream.FinishStatus);
        }

        [Fact]
        public void AssetDatabaseHostsFallBackAndServeTexturesAndLiveImagesAsUserImages()
        {
            using var ui = new UIRun();
            ui.system.AddDatabaseHostLocation("icons", new Uri("assetdb://uitest/"));
            // The missing file is answered with the bytes of the fallback named in the query,
            // which must equal tests/data/ui/icon.png.
            Assert.Equal(ui.DataFile("icon.png"), ui.native.RequestResource("assetdb://icons/missing.png?fallback=icon.png").Data);
            Assert.Equal(FAILURE, ui.native.RequestResource("assetdb://icons/missing.png").FinishStatus);
            // tex.tga is 2 wide at mip 0, so a mipBias of 1 serves the next mip down, 1 wide. Both
            // results come back as user images rather than as raw data.
            Assert.Equal(1u, ui.native.RequestResource("assetdb://icons/tex.tga?mipBias=1").UserImage.Width);
            Assert.Equal(2u, ui.native.RequestResource("assetdb://icons/tex.tga").UserImage.Width);

            ui.system.userImagesManager.SetUserImageTarget("minimap", new RenderTexture(4, 2, 0));
            Assert.Equal(4u, ui.native.RequestResource("live://ui/minimap").UserImage.Width);
            Assert.Equal(FAILURE, ui.native.RequestResource("live://ui/none").FinishStatus);
        }

        /// <summary>
        /// A font source that hands out a fixed list and ignores the registry it is given.
        /// </summary>
        private sealed class Fonts : IFontSourceHandler
        {
            public (string, IFontStreamProvider)[] fonts;

            public void AddFontRegistry(IFontRegistry registry)
            {
            }

            public IEnumerable<(string, IFontStreamProvider)> EnumerateFonts() => fonts;
        }

        [Fact]
        public void FirstFontOfANameWinsAndProvidersReadTheirFileOrPackageWindow()
        {
            using var files = new TestFolder();
            string font = files.Write("font.ttf", "FONT");
            string package = files.Write("fonts.pak", "headFONT2tail");
            // The file "headFONT2tail" read from offset 4 for 5 bytes gives "FONT2". The third
            // entry reuses the name "a" with the window "head", and it must lose to the first
            // entry's file.
            var fonts = new Fonts { fonts = new (string, IFontStreamProvider)[] { ("a", new FileSystemFontProvider(font)), ("b", new PackagedFontProvider(package, 4, 5)), ("a", new PackagedFontProvider(package, 0, 4)) } };
            // The handler is set in the system settings before the system is created, so the fonts
            // are registered at creation.
            using var ui = new UIRun(systemSettings: s => { s.fontSourceHandler = fonts; return s; });
            Assert.Equal(new[] { "a", "b" }, ui.native.System.RegisteredFonts);
            Assert.Equal((true, true), (ui.system.TryGetFont("a", out var a), ui.system.TryGetFont("b", out var b)));
            Assert.Equal("FONT", Encoding.UTF8.GetString(UIRun.ReadAll(a.GetStreamReader())));
            Assert.Equal("FONT2", Encoding.UTF8.GetString(UIRun.ReadAll(b.GetStreamReader())));
        }

        /// <summary>
        /// Each row gives a key, its expected code and location, and whether it is on the numpad.
        /// The numpad flag is also expected as the NumLock modifier. Both shifts share code 16 and
        /// differ only by location.
        /// </summary>
        [Theory]
        [InlineData(Key.NumpadEnter, 13, EventLocation.Numpad, true)]
        [InlineData(Key.LeftShift, 16, EventLocation.Left, false)]
        [InlineData(Key.RightShift, 16, EventLocation.Right, false)]
        [InlineData(Key.PrintScreen, 44, EventLocation.Standard, false)]
        public void MapsKeysToCodesLocationsAndNumpad(Key key, int code, EventLocation location, bool numpad)
        {
            using var ui = new UIRun();
            var keyboard = ui.Add<Keyboard>();
            // Pressing, playing a frame, releasing and playing another frame should yield exactly
            // one KeyDown and one KeyUp.
            keyboard[key].Press();
            ui.Frame();
            keyboard[key].Release();
            ui.Frame();
            Assert.Equal(new[] { (EventType.KeyDown, code, location, numpad, numpad), (EventType.KeyUp, code, location, numpad, numpad) },
                ui.native.ReceivedKeyEvents.Select(e => (e.Type, e.KeyCode, e.Location, e.IsNumPad, e.Modifiers.IsNumLockOn)));
        }

        [Fact]
        public void HeldModifiersReachKeysAndAltMakesSystemKeys()
        {
            using var ui = new UIRun();
            var keyboard = ui.Add<Keyboard>();
            // Right shift is still held when A goes down. It is then released and left alt pressed
            // before B, so A (65) carries only shift and B (66) carries only alt and is a system
            // key.
            keyboard.rightShiftKey.Press();
            keyboard[Key.A].Press();
            ui.Frame();
            keyboard.rightShiftKey.Release();
            keyboard.leftAltKey.Press();
            ui.Frame();
            keyboard[Key.B].Press();
            ui.Frame();
            var a = ui.native.ReceivedKeyEvents.First(e => e.KeyCode == 65);
            var b = ui.native.ReceivedKeyEvents.First(e => e.KeyCode == 66);
            Assert.Equal((true, false, false), (a.Modifiers.IsShiftDown, a.Modifiers.IsAltDown, a.IsSystemKey));
            Assert.Equal((false, true, true), (b.Modifiers.IsShiftDown, b.Modifiers.IsAltDown, b.IsSystemKey));
        }

        [Fact]
        public void HeldKeyRepeatsAfterHalfASecondOncePerFrameButALoneModifierNever()
        {
            using var ui = new UIRun();
            var keyboard = ui.Add<Keyboard>();
            // Counts only the auto-repeat events among everything the view received so far.
            int Repeats() => ui.native.ReceivedKeyEvents.Count(e => e.IsAutoRepeat);
            keyboard.leftShiftKey.Press();
            // Ten frames of 0.15 s hold shift alone for 1.5 s, well past the delay, and still no
            // repeat may appear.
            for (int i = 0; i < 10; i++)
                ui.Frame(0.15F);
            keyboard.leftShiftKey.Release();
            Assert.Equal(0, Repeats());

            keyboard[Key.A].Press();
            // Three frames hold A for 0.45 s, short of half a second, so no repeat yet.
            for (int i = 0; i < 3; i++)
                ui.Frame(0.15F);
            Assert.Equal(0, Repeats());
            // The fourth frame reaches 0.6 s and gives the first repeat, and the fifth gives one
            // more: one repeat per frame.
            ui.Frame(0.15F);
            ui.Frame(0.15F);
            Assert.Equal(2, Repeats());
            // Every repeat must be another KeyDown of A, never a KeyUp.
            Assert.All(ui.native.ReceivedKeyEvents.Where(e => e.IsAutoRepeat), e => Assert.Equal((EventType.KeyDown, 65), (e.Type, e.KeyCode)));
        }

        // Shows the mend of UIKeyboardModule.Enable, which attached the text handlers once more.
        [Fact]
        public void EnablingTheInputSystemAgainTypesEachCharacterOnce()
        {
            using var ui = new UIRun();
            var keyboard = ui.Add<Keyboard>();
            // UIRun already enabled the input system, so this is a second Enable before typing a
            // single character.
            ui.input.Enable();
            keyboard.TypeText("a");
            ui.Frame();
            Assert.Single(ui.native.ReceivedKeyEvents);
        }

        // Shows the mend of UIKeyboardModule.OnDeviceChange, which dropped a disconnected keyboard and never took it back.
        [Fact]
        public void ReconnectedKeyboardTypesAgain()
        {
            using var ui = new UIRun();
            var keyboard = ui.Add<Keyboard>();
            // Reads the input system's private static device-change delegate, so a disconnect and
            // reconnect can be sent without unplugging the device.
            var notify = (Action<InputDevice, InputDeviceChange>)typeof(InputSystem).GetField("onDeviceChange", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).GetValue(null);
            notify(keyboard, InputDeviceChange.Disconnected);
            notify(keyboard, InputDeviceChange.Reconnected);
            keyboard.TypeText("a");
            ui.Frame();
            Assert.Single(ui.native.ReceivedKeyEvents);
        }

        // Shows the mends of the mouse and keyboard modules, whose older instances kept the shared actions
        // running beside the newest one's and disabled the newest one's when disposed.
        [Fact]
        public void OnlyTheNewestInputSystemTakesMouseAndKeysAfterAnOlderOneIsDisposed()
        {
            using var ui = new UIRun();
            var mouse = ui.Add<Mouse>();
            var keyboard = ui.Add<Keyboard>();
            // Three input systems now share ui.system: ui.input from UIRun, older and newer. Only
            // older is disposed.
            var older = new UIInputSystem(ui.system);
            using var newer = new UIInputSystem(ui.system);
            older.Dispose();
            (int, int) Received() => (ui.native.ReceivedMouseEvents.Count, ui.native.ReceivedKeyEvents.Count);
            mouse.leftButton.Press();
            keyboard[Key.A].Press();
            // This frame dispatches through ui.input, not newer, and the view must receive nothing
            // from it or from the disposed older one.
            ui.Frame();
            Assert.Equal((0, 0), Received());
            // Dispatching through the newest system delivers the press and the key: one mouse
            // event and one key event.
            newer.DispatchInputEvents();
            Assert.Equal((1, 1), Received());
        }

        // Shows the mend of the UIView constructor, which made a 0x0 target without pixel-perfect sizing.
        [Fact]
        public void ViewWithoutPixelPerfectSizingRendersAndTakesInputAtItsOwnSize()
        {
            // Pixel-perfect sizing is off, so the view's texture takes the settings' 800 by 600
            // instead of a size derived from the screen.
            using var ui = new UIRun(viewSettings: s => { s.pixelPerfect = false; s.width = 800; s.height = 600; return s; });
            var mouse = ui.Add<Mouse>();
            mouse.MoveTo(new Vector2(960, 540));
            mouse.leftButton.Press();
            ui.Frame();
            Assert.Equal((800, 600), (ui.view.ViewTexture.width, ui.view.ViewTexture.height));
            var down = ui.native.ReceivedMouseEvents.Single(e => e.Type == MouseEventData.EventType.MouseDown);
            // The pointer at 960, 540 is expected at 400, 300 in view coordinates, half of each
            // view dimension.
            Assert.Equal((400, 300), (down.X, down.Y));
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void StartsOnTheDevServerOnlyWhenTheMarkerAndAConnectionOnItsPortExist(bool connected)
        {
            // Port 0 lets the operating system pick a free loopback port, which is read back below
            // and given to the system settings.
            var server = new TcpListener(IPAddress.Loopback, 0);
            server.Start();
            int port = ((IPEndPoint)server.LocalEndpoint).Port;
            var client = new TcpClient();
            TcpClient accepted = null;
            try
            {
                if (connected)
                {
                    // Only in the connected case does a client connect and the listener accept it,
                    // so the listener exists in both cases but a connection only in one.
                    client.Connect(IPAddress.Loopback, port);
                    accepted = server.AcceptTcpClient();
                }
                // The first argument turns on developer mode, and the files callback writes the
                // empty marker file into the served folder.
                using var ui = new UIRun(true, s => { s.devServerPort = port; return s; }, files: f => f.Write(".dev-server-active", ""));
                ui.Frame();
                Assert.Equal(connected ? $"http://localhost:{port}/index.html" : "coui://ui/index.html", ui.native.Url);
                Assert.Equal(connected, File.Exists(ui.folder.path + "/.dev-server-active"));
            }
            finally
            {
                // Closes the sockets even when an assertion fails, so the port is released.
                accepted?.Dispose();
                client.Dispose();
                server.Stop();
            }
        }

        // Shows the mend of UILiveReload.OnHostLocationAdded, which left a second watcher of a root running.
        [Fact]
        public void DestroyedViewStopsWatchingAFolderSharedByTwoHosts()
        {
            // Live reload reports changes at Debug, so the UI log is lowered to Debug for this
            // test and put back at the end.
            var level = UIManager.log.effectivenessLevel;
            UIManager.log.effectivenessLevel = Level.Debug;
            try
            {
                using var ui = new UIRun(developerMode: true);
                bool Detected() => ui.Logged(Level.Debug).Any(m => m.StartsWith("Live reload change detected"));
                // UIRun already serves this folder as host "ui". Adding "mod" at the same path
                // makes two hosts share one watched root.
                ui.system.AddHostLocation("mod", ui.folder.path);
                ui.folder.Write("a.css", "");
                // The change is detected on the watcher's thread, so frames are played until its
                // debug message is logged.
                Assert.True(ui.FramesUntil(Detected));

                // After the view is destroyed, the log is cleared so that only a report of b.css
                // could count.
                ui.system.DestroyView(ui.view);
                ui.ClearLogs();
                ui.folder.Write("b.css", "");
                // Longer than the watcher's one-second poll: a watcher left running reports b.css by then.
                Assert.False(ui.FramesUntil(Detected, maxFrames: 150));
            }
            finally
            {
                UIManager.log.effectivenessLevel = level;
            }
        }

        /// <summary>
        /// Each row is a library severity, a message and the level name expected. The same Warning
        /// maps to DEBUG for a failed resource load and to INFO for the font message, so the level
        /// depends on the text as well as the severity.
        /// </summary>
        [Theory]
        [InlineData(Severity.Warning, "ResourceRequestJob | Failed loading resource: coui://ui/a.png", "DEBUG")]
        [InlineData(Severity.Error, "ResourceRequestJob | Failed loading resource: coui://ui/a.png", "ERROR")]
        [InlineData(Severity.Warning, "The font Sans with weight 700 hasn't been loaded yet when view with id 3 unloaded its document.", "INFO")]
        [InlineData(Severity.AssertFailure, "assert", "ERROR")]
        [InlineData(Severity.Trace, "trace", "TRACE")]
        public void LibrarySeveritiesMapToLogLevels(Severity severity, string message, string level)
        {
            var old = UIManager.log.effectivenessLevel;
            // Level.All lets every level through, and the handler keeps only the exact message so
            // other UI logs are ignored.
            UIManager.log.effectivenessLevel = Level.All;
            var logged = new List<string>();
            Action<string, Level, string> onLog = (logger, l, m) => { if (m == message) logged.Add(l.name); };
            LogManager.messageLogged += onLog;
            try
            {
                // Every message here is ASCII, so its character count equals the byte count that
                // is passed.
                CoLogHandler.Instance.WriteLog(severity, message, (ulong)message.Length);
                Assert.Equal(new[] { level }, logged);
            }
            finally
            {
                LogManager.messageLogged -= onLog;
                UIManager.log.effectivenessLevel = old;
            }
        }

        /// <summary>
        /// "wörld i" is 7 characters but 8 UTF-8 bytes, because ö takes 2. "àbi" is 4 bytes because
        /// à takes 2.
        /// </summary>
        [Theory]
        [InlineData(CaseOperation.UpperCase, "wörld i", "WÖRLD I", 8)]
        [InlineData(CaseOperation.LowerCase, "ÀBI", "àbi", 4)]
        public void CaseMappingIgnoresTheUsersCultureAndCountsUtf8Bytes(CaseOperation operation, string text, string expected, uint bytes)
        {
            var culture = CultureInfo.CurrentCulture;
            CultureInfo.CurrentCulture = new CultureInfo("tr-TR");
            try
            {
                var result = new TransformationResult();
                Assert.True(new TextTransformationManager().CaseMapCharacters(operation, text, (uint)Encoding.UTF8.GetByteCount(text), result));
                Assert.Equal((expected, bytes), (result.Text, result.BytesCount));
            }
            finally
            {
                CultureInfo.CurrentCulture = culture;
            }
        }

        // Shows the mend of UrlQuery.ToString, which wrote values with EscapeUriString ('&' and '=' kept).
        [Fact]
        public void UrlQueryValuesWithSeparatorsRoundTrip()
        {
            // The value holds both '&' and '=', which would split it into extra pairs if written
            // unescaped.
            string written = new UrlQuery { { "fallback", "Salt & Pepper=1.png" }, { "mipBias", "1" } }.ToString();
            var read = new UrlQuery("assetdb://ui/x.png?" + written);
            // Read is called with a string and with an int, and both must find their keys after
            // the round trip.
            Assert.Equal((true, true), (read.Read("fallback", out string fallback), read.Read("mipBias", out int mipBias)));
            Assert.Equal(("Salt & Pepper=1.png", 1), (fallback, mipBias));
        }

        // Shows the mend of UrlQuery.Read for floats, which parsed in the user's culture.
        [Fact]
        public void UrlQueryReadsDotDecimalFloatsInACommaDecimalCulture()
        {
            var culture = CultureInfo.CurrentCulture;
            // German writes decimals with a comma, yet "0.5" must still read as one half.
            CultureInfo.CurrentCulture = new CultureInfo("de-DE");
            try
            {
                Assert.True(new UrlQuery("x.png?scale=0.5").Read("scale", out float scale));
                Assert.Equal(0.5f, scale);
            }
            finally
            {
                CultureInfo.CurrentCulture = culture;
            }
        }

        // Shows the mend of StreamReader's path constructor, which registered the reader before opening the file.
        [Fact]
        public void AMissingFontFileLeavesNoReaderToDispose()
        {
            using var folder = new TestFolder();
            // Getting the reader of a missing font file must throw FileNotFoundException.
            Assert.Throws<FileNotFoundException>(() => new FileSystemFontProvider(Path.Combine(folder.path, "Gone.ttf")).GetStreamReader());
            // DisposeReaders runs afterwards and must finish without throwing over the reader that
            // never opened.
            Colossal.UI.StreamReader.DisposeReaders();
        }

        // Shows the mend of UIView.UpdateUserBackground, which never freed the C# backend's handle of a replaced background.
        [Fact]
        public void AReplacedUserBackgroundOfTheCSharpBackendCanBeCollected()
        {
            using var ui = new UIRun();
            // The backend flag is set through reflection on the manager and put back to false in
            // finally.
            var backend = typeof(UIManager).GetProperty(nameof(UIManager.shouldUseCSharpBackend));
            backend.SetValue(ui.manager, true);
            try
            {
                // The first background is replaced by a second one. Once collection and finalizers
                // have run, the weak reference to the first must be dead.
                var first = SetUserBackground(ui.view);
                SetUserBackground(ui.view);
                GC.Collect();
                GC.WaitForPendingFinalizers();
                Assert.False(first.IsAlive);
            }
            finally
            {
                backend.SetValue(ui.manager, false);
            }
        }

        /// <summary>
        /// Without inlining, the texture's only strong reference stays in this method's frame and
        /// is gone when the caller forces a collection.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static WeakReference SetUserBackground(UIView view)
        {
            var target = new RenderTexture(64, 64, 0);
            // UpdateUserBackground is private, so it is invoked by reflection with the new render
            // texture.
            typeof(UIView).GetMethod("UpdateUserBackground", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).Invoke(view, new object[] { target });
            return new WeakReference(target);
        }
    }
}
