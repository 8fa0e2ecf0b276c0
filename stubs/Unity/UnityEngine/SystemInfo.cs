// Stand-in for the Unity engine (UnityEngine.SystemInfo): the device as the stand-in presents it, a null graphics device that accepts every render texture format.
using System;
using System.Security.Cryptography;
using System.Text;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public static class SystemInfo
    {
        private static string s_DeviceUniqueIdentifier;

        public static GraphicsDeviceType graphicsDeviceType => GraphicsDeviceType.Null;

        public static bool SupportsRenderTextureFormat(RenderTextureFormat format) => true;

        // Stable for a machine: a hash of the machine and user names.
        public static string deviceUniqueIdentifier
        {
            get
            {
                if (s_DeviceUniqueIdentifier == null)
                {
                    using (var sha = SHA1.Create())
                    {
                        byte[] hash = sha.ComputeHash(Encoding.UTF8.GetBytes(Environment.MachineName + "/" + Environment.UserName));
                        var sb = new StringBuilder();
                        foreach (byte b in hash)
                        {
                            sb.Append(b.ToString("x2"));
                        }
                        s_DeviceUniqueIdentifier = sb.ToString();
                    }
                }
                return s_DeviceUniqueIdentifier;
            }
        }
    }
}
