// Stand-in for the Unity engine: objects, components, transforms and one scene, with the calls
// of Unity's player loop (Awake, Start, OnDestroy) made by reflection as the engine makes them.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        public virtual string name { get; set; }

        /// <summary>
        /// Unity overloads == so a destroyed object equals null. This stub has no such overload, so
        /// a destroyed object still compares unequal to null.
        /// </summary>
        internal bool destroyed;

        /// <summary>Clones a GameObject with its components into the active scene.</summary>
        public static GameObject Instantiate(GameObject original)
        {
            var clone = new GameObject(original.name + "(Clone)");
            clone.transform.position = original.transform.position;
            foreach (var component in original.components.Where(c => !(c is Transform)))
            {
                // This is a shallow copy, so reference fields such as an item's data stay shared
                // with the original; Unity copies serialized fields. Only the original's own
                // components are cloned, not its children, whereas Unity clones the whole
                // hierarchy.
                var copy = (Component)component.MemberwiseClone();
                copy.gameObject = clone;
                clone.Attach(copy);
            }
            return clone;
        }

        public static void Destroy(GameObject obj)
        {
            if (obj.destroyed) return;
            obj.destroyed = true;
            // OnDestroy runs at once, inside Destroy, whereas Unity defers the destruction and
            // OnDestroy to the end of the frame. Here the object leaves its scene and parent at
            // the next RunFrame.
            foreach (var component in obj.components.ToArray()) StandIn.Call(component, "OnDestroy");
            foreach (var child in obj.transform.children.ToArray()) Destroy(child.gameObject);
        }

        /// <summary>Moves the object into the scene that is never unloaded.</summary>
        public static void DontDestroyOnLoad(Object target)
        {
            // Moves any object, even a child, unlike Unity, which only keeps root objects and
            // warns about others.
            var obj = target is Component component ? component.gameObject : (GameObject)target;
            obj.scene.objects.Remove(obj);
            obj.scene = SceneManagement.SceneManager.dontDestroyOnLoad;
            obj.scene.objects.Add(obj);
        }
    }

    public class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();

        public SceneManagement.Scene scene { get; internal set; }
        public Transform transform { get; }
        public GameObject gameObject => this;

        /// <summary>Creates the object in the active scene.</summary>
        public GameObject(string name) : this(name, SceneManagement.SceneManager.GetActiveScene()) { }

        internal GameObject(string name, SceneManagement.Scene scene)
        {
            this.name = name;
            this.scene = scene;
            scene.objects?.Add(this);
            transform = new Transform { gameObject = this };
            components.Add(transform);
        }

        /// <summary>Adds the component and calls its Awake; gives null on a destroyed object.</summary>
        public T AddComponent<T>() where T : Component, new()
        {
            if (destroyed) return null;
            var component = new T { gameObject = this };
            Attach(component);
            return component;
        }

        internal void Attach(Component component)
        {
            components.Add(component);
            StandIn.Call(component, "Awake");
            if (scene.isLoaded && component is MonoBehaviour) StandIn.pending.Add(component);
        }

        public T GetComponent<T>() where T : Component => components.OfType<T>().FirstOrDefault();

        public Component[] GetComponents(Type type) => components.Where(type.IsInstanceOfType).ToArray();
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;

        public override string name { get => gameObject.name; set => gameObject.name = value; }

        public T GetComponent<T>() where T : Component => gameObject.GetComponent<T>();

        public T[] GetComponentsInChildren<T>() where T : Component =>
            gameObject.components.OfType<T>()
                .Concat(transform.children.SelectMany(child => child.GetComponentsInChildren<T>())).ToArray();
    }

    public class Behaviour : Component { }

    public class MonoBehaviour : Behaviour { }

    public class Transform : Component
    {
        internal readonly List<Transform> children = new List<Transform>();
        private Transform parentTransform;

        public Vector3 position { get; set; }

        public Transform parent
        {
            get => parentTransform;
            set
            {
                parentTransform?.children.Remove(this);
                parentTransform = value;
                value?.children.Add(this);
            }
        }
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject, new() => new T();
    }

    public struct Vector3
    {
        public float x, y, z;

        public Vector3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public override string ToString() => $"({x:F2}, {y:F2}, {z:F2})";
    }

    public struct Color
    {
        public float r, g, b, a;

        public Color(float r, float g, float b, float a)
        {
            this.r = r;
            this.g = g;
            this.b = b;
            this.a = a;
        }

        public static Color blue => new Color(0f, 0f, 1f, 1f);
    }

    public static class Random
    {
        private static readonly System.Random random = new System.Random();

        /// <summary>An int from min up to, not including, max.</summary>
        public static int Range(int min, int max) => random.Next(min, max);

        public static float Range(float min, float max) => min + (float)random.NextDouble() * (max - min);
    }

    /// <summary>
    /// The stand-in's own calls for the host: Unity's player loop, and prefabs, which belong to no scene.
    /// </summary>
    public static class StandIn
    {
        internal static readonly List<Component> pending = new List<Component>();

        public static GameObject Prefab(string name) => new GameObject(name, default(SceneManagement.Scene));

        /// <summary>
        /// One frame: Start once on each component that appeared since the last frame and whose
        /// object still stands, then the destroyed objects leave their scenes and parents.
        /// </summary>
        public static void RunFrame()
        {
            var starting = pending.ToArray();
            pending.Clear();
            foreach (var component in starting.Where(c => !c.gameObject.destroyed)) Call(component, "Start");
            foreach (var scene in new[] { SceneManagement.SceneManager.GetActiveScene(), SceneManagement.SceneManager.dontDestroyOnLoad })
                foreach (var obj in scene.objects.Where(obj => obj.destroyed).ToArray())
                {
                    obj.transform.parent = null;
                    scene.objects.Remove(obj);
                }
        }

        internal static void Call(Component component, string message) =>
            component.GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null)
                ?.Invoke(component, null);
    }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        internal List<GameObject> objects;

        public bool isLoaded => objects != null;

        public GameObject[] GetRootGameObjects() => objects.Where(obj => obj.transform.parent == null).ToArray();
    }

    public static class SceneManager
    {
        private static readonly Scene active = new Scene { objects = new List<GameObject>() };
        internal static readonly Scene dontDestroyOnLoad = new Scene { objects = new List<GameObject>() };

        public static Scene GetActiveScene() => active;
    }
}
