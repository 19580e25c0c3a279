// Stand-in for the Unity engine (UnityEngine, UnityEngine.UI): a registry of live objects, game objects with components
// and a hierarchy, and a host call that runs a frame. Only what DalriFen and the other stand-ins use.
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    /// <summary>
    /// Unlike Unity's Object, this class does not overload ==, so a destroyed object does not
    /// compare equal to null; only Alive tells it apart.
    /// </summary>
    public class Object
    {
        static readonly List<Object> live = new List<Object>();
        public virtual string name { get; set; } = "";
        public Object() { live.Add(this); }
        internal bool Alive => live.Contains(this);
        internal static List<T> Live<T>() => live.OfType<T>().ToList();
        internal virtual void Destroyed() { }
        public static void Destroy(Object obj)
        {
            // Removal happens at once here; Unity delays Destroy until the end of the current
            // frame.
            if (obj != null && live.Remove(obj)) obj.Destroyed();
        }
        public static T FindFirstObjectByType<T>() where T : Object
        {
            return live.OfType<T>().FirstOrDefault(o => !(o is Component c) || c.gameObject.activeInHierarchy);
        }
    }

    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object { return Object.Live<T>().ToArray(); }
    }

    public sealed class GameObject : Object
    {
        readonly List<Component> components = new List<Component>();
        public Transform transform { get; }
        public bool activeSelf { get; private set; } = true;
        public bool activeInHierarchy => activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        public Scene scene => new Scene(Alive);
        public GameObject(string name = "", params Type[] components)
        {
            this.name = name;
            transform = components.Contains(typeof(RectTransform)) ? new RectTransform() : new Transform();
            Attach(transform);
        }
        void Attach(Component component) { component.gameObject = this; components.Add(component); }
        internal void Detach(Component component) { components.Remove(component); }
        /// <summary>
        /// Only sets the flag; Unity also sends OnEnable or OnDisable to the object's behaviours.
        /// </summary>
        public void SetActive(bool value) { activeSelf = value; }
        public T AddComponent<T>() where T : Component, new()
        {
            T component = new T();
            Attach(component);
            // Awake runs here even on an inactive GameObject, while Unity calls it only once the
            // object is active; this stub never sends OnEnable or Start.
            if (component is MonoBehaviour behaviour) behaviour.Call("Awake");
            return component;
        }
        public T GetComponent<T>() { return components.OfType<T>().FirstOrDefault(); }
        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy) return new T[0];
            return components.OfType<T>().Concat(transform.Children.SelectMany(c => c.gameObject.GetComponentsInChildren<T>(includeInactive))).ToArray();
        }
        internal override void Destroyed()
        {
            foreach (Transform child in transform.Children) Destroy(child.gameObject);
            foreach (Component component in components.ToArray()) Destroy(component);
            transform.parent = null;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }
        internal override void Destroyed() { gameObject.Detach(this); }
    }

    public class Transform : Component
    {
        readonly List<Transform> children = new List<Transform>();
        Transform parentTransform;
        public Vector3 position;
        internal Transform[] Children => children.ToArray();
        public Transform parent
        {
            get => parentTransform;
            set { parentTransform?.children.Remove(this); parentTransform = value; value?.children.Add(this); }
        }
        public Transform Find(string name) { return children.FirstOrDefault(c => c.name == name); }
    }

    public class RectTransform : Transform
    {
        public Vector2 anchoredPosition;
    }

    public class Behaviour : Component
    {
        public bool enabled = true;
    }

    public class MonoBehaviour : Behaviour
    {
        // Unity calls these messages by name, private ones too.
        internal void Call(string message)
        {
            GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, Type.EmptyTypes)
                ?.Invoke(this, BindingFlags.DoNotWrapExceptions, null, null, null);
        }
        internal override void Destroyed() { base.Destroyed(); Call("OnDestroy"); }
    }

    public static class Time
    {
        public static float realtimeSinceStartup { get; private set; }
        public static float deltaTime { get; private set; }
        /// <summary>
        /// Host call: runs one frame of the given length, FixedUpdate and then Update on every live, active MonoBehaviour.
        /// </summary>
        public static void Frame(float seconds)
        {
            realtimeSinceStartup += seconds;
            deltaTime = seconds;
            foreach (string message in new[] { "FixedUpdate", "Update" })
                foreach (MonoBehaviour behaviour in Object.Live<MonoBehaviour>())
                    if (behaviour.Alive && behaviour.enabled && behaviour.gameObject.activeInHierarchy) behaviour.Call(message);
        }
    }

    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public static Vector2 operator +(Vector2 a, Vector2 b) { return new Vector2(a.x + b.x, a.y + b.y); }
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a) { this.r = r; this.g = g; this.b = b; this.a = a; }
    }

    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
    }

    public enum TextureFormat { RGBA32 = 4 }

    public class Texture : Object
    {
        public int width, height;
    }

    public sealed class Texture2D : Texture
    {
        public Texture2D(int width, int height, TextureFormat format, bool mipChain) { this.width = width; this.height = height; }
    }

    public static class ImageConversion
    {
        static readonly byte[] PngSignature = { 137, 80, 78, 71, 13, 10, 26, 10 };
        /// <summary>
        /// Reads the size from a PNG's header; pixels are not decoded. False when the data is no PNG.
        /// </summary>
        public static bool LoadImage(Texture2D tex, byte[] data, bool markNonReadable)
        {
            if (data == null || data.Length < 24 || !data.Take(8).SequenceEqual(PngSignature)) return false;
            tex.width = BinaryPrimitives.ReadInt32BigEndian(data.AsSpan(16));
            tex.height = BinaryPrimitives.ReadInt32BigEndian(data.AsSpan(20));
            return true;
        }
    }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        /// <summary>
        /// Rect, pivot and pixelsPerUnit are ignored; Unity uses them for the sprite's region and
        /// size.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit) { return new Sprite { texture = texture }; }
    }

    public class Light : Behaviour
    {
        public Color color;
        public float intensity = 1f;
    }

    public static class RenderSettings
    {
        public static Color fogColor, ambientLight;
        public static float fogDensity;
    }

    public static class Application
    {
        public static readonly List<string> OpenedUrls = new List<string>();
        /// <summary>
        /// Only records the address; Unity opens it in the system browser.
        /// </summary>
        public static void OpenURL(string url) { OpenedUrls.Add(url); }
    }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        readonly bool valid;
        internal Scene(bool valid) { this.valid = valid; }
        public bool IsValid() { return valid; }
    }
}

namespace UnityEngine.UI
{
    public class Graphic : MonoBehaviour
    {
        public RectTransform rectTransform => transform as RectTransform;
    }

    public class Image : Graphic
    {
        public Sprite sprite;
    }

    public class RawImage : Graphic
    {
        public Texture texture;
    }

    public class Dropdown : MonoBehaviour { }

    public class Button : MonoBehaviour
    {
        public ButtonClickedEvent onClick = new ButtonClickedEvent();

        public class ButtonClickedEvent
        {
            readonly List<Action> listeners = new List<Action>();
            public void AddListener(Action call) { listeners.Add(call); }
            public void Invoke() { foreach (Action call in listeners) call(); }
        }
    }
}
