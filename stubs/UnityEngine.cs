/*
 * Stand-in for the engine (UnityEngine): objects that live until destroyed and are found by type,
 * game objects with components and a transform hierarchy, one active scene at a time, the frame
 * counter, textures decoded for real from PNG bytes, and Unity's events. No rendering.
 */
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using StbImageSharp;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public class Object : Il2CppSystem.Object
    {
        internal static readonly List<Object> Alive = new();
        private bool _destroyed;

        public Object() => Alive.Add(this);

        public virtual string name { get; set; } = "";

        public HideFlags hideFlags { get; set; }

        /// <summary>False for null and, as in the engine, for an object already destroyed.</summary>
        public static implicit operator bool(Object? obj) => obj is not null && !obj._destroyed;

        public override string ToString() => $"{name} ({GetType().Name})";

        /// <summary>
        /// This returns the oldest live object of the type and includes ScriptableObjects and
        /// objects that would be inactive. Unity searches only active scene objects, in no defined
        /// order.
        /// </summary>
        public static T? FindObjectOfType<T>() where T : Object => Alive.OfType<T>().FirstOrDefault();

        public static Object? FindObjectOfType(Il2CppSystem.Type type) => Alive.FirstOrDefault(type.Managed.IsInstanceOfType);

        public static Il2CppArrayBase<T> FindObjectsOfType<T>() where T : Object => new Il2CppReferenceArray<T>(Alive.OfType<T>().ToArray());

        /// <summary>
        /// The object is destroyed and removed at once, as Unity's DestroyImmediate does. Unity's
        /// Destroy waits until the end of the current frame.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if (obj._destroyed)
            {
                return;
            }

            obj._destroyed = true;
            Alive.Remove(obj);
            obj.Destroying();
        }

        private protected virtual void Destroying() { }
    }

    /// <summary>
    /// frameCount can be set here. In Unity it is read-only and counted by the engine.
    /// </summary>
    public static class Time
    {
        /// <summary>Advanced by the host, once per frame.</summary>
        public static int frameCount { get; set; }
    }

    public sealed class GameObject : Object
    {
        public GameObject(string name)
        {
            this.name = name;
            scene = SceneManager.GetActiveScene();
            transform = AddComponent<Transform>();
        }

        public Scene scene { get; internal set; }

        public Transform transform { get; }

        internal List<Component> Components { get; } = new();

        /// <summary>The first live game object of that name.</summary>
        public static GameObject? Find(string name) => Alive.OfType<GameObject>().FirstOrDefault(g => g.name == name);

        public T AddComponent<T>() where T : Component, new()
        {
            var component = new T { gameObject = this };
            Components.Add(component);
            return component;
        }

        public T? GetComponent<T>() where T : Component => Components.OfType<T>().FirstOrDefault();

        private protected override void Destroying()
        {
            for (int i = transform.childCount - 1; i >= 0; i--)
            {
                Destroy(transform.GetChild(i).gameObject);
            }

            foreach (var component in Components.ToArray())
            {
                Destroy(component);
            }
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; } = null!;

        public override string name
        {
            get => gameObject.name;
            set => gameObject.name = value;
        }

        public Il2CppArrayBase<T> GetComponents<T>() where T : Component => new Il2CppReferenceArray<T>(gameObject.Components.OfType<T>().ToArray());

        private protected override void Destroying() => gameObject.Components.Remove(this);
    }

    public class MonoBehaviour : Component { }

    public class ScriptableObject : Object { }

    public sealed class Transform : Component
    {
        private readonly List<Transform> _children = new();
        private Transform? _parent;

        public Transform? parent
        {
            get => _parent;
            set
            {
                _parent?._children.Remove(this);
                _parent = value;
                value?._children.Add(this);
            }
        }

        public int childCount => _children.Count;

        public Transform GetChild(int index) => _children[index];

        private protected override void Destroying()
        {
            parent = null;
            base.Destroying();
        }
    }

    public struct Color
    {
        public float r, g, b, a;

        public Color(float r, float g, float b, float a = 1f)
        {
            this.r = r;
            this.g = g;
            this.b = b;
            this.a = a;
        }
    }

    public enum TextureFormat { RGBA32 = 4 }

    [Flags]
    public enum HideFlags { HideAndDontSave = 61 }

    public sealed class Texture2D : Object
    {
        private Color[] _pixels;

        /// <summary>
        /// The texture format and mipChain arguments are ignored. Unity uses both to lay out the
        /// texture.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            this.width = width;
            this.height = height;
            _pixels = new Color[width * height];
        }

        public int width { get; private set; }

        public int height { get; private set; }

        public void SetPixel(int x, int y, Color color) => _pixels[y * width + x] = color;

        /// <summary>Uploads the pixels to the GPU, of which there is none here.</summary>
        public void Apply() { }

        internal void Load(ImageResult image)
        {
            width = image.Width;
            height = image.Height;
            _pixels = new Color[width * height];
            for (int i = 0; i < _pixels.Length; i++)
            {
                _pixels[i] = new Color(image.Data[4 * i] / 255f, image.Data[4 * i + 1] / 255f, image.Data[4 * i + 2] / 255f, image.Data[4 * i + 3] / 255f);
            }
        }
    }

    public static class ImageConversion
    {
        /// <summary>Decodes PNG or JPG bytes into the texture, resizing it; false when they are no image.</summary>
        public static bool LoadImage(Texture2D tex, Il2CppStructArray<byte> data)
        {
            try
            {
                tex.Load(ImageResult.FromMemory(data.ToArray(), ColorComponents.RedGreenBlueAlpha));
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}

namespace UnityEngine.SceneManagement
{
    public readonly struct Scene
    {
        internal Scene(int handle, string name)
        {
            Handle = handle;
            this.name = name;
        }

        internal int Handle { get; }

        public string name { get; }

        /// <summary>
        /// A scene counts as loaded only while it is the active one. Unity also reports true for
        /// scenes loaded additively that are not active.
        /// </summary>
        public bool isLoaded => Handle != 0 && SceneManager.GetActiveScene().Handle == Handle;

        public Il2CppArrayBase<GameObject> GetRootGameObjects()
        {
            int handle = Handle;
            return new Il2CppReferenceArray<GameObject>(Object.Alive.OfType<GameObject>().Where(g => g.scene.Handle == handle && g.transform.parent is null).ToArray());
        }
    }

    public static class SceneManager
    {
        private static Scene _active;
        private static int _lastHandle;

        public static Scene GetActiveScene() => _active;

        /// <summary>Destroys the loaded scene's objects and makes a new scene of that name the active one.</summary>
        public static void LoadScene(string sceneName)
        {
            if (_active.isLoaded)
            {
                foreach (var root in _active.GetRootGameObjects())
                {
                    Object.Destroy(root);
                }
            }

            // The old scene's roots are destroyed and the new scene becomes active within this
            // call. Unity completes LoadScene on the next frame.
            _active = new Scene(++_lastHandle, sceneName);
        }
    }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction();

    public delegate void UnityAction<T0>(T0 arg0);

    public class UnityEvent : Il2CppSystem.Object
    {
        private readonly List<UnityAction> _listeners = new();

        public void AddListener(UnityAction call) => _listeners.Add(call);

        public void RemoveListener(UnityAction call) => _listeners.Remove(call);

        public void Invoke()
        {
            foreach (var listener in _listeners.ToArray())
            {
                listener();
            }
        }
    }

    public class UnityEvent<T0> : Il2CppSystem.Object
    {
        private readonly List<UnityAction<T0>> _listeners = new();

        public void AddListener(UnityAction<T0> call) => _listeners.Add(call);

        public void RemoveListener(UnityAction<T0> call) => _listeners.Remove(call);

        public void Invoke(T0 arg0)
        {
            foreach (var listener in _listeners.ToArray())
            {
                listener(arg0);
            }
        }
    }
}
