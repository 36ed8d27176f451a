// Stand-in for Unity's UnityEngine core: Object, GameObject, Component, Transform, RectTransform,
// Behaviour, MonoBehaviour, ScriptableObject, Resources, Canvas, Camera, CanvasGroup, AudioSource,
// RectTransformUtility and the frame loop, written for this plugin's calls; not Unity.
// Destroy acts at once; a RectTransform is a plain rectangle (no rotation, scale or canvas scaling)
// with one canvas unit a screen pixel; nothing is rendered.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine
{
    public class Object
    {
        // Every live object, in creation order: Resources, Find and the frame loop read it.
        internal static readonly List<Object> Live = new List<Object>();
        static readonly Dictionary<Type, FieldInfo[]> fieldsOf = new Dictionary<Type, FieldInfo[]>();
        string objectName = "";
        internal bool destroyed;

        public Object() => Live.Add(this);

        public virtual string name { get => objectName; set => objectName = value; }

        // A destroyed object equals null, as Unity's native object is gone.
        static bool Gone(Object o) => o is null || o.destroyed;
        public static bool operator ==(Object x, Object y) => Gone(x) || Gone(y) ? Gone(x) && Gone(y) : ReferenceEquals(x, y);
        public static bool operator !=(Object x, Object y) => !(x == y);
        public static implicit operator bool(Object exists) => !Gone(exists);
        // Reference equality, so dictionaries keyed by objects keep destroyed keys apart.
        public override bool Equals(object other) => ReferenceEquals(this, other);
        public override int GetHashCode() => RuntimeHelpers.GetHashCode(this);

        internal void Drop()
        {
            destroyed = true;
            Live.Remove(this);
        }

        public static void Destroy(Object obj) => DestroyImmediate(obj);

        /// <summary>
        /// A GameObject goes with its children and components; a component is taken off its object.
        /// Behaviours get OnDisable (when enabled and active) and then OnDestroy (when awoken).
        /// </summary>
        public static void DestroyImmediate(Object obj)
        {
            if (obj is null || obj.destroyed) return;
            if (obj is GameObject tree) tree.Remove();
            else if (obj is Component component) component.Remove();
            else obj.Drop();
        }

        public static T[] FindObjectsOfType<T>() where T : Object => Live.OfType<T>()
            .Where(o => o is Component c ? c.gameObject.activeInHierarchy : o is not GameObject g || g.activeInHierarchy).ToArray();

        /// <summary>
        /// Clones the original's whole GameObject hierarchy under parent. Fields of the clones that
        /// point into the hierarchy point at the clones; lists and arrays are copied; events start
        /// without runtime listeners. Returns the clone of the original.
        /// </summary>
        public static T Instantiate<T>(T original, Transform parent = null) where T : Object
        {
            var source = original as GameObject ?? ((Component)(Object)original).gameObject;
            var map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
            var clones = new List<Object>();
            foreach (var item in source.Tree())
            {
                foreach (var part in item.parts.Prepend<Object>(item))
                {
                    var copy = (Object)part.MemberwiseClone();
                    copy.destroyed = false;
                    Live.Add(copy);
                    map[part] = copy;
                    clones.Add(copy);
                }
            }
            foreach (var clone in clones)
            {
                foreach (var field in Fields(clone.GetType()))
                {
                    object value = field.GetValue(clone), mapped = Remapped(value, map);
                    if (!ReferenceEquals(value, mapped)) field.SetValue(clone, mapped);
                }
                if (clone is MonoBehaviour behaviour) behaviour.awoken = behaviour.live = behaviour.started = false;
            }
            var root = (GameObject)map[source];
            root.name = source.name + "(Clone)";
            root.transform.parentT = null;
            root.transform.SetParent(parent, false);
            return (T)map[original];
        }

        static FieldInfo[] Fields(Type type)
        {
            if (fieldsOf.TryGetValue(type, out var fields)) return fields;
            var found = new List<FieldInfo>();
            for (var at = type; at != null; at = at.BaseType)
                found.AddRange(at.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                    .Where(field => !field.FieldType.IsValueType));
            return fieldsOf[type] = found.ToArray();
        }

        static object Remapped(object value, Dictionary<object, object> map)
        {
            switch (value)
            {
                case Object item:
                    return map.TryGetValue(item, out var clone) ? clone : item;
                case UnityEventBase events:
                    return Activator.CreateInstance(events.GetType(), true);
                case Array array when array.Rank == 1:
                    var copy = (Array)array.Clone();
                    for (int i = 0; i < copy.Length; i++) copy.SetValue(Remapped(copy.GetValue(i), map), i);
                    return copy;
                case IList list when value.GetType().IsGenericType && value.GetType().GetGenericTypeDefinition() == typeof(List<>):
                    var fresh = (IList)Activator.CreateInstance(value.GetType());
                    foreach (var entry in list) fresh.Add(Remapped(entry, map));
                    return fresh;
                default:
                    return value;
            }
        }
    }

    public class ScriptableObject : Object
    {
    }

    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object
        {
            // The game's font assets count as loaded from the start.
            RuntimeHelpers.RunClassConstructor(typeof(TMPro.TMP_Settings).TypeHandle);
            return Object.Live.OfType<T>().ToArray();
        }
    }

    public sealed class GameObject : Object
    {
        // The object a component under construction belongs to; Component's constructor reads it.
        [ThreadStatic] internal static GameObject building;
        internal readonly List<Component> parts = new List<Component>();
        bool active = true;

        public GameObject(string name = "New Game Object", params Type[] components)
        {
            this.name = name;
            transform = (Transform)Make(Array.IndexOf(components, typeof(RectTransform)) >= 0 ? typeof(RectTransform) : typeof(Transform));
            foreach (var type in components)
                if (type != typeof(RectTransform) && type != typeof(Transform)) AddComponent(type);
        }

        public Transform transform { get; private set; }
        public bool activeSelf => active;
        public bool activeInHierarchy => !destroyed && active && (transform.parentT is null || transform.parentT.gameObject.activeInHierarchy);

        public static GameObject Find(string name) =>
            Live.OfType<GameObject>().FirstOrDefault(item => item.name == name && item.activeInHierarchy);

        public void SetActive(bool value)
        {
            if (active == value) return;
            active = value;
            RefreshTree();
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        /// <summary>
        /// A UI component or a Canvas makes the transform a RectTransform. A behaviour on an active
        /// object gets Awake and then OnEnable.
        /// </summary>
        public Component AddComponent(Type componentType)
        {
            if (componentType == typeof(RectTransform) || typeof(UIBehaviour).IsAssignableFrom(componentType) || componentType == typeof(Canvas))
                ToRect();
            if (componentType == typeof(RectTransform)) return transform;
            var component = Make(componentType);
            if (component is MonoBehaviour behaviour) MonoBehaviour.Refresh(behaviour);
            return component;
        }

        public T GetComponent<T>() => parts.OfType<T>().FirstOrDefault();
        public Component GetComponent(Type type) => parts.FirstOrDefault(type.IsInstanceOfType);

        public T GetComponentInParent<T>()
        {
            for (var at = transform; at is not null; at = at.parentT)
                if (at.gameObject.GetComponent<T>() is T found) return found;
            return default;
        }

        public T GetComponentInChildren<T>()
        {
            foreach (var item in Tree())
                if (item.activeInHierarchy && item.GetComponent<T>() is T found) return found;
            return default;
        }

        Component Make(Type type)
        {
            var outer = building;
            building = this;
            try
            {
                var component = (Component)Activator.CreateInstance(type, true);
                parts.Add(component);
                return component;
            }
            finally { building = outer; }
        }

        RectTransform ToRect()
        {
            if (transform is RectTransform rect) return rect;
            var old = transform;
            rect = (RectTransform)Make(typeof(RectTransform));
            parts.Remove(rect);
            parts[parts.IndexOf(old)] = rect;
            rect.parentT = old.parentT;
            rect.children.AddRange(old.children);
            foreach (var child in rect.children) child.parentT = rect;
            if (old.parentT is not null) old.parentT.children[old.parentT.children.IndexOf(old)] = rect;
            old.Drop();
            transform = rect;
            return rect;
        }

        // This object and everything under it, parents before children.
        internal List<GameObject> Tree()
        {
            var all = new List<GameObject> { this };
            for (int i = 0; i < all.Count; i++)
                all.InsertRange(i + 1, all[i].transform.children.Select(child => child.gameObject));
            return all;
        }

        internal void RefreshTree()
        {
            foreach (var behaviour in Tree().SelectMany(item => item.parts).OfType<MonoBehaviour>().ToList())
                MonoBehaviour.Refresh(behaviour);
        }

        internal void Remove()
        {
            var tree = Tree();
            var behaviours = tree.SelectMany(item => item.parts).OfType<MonoBehaviour>().ToList();
            foreach (var behaviour in behaviours)
            {
                if (!behaviour.live || behaviour.destroyed) continue;
                behaviour.live = false;
                MonoBehaviour.Send(behaviour, "OnDisable");
            }
            foreach (var behaviour in behaviours)
                if (behaviour.awoken && !behaviour.destroyed) MonoBehaviour.Send(behaviour, "OnDestroy");
            transform.parentT?.children.Remove(transform);
            foreach (var item in tree)
            {
                foreach (var part in item.parts) part.Drop();
                item.Drop();
            }
        }
    }

    public class Component : Object
    {
        readonly GameObject owner;

        public Component() => owner = GameObject.building;

        public GameObject gameObject => owner;
        public Transform transform => owner.transform;
        public override string name { get => owner.name; set => owner.name = value; }
        public T GetComponent<T>() => owner.GetComponent<T>();
        public Component GetComponent(Type type) => owner.GetComponent(type);
        public T GetComponentInParent<T>() => owner.GetComponentInParent<T>();
        public T GetComponentInChildren<T>() => owner.GetComponentInChildren<T>();

        internal void Remove()
        {
            // Unity will not destroy a transform on its own.
            if (this is Transform) return;
            if (this is MonoBehaviour behaviour)
            {
                if (behaviour.live)
                {
                    behaviour.live = false;
                    MonoBehaviour.Send(behaviour, "OnDisable");
                }
                if (behaviour.awoken) MonoBehaviour.Send(behaviour, "OnDestroy");
            }
            owner.parts.Remove(this);
            Drop();
        }
    }

    public class Transform : Component
    {
        internal Transform parentT;
        internal readonly List<Transform> children = new List<Transform>();

        public Transform parent { get => parentT; set => SetParent(value); }
        public int childCount => children.Count;
        public Transform GetChild(int index) => children[index];

        /// <summary>
        /// worldPositionStays changes nothing here: a rectangle is always laid out from its parent.
        /// Behaviours below get OnEnable/OnDisable as their objects' activeInHierarchy changes.
        /// </summary>
        public void SetParent(Transform parent, bool worldPositionStays = true)
        {
            parentT?.children.Remove(this);
            parentT = parent;
            parent?.children.Add(this);
            gameObject.RefreshTree();
        }

        // A child by name, or a path of names separated by '/'.
        public Transform Find(string n)
        {
            var found = this;
            foreach (string part in n.Split('/'))
                if ((found = found.children.FirstOrDefault(child => child.name == part)) is null) return null;
            return found;
        }
    }

    public sealed class RectTransform : Transform
    {
        public Vector2 anchorMin { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchorMax { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 pivot { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchoredPosition { get; set; }
        public Vector2 sizeDelta { get; set; } = new Vector2(100f, 100f);

        // The lower left corner relative to the anchors; setting it keeps the upper right corner.
        public Vector2 offsetMin
        {
            get => anchoredPosition - Vector2.Scale(sizeDelta, pivot);
            set
            {
                var shift = value - offsetMin;
                sizeDelta -= shift;
                anchoredPosition += Vector2.Scale(shift, Vector2.one - pivot);
            }
        }

        // The upper right corner relative to the anchors; setting it keeps the lower left corner.
        public Vector2 offsetMax
        {
            get => anchoredPosition + Vector2.Scale(sizeDelta, Vector2.one - pivot);
            set
            {
                var shift = value - offsetMax;
                sizeDelta += shift;
                anchoredPosition += Vector2.Scale(shift, pivot);
            }
        }

        public Rect rect
        {
            get
            {
                var size = World().size;
                return new Rect(-pivot.x * size.x, -pivot.y * size.y, size.x, size.y);
            }
        }

        // Lower left, upper left, upper right, lower right, in screen units.
        public void GetWorldCorners(Vector3[] fourCornersArray)
        {
            var area = World();
            fourCornersArray[0] = new Vector3(area.xMin, area.yMin);
            fourCornersArray[1] = new Vector3(area.xMin, area.yMax);
            fourCornersArray[2] = new Vector3(area.xMax, area.yMax);
            fourCornersArray[3] = new Vector3(area.xMax, area.yMin);
        }

        /// <summary>
        /// A root canvas covers the screen from the origin. Any other rectangle takes its parent's
        /// span between its anchors plus sizeDelta, with its pivot placed at the pivot's point
        /// between the anchors plus anchoredPosition. Without a parent rectangle the parent is a
        /// point at the origin.
        /// </summary>
        Rect World()
        {
            var canvas = GetComponent<Canvas>();
            if (canvas is not null && canvas.rootCanvas == canvas) return new Rect(0f, 0f, Screen.width, Screen.height);
            var outer = parentT is RectTransform rectParent ? rectParent.World() : new Rect();
            var span = anchorMax - anchorMin;
            var size = sizeDelta + Vector2.Scale(span, outer.size);
            var anchor = outer.position + Vector2.Scale(anchorMin + Vector2.Scale(span, pivot), outer.size);
            return new Rect(anchor + anchoredPosition - Vector2.Scale(size, pivot), size);
        }
    }

    public class Behaviour : Component
    {
        bool on = true;

        public bool enabled
        {
            get => on;
            set
            {
                if (on == value) return;
                on = value;
                if (this is MonoBehaviour behaviour) MonoBehaviour.Refresh(behaviour);
            }
        }

        public bool isActiveAndEnabled => on && !destroyed && gameObject.activeInHierarchy;
    }

    /// <summary>
    /// Unity's messages (Awake, OnEnable, Start, Update, LateUpdate, OnDisable, OnDestroy) are
    /// parameterless instance methods of any visibility, found by name; the most derived one runs.
    /// An exception in one is written to standard error and the frame goes on, as Unity logs it.
    /// </summary>
    public class MonoBehaviour : Behaviour
    {
        static readonly Dictionary<(Type, string), MethodInfo> messages = new Dictionary<(Type, string), MethodInfo>();
        internal bool awoken, live, started;

        internal static void Send(MonoBehaviour target, string message)
        {
            var type = target.GetType();
            if (!messages.TryGetValue((type, message), out var method))
            {
                for (var at = type; method == null && at != typeof(MonoBehaviour); at = at.BaseType)
                    method = at.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly,
                        null, Type.EmptyTypes, null);
                messages[(type, message)] = method;
            }
            try { method?.Invoke(target, null); }
            catch (TargetInvocationException e) { Console.Error.WriteLine($"{message} of {type.Name}: {e.InnerException}"); }
        }

        // Awake the first time the object is active; OnEnable/OnDisable when enabled-and-active changes.
        internal static void Refresh(MonoBehaviour behaviour)
        {
            if (behaviour.destroyed) return;
            if (!behaviour.awoken && behaviour.gameObject.activeInHierarchy)
            {
                behaviour.awoken = true;
                Send(behaviour, "Awake");
            }
            bool want = behaviour.awoken && behaviour.isActiveAndEnabled;
            if (want == behaviour.live) return;
            behaviour.live = want;
            Send(behaviour, want ? "OnEnable" : "OnDisable");
        }
    }

    // host side: the host's frame loop.
    public static class Frames
    {
        /// <summary>
        /// host side: one frame. Start where due, then Update and then LateUpdate on every enabled
        /// behaviour of an active object, in creation order (those added during the frame wait for
        /// the next); then the clock advances by seconds and this frame's pressed keys are cleared.
        /// </summary>
        public static void Step(float seconds)
        {
            Time.frameCount++;
            var behaviours = Object.Live.OfType<MonoBehaviour>().ToList();
            foreach (var behaviour in behaviours)
            {
                if (!behaviour.live || behaviour.started) continue;
                behaviour.started = true;
                MonoBehaviour.Send(behaviour, "Start");
            }
            foreach (var behaviour in behaviours)
                if (behaviour.live && behaviour.started) MonoBehaviour.Send(behaviour, "Update");
            foreach (var behaviour in behaviours)
                if (behaviour.live && behaviour.started) MonoBehaviour.Send(behaviour, "LateUpdate");
            Time.Advance(seconds);
            Input.EndFrame();
        }
    }

    public sealed class Canvas : Behaviour
    {
        public RenderMode renderMode { get; set; }
        public int sortingOrder { get; set; }
        // No canvas scaling here: a canvas unit is a screen pixel.
        public float scaleFactor => 1f;
        public Camera worldCamera { get; set; }

        // The canvas nearest the root among this one and its parents.
        public Canvas rootCanvas
        {
            get
            {
                var root = this;
                for (var at = transform.parent; at is not null; at = at.parent)
                    if (at.GetComponent<Canvas>() is Canvas outer) root = outer;
                return root;
            }
        }
    }

    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }

    public sealed class Camera : Behaviour
    {
    }

    public sealed class CanvasGroup : Behaviour
    {
        public float alpha { get; set; } = 1f;
    }

    public sealed class AudioSource : Behaviour
    {
        public bool mute { get; set; }
    }

    public static class RectTransformUtility
    {
        // Canvases lie on the screen, a unit a pixel, so a world point is its screen point; cameras do not project here.
        public static Vector2 WorldToScreenPoint(Camera cam, Vector3 worldPoint) => new Vector2(worldPoint.x, worldPoint.y);
    }
}
