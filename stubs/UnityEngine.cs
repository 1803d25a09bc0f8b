// Stand-in for the Unity engine (not to be had here): only what ElbeVel and the stand-in game call.
// Objects hold what is set on them and nothing renders; the lifecycle (Awake, OnEnable, Start)
// and Instantiate's copy of a hierarchy run as Unity runs them.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        public virtual string name { get; set; }

        /// <summary>
        /// Only a null reference counts as false here; in Unity, an object that has been destroyed
        /// also tests false.
        /// </summary>
        public static implicit operator bool(Object o) { return o != null; }

        public static T Instantiate<T>(T original) where T : Object { return Instantiate(original, null, false); }

        /// <summary>copies the whole hierarchy, points references into it at their copies, then starts the copy</summary>
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object
        {
            var map = new Dictionary<Object, Object>();
            // Only a GameObject can be copied here, and any other original fails this cast; Unity
            // also takes a component, copies its GameObject and returns the matching component of
            // the copy.
            var copy = GameObject.CopyTree((GameObject)(Object)original, map);
            foreach (var pair in map)
                if (pair.Key is Component from && !(from is Transform)) CopyFields(from, (Component)pair.Value, map);
            copy.name = original.name + "(Clone)";
            if (parent) copy.transform.SetParent(parent, worldPositionStays);
            MonoBehaviour.Run(copy.GetComponentsInChildren<MonoBehaviour>());
            return (T)(Object)copy;
        }

        static void CopyFields(Component from, Component to, Dictionary<Object, Object> map)
        {
            // Every instance field below MonoBehaviour or Component is copied, private ones
            // included, and any reference that is not a Unity object stays shared with the
            // original; Unity copies only serialized fields and gives the copy its own serialized
            // data.
            for (var t = from.GetType(); t != typeof(MonoBehaviour) && t != typeof(Component); t = t.BaseType)
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (typeof(Delegate).IsAssignableFrom(f.FieldType)) continue;   // events are not copied
                    var value = f.GetValue(from);
                    if (value is Object[] array)
                    {
                        var mapped = (Object[])array.Clone();
                        for (int i = 0; i < mapped.Length; i++) if (mapped[i] != null && map.TryGetValue(mapped[i], out var c)) mapped[i] = c;
                        value = mapped;
                    }
                    else if (value is Object o && map.TryGetValue(o, out var c)) value = c;
                    f.SetValue(to, value);
                }
        }

        public static void DontDestroyOnLoad(Object target) { }   // there is only one scene
    }

    public sealed class GameObject : Object
    {
        readonly List<Component> components = new List<Component>();
        public Transform transform { get; }
        public bool activeSelf { get; private set; } = true;
        public bool activeInHierarchy => activeSelf && (!transform.parent || transform.parent.gameObject.activeInHierarchy);
        public int layer;

        public GameObject(string name)
        {
            this.name = name;
            transform = Attach(new Transform());
        }

        T Attach<T>(T component) where T : Component
        {
            component.gameObject = this;
            components.Add(component);
            return component;
        }

        internal static GameObject CopyTree(GameObject original, Dictionary<Object, Object> map)
        {
            var copy = new GameObject(original.name) { layer = original.layer, activeSelf = original.activeSelf };
            map[original] = copy;
            map[original.transform] = copy.transform;
            copy.transform.localPosition = original.transform.localPosition;
            copy.transform.localRotation = original.transform.localRotation;
            copy.transform.localScale = original.transform.localScale;
            foreach (var c in original.components)
                if (!(c is Transform)) map[c] = copy.Attach((Component)Activator.CreateInstance(c.GetType()));
            foreach (var child in original.transform.children)
                CopyTree(child.gameObject, map).transform.SetParent(copy.transform, false);
            return copy;
        }

        public T AddComponent<T>() where T : Component, new()
        {
            var component = Attach(new T());
            if (activeInHierarchy && component is MonoBehaviour b) MonoBehaviour.Run(new[] { b });
            return component;
        }

        public void SetActive(bool value)
        {
            // Deactivating calls no OnDisable, unlike Unity, which calls it on each enabled
            // behaviour that leaves the active hierarchy.
            if (activeSelf == value) return;
            activeSelf = value;
            if (value) MonoBehaviour.Run(GetComponentsInChildren<MonoBehaviour>());
        }

        public T GetComponent<T>() { return components.OfType<T>().FirstOrDefault(); }
        public T GetComponentInChildren<T>(bool includeInactive = false) { return GetComponentsInChildren<T>(includeInactive).FirstOrDefault(); }
        public T GetComponentInParent<T>()
        {
            for (var t = transform; t; t = t.parent)
                if (t.GetComponent<T>() is T found) return found;
            return default;
        }

        /// <summary>this object and everything below it, depth first</summary>
        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var found = new List<T>();
            if (includeInactive || activeInHierarchy)
            {
                found.AddRange(components.OfType<T>());
                foreach (var child in transform.children) found.AddRange(child.gameObject.GetComponentsInChildren<T>(includeInactive));
            }
            return found.ToArray();
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }

        public T GetComponent<T>() { return gameObject.GetComponent<T>(); }
        public T GetComponentInChildren<T>(bool includeInactive = false) { return gameObject.GetComponentInChildren<T>(includeInactive); }
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) { return gameObject.GetComponentsInChildren<T>(includeInactive); }
        public T GetComponentInParent<T>() { return gameObject.GetComponentInParent<T>(); }
    }

    public class Transform : Component
    {
        internal readonly List<Transform> children = new List<Transform>();
        public Transform parent { get; private set; }
        public Transform root => parent ? parent.root : this;
        public Vector3 localPosition;
        public Quaternion localRotation = Quaternion.identity;
        public Vector3 localScale = Vector3.one;

        /// <summary>
        /// worldPositionStays is ignored, so local position, rotation and scale stay as they were;
        /// Unity, when it is true, changes them so that the world pose is kept.
        /// </summary>
        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            if (parent) parent.children.Remove(this);
            parent = newParent;
            if (parent) parent.children.Add(this);
        }

        /// <summary>a child by name, or a descendant by a path of names joined by '/'</summary>
        public Transform Find(string path)
        {
            var t = this;
            foreach (var part in path.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries))
                if (!(t = t.children.Find(c => c.name == part))) return null;
            return t;
        }
    }

    public class MonoBehaviour : Component
    {
        bool awoken, started;

        /// <summary>Awake and OnEnable for each, then Start for each: private methods found by name</summary>
        internal static void Run(IList<MonoBehaviour> behaviours)
        {
            foreach (var b in behaviours)
            {
                if (!b.awoken) { b.awoken = true; b.Call("Awake"); }
                b.Call("OnEnable");
            }
            // Start runs at once, right after Awake and OnEnable; Unity defers Start until just
            // before the behaviour's first Update, so fields set between AddComponent or
            // Instantiate and that frame are not yet seen by Start here.
            foreach (var b in behaviours)
                if (!b.started) { b.started = true; b.Call("Start"); }
        }

        void Call(string method)
        {
            GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null)?.Invoke(this, null);
        }
    }

    public class ScriptableObject : Object
    {
        /// <summary>
        /// No Awake or OnEnable is called on the new instance, unlike Unity's CreateInstance.
        /// </summary>
        public static T CreateInstance<T>() where T : ScriptableObject, new() { return new T(); }
    }

    public class Renderer : Component
    {
        public Material sharedMaterial;
        public Rendering.ShadowCastingMode shadowCastingMode;
        public bool receiveShadows;
    }

    public class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh;
        public Transform[] bones;
        public Transform rootBone;
        public bool updateWhenOffscreen;
    }

    public class Mesh : Object
    {
        public Vector3[] vertices, normals;
        public Vector2[] uv;
        public BoneWeight[] boneWeights;
        public Matrix4x4[] bindposes;
        public int[] triangles;

        public void RecalculateBounds() { }   // nothing renders: bounds and tangents are not kept
        public void RecalculateTangents() { }
    }

    /// <summary>a shader's properties and keywords, as the game's material declares them</summary>
    public class Material : Object
    {
        readonly Dictionary<string, object> properties = new Dictionary<string, object>();
        internal readonly HashSet<string> keywords = new HashSet<string>();

        internal Material(string name, params string[] shaderProperties)
        {
            this.name = name;
            foreach (var p in shaderProperties) properties[p] = null;
        }

        public Material(Material source)
        {
            name = source.name;
            properties = new Dictionary<string, object>(source.properties);
            keywords = new HashSet<string>(source.keywords);
        }

        public Texture mainTexture { get => properties.TryGetValue("_MainTex", out var t) ? (Texture)t : null; set => properties["_MainTex"] = value; }
        public bool HasProperty(string name) { return properties.ContainsKey(name); }
        public void SetFloat(string name, float value) { properties[name] = value; }
        public void SetColor(string name, Color value) { properties[name] = value; }
        public void SetTexture(string name, Texture value) { properties[name] = value; }
        public void DisableKeyword(string keyword) { keywords.Remove(keyword); }
    }

    public class Texture : Object
    {
        public int width, height, anisoLevel;
        public TextureWrapMode wrapModeU, wrapModeV;
        public FilterMode filterMode;
        public TextureWrapMode wrapMode { get => wrapModeU; set => wrapModeU = wrapModeV = value; }
    }

    public class Texture2D : Texture
    {
        /// <summary>
        /// The format and mipChain arguments are ignored; only the size is kept.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat format, bool mipChain) { this.width = width; this.height = height; }

        /// <summary>takes the size from the PNG header; the pixels are not kept</summary>
        public bool LoadImage(byte[] data)
        {
            // Only data carrying the PNG signature letters is accepted; Unity's LoadImage also
            // takes JPG data.
            if (data.Length < 24 || data[1] != 'P' || data[2] != 'N' || data[3] != 'G') return false;
            width = data[16] << 24 | data[17] << 16 | data[18] << 8 | data[19];
            height = data[20] << 24 | data[21] << 16 | data[22] << 8 | data[23];
            return true;
        }
    }

    public class Sprite : Object
    {
        public Texture2D texture;
        public Rect rect;
        public Vector2 pivot;

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) { return new Sprite { texture = texture, rect = rect, pivot = pivot }; }
    }

    public enum TextureFormat { RGBA32 = 4 }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum FilterMode { Point, Bilinear, Trilinear }

    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 zero => new Vector3(0, 0, 0);
        public static Vector3 one => new Vector3(1, 1, 1);
    }

    public struct Quaternion
    {
        public float x, y, z, w;
        public Quaternion(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }
        public static Quaternion identity => new Quaternion(0, 0, 0, 1);

        /// <summary>rotation by euler angles in degrees, z then x then y</summary>
        public static Quaternion Euler(Vector3 e)
        {
            float h = (float)Math.PI / 360f;
            float cx = (float)Math.Cos(e.x * h), sx = (float)Math.Sin(e.x * h), cy = (float)Math.Cos(e.y * h);
            float sy = (float)Math.Sin(e.y * h), cz = (float)Math.Cos(e.z * h), sz = (float)Math.Sin(e.z * h);
            return new Quaternion(cy * sx * cz + sy * cx * sz, sy * cx * cz - cy * sx * sz, cy * cx * sz - sy * sx * cz, cy * cx * cz + sy * sx * sz);
        }
    }

    public class Matrix4x4
    {
        readonly float[] m = new float[16];
        public float this[int row, int column] { get => m[row * 4 + column]; set => m[row * 4 + column] = value; }
    }

    public struct BoneWeight
    {
        public int boneIndex0, boneIndex1, boneIndex2, boneIndex3;
        public float weight0, weight1, weight2, weight3;
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color white => new Color(1, 1, 1, 1);
        public static Color black => new Color(0, 0, 0, 1);
    }

    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
    }

    public static class Mathf
    {
        public static int Clamp(int value, int min, int max) { return value < min ? min : value > max ? max : value; }
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On }
    public enum CullMode { Off }
}
