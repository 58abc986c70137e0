// A plain stand-in for the Unity engine, which cannot be had here; it is not Unity. It holds the
// members that the game's scripts call and, beside them, the least that a host program needs to
// build scenes and run them: GameObject.Prefab, Input.Axes and Input.Held, SceneManager.Scenes,
// AudioSource.Played, Engine.Reset and Engine.Frame, the one call a frame. Nothing is drawn or heard.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        internal bool _destroyed;

        public virtual string name { get; set; }

        /// <summary>Destroys a GameObject with its children, or one component, at the end of the frame.</summary>
        public static void Destroy(Object obj)
        {
            Engine._destroys.Add(obj);
        }

        public static GameObject Instantiate(GameObject original, Vector3 position, Quaternion rotation)
        {
            var clone = original.Clone(null);
            clone.name = original.name + "(Clone)";
            clone.transform.position = position;
            clone.transform.rotation = rotation;
            return clone;
        }

        public static T FindObjectOfType<T>() where T : Object
        {
            return Engine.Components().OfType<T>().FirstOrDefault();
        }

        public static T[] FindObjectsOfType<T>() where T : Object
        {
            return Engine.Components().OfType<T>().ToArray();
        }

        public static void DontDestroyOnLoad(Object obj)
        {
            ((obj as Component)?.gameObject ?? (GameObject)obj)._kept = true;
        }

        // A destroyed object compares equal to null.
        public static bool operator ==(Object a, Object b)
        {
            return a is null || a._destroyed ? b is null || b._destroyed : ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b)
        {
            return !(a == b);
        }

        /// <summary>True when the object exists and is not destroyed.</summary>
        public static implicit operator bool(Object exists)
        {
            return exists != null;
        }

        public override bool Equals(object other)
        {
            return ReferenceEquals(this, other);
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }

        public override string ToString()
        {
            return $"{name} ({GetType().FullName})";
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> _components = new List<Component>();
        internal bool _kept;
        private bool _active = true;

        public GameObject(string name) : this(name, true)
        {
        }

        private GameObject(string name, bool inScene)
        {
            this.name = name;
            transform = Attach(new Transform());
            if (inScene)
            {
                Engine._objects.Add(this);
            }
        }

        /// <summary>Stand-in only: a prefab takes part in no scene; Instantiate copies it into one.</summary>
        public static GameObject Prefab(string name)
        {
            return new GameObject(name, false);
        }

        public Transform transform { get; }
        public int layer { get; set; }
        public bool activeSelf => _active;
        public bool activeInHierarchy => _active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        /// <summary>
        /// No OnEnable or OnDisable is sent when the flag changes in this stub, unlike Unity.
        /// </summary>
        public void SetActive(bool value)
        {
            _active = value;
        }

        public void SetActiveRecursively(bool value)
        {
            _active = value;
            foreach (var child in transform._children)
            {
                child.gameObject.SetActiveRecursively(value);
            }
        }

        public T GetComponent<T>() where T : Component
        {
            return _components.OfType<T>().FirstOrDefault();
        }

        /// <summary>
        /// Awake and OnEnable are never sent in this stub, unlike Unity, which calls both on the
        /// new component at once; here a behaviour's first message is Start, sent at the start of a
        /// later Engine.Frame.
        /// </summary>
        public T AddComponent<T>() where T : Component, new()
        {
            return Attach(new T());
        }

        private T Attach<T>(T component) where T : Component
        {
            component.gameObject = this;
            _components.Add(component);
            return component;
        }

        internal GameObject Clone(Transform parent)
        {
            var clone = new GameObject(name) { layer = layer, _active = _active };
            clone.transform.parent = parent;
            clone.transform.localPosition = transform.localPosition;
            clone.transform.localRotation = transform.localRotation;
            clone.transform.localScale = transform.localScale;
            foreach (var component in _components.Where(c => !(c is Transform)))
            {
                // Each component is copied field by field, so a field in the copy that refers to
                // another part of the prefab's hierarchy still refers to the prefab's object,
                // unlike Unity's Instantiate, which points such references at the matching parts
                // of the clone.
                clone.Attach(component.Copy());
            }
            foreach (var child in transform._children)
            {
                child.gameObject.Clone(clone.transform);
            }
            return clone;
        }

        internal void Remove()
        {
            foreach (var child in transform._children.ToList())
            {
                child.gameObject.Remove();
            }
            transform.parent = null;
            _destroyed = true;
            // OnDestroy is never sent to the removed behaviours in this stub, unlike Unity.
            _components.ForEach(c => c._destroyed = true);
            Engine._objects.Remove(this);
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;

        public override string name
        {
            get => gameObject.name;
            set => gameObject.name = value;
        }

        public T GetComponent<T>() where T : Component
        {
            return gameObject.GetComponent<T>();
        }

        internal Component Copy()
        {
            return (Component)MemberwiseClone();
        }
    }

    public class MonoBehaviour : Component
    {
        internal bool _started;

        /// <summary>Runs the routine at once up to its first yield.</summary>
        public void StartCoroutine(IEnumerator routine)
        {
            // This stub runs the routine even on an inactive object and returns nothing, whereas
            // Unity refuses to start a coroutine there and returns a Coroutine handle.
            var coroutine = new Engine.Coroutine { Owner = this, Routine = routine };
            Engine._coroutines.Add(coroutine);
            Engine.Step(coroutine);
        }

        public void StopCoroutine(IEnumerator routine)
        {
            Engine._coroutines.RemoveAll(c => c.Routine == routine);
        }
    }

    public class Transform : Component
    {
        internal readonly List<Transform> _children = new List<Transform>();
        private Transform _parent;

        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;
        internal Vector3 lossyScale => _parent == null ? localScale : Vector3.Scale(_parent.lossyScale, localScale);

        /// <summary>Setting the parent keeps the world position, rotation and scale.</summary>
        public Transform parent
        {
            get => _parent;
            set
            {
                var worldPosition = position;
                var worldRotation = rotation;
                var worldScale = lossyScale;
                _parent?._children.Remove(this);
                _parent = value;
                _parent?._children.Add(this);
                position = worldPosition;
                rotation = worldRotation;
                localScale = _parent == null ? worldScale : Vector3.Scale(worldScale, Vector3.Inverse(_parent.lossyScale));
            }
        }

        public Vector3 position
        {
            get => _parent == null ? localPosition : _parent.TransformPoint(localPosition);
            set => localPosition = _parent == null ? value : _parent.InverseTransformPoint(value);
        }

        public Quaternion rotation
        {
            get => _parent == null ? localRotation : _parent.rotation * localRotation;
            set => localRotation = _parent == null ? value : Quaternion.Inverse(_parent.rotation) * value;
        }

        public Vector3 TransformPoint(Vector3 point)
        {
            return position + rotation * Vector3.Scale(lossyScale, point);
        }

        internal Vector3 InverseTransformPoint(Vector3 point)
        {
            return Vector3.Scale(Quaternion.Inverse(rotation) * (point - position), Vector3.Inverse(lossyScale));
        }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeField : Attribute
    {
    }

    public sealed class WaitForFixedUpdate
    {
    }

    public sealed class WaitForSeconds
    {
        internal readonly float _seconds;

        public WaitForSeconds(float seconds)
        {
            _seconds = seconds;
        }
    }

    public abstract class CustomYieldInstruction
    {
        public abstract bool keepWaiting { get; }
    }

    public sealed class WaitUntil : CustomYieldInstruction
    {
        private readonly Func<bool> _predicate;

        public WaitUntil(Func<bool> predicate)
        {
            _predicate = predicate;
        }

        public override bool keepWaiting => !_predicate();
    }

    public struct Vector2
    {
        public float x, y;

        public Vector2(float x, float y)
        {
            this.x = x;
            this.y = y;
        }

        public static Vector2 zero => default;
        public float magnitude => MathF.Sqrt(x * x + y * y);

        public static float Distance(Vector2 a, Vector2 b) => (a - b).magnitude;
        public static Vector2 operator +(Vector2 a, Vector2 b) => new Vector2(a.x + b.x, a.y + b.y);
        public static Vector2 operator -(Vector2 a, Vector2 b) => new Vector2(a.x - b.x, a.y - b.y);
        public static Vector2 operator -(Vector2 a) => new Vector2(-a.x, -a.y);
        public static Vector2 operator *(Vector2 a, float d) => new Vector2(a.x * d, a.y * d);
        public static implicit operator Vector3(Vector2 v) => new Vector3(v.x, v.y, 0);
        public static implicit operator Vector2(Vector3 v) => new Vector2(v.x, v.y);
        public override string ToString() => $"({x:F2}, {y:F2})";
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

        public static Vector3 zero => default;
        public static Vector3 one => new Vector3(1, 1, 1);
        public static Vector3 up => new Vector3(0, 1, 0);
        public static Vector3 left => new Vector3(-1, 0, 0);
        public static Vector3 forward => new Vector3(0, 0, 1);
        public float magnitude => MathF.Sqrt(x * x + y * y + z * z);

        public static float Distance(Vector3 a, Vector3 b) => (a - b).magnitude;
        public static Vector3 Lerp(Vector3 a, Vector3 b, float t) => a + (b - a) * Mathf.Clamp01(t);
        public static Vector3 Scale(Vector3 a, Vector3 b) => new Vector3(a.x * b.x, a.y * b.y, a.z * b.z);
        internal static Vector3 Inverse(Vector3 v) => new Vector3(1 / v.x, 1 / v.y, 1 / v.z);

        public static Vector3 SmoothDamp(Vector3 current, Vector3 target, ref Vector3 velocity, float smoothTime, float maxSpeed, float deltaTime)
        {
            return new Vector3(
                Mathf.SmoothDamp(current.x, target.x, ref velocity.x, smoothTime, maxSpeed, deltaTime),
                Mathf.SmoothDamp(current.y, target.y, ref velocity.y, smoothTime, maxSpeed, deltaTime),
                Mathf.SmoothDamp(current.z, target.z, ref velocity.z, smoothTime, maxSpeed, deltaTime));
        }

        internal static Vector3 Cross(Vector3 a, Vector3 b) => new Vector3(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);
        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator -(Vector3 a) => new Vector3(-a.x, -a.y, -a.z);
        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);
        public static Vector3 operator /(Vector3 a, float d) => new Vector3(a.x / d, a.y / d, a.z / d);
        public override string ToString() => $"({x:F2}, {y:F2}, {z:F2})";
    }

    public struct Quaternion
    {
        public float x, y, z, w;

        public Quaternion(float x, float y, float z, float w)
        {
            this.x = x;
            this.y = y;
            this.z = z;
            this.w = w;
        }

        public static Quaternion identity => new Quaternion(0, 0, 0, 1);

        /// <summary>Only the turn about z is filled, in degrees from 0 up to 360: the game turns about z alone.</summary>
        public Vector3 eulerAngles => new Vector3(0, 0, (2 * MathF.Atan2(z, w) * Mathf.Rad2Deg + 720) % 360);

        public static Quaternion AngleAxis(float angle, Vector3 axis)
        {
            var half = angle * Mathf.Deg2Rad / 2;
            var n = axis / axis.magnitude * MathF.Sin(half);
            return new Quaternion(n.x, n.y, n.z, MathF.Cos(half));
        }

        public static Quaternion Inverse(Quaternion q) => new Quaternion(-q.x, -q.y, -q.z, q.w);

        public static Quaternion operator *(Quaternion a, Quaternion b) => new Quaternion(
            a.w * b.x + a.x * b.w + a.y * b.z - a.z * b.y,
            a.w * b.y - a.x * b.z + a.y * b.w + a.z * b.x,
            a.w * b.z + a.x * b.y - a.y * b.x + a.z * b.w,
            a.w * b.w - a.x * b.x - a.y * b.y - a.z * b.z);

        public static Vector3 operator *(Quaternion q, Vector3 v)
        {
            var axis = new Vector3(q.x, q.y, q.z);
            var t = Vector3.Cross(axis, v) * 2;
            return v + t * q.w + Vector3.Cross(axis, t);
        }
    }

    public struct Color
    {
        public float r, g, b, a;

        public Color(float r, float g, float b, float a)
        {
            this.r = r;
            this.g = g;
            this.b = b;
            this.a = a;
        }
    }

    public struct Rect
    {
        public float x, y, width, height;

        public Rect(float x, float y, float width, float height)
        {
            this.x = x;
            this.y = y;
            this.width = width;
            this.height = height;
        }
    }

    public struct Bounds
    {
        public Vector3 center, extents;

        public Bounds(Vector3 center, Vector3 size)
        {
            this.center = center;
            extents = size / 2;
        }

        public Vector3 min => center - extents;
        public Vector3 max => center + extents;
    }

    public static class Mathf
    {
        public const float Deg2Rad = MathF.PI / 180, Rad2Deg = 180 / MathF.PI;

        public static float Abs(float f) => MathF.Abs(f);
        public static float Clamp(float value, float min, float max) => value < min ? min : value > max ? max : value;
        public static float Clamp01(float value) => Clamp(value, 0, 1);
        public static float Lerp(float a, float b, float t) => a + (b - a) * Clamp01(t);
        public static float InverseLerp(float a, float b, float value) => a == b ? 0 : Clamp01((value - a) / (b - a));
        public static float Max(params float[] values) => values.Max();
        public static float Min(float a, float b) => a < b ? a : b;
        public static float Sign(float f) => f >= 0 ? 1 : -1;

        public static float MoveTowardsAngle(float current, float target, float maxDelta)
        {
            // The shortest turn, from -180 to 180 degrees.
            var delta = ((target - current) % 360 + 540) % 360 - 180;
            return Abs(delta) <= maxDelta ? target : current + Sign(delta) * maxDelta;
        }

        /// <summary>A critically damped spring solved over the step, closing at most maxSpeed times smoothTime.</summary>
        public static float SmoothDamp(float current, float target, ref float currentVelocity, float smoothTime, float maxSpeed, float deltaTime)
        {
            var omega = 2 / Max(0.0001f, smoothTime);
            var offset = Clamp(current - target, -maxSpeed * smoothTime, maxSpeed * smoothTime);
            var decay = MathF.Exp(-omega * deltaTime);
            var push = (currentVelocity + omega * offset) * deltaTime;
            var result = target + (offset + push) * decay;
            currentVelocity = (currentVelocity - omega * push) * decay;
            if (target - current > 0 == result > target)
            {
                // Reached or passed the target.
                currentVelocity = 0;
                return target;
            }
            return result;
        }
    }

    public static class Random
    {
        private static System.Random _random = new System.Random();

        public static void InitState(int seed) => _random = new System.Random(seed);
        public static int Range(int min, int max) => max > min ? _random.Next(min, max) : min;
        /// <summary>
        /// The result stays below max here, since NextDouble never returns 1; Unity's float Range
        /// can return max itself.
        /// </summary>
        public static float Range(float min, float max) => min + (float)_random.NextDouble() * (max - min);
        public static float value => (float)_random.NextDouble();
    }

    /// <summary>Each frame is one fixed step of 0.02 s.</summary>
    public static class Time
    {
        public static float time { get; internal set; }
        public static float deltaTime => fixedDeltaTime;
        public static float fixedDeltaTime => 0.02f;
        public static float fixedTime => time;
    }

    public enum KeyCode
    {
        Escape = 27
    }

    public static class Input
    {
        /// <summary>Stand-in only: the axes that the host sets.</summary>
        public static readonly Dictionary<string, float> Axes = new Dictionary<string, float>();
        /// <summary>Stand-in only: the buttons and keys that the host holds, by name ("Action", "Escape").</summary>
        public static readonly HashSet<string> Held = new HashSet<string>();
        private static HashSet<string> _now = new HashSet<string>(), _before = new HashSet<string>();

        internal static void NextFrame()
        {
            _before = _now;
            _now = new HashSet<string>(Held);
        }

        /// <summary>
        /// An axis the host never set reads 0 here, where Unity throws for an axis missing from its
        /// input settings; a set value is returned as is, without the smoothing that Unity gives
        /// keyboard axes.
        /// </summary>
        public static float GetAxis(string axisName) => Axes.GetValueOrDefault(axisName);
        /// <summary>
        /// A name that was never held reads false here, where Unity throws for a button missing
        /// from its input settings.
        /// </summary>
        public static bool GetButton(string buttonName) => _now.Contains(buttonName);
        public static bool GetButtonDown(string buttonName) => _now.Contains(buttonName) && !_before.Contains(buttonName);
        /// <summary>
        /// Keys share the held names with buttons here, so KeyCode.Escape is read as the name
        /// "Escape"; Unity reads keys apart from its configured buttons.
        /// </summary>
        public static bool GetKeyDown(KeyCode key) => GetButtonDown(key.ToString());
        public static bool anyKeyDown => _now.Any(k => !_before.Contains(k));
    }

    public static class Debug
    {
        public static void Log(object message) => Console.WriteLine(message);
    }

    public class Camera : Component
    {
        public float orthographicSize = 5;
        /// <summary>
        /// A fixed 16:9 here; Unity's aspect follows the screen or target texture unless it is set.
        /// </summary>
        public float aspect = 16f / 9;

        /// <summary>
        /// The first active camera found is main here, while Unity returns the first enabled camera
        /// tagged MainCamera, or null when none is tagged.
        /// </summary>
        public static Camera main => Object.FindObjectOfType<Camera>();
    }

    public class Sprite : Object
    {
        public Rect rect;
        public float pixelsPerUnit = 100;
    }

    public class SpriteRenderer : Component
    {
        public Color color = new Color(1, 1, 1, 1);
        public int sortingOrder;
        public Sprite sprite;
    }

    public class MeshFilter : Component
    {
    }

    public class MeshRenderer : Component
    {
    }

    public class AudioClip : Object
    {
        public AudioClip(string name)
        {
            this.name = name;
        }
    }

    public class AudioSource : Component
    {
        public float volume = 1;
        /// <summary>Stand-in only: what was played, so a run can tell which sound a job chose.</summary>
        public readonly List<AudioClip> Played = new List<AudioClip>();

        /// <summary>
        /// Only records the clip: volume and volumeScale are ignored in this stub, unlike Unity,
        /// which plays the clip at volume times volumeScale.
        /// </summary>
        public void PlayOneShot(AudioClip clip, float volumeScale = 1) => Played.Add(clip);
    }

    /// <summary>Stand-in only: the frame loop that Unity runs.</summary>
    public static class Engine
    {
        internal class Coroutine
        {
            public MonoBehaviour Owner;
            public IEnumerator Routine;
            public int Frame, Stamp;
            public float ResumeAt;
        }

        internal static readonly List<GameObject> _objects = new List<GameObject>();
        internal static readonly List<Object> _destroys = new List<Object>();
        internal static readonly List<Coroutine> _coroutines = new List<Coroutine>();
        private static readonly Dictionary<(Type, string), MethodInfo> _messages = new Dictionary<(Type, string), MethodInfo>();
        private static int _frame, _stamp;

        /// <summary>Destroys every object and sets the clock back, as a new start of the game would.</summary>
        public static void Reset()
        {
            _objects.ToList().ForEach(o => o.Remove());
            _coroutines.Clear();
            _destroys.Clear();
            Input.Axes.Clear();
            Input.Held.Clear();
            Input.NextFrame();
            Input.NextFrame();
            SceneManagement.SceneManager.Reset();
            _frame = 0;
            Time.time = 0;
        }

        /// <summary>One frame of one fixed step, in Unity's order.</summary>
        public static void Frame()
        {
            _frame++;
            Time.time = _frame * Time.fixedDeltaTime;
            Input.NextFrame();
            List<MonoBehaviour> fresh;
            while ((fresh = Behaviours(false)).Count > 0)
            {
                foreach (var behaviour in fresh)
                {
                    behaviour._started = true;
                    Send(behaviour, "Start");
                }
            }
            Behaviours(true).ForEach(b => Send(b, "FixedUpdate"));
            Physics2D.Step();
            Resume(true);
            Behaviours(true).ForEach(b => Send(b, "Update"));
            Resume(false);
            foreach (var obj in _destroys.ToList())
            {
                if (obj is GameObject gameObject)
                {
                    gameObject.Remove();
                }
                else if (obj is Component component)
                {
                    component._destroyed = true;
                    component.gameObject._components.Remove(component);
                }
            }
            _destroys.Clear();
            SceneManagement.SceneManager.LoadPending();
        }

        internal static IEnumerable<Component> Components()
        {
            return _objects.Where(o => o.activeInHierarchy).SelectMany(o => o._components).ToList();
        }

        private static List<MonoBehaviour> Behaviours(bool started)
        {
            return Components().OfType<MonoBehaviour>().Where(b => b._started == started).ToList();
        }

        /// <summary>Calls a message by name, private or not, on an active behaviour that has it.</summary>
        internal static void Send(MonoBehaviour behaviour, string message, params object[] args)
        {
            if (behaviour == null || !behaviour.gameObject.activeInHierarchy)
            {
                return;
            }
            var key = (behaviour.GetType(), message);
            if (!_messages.TryGetValue(key, out var method))
            {
                _messages[key] = method = behaviour.GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            }
            // Exceptions leave Send unwrapped and so end the whole Engine.Frame in this stub,
            // unlike Unity, which logs a script's exception and goes on with the other scripts.
            method?.Invoke(behaviour, BindingFlags.DoNotWrapExceptions, null, method.GetParameters().Length == 0 ? null : args, null);
        }

        internal static void Step(Coroutine coroutine)
        {
            if (coroutine.Routine.MoveNext() && _coroutines.Contains(coroutine))
            {
                coroutine.Frame = _frame;
                coroutine.Stamp = _stamp;
                coroutine.ResumeAt = Time.time + ((coroutine.Routine.Current as WaitForSeconds)?._seconds ?? 0);
            }
            else
            {
                _coroutines.Remove(coroutine);
            }
        }

        /// <summary>
        /// Resumes the coroutines waiting on WaitForFixedUpdate (after the physics step) or on the
        /// rest (after Update: a custom instruction is asked from then on, null and WaitForSeconds
        /// wait for the next frame at least); an inactive or destroyed owner's stop.
        /// </summary>
        private static void Resume(bool fixedStep)
        {
            var stamp = ++_stamp;
            foreach (var coroutine in _coroutines.ToList())
            {
                if (!_coroutines.Contains(coroutine))
                {
                    continue;
                }
                if (coroutine.Owner == null || !coroutine.Owner.gameObject.activeInHierarchy)
                {
                    _coroutines.Remove(coroutine);
                    continue;
                }
                var wait = coroutine.Routine.Current;
                var ready = wait switch
                {
                    WaitForFixedUpdate _ => fixedStep && coroutine.Stamp < stamp,
                    CustomYieldInstruction custom => !fixedStep && coroutine.Stamp < stamp && !custom.keepWaiting,
                    _ => !fixedStep && coroutine.Frame < _frame && Time.time >= coroutine.ResumeAt
                };
                if (ready)
                {
                    Step(coroutine);
                }
            }
        }
    }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        public int buildIndex { get; internal set; }
    }

    public static class SceneManager
    {
        /// <summary>Stand-in only: the build settings, one builder a scene in build order.</summary>
        public static readonly List<Action> Scenes = new List<Action>();
        private static int _active = -1;
        private static int? _pending;

        /// <summary>The load happens at the end of the frame.</summary>
        public static void LoadScene(int sceneBuildIndex)
        {
            if (sceneBuildIndex < 0 || sceneBuildIndex >= Scenes.Count)
            {
                Console.Error.WriteLine($"Scene with build index {sceneBuildIndex} couldn't be loaded: it is not in the build settings");
                return;
            }
            _pending = sceneBuildIndex;
        }

        public static Scene GetActiveScene() => new Scene { buildIndex = _active };

        internal static void Reset()
        {
            _active = -1;
            _pending = null;
        }

        internal static void LoadPending()
        {
            if (_pending is int index)
            {
                _pending = null;
                Engine._objects.Where(o => !o._kept && o.transform.parent == null).ToList().ForEach(o => o.Remove());
                _active = index;
                Scenes[index]();
            }
        }
    }
}
