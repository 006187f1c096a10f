// Stand-in for the Unity engine's scripting API: a plain object world with no renderer. Objects,
// components and transforms behave as the plug-ins and the game stand-in expect; Awake runs when a
// component is added to an active object, or when its object is activated.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public enum FindObjectsSortMode
    {
        None,
        InstanceID
    }

    public class Object
    {
        internal bool m_destroyed;

        public virtual string name { get; set; }

        /// <summary>
        /// Components of live, active objects, as a scene search finds them.
        /// </summary>
        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object
        {
            // The sort mode is ignored, and results follow object creation order, then component
            // order; Unity sorts by instance ID when asked.
            return GameObject.s_live.Where(o => o.activeSelf)
                .SelectMany(o => o.m_components.OfType<T>()).ToArray();
        }

        public static void Destroy(Object obj)
        {
            // Destruction is immediate and OnDestroy is never called, whereas Unity defers
            // destroying an object to the end of the current frame.
            obj.m_destroyed = true;
            if (obj is Component component)
            {
                component.gameObject.m_components.Remove(component);
                return;
            }
            var gameObject = (GameObject)obj;
            foreach (Transform child in gameObject.transform.m_children.ToArray())
            {
                Destroy(child.gameObject);
            }
            gameObject.transform.SetParent(null, false);
            foreach (Component part in gameObject.m_components)
            {
                part.m_destroyed = true;
            }
            GameObject.s_live.Remove(gameObject);
        }

        // As in Unity, a destroyed object compares equal to null.
        public static bool operator ==(Object a, Object b)
        {
            return ReferenceEquals(a, b) || (a is null ? b.m_destroyed : b is null && a.m_destroyed);
        }

        public static bool operator !=(Object a, Object b)
        {
            return !(a == b);
        }

        public override bool Equals(object other)
        {
            return ReferenceEquals(this, other);
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }
    }

    public class GameObject : Object
    {
        internal static readonly List<GameObject> s_live = new List<GameObject>();
        internal readonly List<Component> m_components = new List<Component>();
        private readonly List<Component> m_asleep = new List<Component>();

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            s_live.Add(this);
            Type transformType = components.FirstOrDefault(typeof(Transform).IsAssignableFrom)
                ?? typeof(Transform);
            transform = (Transform)AddComponent(transformType);
            foreach (Type type in components.Where(t => t != transformType))
            {
                AddComponent(type);
            }
        }

        public Transform transform { get; }

        public bool activeSelf { get; private set; } = true;

        public T GetComponent<T>()
        {
            return m_components.OfType<T>().FirstOrDefault();
        }

        public T AddComponent<T>() where T : Component
        {
            return (T)AddComponent(typeof(T));
        }

        public Component AddComponent(Type type)
        {
            var component = (Component)Activator.CreateInstance(type, true);
            component.gameObject = this;
            m_components.Add(component);
            if (activeSelf)
            {
                Call(component, "Awake");
            }
            else
            {
                m_asleep.Add(component);
            }
            return component;
        }

        /// <summary>
        /// Children stay active here, while Unity makes a deactivated parent's children inactive in
        /// the hierarchy; OnEnable and OnDisable are never called.
        /// </summary>
        public void SetActive(bool value)
        {
            activeSelf = value;
            while (value && m_asleep.Count > 0)
            {
                Component component = m_asleep[0];
                m_asleep.RemoveAt(0);
                Call(component, "Awake");
            }
        }

        /// <summary>
        /// Calls the named method, public or not, on every component of this object.
        /// </summary>
        public void SendMessage(string methodName)
        {
            // A missing method is silently skipped, while Unity's default options log an error
            // when no component has it.
            foreach (Component component in m_components.ToArray())
            {
                Call(component, methodName);
            }
        }

        private static void Call(Component component, string methodName)
        {
            for (Type type = component.GetType(); type != null; type = type.BaseType)
            {
                MethodInfo method = type.GetMethod(methodName,
                    BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic
                        | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (method != null)
                {
                    method.Invoke(component, BindingFlags.DoNotWrapExceptions, null, null, null);
                    return;
                }
            }
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }

        public Transform transform => gameObject.transform;

        public override string name
        {
            get => gameObject.name;
            set => gameObject.name = value;
        }

        public T GetComponent<T>()
        {
            return gameObject.GetComponent<T>();
        }
    }

    public class MonoBehaviour : Component
    {
    }

    public class Transform : Component
    {
        internal readonly List<Transform> m_children = new List<Transform>();

        /// <summary>
        /// World position; a child does not move with its parent here.
        /// </summary>
        public Vector3 position { get; set; }

        public Transform parent { get; private set; }

        public int childCount => m_children.Count;

        public Transform GetChild(int index)
        {
            return m_children[index];
        }

        public void SetParent(Transform parent, bool worldPositionStays)
        {
            this.parent?.m_children.Remove(this);
            // worldPositionStays is ignored and the world position always stays, unlike Unity,
            // which keeps the local position when it is false.
            this.parent = parent;
            parent?.m_children.Add(this);
        }

        public void SetAsLastSibling()
        {
            parent?.m_children.Remove(this);
            parent?.m_children.Add(this);
        }
    }

    public class RectTransform : Transform
    {
    }

    public struct Vector3
    {
        public float x;
        public float y;
        public float z;

        public Vector3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public static float Distance(Vector3 a, Vector3 b)
        {
            return (float)Math.Sqrt((a.x - b.x) * (a.x - b.x) + (a.y - b.y) * (a.y - b.y)
                + (a.z - b.z) * (a.z - b.z));
        }

        public override string ToString()
        {
            return ToString("F2");
        }

        public string ToString(string format)
        {
            return "(" + string.Join(", ", new[] { x, y, z }.Select(
                axis => axis.ToString(format, CultureInfo.InvariantCulture))) + ")";
        }
    }

    public static class Random
    {
        private static System.Random s_random = new System.Random();

        /// <summary>
        /// Drawn from [0, 1), so 1 never comes up, while Unity's value can be 1.
        /// </summary>
        public static float value => (float)s_random.NextDouble();

        public static void InitState(int seed)
        {
            s_random = new System.Random(seed);
        }
    }
}

namespace UnityEngine.UI
{
    public class Text : MonoBehaviour
    {
        public string text { get; set; }
    }
}
