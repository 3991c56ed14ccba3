// Stand-in for the Unity engine's object model: Object (destroyed equals null), GameObject,
// Component, Behaviour, MonoBehaviour with coroutines and InvokeRepeating, and the attributes the
// scripts carry. Player.cs runs the callbacks.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    public class Object
    {
        internal bool destroyed;
        private bool destroyQueued;

        public virtual string name { get; set; }

        /// <summary>Destroys the object at the end of the frame, as Unity does.</summary>
        public static void Destroy(Object obj)
        {
            if (obj == null || obj.destroyQueued) return;
            obj.destroyQueued = true;
            Player.pendingDestroys.Add(obj);
        }

        public static void DontDestroyOnLoad(Object target)
        {
            // There is only one scene; nothing is unloaded.
        }

        public static T FindFirstObjectByType<T>() where T : Object
        {
            foreach (var go in Player.gameObjects.ToArray())
            {
                var found = go.GetComponent<T>();
                if (found != null) return found;
            }
            return null;
        }

        private static bool IsNull(Object o) => o is null || o.destroyed;

        public static bool operator ==(Object a, Object b)
        {
            if (IsNull(a) || IsNull(b)) return IsNull(a) && IsNull(b);
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !IsNull(o);
        public override bool Equals(object other) => other is Object o ? this == o : other is null && IsNull(this);
        public override int GetHashCode() => RuntimeHelpers.GetHashCode(this);
    }

    public enum PrimitiveType
    {
        Sphere,
        Capsule,
        Cylinder,
        Cube,
        Plane,
        Quad
    }

    public class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();

        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform();
            Attach(transform);
            Player.gameObjects.Add(this);
        }

        public Transform transform { get; }
        public string tag { get; set; } = "Untagged";

        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            // Only a bare Renderer and Collider are added here; Unity gives a primitive a
            // MeshFilter, a MeshRenderer and a collider that fits its shape.
            var go = new GameObject(type.ToString());
            go.AddComponent<Renderer>();
            go.AddComponent<Collider>();
            return go;
        }

        /// <summary>Adds the component and calls its Awake at once.</summary>
        public T AddComponent<T>() where T : Component
        {
            var component = (T)Activator.CreateInstance(typeof(T), true);
            Attach(component);
            // Only Awake is called; Unity also calls OnEnable right after Awake, and nothing in
            // this stub ever calls OnEnable.
            if (component is MonoBehaviour behaviour) Player.Call(behaviour, "Awake");
            return component;
        }

        private void Attach(Component component)
        {
            component.gameObject = this;
            components.Add(component);
            if (component is Behaviour behaviour) Player.Add(behaviour);
        }

        public T GetComponent<T>()
        {
            foreach (var c in components)
            {
                if (c is T found) return found;
            }
            return default;
        }

        public T GetComponentInChildren<T>()
        {
            var found = GetComponent<T>();
            if (found != null) return found;
            foreach (Transform child in transform)
            {
                found = child.gameObject.GetComponentInChildren<T>();
                if (found != null) return found;
            }
            return default;
        }

        public T[] GetComponentsInChildren<T>()
        {
            var list = new List<T>();
            Collect(list);
            return list.ToArray();
        }

        private void Collect<T>(List<T> list)
        {
            foreach (var c in components)
            {
                if (c is T found) list.Add(found);
            }
            foreach (Transform child in transform) child.gameObject.Collect(list);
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

        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T GetComponentInChildren<T>() => gameObject.GetComponentInChildren<T>();
        public T[] GetComponentsInChildren<T>() => gameObject.GetComponentsInChildren<T>();
    }

    public class Behaviour : Component
    {
        /// <summary>
        /// Setting this only flips the flag here; Unity also calls OnEnable or OnDisable on the
        /// behaviour when the value changes.
        /// </summary>
        public bool enabled { get; set; } = true;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool started;

        /// <summary>Runs the routine up to its first yield now, then once a frame as Unity does.</summary>
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            var coroutine = new Coroutine(this, routine);
            Player.coroutines.Add(coroutine);
            coroutine.Advance();
            return coroutine;
        }

        public void StopCoroutine(Coroutine routine)
        {
            if (routine != null) routine.done = true;
        }

        public void InvokeRepeating(string methodName, float time, float repeatRate)
        {
            StartCoroutine(Repeat(methodName, time, repeatRate));
        }

        private IEnumerator Repeat(string methodName, float time, float repeatRate)
        {
            yield return new WaitForSeconds(time);
            while (true)
            {
                Player.Call(this, methodName);
                yield return new WaitForSeconds(repeatRate);
            }
        }
    }

    public sealed class Coroutine
    {
        internal readonly MonoBehaviour owner;
        private readonly IEnumerator routine;
        internal bool done;
        private int lastFrame = -1;
        private float resumeAt;
        private Coroutine waitingFor;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            this.owner = owner;
            this.routine = routine;
        }

        internal bool Ready => !done && lastFrame < Player.frame && Time.time >= resumeAt
            && (waitingFor == null || waitingFor.done);

        internal void Advance()
        {
            lastFrame = Player.frame;
            bool more;
            try
            {
                more = routine.MoveNext();
            }
            catch (Exception e)
            {
                Debug.LogError(e);
                more = false;
            }
            if (!more)
            {
                done = true;
                return;
            }
            waitingFor = routine.Current as Coroutine;
            resumeAt = routine.Current is WaitForSeconds wait ? Time.time + wait.seconds : 0f;
        }
    }

    public class WaitForSeconds
    {
        internal readonly float seconds;

        public WaitForSeconds(float seconds)
        {
            this.seconds = seconds;
        }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeField : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class HideInInspector : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Field, AllowMultiple = true)]
    public sealed class HeaderAttribute : Attribute
    {
        public HeaderAttribute(string header)
        {
        }
    }

    [AttributeUsage(AttributeTargets.Method)]
    public sealed class RuntimeInitializeOnLoadMethodAttribute : Attribute
    {
    }

    /// <summary>Where a behaviour's Start, Update and LateUpdate run among the others' (lower first, 0 unmarked).</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class DefaultExecutionOrder : Attribute
    {
        public DefaultExecutionOrder(int order)
        {
            this.order = order;
        }

        public int order { get; }
    }
}
