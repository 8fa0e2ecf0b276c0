/*
 * Destroys a Unity object only when it compares as non-null, so null or already-destroyed objects
 * are skipped.
 */
using UnityEngine;

namespace Colossal.AssetPipeline
{
    public static class UnityUtils
    {
        public static void Destroy(Object obj)
        {
            if (obj != null)
            {
                Object.Destroy(obj);
            }
        }
    }
}
