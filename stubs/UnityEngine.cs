// Stand-in for the Unity engine (UnityEngine, UnityEngine.UI, UnityEngine.Networking,
// UnityEngine.SceneManagement): a plain scene of game objects and a player loop on a game clock,
// with only the members that the project's scripts and its host call. Nothing is rendered.
using System.Collections;
using System.Collections.Concurrent;
using System.Reflection;
using DG.Tweening;
using StbImageSharp;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    /// <summary>
    /// The host's side of the player: the scene's objects, the frame loop and the game clock.
    /// Calls made through Run run as the player's own, so task continuations that they queue run
    /// before game time goes on.
    /// </summary>
    public static class Player
    {
        public const float frameTime = 1f / 32;
        internal static readonly List<GameObject> scene = new();
        internal static readonly List<Coroutine> coroutines = new();
        static readonly HashSet<MonoBehaviour> started = new();
        static readonly FrameScheduler scheduler = new();

        public static void Run(Action action)
        {
            var task = Task.Factory.StartNew(action, CancellationToken.None, TaskCreationOptions.None, scheduler);
            scheduler.Drain();
            task.GetAwaiter().GetResult();
            if (SceneManager.requested is int index)
            {
                SceneManager.requested = null;
                Load(index);
            }
        }

        /// <summary>Empties the scene, has the host build scene <paramref name="index"/> and starts it.</summary>
        public static void Load(int index)
        {
            scene.Clear();
            coroutines.Clear();
            started.Clear();
            DOTween.KillAll();
            Run(() =>
            {
                SceneManager.buildScene(index);
                StartAndUpdate(false);
            });
        }

        /// <summary>Lets that many seconds of game time pass, a frame at a time.</summary>
        public static void Wait(float seconds)
        {
            for (int frame = 0; frame < Math.Round(seconds / frameTime); frame++)
                Run(Frame);
        }

        /// <summary>Takes an object and its children out of the scene, as a prefab to instantiate.</summary>
        public static GameObject Prefab(GameObject root)
        {
            scene.Remove(root);
            foreach (var child in root.transform.children)
                Prefab(child.gameObject);
            return root;
        }

        static void Frame()
        {
            Time.time += frameTime;
            StartAndUpdate(true);
            DOTween.Update(frameTime);
            foreach (var coroutine in coroutines.ToList())
                if (!coroutine.owner.gameObject.activeInHierarchy || coroutine.wait.Ready(coroutine.since) && !coroutine.Step())
                    coroutines.Remove(coroutine);
        }

        /// <summary>Calls Start on the active behaviours that have not started, and then Update if asked.</summary>
        static void StartAndUpdate(bool update)
        {
            foreach (var behaviour in scene.Where(o => o.activeInHierarchy).SelectMany(o => o.components.OfType<MonoBehaviour>()).ToList())
            {
                if (started.Add(behaviour))
                    Call(behaviour, "Start");
                if (update)
                    Call(behaviour, "Update");
            }
        }

        internal static void Call(MonoBehaviour behaviour, string method) =>
            behaviour.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                ?.Invoke(behaviour, BindingFlags.DoNotWrapExceptions, null, null, null);

        class FrameScheduler : TaskScheduler
        {
            readonly ConcurrentQueue<Task> queue = new();
            protected override void QueueTask(Task task) => queue.Enqueue(task);
            protected override bool TryExecuteTaskInline(Task task, bool taskWasPreviouslyQueued) => TryExecuteTask(task);
            protected override IEnumerable<Task> GetScheduledTasks() => queue;

            public void Drain()
            {
                while (queue.TryDequeue(out var task))
                    TryExecuteTask(task);
            }
        }
    }

    public static class Time
    {
        public static float time { get; internal set; }
        /// <summary>
        /// Always 1/32 of a second here, whereas Unity's deltaTime varies from frame to frame.
        /// </summary>
        public static float deltaTime => Player.frameTime;
    }

    public enum NetworkReachability { NotReachable, ReachableViaCarrierDataNetwork, ReachableViaLocalAreaNetwork }

    public static class Application
    {
        public static NetworkReachability internetReachability = NetworkReachability.ReachableViaLocalAreaNetwork;
        public static string persistentDataPath;
    }

    public static class Debug
    {
        public static void Log(object message) => Console.Error.WriteLine(message);
    }

    public static class Mathf
    {
        public static float Clamp01(float value) => Math.Clamp(value, 0f, 1f);
    }

    public static class Random
    {
        static readonly System.Random random = new();
        public static int Range(int minInclusive, int maxExclusive) => random.Next(minInclusive, maxExclusive);
        public static float Range(float minInclusive, float maxInclusive) => minInclusive + (float)random.NextDouble() * (maxInclusive - minInclusive);
        public static Quaternion rotation => new() { eulerAngles = new Vector3(Range(0f, 360f), Range(0f, 360f), Range(0f, 360f)) };
    }

    public record struct Vector2(float x, float y)
    {
        public static Vector2 zero => new(0, 0);
        public override string ToString() => FormattableString.Invariant($"({x:0.##}, {y:0.##})");
    }

    public record struct Vector3(float x, float y, float z)
    {
        public static Vector3 zero => new(0, 0, 0);
        public static Vector3 one => new(1, 1, 1);
        public static Vector3 operator +(Vector3 a, Vector3 b) => new(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator *(Vector3 a, float d) => new(a.x * d, a.y * d, a.z * d);
        public static implicit operator Vector3(Vector2 v) => new(v.x, v.y, 0);
        public static Vector3 Lerp(Vector3 a, Vector3 b, float t) => a + (b - a) * Mathf.Clamp01(t);
        public override string ToString() => FormattableString.Invariant($"({x:0.##}, {y:0.##}, {z:0.##})");
    }

    /// <summary>A rotation, kept as its Euler angles.</summary>
    public struct Quaternion
    {
        public Vector3 eulerAngles;
        public static Quaternion identity => default;
    }

    public record struct Color(float r, float g, float b, float a = 1)
    {
        public static Color green => new(0, 1, 0);
        public static Color white => new(1, 1, 1);
    }

    public record struct Rect(float x, float y, float width, float height);

    public class Object
    {
        public string name;

        public static GameObject Instantiate(GameObject original, Vector3 position, Quaternion rotation)
        {
            var copy = GameObject.Copy(original);
            copy.transform.position = position;
            copy.transform.rotation = rotation;
            return copy;
        }
    }

    public class GameObject : Object
    {
        internal readonly List<Component> components = new();
        public string tag = "Untagged";
        public bool activeSelf { get; private set; } = true;
        public bool activeInHierarchy => activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        public Transform transform => (Transform)components[0];

        /// <summary>A new object in the scene; a RectTransform among the components replaces its Transform.</summary>
        public GameObject(string name = "New Game Object", params Type[] components)
        {
            this.name = name;
            Player.scene.Add(this);
            Attach(components.Contains(typeof(RectTransform)) ? new RectTransform() : new Transform());
            foreach (var type in components.Where(t => t != typeof(RectTransform)))
                Attach((Component)Activator.CreateInstance(type));
        }

        internal static GameObject Copy(GameObject original)
        {
            var copy = new GameObject(original.name) { tag = original.tag, activeSelf = original.activeSelf };
            copy.components.Clear();
            foreach (var component in original.components)
                copy.Attach(component.Copy());
            foreach (var child in original.transform.children)
                Copy(child.gameObject).transform.SetParent(copy.transform, false);
            return copy;
        }

        T Attach<T>(T component) where T : Component
        {
            component.gameObject = this;
            components.Add(component);
            if (component is MonoBehaviour behaviour)
                Player.Call(behaviour, "Awake");
            return component;
        }

        public T AddComponent<T>() where T : Component, new() => Attach(new T());
        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
        public T GetComponentInChildren<T>() =>
            GetComponent<T>() ?? transform.children.Select(c => c.gameObject.GetComponentInChildren<T>()).FirstOrDefault(c => c != null);
        /// <summary>
        /// Unity also calls OnEnable or OnDisable when the state changes; this stub only sets the
        /// flag.
        /// </summary>
        public void SetActive(bool value) => activeSelf = value;
        /// <summary>
        /// An unknown tag gives an empty array here, unlike Unity, which throws for a tag not
        /// defined in the project.
        /// </summary>
        public static GameObject[] FindGameObjectsWithTag(string tag) => Player.scene.Where(o => o.tag == tag && o.activeInHierarchy).ToArray();
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T GetComponentInChildren<T>() => gameObject.GetComponentInChildren<T>();
        /// <summary>
        /// A shallow copy, so lists and other objects in fields are shared with the original.
        /// Unity's Instantiate rebuilds a copy's serialized fields instead.
        /// </summary>
        internal virtual Component Copy() => (Component)MemberwiseClone();
    }

    /// <summary>Position, Euler rotation and scale; the world position is the parent's plus the local one.</summary>
    public class Transform : Component
    {
        public Vector3 localPosition;
        public Quaternion rotation;
        public Vector3 localScale = Vector3.one;
        public Transform parent { get; private set; }
        internal List<Transform> children = new();

        public Vector3 position
        {
            // Unlike Unity, the parent's rotation and scale play no part in the world position.
            get => (parent == null ? Vector3.zero : parent.position) + localPosition;
            set => localPosition = value - (parent == null ? Vector3.zero : parent.position);
        }

        public int childCount => children.Count;
        public Transform GetChild(int index) => children[index];

        public void SetParent(Transform newParent, bool worldPositionStays = true)
        {
            var world = position;
            parent?.children.Remove(this);
            parent = newParent;
            parent?.children.Add(this);
            if (worldPositionStays)
                position = world;
        }

        public void SetSiblingIndex(int index)
        {
            parent.children.Remove(this);
            parent.children.Insert(Math.Min(index, parent.children.Count), this);
        }

        public void SetAsFirstSibling() => SetSiblingIndex(0);
        public void SetAsLastSibling() => SetSiblingIndex(int.MaxValue);

        internal override Component Copy()
        {
            var copy = (Transform)base.Copy();
            copy.parent = null;
            copy.children = new();
            return copy;
        }
    }

    public class RectTransform : Transform
    {
        /// <summary>
        /// These are independent fields here. In Unity, offsetMin, offsetMax and sizeDelta are
        /// linked views of one rectangle, so setting one changes the others.
        /// </summary>
        public Vector2 anchorMin, anchorMax, offsetMin, offsetMax, sizeDelta;
        /// <summary>
        /// The size is sizeDelta alone and the corner is always 0,0. Unity adds the anchors' share
        /// of the parent's size and places the corner by the pivot.
        /// </summary>
        public Rect rect => new(0, 0, sizeDelta.x, sizeDelta.y);
    }

    public class Camera : Component
    {
        public static Camera main => GameObject.FindGameObjectsWithTag("MainCamera").Select(o => o.GetComponent<Camera>()).FirstOrDefault();
    }

    public class Texture2D : Object
    {
        public int width, height;

        public Texture2D(int width, int height)
        {
            this.width = width;
            this.height = height;
        }

        /// <summary>Decodes a PNG or JPEG and takes its size, as Unity resizes the texture to the image.</summary>
        public bool LoadImage(byte[] data)
        {
            try
            {
                var image = ImageResult.FromMemory(data, ColorComponents.RedGreenBlueAlpha);
                (width, height) = (image.Width, image.Height);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }

    public class Sprite : Object
    {
        public Texture2D texture;
        /// <summary>
        /// Rect, pivot and pixels per unit are dropped, though Unity's sprite keeps them.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit) => new() { texture = texture };
    }

    public class SpriteRenderer : Component
    {
        public Sprite sprite;
    }

    public class MonoBehaviour : Component
    {
        public static void print(object message) => Debug.Log(message);

        /// <summary>Runs the routine up to its first yield, then a step a frame once what it waits for is ready.</summary>
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            var coroutine = new Coroutine { owner = this, routine = routine };
            if (coroutine.Step())
                Player.coroutines.Add(coroutine);
            return coroutine;
        }
    }

    /// <summary>Yielded as it is, it waits for the next frame.</summary>
    public class YieldInstruction
    {
        internal virtual bool Ready(float since) => Time.time > since;
    }

    public class WaitForSeconds : YieldInstruction
    {
        readonly float seconds;
        public WaitForSeconds(float seconds) => this.seconds = seconds;
        internal override bool Ready(float since) => Time.time >= since + seconds;
    }

    /// <summary>
    /// This resumes on the next frame here, whereas Unity resumes at the end of the same frame.
    /// </summary>
    public class WaitForEndOfFrame : YieldInstruction { }

    public class WaitUntil : YieldInstruction
    {
        readonly Func<bool> predicate;
        public WaitUntil(Func<bool> predicate) => this.predicate = predicate;
        internal override bool Ready(float since) => predicate();
    }

    public class Coroutine : YieldInstruction
    {
        internal MonoBehaviour owner;
        internal IEnumerator routine;
        internal YieldInstruction wait;
        internal float since;
        bool done;

        internal override bool Ready(float since) => done;

        internal bool Step()
        {
            done = !routine.MoveNext();
            wait = routine.Current as YieldInstruction ?? new YieldInstruction();
            since = Time.time;
            return !done;
        }
    }
}

namespace UnityEngine.UI
{
    public class Image : Component
    {
        public Sprite sprite;
        public Color color = Color.white;
    }

    public class Text : Component
    {
        public string text;
    }
}

namespace UnityEngine.Networking
{
    public class DownloadHandlerBuffer
    {
        public string text;
    }

    public class UnityWebRequestAsyncOperation : YieldInstruction { }

    /// <summary>Gets an http(s) or file:// URL for real; the request is done by the time it is yielded.</summary>
    public class UnityWebRequest : IDisposable
    {
        static readonly HttpClient client = new();
        readonly string url;
        public DownloadHandlerBuffer downloadHandler;
        public bool isNetworkError, isHttpError;
        public string error;

        public UnityWebRequest(string url) => this.url = url;

        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            try
            {
                var uri = new Uri(url);
                if (uri.IsFile)
                    downloadHandler.text = File.ReadAllText(uri.LocalPath);
                else
                {
                    using var response = client.Send(new HttpRequestMessage(HttpMethod.Get, uri));
                    isHttpError = !response.IsSuccessStatusCode;
                    error = isHttpError ? $"HTTP/1.1 {(int)response.StatusCode} {response.ReasonPhrase}" : null;
                    downloadHandler.text = new StreamReader(response.Content.ReadAsStream()).ReadToEnd();
                }
            }
            catch (Exception e)
            {
                isNetworkError = true;
                error = e.Message;
            }
            return new UnityWebRequestAsyncOperation();
        }

        /// <summary>Nothing is held once the request is done.</summary>
        public void Dispose() { }
    }
}

namespace UnityEngine.SceneManagement
{
    public static class SceneManager
    {
        /// <summary>Set by the host: builds scene N into the emptied player.</summary>
        public static Action<int> buildScene;
        internal static int? requested;

        /// <summary>As in Unity, the scene is loaded once the current call is done.</summary>
        public static void LoadScene(int sceneBuildIndex) => requested = sceneBuildIndex;
    }
}
