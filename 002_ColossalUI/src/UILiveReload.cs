/*
 * Watches the folders on disk behind a UI view's URL and reloads the view when files change, or
 * switches the view to a local dev server when a marker file shows one is running. StartWatch
 * rebuilds everything: Dispose removes the old watchers, then Create turns a coui or assetdb host
 * (or the fatal handler's folder) into root directories, finds the main page file and the marker
 * path, and starts one polling watcher per root. OnChanged and the webpackOk/webpackClose view
 * events only set flags, a pending reload type and a delay. Update counts that delay down with
 * unscaled time and then reloads the page, clears cached images or changes the loaded URL.
 * Host-location events add or remove watchers while it runs.
 */
using Colossal.IO.AssetDatabase;
using Colossal.IO.FileSystem;
using Colossal.Logging;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using UnityEngine;

namespace Colossal.UI
{
    public class UILiveReload : ILiveReload, IDisposable
    {
        /// <summary>
        /// File name looked for in each root; its presence, together with an established TCP
        /// connection on the view's devServerPort, is taken to mean a dev server is running.
        /// </summary>
        const string kDevServerActive = ".dev-server-active";
        /// <summary>
        /// Delays are in seconds and are counted down in Update, so a burst of file writes ends in
        /// a single reload.
        /// </summary>
        const float kPageReloadDelay = 1f;
        const float kMediaReloadDelay = 0.5f;
        /// <summary>
        /// Time the dev server's socket gets to reconnect after webpackClose before Update falls
        /// back to the production URL.
        /// </summary>
        const float kWebsocketConnectDelay = 10f;

        static ILog log = UIManager.log;

        /// <summary>
        /// Pending reload kind. Once Media is pending, OnChanged keeps it Media even when page
        /// files change.
        /// </summary>
        enum ReloadType
        {
            None = 0,
            Page,
            Media,
        }

        UIView m_Target;

        /// <summary>
        /// Keyed by root directory path, so OnHostLocationRemoved must pass the same path string.
        /// Null before Create and after Dispose.
        /// </summary>
        Dictionary<string, BufferedFileSystemWatcher> m_Watchers;
        /// <summary>
        /// Main page file on disk. Update reloads only while this file exists. When it is null,
        /// File.Exists returns false and a pending reload waits indefinitely.
        /// </summary>
        string m_MainPath;
        /// <summary>
        /// Stays null unless a main file was found under a coui or assetdb root. While it is null,
        /// dev mode cannot be entered.
        /// </summary>
        string m_DevServerActivePath;
        string m_DevUrl;
        bool m_BindingsRegistered;
        bool m_DevMode;
        bool m_WebsocketConnected;
        ReloadType m_Reloading;
        float m_Delay;
        /// <summary>
        /// URL last passed to LoadURL. UpdateURL compares against it so the view is not reloaded
        /// every frame.
        /// </summary>
        string m_CurrentUrl;

        public UILiveReload(UIView target)
        {
            log.DebugFormat("UILiveReload created for view {0}", target.id);
            m_Target = target;
        }

