using System.Collections.Generic;
using UnityEngine;

namespace Colossal.UI
{
    /// <summary>
    /// Keeps spawned objects grouped in the scene hierarchy: each section is a root object named
    /// after it, and Create puts new objects under their section in creation order. A section
    /// destroyed with its scene is made again on the next Create.
    /// </summary>
    public class OrderedGameObjectSpawner
    {
        private static readonly Dictionary<string, OrderedGameObjectSpawner> s_Spawners = new Dictionary<string, OrderedGameObjectSpawner>();

        private readonly string m_Section;
        private GameObject m_Root;

        private OrderedGameObjectSpawner(string section)
        {
            m_Section = section;
        }

        public static OrderedGameObjectSpawner Get(string section)
        {
            if (!s_Spawners.TryGetValue(section, out var spawner))
            {
                spawner = new OrderedGameObjectSpawner(section);
                s_Spawners.Add(section, spawner);
            }

            return spawner;
        }

        public GameObject Create(string name)
        {
            if (m_Root == null)
            {
                m_Root = new GameObject(m_Section);
            }

            var gameObject = new GameObject(name);
            gameObject.transform.SetParent(m_Root.transform, false);
            return gameObject;
        }
    }
}
