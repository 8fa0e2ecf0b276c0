// Stand-in for the Unity engine (UnityEngine.Object): the base of engine objects, with Unity's null semantics (a destroyed object compares equal to null).
using System;

namespace UnityEngine
{
    public class Object
    {
        private static int s_NextInstanceId = 1;

        private readonly int m_InstanceId;
        private string m_Name = string.Empty;
        private bool m_Destroyed;

        public Object()
        {
            m_InstanceId = System.Threading.Interlocked.Increment(ref s_NextInstanceId);
        }

        public virtual string name
        {
            get
            {
                ThrowIfDestroyed();
                return m_Name;
            }
            set
            {
                ThrowIfDestroyed();
                m_Name = value ?? string.Empty;
            }
        }

        public HideFlags hideFlags { get; set; }

        public int GetInstanceID() => m_InstanceId;

        internal bool isDestroyed => m_Destroyed;

        public static void Destroy(Object obj)
        {
            Destroy(obj, 0F);
        }

        // The stand-in has no frame loop of its own to defer to, so objects are destroyed at once.
        public static void Destroy(Object obj, float t)
        {
            // The delay t is ignored as well; Unity destroys the object after the current Update
            // loop, or t seconds later when a time is given.
            DestroyImmediate(obj);
        }

        public static void DestroyImmediate(Object obj)
        {
            DestroyImmediate(obj, false);
        }

        /// <summary>
        /// allowDestroyingAssets is ignored here, while Unity refuses to destroy an asset unless it
        /// is true.
        /// </summary>
        public static void DestroyImmediate(Object obj, bool allowDestroyingAssets)
        {
            if (ReferenceEquals(obj, null) || obj.m_Destroyed)
            {
                return;
            }
            obj.m_Destroyed = true;
            obj.OnDestroyObject();
        }

        // Releases what the object holds; called once when it is destroyed.
        internal virtual void OnDestroyObject()
        {
        }

        internal void ThrowIfDestroyed()
        {
            if (m_Destroyed)
            {
                throw new MissingReferenceException($"The object of type '{GetType().Name}' has been destroyed but you are still trying to access it.");
            }
        }

        private static bool IsNull(Object o) => ReferenceEquals(o, null) || o.m_Destroyed;

        public static bool operator ==(Object x, Object y)
        {
            bool xNull = IsNull(x);
            bool yNull = IsNull(y);
            if (xNull || yNull)
            {
                return xNull && yNull;
            }
            return ReferenceEquals(x, y);
        }

        public static bool operator !=(Object x, Object y) => !(x == y);

        public static implicit operator bool(Object exists) => !IsNull(exists);

        public override bool Equals(object other)
        {
            if (other == null)
            {
                return IsNull(this);
            }
            return other is Object o && this == o;
        }

        public override int GetHashCode() => m_InstanceId;

        public override string ToString() => m_Destroyed ? "null" : $"{m_Name} ({GetType().FullName})";
    }

    public class MissingReferenceException : Exception
    {
        public MissingReferenceException(string message)
            : base(message)
        {
        }
    }
}