        void Create(string url)
        {
            m_CurrentUrl = url;

            // The handler is subscribed before readiness is checked, so the events get registered
            // whether the view becomes ready later or is ready already.
            m_BindingsRegistered = true;
            m_Target.Listener.ReadyForBindings += OnReadyForBindings;

            if (m_Target.View.IsReadyForBindings())
            {
                OnReadyForBindings();
            }

            // The URL is unescaped first so host and path match the handler maps and real file
            // names, for example %20 becoming a space.
            var uri = new UriBuilder(UnityEngine.Networking.UnityWebRequest.UnEscapeURL(url));

            if (m_Target.uiSystem.resourceHandler is DefaultResourceHandler rh)
            {
                if (uri.Scheme == "coui")
                {
                    // find the application/mod root by searching for the main url
                    if (rh.HostLocationsMap.TryGetValue(uri.Host, out var paths))
                    {
                        // Every host location is probed. If more than one holds the main file, the
                        // last one wins the main and marker paths.
                        foreach (var host_location in paths)
                        {
                            var root = host_location.url;
                            // Uses concatenation, not Path.Combine, because uri.Path starts with
                            // "/" and Path.Combine would then drop the root.
                            var main_path = Path.GetFullPath(root + uri.Path);
                            if (File.Exists(main_path))
                            {
                                m_MainPath = main_path;
                                m_DevServerActivePath = Path.Combine(root, kDevServerActive);
                            }
                        }
                        // Watchers are made for every root, not only the one holding the main
                        // file, so edits in any location trigger a reload.
                        m_Watchers = new(paths.Count);

                        // save all watchers
                        foreach (var host_location in paths)
                        {
                            var root = host_location.url;
                            // A root that cannot be watched is logged and skipped. The other roots
                            // are still watched.
                            try
                            {
                                var watcher = new BufferedFileSystemWatcher(root, "*.*", true);
                                watcher.Polling = BufferedFileSystemWatcher.PollingMode.DirectoryLastWrites;
                                watcher.All += OnChanged;
                                watcher.StartWatching();
                                m_Watchers.Add(root, watcher);
                            }
                            catch (Exception e)
                            {
                                log.ErrorFormat(e, "Error while creating watcher for {0}", root);
                            }
                        }
                    }
                    else
                    {
                        log.WarnFormat("No paths found for host {0}", url);
                    }
                }
                else if (uri.Scheme == "assetdb")
                {
                    // find the asset database root by searching for mod main url
                    if (rh.DatabaseHostLocationsMap.TryGetValue(uri.Host, out var databases))
                    {
                        m_Watchers = new(databases.Count);
                        foreach (var (databaseUri, mipBias) in databases)
                        {
                            // Entries whose path contains '@' get no watcher and do not take part
                            // in the main-file search.
                            if (databaseUri.AbsolutePath.Contains('@')) // it is a package
                            {
                                log.DebugFormat("Package can not be watched for host {0}", databaseUri.Host);
                                continue;
                            }
                            var found = AssetDatabase.global.TryGetDatabase(databaseUri, out var database);
                            if (found)
                            {
                                if (database.rootPath != null)
                                {
                                    // Root is the database's rootPath followed by the URI's
                                    // absolute path.
                                    var root = Path.GetFullPath(database.rootPath + databaseUri.AbsolutePath);
                                    try
                                    {
                                        var main_path = Path.GetFullPath(root + uri.Path);
                                        if (File.Exists(main_path))
                                        {
                                            m_MainPath = main_path;
                                            m_DevServerActivePath = Path.Combine(root, kDevServerActive);
                                        }

                                        var watcher = new BufferedFileSystemWatcher(root, "*.*", true);
                                        watcher.Polling = BufferedFileSystemWatcher.PollingMode.DirectoryLastWrites;
                                        watcher.All += OnChanged;
                                        watcher.StartWatching();
                                        m_Watchers.Add(root, watcher);
                                    }
                                    catch (Exception e)
                                    {
                                        log.ErrorFormat(e, "Error while creating watcher for {0}", root);
                                    }
                                }
                                else
                                {
                                    log.WarnFormat("Database {0} does not have a rootPath", database.hostname);
                                }
                            }
                            else
                            {
                                log.WarnFormat("No database found for host {0}", databaseUri.Host);
                            }
                        }
                    }
                    else
                    {
                        log.WarnFormat("No paths found for host {0}", url);
                    }
                }
            }
            else if (m_Target.uiSystem.resourceHandler is Fatal.FatalResourceHandler fh)
            {
                // Returns before the host-location events are subscribed and before the dev-mode
                // check.
                if (fh.isPackaged)
                {
                    log.Debug("FatalResourceHandler is packaged. Skipping live reload");
                    return;
                }
                var root = fh.path;
                try
                {
                    // The main file is fixed to fatal.template.html under the URL path. The marker
                    // path stays null, so this handler never enters dev mode.
                    var main_path = Path.GetFullPath(root + uri.Path + "fatal.template.html");
                    m_MainPath = main_path;
                    m_Watchers = new(1);
                    var watcher = new BufferedFileSystemWatcher(root, "*.*", true);
                    watcher.Polling = BufferedFileSystemWatcher.PollingMode.DirectoryLastWrites;
                    watcher.All += OnChanged;
                    watcher.StartWatching();
                    m_Watchers.Add(root, watcher);
                }
                catch (Exception e)
                {
                    log.ErrorFormat(e, "Error while creating watcher for {0}", root);
                }
            }

            m_Target.uiSystem.onHostLocationAdded += OnHostLocationAdded;
            m_Target.uiSystem.onHostLocationRemoved += OnHostLocationRemoved;

            m_DevMode = false;
            if (m_DevServerActivePath != null && m_Target.devServerPort != 0)
            {
                m_DevUrl = $"http://localhost:{m_Target.devServerPort}{uri.Path}";
                if (IsDevServerActive())
                {
                    UnityEngine.Debug.Log("Switching to dev UI");
                    m_DevMode = true;
                    m_WebsocketConnected = false;
                }
                else
                {
                    // A stale marker is deleted, so later only a Created event for a new marker
                    // turns dev mode on.
                    TryDeleteDevServerActiveFile();
                }
            }
        }

