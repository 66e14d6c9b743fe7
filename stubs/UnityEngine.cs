// Stand-in for the Unity engine, with UnityEngine.UI and TextMesh Pro (not rebuilt): the members that the
// plugin and the game's stand-ins call, and Engine, which plays the player loop. One frame runs Start for
// new components, then Update, the coroutines that are due, and LateUpdate. Nothing is drawn.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using UnityEngine.Events;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public static class Engine
    {
        internal static readonly List<GameObject> Objects = new List<GameObject>();
        internal static string[] CommandLine = new string[0];
        internal static int Frame;
        private static readonly Stopwatch Clock = Stopwatch.StartNew();
        internal static float Now => (float)Clock.Elapsed.TotalSeconds;

        // The player's command line, as Unity reads it (-batchmode, -nographics).
        public static void Start(string[] commandLine) { CommandLine = commandLine; }

        // Ends the current scene (all but what DontDestroyOnLoad kept), then builds the next one.
        public static void LoadScene(Action build)
        {
            foreach (var go in Objects.Where(o => !o.KeptOnLoad).ToArray())
            {
                foreach (var c in go.Components.OfType<MonoBehaviour>()) c.Call("OnDestroy");
                go.Destroyed = true;
                Objects.Remove(go);
            }
            build();
        }

        public static void RunFrame()
        {
            Frame++;
            var behaviours = Objects.ToArray().Where(o => o.activeSelf).SelectMany(o => o.Components).OfType<MonoBehaviour>().ToArray();
            foreach (var b in behaviours.Where(b => b.enabled && !b.Started)) { b.Started = true; b.Call("Start"); }
            foreach (var b in behaviours.Where(b => b.enabled)) b.Call("Update");
            foreach (var b in behaviours) b.RunCoroutines();
            foreach (var b in behaviours.Where(b => b.enabled)) b.Call("LateUpdate");
        }

        internal static void LogException(Exception x) { Console.WriteLine("[Error  :     Unity] " + x); }
    }

    public enum HideFlags { None = 0, HideAndDontSave = 61 }

    public class Object
    {
        internal bool Destroyed;

        public virtual string name { get; set; }
        public HideFlags hideFlags { get; set; }

        /// <summary>
        /// Only the given object is marked, so its children are still torn down by LoadScene; Unity
        /// keeps a root object together with its whole hierarchy.
        /// </summary>
        public static void DontDestroyOnLoad(Object target)
        {
            ((target as Component)?.gameObject ?? (GameObject)target).KeptOnLoad = true;
        }

        // As in Unity, a destroyed object compares equal to null.
        internal virtual bool Alive => !Destroyed;
        public static bool operator ==(Object a, Object b)
        {
            bool aNull = a is null || !a.Alive, bNull = b is null || !b.Alive;
            return aNull || bNull ? aNull && bNull : ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other) => other is Object o && this == o;
        public override int GetHashCode() => base.GetHashCode();
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> Components = new List<Component>();
        internal bool KeptOnLoad;

        // A RectTransform among the component types makes the object a UI element.
        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            transform = components.Contains(typeof(RectTransform)) ? new RectTransform() : new Transform();
            transform.gameObject = this;
            Engine.Objects.Add(this);
            foreach (var type in components.Where(t => t != typeof(RectTransform))) AddComponent(type);
        }

        public Transform transform { get; }
        public bool activeSelf { get; private set; } = true;
        /// <summary>
        /// Only this object's flag changes: RunFrame and Find look at activeSelf alone, so its
        /// children keep running and stay findable, while in Unity an inactive parent stops its
        /// whole hierarchy; no OnEnable or OnDisable is sent either.
        /// </summary>
        public void SetActive(bool value) { activeSelf = value; }

        public T AddComponent<T>() where T : Component { return (T)AddComponent(typeof(T)); }
        public Component AddComponent(Type type)
        {
            var component = (Component)Activator.CreateInstance(type, true);
            component.gameObject = this;
            Components.Add(component);
            (component as MonoBehaviour)?.Call("Awake");
            return component;
        }

        public T GetComponent<T>() { return Components.OfType<T>().FirstOrDefault(); }

        public static GameObject Find(string name) { return Engine.Objects.FirstOrDefault(o => o.activeSelf && o.name == name); }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }
        internal override bool Alive => gameObject != null;

        public T GetComponent<T>() { return gameObject.GetComponent<T>(); }

        /// <summary>
        /// Inactive objects on the way up are searched too, unlike Unity's GetComponentInParent,
        /// which by default skips them.
        /// </summary>
        public T GetComponentInParent<T>()
        {
            for (var t = transform; t != null; t = t.parent)
            {
                var found = t.gameObject.GetComponent<T>();
                if (found != null) return found;
            }
            return default;
        }
    }

    public class Transform : Component
    {
        private readonly List<Transform> _children = new List<Transform>();

        public Transform parent { get; private set; }
        public int childCount => _children.Count;
        public Transform GetChild(int index) { return _children[index]; }

        /// <summary>
        /// worldPositionStays is ignored, as this stub keeps no positions; Unity uses it to choose
        /// between keeping the world position and keeping the local one.
        /// </summary>
        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            parent?._children.Remove(this);
            parent = newParent;
            newParent?._children.Add(this);
        }

        /// <summary>
        /// An object with no parent always gets 0 here, while Unity gives its index among the
        /// scene's root objects.
        /// </summary>
        public int GetSiblingIndex() { return parent == null ? 0 : parent._children.IndexOf(this); }
        public void SetSiblingIndex(int index)
        {
            if (parent == null) return;
            parent._children.Remove(this);
            parent._children.Insert(Math.Min(index, parent._children.Count), this);
        }
        public void SetAsLastSibling() { SetSiblingIndex(int.MaxValue); }
    }

    public class RectTransform : Transform
    {
        public Vector2 anchorMin { get; set; }
        public Vector2 anchorMax { get; set; }
        public Vector2 pivot { get; set; }
        public Vector2 anchoredPosition { get; set; }
        public Vector2 sizeDelta { get; set; }

        // The anchors' share of the parent's rect (the screen at the top), plus sizeDelta.
        public Rect rect
        {
            get
            {
                var outer = parent is RectTransform p ? p.rect.size : new Vector2(Screen.width, Screen.height);
                return new Rect(new Vector2(sizeDelta.x + (anchorMax.x - anchorMin.x) * outer.x,
                                            sizeDelta.y + (anchorMax.y - anchorMin.y) * outer.y));
            }
        }
    }

    public class Behaviour : Component
    {
        /// <summary>
        /// Changing enabled only flips the flag, while Unity also sends OnEnable or OnDisable.
        /// </summary>
        public bool enabled { get; set; } = true;
    }

    public class MonoBehaviour : Behaviour
    {
        private static readonly Dictionary<(Type, string), MethodInfo> Messages = new Dictionary<(Type, string), MethodInfo>();
        private readonly List<Coroutine> _coroutines = new List<Coroutine>();
        internal bool Started;

        // Runs the routine to its first yield now, then resumes it every frame it is due.
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            var coroutine = new Coroutine(routine);
            coroutine.Step();
            if (!coroutine.Done) _coroutines.Add(coroutine);
            return coroutine;
        }

        internal void RunCoroutines()
        {
            foreach (var c in _coroutines.ToArray())
            {
                if (Engine.Frame < c.WakeFrame || Engine.Now < c.WakeAt) continue;
                c.Step();
                if (c.Done) _coroutines.Remove(c);
            }
        }

        // Unity's messages (Awake, Start, Update, ...) are found by name, public or not.
        internal void Call(string message)
        {
            if (!Messages.TryGetValue((GetType(), message), out var method))
            {
                for (var t = GetType(); method == null && t != typeof(MonoBehaviour); t = t.BaseType)
                    method = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                Messages[(GetType(), message)] = method;
            }
            try { method?.Invoke(this, null); }
            catch (TargetInvocationException x) { Engine.LogException(x.InnerException); }
        }
    }

    public sealed class Coroutine
    {
        private readonly Stack<IEnumerator> _stack = new Stack<IEnumerator>();
        internal int WakeFrame;
        internal float WakeAt;

        internal Coroutine(IEnumerator routine) { _stack.Push(routine); }

        internal bool Done => _stack.Count == 0;

        // A yielded IEnumerator runs nested, and its caller goes on once it ends.
        internal void Step()
        {
            while (_stack.Count > 0)
            {
                bool more;
                try { more = _stack.Peek().MoveNext(); }
                catch (Exception x) { Engine.LogException(x); _stack.Clear(); return; }
                if (!more) { _stack.Pop(); continue; }
                object yielded = _stack.Peek().Current;
                if (yielded is IEnumerator nested) { _stack.Push(nested); continue; }
                // Anything else yielded, null included, waits one frame. A yielded Coroutine from
                // a nested StartCoroutine also waits only one frame here, while Unity waits for
                // that coroutine to finish.
                WakeFrame = Engine.Frame + 1;
                // WaitForSeconds counts real seconds here, the same as WaitForSecondsRealtime,
                // while Unity's WaitForSeconds counts game time scaled by Time.timeScale.
                WakeAt = yielded is WaitForSeconds w ? Engine.Now + w.Seconds
                       : yielded is WaitForSecondsRealtime r ? Engine.Now + r.Seconds : 0f;
                return;
            }
        }
    }

    public sealed class WaitForSeconds
    {
        internal readonly float Seconds;
        public WaitForSeconds(float seconds) { Seconds = seconds; }
    }

    public sealed class WaitForSecondsRealtime
    {
        internal readonly float Seconds;
        public WaitForSecondsRealtime(float time) { Seconds = time; }
    }

    public static class Time
    {
        public static float realtimeSinceStartup => Engine.Now;
    }

    public static class Application
    {
        public static bool runInBackground { get; set; }
        public static bool isBatchMode => Engine.CommandLine.Contains("-batchmode");
    }

    public static class SystemInfo
    {
        /// <summary>
        /// Without -nographics this stub always reports Vulkan, whatever the machine, while Unity
        /// reports the graphics device it actually opened.
        /// </summary>
        public static GraphicsDeviceType graphicsDeviceType =>
            Engine.CommandLine.Contains("-nographics") ? GraphicsDeviceType.Null : GraphicsDeviceType.Vulkan;
    }

    public static class AudioListener
    {
        public static bool pause { get; set; }
        public static float volume { get; set; } = 1f;
    }

    public static class Screen
    {
        /// <summary>
        /// The size is fixed at 1920 by 1080 here, while Unity reports the real window or display
        /// size.
        /// </summary>
        public static int width => 1920;
        public static int height => 1080;
    }

    public static class Mathf
    {
        public static float Max(float a, float b) { return Math.Max(a, b); }
    }

    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public static Vector2 zero => new Vector2(0f, 0f);
    }

    public struct Rect
    {
        public Rect(Vector2 size) { this.size = size; }
        public Vector2 size { get; }
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color white => new Color(1f, 1f, 1f, 1f);
    }

    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }

    public class Canvas : Behaviour
    {
        public RenderMode renderMode { get; set; }

        // The outermost canvas above (or at) this one.
        public Canvas rootCanvas
        {
            get
            {
                Canvas root = this;
                for (var t = transform.parent; t != null; t = t.parent)
                    if (t.GetComponent<Canvas>() is Canvas c) root = c;
                return root;
            }
        }
        public bool isRootCanvas => rootCanvas == this;
    }

    public class CanvasGroup : Behaviour
    {
        public float alpha { get; set; } = 1f;
    }
}

