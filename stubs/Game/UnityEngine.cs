// Stand-in for the Unity engine: the few types that the plugins and the example use. Objects live
// in a plain list, a destroyed object compares equal to null, and message methods such as Awake,
// Update and OnDestroy are called by name, as the engine does. Nothing is rendered.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        private bool m_destroyed;

        public static bool operator ==(Object a, Object b)
        {
            bool aGone = ReferenceEquals(a, null) || a.m_destroyed;
            bool bGone = ReferenceEquals(b, null) || b.m_destroyed;
            return (aGone || bGone) ? (aGone && bGone) : ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b)
        {
            return !(a == b);
        }

        /// <summary>
        /// Equals compares references only in this stub, unlike Unity, where Equals also treats a
        /// destroyed object as equal to null.
        /// </summary>
        public override bool Equals(object other)
        {
            return ReferenceEquals(this, other);
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }

        /// <summary>
        /// Destruction happens at once in this stub, unlike Unity, which defers it to the end of
        /// the frame.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if (obj == null)
            {
                return;
            }
            GameObject gameObject = obj as GameObject;
            if (gameObject != null)
            {
                foreach (Component component in gameObject.Components.ToArray())
                {
                    Destroy(component);
                }
                GameObject.Live.Remove(gameObject);
            }
            else
            {
                Component component = (Component)obj;
                SendMessageTo(component, "OnDestroy");
                component.gameObject.Components.Remove(component);
            }
            obj.m_destroyed = true;
        }

        public static T[] FindObjectsOfType<T>() where T : Component
        {
            List<T> found = new List<T>();
            foreach (GameObject gameObject in GameObject.Live)
            {
                T component = gameObject.activeInHierarchy ? gameObject.GetComponent<T>() : null;
                if (component != null)
                {
                    found.Add(component);
                }
            }
            return found.ToArray();
        }

        internal static void SendMessageTo(Component target, string methodName)
        {
            for (Type type = target.GetType(); type != null; type = type.BaseType)
            {
                MethodInfo method = type.GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic
                    | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (method != null)
                {
                    method.Invoke(target, null);
                    return;
                }
            }
        }
    }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> Live = new List<GameObject>();
        internal readonly List<Component> Components = new List<Component>();
        private bool m_active = true;

        public string name;
        public readonly Transform transform;

        public GameObject(string name)
        {
            this.name = name;
            Live.Add(this);
            transform = AddComponent<Transform>();
        }

        public bool activeInHierarchy
        {
            get { return m_active; }
        }

        public void SetActive(bool value)
        {
            // Only the flag changes in this stub; Unity also calls OnEnable or OnDisable, and its
            // activeInHierarchy depends on parents too.
            m_active = value;
        }

        public T AddComponent<T>() where T : Component
        {
            return (T)AddComponent(typeof(T));
        }

        public Component AddComponent(Type componentType)
        {
            Component component = (Component)Activator.CreateInstance(componentType, true);
            component.gameObject = this;
            Components.Add(component);
            // Awake runs here even on an inactive GameObject, unlike Unity, which waits until the
            // object is activated.
            SendMessageTo(component, "Awake");
            return component;
        }

        public T GetComponent<T>() where T : Component
        {
            foreach (Component component in Components)
            {
                T match = component as T;
                if (match != null)
                {
                    return match;
                }
            }
            return null;
        }

        public void SendMessage(string methodName)
        {
            foreach (Component component in Components.ToArray())
            {
                SendMessageTo(component, methodName);
            }
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }

        public Transform transform
        {
            get { return gameObject.transform; }
        }

        public T GetComponent<T>() where T : Component
        {
            return gameObject.GetComponent<T>();
        }
    }

    public class MonoBehaviour : Component
    {
    }

    public class Transform : Component
    {
        public Vector3 position;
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
            float dx = a.x - b.x;
            float dy = a.y - b.y;
            float dz = a.z - b.z;
            return (float)Math.Sqrt(dx * dx + dy * dy + dz * dz);
        }
    }
}