        /// <summary>
        /// Adds one watcher per path, only when shouldWatch is true. A failing path is logged and
        /// the remaining paths are still processed.
        /// </summary>
        void OnHostLocationAdded(string uri, HashSet<string> paths, bool shouldWatch)
        {
            foreach (var root in paths)
            {
                try
                {
                    if (shouldWatch)
                    {
                        var watcher = new BufferedFileSystemWatcher(root, "*.*", true);
                        watcher.Polling = BufferedFileSystemWatcher.PollingMode.DirectoryLastWrites;
                        watcher.All += OnChanged;
                        watcher.StartWatching();
                        // When TryAdd fails, the root is watched already and the new watcher is
                        // dropped.
                        if (!m_Watchers.TryAdd(root, watcher))
                        {
                            watcher.Dispose();
                            log.WarnFormat("Watcher is trying to register an existing path again: {0}", root);
                        }
                    }
                }
                catch (Exception e)
                {
                    log.ErrorFormat(e, "Error while creating watcher for {0}", root);
                }
            }
        }

        void OnHostLocationRemoved(string uri, string path)
        {
            try
            {
                // Lookup is by exact path string, matching the key used in Create or
                // OnHostLocationAdded.
                if (m_Watchers.TryGetValue(path, out var watcher))
                {
                    watcher.Dispose();
                    m_Watchers.Remove(path);
                }
                else
                {
                    log.WarnFormat("Watcher is trying to remove a path not being watched: {0}", path);
                }
            }
            catch (Exception e)
            {
                log.ErrorFormat(e, "Error while removing watcher for {0}", path);
            }
        }

        void OnReadyForBindings()
        {
            // These view events keep m_WebsocketConnected current while in dev mode.
            m_Target.View.RegisterForEvent("webpackOk", OnWebpackOk);
            m_Target.View.RegisterForEvent("webpackClose", OnWebpackClose);
        }

        /// <summary>
        /// Only updates fields. The actual reload or URL switch happens later in Update.
        /// </summary>
        void OnChanged(System.Object sender, FileSystemEventArgs e)
        {
            var path = e.FullPath;
            // Creating the marker turns dev mode on. The socket counts as disconnected until
            // webpackOk arrives.
            if (e.ChangeType == WatcherChangeTypes.Created && path == m_DevServerActivePath)
            {
                if (!m_DevMode)
                {
                    UnityEngine.Debug.Log("Switching to dev UI");
                }
                m_DevMode = true;
                m_WebsocketConnected = false;
                return;
            }
            else if ((path == m_DevServerActivePath) || m_DevMode)
            {
                return;
            }
            log.DebugFormat("Live reload change detected: {0}", path);
            var extension = Path.GetExtension(path);
            // Each change resets the delay, so a burst waits until it goes quiet. Example: a .js
            // change sets Page with 1s. A .png change then sets Media with 0.5s, and a later .css
            // change keeps Media and resets the delay to 0.5s.
            if (m_Reloading != ReloadType.Media && IsPageFileExtension(extension))
            {
                m_Reloading = ReloadType.Page;
                m_Delay = kPageReloadDelay;
            }
            else
            {
                m_Reloading = ReloadType.Media;
                m_Delay = kMediaReloadDelay;
            }
        }

        bool IsPageFileExtension(string extension)
        {
            // The comparison is case-sensitive, so ".JS" is treated as a media change.
            return extension == ".js" || extension == ".css" || extension == ".html";
        }

        void OnWebpackOk()
        {
            if (m_DevMode)
            {
                m_WebsocketConnected = true;
            }
        }

        void OnWebpackClose()
        {
            if (m_DevMode)
            {
                // Schedules a Page wait of kWebsocketConnectDelay. In dev mode Update uses it as a
                // reconnect deadline, not as a page reload.
                m_WebsocketConnected = false;
                m_Reloading = ReloadType.Page;
                m_Delay = kWebsocketConnectDelay;
            }
        }