namespace UnityEngine.Rendering
{
    public enum GraphicsDeviceType { Null, Vulkan }
}

namespace UnityEngine.Events
{
    public class UnityEvent
    {
        private readonly List<Action> _calls = new List<Action>();
        public void AddListener(Action call) { _calls.Add(call); }
        public void Invoke() { foreach (var call in _calls.ToArray()) call(); }
    }

    public class UnityEvent<T0>
    {
        private readonly List<Action<T0>> _calls = new List<Action<T0>>();
        public void AddListener(Action<T0> call) { _calls.Add(call); }
        public void Invoke(T0 arg) { foreach (var call in _calls.ToArray()) call(arg); }
    }
}

namespace UnityEngine.UI
{
    public class Graphic : Behaviour
    {
        // The nearest canvas above the element.
        public Canvas canvas => GetComponentInParent<Canvas>();
    }

    public class Button : Behaviour
    {
        public UnityEvent onClick { get; } = new UnityEvent();
    }

    public class ContentSizeFitter : Behaviour { }

    public class LayoutGroup : Behaviour { }

    public class CanvasScaler : Behaviour
    {
        public enum ScaleMode { ConstantPixelSize, ScaleWithScreenSize, ConstantPhysicalSize }
        public ScaleMode uiScaleMode { get; set; }
        public Vector2 referenceResolution { get; set; }
    }
}

