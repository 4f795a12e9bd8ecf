// Stand-in for the Unity engine (not the engine): time, input, logging, files, JSON, resources and
// scenes. Members marked "The host's" have no Unity API: the host uses them to play the engine's part.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;
using UnityEngine.Events;

namespace UnityEngine
{
    public static class Time
    {
        private static float frameSeconds;

        public static float timeScale { get; set; } = 1.0f;

        public static float deltaTime => frameSeconds * timeScale;

        internal static float time { get; private set; }

        internal static void Advance(float seconds)
        {
            frameSeconds = seconds;
            time += deltaTime;
        }
    }

    public enum KeyCode
    {
        Escape,
        Space
    }

    public static class Input
    {
        private static readonly HashSet<KeyCode> held = new HashSet<KeyCode>();
        private static readonly HashSet<KeyCode> pressed = new HashSet<KeyCode>();
        private static readonly HashSet<int> buttonsPressed = new HashSet<int>();

        /// <summary>Settable: the host's.</summary>
        public static Vector3 mousePosition { get; set; }

        public static bool GetKey(KeyCode key) => held.Contains(key) || pressed.Contains(key);

        public static bool GetKeyDown(KeyCode key) => pressed.Contains(key);

        public static bool GetMouseButtonDown(int button) => buttonsPressed.Contains(button);

        /// <summary>The host's: the key goes down in the next frame.</summary>
        public static void PressKey(KeyCode key) => pressed.Add(key);

        /// <summary>The host's: the key stays down until released.</summary>
        public static void HoldKey(KeyCode key, bool down)
        {
            if (down)
            {
                held.Add(key);
            }
            else
            {
                held.Remove(key);
            }
        }

        /// <summary>The host's: the mouse button goes down in the next frame.</summary>
        public static void PressMouseButton(int button) => buttonsPressed.Add(button);

        internal static void EndFrame()
        {
            pressed.Clear();
            buttonsPressed.Clear();
        }
    }

    public static class Debug
    {
        public static void Log(object message) => Console.WriteLine(message);

        public static void LogWarning(object message) => Console.WriteLine(message);
    }

    public static class Application
    {
        /// <summary>Settable: the host's.</summary>
        public static string persistentDataPath { get; set; } = Path.GetFullPath("PersistentData");

        /// <summary>
        /// The host's: one frame. Start once, then Update, on each active and enabled script, then
        /// the coroutines.
        /// </summary>
        public static void RunFrame(float seconds)
        {
            Time.Advance(seconds);
            var behaviours = GameObject.All.ToList().SelectMany(go => go.GetComponents<MonoBehaviour>()).ToList();

            foreach (var behaviour in behaviours.Where(b => !b.Started && b.isActiveAndEnabled))
            {
                behaviour.Started = true;
                behaviour.Call("Start");
            }

            foreach (var behaviour in behaviours.Where(b => b.Started && b.isActiveAndEnabled))
            {
                behaviour.Call("Update");
            }

            foreach (var behaviour in behaviours.Where(b => b.isActiveAndEnabled))
            {
                behaviour.RunCoroutines();
            }

            Input.EndFrame();
        }
    }

    /// <summary>Public fields only, as the engine does; enums by name.</summary>
    public static class JsonUtility
    {
        private static readonly JsonSerializerOptions Options = new JsonSerializerOptions
        {
            IncludeFields = true,
            Converters = { new JsonStringEnumConverter() },
            TypeInfoResolver = new DefaultJsonTypeInfoResolver { Modifiers = { FieldsOnly } }
        };

        public static string ToJson(object obj) => JsonSerializer.Serialize(obj, obj.GetType(), Options);

        public static T FromJson<T>(string json) => JsonSerializer.Deserialize<T>(json, Options);

        private static void FieldsOnly(JsonTypeInfo info)
        {
            foreach (var property in info.Properties.Where(p => !(p.AttributeProvider is FieldInfo)).ToList())
            {
                info.Properties.Remove(property);
            }
        }
    }

    public class TextAsset : Object
    {
        public TextAsset(string text)
        {
            this.text = text;
        }

        public string text { get; }
    }

    /// <summary>
    /// The text files in the build's Resources folder, and the objects the host registers. Missing
    /// art comes back as a blank placeholder of the type asked for.
    /// </summary>
    public static class Resources
    {
        private static readonly Dictionary<string, Object> registered = new Dictionary<string, Object>();

        /// <summary>The host's: what the engine would find in a Resources folder.</summary>
        public static void Register(string path, Object asset) => registered[path] = asset;

        public static T Load<T>(string path) where T : Object
        {
            if (registered.TryGetValue(path, out var asset) && asset is T found)
            {
                return found;
            }

            var folder = Path.Combine(AppContext.BaseDirectory, "Resources", Path.GetDirectoryName(path));
            var file = Directory.Exists(folder) ? Directory.GetFiles(folder, Path.GetFileName(path) + ".*").FirstOrDefault() : null;

            if (typeof(T) == typeof(TextAsset))
            {
                return file == null ? null : (T)(Object)new TextAsset(File.ReadAllText(file)) { name = path };
            }

            if (typeof(T) == typeof(GameObject))
            {
                return null;
            }

            var placeholder = (T)Activator.CreateInstance(typeof(T));
            placeholder.name = path;
            return placeholder;
        }

        public static T[] LoadAll<T>(string path) where T : Object
        {
            return registered.Where(p => p.Key.StartsWith(path)).Select(p => p.Value).OfType<T>().ToArray();
        }
    }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        internal Scene(string name)
        {
            this.name = name;
        }

        public string name { get; }
    }

    public enum LoadSceneMode
    {
        Single
    }

    /// <summary>Scenes are built by the host; a load keeps only the objects kept by DontDestroyOnLoad.</summary>
    public static class SceneManager
    {
        private static Scene active = new Scene(string.Empty);

        public static event UnityAction<Scene, LoadSceneMode> sceneLoaded;

        public static Scene GetActiveScene() => active;

        public static void LoadScene(string sceneName)
        {
            foreach (var go in GameObject.All.Where(go => go.transform.parent == null && !go.KeptOnLoad).ToList())
            {
                Object.Destroy(go);
            }

            active = new Scene(sceneName);
            sceneLoaded?.Invoke(active, LoadSceneMode.Single);
        }
    }
}
