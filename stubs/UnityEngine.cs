// Stand-in for the Unity engine (UnityEngine, with the Addressables package): not the engine, only the
// members the plugin, the example and the other stand-ins call, working in memory. The host runs the
// frames with MonoBehaviour.RunFrame; asset bundles are read in the text form that AssetBundle describes.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine.ResourceManagement.AsyncOperations;

namespace UnityEngine
{
    public class Object
    {
        public virtual string name { get; set; }

        /// <summary>
        /// Only null counts as false here; Unity's conversion also gives false for a destroyed
        /// object.
        /// </summary>
        public static implicit operator bool(Object obj) => !(obj is null);

        public override string ToString() => name;

        /// <summary>
        /// Copies the object's hierarchy and components; references inside the copied hierarchy,
        /// in lists and arrays too, point at the copy. Active behaviours of the copy are woken.
        /// </summary>
        public static GameObject Instantiate(GameObject original, Transform parent = null)
        {
            var copies = new Dictionary<object, object>();
            foreach (var transform in original.transform.Walk())
            {
                // Each copy keeps the original's name, whereas Unity's Instantiate adds "(Clone)"
                // to the name of the copied root.
                copies[transform.gameObject] = transform.gameObject.MemberwiseClone();
                foreach (var component in transform.gameObject.components) copies[component] = component.MemberwiseClone();
            }
            foreach (var copy in copies.Values) PointAtCopies(copy, copies);
            var root = (GameObject)copies[original];
            root.transform.SetParent(parent);
            foreach (var gameObject in copies.Values.OfType<GameObject>()) gameObject.isAsset = false;
            foreach (var behaviour in copies.Values.OfType<MonoBehaviour>().Where(b => b.gameObject.activeInHierarchy)) behaviour.Wake();
            return root;
        }

        /// <summary>Scenes are never unloaded here, so there is nothing to keep.</summary>
        public static void DontDestroyOnLoad(Object target) { }

        private static void PointAtCopies(object copy, Dictionary<object, object> copies)
        {
            for (var type = copy.GetType(); type != null; type = type.BaseType)
            {
                foreach (var field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    var value = field.GetValue(copy);
                    if (value is Object && copies.TryGetValue(value, out var copied)) field.SetValue(copy, copied);
                    if (!(value is IList list)) continue;
                    var items = value is Array array ? (IList)array.Clone() : (IList)Activator.CreateInstance(value.GetType(), list);
                    for (var i = 0; i < items.Count; i++)
                    {
                        if (items[i] != null && copies.TryGetValue(items[i], out var item)) items[i] = item;
                    }
                    field.SetValue(copy, items);
                }
            }
        }
    }

    public sealed class GameObject : Object
    {
        internal List<Component> components = new List<Component>();
        internal bool isAsset;

        public GameObject() : this("New Game Object") { }

        public GameObject(string name)
        {
            this.name = name;
            Attach(new Transform());
        }

        public Transform transform => (Transform)components[0];
        public bool activeSelf { get; private set; } = true;
        public bool activeInHierarchy => activeSelf && (!transform.parent || transform.parent.gameObject.activeInHierarchy);

        /// <summary>
        /// Only the flag changes: unlike Unity, activating an object does not wake behaviours that
        /// were attached while it was inactive, and no OnEnable or OnDisable is called.
        /// </summary>
        public void SetActive(bool value) => activeSelf = value;

        public T AddComponent<T>() where T : Component => (T)Attach(Activator.CreateInstance<T>());

        /// <summary>Behaviours on active scene objects are woken; those on assets are not.</summary>
        internal Component Attach(Component component)
        {
            component.gameObject = this;
            components.Add(component);
            if (component is MonoBehaviour behaviour && activeInHierarchy && !isAsset) behaviour.Wake();
            return component;
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();

        public bool TryGetComponent<T>(out T component) => (component = GetComponent<T>()) != null;

        public T[] GetComponentsInChildren<T>(bool includeInactive = false) =>
            transform.Walk().Where(t => includeInactive || t.gameObject.activeInHierarchy).SelectMany(t => t.gameObject.components.OfType<T>()).ToArray();

        public T GetComponentInChildren<T>() => GetComponentsInChildren<T>().FirstOrDefault();
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }

        public T GetComponent<T>() => gameObject.GetComponent<T>();

        public bool TryGetComponent<T>(out T component) => gameObject.TryGetComponent(out component);
    }

    public class Transform : Component
    {
        private Transform parentTransform;
        private List<Transform> children = new List<Transform>();
        public Vector3 localPosition;
        public Vector3 localEulerAngles;
        public Vector3 localScale = Vector3.one;

        public Transform parent => parentTransform;

        /// <summary>World position, leaving rotation out.</summary>
        public Vector3 position => parent ? parent.position + Vector3.Scale(parent.lossyScale, localPosition) : localPosition;

        private Vector3 lossyScale => parent ? Vector3.Scale(parent.lossyScale, localScale) : localScale;

