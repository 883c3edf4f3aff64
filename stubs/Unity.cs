// Stand-in for the Unity engine, the host the game runs in: only the members the plug-in calls.
// It keeps objects, components and the transform tree in memory and renders nothing.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        public virtual string name { get; set; } = "";
        internal bool destroyed;

        public static implicit operator bool(Object o) => o is not null && !o.destroyed;
        public static bool operator ==(Object a, Object b)
        {
            bool aNull = a is null || a.destroyed, bNull = b is null || b.destroyed;
            if (aNull || bNull) return aNull && bNull;
            return ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other) => other is Object o ? this == o : other is null && !this;
        public override int GetHashCode() => base.GetHashCode();
        public int GetInstanceID() => System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(this);

        /// <summary>
        /// Takes effect at once here, including OnDestroy on behaviours, while Unity defers
        /// destruction to the end of the frame.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if (!obj) return;
            if (obj is GameObject go) go.DestroyTree();
            else if (obj is Component c) c.gameObject.RemoveComponent(c);
            else obj.destroyed = true;
        }
        public static void DestroyImmediate(Object obj) => Destroy(obj);
        public static void DontDestroyOnLoad(Object obj) { }

        public static T Instantiate<T>(T original) where T : Object => Instantiate(original, null);
        public static T Instantiate<T>(T original, Transform parent) where T : Object
        {
            if (original is GameObject go) return (T)(Object)go.Clone(parent);
            if (original is Component c)
            {
                var clone = c.gameObject.Clone(parent);
                return (T)(Object)clone.GetComponent(c.GetType());
            }
            return (T)original.MemberwiseClone();
        }
        public static T Instantiate<T>(T original, Transform parent, bool instantiateInWorldSpace) where T : Object => Instantiate(original, parent);
        /// <summary>
        /// The rotation is ignored here and in the overload below; Unity applies it to the copy.
        /// </summary>
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object
        {
            var clone = Instantiate(original, parent);
            if (clone is GameObject g) g.transform.position = position;
            return clone;
        }
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            var clone = Instantiate(original);
            if (clone is GameObject g) g.transform.position = position;
            else if (clone is Component c) c.transform.position = position;
            return clone;
        }

        /// <summary>
        /// The sort mode is ignored, and components on inactive objects are returned too, which
        /// Unity leaves out by default.
        /// </summary>
        public static T[] FindObjectsByType<T>(FindObjectsSortMode mode) where T : Object =>
            GameObject.All.Where(g => g).SelectMany(g => g.Components).OfType<T>().ToArray();
        public static T FindFirstObjectByType<T>() where T : Object => FindObjectsByType<T>(FindObjectsSortMode.None).FirstOrDefault();
        public static T FindObjectOfType<T>() where T : Object => FindFirstObjectByType<T>();
        public override string ToString() => name;
    }

    public enum FindObjectsSortMode { None, InstanceID }

    public class GameObject : Object
    {
        internal static readonly List<GameObject> All = new();
        internal readonly List<Component> Components = new();
        bool _active = true;

        public GameObject() : this("New Game Object") { }
        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            All.Add(this);
            transform = typeof(RectTransform).IsAssignableFrom(components.FirstOrDefault() ?? typeof(object)) || components.Contains(typeof(RectTransform))
                ? new RectTransform() : new Transform();
            Attach(transform);
            foreach (var type in components)
                if (!typeof(Transform).IsAssignableFrom(type)) AddComponent(type);
        }

        public Transform transform { get; private set; }
        public GameObject gameObject => this;
        public int layer { get; set; }
        public string tag { get; set; } = "Untagged";
        public bool activeSelf => _active;
        public bool activeInHierarchy => _active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        /// <summary>
        /// Only flips the flag; Unity also sends OnEnable or OnDisable to the behaviours.
        /// </summary>
        public void SetActive(bool value) => _active = value;
        public bool CompareTag(string t) => tag == t;

        void Attach(Component c)
        {
            c.gameObject = this;
            Components.Add(c);
        }

        public Component AddComponent(Type type)
        {
            if (typeof(RectTransform).IsAssignableFrom(type) && transform is not RectTransform)
            {
                var rect = new RectTransform();
                Components.Remove(transform);
                rect.CopyTreeFrom(transform);
                transform = rect;
                Attach(rect);
                return rect;
            }
            if (typeof(Transform).IsAssignableFrom(type)) return transform;
            var c = (Component)Activator.CreateInstance(type, true);
            Attach(c);
            c.name = name;
            // Awake runs even on an inactive object and OnEnable never runs; Unity wakes a new
            // component only when active, then enables it.
            if (c is MonoBehaviour mb) mb.RunMessage("Awake");
            return c;
        }
        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        internal void RemoveComponent(Component c)
        {
            if (c is MonoBehaviour mb) mb.RunMessage("OnDestroy");
            c.destroyed = true;
            Components.Remove(c);
        }

        internal void DestroyTree()
        {
            foreach (var child in transform.Children.ToList()) child.gameObject.DestroyTree();
            foreach (var c in Components.ToList()) if (c is not Transform) RemoveComponent(c);
            transform.SetParent(null);
            transform.destroyed = true;
            destroyed = true;
            All.Remove(this);
        }

        public Component GetComponent(Type type) => Components.FirstOrDefault(c => type.IsInstanceOfType(c));
        public T GetComponent<T>() => Components.OfType<T>().FirstOrDefault();
        public T[] GetComponents<T>() => Components.OfType<T>().ToArray();
        public bool TryGetComponent<T>(out T component) { component = GetComponent<T>(); return component != null; }
        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var found = new List<T>();
            void Walk(GameObject g)
            {
                if (!includeInactive && !g.activeSelf) return;
                found.AddRange(g.Components.OfType<T>());
                foreach (var child in g.transform.Children) Walk(child.gameObject);
            }
            Walk(this);
            return found.ToArray();
        }
        /// <summary>
        /// includeInactive is ignored and inactive parents are searched too; Unity skips inactive
        /// objects unless asked.
        /// </summary>
        public T GetComponentInParent<T>(bool includeInactive = false)
        {
            for (var t = transform; t != null; t = t.parent)
                if (t.gameObject.GetComponent<T>() is T c && c != null) return c;
            return default;
        }

        internal GameObject Clone(Transform parent)
        {
            var clones = new Dictionary<Object, Object>();
            var copy = Clone(parent, clones);
            // As in Unity, a reference to an object inside the copied hierarchy points at its copy.
            foreach (var cc in clones.Values.OfType<Component>())
                foreach (var field in cc.GetType().GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                    if (field.GetValue(cc) is Object o && clones.TryGetValue(o, out var own)) field.SetValue(cc, own);
            // Then, as in Unity, each behaviour of an active copy wakes.
            foreach (var behaviour in clones.Values.OfType<MonoBehaviour>().ToList())
                if (behaviour.gameObject.activeInHierarchy) behaviour.RunMessage("Awake");
            return copy;
        }

        GameObject Clone(Transform parent, Dictionary<Object, Object> clones)
        {
            var copy = new GameObject(name);
            clones[this] = copy;
            copy._active = _active;
            copy.layer = layer;
            copy.tag = tag;
            copy.Components.Clear();
            copy.transform = transform.CloneFor(copy);
            copy.Components.Add(copy.transform);
            clones[transform] = copy.transform;
            foreach (var c in Components)
                if (c is not Transform)
                {
                    var cc = c.CloneFor(copy);
                    copy.Components.Add(cc);
                    clones[c] = cc;
                }
            foreach (var child in transform.Children)
                child.gameObject.Clone(copy.transform, clones);
            copy.transform.SetParent(parent, false);
            return copy;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public override string name { get => gameObject?.name ?? ""; set => gameObject.name = value; }
        public Transform transform => gameObject?.transform;
        public string tag { get => gameObject.tag; set => gameObject.tag = value; }
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public Component GetComponent(Type type) => gameObject.GetComponent(type);
        public bool TryGetComponent<T>(out T component) => gameObject.TryGetComponent(out component);
        public T GetComponentInChildren<T>(bool includeInactive = false) => gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>(bool includeInactive = false) => gameObject.GetComponentInParent<T>();
        public bool CompareTag(string t) => gameObject.CompareTag(t);

        internal virtual Component CloneFor(GameObject owner)
        {
            var copy = (Component)MemberwiseClone();
            copy.gameObject = owner;
            return copy;
        }
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
        public bool isActiveAndEnabled => enabled && gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        internal void RunMessage(string message) =>
            GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null)
                ?.Invoke(this, null);

        /// <summary>
        /// Routines are kept in one shared list, not tied to their behaviour, so destroying it or
        /// calling StopCoroutine does not stop them.
        /// </summary>
        static readonly List<System.Collections.IEnumerator> Running = new();
        /// <summary>Runs to the first yield, as the engine does; the rest goes a step a frame.</summary>
        public Coroutine StartCoroutine(System.Collections.IEnumerator routine)
        {
            // Whatever a routine yields, including WaitForSeconds, it waits only for the next
            // RunCoroutines call, unlike Unity, which waits the given time.
            if (routine.MoveNext()) Running.Add(routine);
            return new Coroutine();
        }
        sealed class Repeat { public MonoBehaviour Behaviour; public string Method; public float Next, Rate; }
        static readonly List<Repeat> Repeating = new();
        /// <summary>The host calls this once a frame, as the engine's loop would; repeated calls that are
        /// due by Time.time run too.</summary>
        public static void RunCoroutines()
        {
            foreach (var routine in Running.ToArray())
                if (!routine.MoveNext()) Running.Remove(routine);
            Repeating.RemoveAll(r => !r.Behaviour);
            foreach (var repeat in Repeating.ToArray())
                if (repeat.Behaviour && Time.time >= repeat.Next)
                {
                    repeat.Next = Time.time + repeat.Rate;
                    repeat.Behaviour.RunMessage(repeat.Method);
                }
        }
        public void StopCoroutine(Coroutine routine) { }
        /// <summary>
        /// Runs the method at once, ignoring the delay that Unity waits.
        /// </summary>
        public void Invoke(string methodName, float time) => RunMessage(methodName);
        /// <summary>
        /// Cancelling does nothing and IsInvoking is always false, so repeats set up by
        /// InvokeRepeating run until their behaviour is destroyed.
        /// </summary>
        public void CancelInvoke() { }
        public void CancelInvoke(string methodName) { }
        public bool IsInvoking(string methodName) => false;
        public void InvokeRepeating(string methodName, float time, float repeatRate) =>
            Repeating.Add(new Repeat { Behaviour = this, Method = methodName, Next = Time.time + time, Rate = repeatRate });
    }

    public sealed class Coroutine { }
    public class YieldInstruction { }
    public sealed class WaitForSeconds : YieldInstruction { public WaitForSeconds(float seconds) { } }

    public enum Space { World, Self }

    public class Transform : Component, System.Collections.IEnumerable
    {
        internal readonly List<Transform> Children = new();
        Transform _parent;

        public Transform parent { get => _parent; set => SetParent(value); }
        public Transform root => _parent == null ? this : _parent.root;
        public int childCount => Children.Count;
        public Vector3 position { get; set; }
        /// <summary>
        /// Local and world values are the same here, as parents add no offset, rotation or scale;
        /// likewise lossyScale and TransformPoint.
        /// </summary>
        public Vector3 localPosition { get => position; set => position = value; }
        public Quaternion rotation { get; set; } = Quaternion.identity;
        public Quaternion localRotation { get => rotation; set => rotation = value; }
        public Vector3 eulerAngles { get; set; }
        public Vector3 localEulerAngles { get => eulerAngles; set => eulerAngles = value; }
        public Vector3 localScale { get; set; } = Vector3.one;
        public Vector3 lossyScale => localScale;
        public Vector3 TransformVector(Vector3 v) => rotation * new Vector3(v.x * localScale.x, v.y * localScale.y, v.z * localScale.z);
        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 right => rotation * Vector3.right;
        public Vector3 up => rotation * Vector3.up;

        public void SetParent(Transform p) => SetParent(p, true);
        public void SetParent(Transform p, bool worldPositionStays)
        {
            _parent?.Children.Remove(this);
            _parent = p;
            p?.Children.Add(this);
        }
        public Transform GetChild(int index) => Children[index];
        public Transform Find(string n)
        {
            Transform t = this;
            foreach (string part in n.Split('/'))
            {
                t = t.Children.FirstOrDefault(c => c.gameObject.name == part);
                if (t == null) return null;
            }
            return t;
        }
        public int GetSiblingIndex() => _parent?.Children.IndexOf(this) ?? 0;
        public void SetSiblingIndex(int index)
        {
            if (_parent == null) return;
            _parent.Children.Remove(this);
            _parent.Children.Insert(Math.Clamp(index, 0, _parent.Children.Count), this);
        }
        public void SetAsLastSibling() => SetSiblingIndex(int.MaxValue);
        public void SetAsFirstSibling() => SetSiblingIndex(0);
        public bool IsChildOf(Transform p) { for (var t = this; t != null; t = t._parent) if (t == p) return true; return false; }
        public void SetPositionAndRotation(Vector3 p, Quaternion r) { position = p; rotation = r; }
        public Vector3 TransformPoint(Vector3 p) => position + p;
        public Vector3 InverseTransformPoint(Vector3 p) => p - position;
        public System.Collections.IEnumerator GetEnumerator() => Children.ToList().GetEnumerator();

        internal Transform CloneFor(GameObject owner)
        {
            var copy = (Transform)MemberwiseClone();
            copy.gameObject = owner;
            copy._parent = null;
            typeof(Transform).GetField(nameof(Children), BindingFlags.Instance | BindingFlags.NonPublic).SetValue(copy, new List<Transform>());
            return copy;
        }
        internal void CopyTreeFrom(Transform other)
        {
            position = other.position; rotation = other.rotation; localScale = other.localScale;
            foreach (var child in other.Children.ToList()) child.SetParent(this);
            var p = other._parent;
            other.SetParent(null);
            SetParent(p);
        }
    }

    public class RectTransform : Transform
    {
        public Vector2 anchorMin { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchorMax { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchoredPosition { get; set; }
        public Vector2 sizeDelta { get; set; } = new Vector2(100, 100);
        public Vector2 pivot { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 offsetMin { get; set; }
        public Vector2 offsetMax { get; set; }
        /// <summary>
        /// Built from sizeDelta and pivot only; anchors, the parent's size and offsetMin/offsetMax
        /// are not linked to it as in Unity.
        /// </summary>
        public Rect rect => new Rect(-sizeDelta.x * pivot.x, -sizeDelta.y * pivot.y, sizeDelta.x, sizeDelta.y);
        public enum Axis { Horizontal, Vertical }
        public void SetSizeWithCurrentAnchors(Axis axis, float size) =>
            sizeDelta = axis == Axis.Horizontal ? new Vector2(size, sizeDelta.y) : new Vector2(sizeDelta.x, size);
        public void GetWorldCorners(Vector3[] corners)
        {
            var r = rect;
            var p = position;
            corners[0] = new Vector3(p.x + r.xMin, p.y + r.yMin, 0);
            corners[1] = new Vector3(p.x + r.xMin, p.y + r.yMax, 0);
            corners[2] = new Vector3(p.x + r.xMax, p.y + r.yMax, 0);
            corners[3] = new Vector3(p.x + r.xMax, p.y + r.yMin, 0);
        }
    }
}

namespace UnityEngine
{
    public class Collider : Component
    {
        public bool isTrigger;
        public bool enabled { get; set; } = true;
        public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>();
        /// <summary>
        /// Zero size for every collider but BoxCollider, so spheres and meshes act as points here.
        /// </summary>
        public virtual Bounds bounds => new(transform.position, Vector3.zero);
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject, new() => new T();
    }

    /// <summary>An axis-aligned box around its transform; rotation is not applied.</summary>
    public class BoxCollider : Collider
    {
        public Vector3 center, size = Vector3.one;
        public override Bounds bounds => new(transform.position + center, Max - Min);
        internal Vector3 Min => transform.position + center - Half;
        internal Vector3 Max => transform.position + center + Half;
        Vector3 Half => new(size.x * transform.lossyScale.x / 2f, size.y * transform.lossyScale.y / 2f, size.z * transform.lossyScale.z / 2f);
    }

    public class SphereCollider : Collider
    {
        public float radius = 0.5f;
    }

    public class MeshCollider : Collider
    {
        public bool convex;
    }

    public static class Shader
    {
        static readonly List<string> Names = new();
        public static int PropertyToID(string name)
        {
            if (!Names.Contains(name)) Names.Add(name);
            return Names.IndexOf(name) + 1;
        }
    }

    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public struct RaycastHit
    {
        public Vector3 point, normal;
        public float distance;
        public Collider collider;
    }

    public enum ForceMode { Force, Acceleration, Impulse, VelocityChange }

    /// <summary>Moves nothing by itself: forces only change the velocities that code reads back.</summary>
    public class Rigidbody : Component
    {
        public float mass = 1f;
        public Vector3 linearVelocity, angularVelocity;
        public Vector3 position { get => transform.position; set => transform.position = value; }
        public Quaternion rotation { get => transform.rotation; set => transform.rotation = value; }
        public bool isKinematic;
        public void WakeUp() { }
        public Vector3 worldCenterOfMass => position;
        /// <summary>
        /// Every mode but Impulse acts as Force, adding force × fixedDeltaTime / mass; Unity's
        /// Acceleration leaves out mass and VelocityChange adds the force itself. With mass 2, an
        /// Impulse of (10,0,0) adds (5,0,0).
        /// </summary>
        public void AddForce(Vector3 force, ForceMode mode) =>
            linearVelocity += mode == ForceMode.Impulse ? force * (1f / mass) : force * Time.fixedDeltaTime * (1f / mass);
    }

    public static class LayerMask
    {
        /// <summary>
        /// Always 0, and every physics query here ignores its layer mask, unlike Unity, where each
        /// name sets a bit.
        /// </summary>
        public static int GetMask(params string[] layerNames) => 0;
        static readonly List<string> Names = new() { "Default" };
        /// <summary>Layers get their numbers as they are first named.</summary>
        public static int NameToLayer(string layerName)
        {
            // An unknown name gets the next free number instead of -1 as in Unity.
            if (!Names.Contains(layerName)) Names.Add(layerName);
            return Names.IndexOf(layerName);
        }
    }

    public static class Physics
    {
        /// <summary>
        /// Tests only each collider's position against the radius, not its shape, and includes
        /// triggers.
        /// </summary>
        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask) =>
            Object.FindObjectsByType<Collider>(FindObjectsSortMode.None).Where(c => c.enabled && c.gameObject.activeInHierarchy &&
                Vector3.Distance(c.transform.position, position) <= radius).ToArray();
        public static int OverlapSphereNonAlloc(Vector3 position, float radius, Collider[] results, int layerMask)
        {
            var found = OverlapSphere(position, radius, layerMask);
            int count = Math.Min(found.Length, results.Length);
            Array.Copy(found, results, count);
            return count;
        }

        static IEnumerable<BoxCollider> Boxes() => Object.FindObjectsByType<BoxCollider>(FindObjectsSortMode.None).Where(b => b.enabled && b.gameObject.activeInHierarchy);

        /// <summary>The nearest box the ray enters within the distance.</summary>
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask)
        {
            hitInfo = default;
            float best = maxDistance;
            foreach (var box in Boxes())
            {
                float near = 0f, far = best;
                var normal = Vector3.zero;
                bool miss = false;
                for (int axis = 0; axis < 3 && !miss; axis++)
                {
                    float o = origin[axis], d = direction[axis], lo = box.Min[axis], hi = box.Max[axis];
                    if (Math.Abs(d) < 1e-6f) { miss = o < lo || o > hi; continue; }
                    float t1 = (lo - o) / d, t2 = (hi - o) / d;
                    if (Math.Min(t1, t2) > near)
                    {
                        near = Math.Min(t1, t2);
                        float side = d > 0 ? -1f : 1f;
                        normal = axis == 0 ? new Vector3(side, 0f, 0f) : axis == 1 ? new Vector3(0f, side, 0f) : new Vector3(0f, 0f, side);
                    }
                    far = Math.Min(far, Math.Max(t1, t2));
                    miss = near > far;
                }
                if (miss) continue;
                best = near;
                hitInfo = new RaycastHit { point = origin + direction * near, normal = normal, distance = near, collider = box };
            }
            return hitInfo.collider != null;
        }

        /// <summary>
        /// Orientation and trigger handling are ignored: only axis-aligned BoxColliders are tested.
        /// </summary>
        public static bool CheckBox(Vector3 center, Vector3 halfExtents, Quaternion orientation, int layermask, QueryTriggerInteraction queryTriggerInteraction) =>
            OverlapBoxNonAlloc(center, halfExtents, new Collider[1], orientation, layermask) > 0;

        /// <summary>The boxes touching the given box, as many as fit.</summary>
        public static int OverlapBoxNonAlloc(Vector3 center, Vector3 halfExtents, Collider[] results, Quaternion orientation, int mask)
        {
            int count = 0;
            foreach (var box in Boxes())
            {
                if (count == results.Length) break;
                bool touches = true;
                for (int axis = 0; axis < 3; axis++)
                    touches &= box.Min[axis] <= center[axis] + halfExtents[axis] && box.Max[axis] >= center[axis] - halfExtents[axis];
                if (touches) results[count++] = box;
            }
            return count;
        }
    }
}
