// Stand-in for the maker's IO library (Colossal.IO.FileSystem.BufferedFileSystemWatcher): a System.IO.FileSystemWatcher whose
// events are queued and raised in order on one worker thread, optionally backed by polling directory write times.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;

namespace Colossal.IO.FileSystem
{
    public class BufferedFileSystemWatcher : IDisposable
    {
        public enum PollingMode
        {
            /// <summary>Only the system's change notifications.</summary>
            None,
            /// <summary>Also checks every directory's last write time each second, to catch files created or deleted unnoticed.</summary>
            DirectoryLastWrites,
        }

        private static readonly TimeSpan kPollingInterval = TimeSpan.FromSeconds(1);

        private readonly string m_Path;
        private readonly string m_Filter;
        private readonly bool m_IncludeSubdirectories;
        private readonly object m_Lock = new object();
        private readonly BlockingCollection<FileSystemEventArgs> m_Queue = new BlockingCollection<FileSystemEventArgs>();
        private readonly Dictionary<string, DateTime> m_DirectoryWrites = new Dictionary<string, DateTime>(StringComparer.Ordinal);
        private readonly Dictionary<string, HashSet<string>> m_DirectoryFiles = new Dictionary<string, HashSet<string>>(StringComparer.Ordinal);
        private FileSystemWatcher m_Watcher;
        private Thread m_Worker;
        private Timer m_Timer;
        private bool m_Disposed;

        public BufferedFileSystemWatcher(string path, string filter, bool includeSubdirectories)
        {
            m_Path = Path.GetFullPath(path);
            m_Filter = string.IsNullOrEmpty(filter) ? "*" : filter;
            m_IncludeSubdirectories = includeSubdirectories;
        }

        public PollingMode Polling { get; set; }

        /// <summary>Every change (created, changed, deleted, renamed), raised on the watcher's worker thread.</summary>
        public event FileSystemEventHandler All;

        public void StartWatching()
        {
            lock (m_Lock)
            {
                if (m_Disposed)
                {
                    throw new ObjectDisposedException(nameof(BufferedFileSystemWatcher));
                }
                if (m_Watcher != null)
                {
                    return;
                }
                m_Worker = new Thread(RaiseEvents) { IsBackground = true, Name = "BufferedFileSystemWatcher " + m_Path };
                m_Worker.Start();

                if (Polling == PollingMode.DirectoryLastWrites)
                {
                    Snapshot();
                    m_Timer = new Timer(_ => Poll(), null, kPollingInterval, kPollingInterval);
                }

                m_Watcher = new FileSystemWatcher(m_Path, m_Filter)
                {
                    IncludeSubdirectories = m_IncludeSubdirectories,
                    NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName | NotifyFilters.LastWrite | NotifyFilters.Size,
                    InternalBufferSize = 64 * 1024,
                };
                m_Watcher.Created += OnEvent;
                m_Watcher.Changed += OnEvent;
                m_Watcher.Deleted += OnEvent;
                m_Watcher.Renamed += OnEvent;
                m_Watcher.EnableRaisingEvents = true;
            }
        }

        private void OnEvent(object sender, FileSystemEventArgs e)
        {
            lock (m_Lock)
            {
                if (m_Disposed)
                {
                    return;
                }
                if (m_Timer != null)
                {
                    // Keep the polling snapshot in step, so polling does not report this change again.
                    if (e is RenamedEventArgs renamed)
                    {
                        Forget(renamed.OldFullPath);
                    }
                    if (e.ChangeType == WatcherChangeTypes.Deleted)
                    {
                        Forget(e.FullPath);
                    }
                    else if (File.Exists(e.FullPath))
                    {
                        Remember(e.FullPath);
                    }
                }
                m_Queue.Add(e);
            }
        }

        private void RaiseEvents()
        {
            foreach (FileSystemEventArgs e in m_Queue.GetConsumingEnumerable())
            {
                try
                {
                    All?.Invoke(this, e);
                }
                catch (Exception)
                {
                    // A failing handler must not stop the watcher.
                }
            }
        }

        private IEnumerable<string> Directories()
        {
            yield return m_Path;
            if (m_IncludeSubdirectories)
            {
                foreach (string directory in Directory.EnumerateDirectories(m_Path, "*", SearchOption.AllDirectories))
                {
                    yield return directory;
                }
            }
        }

        private void Snapshot()
        {
            m_DirectoryWrites.Clear();
            m_DirectoryFiles.Clear();
            foreach (string directory in Directories())
            {
                m_DirectoryWrites[directory] = Directory.GetLastWriteTimeUtc(directory);
                m_DirectoryFiles[directory] = new HashSet<string>(Directory.EnumerateFiles(directory, m_Filter), StringComparer.Ordinal);
            }
        }

        private void Remember(string path)
        {
            string directory = Path.GetDirectoryName(path);
            if (m_DirectoryFiles.TryGetValue(directory, out HashSet<string> files))
            {
                files.Add(path);
            }
        }

        private void Forget(string path)
        {
            string directory = Path.GetDirectoryName(path);
            if (m_DirectoryFiles.TryGetValue(directory, out HashSet<string> files))
            {
                files.Remove(path);
            }
        }

        private void Poll()
        {
            lock (m_Lock)
            {
                if (m_Disposed)
                {
                    return;
                }
                try
                {
                    List<string> current = Directories().ToList();
                    foreach (string directory in current)
                    {
                        DateTime written = Directory.GetLastWriteTimeUtc(directory);
                        if (m_DirectoryWrites.TryGetValue(directory, out DateTime known) && known == written)
                        {
                            continue;
                        }
                        m_DirectoryWrites[directory] = written;
                        HashSet<string> files = new HashSet<string>(Directory.EnumerateFiles(directory, m_Filter), StringComparer.Ordinal);
                        m_DirectoryFiles.TryGetValue(directory, out HashSet<string> before);
                        foreach (string file in files.Where(f => before == null || !before.Contains(f)))
                        {
                            m_Queue.Add(new FileSystemEventArgs(WatcherChangeTypes.Created, directory, Path.GetFileName(file)));
                        }
                        foreach (string file in before?.Where(f => !files.Contains(f)) ?? Enumerable.Empty<string>())
                        {
                            m_Queue.Add(new FileSystemEventArgs(WatcherChangeTypes.Deleted, directory, Path.GetFileName(file)));
                        }
                        m_DirectoryFiles[directory] = files;
                    }
                    foreach (string gone in m_DirectoryWrites.Keys.Except(current).ToList())
                    {
                        m_DirectoryWrites.Remove(gone);
                        m_DirectoryFiles.Remove(gone);
                    }
                }
                catch (IOException)
                {
                    // A directory vanished while it was read: the next poll sees the new state.
                }
                catch (UnauthorizedAccessException)
                {
                }
            }
        }

        public void Dispose()
        {
            lock (m_Lock)
            {
                if (m_Disposed)
                {
                    return;
                }
                m_Disposed = true;
                m_Timer?.Dispose();
                if (m_Watcher != null)
                {
                    m_Watcher.EnableRaisingEvents = false;
                    m_Watcher.Dispose();
                }
                m_Queue.CompleteAdding();
            }
            if (m_Worker != null && m_Worker != Thread.CurrentThread)
            {
                m_Worker.Join(TimeSpan.FromSeconds(5));
            }
        }
    }
}
