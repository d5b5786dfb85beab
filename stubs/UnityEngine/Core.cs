// Stand-in for the game engine's core API (UnityEngine): only the members the app's scripts call,
// plus EngineLoop, through which a host (the example, the tests) does the engine's part.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    [AttributeUsage(AttributeTargets.Field)]
    public class SerializeField : Attribute { }

    [AttributeUsage(AttributeTargets.Class)]
    public class CreateAssetMenuAttribute : Attribute
    {
        public string fileName;
        public string menuName;
    }

    public enum RuntimeInitializeLoadType { AfterSceneLoad, BeforeSceneLoad, AfterAssembliesLoaded }

    [AttributeUsage(AttributeTargets.Method)]
    public class RuntimeInitializeOnLoadMethodAttribute : Attribute
    {
        /// <summary>
        /// The load type is ignored here: EngineLoop.Start calls every marked method in one pass,
        /// whereas Unity calls each at the stage its load type names.
        /// </summary>
        public RuntimeInitializeOnLoadMethodAttribute(RuntimeInitializeLoadType loadType = RuntimeInitializeLoadType.AfterSceneLoad) { }
    }

    /// <summary>
    /// This stub has no == override, so a destroyed object still compares unequal to null, unlike
    /// Unity, where a destroyed object equals null.
    /// </summary>
    public class Object
    {
        public string name;
        internal bool m_Destroyed;
        internal bool m_DontDestroyOnLoad;

        /// <summary>
        /// Destroys at once, with OnDisable and OnDestroy called before it returns; Unity only
        /// marks the object and destroys it later in the frame.
        /// </summary>
        public static void Destroy(Object obj) => EngineLoop.Destroy(obj);

        public static void DontDestroyOnLoad(Object obj)
        {
            obj.m_DontDestroyOnLoad = true;
            if (obj is Component component)
                component.gameObject.m_DontDestroyOnLoad = true;
        }

        /// <summary>
        /// As the engine's serializer leaves them: serialized fields (public or [SerializeField]) of
        /// string type start empty (it keeps no null string), of List or [Serializable] class type as
        /// new empty values.
        /// </summary>
        internal static void InitializeSerializedFields(object target, int depth = 0)
        {
            for (var type = target.GetType(); type != null && type != typeof(Object); type = type.BaseType)
                foreach (var field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (!(field.IsPublic || field.IsDefined(typeof(SerializeField))) || field.IsInitOnly || field.GetValue(target) != null)
                        continue;
                    var fieldType = field.FieldType;
                    if (fieldType == typeof(string))
                    {
                        field.SetValue(target, string.Empty);
                        continue;
                    }
                    bool list = fieldType.IsGenericType && fieldType.GetGenericTypeDefinition() == typeof(List<>);
                    bool serializable = fieldType.IsClass && fieldType.IsSerializable && !typeof(Object).IsAssignableFrom(fieldType)
                        && !fieldType.IsArray && fieldType.GetConstructor(Type.EmptyTypes) != null;
                    if (depth < 7 && (list || serializable))
                    {
                        var value = Activator.CreateInstance(fieldType);
                        if (serializable)
                            InitializeSerializedFields(value, depth + 1);
                        field.SetValue(target, value);
                    }
                }
        }
    }

    public class GameObject : Object
    {
        internal readonly List<Component> m_Components = new List<Component>();
        bool m_Active = true;
        internal string m_Scene;

        /// <summary>
        /// No Transform is added here, unlike Unity, where every GameObject has one.
        /// </summary>
        public GameObject(string name = "GameObject")
        {
            this.name = name;
            m_Scene = SceneManager.GetActiveScene().name;
            EngineLoop.s_GameObjects.Add(this);
        }

        public bool activeSelf => m_Active;

        /// <summary>
        /// Activating calls Awake (once) and OnEnable on its components, deactivating OnDisable.
        /// </summary>
        public void SetActive(bool value)
        {
            if (m_Active == value)
                return;
            // Only this object's own components are notified; the stub keeps no parent and child
            // objects, which Unity uses to carry activation down to children.
            m_Active = value;
            foreach (var component in m_Components.ToList())
                if (component is MonoBehaviour behaviour)
                    if (value)
                        behaviour.Start();
                    else
                        EngineLoop.Invoke(behaviour, "OnDisable");
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            var component = (Component)Activator.CreateInstance(type);
            component.gameObject = this;
            component.name = name;
            InitializeSerializedFields(component);
            m_Components.Add(component);
            if (m_Active && component is MonoBehaviour behaviour)
                behaviour.Start();
            return component;
        }

        public T GetComponent<T>() => m_Components.Where(c => !c.m_Destroyed).OfType<T>().FirstOrDefault();
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public T GetComponent<T>() => gameObject.GetComponent<T>();
    }

    public class Behaviour : Component { }

    public class Coroutine
    {
        internal readonly Stack<IEnumerator> m_Stack = new Stack<IEnumerator>();
        internal MonoBehaviour m_Owner;
        internal object m_Waiting;
    }

    public class MonoBehaviour : Behaviour
    {
        bool m_Awoken;
        internal bool m_Enabled;

        internal void Start()
        {
            if (!m_Awoken)
            {
                m_Awoken = true;
                EngineLoop.Invoke(this, "Awake");
            }
            if (m_Destroyed)
                return;
            m_Enabled = true;
            EngineLoop.Invoke(this, "OnEnable");
        }

        /// <summary>
        /// Runs the coroutine up to its first yield now, then a step a frame.
        /// </summary>
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            var coroutine = new Coroutine { m_Owner = this };
            coroutine.m_Stack.Push(routine);
            EngineLoop.s_Coroutines.Add(coroutine);
            EngineLoop.Step(coroutine);
            return coroutine;
        }
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject
        {
            var instance = (T)Activator.CreateInstance(typeof(T));
            instance.name = typeof(T).Name;
            InitializeSerializedFields(instance);
            EngineLoop.Invoke(instance, "Awake");
            EngineLoop.Invoke(instance, "OnEnable");
            return instance;
        }
    }

    public class YieldInstruction { }

    public sealed class WaitForEndOfFrame : YieldInstruction { }

    public class AsyncOperation : YieldInstruction
    {
        public virtual bool isDone { get; }
        /// <summary>
        /// Only 0 or 1 in this stub; Unity reports intermediate progress while the operation runs.
        /// </summary>
        public virtual float progress => isDone ? 1f : 0f;
    }

    public static class Time
    {
        public static float time { get; internal set; }
    }

    public enum RuntimePlatform { OSXEditor, OSXPlayer, WindowsPlayer, WindowsEditor, LinuxPlayer, LinuxEditor }

    public static class Application
    {
        /// <summary>Assets/StreamingAssets under the current directory, as in the editor.</summary>
        public static string streamingAssetsPath => Path.Combine(Directory.GetCurrentDirectory(), "Assets", "StreamingAssets");
        /// <summary>
        /// From the entry assembly's version, cut to three parts (1.0.0 when there is none); Unity
        /// reads the version set in the player settings.
        /// </summary>
        public static string version => (Assembly.GetEntryAssembly()?.GetName().Version ?? new Version(1, 0, 0)).ToString(3);
        /// <summary>
        /// Always LinuxPlayer in this stub, whatever the machine; Unity reports the platform it
        /// runs on.
        /// </summary>
        public static RuntimePlatform platform => RuntimePlatform.LinuxPlayer;
        public static bool runInBackground { get; set; }
        /// <summary>
        /// A fixed file under the temp folder here; Unity's log path depends on the platform and
        /// the application.
        /// </summary>
        public static string consoleLogPath => Path.Combine(Path.GetTempPath(), "Security", "Player.log");
    }

    public static class Debug
    {
        static readonly object s_Lock = new object();

        static void Write(string text)
        {
            lock (s_Lock)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(Application.consoleLogPath));
                File.AppendAllText(Application.consoleLogPath, text + Environment.NewLine);
            }
        }

        public static void Log(object message) => Write(message?.ToString());
        public static void LogException(Exception exception) => Write(exception.ToString());
    }

    public static class Mathf
    {
        public static float Lerp(float a, float b, float t) => a + (b - a) * Math.Clamp(t, 0f, 1f);
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a = 1f) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color green => new Color(0, 1, 0);
        public static Color red => new Color(1, 0, 0);
        public static Color white => new Color(1, 1, 1);
    }

    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
    }

    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }

    /// <summary>Kept in memory for the run.</summary>
    public static class PlayerPrefs
    {
        static readonly Dictionary<string, object> s_Values = new Dictionary<string, object>();
        public static float GetFloat(string key, float defaultValue = 0) => s_Values.TryGetValue(key, out var v) ? (float)v : defaultValue;
        public static int GetInt(string key, int defaultValue = 0) => s_Values.TryGetValue(key, out var v) ? (int)v : defaultValue;
        public static void SetFloat(string key, float value) => s_Values[key] = value;
        public static void SetInt(string key, int value) => s_Values[key] = value;
    }

    /// <summary>The host stands for the window: a resolution change is printed.</summary>
    public static class Screen
    {
        public static void SetResolution(int width, int height, bool fullscreen) => Console.WriteLine($"[Screen.SetResolution {width}x{height}]");
    }

    public static class QualitySettings
    {
        public static int maxQueuedFrames { get; set; }
    }

    public static class SystemInfo
    {
        /// <summary>Null, as in batch mode, unless a host that stands for a window sets it.</summary>
        public static Rendering.GraphicsDeviceType graphicsDeviceType { get; set; } = Rendering.GraphicsDeviceType.Null;
    }

    /// <summary>
    /// The engine's part, driven by a host: start, frames (time, Update, coroutines, data bindings)
    /// and destruction.
    /// </summary>
    public static class EngineLoop
    {
        internal static readonly List<GameObject> s_GameObjects = new List<GameObject>();
        internal static readonly List<Coroutine> s_Coroutines = new List<Coroutine>();
        static readonly Stopwatch s_Clock = Stopwatch.StartNew();
        static bool s_Started;

        /// <summary>Called each frame after Update and coroutines (the UI's data bindings).</summary>
        public static event Action FrameEnded;

        internal static void Invoke(object target, string method)
        {
            target.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, Type.EmptyTypes)?.Invoke(target, null);
        }

        /// <summary>Runs the [RuntimeInitializeOnLoadMethod] methods of the loaded assemblies, once.</summary>
        public static void Start()
        {
            if (s_Started)
                return;
            s_Started = true;
            foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies().Where(a => !a.IsDynamic))
                foreach (var type in assembly.GetTypes())
                    foreach (var method in type.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic))
                        if (method.IsDefined(typeof(RuntimeInitializeOnLoadMethodAttribute)))
                            method.Invoke(null, null);
        }

        public static bool HasRunningCoroutines => s_Coroutines.Count > 0;

        public static void Frame()
        {
            SceneManager.LoadPendingScene();
            Time.time = (float)s_Clock.Elapsed.TotalSeconds;
            foreach (var gameObject in s_GameObjects.ToList())
                if (gameObject.activeSelf)
                    foreach (var behaviour in gameObject.m_Components.OfType<MonoBehaviour>().Where(b => b.m_Enabled && !b.m_Destroyed).ToList())
                        Invoke(behaviour, "Update");
            foreach (var coroutine in s_Coroutines.ToList())
                if (coroutine.m_Waiting is not AsyncOperation operation || operation.isDone)
                    Step(coroutine);
            FrameEnded?.Invoke();
        }

        /// <summary>Runs frames until no coroutine runs (or the time is up).</summary>
        public static void RunUntilIdle(double seconds = 120)
        {
            var clock = Stopwatch.StartNew();
            do
            {
                Frame();
                System.Threading.Thread.Sleep(5);
            } while (HasRunningCoroutines && clock.Elapsed.TotalSeconds < seconds);
        }

        internal static void Step(Coroutine coroutine)
        {
            coroutine.m_Waiting = null;
            while (coroutine.m_Stack.Count > 0)
            {
                if (coroutine.m_Owner.m_Destroyed)
                    break;
                var top = coroutine.m_Stack.Peek();
                bool moved;
                try
                {
                    moved = top.MoveNext();
                }
                catch (Exception e)
                {
                    // An exception ends this coroutine only.
                    Debug.LogException(e);
                    break;
                }
                if (!moved)
                {
                    coroutine.m_Stack.Pop();
                    continue;
                }
                if (top.Current is IEnumerator nested)
                {
                    coroutine.m_Stack.Push(nested);
                    continue;
                }
                // Any yielded value other than a nested enumerator, WaitForEndOfFrame included,
                // resumes at the next Frame call, and an AsyncOperation only once it is done;
                // Unity resumes WaitForEndOfFrame at the end of the same frame.
                coroutine.m_Waiting = top.Current;
                return;
            }
            s_Coroutines.Remove(coroutine);
        }

        internal static void Destroy(Object obj)
        {
            if (obj == null || obj.m_Destroyed)
                return;
            if (obj is GameObject gameObject)
            {
                foreach (var component in gameObject.m_Components.ToList())
                    Destroy(component);
                s_GameObjects.Remove(gameObject);
            }
            if (obj is MonoBehaviour behaviour && behaviour.m_Enabled)
            {
                behaviour.m_Enabled = false;
                Invoke(behaviour, "OnDisable");
            }
            obj.m_Destroyed = true;
            Invoke(obj, "OnDestroy");
            s_Coroutines.RemoveAll(c => c.m_Owner == obj);
        }

        /// <summary>Calls OnApplicationQuit on every live behaviour.</summary>
        public static void Quit()
        {
            foreach (var gameObject in s_GameObjects.ToList())
                foreach (var behaviour in gameObject.m_Components.OfType<MonoBehaviour>().Where(b => !b.m_Destroyed).ToList())
                    Invoke(behaviour, "OnApplicationQuit");
        }
    }
}

