/*
 * Stand-in for the Unity engine's core (namespace UnityEngine), which the plug-in runs inside and
 * which cannot be had here. It holds only what the plug-in, the example host and the tests call: the
 * object and component model, a translation-only RectTransform hierarchy, plain values, and textures
 * whose pixels live on the CPU. PlayerLoop.RunFrame is the host's call that runs one frame.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public class Object
    {
        private bool destroyed;

        public virtual string name { get; set; }

        /// <summary>
        /// False for null and for destroyed objects.
        /// </summary>
        public static implicit operator bool(Object target) => target is not null && !target.destroyed;

        /// <summary>
        /// Destroys at once; a GameObject takes its components and children with it.
        /// </summary>
        public static void Destroy(Object target)
        {
            if (target) target.Release();
        }

        internal virtual void Release() => destroyed = true;

        /// <summary>
        /// Copies the object with its children and components under parent; fields of the copies
        /// that pointed into the original point into the copy.
        /// </summary>
        public static GameObject Instantiate(GameObject original, Transform parent)
        {
            Dictionary<Object, Object> copies = new Dictionary<Object, Object>();
            GameObject copy = original.Copy(copies);
            foreach (Object clone in copies.Values)
                for (System.Type type = clone.GetType(); type != typeof(Object); type = type.BaseType)
                    foreach (FieldInfo field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                        if (field.GetValue(clone) is Object target && copies.TryGetValue(target, out Object moved)) field.SetValue(clone, moved);
            copy.name = original.name + "(Clone)";
            copy.transform.SetParent(parent, false);
            return copy;
        }

        internal Object Clone() => (Object)MemberwiseClone();
    }

    public sealed class GameObject : Object
    {
        internal List<Component> components = new List<Component>();
        private bool active = true;

        /// <summary>
        /// Adds the given components, a RectTransform in place of the Transform, then calls Awake
        /// on the behaviours.
        /// </summary>
        public GameObject(string name, params System.Type[] components)
        {
            this.name = name;
            Attach((Component)Activator.CreateInstance(components.Contains(typeof(RectTransform)) ? typeof(RectTransform) : typeof(Transform), true));
            foreach (System.Type type in components) if (type != typeof(RectTransform)) Attach((Component)Activator.CreateInstance(type, true));
            foreach (MonoBehaviour behaviour in this.components.OfType<MonoBehaviour>().ToArray()) behaviour.Send("Awake");
        }

        public Transform transform => (Transform)components[0];
        public bool activeSelf => active;
        public bool activeInHierarchy => active && (transform.parent is null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value) => active = value;

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();

        private void Attach(Component component)
        {
            component.gameObject = this;
            components.Add(component);
            if (component is MonoBehaviour behaviour) MonoBehaviour.live.Add(behaviour);
        }

        internal GameObject Copy(Dictionary<Object, Object> copies)
        {
            GameObject copy = (GameObject)Clone();
            copies[this] = copy;
            copy.components = new List<Component>();
            foreach (Component component in components)
            {
                Component twin = (Component)component.Clone();
                copies[component] = twin;
                copy.Attach(twin);
            }
            copy.transform.Detach();
            foreach (Transform child in transform) child.gameObject.Copy(copies).transform.SetParent(copy.transform, false);
            return copy;
        }

        internal override void Release()
        {
            base.Release();
            transform.SetParent(null, false);
            foreach (Transform child in transform) Destroy(child.gameObject);
            foreach (Component component in components) component.Release();
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }

        public T GetComponent<T>() => gameObject.GetComponent<T>();

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            List<T> found = new List<T>();
            Collect(transform, includeInactive, found);
            return found.ToArray();
        }

        private static void Collect<T>(Transform node, bool includeInactive, List<T> found)
        {
            if (!includeInactive && !node.gameObject.activeInHierarchy) return;
            found.AddRange(node.gameObject.components.OfType<T>());
            foreach (Transform child in node) Collect(child, includeInactive, found);
        }
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
        public bool isActiveAndEnabled => enabled && gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        internal static readonly List<MonoBehaviour> live = new List<MonoBehaviour>();

        /// <summary>
        /// Calls the behaviour's own message method (Awake, LateUpdate, OnDestroy) when it has one.
        /// </summary>
        internal void Send(string message) => GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, System.Type.EmptyTypes)?.Invoke(this, null);

        internal override void Release()
        {
            base.Release();
            live.Remove(this);
            Send("OnDestroy");
        }
    }

    /// <summary>
    /// The host's call that runs one frame: advances Time, then calls each live behaviour's
    /// LateUpdate.
    /// </summary>
    public static class PlayerLoop
    {
        public static void RunFrame(float deltaTime = 0.02f)
        {
            Time.unscaledTime += deltaTime;
            Time.frameCount++;
            foreach (MonoBehaviour behaviour in MonoBehaviour.live.ToArray()) if (behaviour && behaviour.isActiveAndEnabled) behaviour.Send("LateUpdate");
        }
    }

    public static class Time
    {
        public static float unscaledTime { get; internal set; }
        public static int frameCount { get; internal set; }
    }

    /// <summary>
    /// A translation-only hierarchy: no rotation, and scale 1 throughout.
    /// </summary>
    public class Transform : Component, IEnumerable
    {
        private Transform parentTransform;
        private List<Transform> children = new List<Transform>();
        private Vector3 local;

        public Transform parent => parentTransform;
        public virtual Vector3 localPosition { get => local; set => local = value; }
        public Vector3 position => parentTransform is null ? localPosition : parentTransform.position + localPosition;

        public void SetParent(Transform parent, bool worldPositionStays)
        {
            Vector3 world = position;
            parentTransform?.children.Remove(this);
            parentTransform = parent;
            parent?.children.Add(this);
            if (worldPositionStays) localPosition = world - (parent is null ? default : parent.position);
        }

        public Transform Find(string name) => children.FirstOrDefault(child => child.name == name);
        public IEnumerator GetEnumerator() => children.ToArray().GetEnumerator();
        public Vector3 TransformVector(Vector3 vector) => vector;
        public Vector3 InverseTransformVector(Vector3 vector) => vector;
        public Vector3 InverseTransformPoint(Vector3 point) => point - position;

        internal void Detach()
        {
            parentTransform = null;
            children = new List<Transform>();
        }
    }

    /// <summary>
    /// Keeps anchors, pivot, sizeDelta and anchoredPosition; the local position is the pivot's,
    /// measured from the parent's pivot.
    /// </summary>
    public sealed class RectTransform : Transform
    {
        public Vector2 anchorMin = new Vector2(.5f, .5f), anchorMax = new Vector2(.5f, .5f), pivot = new Vector2(.5f, .5f), sizeDelta, anchoredPosition;

        private Vector2 ParentSize => parent is RectTransform rect ? rect.Size : Vector2.zero;
        private Vector2 Size => ParentSize * (anchorMax - anchorMin) + sizeDelta;
        private Vector2 Reference => Anchor(anchorMin + (anchorMax - anchorMin) * pivot);

        public override Vector3 localPosition { get => Reference + anchoredPosition; set => anchoredPosition = (Vector2)value - Reference; }
        public Vector2 offsetMin { set => SetCorners(Anchor(anchorMin) + value, Corner(Vector2.one)); }
        public Vector2 offsetMax { set => SetCorners(Corner(Vector2.zero), Anchor(anchorMax) + value); }

        /// <summary>
        /// Fills corners with the world positions of bottom-left, top-left, top-right and
        /// bottom-right.
        /// </summary>
        public void GetWorldCorners(Vector3[] corners)
        {
            Vector3 origin = position - localPosition;
            corners[0] = origin + (Vector3)Corner(Vector2.zero);
            corners[1] = origin + (Vector3)Corner(new Vector2(0, 1));
            corners[2] = origin + (Vector3)Corner(Vector2.one);
            corners[3] = origin + (Vector3)Corner(new Vector2(1, 0));
        }

        /// <summary>
        /// A point given in fractions of the parent's rectangle, in the parent's space.
        /// </summary>
        private Vector2 Anchor(Vector2 point) => ParentSize * (point - (parent is RectTransform rect ? rect.pivot : Vector2.zero));

        /// <summary>
        /// A point given in fractions of this rectangle (zero is bottom-left), in the parent's
        /// space.
        /// </summary>
        private Vector2 Corner(Vector2 point) => (Vector2)localPosition + (point - pivot) * Size;

        private void SetCorners(Vector2 min, Vector2 max)
        {
            sizeDelta = max - min - ParentSize * (anchorMax - anchorMin);
            localPosition = min + (max - min) * pivot;
        }
    }

    public record struct Vector2(float x, float y)
    {
        public static Vector2 zero => default;
        public static Vector2 one => new Vector2(1, 1);
        public static Vector2 operator +(Vector2 a, Vector2 b) => new Vector2(a.x + b.x, a.y + b.y);
        public static Vector2 operator -(Vector2 a, Vector2 b) => new Vector2(a.x - b.x, a.y - b.y);
        public static Vector2 operator *(Vector2 a, Vector2 b) => new Vector2(a.x * b.x, a.y * b.y);
        public static implicit operator Vector3(Vector2 value) => new Vector3(value.x, value.y, 0);
        public static implicit operator Vector2(Vector3 value) => new Vector2(value.x, value.y);
    }

    public record struct Vector3(float x, float y, float z)
    {
        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
    }

    public record struct Rect(float x, float y, float width, float height)
    {
        public float xMin => x;
        public float yMin => y;
        public float xMax => x + width;
        public float yMax => y + height;
        public Vector2 position { get => new Vector2(x, y); set { x = value.x; y = value.y; } }

        public static Rect MinMaxRect(float xmin, float ymin, float xmax, float ymax) => new Rect(xmin, ymin, xmax - xmin, ymax - ymin);
    }

    public record struct Color(float r, float g, float b, float a)
    {
        public static Color white => new Color(1, 1, 1, 1);
    }

    public record struct Color32(byte r, byte g, byte b, byte a);

    public static class Mathf
    {
        public static float Max(float a, float b) => Math.Max(a, b);
        public static float Min(float a, float b) => Math.Min(a, b);
        public static bool Approximately(float a, float b) => Math.Abs(a - b) <= 1e-6f * Math.Max(1, Math.Max(Math.Abs(a), Math.Abs(b)));
        public static int RoundToInt(float value) => (int)Math.Round(value);
    }

    public enum KeyCode { LeftShift, RightShift, LeftControl, RightControl, LeftAlt, RightAlt }

    public enum TextureFormat { RGBA32 }

    public enum RenderTextureFormat { ARGB32 }

    /// <summary>
    /// Pixels are kept row by row from the bottom row up.
    /// </summary>
    public class Texture : Object
    {
        internal Color32[] pixels;

        protected Texture(int width, int height)
        {
            this.width = width;
            this.height = height;
            pixels = new Color32[width * height];
        }

        public int width { get; }
        public int height { get; }
    }

    public sealed class Texture2D : Texture
    {
        private bool readable = true;

        public Texture2D(int width, int height, TextureFormat format, bool mipChain) : base(width, height) { }

        public Color32[] GetPixels32() => readable ? (Color32[])pixels.Clone() : throw new InvalidOperationException("Texture '" + name + "' is not readable.");
        public void SetPixels32(Color32[] colors) => pixels = (Color32[])colors.Clone();

        /// <summary>
        /// Copies the source rectangle of the active render texture into this texture at (x, y).
        /// </summary>
        public void ReadPixels(Rect source, int x, int y)
        {
            RenderTexture from = RenderTexture.active;
            for (int row = 0; row < (int)source.height; row++)
                for (int column = 0; column < (int)source.width; column++)
                    pixels[(y + row) * width + x + column] = from.pixels[((int)source.y + row) * from.width + (int)source.x + column];
        }

        /// <summary>
        /// Uploads the pixels; dropping the CPU copy makes GetPixels32 refuse, as the engine does.
        /// </summary>
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) => readable &= !makeNoLongerReadable;
    }

    public sealed class RenderTexture : Texture
    {
        private RenderTexture(int width, int height) : base(width, height) { }

        public static RenderTexture active { get; set; }

        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format) => new RenderTexture(width, height);
        public static void ReleaseTemporary(RenderTexture texture) => Destroy(texture);
    }

    public static class Graphics
    {
        /// <summary>
        /// Draws the part of source that scale and offset select, in fractions of the source, over
        /// all of target, taking the nearest pixel.
        /// </summary>
        public static void Blit(Texture source, RenderTexture target, Vector2 scale, Vector2 offset)
        {
            for (int y = 0; y < target.height; y++)
                for (int x = 0; x < target.width; x++)
                {
                    int u = (int)(((x + .5f) / target.width * scale.x + offset.x) * source.width);
                    int v = (int)(((y + .5f) / target.height * scale.y + offset.y) * source.height);
                    target.pixels[y * target.width + x] = source.pixels[Math.Clamp(v, 0, source.height - 1) * source.width + Math.Clamp(u, 0, source.width - 1)];
                }
        }
    }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect textureRect { get; private set; }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => new Sprite { texture = texture, textureRect = rect };
    }

    public sealed class Material : Object
    {
    }

    public static class SystemInfo
    {
        public static GraphicsDeviceType graphicsDeviceType { get; set; } = GraphicsDeviceType.Vulkan;
    }
}

namespace UnityEngine.Rendering
{
    public enum GraphicsDeviceType { Null, Vulkan }
}
