// Stand-in for the Unity engine (UnityEngine): objects, components, transforms, message methods, coroutines and the frame loop.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    public class Object
    {
        private string m_name = "";
        [NonSerialized] internal bool m_destroyed;

        public string name { get => m_name; set => m_name = value ?? ""; }

        internal static bool IsNull(Object o) => o is null || o.m_destroyed;
        public static bool operator ==(Object a, Object b) => IsNull(a) || IsNull(b) ? IsNull(a) && IsNull(b) : ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object o) => o is Object u ? this == u : o == null && IsNull(this);
        public override int GetHashCode() => RuntimeHelpers.GetHashCode(this);
        /// <summary>
        /// ToString gives only the name here, whereas Unity's gives the name followed by the
        /// object's type in parentheses.
        /// </summary>
        public override string ToString() => name;

        public static void Destroy(Object obj) => Destroy(obj, 0f);
        public static void Destroy(Object obj, float t) { if (!IsNull(obj)) EngineLoop.ScheduleDestroy(obj, t); }
        public static void DestroyImmediate(Object obj) { if (!IsNull(obj)) EngineLoop.DestroyNow(obj); }
        /// <summary>
        /// Empty body in this stub, so nothing is marked, unlike Unity, which marks the object to
        /// survive scene loads.
        /// </summary>
        public static void DontDestroyOnLoad(Object target) { }

        public static T Instantiate<T>(T original) where T : Object => Instantiate(original, null, null);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => Instantiate(original, parent, null);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
            => Instantiate(original, null, t => { t.position = position; t.rotation = rotation; });

        private static T Instantiate<T>(T original, Transform parent, Action<Transform> place) where T : Object
        {
            GameObject src = original as GameObject ?? (original as Component)?.gameObject;
            if (src == null) throw new ArgumentException("Instantiate needs a GameObject or a component");
            var map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
            GameObject copy = CloneHierarchy(src, map);
            foreach (var pair in map.ToList())
                if (pair.Key is Component c) CopyFields(c, pair.Value, map);
            copy.name = src.name + "(Clone)";
            if (parent != null) copy.transform.SetParent(parent, false);
            else { copy.transform.localPosition = src.transform.position; copy.transform.localRotation = src.transform.rotation; }
            place?.Invoke(copy.transform);
            EngineLoop.Register(copy);
            return (T)map[original];
        }

        private static GameObject CloneHierarchy(GameObject src, Dictionary<object, object> map)
        {
            var go = new GameObject(src, map);
            foreach (Transform child in src.transform.Children.ToList())
                CloneHierarchy(child.gameObject, map).transform.SetParentRaw(go.transform);
            return go;
        }

        /// <summary>
        /// Every instance field not marked [NonSerialized] is copied, private ones included, so a
        /// clone here carries over private state. Unity's Instantiate copies only serialized fields
        /// (public or [SerializeField]) and leaves other private fields at their initial values.
        /// </summary>
        internal static void CopyFields(object from, object to, Dictionary<object, object> map)
        {
            for (Type t = from.GetType(); t != null && t != typeof(Object); t = t.BaseType)
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (!f.IsNotSerialized && !f.IsInitOnly && !f.FieldType.IsSubclassOf(typeof(Delegate)))
                        f.SetValue(to, CopyValue(f.GetValue(from), map));
        }

        // Object references inside the copied hierarchy point at the copies; lists, arrays and
        // [Serializable] classes are copied as Unity's serializer does; anything else is shared.
        private static object CopyValue(object v, Dictionary<object, object> map)
        {
            if (v == null || v is string || v.GetType().IsValueType) return v;
            if (map.TryGetValue(v, out var done)) return done;
            if (v is Object) return v;
            if (v is Array a)
            {
                var arr = Array.CreateInstance(a.GetType().GetElementType(), a.Length);
                map[v] = arr;
                for (int i = 0; i < a.Length; i++) arr.SetValue(CopyValue(a.GetValue(i), map), i);
                return arr;
            }
            if (v is IList list && v.GetType().IsGenericType)
            {
                var copy = (IList)Activator.CreateInstance(v.GetType());
                map[v] = copy;
                foreach (var e in list) copy.Add(CopyValue(e, map));
                return copy;
            }
            if (v.GetType().IsSerializable && !(v is Delegate))
            {
                var copy = RuntimeHelpers.GetUninitializedObject(v.GetType());
                map[v] = copy;
                for (Type t = v.GetType(); t != null && t != typeof(object); t = t.BaseType)
                    foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                        f.SetValue(copy, f.IsNotSerialized ? null : CopyValue(f.GetValue(v), map));
                return copy;
            }
            return v;
        }
    }

    public enum PrimitiveType { Sphere, Capsule, Cube }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> m_components = new List<Component>();
        private bool m_activeSelf = true;

        public int layer { get; set; }
        public Transform transform => (Transform)m_components[0];
        public bool activeSelf => m_activeSelf;
        public bool activeInHierarchy => !m_destroyed && m_activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        public GameObject gameObject => this;

        public GameObject(string name)
        {
            this.name = name;
            Attach(new Transform());
            EngineLoop.Register(this);
        }

        internal GameObject(GameObject src, Dictionary<object, object> map)
        {
            name = src.name; layer = src.layer; m_activeSelf = src.m_activeSelf;
            map[src] = this;
            foreach (var c in src.m_components)
            {
                var copy = (Component)Activator.CreateInstance(c.GetType(), true);
                map[c] = copy;
                Attach(copy);
            }
        }

        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            go.AddComponent<MeshFilter>();
            go.AddComponent<MeshRenderer>();
            if (type == PrimitiveType.Sphere) go.AddComponent<SphereCollider>();
            else if (type == PrimitiveType.Capsule) go.AddComponent<CapsuleCollider>();
            else go.AddComponent<BoxCollider>();
            return go;
        }

        private void Attach(Component c) { c.m_gameObject = this; m_components.Add(c); }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type)
        {
            var c = (Component)Activator.CreateInstance(type, true);
            if (c is Transform t && m_components[0].GetType() == typeof(Transform))
            {
                t.TakeOver(transform);
                c.m_gameObject = this;
                m_components[0] = c;
                return c;
            }
            Attach(c);
            if (activeInHierarchy) EngineLoop.AwakeComponent(c);
            return c;
        }

        public T GetComponent<T>() => (T)(object)m_components.FirstOrDefault(c => c is T && !c.m_destroyed);
        public T[] GetComponents<T>() => m_components.Where(c => !c.m_destroyed).OfType<T>().ToArray();
        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var result = new List<T>();
            Collect(this, includeInactive, result);
            return result.ToArray();
        }
        private static void Collect<T>(GameObject go, bool includeInactive, List<T> result)
        {
            if (!includeInactive && !go.activeInHierarchy) return;
            result.AddRange(go.GetComponents<T>());
            foreach (var child in go.transform.Children) Collect(child.gameObject, includeInactive, result);
        }
        public T GetComponentInParent<T>()
        {
            for (Transform t = transform; t != null; t = t.parent)
            {
                T c = t.gameObject.GetComponent<T>();
                if (c != null) return c;
            }
            return default;
        }

        /// <summary>
        /// Only the flag changes, and newly active components get Awake. Unity also calls OnEnable
        /// or OnDisable here, which this stub never calls.
        /// </summary>
        public void SetActive(bool value)
        {
            if (m_activeSelf == value) return;
            m_activeSelf = value;
            if (value) EngineLoop.AwakeHierarchy(this);
        }
    }

    public class Component : Object
    {
        internal GameObject m_gameObject;
        [NonSerialized] internal bool m_awoken, m_started;

        public GameObject gameObject => m_gameObject;
        public Transform transform => m_gameObject?.transform;
        public new string name { get => m_gameObject.name; set => m_gameObject.name = value; }

        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T[] GetComponents<T>() => gameObject.GetComponents<T>();
        public T GetComponentInChildren<T>() => gameObject.GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) => gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>() => gameObject.GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) => gameObject.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => gameObject.GetComponentInParent<T>();
    }

    public class Behaviour : Component
    {
        /// <summary>
        /// Setting enabled only changes the flag in this stub, whereas Unity calls OnEnable or
        /// OnDisable when it changes.
        /// </summary>
        public bool enabled { get; set; } = true;
        public bool isActiveAndEnabled => enabled && gameObject != null && gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        public Coroutine StartCoroutine(IEnumerator routine) => EngineLoop.StartCoroutine(this, routine);
    }

    public class YieldInstruction { }
    public class AsyncOperation : YieldInstruction { public bool isDone { get; protected set; } }
    public sealed class Coroutine : YieldInstruction
    {
        internal MonoBehaviour m_owner;
        internal readonly Stack<IEnumerator> m_stack = new Stack<IEnumerator>();
        internal float m_resumeAt;
        internal object m_waitFor;
        internal int m_lastFrame;
        internal bool m_done;
    }
    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float m_seconds;
        public WaitForSeconds(float seconds) { m_seconds = seconds; }
    }

    public class Transform : Component, IEnumerable
    {
        [NonSerialized] private Transform m_parent;
        [NonSerialized] private List<Transform> m_children = new List<Transform>();

        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;

        internal IEnumerable<Transform> Children => m_children;
        public IEnumerator GetEnumerator() => m_children.ToList().GetEnumerator();
        public Transform GetChild(int index) => m_children[index];
        public Transform parent { get => m_parent; set => SetParent(value, true); }

        public Vector3 position
        {
            get => m_parent == null ? localPosition : m_parent.TransformPoint(localPosition);
            set => localPosition = m_parent == null ? value : m_parent.InverseTransformPoint(value);
        }
        public Quaternion rotation
        {
            get => m_parent == null ? localRotation : m_parent.rotation * localRotation;
            set => localRotation = m_parent == null ? value : Quaternion.Inverse(m_parent.rotation) * value;
        }
        public Vector3 lossyScale => m_parent == null ? localScale : Vector3.Scale(m_parent.lossyScale, localScale);
        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 up => rotation * Vector3.up;
        public Vector3 right => rotation * Vector3.right;

        public Vector3 TransformPoint(Vector3 p)
        {
            Vector3 local = localPosition + localRotation * Vector3.Scale(localScale, p);
            return m_parent == null ? local : m_parent.TransformPoint(local);
        }
        public Vector3 InverseTransformPoint(Vector3 p)
        {
            if (m_parent != null) p = m_parent.InverseTransformPoint(p);
            Vector3 q = Quaternion.Inverse(localRotation) * (p - localPosition);
            return new Vector3(Div(q.x, localScale.x), Div(q.y, localScale.y), Div(q.z, localScale.z));
        }
        private static float Div(float a, float b) => Math.Abs(b) < 1e-8f ? 0f : a / b;

        public void SetParent(Transform parent) => SetParent(parent, true);
        public void SetParent(Transform parent, bool worldPositionStays)
        {
            Vector3 pos = position; Quaternion rot = rotation; Vector3 scale = lossyScale;
            SetParentRaw(parent);
            if (worldPositionStays)
            {
                position = pos; rotation = rot;
                Vector3 ps = parent == null ? Vector3.one : parent.lossyScale;
                localScale = new Vector3(Div(scale.x, ps.x), Div(scale.y, ps.y), Div(scale.z, ps.z));
            }
            if (gameObject.activeInHierarchy) EngineLoop.AwakeHierarchy(gameObject);
        }
        internal void SetParentRaw(Transform parent)
        {
            m_parent?.m_children.Remove(this);
            m_parent = parent;
            parent?.m_children.Add(this);
        }
        internal void TakeOver(Transform old)
        {
            localPosition = old.localPosition; localRotation = old.localRotation; localScale = old.localScale;
            m_children = old.m_children;
            foreach (var c in m_children) c.m_parent = this;
            m_parent = old.m_parent;
            if (m_parent != null) m_parent.m_children[m_parent.m_children.IndexOf(old)] = this;
        }

        public Transform Find(string n)
        {
            Transform t = this;
            foreach (var part in n.Split('/'))
            {
                t = t.m_children.FirstOrDefault(c => c.name == part);
                if (t == null) return null;
            }
            return t;
        }
        public bool IsChildOf(Transform parent)
        {
            for (Transform t = this; t != null; t = t.m_parent) if (t == parent) return true;
            return false;
        }
        /// <summary>
        /// A root transform gives 0 here, whereas Unity returns its index among the scene's root
        /// objects.
        /// </summary>
        public int GetSiblingIndex() => m_parent == null ? 0 : m_parent.m_children.IndexOf(this);
        public void SetSiblingIndex(int index)
        {
            // Root transforms are left unchanged in this stub, whereas Unity reorders them among
            // the scene's root objects.
            if (m_parent == null) return;
            m_parent.m_children.Remove(this);
            m_parent.m_children.Insert(Math.Clamp(index, 0, m_parent.m_children.Count), this);
        }
    }

    public sealed class RectTransform : Transform
    {
        public Vector2 anchorMin { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchorMax { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchoredPosition { get; set; }
        public Vector2 sizeDelta { get; set; } = new Vector2(100f, 100f);
        public Vector2 pivot { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 offsetMin
        {
            get => anchoredPosition - Mul(sizeDelta, pivot);
            set { Vector2 d = value - offsetMin; sizeDelta -= d; anchoredPosition += Mul(d, new Vector2(1f - pivot.x, 1f - pivot.y)); }
        }
        public Vector2 offsetMax
        {
            get => anchoredPosition + Mul(sizeDelta, new Vector2(1f - pivot.x, 1f - pivot.y));
            set { Vector2 d = value - offsetMax; sizeDelta += d; anchoredPosition += Mul(d, pivot); }
        }
        private static Vector2 Mul(Vector2 a, Vector2 b) => new Vector2(a.x * b.x, a.y * b.y);
    }

    public static class Time
    {
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; }
        public static float unscaledDeltaTime { get; internal set; }
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static float timeScale { get; set; } = 1f;
        public static int frameCount { get; internal set; }
    }

    /// <summary>The engine's player loop, driven by the host: one call to RunFrame is one frame.</summary>
    public static class EngineLoop
    {
        private static readonly List<GameObject> s_objects = new List<GameObject>();
        private static readonly List<Coroutine> s_coroutines = new List<Coroutine>();
        private static readonly List<(Object obj, float due)> s_destroys = new List<(Object, float)>();
        private static readonly Dictionary<(Type, string), MethodInfo> s_methods = new Dictionary<(Type, string), MethodInfo>();
        private static float s_fixedAccumulator;

        public static IEnumerable<GameObject> GameObjects => s_objects.Where(g => !g.m_destroyed).ToList();

        internal static void Register(GameObject go)
        {
            if (!s_objects.Contains(go)) s_objects.Add(go);
            foreach (Transform child in go.transform) Register(child.gameObject);
            if (go.transform.parent == null && go.activeInHierarchy) AwakeHierarchy(go);
        }

        public static void RunFrame(float dt)
        {
            Time.frameCount++;
            Time.unscaledDeltaTime = dt;
            Time.deltaTime = dt * Time.timeScale;
            Time.time += Time.deltaTime;
            ForEachBehaviour(b => { if (!b.m_started) { b.m_started = true; Invoke(b, "Start"); } });
            s_fixedAccumulator += Time.deltaTime;
            // No cap like Unity's Time.maximumDeltaTime is applied, so one long frame runs every
            // fixed step that fits in it. For example, dt 1 with fixedDeltaTime 0.02 gives 50
            // FixedUpdate steps in one frame. Unity by default caps deltaTime at a third of a
            // second first.
            while (s_fixedAccumulator >= Time.fixedDeltaTime - 1e-6f)
            {
                s_fixedAccumulator -= Time.fixedDeltaTime;
                float frameDt = Time.deltaTime;
                Time.deltaTime = Time.fixedDeltaTime;
                ForEachBehaviour(b => Invoke(b, "FixedUpdate"));
                Rigidbody.StepAll(Time.fixedDeltaTime);
                Time.deltaTime = frameDt;
            }
            ForEachBehaviour(b => Invoke(b, "Update"));
            foreach (var co in s_coroutines.ToList()) StepIfDue(co);
            s_coroutines.RemoveAll(c => c.m_done);
            ForEachBehaviour(b => Invoke(b, "LateUpdate"));
            AudioSource.EndFrame(Time.unscaledDeltaTime);
            foreach (var d in s_destroys.ToList())
                if (d.due <= Time.time + 1e-6f) { s_destroys.Remove(d); DestroyNow(d.obj); }
        }

        /// <summary>Runs the game for the given time, frame by frame.</summary>
        public static void Run(float seconds, float frameTime = 1f / 30f)
        {
            for (float t = 0f; t < seconds - 1e-4f; t += frameTime) RunFrame(frameTime);
        }


        private static void ForEachBehaviour(Action<MonoBehaviour> action)
        {
            foreach (var go in s_objects.ToList())
            {
                if (go.m_destroyed || !go.activeInHierarchy) continue;
                foreach (var c in go.m_components.ToList())
                    if (c is MonoBehaviour b && !b.m_destroyed && b.m_awoken && b.enabled && go.activeInHierarchy) action(b);
            }
        }

        internal static void AwakeHierarchy(GameObject go)
        {
            if (!go.activeInHierarchy) return;
            foreach (var c in go.m_components.ToList()) AwakeComponent(c);
            foreach (Transform child in go.transform) AwakeHierarchy(child.gameObject);
        }

        internal static void AwakeComponent(Component c)
        {
            if (c.m_awoken || c.m_destroyed) return;
            c.m_awoken = true;
            if (c is MonoBehaviour) Invoke(c, "Awake");
        }

        /// <summary>Calls a message method (private too) by name, as the engine does; errors are logged, not thrown.</summary>
        public static void Invoke(Component c, string method)
        {
            var key = (c.GetType(), method);
            if (!s_methods.TryGetValue(key, out var m))
            {
                for (Type t = c.GetType(); m == null && t != null && t != typeof(MonoBehaviour); t = t.BaseType)
                    m = t.GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                s_methods[key] = m;
            }
            if (m == null) return;
            try { m.Invoke(c, null); }
            catch (TargetInvocationException e) { Console.WriteLine($"[Error: Unity] {c.GetType().Name}.{method}: {e.InnerException}"); }
        }

        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            var co = new Coroutine { m_owner = owner };
            co.m_stack.Push(routine);
            s_coroutines.Add(co);
            Step(co);
            return co;
        }

        private static void StepIfDue(Coroutine co)
        {
            if (co.m_done) return;
            if (co.m_owner == null || !co.m_owner.gameObject.activeInHierarchy) { co.m_done = true; return; }
            if (co.m_lastFrame == Time.frameCount) return;
            if (co.m_waitFor is AsyncOperation op && !op.isDone) return;
            if (co.m_waitFor is Coroutine other && !other.m_done) return;
            if (Time.time + 1e-6f < co.m_resumeAt) return;
            Step(co);
        }

        private static void Step(Coroutine co)
        {
            co.m_lastFrame = Time.frameCount;
            co.m_waitFor = null;
            co.m_resumeAt = 0f;
            while (co.m_stack.Count > 0)
            {
                IEnumerator top = co.m_stack.Peek();
                bool more;
                try { more = top.MoveNext(); }
                catch (Exception e) { Console.WriteLine($"[Error: Unity] Coroutine: {e}"); co.m_done = true; return; }
                if (!more) { co.m_stack.Pop(); continue; }
                object cur = top.Current;
                if (cur is IEnumerator nested) { co.m_stack.Push(nested); continue; }
                if (cur is WaitForSeconds w) co.m_resumeAt = Time.time + w.m_seconds;
                else co.m_waitFor = cur;
                return;
            }
            co.m_done = true;
        }

        internal static void ScheduleDestroy(Object obj, float t)
        {
            if (!s_destroys.Any(d => ReferenceEquals(d.obj, obj))) s_destroys.Add((obj, Time.time + t));
        }

        internal static void DestroyNow(Object obj)
        {
            if (obj.m_destroyed) return;
            if (obj is GameObject go)
            {
                foreach (Transform child in go.transform) DestroyNow(child.gameObject);
                foreach (var c in go.m_components.ToList()) DestroyNow(c);
                go.transform.SetParentRaw(null);
                s_objects.Remove(go);
            }
            else if (obj is Component c)
            {
                // When a GameObject's own Transform is destroyed directly, this stub marks the
                // Transform destroyed but leaves the GameObject and its component list in place.
                // Unity refuses this with an error and destroys nothing.
                if (c is Transform && !c.gameObject.m_destroyed && c.gameObject.m_components.Contains(c) && !ReferenceEquals(c.gameObject.transform, c)) return;
                if (c is MonoBehaviour && c.m_awoken) Invoke(c, "OnDestroy");
                if (!(c is Transform)) c.gameObject.m_components.Remove(c);
            }
            obj.m_destroyed = true;
        }
    }
}