        /// <summary>
        /// The marker file alone is not enough. An established TCP connection on the local
        /// devServerPort must also exist, so a marker left behind after a crash is not trusted.
        /// </summary>
        bool IsDevServerActive()
        {
            // With no marker path or no marker file it returns false without querying TCP
            // connections.
            if ((m_DevServerActivePath == null) || (!File.Exists(m_DevServerActivePath)))
            {
                return false;
            }
            IPGlobalProperties ipGlobalProperties = IPGlobalProperties.GetIPGlobalProperties();
            TcpConnectionInformation[] tcpConnections = ipGlobalProperties.GetActiveTcpConnections();
            // Any established connection whose local port equals devServerPort counts, whichever
            // process owns it.
            return tcpConnections.Any((TcpConnectionInformation info) => info.State == TcpState.Established && info.LocalEndPoint.Port == m_Target.devServerPort);
        }

        void TryDeleteDevServerActiveFile()
        {
            if ((m_DevServerActivePath != null) && File.Exists(m_DevServerActivePath))
            {
                // Deletes the marker file only when it is present.
                File.Delete(m_DevServerActivePath);
            }
        }

        /// <summary>
        /// Expected to run every frame, since delays drop by Time.unscaledDeltaTime. The three
        /// branches are exclusive, and a pending Media reload takes precedence over dev mode.
        /// </summary>
        public void Update()
        {
            if (m_Reloading == ReloadType.Media)
            {
                // While media is pending, the view is pointed at liveReloadUrl. Once the delay
                // expires and the main file exists, only unused cached images are cleared; the
                // page is not reloaded.
                UpdateURL(m_Target.liveReloadUrl);
                m_Delay -= Time.unscaledDeltaTime;
                if (m_Delay < 0f && File.Exists(m_MainPath))
                {
                    log.InfoFormat("Reloading media {0}", m_Target.id);
                    m_Target.uiSystem.ClearCachedUnusedImages();
                    m_Reloading = ReloadType.None;
                }
            }
            else if (m_DevMode)
            {
                // In dev mode the view shows the dev server URL, and a pending Page is the
                // reconnect deadline.
                UpdateURL(m_DevUrl);
                if (m_Reloading == ReloadType.Page)
                {
                    m_Delay -= Time.unscaledDeltaTime;
                    if (m_Delay < 0f)
                    {
                        m_Reloading = ReloadType.None;
                        // Falls back to production if, once the deadline passes, the server check
                        // fails or webpackOk has not arrived again.
                        if (!IsDevServerActive() || !m_WebsocketConnected)
                        {
                            UnityEngine.Debug.Log("Switching to prod UI");
                            m_DevMode = false;
                            TryDeleteDevServerActiveFile();
                        }
                    }
                }
            }
            else
            {
                // Production mode shows the view's own URL and does a full View.Reload once the
                // delay has passed.
                UpdateURL(m_Target.url);
                if (m_Reloading == ReloadType.Page)
                {
                    m_Delay -= Time.unscaledDeltaTime;
                    // While the main file is missing, the delay keeps going negative and the
                    // reload fires on the first frame the file exists again.
                    if (m_Delay < 0f && File.Exists(m_MainPath))
                    {
                        log.InfoFormat("Reloading page {0}", m_Target.id);
                        m_Target.View.Reload();
                        m_Reloading = ReloadType.None;
                    }
                }
            }
        }

        private void UpdateURL(string url)
        {
            // LoadURL is called only when the URL changes, so calling this every frame costs a
            // string compare.
            if (m_CurrentUrl != url)
            {
                m_Target.View.LoadURL(url);
                m_CurrentUrl = url;
            }
        }

        public void StartWatch(string url)
        {
            log.DebugFormat("UILiveReload startwatch requested for view {0}", m_Target.id);
            // Compares against the view's liveReloadUrl, not m_CurrentUrl. If they are equal, the
            // existing watchers are kept.
            if (url != m_Target.liveReloadUrl)
            {
                Dispose();
                Create(url);
            }
        }

        /// <summary>
        /// Can run more than once. The bindings flag stops a second unsubscribe, and the watchers
        /// are disposed and set to null. Dev-mode and reload fields keep their values.
        /// </summary>
        public void Dispose()
        {
            m_Target.uiSystem.onHostLocationAdded -= OnHostLocationAdded;
            m_Target.uiSystem.onHostLocationRemoved -= OnHostLocationRemoved;

            if (m_BindingsRegistered)
            {
                m_BindingsRegistered = false;
                m_Target.Listener.ReadyForBindings -= OnReadyForBindings;
            }

            if (m_Watchers != null)
            {
                foreach (var watcher in m_Watchers)
                {
                    watcher.Value.Dispose();
                }
                m_Watchers = null;
            }
            log.DebugFormat("UILiveReload diposed for view {0}", m_Target.id);
        }
    }
}
