// Stand-in for the Unity engine: objects, components, the scripts' lifecycle and the frame loop.
// No renderer: `dump` prints the screen as text.
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Threading;
using UnityEngine.UI;

namespace UnityEngine
{
    public static class Engine
    {
        public static readonly List<GameObject> objects = new List<GameObject>();
        internal static readonly List<Behaviour> behaviours = new List<Behaviour>();
        static readonly List<(MonoBehaviour owner, IEnumerator steps, int frame, float due)> routines = new List<(MonoBehaviour, IEnumerator, int, float)>();
        static readonly List<(MonoBehaviour owner, string method, float due)> invokes = new List<(MonoBehaviour, string, float)>();
        static bool running;
        static int frame;
        public static bool quit;

        /// <summary>One frame: Start and Update, then coroutines, then Invoke timers, then animators.</summary>
        public static void Frame(float deltaTime, string key = null)
        {
            Time.deltaTime = deltaTime;
            Time.time += deltaTime;
            Input.key = key;
            frame++;
            if (!running)
            {
                running = true;
                foreach (var root in objects.Where(o => o.transform.parent == null).ToArray()) Refresh(root);
            }
            foreach (var b in behaviours.OfType<MonoBehaviour>().Where(b => b.live).ToArray())
            {
                if (b.live && !b.started) { b.started = true; b.Call("Start"); }
                if (b.live) b.Call("Update");
            }
            foreach (var r in routines.ToArray())
            {
                if (!r.owner.live) routines.Remove(r);
                else if (r.frame < frame && r.due <= Time.time) { routines.Remove(r); Step(r.owner, r.steps); }
            }
            foreach (var i in invokes.ToArray())
                if (i.due <= Time.time) { invokes.Remove(i); if (!i.owner.destroyed) i.owner.Call(i.method); }
            foreach (var a in behaviours.OfType<Animator>())
                if (a.live) a.Advance(deltaTime);
        }

        /// <summary>Real time, one line of standard input a frame, until Application.Quit().</summary>
        public static void Run()
        {
            var lines = new ConcurrentQueue<string>();
            new Thread(() => { string line; while ((line = Console.ReadLine()) != null) lines.Enqueue(line.Trim()); }) { IsBackground = true }.Start();
            var clock = Stopwatch.StartNew();
            float last = 0;
            while (!quit)
            {
                Thread.Sleep(16);
                string key = null;
                if (lines.TryDequeue(out string command))
                {
                    if (command == "dump") foreach (var root in objects.Where(o => o.transform.parent == null)) Dump(root, 0);
                    else if (command.StartsWith("click ")) Click(command.Substring(6));
                    else key = command;
                }
                float now = (float)clock.Elapsed.TotalSeconds;
                Frame(now - last, key);
                last = now;
            }
            foreach (var b in behaviours.OfType<MonoBehaviour>().ToArray()) b.Call("OnApplicationQuit");
        }

        public static void Click(string name)
        {
            var button = objects.FirstOrDefault(o => o.name == name && o.activeInHierarchy)?.GetComponent<Button>();
            if (button == null) Console.WriteLine("no active button " + name);
            else try { button.onClick.Invoke(); } catch (Exception e) { Debug.LogError(e); }
        }

        static void Dump(GameObject o, int depth)
        {
            if (!o.activeSelf) return;
            Console.WriteLine(new string(' ', 2 * depth) + o.name + string.Concat(o.components.Select(c => c.Describe())));
            foreach (var child in o.transform.children) Dump(child.gameObject, depth + 1);
        }

        /// <summary>Brings each behaviour of the subtree in line with whether its object is active in the hierarchy.</summary>
        internal static void Refresh(GameObject o)
        {
            if (!running) return;
            bool active = o.activeInHierarchy;
            foreach (var b in o.components.OfType<Behaviour>().ToArray())
                if (b.live != active)
                {
                    // Going inactive only clears live here. Unlike Unity, no OnDisable is called.
                    b.live = active;
                    if (active) b.Enabled();
                }
            foreach (var child in o.transform.children.ToArray()) Refresh(child.gameObject);
        }

        internal static void Step(MonoBehaviour owner, IEnumerator steps)
        {
            try
            {
                if (steps.MoveNext())
                    routines.Add((owner, steps, frame, Time.time + ((steps.Current as WaitForSeconds)?.seconds ?? 0)));
            }
            catch (Exception e) { Debug.LogError(e); }
        }

