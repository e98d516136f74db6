// Stand-in for the Unity engine (namespace UnityEngine): only the members the plug-in and the
// example call. Objects live in one list until destroyed, a GameObject holds its components and
// its Transform its children, and a Rigidbody keeps the forces added to it for the host's step.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        static readonly List<Object> live = new List<Object>();

        public Object()
        {
            live.Add(this);
        }

        public static T[] FindObjectsOfType<T>() where T : Object
        {
            return live.OfType<T>().ToArray();
        }

        /// <summary>
        /// Destroys a GameObject with its components and children; each MonoBehaviour gets
        /// OnDestroy, as the engine sends it.
        /// </summary>
        public static void Destroy(Object obj)
        {
            GameObject go = obj as GameObject;
            if (go != null)
            {
                go.SendMessage("OnDestroy");
                foreach (Component c in go.components)
                    live.Remove(c);
                foreach (Transform child in go.transform.children.ToList())
                    Destroy(child.gameObject);
            }
            live.Remove(obj);
        }
    }

    public class GameObject : Object
    {
        public string name;
        internal readonly List<Component> components = new List<Component>();
        public readonly Transform transform;

        public GameObject(string name)
        {
            this.name = name;
            transform = AddComponent<Transform>();
        }

        public T AddComponent<T>() where T : Component
        {
            return (T)AddComponent(typeof(T));
        }

        public Component AddComponent(Type type)
        {
            Component c = (Component)Activator.CreateInstance(type, true);
            c.gameObject = this;
            components.Add(c);
            return c;
        }

        /// <summary>
        /// Calls the method of that name, without arguments, on every MonoBehaviour of this object
        /// that has one.
        /// </summary>
        public void SendMessage(string methodName)
        {
            foreach (MonoBehaviour b in components.OfType<MonoBehaviour>().ToList())
            {
                for (Type t = b.GetType(); t != null; t = t.BaseType)
                {
                    MethodInfo m = t.GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                    if (m != null)
                    {
                        m.Invoke(b, BindingFlags.DoNotWrapExceptions, null, null, null);
                        break;
                    }
                }
            }
        }

        public void GetComponentsInChildren<T>(List<T> results)
        {
            results.Clear();
            AddComponentsInChildren(results);
        }

        void AddComponentsInChildren<T>(List<T> results)
        {
            results.AddRange(components.OfType<T>());
            foreach (Transform child in transform.children)
                child.gameObject.AddComponentsInChildren(results);
        }
    }

    public class Component : Object
    {
        public GameObject gameObject;

        public Transform transform
        {
            get { return gameObject.transform; }
        }

        public void GetComponentsInChildren<T>(List<T> results)
        {
            gameObject.GetComponentsInChildren(results);
        }
    }

    public class MonoBehaviour : Component
    {
    }

    public class Transform : Component
    {
        internal readonly List<Transform> children = new List<Transform>();
        Transform parent;
        public Vector3 localScale = new Vector3(1, 1, 1);
        public Vector3 up = Vector3.up;
        public bool hasChanged;

        public void SetParent(Transform newParent)
        {
            if (parent != null)
                parent.children.Remove(this);
            parent = newParent;
            if (parent != null)
                parent.children.Add(this);
        }

        public Transform GetChild(int index)
        {
            return children[index];
        }
    }

    public class Mesh : Object
    {
        Vector3[] verts = new Vector3[0];

        /// <summary>
        /// Hands out and takes copies, as the engine does.
        /// </summary>
        public Vector3[] vertices
        {
            get { return (Vector3[])verts.Clone(); }
            set { verts = (Vector3[])value.Clone(); }
        }
    }

    public class MeshFilter : Component
    {
        public Mesh mesh = new Mesh();
    }

    public enum ForceMode
    {
        Force
    }

    public class Rigidbody : Component
    {
        public Vector3 worldCenterOfMass;
        /// <summary>
        /// The forces added since the host's last physics step, summed.
        /// </summary>
        public Vector3 addedForce;

        public void AddForceAtPosition(Vector3 force, Vector3 position, ForceMode mode)
        {
            addedForce = addedForce + force;
        }
    }

    public struct Vector3
    {
        public float x;
        public float y;
        public float z;

        public static readonly Vector3 up = new Vector3(0, 1, 0);

        public Vector3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public static Vector3 operator +(Vector3 a, Vector3 b)
        {
            return new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        }
    }

    public static class Debug
    {
        /// <summary>
        /// The game log is the standard error stream.
        /// </summary>
        public static void Log(object message)
        {
            Console.Error.WriteLine(message);
        }
    }

    public static class Time
    {
        public static float fixedDeltaTime = 0.02f;
        public static float deltaTime = 0.02f;
    }

    public static class Mathf
    {
        public static float Clamp(float value, float min, float max)
        {
            return value < min ? min : value > max ? max : value;
        }
    }
}
