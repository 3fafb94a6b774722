// Stand-in for UnityEngine's object model: GameObjects with components, a Transform hierarchy with
// positions and scales (rotation stays identity), RectTransform rects from sizeDelta and pivot,
// renderer and collider bounds in world space, an orthographic camera, Instantiate and Destroy.
// State lives behind the object's Pointer (see Il2CppInterop.cs); Unity objects compare by pointer
// and a destroyed object equals null.
using System.Collections;
using Il2CppInterop.Runtime.InteropTypes;

namespace UnityEngine
{
    public class Object : Il2CppObjectBase
    {
        public Object() { }
        public Object(IntPtr pointer) : base(pointer) { }

        public virtual string name { get => Get(""); set => Set(value); }

        private static bool Gone(Object o) => o is null || o.Destroyed;

        public static bool operator ==(Object a, Object b) =>
            Gone(a) || Gone(b) ? Gone(a) && Gone(b) : a.Pointer == b.Pointer;

        public static bool operator !=(Object a, Object b) => !(a == b);

        public override bool Equals(object other) => other is Object o ? this == o : other is null && Destroyed;

        public override int GetHashCode() => Pointer.GetHashCode();

        // Destroying a GameObject takes its components and children with it and detaches it.
        public static void Destroy(Object obj)
        {
            // Destruction takes effect at once here, while Unity defers it to the end of the
            // current frame, so an object destroyed in Update still exists for the rest of that
            // frame in Unity.
            if (Gone(obj)) return;
            if (obj is GameObject go)
            {
                go.transform.SetParent(null, false);
                foreach (var child in go.Descendants()) child.DestroyComponents();
            }
            else if (obj is Component component) component.gameObject.Components.Remove(component);
            obj.Destroyed = true;
        }

        // Clones the original's whole GameObject tree under parent and returns the clone of the
        // original (the GameObject or the same component of the copy). References inside the tree
        // point to the copies.
        public static Object Instantiate(Object original, Transform parent, bool instantiateInWorldSpace)
        {
            var root = original as GameObject ?? ((Component)original).gameObject;
            var map = new Dictionary<IntPtr, Object>();
            foreach (var go in root.Descendants())
            {
                map[go.Pointer] = (Object)go.Copy();
                foreach (var component in go.Components) map[component.Pointer] = (Object)component.Copy();
            }
            object Swap(object value) => value switch
            {
                Object o when map.TryGetValue(o.Pointer, out var copy) => copy,
                IList list when value.GetType().IsGenericType => Remapped(list, Swap),
                _ => value
            };
            foreach (var copy in map.Values) copy.Remap(Swap);
            var clone = (GameObject)map[root.Pointer];
            clone.transform.SetParent(null, false);
            clone.transform.SetParent(parent, instantiateInWorldSpace);
            // Cloned behaviours only join the stub's loop; Unity would also call Awake and
            // OnEnable on active clones, which never happens here.
            foreach (var behaviour in map.Values.OfType<MonoBehaviour>()) PlayerLoop.Add(behaviour);
            return map[original.Pointer];
        }

        private static IList Remapped(IList list, Func<object, object> map)
        {
            var copy = (IList)Activator.CreateInstance(list.GetType());
            foreach (var item in list) copy.Add(map(item));
            return copy;
        }
    }

    public sealed class GameObject : Object
    {
        public GameObject(IntPtr pointer) : base(pointer) { }

        public GameObject(string name) : this(name, false) { }

        internal GameObject(string name, bool rect)
        {
            this.name = name;
            Components = new List<Component>();
            transform = rect ? AddComponent<RectTransform>() : AddComponent<Transform>();
        }

        internal List<Component> Components { get => Get<List<Component>>(); private set => Set(value); }

        public Transform transform { get => Get<Transform>(); private set => Set(value); }
        public int layer { get => Get(0); set => Set(value); }
        public bool activeSelf { get => Get(true); private set => Set(value); }
        public bool activeInHierarchy => activeSelf && (transform.parent is not { } p || p.gameObject.activeInHierarchy);

