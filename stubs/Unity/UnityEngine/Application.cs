// Stand-in for the Unity engine (UnityEngine.Application, RuntimePlatform): the running player's version, platform and folders; the data folder is the program's own folder.
using System;
using System.IO;
using System.Runtime.InteropServices;

namespace UnityEngine
{
    public enum RuntimePlatform
    {
        OSXPlayer = 1,
        WindowsPlayer = 2,
        LinuxPlayer = 13,
        PS5 = 38,
    }

    public static class Application
    {
        private static string s_PersistentDataPath;

        /// <summary>
        /// This is a fixed value here; Unity reports the version of the engine that is actually
        /// running.
        /// </summary>
        public static string unityVersion => "2022.3.7f1";

        public static bool runInBackground { get; set; }

        private static string companyName => "DefaultCompany";

        private static string productName => AppDomain.CurrentDomain.FriendlyName;

        /// <summary>
        /// Only the Windows, macOS and Linux player values come out here, with Linux for any other
        /// OS; Unity also reports editor and other platforms.
        /// </summary>
        public static RuntimePlatform platform
        {
            get
            {
                if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                {
                    return RuntimePlatform.WindowsPlayer;
                }
                if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
                {
                    return RuntimePlatform.OSXPlayer;
                }
                return RuntimePlatform.LinuxPlayer;
            }
        }

        public static string dataPath => AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar).Replace('\\', '/');

        // A per-user folder named like the player's, made on first use.
        public static string persistentDataPath
        {
            get
            {
                if (s_PersistentDataPath == null)
                {
                    string root = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create);
                    if (string.IsNullOrEmpty(root))
                    {
                        root = Path.GetTempPath();
                    }
                    string path = Path.Combine(root, "unity3d", companyName, productName);
                    Directory.CreateDirectory(path);
                    s_PersistentDataPath = path.Replace('\\', '/');
                }
                return s_PersistentDataPath;
            }
        }
    }
}
