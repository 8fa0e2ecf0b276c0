// Stand-in for the Unity engine (UnityEngine.GameObject): a scene object holding its components, always with a Transform first.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Components sit in one list in the order they were added, with the constructor adding the
    /// Transform first, so transform and OnDestroyObject read index 0 and GetComponent returns the
    /// earliest match.
    /// </summary>
    public sealed class GameObject : Object
    {
        private readonly List<Component> m_Components = new List<Component>();

        public GameObject(string name)
        {
            this.name = name;
            AddComponent(typeof(Transform));
        }

        public Transform transform => (Transform)m_Components[0];

        public int layer { get; set; }

        public string tag { get; set; } = "Untagged";

        // Nothing deactivates a game object here.
        public bool activeInHierarchy => true;

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type componentType)
        {
            ThrowIfDestroyed();
            if (componentType == typeof(Transform) && m_Components.Count > 0)
            {
                return null;
            }
            var component = (Component)Activator.CreateInstance(componentType, true);
            component.Attach(this);
            m_Components.Add(component);
            component.OnAdded();
            return component;
        }

        public T GetComponent<T>()
        {
            foreach (var component in m_Components)
            {
                if (component is T match)
                {
                    return match;
                }
            }
            return default;
        }

        public T[] GetComponents<T>()
        {
            var result = new List<T>();
            foreach (var component in m_Components)
            {
                if (component is T match)
                {
                    result.Add(match);
                }
            }
            return result.ToArray();
        }

        // Depth first, this object before its children, as Unity orders them.
        public T[] GetComponentsInChildren<T>()
        {
            var result = new List<T>();
            CollectInChildren(this, result);
            return result.ToArray();
        }

        private static void CollectInChildren<T>(GameObject go, List<T> result)
        {
            result.AddRange(go.GetComponents<T>());
            Transform t = go.transform;
            for (int i = 0; i < t.childCount; i++)
            {
                CollectInChildren(t.GetChild(i).gameObject, result);
            }
        }

        internal void RemoveComponent(Component component)
        {
            m_Components.Remove(component);
        }

        // Destroying a game object destroys its children and components, last added first.
        internal override void OnDestroyObject()
        {
            Transform t = (Transform)m_Components[0];
            for (int i = t.childCount - 1; i >= 0; i--)
            {
                DestroyImmediate(t.GetChild(i).gameObject);
            }
            for (int i = m_Components.Count - 1; i >= 0; i--)
            {
                DestroyImmediate(m_Components[i]);
            }
            t.SetParent(null, false);
        }
    }
}