namespace TMPro
{
    using UnityEngine;
    using UnityEngine.UI;

    public enum TextAlignmentOptions { TopLeft, Left, BottomLeft, BottomRight, Center }
    public enum TextWrappingModes { NoWrap, Normal }
    public enum TextOverflowModes { Overflow, Ellipsis, Truncate }

    public class TMP_Text : Graphic
    {
        public string text { get; set; }
        public float fontSize { get; set; }
        public bool enableAutoSizing { get; set; }
        public Color color { get; set; }
        public TextAlignmentOptions alignment { get; set; }
        public TextWrappingModes textWrappingMode { get; set; }
        public TextOverflowModes overflowMode { get; set; }
        public RectTransform rectTransform => transform as RectTransform;
    }

    public class TextMeshProUGUI : TMP_Text { }

    public class TMP_InputField : Behaviour
    {
        public enum ContentType { Standard, IntegerNumber, DecimalNumber, Alphanumeric }
        public enum CharacterValidation { None, Digit, Integer, Decimal, Alphanumeric }

        private string _text = "";

        /// <summary>
        /// Setting it changes nothing else here. TextMesh Pro's input field also sets its character
        /// validation from the content type, so IntegerNumber gives Integer.
        /// </summary>
        public ContentType contentType { get; set; }
        public CharacterValidation characterValidation { get; set; }
        public int characterLimit { get; set; }
        public Graphic placeholder { get; set; }
        public UnityEvent<string> onValueChanged { get; } = new UnityEvent<string>();

        // What the box keeps of a line: what its validation lets through, within its limit. A change
        // raises onValueChanged.
        public string text
        {
            get => _text;
            set
            {
                value ??= "";
                if (characterValidation == CharacterValidation.Integer || characterValidation == CharacterValidation.Digit)
                    value = string.Concat(value.Where((c, i) => c >= '0' && c <= '9' || c == '-' && i == 0 && characterValidation == CharacterValidation.Integer));
                if (characterLimit > 0 && value.Length > characterLimit) value = value.Substring(0, characterLimit);
                if (value == _text) return;
                _text = value;
                onValueChanged.Invoke(value);
            }
        }
    }
}
