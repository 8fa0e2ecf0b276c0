// Stand-in for the Unity engine (UnityEngine.Component): the base of everything attached to a GameObject.
namespace UnityEngine
{
    public class Component : Object
    {
        private GameObject m_GameObject;

        public GameObject gameObject => m_GameObject;

        public Transform transform => m_GameObject.transform;

        public override string name
        {
            get => m_GameObject.name;
            set => m_GameObject.name = value;
        }

        public T GetComponent<T>() => m_GameObject.GetComponent<T>();

        internal void Attach(GameObject gameObject)
        {
            m_GameObject = gameObject;
        }

        // Called once the component is in its game object's list.
        internal virtual void OnAdded()
        {
        }

        internal override void OnDestroyObject()
        {
            m_GameObject?.RemoveComponent(this);
        }
    }
}
