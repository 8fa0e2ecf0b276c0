// Stand-in for the maker's asset database (Colossal.IO.AssetDatabase.AssetDatabase): serves the files of a host's folder as assets
// at assetdb://<hostname>/<relative path>; the global database holds the registered ones and finds assets in all of them.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Colossal.IO.AssetDatabase.Internal;
using Colossal.Json;

namespace Colossal.IO.AssetDatabase
{
    public class AssetDatabase
    {
        public const string kScheme = "assetdb";

        private static readonly AssetDatabase s_Global = new AssetDatabase("global", null);

        private readonly object m_Lock = new object();
        private readonly List<AssetDatabase> m_Databases = new List<AssetDatabase>();
        private readonly ConcurrentDictionary<string, FileAsset> m_Assets = new ConcurrentDictionary<string, FileAsset>(StringComparer.Ordinal);
        private readonly ConcurrentDictionary<Hash128, string> m_PathsById = new ConcurrentDictionary<Hash128, string>();

        /// <summary>Holds the databases the host registers with AddDatabase.</summary>
        public static AssetDatabase global => s_Global;

        /// <summary>A database over the files under rootPath (null for one that only holds others).</summary>
        public AssetDatabase(string hostname, string rootPath)
        {
            this.hostname = hostname.ToLowerInvariant();
            this.rootPath = rootPath == null ? null : Path.GetFullPath(rootPath).TrimEnd('/', '\\');
        }

        public string hostname { get; }

        public string rootPath { get; }

        /// <summary>Registers a database over a folder of the host's; one with the same hostname is replaced.</summary>
        public AssetDatabase AddDatabase(string hostname, string rootPath)
        {
            AssetDatabase database = new AssetDatabase(hostname, rootPath);
            lock (m_Lock)
            {
                m_Databases.RemoveAll(d => d.hostname == database.hostname);
                m_Databases.Add(database);
            }
            return database;
        }

        private List<AssetDatabase> databases
        {
            get
            {
                List<AssetDatabase> result = new List<AssetDatabase>();
                if (rootPath != null)
                {
                    result.Add(this);
                }
                lock (m_Lock)
                {
                    result.AddRange(m_Databases);
                }
                return result;
            }
        }

        public bool TryGetDatabase(Uri uri, out AssetDatabase database)
        {
            database = FindDatabase(uri.Host);
            return database != null;
        }

        private AssetDatabase FindDatabase(string host)
        {
            return databases.FirstOrDefault(d => string.Equals(d.hostname, host, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Reads "&lt;name&gt;.json" from the root of the first database holding one into target, over a copy of
        /// defaults; false (target given the defaults) when no database holds it.
        /// </summary>
        public bool LoadSettings(string name, object target, object defaults)
        {
            if (defaults != null && !ReferenceEquals(defaults, target))
            {
                JSON.Populate(JSON.Load(defaults.ToJSONString()), target);
            }
            foreach (AssetDatabase database in databases)
            {
                string path = Path.Combine(database.rootPath, name + ".json");
                if (File.Exists(path))
                {
                    JSON.Populate(JSON.Load(File.ReadAllText(path)), target);
                    return true;
                }
            }
            return false;
        }

        /// <summary>Every asset of type T in the database(s), by path.</summary>
        public IEnumerable<T> GetAssets<T>() where T : IAssetData
        {
            List<T> result = new List<T>();
            foreach (AssetDatabase database in databases)
            {
                foreach (string file in Directory.EnumerateFiles(database.rootPath, "*", SearchOption.AllDirectories).OrderBy(f => f, StringComparer.Ordinal))
                {
                    if (database.GetByPath(RelativePath(database.rootPath, file)) is T asset)
                    {
                        result.Add(asset);
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// The asset at assetdb://host/path, or by id at assetdb://host/&lt;32 hex digits&gt; (any database for the
        /// global host); the query is ignored. Null when there is none.
        /// </summary>
        public IAssetData GetAsset(Uri uri)
        {
            TryGetAsset(uri, out IAssetData asset);
            return asset;
        }

        public IAssetData GetAsset(string uri)
        {
            return TryParseUri(uri, out Uri parsed) ? GetAsset(parsed) : null;
        }

        public T GetAsset<T>(Hash128 guid) where T : IAssetData
        {
            foreach (AssetDatabase database in databases)
            {
                if (database.GetById(guid) is T asset)
                {
                    return asset;
                }
            }
            return default;
        }

        public bool TryGetAsset(Uri uri, out IAssetData asset)
        {
            asset = null;
            if (uri == null || !uri.IsAbsoluteUri || uri.Scheme != kScheme)
            {
                return false;
            }
            string path = Uri.UnescapeDataString(uri.AbsolutePath).TrimStart('/');
            bool isId = Hash128.TryParse(path, out Hash128 guid);
            IEnumerable<AssetDatabase> candidates = string.Equals(uri.Host, hostname, StringComparison.OrdinalIgnoreCase)
                ? databases
                : new[] { FindDatabase(uri.Host) }.Where(d => d != null);
            foreach (AssetDatabase database in candidates)
            {
                asset = isId ? database.GetById(guid) : database.GetByPath(path);
                if (asset != null)
                {
                    return true;
                }
            }
            return false;
        }

        public bool TryGetAsset<T>(string uri, out T asset) where T : IAssetData
        {
            if (TryParseUri(uri, out Uri parsed) && TryGetAsset(parsed, out IAssetData found) && found is T typed)
            {
                asset = typed;
                return true;
            }
            asset = default;
            return false;
        }

        private static bool TryParseUri(string text, out Uri uri)
        {
            uri = null;
            return text != null && Uri.TryCreate(text, UriKind.Absolute, out uri);
        }

        /// <summary>The asset for a file under this database's root, if the file exists.</summary>
        private FileAsset GetByPath(string relativePath)
        {
            if (rootPath == null || string.IsNullOrEmpty(relativePath))
            {
                return null;
            }
            relativePath = relativePath.Replace('\\', '/');
            string fullPath = Path.GetFullPath(Path.Combine(rootPath, relativePath));
            if (!fullPath.StartsWith(rootPath + Path.DirectorySeparatorChar, StringComparison.Ordinal) || !File.Exists(fullPath))
            {
                return null;
            }
            relativePath = RelativePath(rootPath, fullPath);
            FileAsset asset = m_Assets.GetOrAdd(relativePath, p => AssetFactory.Create(this, p));
            m_PathsById[asset.id.guid] = relativePath;
            return asset;
        }

        private FileAsset GetById(Hash128 guid)
        {
            if (rootPath == null)
            {
                return null;
            }
            if (!m_PathsById.TryGetValue(guid, out string path))
            {
                // Not seen yet: index every file once more.
                foreach (string file in Directory.EnumerateFiles(rootPath, "*", SearchOption.AllDirectories))
                {
                    GetByPath(RelativePath(rootPath, file));
                }
                if (!m_PathsById.TryGetValue(guid, out path))
                {
                    return null;
                }
            }
            return GetByPath(path);
        }

        private static string RelativePath(string root, string fullPath)
        {
            return fullPath.Substring(root.Length + 1).Replace('\\', '/');
        }

        internal static string EscapePath(string relativePath)
        {
            return string.Join("/", relativePath.Split('/').Select(Uri.EscapeDataString));
        }

        public override string ToString() => $"{kScheme}://{hostname} ({rootPath ?? "no folder"})";
    }
}
