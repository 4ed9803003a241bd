// Stand-in for the engine's object model (UnityEngine): objects with the engine's null rule,
// GameObjects with components, MonoBehaviour messages and Instantiate. Renders nothing.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public enum FindObjectsInactive { Exclude, Include }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeField : Attribute { }

    public class Object
    {
        static int s_NextId;
        int m_Id = ++s_NextId;
        string m_Name = "";
        internal bool m_Destroyed;

        public virtual string name { get => m_Name; set => m_Name = value; }
        public int GetInstanceID() => m_Id;

        // A destroyed object compares equal to null, as in the engine.
        static bool IsNull(Object o) => o is null || o.m_Destroyed;
        public static bool operator ==(Object a, Object b) => IsNull(a) || IsNull(b) ? IsNull(a) && IsNull(b) : ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other) => other is Object o ? this == o : other is null && IsNull(this);
        public override int GetHashCode() => m_Id;
        public override string ToString() => name + " (" + GetType().FullName + ")";

        /// <summary>
        /// Destruction takes effect at once here, so the object compares equal to null on the very
        /// next line; Unity defers Destroy until the end of the current frame.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if (obj is GameObject go) go.DestroyTree();
            else if (obj is Component c) c.gameObject.RemoveComponent(c);
            else if (obj is not null) obj.m_Destroyed = true;
        }

        /// <summary>Copies the original's GameObject with its components and children.</summary>
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object
        {
            GameObject source = original as GameObject ?? ((Component)(object)original).gameObject;
            var map = new Dictionary<Object, Object>();
            GameObject copy = source.CloneTree(map);
            copy.name = source.name + "(Clone)";
            // References to objects inside the copied tree point at their copies, as in the engine.
            foreach (var pair in map)
                if (pair.Value is Component c) c.Remap(map);
            copy.transform.SetParent(parent, worldPositionStays);
            copy.AwakeTree();
            return (T)map[original];
        }

        /// <summary>
        /// Results come in GameObject creation order, each object ahead of its components; Unity's
        /// version also takes a sort mode.
        /// </summary>
        public static T[] FindObjectsByType<T>(FindObjectsInactive findObjectsInactive) where T : Object
        {
            var found = new List<T>();
            foreach (GameObject go in GameObject.s_All.ToArray())
            {
                if (go.m_Destroyed || findObjectsInactive == FindObjectsInactive.Exclude && !go.activeInHierarchy) continue;
                if (go is T t) found.Add(t);
                found.AddRange(go.m_Components.OfType<T>());
            }
            return found.ToArray();
        }

        public static T FindAnyObjectByType<T>() where T : Object => FindObjectsByType<T>(FindObjectsInactive.Exclude).FirstOrDefault();

        internal void NewId() => m_Id = ++s_NextId;
    }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> s_All = new();
        internal readonly List<Component> m_Components = new();
        bool m_ActiveSelf = true;

        public Transform transform { get; private set; }

        public GameObject() : this("New Game Object") { }

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            Attach(components.Contains(typeof(RectTransform)) ? new RectTransform() : new Transform());
            s_All.Add(this);
            foreach (Type t in components)
                if (t != typeof(Transform) && t != typeof(RectTransform)) AddComponent(t);
        }

        GameObject(bool _) => s_All.Add(this);

        void Attach(Component c)
        {
            c.gameObject = this;
            if (c is Transform t) transform = t;
            m_Components.Add(c);
        }

        public bool activeSelf => m_ActiveSelf;
        public bool activeInHierarchy => !m_Destroyed && m_ActiveSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        /// <summary>
        /// Deactivating sends nothing here, whereas Unity sends OnDisable; activating sends only
        /// Awake through AwakeTree.
        /// </summary>
        public void SetActive(bool value)
        {
            if (m_ActiveSelf == value) return;
            m_ActiveSelf = value;
            if (activeInHierarchy) AwakeTree();
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            // Graphics and canvases need a RectTransform, as their RequireComponent says in the engine.
            if ((typeof(UI.Graphic).IsAssignableFrom(type) || type == typeof(Canvas)) && transform is not RectTransform)
                ReplaceTransform(new RectTransform());
            var c = (Component)Activator.CreateInstance(type, true);
            Attach(c);
            if (activeInHierarchy) c.AwakeOnce();
            return c;
        }

        void ReplaceTransform(Transform t)
        {
            Transform old = transform;
            t.gameObject = this;
            t.CopyFrom(old);
            old.parent?.m_Children.Insert(old.parent.m_Children.IndexOf(old), t);
            old.parent?.m_Children.Remove(old);
            t.m_Parent = old.m_Parent;
            foreach (Transform child in old.m_Children) { child.m_Parent = t; t.m_Children.Add(child); }
            m_Components[m_Components.IndexOf(old)] = t;
            transform = t;
        }

        public T GetComponent<T>() => m_Components.OfType<T>().FirstOrDefault(c => !((Component)(object)c).m_Destroyed);
        public Component GetComponent(Type type) => m_Components.FirstOrDefault(c => type.IsInstanceOfType(c) && !c.m_Destroyed);

        public T GetComponentInChildren<T>(bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy) return default;
            T own = GetComponent<T>();
            if (own != null) return own;
            foreach (Transform child in transform.m_Children.ToArray())
            {
                T found = child.gameObject.GetComponentInChildren<T>(includeInactive);
                if (found != null) return found;
            }
            return default;
        }

        public T GetComponentInParent<T>(bool includeInactive)
        {
            for (Transform t = transform; t != null; t = t.parent)
                if (includeInactive || t.gameObject.activeInHierarchy)
                {
                    T found = t.gameObject.GetComponent<T>();
                    if (found != null) return found;
                }
            return default;
        }

        internal void AwakeTree()
        {
            if (!activeInHierarchy) return;
            foreach (Component c in m_Components.ToArray()) if (!c.m_Destroyed) c.AwakeOnce();
            foreach (Transform child in transform.m_Children.ToArray()) child.gameObject.AwakeTree();
        }

        internal void RemoveComponent(Component c)
        {
            // A Transform is silently kept here, whereas Unity logs an error; removal also skips
            // the OnDisable that Unity sends before OnDestroy.
            if (c.m_Destroyed || c is Transform) return;
            c.m_Destroyed = true;
            m_Components.Remove(c);
            if (c.m_Awoken) Messages.Send(c, "OnDestroy");
        }

        internal void DestroyTree()
        {
            if (m_Destroyed) return;
            foreach (Transform child in transform.m_Children.ToArray()) child.gameObject.DestroyTree();
            foreach (Component c in m_Components.ToArray()) RemoveComponent(c);
            m_Destroyed = true;
            transform.m_Destroyed = true;
            transform.parent?.m_Children.Remove(transform);
            s_All.Remove(this);
        }

        internal GameObject CloneTree(Dictionary<Object, Object> map)
        {
            var copy = new GameObject(true) { name = name, m_ActiveSelf = m_ActiveSelf };
            map[this] = copy;
            foreach (Component c in m_Components)
            {
                var cc = c.CloneFor(copy);
                map[c] = cc;
                copy.Attach(cc);
            }
            foreach (Transform child in transform.m_Children)
            {
                GameObject childCopy = child.gameObject.CloneTree(map);
                childCopy.transform.m_Parent = copy.transform;
                copy.transform.m_Children.Add(childCopy.transform);
            }
            return copy;
        }

        internal static void DestroyAll()
        {
            foreach (GameObject go in s_All.ToArray())
                if (go.transform.parent == null) go.DestroyTree();
            s_All.Clear();
        }
    }

    public class Component : Object
    {
        internal bool m_Awoken;
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }

        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public Component GetComponent(Type type) => gameObject.GetComponent(type);
        public T GetComponentInChildren<T>(bool includeInactive = false) => gameObject.GetComponentInChildren<T>(includeInactive);
        public T GetComponentInParent<T>(bool includeInactive = false) => gameObject.GetComponentInParent<T>(includeInactive);

        /// <summary>
        /// Awake is the only start-up message in this stub; Unity follows it with OnEnable and
        /// later Start, and neither is ever called here.
        /// </summary>
        internal void AwakeOnce()
        {
            if (m_Awoken) return;
            m_Awoken = true;
            Messages.Send(this, "Awake");
        }

        internal virtual Component CloneFor(GameObject owner)
        {
            var c = (Component)MemberwiseClone();
            c.NewId();
            c.m_Awoken = false;
            c.gameObject = owner;
            return c;
        }

        /// <summary>Points fields that refer to objects of the copied tree at their copies.</summary>
        internal void Remap(Dictionary<Object, Object> map)
        {
            for (Type t = GetType(); t != null && t != typeof(Component); t = t.BaseType)
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (typeof(Object).IsAssignableFrom(f.FieldType) && f.GetValue(this) is Object o && map.TryGetValue(o, out Object copy))
                        f.SetValue(this, copy);
        }
    }

    public class Behaviour : Component
    {
        /// <summary>
        /// A plain flag here: changing it sends no message, while Unity sends OnEnable or
        /// OnDisable.
        /// </summary>
        public bool enabled { get; set; } = true;
        public bool isActiveAndEnabled => enabled && !m_Destroyed && gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour { }

    /// <summary>Calls the engine's messages (Awake, Update, ...) by name, private methods included.</summary>
    internal static class Messages
    {
        static readonly Dictionary<(Type, string), MethodInfo> Cache = new();

        internal static MethodInfo Find(Type type, string message)
        {
            if (Cache.TryGetValue((type, message), out var m)) return m;
            for (Type t = type; m == null && t != null && t != typeof(MonoBehaviour); t = t.BaseType)
                m = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
            return Cache[(type, message)] = m;
        }

        internal static void Send(Component c, string message)
        {
            if (c is not MonoBehaviour) return;
            MethodInfo m = Find(c.GetType(), message);
            if (m == null) return;
            // An exception in one behaviour is reported and the frame goes on, as in the engine.
            try { m.Invoke(c, null); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException); }
        }
    }

    public static class Debug
    {
        /// <summary>
        /// Writes to standard error, whereas Unity writes to its console.
        /// </summary>
        public static void LogException(Exception e) => Console.Error.WriteLine(e);
    }
}