namespace UnityEngine.Rendering
{
    public enum GraphicsDeviceType { Null = 4, OpenGLCore = 17, Metal = 16, Direct3D11 = 2, Vulkan = 21 }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        public string name { get; internal set; }
    }

    /// <summary>
    /// Scenes are built by the host, which registers how (RegisterScene). Loading one, at the next
    /// frame as in the engine, destroys the current one's objects.
    /// </summary>
    public static class SceneManager
    {
        static readonly Dictionary<string, Action> s_Builders = new Dictionary<string, Action>();
        static Scene s_Active = new Scene { name = "" };
        static string s_Pending;

        public static void RegisterScene(string name, Action build) => s_Builders[name] = build;

        public static Scene GetActiveScene() => s_Active;

        public static void LoadScene(string sceneName)
        {
            if (!s_Builders.ContainsKey(sceneName))
                throw new ArgumentException($"Scene '{sceneName}' couldn't be loaded because it has not been registered.");
            s_Pending = sceneName;
        }

        internal static void LoadPendingScene()
        {
            if (s_Pending == null)
                return;
            var name = s_Pending;
            s_Pending = null;
            foreach (var gameObject in EngineLoop.s_GameObjects.Where(g => !g.m_DontDestroyOnLoad).ToList())
                Object.Destroy(gameObject);
            s_Active = new Scene { name = name };
            s_Builders[name]();
        }
    }
}
