// Stand-in for UnityEngine (the Unity engine's scripting API), which no registry serves.
// A plain engine: objects, a transform hierarchy, vector math, box physics, audio that prints,
// asset bundles read from a text form, and one stand-in-only entry, Engine.Frame, that runs a frame.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        public string name;
        internal bool destroyed;

        public static bool operator ==(Object a, Object b)
        {
            bool aNull = a is null || a.destroyed, bNull = b is null || b.destroyed;
            if (aNull || bNull) return aNull && bNull;
            return ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other) => ReferenceEquals(this, other);
        public override int GetHashCode() => base.GetHashCode();

        /// <summary>
        /// Destruction takes effect at once here, so the object compares equal to null right after
        /// the call, unlike Unity, where Object.Destroy is put off until after the current Update
        /// loop.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if (obj == null) return;
            if (obj is GameObject go)
            {
                foreach (Transform child in go.transform.children.ToList()) Destroy(child.gameObject);
                foreach (Component c in go.components.ToList()) Destroy(c);
                go.transform.SetParent(null, true);
                go.destroyed = true;
                Engine.objects.Remove(go);
                return;
            }
            if (obj is MonoBehaviour mb) Engine.Call(mb, "OnDestroy");
            obj.destroyed = true;
            if (obj is Component comp && !(comp is Transform)) comp.gameObject.components.Remove(comp);
            Engine.objects.Remove(obj);
        }

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            GameObject source = original as GameObject ?? ((Component)(Object)original).gameObject;
            var map = new Dictionary<Object, Object>();
            var pending = new List<(Component from, Component to)>();
            GameObject copy = CloneTree(source, null, map, pending);
            foreach (var (from, to) in pending) CopyFields(from, to, map);
            copy.name = source.name + "(Clone)";
            copy.transform.position = position;
            copy.transform.rotation = rotation;
            // Awake runs here for every cloned MonoBehaviour, even on objects that are inactive,
            // and OnEnable never runs, unlike Unity, which skips Awake on objects inactive in the
            // hierarchy and also calls OnEnable.
            foreach (MonoBehaviour mb in copy.GetComponentsInChildren<MonoBehaviour>(true)) Engine.Call(mb, "Awake");
            return (T)map[original];
        }

        static GameObject CloneTree(GameObject src, Transform parent, Dictionary<Object, Object> map, List<(Component, Component)> pending)
        {
            var go = new GameObject(src.name) { activeSelf = src.activeSelf, layer = src.layer, tag = src.tag };
            map[src] = go;
            map[src.transform] = go.transform;
            go.transform.SetParent(parent, false);
            go.transform.localPosition = src.transform.localPosition;
            go.transform.localRotation = src.transform.localRotation;
            go.transform.localScale = src.transform.localScale;
            foreach (Component c in src.components)
            {
                if (c is Transform) continue;
                Component clone = c is MonoBehaviour ? (Component)Activator.CreateInstance(c.GetType(), true) : c.Copy();
                clone.gameObject = go;
                clone.name = go.name;
                go.components.Add(clone);
                Engine.objects.Add(clone);
                map[c] = clone;
                pending.Add((c, clone));
            }
            foreach (Transform child in src.transform.children) CloneTree(child.gameObject, go.transform, map, pending);
            return go;
        }

        // MonoBehaviours get their public fields (what the engine serializes); engine components all
        // fields. References into the copied tree point into the copy.
        static void CopyFields(Component from, Component to, Dictionary<Object, Object> map)
        {
            bool script = from is MonoBehaviour;
            for (Type t = from.GetType(); t != typeof(Component) && t != null; t = t.BaseType)
            {
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    // Only public fields are copied and attributes are not looked at, so a private
                    // field marked SerializeField keeps its constructor value and a public field
                    // marked NonSerialized is copied, the reverse of Unity.
                    if (script && !f.IsPublic) continue;
                    object v = f.GetValue(from);
                    if (v is Object o) v = map.TryGetValue(o, out Object m) ? m : o;
                    else if (v is Array a)
                    {
                        var copy = (Array)a.Clone();
                        for (int i = 0; i < copy.Length; i++)
                            if (copy.GetValue(i) is Object e && map.TryGetValue(e, out Object me)) copy.SetValue(me, i);
                        v = copy;
                    }
                    // A script's other class fields stay as its constructor made them, not shared with the original.
                    else if (script && v != null && !(v is string) && !f.FieldType.IsValueType) continue;
                    f.SetValue(to, v);
                }
            }
        }

        public static T[] FindObjectsOfType<T>() where T : Object =>
            Engine.objects.OfType<T>().Where(o => o is Component c ? !c.gameObject.isAsset && c.gameObject.activeInHierarchy
                : o is GameObject g && !g.isAsset && g.activeInHierarchy).ToArray();

        public static T FindObjectOfType<T>() where T : Object => FindObjectsOfType<T>().FirstOrDefault();

        public override string ToString() => name;
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal bool isAsset;
        public bool activeSelf = true;
        public int layer;
        public string tag = "Untagged";
        public Transform transform { get; }

        public GameObject(string name = "GameObject")
        {
            this.name = name;
            transform = new Transform { gameObject = this, name = name };
            components.Add(transform);
            Engine.objects.Add(this);
            Engine.objects.Add(transform);
        }

        public GameObject gameObject => this;
        public bool activeInHierarchy => activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        /// <summary>
        /// Only the flag changes here and no OnEnable or OnDisable reaches the object's scripts,
        /// unlike Unity, where SetActive sends them.
        /// </summary>
        public void SetActive(bool value) => activeSelf = value;

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            Component c = AddRaw(type);
            // Awake is called here even when the object is inactive, and OnEnable is never called,
            // unlike Unity, which waits until the object is active for Awake and then also calls
            // OnEnable.
            if (c is MonoBehaviour mb && !isAsset) Engine.Call(mb, "Awake");
            return c;
        }

        internal Component AddRaw(Type type)
        {
            var c = (Component)Activator.CreateInstance(type, true);
            c.gameObject = this;
            c.name = name;
            components.Add(c);
            Engine.objects.Add(c);
            return c;
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
        public T GetComponentInChildren<T>() => GetComponentsInChildren<T>(false).FirstOrDefault();

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var found = new List<T>();
            Collect(this, includeInactive, found);
            return found.ToArray();
        }

        static void Collect<T>(GameObject go, bool includeInactive, List<T> found)
        {
            if (!includeInactive && !go.activeSelf) return;
            found.AddRange(go.components.OfType<T>());
            foreach (Transform child in go.transform.children) Collect(child.gameObject, includeInactive, found);
        }

        /// <summary>
        /// A tag that was never defined gives an empty array here, unlike Unity, which throws a
        /// UnityException for it.
        /// </summary>
        public static GameObject[] FindGameObjectsWithTag(string tag) =>
            FindObjectsOfType<GameObject>().Where(g => g.tag == tag).ToArray();
    }

    public class Component : Object
    {
        public GameObject gameObject;
        public Transform transform => gameObject.transform;
        public string tag => gameObject.tag;
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T GetComponentInChildren<T>() => gameObject.GetComponentInChildren<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);
        internal Component Copy() => (Component)MemberwiseClone();
    }

    public class Behaviour : Component
    {
        public bool enabled = true;
        public bool isActiveAndEnabled => enabled && gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool started;
    }

    public class ScriptableObject : Object { }

    public class Transform : Component
    {
        internal readonly List<Transform> children = new List<Transform>();
        Transform parentTransform;
        public Vector3 localPosition;
        public Quaternion localRotation = Quaternion.identity;
        public Vector3 localScale = Vector3.one;

        public Transform parent { get => parentTransform; set => SetParent(value, true); }

        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            Vector3 pos = position;
            Quaternion rot = rotation;
            parentTransform?.children.Remove(this);
            parentTransform = newParent;
            newParent?.children.Add(this);
            if (worldPositionStays) { position = pos; rotation = rot; }
        }

        public Vector3 lossyScale => parentTransform == null ? localScale : Vector3.Scale(parentTransform.lossyScale, localScale);

        public Vector3 position
        {
            get => parentTransform == null ? localPosition : parentTransform.TransformPoint(localPosition);
            set => localPosition = parentTransform == null ? value : parentTransform.InverseTransformPoint(value);
        }

        public Quaternion rotation
        {
            get => parentTransform == null ? localRotation : parentTransform.rotation * localRotation;
            set => localRotation = parentTransform == null ? value : Quaternion.Inverse(parentTransform.rotation) * value;
        }

        public Vector3 TransformPoint(Vector3 point)
        {
            Vector3 local = localPosition + localRotation * Vector3.Scale(localScale, point);
            return parentTransform == null ? local : parentTransform.TransformPoint(local);
        }

        public Vector3 InverseTransformPoint(Vector3 point)
        {
            Vector3 inParent = parentTransform == null ? point : parentTransform.InverseTransformPoint(point);
            Vector3 p = Quaternion.Inverse(localRotation) * (inParent - localPosition);
            return new Vector3(p.x / localScale.x, p.y / localScale.y, p.z / localScale.z);
        }

        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 right => rotation * Vector3.right;
        public Vector3 up => rotation * Vector3.up;
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }

        public static Vector3 zero => new Vector3(0, 0, 0);
        public static Vector3 one => new Vector3(1, 1, 1);
        public static Vector3 up => new Vector3(0, 1, 0);
        public static Vector3 down => new Vector3(0, -1, 0);
        public static Vector3 forward => new Vector3(0, 0, 1);
        public static Vector3 right => new Vector3(1, 0, 0);

        public float sqrMagnitude => x * x + y * y + z * z;
        public float magnitude => (float)Math.Sqrt(sqrMagnitude);
        public Vector3 normalized { get { float m = magnitude; return m > 1e-5f ? this / m : zero; } }
        public void Normalize() => this = normalized;

        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator -(Vector3 a) => new Vector3(-a.x, -a.y, -a.z);
        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);
        public static Vector3 operator *(float d, Vector3 a) => a * d;
        public static Vector3 operator /(Vector3 a, float d) => new Vector3(a.x / d, a.y / d, a.z / d);
        public static bool operator ==(Vector3 a, Vector3 b) => (a - b).sqrMagnitude < 9.99999944E-11f;
        public static bool operator !=(Vector3 a, Vector3 b) => !(a == b);
        public override bool Equals(object other) => other is Vector3 v && this == v;
        public override int GetHashCode() => x.GetHashCode() ^ y.GetHashCode() << 2 ^ z.GetHashCode() >> 2;

        public static float Dot(Vector3 a, Vector3 b) => a.x * b.x + a.y * b.y + a.z * b.z;
        public static Vector3 Cross(Vector3 a, Vector3 b) => new Vector3(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);
        public static Vector3 Scale(Vector3 a, Vector3 b) => new Vector3(a.x * b.x, a.y * b.y, a.z * b.z);
        public static float Distance(Vector3 a, Vector3 b) => (a - b).magnitude;
        public static Vector3 Lerp(Vector3 a, Vector3 b, float t) => a + (b - a) * Mathf.Clamp01(t);

        public static Vector3 MoveTowards(Vector3 current, Vector3 target, float maxDistanceDelta)
        {
            Vector3 to = target - current;
            float d = to.magnitude;
            return d <= maxDistanceDelta || d == 0f ? target : current + to / d * maxDistanceDelta;
        }

        public static float Angle(Vector3 from, Vector3 to)
        {
            float denominator = (float)Math.Sqrt(from.sqrMagnitude * to.sqrMagnitude);
            if (denominator < 1e-15f) return 0f;
            return (float)Math.Acos(Mathf.Clamp(Dot(from, to) / denominator, -1f, 1f)) * Mathf.Rad2Deg;
        }

        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "{0:F2},{1:F2},{2:F2}", x, y, z);
    }

    public struct Quaternion
    {
        public float x, y, z, w;
        public Quaternion(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }
        public static Quaternion identity => new Quaternion(0, 0, 0, 1);

        public static Quaternion operator *(Quaternion a, Quaternion b) => new Quaternion(
            a.w * b.x + a.x * b.w + a.y * b.z - a.z * b.y,
            a.w * b.y + a.y * b.w + a.z * b.x - a.x * b.z,
            a.w * b.z + a.z * b.w + a.x * b.y - a.y * b.x,
            a.w * b.w - a.x * b.x - a.y * b.y - a.z * b.z);

        public static Vector3 operator *(Quaternion q, Vector3 v)
        {
            var u = new Vector3(q.x, q.y, q.z);
            Vector3 t = 2f * Vector3.Cross(u, v);
            return v + q.w * t + Vector3.Cross(u, t);
        }

        public static float Dot(Quaternion a, Quaternion b) => a.x * b.x + a.y * b.y + a.z * b.z + a.w * b.w;
        public static bool operator ==(Quaternion a, Quaternion b) => Dot(a, b) > 0.999999f;
        public static bool operator !=(Quaternion a, Quaternion b) => !(a == b);
        public override bool Equals(object other) => other is Quaternion q && this == q;
        public override int GetHashCode() => x.GetHashCode() ^ y.GetHashCode() << 2 ^ z.GetHashCode() >> 2 ^ w.GetHashCode() >> 1;

        public static Quaternion Inverse(Quaternion q)
        {
            float n = Dot(q, q);
            return n < 1e-12f ? identity : new Quaternion(-q.x / n, -q.y / n, -q.z / n, q.w / n);
        }

        public static Quaternion AngleAxis(float angle, Vector3 axis)
        {
            Vector3 a = axis.normalized;
            if (a.sqrMagnitude < 1e-12f) return identity;
            float half = angle * Mathf.Deg2Rad * 0.5f, s = (float)Math.Sin(half);
            return new Quaternion(a.x * s, a.y * s, a.z * s, (float)Math.Cos(half));
        }

        public static Quaternion LookRotation(Vector3 forward) => LookRotation(forward, Vector3.up);

        public static Quaternion LookRotation(Vector3 forward, Vector3 upwards)
        {
            Vector3 f = forward.normalized;
            if (f.sqrMagnitude < 1e-12f) return identity;
            Vector3 r = Vector3.Cross(upwards, f).normalized;
            if (r.sqrMagnitude < 1e-12f) r = Vector3.Cross(Vector3.forward, f).normalized;
            Vector3 u = Vector3.Cross(f, r);
            float m00 = r.x, m01 = u.x, m02 = f.x, m10 = r.y, m11 = u.y, m12 = f.y, m20 = r.z, m21 = u.z, m22 = f.z;
            float trace = m00 + m11 + m22;
            Quaternion q;
            if (trace > 0f)
            {
                float s = (float)Math.Sqrt(trace + 1f) * 2f;
                q = new Quaternion((m21 - m12) / s, (m02 - m20) / s, (m10 - m01) / s, 0.25f * s);
            }
            else if (m00 > m11 && m00 > m22)
            {
                float s = (float)Math.Sqrt(1f + m00 - m11 - m22) * 2f;
                q = new Quaternion(0.25f * s, (m01 + m10) / s, (m02 + m20) / s, (m21 - m12) / s);
            }
            else if (m11 > m22)
            {
                float s = (float)Math.Sqrt(1f + m11 - m00 - m22) * 2f;
                q = new Quaternion((m01 + m10) / s, 0.25f * s, (m12 + m21) / s, (m02 - m20) / s);
            }
            else
            {
                float s = (float)Math.Sqrt(1f + m22 - m00 - m11) * 2f;
                q = new Quaternion((m02 + m20) / s, (m12 + m21) / s, 0.25f * s, (m10 - m01) / s);
            }
            return q;
        }

        public static float Angle(Quaternion a, Quaternion b) =>
            (float)Math.Acos(Math.Min(Math.Abs(Dot(a, b)), 1f)) * 2f * Mathf.Rad2Deg;

        public static Quaternion RotateTowards(Quaternion from, Quaternion to, float maxDegreesDelta)
        {
            float angle = Angle(from, to);
            if (angle < 1e-3f) return to;
            float t = Math.Min(1f, maxDegreesDelta / angle);
            float dot = Dot(from, to);
            if (dot < 0f) { to = new Quaternion(-to.x, -to.y, -to.z, -to.w); dot = -dot; }
            float theta = (float)Math.Acos(Math.Min(dot, 1f)), sin = (float)Math.Sin(theta);
            if (sin < 1e-5f) return to;
            float wa = (float)Math.Sin((1f - t) * theta) / sin, wb = (float)Math.Sin(t * theta) / sin;
            return new Quaternion(from.x * wa + to.x * wb, from.y * wa + to.y * wb, from.z * wa + to.z * wb, from.w * wa + to.w * wb);
        }
    }

    public static class Mathf
    {
        public const float Deg2Rad = (float)(Math.PI / 180.0);
        public const float Rad2Deg = (float)(180.0 / Math.PI);
        public static float Clamp(float v, float min, float max) => v < min ? min : v > max ? max : v;
        public static float Clamp01(float v) => Clamp(v, 0f, 1f);
        public static float Max(float a, float b) => a > b ? a : b;
        public static float Min(float a, float b) => a < b ? a : b;
        public static float Abs(float v) => Math.Abs(v);
        public static float Acos(float v) => (float)Math.Acos(v);
        public static float Cos(float v) => (float)Math.Cos(v);
        public static float Sin(float v) => (float)Math.Sin(v);
        public static int CeilToInt(float v) => (int)Math.Ceiling(v);
        public static float MoveTowards(float current, float target, float maxDelta) =>
            Math.Abs(target - current) <= maxDelta ? target : current + Math.Sign(target - current) * maxDelta;
        public static float SmoothStep(float from, float to, float t)
        {
            t = Clamp01(t);
            t = -2f * t * t * t + 3f * t * t;
            return to * t + from * (1f - t);
        }
        public static float InverseLerp(float a, float b, float value) => a != b ? Clamp01((value - a) / (b - a)) : 0f;
    }

    public static class Random
    {
        /// <summary>
        /// The generator starts from seed 0 here, so runs repeat unless InitState is called, unlike
        /// Unity, which seeds it differently at each startup; for the same seed the sequence also
        /// differs from Unity's.
        /// </summary>
        static System.Random random = new System.Random(0);
        public static void InitState(int seed) => random = new System.Random(seed);
        /// <summary>
        /// The value here lies in [0, 1) and never reaches 1, unlike Unity, where Random.value and
        /// the float Range include their upper end.
        /// </summary>
        public static float value => (float)random.NextDouble();
        public static float Range(float min, float max) => min + (max - min) * value;
        public static int Range(int min, int max) => max > min ? random.Next(min, max) : min;
    }

    public static class Time
    {
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; }
    }

    public static class Debug
    {
        /// <summary>
        /// Messages go to standard output with the game time in front, unlike Unity, which writes
        /// them to its Console and player log.
        /// </summary>
        public static void Log(object message) =>
            Console.Out.WriteLine(string.Format(CultureInfo.InvariantCulture, "[{0,6:F2}] {1}", Time.time, message));
    }

    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public struct RaycastHit
    {
        public Vector3 point;
        public Vector3 normal;
        public float distance;
        public Collider collider;
    }

    public struct Bounds
    {
        public Vector3 center;
        public Vector3 size;
        public Bounds(Vector3 center, Vector3 size) { this.center = center; this.size = size; }
        public Vector3 extents => size * 0.5f;
        public Vector3 min => center - extents;
        public Vector3 max => center + extents;
    }

    public class Collider : Component
    {
        public bool enabled = true;
        public bool isTrigger;
        public virtual Bounds bounds => new Bounds(transform.position, Vector3.zero);
    }

    /// <summary>Axis-aligned: the transform's rotation is not applied.</summary>
    public class BoxCollider : Collider
    {
        public Vector3 center;
        public Vector3 size = Vector3.one;
        public override Bounds bounds => new Bounds(transform.TransformPoint(center), Vector3.Scale(size, transform.lossyScale));
    }

    public static class Physics
    {
        /// <summary>
        /// Only enabled BoxColliders are tested here, and triggers are always skipped whatever
        /// queryTriggerInteraction says, unlike Unity, which tests every collider shape and hits
        /// triggers when Collide is passed.
        /// </summary>
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance,
            int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            hitInfo = default;
            Vector3 dir = direction.normalized;
            if (dir == Vector3.zero) return false;
            float best = maxDistance;
            bool found = false;
            foreach (BoxCollider box in Engine.objects.OfType<BoxCollider>())
            {
                if (!box.enabled || box.isTrigger || box.gameObject.isAsset || !box.gameObject.activeInHierarchy) continue;
                if ((layerMask & (1 << box.gameObject.layer)) == 0) continue;
                Bounds b = box.bounds;
                if (!Slab(origin, dir, b.min, b.max, out float enter, out int axis) || enter > best) continue;
                best = enter;
                found = true;
                var normal = Vector3.zero;
                if (axis == 0) normal.x = dir.x > 0 ? -1 : 1; else if (axis == 1) normal.y = dir.y > 0 ? -1 : 1; else normal.z = dir.z > 0 ? -1 : 1;
                hitInfo = new RaycastHit { point = origin + dir * enter, normal = normal, distance = enter, collider = box };
            }
            return found;
        }

        // A ray that starts inside a box does not hit it, as in the engine.
        static bool Slab(Vector3 o, Vector3 d, Vector3 min, Vector3 max, out float enter, out int axis)
        {
            enter = float.NegativeInfinity;
            axis = 0;
            float exit = float.PositiveInfinity;
            for (int i = 0; i < 3; i++)
            {
                float oi = Axis(o, i), di = Axis(d, i), lo = Axis(min, i), hi = Axis(max, i);
                if (Math.Abs(di) < 1e-8f)
                {
                    if (oi < lo || oi > hi) return false;
                    continue;
                }
                float t1 = (lo - oi) / di, t2 = (hi - oi) / di;
                if (t1 > t2) (t1, t2) = (t2, t1);
                if (t1 > enter) { enter = t1; axis = i; }
                exit = Math.Min(exit, t2);
            }
            return enter >= 0f && enter <= exit;
        }

        static float Axis(Vector3 v, int i) => i == 0 ? v.x : i == 1 ? v.y : v.z;

        public static bool Linecast(Vector3 start, Vector3 end, int layerMask, QueryTriggerInteraction queryTriggerInteraction) =>
            Raycast(start, end - start, out _, (end - start).magnitude, layerMask, queryTriggerInteraction);
    }

    public class Light : Behaviour
    {
        public float intensity = 1f;
    }

    public class Camera : Behaviour { }

    public enum AnimatorControllerParameterType { Float = 1, Int = 3, Bool = 4, Trigger = 9 }

    public class AnimatorControllerParameter
    {
        public string name;
    }

    /// <summary>Remembers the parameters it is given. declaredParameters and declaredStates stand in for the controller.</summary>
    public class Animator : Behaviour
    {
        public string[] declaredParameters = new string[0];
        public string[] declaredStates = new string[0];
        public readonly Dictionary<string, object> values = new Dictionary<string, object>();
        public string currentState;

        public AnimatorControllerParameter[] parameters =>
            declaredParameters.Select(p => new AnimatorControllerParameter { name = p }).ToArray();

        /// <summary>
        /// A name missing from declaredParameters is still stored here, unlike Unity, which logs a
        /// warning and sets nothing.
        /// </summary>
        public void SetFloat(string name, float value) => values[name] = value;
        public void SetBool(string name, bool value) => values[name] = value;
        public void SetTrigger(string name) => values[name] = true;
        public bool HasState(int layerIndex, int stateID) => declaredStates.Any(s => StringToHash(s) == stateID);
        /// <summary>
        /// The state switches at once here and the duration, layer and offset are ignored, unlike
        /// Unity, which blends into the named state over the given time.
        /// </summary>
        public void CrossFadeInFixedTime(string stateName, float fixedTransitionDuration, int layer, float fixedTimeOffset) => currentState = stateName;

        public static int StringToHash(string name)
        {
            unchecked
            {
                int hash = (int)2166136261;
                foreach (char c in name) hash = (hash ^ c) * 16777619;
                return hash;
            }
        }
    }

    public class AudioClip : Object
    {
        public float length;
        public AudioClip(string name, float length) { this.name = name; this.length = length; }
    }

    public enum AudioRolloffMode { Logarithmic, Linear, Custom }

    /// <summary>Prints what it plays. isPlaying holds until the clip's length has passed.</summary>
    public class AudioSource : Behaviour
    {
        public AudioClip clip;
        public float volume = 1f;
        public float pitch = 1f;
        public bool loop;
        /// <summary>
        /// Nothing here plays the clip on Awake, so this flag has no effect, unlike Unity, which
        /// starts the clip when a source with it set awakes.
        /// </summary>
        public bool playOnAwake = true;
        public float spatialBlend;
        public AudioRolloffMode rolloffMode;
        public float minDistance = 1f;
        public float maxDistance = 500f;
        public float dopplerLevel = 1f;
        public Audio.AudioMixerGroup outputAudioMixerGroup;
        float playingUntil = -1f;

        public bool isPlaying => clip != null && Time.time < playingUntil;

        public void Play()
        {
            if (clip == null) return;
            // Pitch is ignored here, so isPlaying ends after clip.length at any pitch, unlike
            // Unity, where a higher pitch makes the clip finish sooner.
            playingUntil = loop ? float.PositiveInfinity : Time.time + clip.length;
            Debug.Log(string.Format(CultureInfo.InvariantCulture, "{0}: play {1} vol {2:F2}", name, clip.name, volume));
        }

        public void PlayOneShot(AudioClip shot, float volumeScale = 1f)
        {
            if (shot == null) return;
            Debug.Log(string.Format(CultureInfo.InvariantCulture, "{0}: play {1} vol {2:F2}", name, shot.name, volumeScale));
        }

        public void Stop()
        {
            if (isPlaying) Debug.Log($"{name}: stop {clip.name}");
            playingUntil = -1f;
        }
    }

    /// <summary>Reads the plain text form of a bundle: one line an asset or object (see src/modassets).</summary>
    public class AssetBundle : Object
    {
        readonly List<Object> assets = new List<Object>();

        public static AssetBundle LoadFromFile(string path)
        {
            if (!File.Exists(path)) return null;
            var bundle = new AssetBundle { name = Path.GetFileName(path) };
            var objects = new Dictionary<string, GameObject>();
            foreach (string raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                string[] parts = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                switch (parts[0])
                {
                    case "clip":
                        bundle.assets.Add(new AudioClip(parts[1], float.Parse(parts[2], CultureInfo.InvariantCulture)));
                        break;
                    case "object":
                        var go = new GameObject(parts[1].Substring(parts[1].LastIndexOf('/') + 1)) { isAsset = true };
                        int slash = parts[1].LastIndexOf('/');
                        if (slash >= 0) go.transform.SetParent(objects[parts[1].Substring(0, slash)].transform, false);
                        else bundle.assets.Add(go);
                        if (parts.Length > 2) go.transform.localPosition = ParseVector(parts[2]);
                        objects[parts[1]] = go;
                        break;
                    case "component":
                        Set(objects[parts[1]].AddRaw(FindType(parts[2])), parts.Skip(3), bundle, objects);
                        break;
                    case "asset":
                        var asset = (Object)Activator.CreateInstance(FindType(parts[2]), true);
                        asset.name = parts[1];
                        bundle.assets.Add(asset);
                        Set(asset, parts.Skip(3), bundle, objects);
                        break;
                    default:
                        throw new InvalidDataException("unknown bundle line: " + line);
                }
            }
            return bundle;
        }

        static Type FindType(string typeName) =>
            AppDomain.CurrentDomain.GetAssemblies().Select(a => a.GetType(typeName)).FirstOrDefault(t => t != null)
            ?? throw new InvalidDataException("no type " + typeName);

        static Vector3 ParseVector(string text)
        {
            float[] v = text.Split(',').Select(s => float.Parse(s, CultureInfo.InvariantCulture)).ToArray();
            return new Vector3(v[0], v[1], v[2]);
        }

        static void Set(Object target, IEnumerable<string> assignments, AssetBundle bundle, Dictionary<string, GameObject> objects)
        {
            foreach (string assignment in assignments)
            {
                int eq = assignment.IndexOf('=');
                string field = assignment.Substring(0, eq), text = assignment.Substring(eq + 1);
                FieldInfo f = target.GetType().GetField(field, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                    ?? throw new InvalidDataException($"no field {field} on {target.GetType()}");
                f.SetValue(target, Value(f.FieldType, text, bundle, objects));
            }
        }

        static object Value(Type type, string text, AssetBundle bundle, Dictionary<string, GameObject> objects)
        {
            if (type == typeof(string)) return text;
            if (type == typeof(bool)) return bool.Parse(text);
            if (type == typeof(Vector3)) return ParseVector(text);
            if (type.IsArray)
            {
                string[] items = text.Split(',');
                Array array = Array.CreateInstance(type.GetElementType(), items.Length);
                for (int i = 0; i < items.Length; i++) array.SetValue(Value(type.GetElementType(), items[i], bundle, objects), i);
                return array;
            }
            if (type == typeof(AudioClip)) return bundle.assets.OfType<AudioClip>().First(c => c.name == text);
            if (type == typeof(GameObject)) return objects[text];
            if (typeof(Component).IsAssignableFrom(type))
                return objects[text].components.FirstOrDefault(type.IsInstanceOfType) ?? throw new InvalidDataException($"no {type.Name} on {text}");
            return Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
        }

        public T LoadAsset<T>(string name) where T : Object => assets.OfType<T>().FirstOrDefault(a => a.name == name);
        public T[] LoadAllAssets<T>() where T : Object => assets.OfType<T>().ToArray();
    }

    /// <summary>Stand-in only: the live objects, and the entry that runs one frame as the engine's player loop does.</summary>
    public static class Engine
    {
        internal static readonly List<Object> objects = new List<Object>();

        public static void Reset()
        {
            objects.Clear();
            Time.time = 0f;
            Time.deltaTime = 0f;
            Random.InitState(0);
        }

        /// <summary>
        /// A frame here runs only Start, Update and LateUpdate, with agents stepped between the
        /// last two, and never calls FixedUpdate or OnEnable, unlike Unity's player loop.
        /// </summary>
        public static void Frame(float deltaTime)
        {
            Time.deltaTime = deltaTime;
            Time.time += deltaTime;
            List<MonoBehaviour> Running() => objects.OfType<MonoBehaviour>().Where(b => !b.gameObject.isAsset && b.isActiveAndEnabled && !b.destroyed).ToList();
            foreach (MonoBehaviour b in Running().Where(b => !b.started))
            {
                b.started = true;
                Call(b, "Start");
            }
            foreach (MonoBehaviour b in Running().Where(b => b.started)) Call(b, "Update");
            foreach (AI.NavMeshAgent agent in objects.OfType<AI.NavMeshAgent>().Where(a => !a.gameObject.isAsset && a.isActiveAndEnabled).ToList())
                agent.Step(deltaTime);
            foreach (MonoBehaviour b in Running().Where(b => b.started)) Call(b, "LateUpdate");
        }

        // Finds the message by name, of any access, as the engine does; an exception is printed and the frame goes on.
        internal static void Call(MonoBehaviour target, string message)
        {
            MethodInfo method = null;
            for (Type t = target.GetType(); method == null && t != null; t = t.BaseType)
                method = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
            if (method == null) return;
            try { method.Invoke(target, null); }
            catch (TargetInvocationException e) { Debug.Log($"Exception in {target.GetType().Name}.{message}: {e.InnerException}"); }
        }
    }
}

namespace UnityEngine.Audio
{
    public class AudioMixerGroup : Object { }
}
