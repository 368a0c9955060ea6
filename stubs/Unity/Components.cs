// Stand-in for the Unity engine (UnityEngine): renderers, lights, audio sources, colliders, physics, rigidbodies and animators.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;
using static System.FormattableString;

namespace UnityEngine
{
    public class Renderer : Component
    {
        private Material[] m_materials = new Material[0];

        public bool enabled { get; set; } = true;
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
        public Material sharedMaterial
        {
            get => m_materials.Length > 0 ? m_materials[0] : null;
            set { if (m_materials.Length == 0) m_materials = new Material[1]; m_materials[0] = value; }
        }
        // Unity hands out a per-renderer copy here; the stand-in shares the material.
        public Material material { get => sharedMaterial; set => sharedMaterial = value; }
        public Material[] sharedMaterials
        {
            get => (Material[])m_materials.Clone();
            set => m_materials = value == null ? new Material[0] : (Material[])value.Clone();
        }
    }

    public class MeshRenderer : Renderer { }

    public class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh { get; set; }
    }

    public sealed class TrailRenderer : Renderer
    {
        public float time { get; set; } = 5f;
        public float startWidth { get; set; } = 1f;
        public float endWidth { get; set; } = 1f;
        public Color startColor { get; set; } = Color.white;
        public Color endColor { get; set; } = Color.white;
    }

    public sealed class LineRenderer : Renderer
    {
        private Vector3[] m_positions = new Vector3[0];

        public float startWidth { get; set; } = 1f;
        public float endWidth { get; set; } = 1f;
        public Color startColor { get; set; } = Color.white;
        public Color endColor { get; set; } = Color.white;
        public int positionCount
        {
            get => m_positions.Length;
            set => Array.Resize(ref m_positions, Math.Max(0, value));
        }
        public void SetPosition(int index, Vector3 position) { if (index >= 0 && index < m_positions.Length) m_positions[index] = position; }
    }

    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public enum LightType { Spot, Directional, Point }
    public enum LightShadows { None, Hard, Soft }

    public sealed class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public Color color { get; set; } = Color.white;
        public float range { get; set; } = 10f;
        public float intensity { get; set; } = 1f;
        public LightShadows shadows { get; set; } = LightShadows.None;
    }

    public sealed class AudioSource : Behaviour
    {
        private static readonly List<AudioSource> s_sources = new List<AudioSource>();

        private float m_volume = 1f;
        [NonSerialized] private bool m_playing;
        [NonSerialized] private float m_time, m_prevVolume, m_shownVolume;

        public AudioSource() { s_sources.Add(this); }

        public AudioClip clip { get; set; }
        public float volume { get => m_volume; set => m_volume = Mathf.Clamp01(value); }
        public float pitch { get; set; } = 1f;
        public bool loop { get; set; }
        public bool playOnAwake { get; set; } = true;
        public float spatialBlend { get; set; }
        public int priority { get; set; } = 128;
        public float minDistance { get; set; } = 1f;
        public float maxDistance { get; set; } = 500f;
        public bool ignoreListenerPause { get; set; }
        public bool isPlaying => m_playing;
        /// <summary>Playback position in seconds.</summary>
        public float time { get => m_time; set => m_time = clip == null ? 0f : Mathf.Clamp(value, 0f, clip.length); }

        public void Play()
        {
            if (clip == null) return;
            m_playing = true;
            m_time = 0f;
            m_prevVolume = m_shownVolume = m_volume;
            Console.WriteLine(Invariant($"[Audio] play '{clip.name}' on {gameObject.name} volume {m_volume:F2} pitch {pitch:F2}"));
        }

        public void Stop()
        {
            if (!m_playing) return;
            m_playing = false;
            m_time = 0f;
            Console.WriteLine($"[Audio] stop '{clip?.name}' on {gameObject.name}");
        }

        internal static void EndFrame(float dt)
        {
            s_sources.RemoveAll(s => s == null);
            foreach (var s in s_sources.ToArray())
            {
                if (!s.m_playing || !s.isActiveAndEnabled) continue;
                if (s.clip == null) { s.Stop(); continue; }
                if (Math.Abs(s.m_volume - s.m_prevVolume) < 1e-5f && Math.Abs(s.m_volume - s.m_shownVolume) > 0.01f)
                {
                    s.m_shownVolume = s.m_volume;
                    Console.WriteLine(Invariant($"[Audio] volume '{s.clip.name}' on {s.gameObject.name} -> {s.m_volume:F2}"));
                }
                s.m_prevVolume = s.m_volume;
                float length = s.clip.length;
                s.m_time += dt * Math.Max(0f, s.pitch);
                if (s.m_time < length) continue;
                if (s.loop && length > 0f) s.m_time %= length;
                else s.Stop();
            }
        }
    }

    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }

        // The world shape as a segment a-b swept by a radius (a sphere when a == b).
        internal virtual void WorldShape(out Vector3 a, out Vector3 b, out float radius) { a = b = transform.position; radius = 0f; }

        internal static float MaxAbs(float x, float y) => Math.Max(Math.Abs(x), Math.Abs(y));
    }

    public sealed class SphereCollider : Collider
    {
        public float radius { get; set; } = 0.5f;
        public Vector3 center { get; set; }

        internal override void WorldShape(out Vector3 a, out Vector3 b, out float r)
        {
            Vector3 s = transform.lossyScale;
            a = b = transform.TransformPoint(center);
            r = radius * Math.Max(MaxAbs(s.x, s.y), Math.Abs(s.z));
        }
    }

    public sealed class CapsuleCollider : Collider
    {
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        public Vector3 center { get; set; }
        /// <summary>The axis: 0 = X, 1 = Y, 2 = Z.</summary>
        public int direction { get; set; } = 1;

        internal override void WorldShape(out Vector3 a, out Vector3 b, out float r)
        {
            Vector3 s = transform.lossyScale;
            Vector3 axis; float hs;
            if (direction == 0) { axis = transform.right; hs = Math.Abs(s.x); r = radius * MaxAbs(s.y, s.z); }
            else if (direction == 2) { axis = transform.forward; hs = Math.Abs(s.z); r = radius * MaxAbs(s.x, s.y); }
            else { axis = transform.up; hs = Math.Abs(s.y); r = radius * MaxAbs(s.x, s.z); }
            Vector3 c = transform.TransformPoint(center);
            float half = Math.Max(0f, height * hs * 0.5f - r);
            a = c - axis * half;
            b = c + axis * half;
        }
    }

    /// <summary>Sweeps treat a box as the sphere of half its largest extent.</summary>
    public sealed class BoxCollider : Collider
    {
        public Vector3 size { get; set; } = Vector3.one;
        public Vector3 center { get; set; }

        internal override void WorldShape(out Vector3 a, out Vector3 b, out float r)
        {
            Vector3 s = transform.lossyScale;
            a = b = transform.TransformPoint(center);
            r = 0.5f * Math.Max(MaxAbs(size.x * s.x, size.y * s.y), Math.Abs(size.z * s.z));
        }
    }

    public struct RaycastHit
    {
        public Collider collider { get; set; }
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public Transform transform => collider != null ? collider.transform : null;
    }

    public static class Physics
    {
        /// <summary>Stand-in extra: the ground height under a point (the ground is no collider); ZoneSystem sets it.</summary>
        public static Func<Vector3, float> groundHeight = p => 0f;

        public static RaycastHit[] SphereCastAll(Vector3 origin, float radius, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            var hits = new List<RaycastHit>();
            Vector3 dir = direction.normalized;
            if (dir.sqrMagnitude < 0.5f || maxDistance < 0f) return hits.ToArray();
            foreach (var go in EngineLoop.GameObjects)
            {
                if (!go.activeInHierarchy || (layerMask & (1 << go.layer)) == 0) continue;
                foreach (var col in go.GetComponents<Collider>())
                {
                    if (!col.enabled || (col.isTrigger && queryTriggerInteraction == QueryTriggerInteraction.Ignore)) continue;
                    col.WorldShape(out Vector3 a, out Vector3 b, out float r);
                    if (Sweep(origin, dir, maxDistance, radius + r, a, b, out float t))
                        hits.Add(Contact(col, origin, dir, t, a, b, r));
                }
            }
            return hits.ToArray();
        }

        private static RaycastHit Contact(Collider col, Vector3 origin, Vector3 dir, float t, Vector3 a, Vector3 b, float r)
        {
            if (t <= 0f) return new RaycastHit { collider = col, distance = 0f, point = origin, normal = -dir };
            Vector3 p = origin + dir * t, q = ClosestOnSegment(a, b, p);
            Vector3 n = (p - q).normalized;
            if (n.sqrMagnitude < 0.5f) n = -dir;
            return new RaycastHit { collider = col, distance = t, point = q + n * r, normal = n };
        }

        // First t in [0, maxDistance] where the ray's point comes within reach of segment a-b. The distance
        // to a segment is convex along a line, so: find its minimum, then bisect for the first crossing.
        private static bool Sweep(Vector3 o, Vector3 dir, float maxDistance, float reach, Vector3 a, Vector3 b, out float t)
        {
            t = 0f;
            float Gap(float s) => (o + dir * s - ClosestOnSegment(a, b, o + dir * s)).magnitude - reach;
            if (Gap(0f) <= 0f) return true;
            float end = Math.Min(maxDistance, (o - a).magnitude + (b - a).magnitude + reach + 1f);
            float lo = 0f, hi = end;
            for (int i = 0; i < 100 && hi - lo > 1e-6f; i++)
            {
                float m1 = lo + (hi - lo) / 3f, m2 = hi - (hi - lo) / 3f;
                if (Gap(m1) <= Gap(m2)) hi = m2; else lo = m1;
            }
            float best = (lo + hi) * 0.5f;
            if (Gap(best) > 1e-5f) return false;
            lo = 0f; hi = best;
            for (int i = 0; i < 60 && hi - lo > 1e-6f; i++)
            {
                float m = (lo + hi) * 0.5f;
                if (Gap(m) <= 0f) hi = m; else lo = m;
            }
            t = hi;
            return true;
        }

        private static Vector3 ClosestOnSegment(Vector3 a, Vector3 b, Vector3 p)
        {
            Vector3 ab = b - a;
            float len2 = ab.sqrMagnitude;
            if (len2 < 1e-12f) return a;
            return a + ab * Mathf.Clamp01(Vector3.Dot(p - a, ab) / len2);
        }
    }

    public struct LayerMask
    {
        private static readonly Dictionary<int, string> s_layers = new Dictionary<int, string>
        {
            { 0, "Default" }, { 1, "TransparentFX" }, { 2, "Ignore Raycast" }, { 4, "Water" }, { 5, "UI" }, { 8, "effect" },
            { 9, "character" }, { 10, "piece" }, { 11, "terrain" }, { 12, "item" }, { 13, "static_solid" }, { 14, "character_net" },
            { 15, "character_ghost" }, { 16, "hitbox" }, { 17, "character_noenv" }, { 18, "vehicle" },
        };

        public int value;
        public static implicit operator int(LayerMask mask) => mask.value;
        public static implicit operator LayerMask(int value) => new LayerMask { value = value };

        public static int NameToLayer(string layerName)
        {
            foreach (var p in s_layers) if (p.Value == layerName) return p.Key;
            return -1;
        }
        public static int GetMask(params string[] layerNames)
        {
            int mask = 0;
            foreach (var n in layerNames ?? new string[0]) { int l = NameToLayer(n); if (l >= 0) mask |= 1 << l; }
            return mask;
        }
    }

    public sealed class Rigidbody : Component
    {
        private static readonly List<Rigidbody> s_bodies = new List<Rigidbody>();

        [NonSerialized] private Vector3 m_velocity;

        public Rigidbody() { s_bodies.Add(this); }

        public Vector3 linearVelocity { get => m_velocity; set => m_velocity = value; }
        public bool useGravity { get; set; } = true;
        public bool isKinematic { get; set; }

        internal static void StepAll(float dt)
        {
            s_bodies.RemoveAll(b => b == null);
            foreach (var body in s_bodies.ToArray())
                if (!body.isKinematic && body.gameObject.activeInHierarchy) body.Step(dt);
        }

        private void Step(float dt)
        {
            Vector3 pos = transform.position, v = m_velocity;
            float ground = Physics.groundHeight(pos);
            if (v.sqrMagnitude == 0f && Math.Abs(pos.y - ground) < 1e-4f) return;
            if (useGravity && pos.y > ground + 1e-4f) v.y -= 9.81f * dt;
            pos += v * dt;
            ground = Physics.groundHeight(pos);
            if (pos.y <= ground + 1e-4f)
            {
                pos.y = ground;
                if (v.y < 0f) v.y = 0f;
                float k = Math.Max(0f, 1f - 6f * dt);
                v.x *= k; v.z *= k;
                if (v.x * v.x + v.z * v.z < 0.05f * 0.05f) { v.x = 0f; v.z = 0f; }
            }
            m_velocity = v;
            transform.position = pos;
        }
    }

    public enum HumanBodyBones
    {
        Hips, LeftUpperLeg, RightUpperLeg, LeftLowerLeg, RightLowerLeg, LeftFoot, RightFoot, Spine, Chest, Neck, Head,
        LeftShoulder, RightShoulder, LeftUpperArm, RightUpperArm, LeftLowerArm, RightLowerArm, LeftHand, RightHand,
        LeftToes, RightToes, LeftEye, RightEye, Jaw, UpperChest = 54, LastBone = 55
    }

    /// <summary>No humanoid avatar here: isHuman is false and callers find bones by name.</summary>
    public sealed class Animator : Behaviour
    {
        public bool isHuman => false;
        public Transform GetBoneTransform(HumanBodyBones humanBoneId) => null;
        /// <summary>Stand-in extra: prints the trigger.</summary>
        public void SetTrigger(string name) => Console.WriteLine($"[Anim] {gameObject.name}: trigger {name}");
    }

    public sealed class ParticleSystem : Component { }

    public sealed class Canvas : Behaviour { }

    public sealed class CanvasGroup : Behaviour
    {
        public float alpha { get; set; } = 1f;
    }
}
