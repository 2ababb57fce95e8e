// Stand-in for the Unity engine (UnityEngine): objects, GameObjects, components, the Transform tree,
// RectTransform layout and the plain value types, each doing the plainest real thing. It is not
// Unity; it lets the plug-in's code run outside the game.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        private static readonly List<Object> live = new List<Object>();
        private bool destroyed;
        private string objectName = string.Empty;

        public Object() { live.Add(this); }

        public virtual string name { get => objectName; set => objectName = value; }

        private static bool Alive(Object o) => (object)o != null && !o.destroyed;

        // A destroyed object compares equal to null, as in Unity.
        public static bool operator ==(Object a, Object b)
        {
            bool la = Alive(a), lb = Alive(b);
            return la && lb ? ReferenceEquals(a, b) : la == lb;
        }

        public static bool operator !=(Object a, Object b) => !(a == b);

        public static void Destroy(Object o)
        {
            // Destruction takes effect at once, so the object equals null to == as soon as this
            // returns; Unity waits until the end of the current frame, so there the object still
            // compares non-null for the rest of that frame.
            if (!Alive(o)) return;
            if (o is GameObject go)
            {
                foreach (Transform child in go.transform) Destroy(child.gameObject);
                foreach (Component c in go.components.Skip(1).ToList()) Destroy(c);
                go.transform.SetParent(null);
                go.transform.destroyed = true;
                live.Remove(go.transform);
            }
            else if (o is Component c)
            {
                if (c is Transform) return;
                // OnDestroy goes to every behaviour here, even one that never woke; Unity sends it
                // only to objects that have been active.
                if (c is MonoBehaviour mb) mb.Send("OnDestroy");
                c.gameObject.components.Remove(c);
            }
            o.destroyed = true;
            live.Remove(o);
        }

        public static void DontDestroyOnLoad(Object o) { }

        /// <summary>Copies a GameObject tree with its components. References between objects of the
        /// tree point at the copies; event listeners are not copied.</summary>
        public static GameObject Instantiate(GameObject original, Transform parent = null)
        {
            var map = new Dictionary<Object, Object>();
            // Each clone is a memberwise copy, so the copy shares list and array fields with the
            // source and keeps the source's awake flag, and no Awake is sent; Unity copies
            // serialized collections separately and runs Awake on the behaviours of an active
            // copy.
            GameObject copy = CopyTree(original, map);
            copy.name = original.name + "(Clone)";
            foreach (Object o in map.Values.ToList())
            {
                if (!(o is Component c) || c is Transform) continue;
                foreach (FieldInfo f in AllFields(c.GetType()))
                {
                    object v = f.GetValue(c);
                    if (v is Object ov && map.TryGetValue(ov, out Object mapped)) f.SetValue(c, mapped);
                    else if (v is Events.UnityEventBase) f.SetValue(c, Activator.CreateInstance(f.FieldType));
                }
            }
            copy.transform.SetParent(parent);
            return copy;
        }

        private static IEnumerable<FieldInfo> AllFields(Type t)
        {
            for (; t != null && t != typeof(Object); t = t.BaseType)
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    yield return f;
        }

        private static GameObject CopyTree(GameObject src, Dictionary<Object, Object> map)
        {
            var go = new GameObject(src.name, src.transform.Copy());
            go.activeSelf = src.activeSelf;
            map[src] = go;
            map[src.transform] = go.transform;
            foreach (Component c in src.components.Skip(1))
            {
                var cc = (Component)c.Clone();
                cc.gameObject = go;
                go.components.Add(cc);
                map[c] = cc;
            }
            foreach (Transform child in src.transform) CopyTree(child.gameObject, map).transform.SetParent(go.transform);
            return go;
        }

        internal Object Clone()
        {
            var o = (Object)MemberwiseClone();
            o.destroyed = false;
            live.Add(o);
            return o;
        }

        internal static IEnumerable<T> All<T>() => live.OfType<T>().ToList();

        public override string ToString() => name;
    }

    public class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();

        public GameObject(string name) : this(name, new Transform()) { }

        public GameObject(string name, params Type[] types) : this(name)
        {
            foreach (Type t in types) AddComponent(t);
        }

        internal GameObject(string name, Transform t)
        {
            this.name = name;
            t.gameObject = this;
            components.Add(t);
        }

        public Transform transform => (Transform)components[0];
        public bool activeSelf { get; internal set; } = true;
        public bool activeInHierarchy => activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        /// <summary>Activating an object runs Awake of the behaviours that have not woken yet.</summary>
        public void SetActive(bool value)
        {
            activeSelf = value;
            // Only Awake is sent, never OnEnable or OnDisable, and turning an object off runs
            // nothing; Unity calls OnEnable and OnDisable on its enabled behaviours as the object
            // turns on and off.
            if (activeInHierarchy) Wake();
        }

        private void Wake()
        {
            foreach (MonoBehaviour mb in components.OfType<MonoBehaviour>().ToList()) mb.Wake();
            foreach (Transform child in transform) if (child.gameObject.activeSelf) child.gameObject.Wake();
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type t)
        {
            if (typeof(Transform).IsAssignableFrom(t))
            {
                // A RectTransform takes the place of the plain Transform.
                if (t == typeof(RectTransform) && !(transform is RectTransform)) components[0] = transform.ToRect();
                return transform;
            }
            var c = (Component)Activator.CreateInstance(t, true);
            if ((c is EventSystems.UIBehaviour || c is Canvas) && !(transform is RectTransform)) AddComponent(typeof(RectTransform));
            c.gameObject = this;
            components.Add(c);
            if (c is MonoBehaviour mb && activeInHierarchy) mb.Wake();
            return c;
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            if (!includeInactive && !activeInHierarchy) return new T[0];
            var result = new List<T>(components.OfType<T>());
            foreach (Transform child in transform) result.AddRange(child.gameObject.GetComponentsInChildren<T>(includeInactive));
            return result.ToArray();
        }

        public T GetComponentInParent<T>()
        {
            for (Transform t = transform; t != null; t = t.parent)
            {
                T c = t.gameObject.GetComponent<T>();
                if (c != null) return c;
            }
            return default(T);
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => gameObject.GetComponentInParent<T>();
    }

    public class Behaviour : Component
    {
        public bool enabled = true;
    }

    public class MonoBehaviour : Behaviour
    {
        private bool awake;

        internal void Wake()
        {
            if (awake) return;
            awake = true;
            Send("Awake");
        }

        /// <summary>Calls the engine message of that name (Awake, Update, OnGUI...) if the behaviour has one.</summary>
        internal void Send(string message)
        {
            for (Type t = GetType(); t != null; t = t.BaseType)
            {
                MethodInfo m = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (m != null) { m.Invoke(this, null); return; }
            }
        }
    }

    public class ScriptableObject : Object
    {
        /// <summary>
        /// No Awake or OnEnable is sent to the new instance; Unity runs both as it creates one.
        /// </summary>
        public static T CreateInstance<T>() where T : ScriptableObject, new() => new T();
    }

    public class Transform : Component, IEnumerable
    {
        private Transform parentTransform;
        internal List<Transform> children = new List<Transform>();
        public Vector3 localPosition;
        public Vector3 localScale = Vector3.one;

        public Transform parent { get => parentTransform; set => SetParent(value); }
        public int childCount => children.Count;
        public Transform GetChild(int index) => children[index];

        /// <summary>
        /// worldPositionStays is ignored and the local values are kept, so the world position
        /// follows the new parent; in Unity the default of true, like the parent setter, keeps the
        /// world position instead.
        /// </summary>
        public void SetParent(Transform p, bool worldPositionStays = false)
        {
            parentTransform?.children.Remove(this);
            parentTransform = p;
            p?.children.Add(this);
        }

        public void SetAsLastSibling()
        {
            if (parentTransform == null) return;
            parentTransform.children.Remove(this);
            parentTransform.children.Add(this);
        }

        /// <summary>Finds a child by name, or by a path of names such as "a/b".</summary>
        public Transform Find(string path)
        {
            Transform t = this;
            foreach (string part in path.Split('/'))
            {
                t = t.children.FirstOrDefault(c => c.name == part);
                if (t == null) return null;
            }
            return t;
        }

        /// <summary>
        /// The enumerator walks a copy of the children, so Destroy and SetParent may change the
        /// list during a loop; Unity's enumerator reads the live child list by index.
        /// </summary>
        public IEnumerator GetEnumerator() => children.ToList().GetEnumerator();

        /// <summary>This transform's origin in its parent's space.</summary>
        internal virtual Vector3 LocalPoint => localPosition;
        internal virtual void MoveLocal(Vector3 d) { localPosition += d; }

        public Vector3 lossyScale => parent == null ? localScale : Vector3.Scale(parent.lossyScale, localScale);

        public Vector3 position
        {
            get => parent == null ? LocalPoint : parent.position + Vector3.Scale(parent.lossyScale, LocalPoint);
            set
            {
                Vector3 d = value - position;
                Vector3 s = parent == null ? Vector3.one : parent.lossyScale;
                MoveLocal(new Vector3(d.x / s.x, d.y / s.y, d.z / s.z));
            }
        }

        internal Transform Copy()
        {
            var t = (Transform)Clone();
            t.children = new List<Transform>();
            t.parentTransform = null;
            return t;
        }

        internal RectTransform ToRect()
        {
            var r = new RectTransform { gameObject = gameObject, localScale = localScale };
            r.localPosition.z = localPosition.z;
            foreach (Transform c in children.ToList()) c.SetParent(r);
            r.SetParent(parentTransform);
            SetParent(null);
            return r;
        }
    }

    public class RectTransform : Transform
    {
        public enum Axis { Horizontal, Vertical }

        public Vector2 anchorMin = new Vector2(0.5f, 0.5f);
        public Vector2 anchorMax = new Vector2(0.5f, 0.5f);
        public Vector2 pivot = new Vector2(0.5f, 0.5f);
        public Vector2 sizeDelta = new Vector2(100f, 100f);
        public Vector2 anchoredPosition;

        private Vector2 ParentSize => parent is RectTransform p ? p.rect.size : Vector2.zero;

        public Rect rect
        {
            get
            {
                Vector2 s = sizeDelta + Vector2.Scale(anchorMax - anchorMin, ParentSize);
                return new Rect(-pivot.x * s.x, -pivot.y * s.y, s.x, s.y);
            }
        }

        public Vector2 offsetMin
        {
            get => anchoredPosition - Vector2.Scale(sizeDelta, pivot);
            set
            {
                Vector2 d = value - offsetMin;
                sizeDelta -= d;
                anchoredPosition += Vector2.Scale(d, Vector2.one - pivot);
            }
        }

        public Vector2 offsetMax
        {
            get => anchoredPosition + Vector2.Scale(sizeDelta, Vector2.one - pivot);
            set
            {
                Vector2 d = value - offsetMax;
                sizeDelta += d;
                anchoredPosition += Vector2.Scale(d, pivot);
            }
        }

        internal override Vector3 LocalPoint
        {
            get
            {
                if (!(parent is RectTransform p)) return new Vector3(anchoredPosition.x, anchoredPosition.y, localPosition.z);
                Rect pr = p.rect;
                float ax = anchorMin.x + (anchorMax.x - anchorMin.x) * pivot.x;
                float ay = anchorMin.y + (anchorMax.y - anchorMin.y) * pivot.y;
                return new Vector3(pr.x + ax * pr.width + anchoredPosition.x, pr.y + ay * pr.height + anchoredPosition.y, localPosition.z);
            }
        }

        internal override void MoveLocal(Vector3 d)
        {
            anchoredPosition += new Vector2(d.x, d.y);
            localPosition.z += d.z;
        }

        /// <summary>Fills the four world corners: bottom-left, top-left, top-right, bottom-right.</summary>
        public void GetWorldCorners(Vector3[] corners)
        {
            Rect r = rect;
            Vector3 p = position, s = lossyScale;
            corners[0] = p + new Vector3(r.xMin * s.x, r.yMin * s.y, 0f);
            corners[1] = p + new Vector3(r.xMin * s.x, r.yMax * s.y, 0f);
            corners[2] = p + new Vector3(r.xMax * s.x, r.yMax * s.y, 0f);
            corners[3] = p + new Vector3(r.xMax * s.x, r.yMin * s.y, 0f);
        }

        public void SetSizeWithCurrentAnchors(Axis axis, float size)
        {
            int i = (int)axis;
            sizeDelta[i] = size - (anchorMax[i] - anchorMin[i]) * ParentSize[i];
        }
    }

    public static class RectTransformUtility
    {
        /// <summary>The stand-in's screen is its world plane, so a point maps to its own x and y.</summary>
        public static Vector2 WorldToScreenPoint(Camera cam, Vector3 worldPoint) => new Vector2(worldPoint.x, worldPoint.y);
    }

    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public static Vector2 zero => new Vector2(0f, 0f);
        public static Vector2 one => new Vector2(1f, 1f);
        /// <summary>
        /// Any index other than 0 reads or writes y; Unity throws for an index outside 0 and 1.
        /// </summary>
        public float this[int i] { get => i == 0 ? x : y; set { if (i == 0) x = value; else y = value; } }
        public static Vector2 Scale(Vector2 a, Vector2 b) => new Vector2(a.x * b.x, a.y * b.y);
        public static Vector2 operator +(Vector2 a, Vector2 b) => new Vector2(a.x + b.x, a.y + b.y);
        public static Vector2 operator -(Vector2 a, Vector2 b) => new Vector2(a.x - b.x, a.y - b.y);
        public static Vector2 operator *(Vector2 a, float d) => new Vector2(a.x * d, a.y * d);
        public static implicit operator Vector3(Vector2 v) => new Vector3(v.x, v.y, 0f);
        public static implicit operator Vector2(Vector3 v) => new Vector2(v.x, v.y);
        /// <summary>
        /// Each part prints with the default float format of the current culture; Unity prints a
        /// fixed number of decimals.
        /// </summary>
        public override string ToString() => "(" + x + ", " + y + ")";
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 zero => new Vector3(0f, 0f, 0f);
        public static Vector3 one => new Vector3(1f, 1f, 1f);
        public static Vector3 Scale(Vector3 a, Vector3 b) => new Vector3(a.x * b.x, a.y * b.y, a.z * b.z);
        public static float Distance(Vector3 a, Vector3 b) => (float)Math.Sqrt((a.x - b.x) * (a.x - b.x) + (a.y - b.y) * (a.y - b.y) + (a.z - b.z) * (a.z - b.z));
        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public override string ToString() => "(" + x + ", " + y + ", " + z + ")";
    }

    public struct Quaternion
    {
        public static Quaternion identity => new Quaternion();
    }

    /// <summary>Holds the scale part only: the stand-in draws no pixels.</summary>
    public struct Matrix4x4
    {
        public Vector3 scale;
        public static Matrix4x4 TRS(Vector3 pos, Quaternion q, Vector3 s) => new Matrix4x4 { scale = s };
    }

    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
        public float xMin => x;
        public float yMin => y;
        public float xMax => x + width;
        public float yMax => y + height;
        public Vector2 size => new Vector2(width, height);
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a = 1f) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color white => new Color(1f, 1f, 1f, 1f);
    }

    public struct Color32
    {
        public byte r, g, b, a;
    }

    public static class Mathf
    {
        public static float Max(float a, float b) => Math.Max(a, b);
        public static int Max(int a, int b) => Math.Max(a, b);
        public static float Min(float a, float b) => Math.Min(a, b);
        public static int Min(int a, int b) => Math.Min(a, b);
        public static float Abs(float v) => Math.Abs(v);
        public static int Abs(int v) => Math.Abs(v);
        public static float Clamp(float v, float min, float max) => v < min ? min : v > max ? max : v;
        public static int Clamp(int v, int min, int max) => v < min ? min : v > max ? max : v;
        public static float Clamp01(float v) => Clamp(v, 0f, 1f);
        public static float Round(float v) => (float)Math.Round(v, MidpointRounding.ToEven);
        public static int RoundToInt(float v) => (int)Math.Round(v, MidpointRounding.ToEven);
        public static float Floor(float v) => (float)Math.Floor(v);
        public static int FloorToInt(float v) => (int)Math.Floor(v);
        public static float Ceil(float v) => (float)Math.Ceiling(v);
        public static float Pow(float f, float p) => (float)Math.Pow(f, p);
        public static float Lerp(float a, float b, float t) => a + (b - a) * Clamp01(t);
        public static bool Approximately(float a, float b) => Math.Abs(b - a) < Math.Max(1E-06f * Math.Max(Math.Abs(a), Math.Abs(b)), 1.1754944E-38f * 8f);
    }

    public static class Time
    {
        public static int frameCount { get; internal set; }
        public static float deltaTime { get; internal set; }
        public static float unscaledDeltaTime { get; internal set; }
        public static float unscaledTime { get; internal set; }
    }

    public static class Screen
    {
        /// <summary>
        /// A fixed 1920 by 1080 that any code may set; in Unity both are read-only and follow the
        /// game window.
        /// </summary>
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
    }

    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.All<T>().ToArray();
    }

    public enum TextureFormat { RGBA32 }
    public enum FilterMode { Point, Bilinear }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum FontStyle { Normal, Bold }
    public enum TextAnchor { MiddleLeft, MiddleCenter, MiddleRight }
    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }

    public class Texture2D : Object
    {
        private readonly Color[] pixels;
        public readonly int width, height;
        public FilterMode filterMode;
        public TextureWrapMode wrapMode;
        public Texture2D(int width, int height) { this.width = width; this.height = height; pixels = new Color[width * height]; }
        public Texture2D(int width, int height, TextureFormat format, bool mipChain) : this(width, height) { }
        public void SetPixel(int x, int y, Color c) { pixels[y * width + x] = c; }
        public void SetPixels32(Color32[] colors)
        {
            for (int i = 0; i < colors.Length; i++) pixels[i] = new Color(colors[i].r / 255f, colors[i].g / 255f, colors[i].b / 255f, colors[i].a / 255f);
        }
        public void Apply() { }
    }

    public class Sprite : Object
    {
        public Texture2D texture;
        /// <summary>
        /// Only the texture is kept: rect, pivot and pixelsPerUnit are dropped, while a Unity
        /// sprite keeps all three.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit) => new Sprite { texture = texture };
    }

    public class Font : Object
    {
        public int fontSize;
        public static Font CreateDynamicFontFromOSFont(string[] fontnames, int size) => new Font { name = fontnames[0], fontSize = size };
    }

    public class Animator : Behaviour
    {
        public float speed = 1f;
    }

    public class Camera : Behaviour { }

    public class Canvas : Behaviour
    {
        public RenderMode renderMode;
        public int sortingOrder;
        public Camera worldCamera;
        /// <summary>The stand-in lays out at once, so there is nothing to flush.</summary>
        public static void ForceUpdateCanvases() { }
    }

    public class CanvasGroup : Behaviour
    {
        public float alpha = 1f;
        public bool blocksRaycasts = true;
        public bool interactable = true;
    }
}
