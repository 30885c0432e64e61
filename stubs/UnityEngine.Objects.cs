// Stand-in for the Unity engine's objects, components, transforms and frame loop (UnityEngine), which
// can't be had outside the game. Written from src/'s calls; nothing is drawn. The host steps the world
// with World.Step.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>
    /// Keeps every attached component in World's one list, which lookups, casts and the frame loop
    /// all walk. Messages go out by reflection, destroys wait for the end of Step, and destroyed
    /// objects then compare equal to null.
    /// </summary>
    public class Object
    {
        string _name = "";
        internal bool destroyed;

        public virtual string name
        {
            get { return _name; }
            set { _name = value; }
        }

        /// <summary>Takes effect at the end of the frame, as in Unity.</summary>
        public static void Destroy(Object obj)
        {
            if ((object)obj != null) World.QueueDestroy(obj);
        }

        /// <summary>Host side: every live object of the type.</summary>
        public static T[] FindObjectsOfType<T>() where T : Object
        {
            // Only components are searched, and ones on inactive objects are included, unlike
            // Unity, which by default leaves inactive objects out.
            List<T> found = new List<T>();
            foreach (Component c in World.Components)
                if (c is T && !c.destroyed) found.Add((T)(object)c);
            return found.ToArray();
        }

        // A destroyed object compares equal to null, as in Unity.
        public static bool operator ==(Object a, Object b)
        {
            bool aNull = (object)a == null || a.destroyed;
            bool bNull = (object)b == null || b.destroyed;
            if (aNull || bNull) return aNull && bNull;
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) { return !(a == b); }

        public override bool Equals(object other) { return ReferenceEquals(this, other); }
        public override int GetHashCode() { return base.GetHashCode(); }
        public override string ToString() { return name + " (" + GetType().Name + ")"; }

        internal virtual void DestroyNow()
        {
            destroyed = true;
        }
    }

    public enum PrimitiveType
    {
        Sphere = 0,
        Quad = 5,
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        readonly Transform _transform;
        bool _active = true;

        public int layer;

        public GameObject(string name)
        {
            this.name = name;
            _transform = new Transform();
            Attach(_transform);
        }

        public Transform transform { get { return _transform; } }
        public bool activeSelf { get { return _active; } }

        public bool activeInHierarchy
        {
            get { return _active && !destroyed && (_transform.parent == null || _transform.parent.gameObject.activeInHierarchy); }
        }

        public void SetActive(bool value)
        {
            // Only the flag changes in this stub, whereas Unity also sends OnEnable or OnDisable
            // to the object's behaviours.
            _active = value;
        }

        /// <summary>Runs the new component's Awake at once, as Unity does.</summary>
        public T AddComponent<T>() where T : Component
        {
            T c = (T)Activator.CreateInstance(typeof(T), true);
            Attach(c);
            // Awake is sent even when the object is inactive, and no OnEnable follows, unlike
            // Unity, which holds Awake back until the object is active.
            World.Send(c as MonoBehaviour, "Awake");
            return c;
        }

        public T GetComponent<T>()
        {
            for (int i = 0; i < components.Count; i++)
                if (components[i] is T && !components[i].destroyed) return (T)(object)components[i];
            return default(T);
        }

        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            GameObject go = new GameObject(type.ToString());
            // The renderer gets no material here, unlike Unity, which gives primitives the default
            // material, and a Quad gets a flat BoxCollider where Unity gives it a MeshCollider.
            go.AddComponent<MeshFilter>().mesh = new Mesh();
            go.AddComponent<MeshRenderer>();
            if (type == PrimitiveType.Sphere) go.AddComponent<SphereCollider>();
            else go.AddComponent<BoxCollider>().size = new Vector3(1f, 1f, 0f);
            return go;
        }

        void Attach(Component c)
        {
            c.owner = this;
            components.Add(c);
            World.Components.Add(c);
        }

        internal override void DestroyNow()
        {
            if (destroyed) return;
            foreach (Transform child in _transform.children.ToArray()) child.gameObject.DestroyNow();
            foreach (Component c in components.ToArray()) c.DestroyNow();
            destroyed = true;
            if (_transform.parent != null) _transform.parent.children.Remove(_transform);
        }
    }

    public class Component : Object
    {
        internal GameObject owner;

        public GameObject gameObject { get { return owner; } }
        public Transform transform { get { return owner.transform; } }

        public override string name
        {
            get { return owner.name; }
            set { owner.name = value; }
        }

        public T GetComponent<T>()
        {
            return owner.GetComponent<T>();
        }

        /// <summary>This object's component, else the nearest parent's.</summary>
        public T GetComponentInParent<T>()
        {
            for (Transform t = transform; t != null; t = t.parent)
            {
                T c = t.gameObject.GetComponent<T>();
                if (c != null) return c;
            }
            return default(T);
        }

        public T[] GetComponentsInChildren<T>()
        {
            // Components on inactive children are collected too, unlike Unity, whose default
            // leaves them out.
            List<T> found = new List<T>();
            Collect(transform, found);
            return found.ToArray();
        }

        static void Collect<T>(Transform t, List<T> into)
        {
            foreach (Component c in t.gameObject.components)
                if (c is T && !c.destroyed) into.Add((T)(object)c);
            foreach (Transform child in t.children) Collect(child, into);
        }

        internal override void DestroyNow()
        {
            if (destroyed) return;
            if (this is MonoBehaviour) World.Send((MonoBehaviour)this, "OnDestroy");
            destroyed = true;
            owner.components.Remove(this);
            World.Components.Remove(this);
        }
    }

    public class Behaviour : Component
    {
        public bool enabled = true;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool started;
    }

    /// <summary>A hierarchy of local position, rotation and scale.</summary>
    public class Transform : Component
    {
        internal readonly List<Transform> children = new List<Transform>();
        Transform _parent;
        Vector3 _localPosition;
        Quaternion _localRotation = Quaternion.identity;

        public Vector3 localScale = Vector3.one;

        public Transform parent { get { return _parent; } }

        public Vector3 position
        {
            get { return _parent == null ? _localPosition : _parent.TransformPoint(_localPosition); }
            set { _localPosition = _parent == null ? value : _parent.InverseTransformPoint(value); }
        }

        public Quaternion rotation
        {
            get { return _parent == null ? _localRotation : _parent.rotation * _localRotation; }
            set { _localRotation = (_parent == null ? value : Quaternion.Inverse(_parent.rotation) * value).Normalised(); }
        }

        public Vector3 forward { get { return rotation * Vector3.forward; } }

        internal Vector3 lossyScale
        {
            get { return _parent == null ? localScale : Vector3.Scale(_parent.lossyScale, localScale); }
        }

        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            Vector3 p = position;
            Quaternion r = rotation;
            if (_parent != null) _parent.children.Remove(this);
            _parent = newParent;
            if (_parent != null) _parent.children.Add(this);
            if (worldPositionStays)
            {
                position = p;
                rotation = r;
            }
        }

        public Vector3 TransformPoint(Vector3 p)
        {
            Vector3 local = _localPosition + _localRotation * Vector3.Scale(localScale, p);
            return _parent == null ? local : _parent.TransformPoint(local);
        }

        public Vector3 InverseTransformPoint(Vector3 p)
        {
            Vector3 inParent = _parent == null ? p : _parent.InverseTransformPoint(p);
            return Vector3.Divide(Quaternion.Inverse(_localRotation) * (inParent - _localPosition), localScale);
        }

        public Vector3 TransformDirection(Vector3 d) { return rotation * d; }
        public Vector3 InverseTransformDirection(Vector3 d) { return Quaternion.Inverse(rotation) * d; }

        public Vector3 InverseTransformVector(Vector3 v)
        {
            Vector3 inParent = _parent == null ? v : _parent.InverseTransformVector(v);
            return Vector3.Divide(Quaternion.Inverse(_localRotation) * inParent, localScale);
        }

        /// <summary>True for the transform itself and anything below it.</summary>
        public bool IsChildOf(Transform other)
        {
            if ((object)other == null) return false;
            for (Transform t = this; t != null; t = t._parent)
                if ((object)t == (object)other) return true;
            return false;
        }
    }

    public static class Time
    {
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; }
        /// <summary>
        /// The value is fixed here, where Unity lets it be set. Step sends FixedUpdate once per
        /// call whatever dt is, whereas Unity runs it once per fixedDeltaTime elapsed and reports
        /// that step as deltaTime.
        /// </summary>
        public static float fixedDeltaTime { get { return 0.02f; } }
    }

    /// <summary>
    /// Host side: the frame loop. Step raises Time.time, starts new behaviours, runs FixedUpdate, moves the
    /// rigidbodies, runs Update and LateUpdate, then carries out the frame's Destroys.
    /// </summary>
    public static class World
    {
        internal static readonly List<Component> Components = new List<Component>();
        static readonly List<Object> Doomed = new List<Object>();
        static readonly Dictionary<Type, Dictionary<string, MethodInfo>> Messages = new Dictionary<Type, Dictionary<string, MethodInfo>>();

        public static void Step(float dt)
        {
            Time.deltaTime = dt;
            Time.time += dt;
            foreach (MonoBehaviour b in Running())
            {
                if (b.started) continue;
                b.started = true;
                Send(b, "Start");
            }
            foreach (MonoBehaviour b in Running()) Send(b, "FixedUpdate");
            foreach (Component c in Components.ToArray())
            {
                Rigidbody rb = c as Rigidbody;
                if (rb != null && rb.gameObject.activeInHierarchy) rb.Integrate(dt);
            }
            foreach (MonoBehaviour b in Running()) Send(b, "Update");
            foreach (MonoBehaviour b in Running()) Send(b, "LateUpdate");
            Object[] doomed = Doomed.ToArray();
            Doomed.Clear();
            foreach (Object o in doomed) o.DestroyNow();
        }

        static List<MonoBehaviour> Running()
        {
            List<MonoBehaviour> list = new List<MonoBehaviour>();
            foreach (Component c in Components)
            {
                MonoBehaviour b = c as MonoBehaviour;
                if (b != null && !b.destroyed && b.enabled && b.gameObject.activeInHierarchy) list.Add(b);
            }
            return list;
        }

        internal static void QueueDestroy(Object o)
        {
            if (!Doomed.Contains(o)) Doomed.Add(o);
        }

        /// <summary>Calls a behaviour's own message method (private or not) by name, if it has one.</summary>
        internal static void Send(MonoBehaviour b, string message)
        {
            if ((object)b == null || b.destroyed) return;
            Dictionary<string, MethodInfo> byName;
            if (!Messages.TryGetValue(b.GetType(), out byName))
            {
                byName = new Dictionary<string, MethodInfo>();
                Messages[b.GetType()] = byName;
            }
            MethodInfo m;
            if (!byName.TryGetValue(message, out m))
            {
                for (Type t = b.GetType(); t != null && m == null; t = t.BaseType)
                    m = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                byName[message] = m;
            }
            if (m == null) return;
            try
            {
                m.Invoke(b, null);
            }
            catch (TargetInvocationException ex)
            {
                // Unity logs a behaviour's exception and goes on with the frame.
                Console.Error.WriteLine(ex.InnerException);
            }
        }
    }

    public class Shader : Object
    {
        public static Shader Find(string name)
        {
            // Any name gives a new shader, unlike Unity, which returns null for a shader it can't
            // find.
            return new Shader { name = name };
        }
    }

    public class Material : Object
    {
        public Color color = Color.white;
        public int renderQueue;

        public Material(Shader shader)
        {
            name = shader != null ? shader.name : "";
        }
    }

    public class Renderer : Component
    {
        public bool enabled = true;
        public Material sharedMaterial;
        public Rendering.ShadowCastingMode shadowCastingMode = Rendering.ShadowCastingMode.On;
        public bool receiveShadows = true;
    }

    public class MeshRenderer : Renderer { }

    public class MeshFilter : Component
    {
        public Mesh mesh;
    }

    public class Mesh : Object
    {
        /// <summary>
        /// These arrays are handed out as they are, so writing into one changes the mesh, unlike
        /// Unity, whose getters return copies.
        /// </summary>
        public Vector3[] vertices = new Vector3[0];
        public Color[] colors = new Color[0];
        public int[] triangles = new int[0];
        internal Bounds bounds;

        public void RecalculateBounds()
        {
            if (vertices.Length == 0) { bounds = new Bounds(); return; }
            bounds = new Bounds(vertices[0], Vector3.zero);
            for (int i = 1; i < vertices.Length; i++) bounds.Encapsulate(new Bounds(vertices[i], Vector3.zero));
        }
    }

    public class LineRenderer : Renderer
    {
        Vector3[] _positions = new Vector3[0];
        internal float startWidth, endWidth;
        internal Color startColor, endColor;

        public bool useWorldSpace = true;

        /// <summary>Host side: how many points the line has.</summary>
        public int positionCount { get { return _positions.Length; } }

        public void SetVertexCount(int count) { Array.Resize(ref _positions, count); }
        public void SetPosition(int index, Vector3 position) { _positions[index] = position; }
        /// <summary>Host side: one point of the line.</summary>
        public Vector3 GetPosition(int index) { return _positions[index]; }
        public void SetWidth(float start, float end) { startWidth = start; endWidth = end; }
        public void SetColors(Color start, Color end) { startColor = start; endColor = end; }
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode
    {
        Off = 0,
        On = 1,
        TwoSided = 2,
        ShadowsOnly = 3,
    }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        public string name;
    }

    public enum LoadSceneMode
    {
        Single = 0,
        Additive = 1,
    }

    public static class SceneManager
    {
        public static event Action<Scene, LoadSceneMode> sceneLoaded;

        /// <summary>Host side: a scene with no content is loaded and sceneLoaded raised.</summary>
        public static void LoadScene(string name)
        {
            // Handlers run at once and nothing is unloaded, unlike Unity, which finishes the load
            // on the next frame and, in Single mode, destroys the old scene's objects.
            Action<Scene, LoadSceneMode> handlers = sceneLoaded;
            if (handlers != null) handlers(new Scene { name = name }, LoadSceneMode.Single);
        }
    }
}

namespace UnityEngine.AI
{
    /// <summary>There is no navmesh here: the host sets these values.</summary>
    public class NavMeshAgent : Behaviour
    {
        public bool isOnOffMeshLink;
        public OffMeshLinkData currentOffMeshLinkData;
        public bool isOnNavMesh;
        public bool hasPath;
        public NavMeshPath path;
    }

    public struct OffMeshLinkData
    {
        public Vector3 endPos;
    }

    public class NavMeshPath
    {
        public Vector3[] corners = new Vector3[0];
    }
}
