/*
 * Stand-in for the Unity engine (UnityEngine, UnityEngine.Rendering). Not the engine: a plain object
 * model with only what the plug-in calls, and the behaviour its jobs rest on: a hierarchy of game
 * objects and components, Awake/Update/OnDestroy called by reflection, InvokeRepeating on one clock,
 * Instantiate as a deep copy, transforms and their math (Unity's left-handed conventions), meshes
 * that combine for real, materials as property bags and textures as pixel arrays. Nothing is drawn.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.Rendering;
using N = System.Numerics;

namespace UnityEngine
{
    public class Object
    {
        string objectName = "";
        internal bool destroyed;
        public virtual string name { get => objectName; set => objectName = value; }
        /// <summary>
        /// Only the bool conversion knows about destroyed objects here. Unity also overloads == so
        /// that a destroyed object equals null, but in this stub o == null stays false after
        /// DestroyImmediate.
        /// </summary>
        public static implicit operator bool(Object o) => o != null && !o.destroyed;
        internal virtual Object Copy() => throw new NotSupportedException("Instantiate of " + GetType().Name);
        /// <summary>
        /// Only Mesh overrides Copy here, so instantiating a Material, a texture or a component
        /// throws. Unity copies any Object, and copies a component's whole GameObject.
        /// </summary>
        public static T Instantiate<T>(T original) where T : Object => (T)(original is GameObject go ? Engine.Clone(go, null) : original.Copy());
        public static GameObject Instantiate(GameObject original, Vector3 position, Quaternion rotation) => Engine.Clone(original, null, position, rotation);
        public static void DestroyImmediate(Object obj)
        {
            if (obj is GameObject go) Engine.Destroy(go);
            else if (obj is Component c) Engine.Destroy(c);
            else if (obj != null) obj.destroyed = true;
        }
        /// <summary>
        /// Gives the bare name, where Unity's Object.ToString appends the type in parentheses.
        /// </summary>
        public override string ToString() => name;
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal bool active = true;
        public int layer;
        public Transform transform { get; }
        public GameObject(string name = "New Game Object")
        {
            this.name = name;
            transform = new Transform { gameObject = this };
            components.Add(transform);
            Engine.objects.Add(this);
        }
        public bool activeSelf => active;
        public bool activeInHierarchy => active && !destroyed && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        /// <summary>
        /// Only Awake is run, on activation. Unity also calls OnEnable and OnDisable, which this
        /// stub never calls.
        /// </summary>
        public void SetActive(bool value) { active = value; Engine.Wake(this); }
        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        internal Component AddComponent(Type type)
        {
            var c = (Component)Activator.CreateInstance(type, true);
            c.gameObject = this;
            components.Add(c);
            if (activeInHierarchy && c is MonoBehaviour b) Engine.Awake(b);
            return c;
        }
        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
        public T[] GetComponents<T>() => components.OfType<T>().ToArray();
        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var found = new List<T>();
            Collect(this, includeInactive, found);
            return found.ToArray();
        }
        static void Collect<T>(GameObject go, bool includeInactive, List<T> found)
        {
            if (!includeInactive && !go.activeInHierarchy) return;
            found.AddRange(go.components.OfType<T>());
            foreach (var child in go.transform.children) Collect(child.gameObject, includeInactive, found);
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T[] GetComponents<T>() => gameObject.GetComponents<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);
    }

    public class MonoBehaviour : Component
    {
        internal bool awake;
        /// <summary>
        /// Due times count on the stub's single clock, which only Engine.Advance moves. Unity
        /// schedules invokes on scaled game time.
        /// </summary>
        public void InvokeRepeating(string methodName, float time, float repeatRate) =>
            Engine.invokes.Add(new Engine.Invocation { Target = this, Method = methodName, Due = Time.unscaledTime + time, Rate = repeatRate });
        public void CancelInvoke(string methodName) => Engine.invokes.RemoveAll(i => i.Target == this && i.Method == methodName);
    }

    /// <summary>
    /// The engine's loop: the clock, waking, destroying, copying, and the frames that run Update and
    /// due InvokeRepeating calls.
    /// </summary>
    internal static class Engine
    {
        internal sealed class Invocation { internal MonoBehaviour Target; internal string Method; internal float Due, Rate; }
        internal static readonly HashSet<GameObject> objects = new HashSet<GameObject>();
        internal static readonly List<Invocation> invokes = new List<Invocation>();
        internal static float now;
        static readonly Dictionary<(Type, string), MethodInfo> methods = new Dictionary<(Type, string), MethodInfo>();

        static void Call(MonoBehaviour target, string method)
        {
            var type = target.GetType();
            if (!methods.TryGetValue((type, method), out var info))
                methods[(type, method)] = info = type.GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
            // As in the engine, an exception in a message is logged and the frame goes on.
            try { info?.Invoke(target, null); }
            catch (TargetInvocationException e) { Debug.LogError(type.Name + "." + method + ": " + e.InnerException); }
        }
        internal static void Awake(MonoBehaviour b) { if (b.awake) return; b.awake = true; Call(b, "Awake"); }
        internal static void Wake(GameObject go)
        {
            if (!go.activeInHierarchy) return;
            foreach (var b in go.components.OfType<MonoBehaviour>().ToList()) if (!b.destroyed) Awake(b);
            foreach (var child in go.transform.children.ToList()) Wake(child.gameObject);
        }
        internal static void Destroy(Component c)
        {
            // Nothing stops a Transform from being removed here, whereas Unity refuses to destroy
            // a Transform and logs an error.
            if (c == null || c.destroyed) return;
            if (c is MonoBehaviour b && b.awake) Call(b, "OnDestroy");
            c.destroyed = true;
            c.gameObject.components.Remove(c);
            invokes.RemoveAll(i => i.Target == c);
        }
        internal static void Destroy(GameObject go)
        {
            if (go == null || go.destroyed) return;
            foreach (var child in go.transform.children.ToList()) Destroy(child.gameObject);
            foreach (var c in go.components.ToList()) Destroy(c);
            go.destroyed = true;
            go.transform.Attach(null);
            objects.Remove(go);
        }
        /// <summary>
        /// Destroys every object in the scene, as when the game leaves a world.
        /// </summary>
        internal static void Teardown()
        {
            foreach (var go in objects.Where(o => o.transform.parent == null).ToList()) Destroy(go);
            invokes.Clear();
        }
        /// <summary>
        /// Each step calls Update on every awake behaviour of an active object. Behaviours have no
        /// enabled flag here, and Start, OnEnable, LateUpdate and FixedUpdate are never called,
        /// unlike in Unity.
        /// </summary>
        internal static void Advance(float seconds, float frame = 0.5f)
        {
            for (float left = seconds; left > 1e-4f; left -= frame)
            {
                now += Math.Min(frame, left);
                var live = objects.Where(o => o.activeInHierarchy).SelectMany(o => o.components.OfType<MonoBehaviour>()).Where(b => b.awake).ToList();
                foreach (var b in live) if (!b.destroyed) Call(b, "Update");
                foreach (var i in invokes.Where(i => i.Due <= now).ToList())
                {
                    if (i.Target.destroyed || !i.Target.gameObject.activeInHierarchy) continue;
                    i.Due += Math.Max(i.Rate, frame);
                    Call(i.Target, i.Method);
                }
            }
        }

        /// <summary>
        /// Copies a hierarchy: each component is created anew and given the public fields of its
        /// source, references into the copied hierarchy pointed at their copies; it wakes if active.
        /// </summary>
        internal static GameObject Clone(GameObject original, Transform parent, Vector3? position = null, Quaternion? rotation = null)
        {
            var map = new Dictionary<Object, Object>();
            var pairs = new List<(Component from, Component to)>();
            GameObject Copy(GameObject from, Transform into)
            {
                var to = new GameObject(from.name) { layer = from.layer, active = from.active };
                map[from] = to; map[from.transform] = to.transform;
                to.transform.localPosition = from.transform.localPosition; to.transform.localRotation = from.transform.localRotation; to.transform.localScale = from.transform.localScale;
                if (into != null) to.transform.Attach(into);
                foreach (var c in from.components.Where(c => !(c is Transform)))
                {
                    var copy = (Component)Activator.CreateInstance(c.GetType(), true);
                    copy.gameObject = to; to.components.Add(copy); map[c] = copy; pairs.Add((c, copy));
                }
                foreach (var child in from.transform.children) Copy(child.gameObject, to.transform);
                return to;
            }
            var root = Copy(original, parent);
            // A copy made under a parent keeps the source name, while Unity appends "(Clone)"
            // whether or not a parent is given.
            if (parent == null) root.name = original.name + "(Clone)";
            foreach (var (from, to) in pairs) CopyFields(from, to, map);
            if (position.HasValue) root.transform.position = position.Value;
            if (rotation.HasValue) root.transform.localRotation = rotation.Value;
            Wake(root);
            return root;
        }
        static bool Serialized(Type t) =>
            !typeof(Delegate).IsAssignableFrom(t) && !(t.IsGenericType && t.GetGenericTypeDefinition() == typeof(Dictionary<,>)) &&
            (t.IsValueType || t == typeof(string) || typeof(Object).IsAssignableFrom(t) || t.IsArray || typeof(IList).IsAssignableFrom(t) ||
             t.Assembly == typeof(Engine).Assembly && t.IsDefined(typeof(SerializableAttribute), false));
        static object CopyValue(object value, Dictionary<Object, Object> map)
        {
            switch (value)
            {
                case null: return null;
                case Object o: return map.TryGetValue(o, out var copy) ? copy : o;
                case string _: return value;
                case Array a:
                    var array = (Array)a.Clone();
                    for (int i = 0; i < array.Length; i++) array.SetValue(CopyValue(a.GetValue(i), map), i);
                    return array;
                case IList list:
                    var items = (IList)Activator.CreateInstance(value.GetType());
                    foreach (var item in list) items.Add(CopyValue(item, map));
                    return items;
            }
            var type = value.GetType();
            // Value types are returned as they are, so an Object reference inside a struct field
            // keeps pointing into the source hierarchy. Unity remaps such references to the
            // copies.
            if (type.IsValueType || !Serialized(type)) return value;
            var clone = Activator.CreateInstance(type, true);
            CopyFields(value, clone, map);
            return clone;
        }
        static void CopyFields(object from, object to, Dictionary<Object, Object> map)
        {
            // Only public instance fields are copied, including ones marked NonSerialized. Unity
            // skips NonSerialized fields and also copies private fields marked SerializeField.
            foreach (var field in from.GetType().GetFields(BindingFlags.Public | BindingFlags.Instance))
                if (Serialized(field.FieldType)) field.SetValue(to, CopyValue(field.GetValue(from), map));
        }
    }

    public sealed class Transform : Component
    {
        internal readonly List<Transform> children = new List<Transform>();
        public Transform parent { get; private set; }
        public Vector3 localPosition;
        public Quaternion localRotation = Quaternion.identity;
        public Vector3 localScale = Vector3.one;
        internal void Attach(Transform into) { parent?.children.Remove(this); parent = into; into?.children.Add(this); }
        public void SetParent(Transform into, bool worldPositionStays = true)
        {
            Vector3 position = this.position; Quaternion rotation = this.rotation;
            Attach(into);
            // Only position and rotation are kept. Unity's SetParent with worldPositionStays also
            // adjusts localScale to keep the world scale.
            if (worldPositionStays) { this.position = position; localRotation = into == null ? rotation : Quaternion.Inverse(into.rotation) * rotation; }
            Engine.Wake(gameObject);
        }
        public int childCount => children.Count;
        public Transform GetChild(int index) => children[index];
        /// <summary>
        /// Matches one direct child by exact name. Unity's Transform.Find also accepts a
        /// slash-separated path.
        /// </summary>
        public Transform Find(string childName) => children.FirstOrDefault(c => c.name == childName);
        Matrix4x4 Local => Matrix4x4.TRS(localPosition, localRotation, localScale);
        public Matrix4x4 localToWorldMatrix => parent == null ? Local : parent.localToWorldMatrix * Local;
        public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;
        public Vector3 position
        {
            get => parent == null ? localPosition : parent.localToWorldMatrix.MultiplyPoint3x4(localPosition);
            set => localPosition = parent == null ? value : parent.worldToLocalMatrix.MultiplyPoint3x4(value);
        }
        public Quaternion rotation => parent == null ? localRotation : parent.rotation * localRotation;
        public Vector3 lossyScale => parent == null ? localScale : Vector3.Scale(parent.lossyScale, localScale);
        public Vector3 InverseTransformPoint(Vector3 point) => worldToLocalMatrix.MultiplyPoint3x4(point);
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 zero => new Vector3(0, 0, 0);
        public static Vector3 one => new Vector3(1, 1, 1);
        public static Vector3 up => new Vector3(0, 1, 0);
        public static Vector3 right => new Vector3(1, 0, 0);
        public static Vector3 forward => new Vector3(0, 0, 1);
        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator -(Vector3 a) => new Vector3(-a.x, -a.y, -a.z);
        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);
        public static Vector3 operator *(float d, Vector3 a) => a * d;
        public static Vector3 operator /(Vector3 a, float d) => new Vector3(a.x / d, a.y / d, a.z / d);
        public float sqrMagnitude => x * x + y * y + z * z;
        public float magnitude => (float)Math.Sqrt(sqrMagnitude);
        public Vector3 normalized => magnitude > 1e-5f ? this / magnitude : zero;
        public static float Distance(Vector3 a, Vector3 b) => (a - b).magnitude;
        public static float Dot(Vector3 a, Vector3 b) => a.x * b.x + a.y * b.y + a.z * b.z;
        public static Vector3 Cross(Vector3 a, Vector3 b) => new Vector3(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);
        public static Vector3 Scale(Vector3 a, Vector3 b) => new Vector3(a.x * b.x, a.y * b.y, a.z * b.z);
        public static Vector3 Min(Vector3 a, Vector3 b) => new Vector3(Math.Min(a.x, b.x), Math.Min(a.y, b.y), Math.Min(a.z, b.z));
        public static Vector3 Max(Vector3 a, Vector3 b) => new Vector3(Math.Max(a.x, b.x), Math.Max(a.y, b.y), Math.Max(a.z, b.z));
        internal N.Vector3 Numeric => new N.Vector3(x, y, z);
        internal static Vector3 From(N.Vector3 v) => new Vector3(v.X, v.Y, v.Z);
        public override string ToString() => $"({x:0.00}, {y:0.00}, {z:0.00})";
    }

    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
    }

    public struct Quaternion
    {
        public float x, y, z, w;
        public Quaternion(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }
        public static Quaternion identity => new Quaternion(0, 0, 0, 1);
        internal N.Quaternion Numeric => new N.Quaternion(x, y, z, w);
        static Quaternion From(N.Quaternion q) => new Quaternion(q.X, q.Y, q.Z, q.W);
        public static Quaternion operator *(Quaternion a, Quaternion b) => From(a.Numeric * b.Numeric);
        public static Vector3 operator *(Quaternion q, Vector3 v) => Vector3.From(N.Vector3.Transform(v.Numeric, q.Numeric));
        public static Quaternion Inverse(Quaternion q) => From(N.Quaternion.Inverse(q.Numeric));
        static Quaternion AngleAxis(float degrees, Vector3 axis) => From(N.Quaternion.CreateFromAxisAngle(axis.Numeric, degrees * Mathf.PI / 180f));
        /// <summary>
        /// Y, then X, then Z, as the engine applies Euler angles.
        /// </summary>
        public static Quaternion Euler(float x, float y, float z) => AngleAxis(y, Vector3.up) * AngleAxis(x, Vector3.right) * AngleAxis(z, Vector3.forward);
        public static Quaternion FromToRotation(Vector3 from, Vector3 to)
        {
            Vector3 a = from.normalized, b = to.normalized;
            float dot = Vector3.Dot(a, b);
            if (dot < -0.99999f)
            {
                var axis = Vector3.Cross(Vector3.right, a);
                if (axis.sqrMagnitude < 1e-6f) axis = Vector3.Cross(Vector3.up, a);
                return AngleAxis(180f, axis.normalized);
            }
            var c = Vector3.Cross(a, b);
            return From(N.Quaternion.Normalize(new N.Quaternion(c.x, c.y, c.z, 1f + dot)));
        }
        /// <summary>
        /// Turns +Z onto forward with +Y towards upwards; a forward along upwards falls back to the
        /// shortest turn from +Z.
        /// </summary>
        public static Quaternion LookRotation(Vector3 forward) => LookRotation(forward, Vector3.up);
        public static Quaternion LookRotation(Vector3 forward, Vector3 upwards)
        {
            var z = forward.normalized;
            if (z.sqrMagnitude < 1e-6f) return identity;
            var x = Vector3.Cross(upwards, z);
            if (x.sqrMagnitude < 1e-8f) return FromToRotation(Vector3.forward, z);
            x = x.normalized;
            var y = Vector3.Cross(z, x);
            var m = new N.Matrix4x4(x.x, x.y, x.z, 0, y.x, y.y, y.z, 0, z.x, z.y, z.z, 0, 0, 0, 0, 1);
            return From(N.Quaternion.CreateFromRotationMatrix(m));
        }
    }

    /// <summary>
    /// Column-vector convention (m * point); stored as the transposed row-vector matrix of
    /// System.Numerics, which does the arithmetic.
    /// </summary>
    public struct Matrix4x4
    {
        internal N.Matrix4x4 n;
        public static Matrix4x4 operator *(Matrix4x4 a, Matrix4x4 b) => new Matrix4x4 { n = b.n * a.n };
        public Vector3 MultiplyPoint3x4(Vector3 point) => Vector3.From(N.Vector3.Transform(point.Numeric, n));
        public static Matrix4x4 TRS(Vector3 position, Quaternion rotation, Vector3 scale) => new Matrix4x4
        { n = N.Matrix4x4.CreateScale(scale.Numeric) * N.Matrix4x4.CreateFromQuaternion(rotation.Numeric) * N.Matrix4x4.CreateTranslation(position.Numeric) };
        public Matrix4x4 inverse { get { N.Matrix4x4.Invert(n, out var i); return new Matrix4x4 { n = i }; } }
    }

    public struct Bounds
    {
        Vector3 min, max;
        public Bounds(Vector3 center, Vector3 size) { min = center - size / 2f; max = center + size / 2f; }
        public Vector3 center => (min + max) / 2f;
        public Vector3 size => max - min;
        public void Encapsulate(Vector3 point) { min = Vector3.Min(min, point); max = Vector3.Max(max, point); }
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a = 1f) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color white => new Color(1, 1, 1);
        public static Color black => new Color(0, 0, 0);
    }

    public struct Color32
    {
        public byte r, g, b, a;
        public Color32(byte r, byte g, byte b, byte a) { this.r = r; this.g = g; this.b = b; this.a = a; }
    }

    public enum FilterMode { Point, Bilinear, Trilinear }

    public class Mesh : Object
    {
        /// <summary>
        /// A public field, so callers get and can change the stored array itself. Unity's
        /// mesh.vertices returns a fresh copy on each read.
        /// </summary>
        public Vector3[] vertices = new Vector3[0];
        public Vector3[] normals = new Vector3[0];
        public int[] triangles = new int[0];
        public Bounds bounds;
        internal override Object Copy() => new Mesh { name = name + "(Clone)", vertices = (Vector3[])vertices.Clone(), normals = (Vector3[])normals.Clone(), triangles = (int[])triangles.Clone(), bounds = bounds };
        public void RecalculateNormals()
        {
            var sum = new Vector3[vertices.Length];
            for (int t = 0; t + 2 < triangles.Length; t += 3)
            {
                int a = triangles[t], b = triangles[t + 1], c = triangles[t + 2];
                var face = Vector3.Cross(vertices[b] - vertices[a], vertices[c] - vertices[a]);
                sum[a] += face; sum[b] += face; sum[c] += face;
            }
            normals = sum.Select(n => n.normalized).ToArray();
        }
        public void RecalculateBounds()
        {
            bounds = new Bounds(vertices.Length > 0 ? vertices[0] : Vector3.zero, Vector3.zero);
            foreach (var v in vertices) bounds.Encapsulate(v);
        }
        /// <summary>
        /// Merges the instances into this mesh, each mesh's vertices moved by its matrix.
        /// </summary>
        public void CombineMeshes(CombineInstance[] combine, bool mergeSubMeshes = true, bool useMatrices = true)
        {
            var v = new List<Vector3>(); var t = new List<int>();
            foreach (var part in combine.Where(c => c.mesh))
            {
                int offset = v.Count;
                v.AddRange(part.mesh.vertices.Select(p => useMatrices ? part.transform.MultiplyPoint3x4(p) : p));
                t.AddRange(part.mesh.triangles.Select(i => i + offset));
            }
            vertices = v.ToArray(); triangles = t.ToArray();
            RecalculateNormals(); RecalculateBounds();
        }
    }

    public struct CombineInstance { public Mesh mesh; public Matrix4x4 transform; }

    public class MeshFilter : Component { public Mesh sharedMesh; }

    public class MeshRenderer : Component { public Material sharedMaterial; public bool enabled = true; }

    public class Collider : Component { }

    public class BoxCollider : Collider { public Vector3 center; public Vector3 size = Vector3.one; }

    public class Material : Object
    {
        readonly Dictionary<string, object> properties = new Dictionary<string, object>();
        readonly HashSet<string> keywords = new HashSet<string>();
        public Material() { }
        public Material(Material source)
        {
            name = source.name;
            foreach (var p in source.properties) properties[p.Key] = p.Value;
            keywords.UnionWith(source.keywords);
        }
        T Get<T>(string key, T fallback) => properties.TryGetValue(key, out var v) ? (T)v : fallback;
        public Texture GetTexture(string property) => Get<Texture>(property, null);
        public Vector2 GetTextureScale(string property) => Get(property + "_ST.scale", new Vector2(1, 1));
        public Vector2 GetTextureOffset(string property) => Get(property + "_ST.offset", new Vector2(0, 0));
        public Color GetColor(string property) => Get(property, Color.white);
        /// <summary>
        /// True only once a value has been set on this material. Unity reports whether the shader
        /// declares the property, set or not.
        /// </summary>
        public bool HasProperty(string property) => properties.ContainsKey(property);
        public void SetFloat(string property, float value) => properties[property] = value;
        public void SetColor(string property, Color value) => properties[property] = value;
        public void DisableKeyword(string keyword) => keywords.Remove(keyword);
        public Texture mainTexture { get => GetTexture("_MainTex"); set => properties["_MainTex"] = value; }
        public Vector2 mainTextureScale { get => GetTextureScale("_MainTex"); set => properties["_MainTex_ST.scale"] = value; }
        public Vector2 mainTextureOffset { get => GetTextureOffset("_MainTex"); set => properties["_MainTex_ST.offset"] = value; }
        public Color color { get => GetColor("_Color"); set => properties["_Color"] = value; }
    }

    /// <summary>
    /// Defaults to Point, the first enum value, where a Unity texture defaults to Bilinear.
    /// </summary>
    public class Texture : Object { public FilterMode filterMode; }

    public class Texture2D : Texture
    {
        readonly Color32[] pixels;
        public int width { get; }
        public int height { get; }
        public Texture2D(int width, int height) { this.width = width; this.height = height; pixels = new Color32[width * height]; }
        public Color32[] GetPixels32() => (Color32[])pixels.Clone();
        /// <summary>
        /// No wrap mode and no Apply here: an x past the width spills into the next row, and an
        /// index outside the array throws. Unity clamps or repeats out-of-range coordinates by the
        /// texture's wrap mode.
        /// </summary>
        internal void SetPixel(int x, int y, Color32 color) => pixels[y * width + x] = color;
    }

    public class Sprite : Object
    {
        public Texture2D texture { get; }
        internal Sprite(Texture2D texture) { this.texture = texture; }
    }

    public static class RenderSettings
    {
        public static AmbientMode ambientMode { get; set; } = AmbientMode.Skybox;
        public static Color ambientLight { get; set; } = Color.black;
        public static float ambientIntensity { get; set; } = 1f;
        public static bool fog { get; set; } = true;
    }

    public static class SystemInfo
    {
        /// <summary>
        /// Settable here: Null stands for a dedicated server.
        /// </summary>
        public static GraphicsDeviceType graphicsDeviceType { get; set; } = GraphicsDeviceType.Vulkan;
    }

    public static class Mathf
    {
        public const float PI = (float)Math.PI;
        public static float Cos(float f) => (float)Math.Cos(f);
        public static float Sin(float f) => (float)Math.Sin(f);
        public static float Max(float a, float b) => Math.Max(a, b);
        public static int Max(int a, int b) => Math.Max(a, b);
        public static float Abs(float f) => Math.Abs(f);
    }

    public static class Random
    {
        static System.Random source = new System.Random();
        public static void InitState(int seed) => source = new System.Random(seed);
        public static float value => (float)source.NextDouble();
        public static float Range(float min, float max) => min + (max - min) * value;
    }

    public static class Time
    {
        /// <summary>
        /// Starts at zero and advances only when Engine.Advance runs, not with real time as in
        /// Unity.
        /// </summary>
        public static float unscaledTime => Engine.now;
    }

    public static class Debug
    {
        public static void LogWarning(object message) => Console.WriteLine("[Warning: Unity Log] " + message);
        public static void LogError(object message) => Console.WriteLine("[Error  : Unity Log] " + message);
    }

    public static class Resources
    {
        /// <summary>
        /// Finds only components and GameObjects that are alive in the scene, inactive ones
        /// included. Unity also returns assets such as meshes, materials and textures.
        /// </summary>
        public static T[] FindObjectsOfTypeAll<T>() where T : Object =>
            Engine.objects.SelectMany(o => o.components).OfType<T>().Concat(Engine.objects.OfType<T>()).ToArray();
    }
}

namespace UnityEngine.Rendering
{
    public enum AmbientMode { Skybox, Trilight, Flat, Custom }
    public enum GraphicsDeviceType { Null, Direct3D11, OpenGLCore, Vulkan }
}
