// A stand-in for the game engine (not the engine itself): its objects, their tree, and the frame loop,
// enough for the plug-in to run outside the game.
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.ExceptionServices;

namespace UnityEngine
{
    public class Object
    {
        private bool destroyed;
        private string ownName;

        public virtual string name { get { return ownName; } set { ownName = value; } }

        // Destroys an object at once; a destroyed one compares equal to null from then on.
        public static void Destroy(Object obj)
        {
            if (obj != null) obj.Kill();
        }

        internal virtual void Kill() { destroyed = true; }

        // The live objects of a type on active game objects.
        public static T[] FindObjectsOfType<T>() where T : Object
        {
            List<T> found = new List<T>();
            foreach (GameObject go in GameObject.Live())
                if (go.activeInHierarchy)
                    foreach (Component c in go.Components())
                        if (c is T t && c != null) found.Add(t);
            return found.ToArray();
        }

        public static bool operator ==(Object a, Object b)
        {
            bool aGone = (object)a == null || a.destroyed, bGone = (object)b == null || b.destroyed;
            if (aGone || bGone) return aGone && bGone;
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) { return !(a == b); }
        public override bool Equals(object other) { return ReferenceEquals(this, other); }
        public override int GetHashCode() { return base.GetHashCode(); }
    }

    public sealed class GameObject : Object
    {
        private static readonly List<GameObject> live = new List<GameObject>();
        private readonly List<Component> components = new List<Component>();
        private bool active = true;

        public GameObject(string name)
        {
            this.name = name;
            live.Add(this);
            transform = new Transform();
            Attach(transform);
        }

        public int layer { get; set; }
        public Transform transform { get; private set; }
        public bool activeSelf { get { return active; } }
        public bool activeInHierarchy
        {
            get { return active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy); }
        }

        public void SetActive(bool value) { active = value; }

        internal static List<GameObject> Live() { return new List<GameObject>(live); }
        internal List<Component> Components() { return new List<Component>(components); }

        public T AddComponent<T>() where T : Component { return (T)AddComponent(typeof(T)); }

        // A behaviour's Awake runs at once, as the engine runs it for an active object.
        public Component AddComponent(Type type)
        {
            Component c = (Component)Activator.CreateInstance(type, true);
            Attach(c);
            Loop.Send(c, "Awake");
            return c;
        }

        private void Attach(Component c)
        {
            c.gameObject = this;
            components.Add(c);
        }

        public T GetComponent<T>()
        {
            foreach (Component c in components)
                if (c is T t && c != null) return t;
            return default(T);
        }

        // This object's and its children's, depth first; inactive children only when asked.
        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            List<T> found = new List<T>();
            Gather(found, includeInactive);
            return found.ToArray();
        }

        private void Gather<T>(List<T> found, bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy) return;
            foreach (Component c in components)
                if (c is T t && c != null) found.Add(t);
            foreach (Transform child in transform.Children())
                child.gameObject.Gather(found, includeInactive);
        }

        internal void Remove(Component c) { components.Remove(c); }

        // Its children go with it, and each behaviour's OnDestroy runs first.
        internal override void Kill()
        {
            if (this == null) return;
            foreach (Transform child in transform.Children()) child.gameObject.Kill();
            foreach (Component c in Components())
                if (c != transform) c.Kill();
            transform.parent = null;
            live.Remove(this);
            base.Kill();
            transform.Gone();
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform { get { return gameObject.transform; } }
        public override string name { get { return gameObject.name; } set { gameObject.name = value; } }

        public T GetComponent<T>() { return gameObject.GetComponent<T>(); }

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            return gameObject.GetComponentsInChildren<T>(includeInactive);
        }

        internal override void Kill()
        {
            if (this == null) return;
            Loop.Send(this, "OnDestroy");
            gameObject.Remove(this);
            base.Kill();
        }

        // The transform goes with its game object, not alone.
        internal void Gone() { base.Kill(); }
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
    }

    public class MonoBehaviour : Behaviour
    {
    }

    // Held as a local position and rotation under the parent; the world ones follow from them.
    public sealed class Transform : Component
    {
        private readonly List<Transform> children = new List<Transform>();
        private Transform above;
        private Vector3 localPosition;
        private Quaternion localRotation = Quaternion.identity;

        internal List<Transform> Children() { return new List<Transform>(children); }

        // Made a child, keeping where it stands in the world.
        public Transform parent
        {
            get { return above; }
            set
            {
                Vector3 at = position;
                Quaternion turn = rotation;
                if (above != null) above.children.Remove(this);
                above = value;
                if (above != null) above.children.Add(this);
                position = at;
                rotation = turn;
            }
        }

        public Vector3 position
        {
            get { return above == null ? localPosition : above.position + above.rotation * localPosition; }
            set { localPosition = above == null ? value : Quaternion.Inverse(above.rotation) * (value - above.position); }
        }

        public Quaternion rotation
        {
            get { return above == null ? localRotation : above.rotation * localRotation; }
            set { localRotation = above == null ? value : Quaternion.Inverse(above.rotation) * value; }
        }

        public Vector3 forward
        {
            get { return rotation * Vector3.forward; }
            set { rotation = Quaternion.FromToRotation(Vector3.forward, value); }
        }

        public Vector3 up { get { return rotation * Vector3.up; } }
    }

    public static class Time
    {
        public static float time { get; private set; }
        public static float deltaTime { get; private set; }
        public static float unscaledTime { get; private set; }
        public static float realtimeSinceStartup { get; private set; }
        public static float timeSinceLevelLoad { get; private set; }
        public static int frameCount { get; private set; }

        internal static void Advance(float seconds)
        {
            deltaTime = seconds;
            time += seconds;
            unscaledTime += seconds;
            realtimeSinceStartup += seconds;
            timeSinceLevelLoad += seconds;
            frameCount++;
        }

        internal static void LevelLoaded() { timeSinceLevelLoad = 0f; }
    }

    // The engine's own loop, which the game calls: a frame at a time, and a new level.
    public static class Loop
    {
        private static readonly Dictionary<string, MethodInfo> messages = new Dictionary<string, MethodInfo>();

        // One frame: time moves on, each live, enabled behaviour on an active object gets Update and then
        // LateUpdate, and each enabled camera is about to draw.
        public static void Step(float seconds)
        {
            Time.Advance(seconds);
            foreach (string message in new[] { "Update", "LateUpdate" })
                foreach (GameObject go in GameObject.Live())
                    foreach (Component c in go.Components())
                        if (c is Behaviour b && b != null && b.enabled && go.activeInHierarchy) Send(b, message);
            foreach (Camera eye in Object.FindObjectsOfType<Camera>())
                if (eye != null && eye.enabled && Camera.onPreCull != null) Camera.onPreCull(eye);
        }

        // A new level: every object of the last one is destroyed, and its time starts again.
        public static void LoadLevel()
        {
            foreach (GameObject go in GameObject.Live())
                if (go.transform.parent == null) Object.Destroy(go);
            Time.LevelLoaded();
        }

        // Calls a message by name on the component's class, private ones too, as the engine finds them.
        internal static void Send(Component c, string message)
        {
            Type type = c.GetType();
            string key = type.FullName + "." + message;
            MethodInfo m;
            if (!messages.TryGetValue(key, out m))
            {
                for (Type t = type; t != null && m == null; t = t.BaseType)
                    m = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic |
                                    BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                messages[key] = m;
            }
            if (m == null) return;
            try { m.Invoke(c, null); }
            catch (TargetInvocationException e) { ExceptionDispatchInfo.Capture(e.InnerException).Throw(); }
        }
    }
}