        public Transform GetChild(int index) => children[index];

        public Transform Find(string path)
        {
            var found = this;
            foreach (var childName in path.Split('/'))
            {
                found = found.children.FirstOrDefault(child => child.name == childName);
                if (!found) return null;
            }
            return found;
        }

        /// <summary>
        /// Local position and scale stay as they were, as with Unity's SetParent(parent, false);
        /// Unity's one-argument SetParent keeps the world position instead.
        /// </summary>
        internal void SetParent(Transform newParent)
        {
            parentTransform?.children.Remove(this);
            parentTransform = newParent;
            newParent?.children.Add(this);
        }

        /// <summary>This transform, then its descendants depth first.</summary>
        internal IEnumerable<Transform> Walk() => new[] { this }.Concat(children.SelectMany(child => child.Walk()));
    }

    public class MonoBehaviour : Component
    {
        private static readonly List<MonoBehaviour> awake = new List<MonoBehaviour>();
        private bool started;

        internal void Wake()
        {
            started = false;
            awake.Add(this);
            Call("Awake");
        }

        private void Call(string message) =>
            GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null)?.Invoke(this, null);

        /// <summary>
        /// One frame of the host: Start for the awake behaviours on active objects that have not
        /// started, then Update, then LateUpdate. Behaviours woken during the frame begin next frame.
        /// </summary>
        public static void RunFrame(float deltaTime)
        {
            Time.deltaTime = deltaTime;
            var active = awake.Where(behaviour => behaviour.gameObject.activeInHierarchy).ToList();
            foreach (var behaviour in active.Where(behaviour => !behaviour.started))
            {
                behaviour.started = true;
                behaviour.Call("Start");
            }
            active.ForEach(behaviour => behaviour.Call("Update"));
            active.ForEach(behaviour => behaviour.Call("LateUpdate"));
        }
    }

    public class ScriptableObject : Object
    {
        /// <summary>
        /// Only the constructor runs, unlike Unity, which also calls a ScriptableObject's Awake
        /// when creating it.
        /// </summary>
        public static T CreateInstance<T>() where T : ScriptableObject => Activator.CreateInstance<T>();
    }

    public static class Time
    {
        public static float deltaTime;
    }

    public class Renderer : Component
    {
        public Material sharedMaterial;
    }

    public class MeshRenderer : Renderer { }

    public class SkinnedMeshRenderer : Renderer
    {
        private List<float> blendShapeWeights = new List<float>();
        public Mesh sharedMesh;
        public Transform[] bones = new Transform[0];

        public float GetBlendShapeWeight(int index) => index < blendShapeWeights.Count ? blendShapeWeights[index] : 0f;

        public void SetBlendShapeWeight(int index, float value)
        {
            while (blendShapeWeights.Count <= index) blendShapeWeights.Add(0f);
            blendShapeWeights[index] = value;
        }
    }

    public class LineRenderer : Renderer
    {
        private Vector3[] positions = new Vector3[0];
        public float startWidth = 1f;
        public float endWidth = 1f;

        /// <summary>
        /// Keeps the caller's array itself, so later changes to it show in GetPosition; Unity
        /// copies the positions in.
        /// </summary>
        public void SetPositions(Vector3[] positions) => this.positions = positions;

        public Vector3 GetPosition(int index) => positions[index];
    }

    public class Material : Object
    {
        public Shader shader;
    }

    public class Shader : Object { }

    public class Texture : Object { }

    public class Sprite : Object { }

    public class Mesh : Object
    {
        internal List<string> blendShapeNames = new List<string>();

        public int blendShapeCount => blendShapeNames.Count;

        public string GetBlendShapeName(int shapeIndex) => blendShapeNames[shapeIndex];

        public int GetBlendShapeIndex(string blendShapeName) => blendShapeNames.IndexOf(blendShapeName);
    }

    public struct Vector3
    {
        public float x, y, z;

        public Vector3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public static Vector3 zero => new Vector3(0f, 0f, 0f);
        public static Vector3 one => new Vector3(1f, 1f, 1f);

        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);

        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);

        public static Vector3 Scale(Vector3 a, Vector3 b) => new Vector3(a.x * b.x, a.y * b.y, a.z * b.z);

        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "({0:F2}, {1:F2}, {2:F2})", x, y, z);
    }

    /// <summary>
    /// A bundle in the stand-in's text form. A line at the left starts an asset, "Type key", named
    /// by the key's file name without extension; "#" starts a comment. The indented lines under a
    /// Mesh are its blend-shape names. Under a GameObject they are its children, two spaces a
    /// level, each "name" or "name : components"; the root's own components follow its key the
    /// same way. Components are split by "; ", each "Type field=value ...", where a value is a
    /// transform's name under the same root, an asset's name, a vector "x,y,z", or a list of
    /// these split by ",".
    /// </summary>
    public class AssetBundle : Object
    {
        private readonly Dictionary<string, Object> assets = new Dictionary<string, Object>();

        public static AssetBundle LoadFromStream(Stream stream) => Read(new StreamReader(stream));

        public static AssetBundle LoadFromFile(string path)
        {
            using (var reader = File.OpenText(path)) return Read(reader);
        }

        /// <summary>Finds an asset by its full key, or by its file name with or without extension.</summary>
        public T LoadAsset<T>(string name) where T : Object => Named(name).OfType<T>().FirstOrDefault();

        private IEnumerable<Object> Named(string name) =>
            assets.Where(asset => asset.Key == name || FileName(asset.Key) == name || Path.GetFileNameWithoutExtension(FileName(asset.Key)) == name).Select(asset => asset.Value);

        private static string FileName(string key) => key.Substring(key.LastIndexOfAny(new[] { '/', '\\' }) + 1);

        private static Type TypeNamed(string typeName) => typeof(Object).Assembly.GetTypes().First(type => type.Name == typeName);

        private static AssetBundle Read(TextReader reader)
        {
            var bundle = new AssetBundle();
            var settings = new List<Action>();
            var branch = new List<Transform>();
            Object asset = null;
            for (var line = reader.ReadLine(); line != null; line = reader.ReadLine())
            {
                var text = line.Trim();
                if (text.Length == 0 || text.StartsWith("#")) continue;
                var depth = (line.Length - line.TrimStart().Length) / 2;
                var parts = text.Split(new[] { " : " }, 2, StringSplitOptions.None);
                if (depth == 0)
                {
                    var key = parts[0].Substring(parts[0].IndexOf(' ') + 1);
                    asset = (Object)Activator.CreateInstance(TypeNamed(parts[0].Substring(0, parts[0].IndexOf(' '))));
                    asset.name = Path.GetFileNameWithoutExtension(FileName(key));
                    bundle.assets[key] = asset;
                    if (!(asset is GameObject root)) continue;
                    root.isAsset = true;
                    branch = new List<Transform> { root.transform };
                    bundle.AddComponents(root, parts, branch[0], settings);
                }
                else if (asset is Mesh mesh)
                {
                    mesh.blendShapeNames.Add(text);
                }
                else
                {
                    var child = new GameObject(parts[0]) { isAsset = true };
                    child.transform.SetParent(branch[depth - 1]);
                    branch.RemoveRange(depth, branch.Count - depth);
                    branch.Add(child.transform);
                    bundle.AddComponents(child, parts, branch[0], settings);
                }
            }
            settings.ForEach(setting => setting());
            return bundle;
        }

        /// <summary>Field values are set once the whole bundle is read, as they may name what comes later.</summary>
        private void AddComponents(GameObject gameObject, string[] parts, Transform root, List<Action> settings)
        {
            if (parts.Length < 2) return;
            foreach (var words in parts[1].Split(new[] { "; " }, StringSplitOptions.None).Select(spec => spec.Split(' ')))
            {
                var type = TypeNamed(words[0]);
                var component = gameObject.components.FirstOrDefault(c => c.GetType() == type) ?? gameObject.Attach((Component)Activator.CreateInstance(type));
                foreach (var setting in words.Skip(1).Select(word => word.Split('=')))
                {
                    var field = type.GetField(setting[0]);
                    settings.Add(() => field.SetValue(component, Parse(field.FieldType, setting[1], root)));
                }
            }
        }

        private object Parse(Type type, string text, Transform root)
        {
            if (type == typeof(Vector3))
            {
                var xyz = text.Split(',').Select(number => float.Parse(number, CultureInfo.InvariantCulture)).ToArray();
                return new Vector3(xyz[0], xyz[1], xyz[2]);
            }
            if (type.IsArray)
            {
                var items = text.Split(',');
                var array = Array.CreateInstance(type.GetElementType(), items.Length);
                for (var i = 0; i < items.Length; i++) array.SetValue(Parse(type.GetElementType(), items[i], root), i);
                return array;
            }
            if (type == typeof(Transform)) return root.Walk().First(transform => transform.name == text);
            return Named(text).First(type.IsInstanceOfType);
        }
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On }
}

namespace UnityEngine.AddressableAssets
{
    /// <summary>The game's own assets are not here: each key loads a blank asset named by the key.</summary>
    public static class Addressables
    {
        private static readonly Dictionary<string, Object> loaded = new Dictionary<string, Object>();

        public static AsyncOperationHandle<T> LoadAssetAsync<T>(string key) where T : Object
        {
            if (!loaded.TryGetValue(key, out var asset))
            {
                asset = Activator.CreateInstance<T>();
                asset.name = key;
                loaded[key] = asset;
            }
            return new AsyncOperationHandle<T>((T)asset);
        }
    }
}

namespace UnityEngine.ResourceManagement.AsyncOperations
{
    public struct AsyncOperationHandle<T>
    {
        private readonly T result;

        public AsyncOperationHandle(T result) => this.result = result;

        public T WaitForCompletion() => result;
    }
}