        /// <summary>
        /// Only the flag is stored; Unity also calls OnEnable or OnDisable on the object's
        /// behaviours when this changes.
        /// </summary>
        public void SetActive(bool value) => activeSelf = value;

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        internal Component AddComponent(Type type)
        {
            var component = (Component)Activator.CreateInstance(type, Allocate(type));
            component.gameObject = this;
            Components.Add(component);
            if (component is MonoBehaviour behaviour) PlayerLoop.Add(behaviour);
            return component;
        }

        public T GetComponent<T>() => Components.OfType<T>().FirstOrDefault();

        // This object and every object below it, parents first.
        internal IEnumerable<GameObject> Descendants()
        {
            yield return this;
            foreach (var child in transform.Children.ToArray())
                foreach (var go in child.gameObject.Descendants()) yield return go;
        }

        internal void DestroyComponents()
        {
            foreach (var component in Components) component.Destroyed = true;
            Destroyed = true;
        }
    }

    public class Component : Object
    {
        public Component(IntPtr pointer) : base(pointer) { }

        public GameObject gameObject { get => Get<GameObject>(); internal set => Set(value); }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }

        public T GetComponent<T>() => gameObject.GetComponent<T>();

        public T GetComponentInChildren<T>(bool includeInactive) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();

        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.Descendants()
            .Where(go => includeInactive || go.activeInHierarchy)
            .SelectMany(go => go.Components.OfType<T>()).ToArray();
    }

    public class Transform : Component
    {
        public Transform(IntPtr pointer) : base(pointer) { }

        public Transform parent { get => Get<Transform>(); private set => Set(value); }
        internal List<Transform> Children => Get<List<Transform>>() ?? SetChildren(new());
        public Vector3 localPosition { get => Get<Vector3>(); set => Set(value); }
        public Vector3 localScale { get => Get(Vector3.one); set => Set(value); }
        /// <summary>
        /// Assigned rotations are dropped, unlike Unity, which stores and applies them.
        /// </summary>
        public Quaternion localRotation { get => Quaternion.identity; set { } }
        public Vector3 position => parent is { } p ? p.TransformPoint(localPosition) : localPosition;
        private Vector3 lossyScale => parent is { } p ? Vector3.Scale(p.lossyScale, localScale) : localScale;

        public Matrix4x4 localToWorldMatrix =>
            (parent is { } p ? p.localToWorldMatrix : Matrix4x4.identity) * Matrix4x4.TS(localPosition, localScale);

        public Matrix4x4 worldToLocalMatrix
        {
            get
            {
                var s = new Vector3(1 / localScale.x, 1 / localScale.y, 1 / localScale.z);
                var inverse = Matrix4x4.TS(Vector3.zero, s) * Matrix4x4.TS(Vector3.zero - localPosition, Vector3.one);
                return parent is { } p ? inverse * p.worldToLocalMatrix : inverse;
            }
        }

        public Vector3 TransformPoint(Vector3 point) => localToWorldMatrix.MultiplyPoint3x4(point);
        public Vector3 InverseTransformPoint(Vector3 point) => worldToLocalMatrix.MultiplyPoint3x4(point);

        public void SetParent(Transform value, bool worldPositionStays)
        {
            var world = position;
            var scale = lossyScale;
            parent?.Children.Remove(this);
            parent = value;
            value?.Children.Add(this);
            if (!worldPositionStays) return;
            var up = value?.lossyScale ?? Vector3.one;
            localPosition = value?.InverseTransformPoint(world) ?? world;
            localScale = new(scale.x / up.x, scale.y / up.y, scale.z / up.z);
        }

        /// <summary>
        /// Only direct children whose name matches exactly are found; Unity's Find also accepts a
        /// slash-separated path into deeper children.
        /// </summary>
        public Transform Find(string name) => Children.FirstOrDefault(child => child.name == name);

        private List<Transform> SetChildren(List<Transform> children)
        {
            Set(children, nameof(Children));
            return children;
        }
    }

    public sealed class RectTransform : Transform
    {
        public RectTransform(IntPtr pointer) : base(pointer) { }

        public Vector2 sizeDelta { get => Get<Vector2>(); set => Set(value); }
        public Vector2 pivot { get => Get(new Vector2(0.5f, 0.5f)); set => Set(value); }
        public Vector2 anchorMin { get => Get(new Vector2(0.5f, 0.5f)); set => Set(value); }
        public Vector2 anchorMax { get => Get(new Vector2(0.5f, 0.5f)); set => Set(value); }

        // Offsets are kept as sizeDelta; the anchors add the parent's size when they stretch.
        public Vector2 offsetMin { get => Get<Vector2>(); set { Set(value); sizeDelta = offsetMax - value; } }
        public Vector2 offsetMax { get => Get<Vector2>(); set { Set(value); sizeDelta = value - offsetMin; } }

        public Rect rect
        {
            get
            {
                var stretch = anchorMax - anchorMin;
                var outer = parent as RectTransform;
                var size = outer == null ? sizeDelta
                    : sizeDelta + new Vector2(stretch.x * outer.rect.width, stretch.y * outer.rect.height);
                return new Rect(-pivot.x * size.x, -pivot.y * size.y, size.x, size.y);
            }
        }
    }

    public class Behaviour : Component
    {
        public Behaviour(IntPtr pointer) : base(pointer) { }

        public bool enabled { get => Get(true); set => Set(value); }
        public bool isActiveAndEnabled => enabled && gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        public MonoBehaviour(IntPtr pointer) : base(pointer) { }
    }

    // World-space box of a local rectangle under a transform (no rotation, so the box stays axis
    // aligned).
    internal static class Space
    {
        internal static Bounds World(Transform t, Rect local)
        {
            var a = t.TransformPoint(new Vector3(local.x, local.y, 0));
            var b = t.TransformPoint(new Vector3(local.x + local.width, local.y + local.height, 0));
            return new Bounds(new Vector3((a.x + b.x) / 2, (a.y + b.y) / 2, a.z),
                new Vector3(Math.Abs(b.x - a.x), Math.Abs(b.y - a.y), 0));
        }
    }

    public class Renderer : Component
    {
        public Renderer(IntPtr pointer) : base(pointer) { }

        public bool enabled { get => Get(true); set => Set(value); }
        public int sortingLayerID { get => Get(0); set => Set(value); }
        public int sortingOrder { get => Get(0); set => Set(value); }

        // A renderer draws its object's rect; a plain transform draws a unit square.
        public virtual Bounds bounds => Space.World(transform,
            transform is RectTransform r ? r.rect : new Rect(-0.5f, -0.5f, 1, 1));
    }

    public sealed class SpriteRenderer : Renderer
    {
        public SpriteRenderer(IntPtr pointer) : base(pointer) { }

        public Sprite sprite { get => Get<Sprite>(); set => Set(value); }
        public Color color { get => Get(Color.white); set => Set(value); }

        public override Bounds bounds => sprite == null ? default : Space.World(transform, sprite.Area);
    }

    public abstract class Collider2D : Behaviour
    {
        protected Collider2D(IntPtr pointer) : base(pointer) { }

        public Vector2 offset { get => Get<Vector2>(); set => Set(value); }
        public abstract Bounds bounds { get; }
    }

    public sealed class BoxCollider2D : Collider2D
    {
        public BoxCollider2D(IntPtr pointer) : base(pointer) { }

        public Vector2 size { get => Get<Vector2>(); set => Set(value); }
        public bool autoTiling { get => Get(false); set => Set(value); }
        /// <summary>
        /// edgeRadius and autoTiling are stored but never change the bounds here, while Unity grows
        /// the collider by edgeRadius.
        /// </summary>
        public float edgeRadius { get => Get(0f); set => Set(value); }

        public override Bounds bounds =>
            Space.World(transform, new Rect(offset.x - size.x / 2, offset.y - size.y / 2, size.x, size.y));
    }

    // An orthographic camera: world units to screen pixels around the camera's position.
    public sealed class Camera : Behaviour
    {
        public Camera(IntPtr pointer) : base(pointer) { }

        internal float PixelsPerUnit { get => Get(1f); set => Set(value); }
        internal static Camera Main;

        /// <summary>
        /// Returns whatever was assigned to Main; Unity instead searches for the first enabled
        /// camera tagged MainCamera.
        /// </summary>
        public static Camera main => Main;

        public Vector3 WorldToScreenPoint(Vector3 p)
        {
            var c = transform.position;
            return new((p.x - c.x) * PixelsPerUnit + Screen.width / 2f, (p.y - c.y) * PixelsPerUnit + Screen.height / 2f, p.z - c.z);
        }

        public Vector3 ScreenToWorldPoint(Vector3 s)
        {
            var c = transform.position;
            return new((s.x - Screen.width / 2f) / PixelsPerUnit + c.x, (s.y - Screen.height / 2f) / PixelsPerUnit + c.y, s.z + c.z);
        }

        public Vector3 WorldToViewportPoint(Vector3 p)
        {
            var s = WorldToScreenPoint(p);
            return new(s.x / Screen.width, s.y / Screen.height, s.z);
        }

        public Vector3 ViewportToWorldPoint(Vector3 v) => ScreenToWorldPoint(new(v.x * Screen.width, v.y * Screen.height, v.z));
    }

    public class Texture : Object
    {
        public Texture() { }
        public Texture(IntPtr pointer) : base(pointer) { }
    }

    public sealed class Texture2D : Texture
    {
        public Texture2D(IntPtr pointer) : base(pointer) { }
        private Texture2D() { }

        public static Texture2D whiteTexture { get; } = new();
    }

    public enum SpriteMeshType { FullRect }

    public sealed class Sprite : Object
    {
        public Sprite(IntPtr pointer) : base(pointer) { }
        private Sprite() { }

        // The sprite's rectangle in its own units, around its pivot.
        internal Rect Area { get => Get<Rect>(); private set => Set(value); }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude, SpriteMeshType meshType)
        {
            var size = rect.size * (1 / pixelsPerUnit);
            return new Sprite { Area = new Rect(-pivot.x * size.x, -pivot.y * size.y, size.x, size.y) };
        }
    }

    public sealed class Font : Object
    {
        public Font() { }
        public Font(IntPtr pointer) : base(pointer) { }

        // Builds a font from system families; nothing is rendered here, so there is nothing to build.
        public static void Internal_CreateDynamicFont(Font font, Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStringArray names, int size) { }
    }

    public static class Screen
    {
        /// <summary>
        /// Fixed at 1280 by 720 here; Unity reports the current window or display size.
        /// </summary>
        public static int width => 1280;
        public static int height => 720;
    }

    public static class Time
    {
        /// <summary>
        /// Starts when Time is first touched, not when the application starts as in Unity.
        /// </summary>
        private static readonly System.Diagnostics.Stopwatch clock = System.Diagnostics.Stopwatch.StartNew();

        public static float realtimeSinceStartup => (float)clock.Elapsed.TotalSeconds;
        public static int frameCount { get; internal set; }
    }

    // The example's mouse: position in screen pixels (origin bottom left), main button and wheel.
    public static class Input
    {
        internal static bool Button;
        internal static float Wheel;

        public static Vector3 mousePosition { get; internal set; }
        public static Vector2 mouseScrollDelta => new(0, Wheel);

        /// <summary>
        /// Only the left button can read as pressed here; Unity reports buttons 1 and 2 as well.
        /// </summary>
        public static bool GetMouseButton(int button) => button == 0 && Button;
    }

    public static class Cursor
    {
        // The game hides the system cursor in the lobby.
        public static bool visible => false;
    }

    public static class Application
    {
        /// <summary>
        /// Always true here, while Unity reports false once the window loses focus.
        /// </summary>
        public static bool isFocused => true;
    }
}

namespace UnityEngine.Events
{
    public sealed class UnityEvent { }
}
