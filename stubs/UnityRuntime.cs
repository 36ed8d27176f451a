// Stand-in for Unity's UnityEngine runtime services (Screen, Application, PlayerPrefs, Time, Input,
// KeyCode, Event) and UnityEngine.SceneManagement, written for this plugin's calls; not Unity.
// Time and keys move only when the host steps a frame (Frames.Step).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using UnityEngine.Events;

namespace UnityEngine
{
    public static class Screen
    {
        public static int width { get; set; } = 1920; // host side: settable
        public static int height { get; set; } = 1080; // host side: settable
        public static Rect safeArea => new Rect(0f, 0f, width, height);
    }

    public enum RuntimePlatform { OSXPlayer = 1, WindowsPlayer = 2, LinuxPlayer = 13 }

    public static class Application
    {
        public static RuntimePlatform platform => OperatingSystem.IsWindows() ? RuntimePlatform.WindowsPlayer
            : OperatingSystem.IsMacOS() ? RuntimePlatform.OSXPlayer : RuntimePlatform.LinuxPlayer;
        // host side: settable; the default is Unity's Linux parent folder for player data.
        public static string persistentDataPath { get; set; } =
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "unity3d");
        public static event Action quitting;

        /// <summary>
        /// Raises quitting, then saves PlayerPrefs as Unity does on exit. Ending the process is the host's.
        /// </summary>
        public static void Quit()
        {
            quitting?.Invoke();
            PlayerPrefs.Save();
        }
    }

    /// <summary>
    /// Integer preferences, kept in "PlayerPrefs.txt" (key, tab, value a line) under persistentDataPath.
    /// </summary>
    public static class PlayerPrefs
    {
        static Dictionary<string, int> values;
        static string loadedFrom;

        static string Store => Path.Combine(Application.persistentDataPath, "PlayerPrefs.txt");

        static Dictionary<string, int> Values()
        {
            if (values != null && loadedFrom == Store) return values;
            loadedFrom = Store;
            values = new Dictionary<string, int>();
            if (!File.Exists(loadedFrom)) return values;
            foreach (string line in File.ReadAllLines(loadedFrom))
            {
                int tab = line.LastIndexOf('\t');
                if (tab > 0 && int.TryParse(line.Substring(tab + 1), NumberStyles.Integer, CultureInfo.InvariantCulture, out int value))
                    values[line.Substring(0, tab)] = value;
            }
            return values;
        }

        public static bool HasKey(string key) => Values().ContainsKey(key);
        public static void SetInt(string key, int value) => Values()[key] = value;
        public static void DeleteKey(string key) => Values().Remove(key);

        public static void Save()
        {
            if (values == null) return;
            Directory.CreateDirectory(Path.GetDirectoryName(loadedFrom));
            var lines = new List<string>();
            foreach (var pair in values) lines.Add(pair.Key + "\t" + pair.Value.ToString(CultureInfo.InvariantCulture));
            File.WriteAllLines(loadedFrom, lines);
        }
    }

    public static class Time
    {
        public static float realtimeSinceStartup { get; private set; }
        public static float unscaledTime { get; private set; }
        public static float time { get; private set; }
        public static float unscaledDeltaTime { get; private set; }
        public static float deltaTime { get; private set; }
        public static int frameCount { get; internal set; }

        internal static void Advance(float seconds)
        {
            realtimeSinceStartup += seconds;
            unscaledTime += seconds;
            time += seconds;
            unscaledDeltaTime = deltaTime = seconds;
        }
    }

    public static class Input
    {
        static readonly HashSet<KeyCode> pressed = new HashSet<KeyCode>();

        public static bool GetKeyDown(KeyCode key) => pressed.Contains(key);
        public static bool GetKey(KeyCode key) => pressed.Contains(key);
        public static void Press(KeyCode key) => pressed.Add(key); // host side: down and held for the next frame step
        internal static void EndFrame() => pressed.Clear();
    }

    public enum KeyCode
    {
        None = 0, Backspace = 8, Return = 13, Escape = 27, Space = 32,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        KeypadEnter = 271, UpArrow = 273, DownArrow = 274, RightArrow = 275, LeftArrow = 276,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12, F13, F14, F15
    }

    /// <summary>
    /// A key event as an input field receives it.
    /// </summary>
    public class Event
    {
        public KeyCode keyCode { get; set; }
        public char character { get; set; }
    }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        internal Scene(int handle, string name) { this.handle = handle; this.name = name; }
        public int handle { get; }
        public string name { get; }
    }

    public enum LoadSceneMode { Single, Additive }

    public static class SceneManager
    {
        static int handles = 1;
        static Scene active = new Scene(handles, "");

        public static event UnityAction<Scene, LoadSceneMode> sceneLoaded;
        public static Scene GetActiveScene() => active;

        /// <summary>
        /// host side: a new scene handle (active when Single) and sceneLoaded; no objects are loaded or unloaded.
        /// </summary>
        public static void LoadScene(string sceneName, LoadSceneMode mode = LoadSceneMode.Single)
        {
            var scene = new Scene(++handles, sceneName);
            if (mode == LoadSceneMode.Single) active = scene;
            sceneLoaded?.Invoke(scene, mode);
        }
    }
}
