// Stand-in for Unity's object model (Object, GameObject, Component, Behaviour, MonoBehaviour):
// destroyed objects compare equal to null, Destroy takes effect at the end of the frame and the
// magic methods (Awake, OnEnable, Start, Update, LateUpdate, OnDisable, OnDestroy) are called by name.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public enum FindObjectsInactive { Exclude, Include }
    public enum FindObjectsSortMode { None, InstanceID }
    public enum HideFlags { None = 0, HideAndDontSave = 61 }

    public partial class Object
    {
        internal bool destroyed;
        internal bool destroyPending;
        string objectName = "";
        public virtual string name { get => objectName; set => objectName = value ?? ""; }
        public HideFlags hideFlags { get; set; }

        static bool IsNull(Object o) => ReferenceEquals(o, null) || o.destroyed;
        public static bool operator ==(Object a, Object b)
        {
            bool an = IsNull(a), bn = IsNull(b);
            if (an || bn) return an && bn;
            return ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !IsNull(o);
        public override bool Equals(object other) => other is Object o ? this == o : (other == null && IsNull(this));
        /// <summary>
        /// Runtime hash codes are not guaranteed unique, so two live objects can share an instance
        /// ID here, unlike Unity.
        /// </summary>
        public override int GetHashCode() => System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(this);
        public int GetInstanceID() => GetHashCode();
        public override string ToString() => name + " (" + GetType().FullName + ")";

        public static void Destroy(Object obj)
        {
            if (IsNull(obj) || obj.destroyPending) return;
            obj.destroyPending = true;
            Engine.pendingDestroy.Add(obj);
        }
        /// <summary>
        /// The delay is ignored and the object goes at the end of the current frame, unlike Unity,
        /// which waits the given seconds.
        /// </summary>
        public static void Destroy(Object obj, float delay) => Destroy(obj);
        public static void DestroyImmediate(Object obj)
        {
            if (IsNull(obj)) return;
            obj.DestroyNow();
        }
        internal virtual void DestroyNow() { destroyed = true; }

        public static void DontDestroyOnLoad(Object target)
        {
            // Unity accepts only root objects and warns on a child; here the root of whatever is
            // passed is kept instead.
            GameObject go = target as GameObject ?? (target as Component)?.gameObject;
            if (go != null) go.transform.root.gameObject.dontDestroy = true;
        }

        public static T Instantiate<T>(T original) where T : Object => (T)Instantiate((Object)original, null);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Instantiate((Object)original, parent);
        /// <summary>
        /// The worldPositionStays flag is ignored and behaves like the two-argument overload.
        /// </summary>
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object => (T)Instantiate((Object)original, parent);
        public static Object Instantiate(Object original) => Instantiate(original, null);
        public static Object Instantiate(Object original, Transform parent)
        {
            if (IsNull(original)) throw new ArgumentException("The Object you want to instantiate is null.");
            if (original is GameObject go) return Cloner.Clone(go, parent);
            if (original is Component c)
            {
                var copy = Cloner.Clone(c.gameObject, parent);
                return copy.GetComponent(c.GetType());
            }
            var clone = (Object)original.MemberwiseClone();
            clone.destroyed = clone.destroyPending = false;
            clone.name = original.name + "(Clone)";
            return clone;
        }

        public static T FindObjectOfType<T>() where T : Object => FindObjectsByType<T>(FindObjectsInactive.Exclude, FindObjectsSortMode.None).FirstOrDefault();
        public static T[] FindObjectsOfType<T>() where T : Object => FindObjectsByType<T>(FindObjectsInactive.Exclude, FindObjectsSortMode.None);
        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object => FindObjectsByType<T>(FindObjectsInactive.Exclude, sortMode);
        /// <summary>
        /// The sort mode is ignored, so results keep creation order even when InstanceID sorting is
        /// asked for.
        /// </summary>
        public static T[] FindObjectsByType<T>(FindObjectsInactive inactive, FindObjectsSortMode sortMode) where T : Object
        {
            var found = new List<T>();
            foreach (GameObject go in Engine.objects.ToArray())
            {
                if (go.destroyed) continue;
                if (typeof(T) == typeof(GameObject)) { if (inactive == FindObjectsInactive.Include || go.activeInHierarchy) found.Add((T)(Object)go); continue; }
                if (inactive == FindObjectsInactive.Exclude && !go.activeInHierarchy) continue;
                foreach (Component c in go.components) if (c is T t && !c.destroyed) found.Add(t);
            }
            return found.ToArray();
        }
    }

    public partial class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal bool active = true;
        internal bool dontDestroy;
        internal string sceneName;
        public int layer { get; set; }
        public string tag { get; set; } = "Untagged";

        public GameObject() : this("New Game Object") { }
        public GameObject(string name) : this(name, new Type[0]) { }
        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            sceneName = SceneManagement.SceneManager.activeName;
            Engine.objects.Add(this);
            bool rect = components.Any(t => typeof(RectTransform).IsAssignableFrom(t));
            AttachTransform(rect ? new RectTransform() : new Transform());
            foreach (Type t in components) if (!typeof(Transform).IsAssignableFrom(t)) AddComponent(t);
        }

        internal void AttachTransform(Transform t)
        {
            t.gameObject = this;
            t.name = name;
            if (components.Count > 0 && components[0] is Transform old)
            {
                t.CopyHierarchyFrom(old);
                old.destroyed = true;
                components[0] = t;
            }
            else components.Insert(0, t);
        }

        public Transform transform => (Transform)components[0];
        public GameObject gameObject => this;
        public override string name { get => base.name; set => base.name = value; }
        public bool activeSelf => active;
        public bool activeInHierarchy
        {
            get
            {
                if (destroyed) return false;
                for (Transform t = transform; t != null; t = t.parent) if (!t.gameObject.active) return false;
                return true;
            }
        }
        public bool isStatic { get; set; }
        public SceneManagement.Scene scene => new SceneManagement.Scene(dontDestroy ? "DontDestroyOnLoad" : sceneName);

        public void SetActive(bool value)
        {
            if (active == value) return;
            var before = Snapshot();
            active = value;
            Engine.ApplyActivation(before);
        }

        internal List<(Behaviour, bool)> Snapshot()
        {
            var list = new List<(Behaviour, bool)>();
            foreach (var b in GetComponentsInChildren<Behaviour>(true)) list.Add((b, b.isActiveAndEnabled));
            return list;
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type)
        {
            if (typeof(Transform).IsAssignableFrom(type))
            {
                if (type == typeof(RectTransform) && !(transform is RectTransform)) AttachTransform(new RectTransform());
                return transform;
            }
            if (typeof(EventSystems.UIBehaviour).IsAssignableFrom(type) && !(transform is RectTransform)) AttachTransform(new RectTransform());
            // RequireComponent and DisallowMultipleComponent attributes are not honoured here,
            // unlike Unity, which adds required components and refuses duplicates.
            var c = (Component)Activator.CreateInstance(type, true);
            c.gameObject = this;
            components.Add(c);
            if (activeInHierarchy) Engine.Awaken(c);
            return c;
        }

        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));
        public Component GetComponent(Type type)
        {
            foreach (var c in components) if (!c.destroyed && type.IsInstanceOfType(c)) return c;
            return null;
        }
        public Component GetComponent(string typeName)
        {
            foreach (var c in components) if (!c.destroyed && c.GetType().Name == typeName) return c;
            return null;
        }
        public T[] GetComponents<T>() => components.Where(c => !c.destroyed).OfType<T>().ToArray();
        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var list = new List<T>();
            Collect(transform, includeInactive, list);
            return list.ToArray();
        }
        static void Collect<T>(Transform t, bool includeInactive, List<T> list)
        {
            if (t == null) return;
            if (!includeInactive && !t.gameObject.activeInHierarchy) return;
            foreach (var c in t.gameObject.components) if (!c.destroyed && c is T x) list.Add(x);
            foreach (var child in t.children.ToArray()) Collect(child, includeInactive, list);
        }
        public T GetComponentInParent<T>(bool includeInactive = false)
        {
            // The includeInactive flag is ignored and inactive parents are searched too, whereas
            // Unity skips them unless asked; GetComponentsInParent below does the same.
            for (Transform t = transform; t != null; t = t.parent)
            {
                var c = t.gameObject.GetComponent<T>();
                if (c != null && !(c is Object o && o == null)) return c;
            }
            return default(T);
        }
        public T[] GetComponentsInParent<T>(bool includeInactive = false)
        {
            var list = new List<T>();
            for (Transform t = transform; t != null; t = t.parent) list.AddRange(t.gameObject.GetComponents<T>());
            return list.ToArray();
        }

        /// <summary>
        /// Only exact names match, whereas Unity also accepts a slash-separated path through the
        /// hierarchy.
        /// </summary>
        public static GameObject Find(string name)
        {
            foreach (var go in Engine.objects) if (!go.destroyed && go.name == name && go.activeInHierarchy) return go;
            return null;
        }

        internal override void DestroyNow()
        {
            if (destroyed) return;
            foreach (Transform child in transform.children.ToArray()) child.gameObject.DestroyNow();
            bool wasActive = activeInHierarchy;
            foreach (var c in components.ToArray())
            {
                if (wasActive && c is Behaviour b && b.enabled) Engine.Call(c, "OnDisable");
                if (c.awoken) Engine.Call(c, "OnDestroy");
                c.destroyed = true;
            }
            if (transform.parent != null) transform.parent.children.Remove(transform);
            destroyed = true;
            Engine.objects.Remove(this);
        }
    }

    public partial class Component : Object
    {
        internal GameObject go;
        internal bool awoken, started;
        public GameObject gameObject { get => go; internal set => go = value; }
        public Transform transform => go.transform;
        public override string name { get => go != null ? go.name : base.name; set { if (go != null) go.name = value; else base.name = value; } }
        public string tag { get => go.tag; set => go.tag = value; }
        public T GetComponent<T>() => go.GetComponent<T>();
        public Component GetComponent(Type type) => go.GetComponent(type);
        public T[] GetComponents<T>() => go.GetComponents<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => go.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => go.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>(bool includeInactive = false) => go.GetComponentInParent<T>(includeInactive);
        public T[] GetComponentsInParent<T>(bool includeInactive = false) => go.GetComponentsInParent<T>(includeInactive);
        public bool TryGetComponent<T>(out T component) { component = GetComponent<T>(); return component != null; }
        internal override void DestroyNow()
        {
            if (destroyed) return;
            if (this is Transform) { go.DestroyNow(); return; }
            if (go != null && go.activeInHierarchy && this is Behaviour b && b.enabled) Engine.Call(this, "OnDisable");
            if (awoken) Engine.Call(this, "OnDestroy");
            destroyed = true;
            go?.components.Remove(this);
        }
    }

    public partial class Behaviour : Component
    {
        internal bool enabledFlag = true;
        public bool enabled
        {
            get => enabledFlag;
            set
            {
                if (enabledFlag == value) return;
                bool was = isActiveAndEnabled;
                enabledFlag = value;
                if (awoken && was != isActiveAndEnabled) Engine.Call(this, value ? "OnEnable" : "OnDisable");
            }
        }
        public bool isActiveAndEnabled => enabledFlag && go != null && go.activeInHierarchy;
    }

    public partial class MonoBehaviour : Behaviour
    {
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (routine == null) throw new ArgumentNullException(nameof(routine));
            var co = new Coroutine(this, routine);
            Engine.coroutines.Add(co);
            // On an inactive object this first Step just marks the coroutine finished without a
            // message, whereas Unity logs an error and starts nothing.
            co.Step();
            return co;
        }
        public void StopCoroutine(Coroutine routine) { if (routine != null) routine.finished = true; }
        public void StopAllCoroutines() { foreach (var c in Engine.coroutines) if (c.owner == this) c.finished = true; }
        /// <summary>
        /// The method runs at once and the delay is ignored, unlike Unity, which calls it after the
        /// given seconds.
        /// </summary>
        public void Invoke(string methodName, float time) => Engine.Call(this, methodName);
        public static void print(object message) => Debug.Log(message);
    }

    public class YieldInstruction { }
    public sealed class WaitForEndOfFrame : YieldInstruction { }
    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float seconds;
        public WaitForSeconds(float seconds) { this.seconds = seconds; }
    }
    public sealed class WaitForSecondsRealtime : YieldInstruction
    {
        internal readonly float seconds;
        public WaitForSecondsRealtime(float seconds) { this.seconds = seconds; }
    }

    public class AsyncOperation : YieldInstruction
    {
        bool done;
        public virtual bool isDone => done;
        public float progress => isDone ? 1f : 0f;
        /// <summary>
        /// Never read here, so setting it false does not hold an operation back as it would in
        /// Unity.
        /// </summary>
        public bool allowSceneActivation { get; set; } = true;
        public event Action<AsyncOperation> completed;
        protected void Complete() { done = true; completed?.Invoke(this); }
    }

    public sealed class Coroutine : YieldInstruction
    {
        internal readonly MonoBehaviour owner;
        readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        object waitingOn;
        float resumeAt;
        internal bool finished;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine) { this.owner = owner; stack.Push(routine); }

        bool Ready()
        {
            switch (waitingOn)
            {
                case null: return true;
                case AsyncOperation op: return op.isDone;
                case Coroutine co: return co.finished;
                case WaitForSeconds _: case WaitForSecondsRealtime _: return Time.unscaledTime >= resumeAt;
                // WaitForEndOfFrame falls here and resumes on the next frame's coroutine pass,
                // whereas Unity resumes it at the end of the same frame.
                default: return true;
            }
        }

        // Runs the routine up to its next yield; nested enumerators run inline, as Unity does.
        internal void Step()
        {
            if (finished) return;
            if (owner == null || !owner.gameObject.activeInHierarchy) { finished = true; return; }
            if (!Ready()) return;
            waitingOn = null;
            while (stack.Count > 0)
            {
                IEnumerator top = stack.Peek();
                if (!top.MoveNext()) { stack.Pop(); continue; }
                object current = top.Current;
                if (current is IEnumerator nested) { stack.Push(nested); continue; }
                waitingOn = current;
                // WaitForSeconds is timed on unscaled time here, so timeScale has no effect on it,
                // unlike Unity, where it uses scaled time.
                if (current is WaitForSeconds w) resumeAt = Time.unscaledTime + w.seconds;
                if (current is WaitForSecondsRealtime r) resumeAt = Time.unscaledTime + r.seconds;
                return;
            }
            finished = true;
        }
    }
}