        internal static void Invoke(MonoBehaviour owner, string method, float delay) => invokes.Add((owner, method, Time.time + delay));
    }

    public class Object
    {
        public static void Destroy(Object obj)
        {
            // Only components are handled, and they are removed at once. Unity also destroys
            // GameObjects, and it delays destruction until after the current Update loop.
            if (!(obj is Component c)) return;
            c.destroyed = true;
            c.gameObject.components.Remove(c);
            if (c is Behaviour b) { b.live = false; Engine.behaviours.Remove(b); }
        }

        /// <summary>
        /// This does nothing in this stub, which loads no scenes. Unity keeps the object across
        /// scene loads.
        /// </summary>
        public static void DontDestroyOnLoad(Object target) { }
    }

    public class GameObject : Object
    {
        public string name;
        internal readonly List<Component> components = new List<Component>();
        public readonly RectTransform transform;
        public bool activeSelf { get; private set; } = true;
        public bool activeInHierarchy => activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public GameObject(string name)
        {
            this.name = name;
            transform = AddComponent<RectTransform>();
            Engine.objects.Add(this);
        }

        public void SetActive(bool value)
        {
            activeSelf = value;
            Engine.Refresh(this);
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();

        public T AddComponent<T>() where T : Component, new()
        {
            var c = new T { gameObject = this };
            components.Add(c);
            if (c is Behaviour b) Engine.behaviours.Add(b);
            return c;
        }
    }

    public class Component : Object
    {
        internal bool destroyed;
        public GameObject gameObject { get; internal set; }
        public RectTransform transform => gameObject.transform;
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        internal virtual string Describe() => "";
    }

    public class Behaviour : Component
    {
        internal bool live;
        internal virtual void Enabled() { }
    }

    public class MonoBehaviour : Behaviour
    {
        bool awoken;
        internal bool started;

        internal override void Enabled()
        {
            if (!awoken) { awoken = true; Call("Awake"); }
            Call("OnEnable");
        }

        /// <summary>Calls a script's message method by name; what it throws is logged, as Unity does.</summary>
        internal void Call(string method)
        {
            try { GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null)?.Invoke(this, null); }
            catch (TargetInvocationException e) { Debug.LogError(e.InnerException); }
        }

        public void StartCoroutine(IEnumerator routine) => Engine.Step(this, routine);
        public void Invoke(string methodName, float time) => Engine.Invoke(this, methodName, time);
    }

    public class RectTransform : Component
    {
        public RectTransform parent { get; private set; }
        internal readonly List<RectTransform> children = new List<RectTransform>();
        public Vector3 localPosition;
        public Vector2 sizeDelta;
        public Vector2 anchoredPosition
        {
            get => new Vector2(localPosition.x, localPosition.y);
            set => localPosition = new Vector3(value.x, value.y, localPosition.z);
        }
        /// <summary>
        /// The rect is always sizeDelta here. Unity also uses the anchors, so the two agree only
        /// when the anchors meet at one point.
        /// </summary>
        public Rect rect => new Rect { width = sizeDelta.x, height = sizeDelta.y };

        public void SetParent(RectTransform newParent)
        {
            parent?.children.Remove(this);
            parent = newParent;
            newParent?.children.Add(this);
        }

        internal override string Describe() => localPosition.x == 0 && localPosition.y == 0 ? "" : $" at ({localPosition.x:0.#}, {localPosition.y:0.#})";
    }

    /// <summary>Plays the one clip the scene gives it, a function of the state's time.</summary>
    public class Animator : Behaviour
    {
        public Action<float> clip;
        public float speed = 1f;
        public string state { get; private set; }
        public float time { get; private set; }

        /// <summary>
        /// Layer and normalizedTime are ignored, and the time always restarts at zero.
        /// </summary>
        public void Play(string stateName, int layer, float normalizedTime) { state = stateName; time = 0; }
        /// <summary>
        /// Here the trigger plays the state of that name at once. In Unity a trigger is a parameter
        /// that only the controller's transitions act on.
        /// </summary>
        public void SetTrigger(string name) => Play(name, 0, 0);
        internal override void Enabled() => time = 0;

        internal void Advance(float deltaTime)
        {
            time += deltaTime * speed;
            clip?.Invoke(time);
        }

        internal override string Describe() => $" animator {state} {time:0.00}s";
    }
}
