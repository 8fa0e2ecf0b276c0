/*
 * Walks one or more folders under a project root, recursively, and groups the supported files it
 * finds by the folder that holds them. Each file becomes an Asset, which is read and hashed as it
 * is built. Each folder with at least one such file becomes an AssetGroup, and the collector keeps
 * a set of those groups. Equality for both assets and groups uses only the path, so the sets drop
 * repeats: a folder reached twice through overlapping relative paths keeps its first group.
 * Callers enumerate the groups, then the assets in each.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Colossal.AssetPipeline.Importers;
using Colossal.IO;

namespace Colossal.AssetPipeline.Collectors
{
    using static PathUtils;

    public readonly struct SourceAssetCollector : IEnumerable<SourceAssetCollector.AssetGroup<SourceAssetCollector.Asset>>
    {
        /// <summary>
        /// Equality and the hash code use only path, so two assets at one path count as the same
        /// even when their hash, name or hashPath differ.
        /// </summary>
        public readonly struct Asset : IEquatable<Asset>
        {
            public readonly string name;
            public readonly string path;
            public readonly string hashPath;
            public readonly Hash64 hash;
            public readonly Hash128 fallbackGuid;

            /// <summary>
            /// Requires an existing file, otherwise it throws IOException. hashPath is the file's
            /// folder relative to rootPath, or the whole folder when rootPath is null.
            /// </summary>
            public Asset(string path, string rootPath)
            {
                if (!LongFile.Exists(path))
                {
                    throw new IOException($"{path} does not exist");
                }

                // The sidecar sits beside the asset, for example Oak.fbx.rid next to Oak.fbx.
                var ridFilePath = $"{path}.rid";

                this.path = path.ToURI();
                fallbackGuid = Hash128.Empty;
                // Assets under the shared fallback folder with a .rid sidecar share one hash path
                // and take their GUID from the sidecar's first line; an empty sidecar or an
                // unparsable line leaves the GUID empty.
                if (path.StartsWith(AssetPipelinePath.kAssetFallbackPath + "/") && LongFile.Exists(ridFilePath))
                {
                    hashPath = $@"?://Fallback";
                    var rid = LongFile.ReadAllLines(ridFilePath).FirstOrDefault();
                    if (Hash128.TryParse(rid, out var guid))
                    {
                        fallbackGuid = guid;
                    }
                }
                else
                {
                    // Substring drops the first rootPath.Length characters of the converted path,
                    // so this.path must begin with a prefix of that length. Example: with rootPath
                    // C:/Proj and a converted path of C:/Proj/Assets/Oak.fbx, the rest is
                    // /Assets/Oak.fbx, and its directory /Assets is kept.
                    hashPath = Path.GetDirectoryName(rootPath != null ? this.path.Substring(rootPath.Length) : this.path);
                }

                name = Path.GetFileName(path);

                // use a faster hash algorithm rather than md5
                hash = new Hash64();
                // The whole file is read into memory before hashing, so memory use grows with the
                // file size.
                var data = LongFile.ReadAllBytes(path);
                hash.Calculate(data);
            }

            /// <summary>
            /// Builds a composite asset from several files and reads no file data. path joins all
            /// the paths with '|', and the hash stays at its default. A path is made relative only
            /// when it exists and rootPath is given; the other paths are kept whole.
            /// </summary>
            public Asset(string name, string rootPath, params string[] paths)
            {
                this.name = Path.GetFileName(name);
                this.path = string.Join("|", paths);
                this.hashPath = string.Join("|", paths.Select(x => LongFile.Exists(x) && rootPath != null ? x.Substring(rootPath.Length) : x));
                hash = new Hash64();
                fallbackGuid = Hash128.Empty;
            }

            public bool Equals(Asset other)
            {
                return path == other.path;
            }

            public override bool Equals(object obj)
            {
                return obj is Asset other && Equals(other);
            }

            public override int GetHashCode()
            {
                return path.GetHashCode();
            }

            public static bool operator ==(Asset left, Asset right)
            {
                return left.Equals(right);
            }

            public static bool operator !=(Asset left, Asset right)
            {
                return !left.Equals(right);
            }

            public override string ToString()
            {
                return $"{name} at {path} ({hash})";
            }
        }

        /// <summary>
        /// The struct holds a reference to its set, so every copy shares one file set, and AddFile
        /// or RemoveFile on any copy shows in all of them. Equality uses rootPath only.
        /// </summary>
        public readonly struct AssetGroup<T> : IEnumerable<T>, IEquatable<AssetGroup<T>> where T : IEquatable<T>
        {
            public readonly string name;
            public readonly string rootPath;
            private readonly HashSet<T> m_Files;

            public int count => m_Files.Count;

            /// <summary>
            /// name comes from the raw rootPath, while the stored rootPath is the converted one.
            /// The files set is stored as given, not copied.
            /// </summary>
            public AssetGroup(string rootPath, HashSet<T> files)
            {
                this.rootPath = rootPath.ToURI();
                name = Path.GetFileName(rootPath);
                m_Files = files;
            }

            public void AddFile(T file)
            {
                m_Files.Add(file);
            }

            public void RemoveFile(T file)
            {
                m_Files.Remove(file);
            }

            public void RemoveFiles(Predicate<T> match)
            {
                m_Files.RemoveWhere(match);
            }

            /// <summary>
            /// This public struct enumerator lets foreach run without boxing; the interface
            /// versions return the same enumerator boxed.
            /// </summary>
            public HashSet<T>.Enumerator GetEnumerator()
            {
                return m_Files.GetEnumerator();
            }

            IEnumerator<T> IEnumerable<T>.GetEnumerator()
            {
                return m_Files.GetEnumerator();
            }

            IEnumerator IEnumerable.GetEnumerator()
            {
                return GetEnumerator();
            }

            public override string ToString()
            {
                return $"{name} at {rootPath} ({m_Files.Count} assets)";
            }

            public override int GetHashCode()
            {
                // A default-constructed group has a null rootPath and hashes to 0.
                return rootPath?.GetHashCode() ?? 0;
            }

            public bool Equals(AssetGroup<T> other)
            {
                return rootPath == other.rootPath;
            }

            public override bool Equals(object obj)
            {
                return obj is AssetGroup<T> other && Equals(other);
            }

            public static bool operator ==(AssetGroup<T> left, AssetGroup<T> right)
            {
                return left.Equals(right);
            }

            public static bool operator !=(AssetGroup<T> left, AssetGroup<T> right)
            {
                return !left.Equals(right);
            }
        }

        private readonly HashSet<AssetGroup<Asset>> m_AssetList;
        public int count => m_AssetList.Count;

        public SourceAssetCollector(string projectRootPath, string relativePath)
        {
            m_AssetList = new HashSet<AssetGroup<Asset>>();
            GetDirectories(projectRootPath + "/" + relativePath, projectRootPath, ref m_AssetList);
        }

        public SourceAssetCollector(string projectRootPath, IEnumerable<string> relativePaths)
        {
            m_AssetList = new HashSet<AssetGroup<Asset>>();
            foreach (var path in relativePaths)
            {
                GetDirectories(projectRootPath + "/" + path, projectRootPath, ref m_AssetList);
            }
        }

        /// <summary>
        /// Keeps only groups with at least one asset whose file name passes predicate. If predicate
        /// is null, or no group passes, every collected group is kept. Example: with groups A
        /// (Oak.fbx) and B (Rock.png) and a predicate accepting names that end in .fbx, only A is
        /// kept.
        /// </summary>
        public SourceAssetCollector(string projectRootPath, IEnumerable<string> relativePaths, Func<string, bool> predicate)
        {
            m_AssetList = new HashSet<AssetGroup<Asset>>();
            foreach (var path in relativePaths)
            {
                GetDirectories(projectRootPath + "/" + path, projectRootPath, ref m_AssetList);
            }

            if (predicate != null)
            {
                // filtered is lazy, so predicate runs again for Count and again for the copy loop.
                var filtered = m_AssetList.Where(a => a.Any(asset => predicate(asset.name)));
                if (filtered.Count() > 0)
                {
                    m_AssetList = new HashSet<AssetGroup<Asset>>();
                    foreach (var g in filtered)
                    {
                        m_AssetList.Add(g);
                    }
                }
            }
        }

        /// <summary>
        /// Works depth-first: subfolders add their groups before the folder's own group. A folder
        /// with no supported files adds no group, but its subfolders still can.
        /// </summary>
        private static void GetDirectories(string path, string projectRootPath, ref HashSet<AssetGroup<Asset>> assetList)
        {
            foreach (var subFolder in Internal_GetDirectories(path))
            {
                GetDirectories(subFolder, projectRootPath, ref assetList);
            }

            var files = new HashSet<Asset>(10);
            foreach (var file in Internal_GetFiles(path))
            {
                files.Add(new Asset(file, projectRootPath));
            }

            if (files.Count == 0)
            {
                return;
            }

            assetList.Add(new AssetGroup<Asset>(path, files));
        }

        private static IEnumerable<string> Internal_GetDirectories(string path)
        {
            try
            {
                // Folders whose names start with '.' are not entered, and a folder that denies
                // access yields nothing instead of failing the scan.
                return LongDirectory.EnumerateDirectories(path, "*").Where(x => !Path.GetFileName(x).StartsWith('.'));
            }
            catch (UnauthorizedAccessException e)
            {
                return Array.Empty<string>();
            }
        }

        private static IEnumerable<string> Internal_GetFiles(string path)
        {
            try
            {
                // Only files whose extension an importer supports become assets, so the Asset
                // constructor never sees any other file.
                return LongDirectory.EnumerateFiles(path, "*").Where(s => ImporterCache.Supports(Path.GetExtension(s)));
            }
            catch (UnauthorizedAccessException e)
            {
                return Array.Empty<string>();
            }
        }

        public HashSet<AssetGroup<Asset>>.Enumerator GetEnumerator()
        {
            return m_AssetList.GetEnumerator();
        }

        IEnumerator<AssetGroup<Asset>> IEnumerable<AssetGroup<Asset>>.GetEnumerator()
        {
            return m_AssetList.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
