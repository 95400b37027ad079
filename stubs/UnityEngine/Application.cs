// Stand-in for the Unity engine (no Unity on these machines): Application, Screen, Debug, PlayerPrefs
// (kept in a file), scene reloads and JsonUtility, written from the way src/ calls them.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.Json;

namespace UnityEngine
{
    public static class Application
    {
        /// <summary>
        /// Always true in this stub, whereas Unity reports false in the editor outside play mode.
        /// </summary>
        public static bool isPlaying => true;
        public static bool quitRequested { get; private set; }
        // UNITY_PERSISTENT_DATA_PATH points it elsewhere (the tests use a temp folder).
        public static string persistentDataPath =>
            Environment.GetEnvironmentVariable("UNITY_PERSISTENT_DATA_PATH") is string p && p != ""
                ? p : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".local", "share", "ferry");
        /// <summary>
        /// Quit only sets quitRequested here and the program runs on, while Unity's
        /// Application.Quit shuts the player down; ResetQuit has no counterpart in Unity.
        /// </summary>
        public static void Quit() => quitRequested = true;
        public static void ResetQuit() => quitRequested = false;
    }

    public enum FullScreenMode { ExclusiveFullScreen, FullScreenWindow, MaximizedWindow, Windowed }

    public static class Screen
    {
        /// <summary>
        /// Screen size is settable here and starts at a fixed 1920x1080, while Unity's Screen.width
        /// and Screen.height are read-only and report the actual window or display.
        /// </summary>
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
        public static FullScreenMode fullScreenMode { get; set; } = FullScreenMode.FullScreenWindow;
    }

    public static class Debug
    {
        public static Action<string> output = s => Console.Error.WriteLine(s);
        public static void LogWarning(object message) => output("warning: " + message);
        public static void LogError(object message) => output("error: " + message);
        public static void LogException(Exception e) => output("exception: " + e);
    }

    public static class PlayerPrefs
    {
        static Dictionary<string, string> values;
        static string FilePath => Path.Combine(Application.persistentDataPath, "prefs.txt");
        static Dictionary<string, string> Values
        {
            get
            {
                if (values != null) return values;
                values = new Dictionary<string, string>();
                if (File.Exists(FilePath))
                    foreach (string line in File.ReadAllLines(FilePath))
                    {
                        int i = line.IndexOf('=');
                        if (i > 0) values[line.Substring(0, i)] = line.Substring(i + 1);
                    }
                return values;
            }
        }
        public static bool HasKey(string key) => Values.ContainsKey(key);
        public static int GetInt(string key, int def = 0) => Values.TryGetValue(key, out string v) && int.TryParse(v, NumberStyles.Integer, CultureInfo.InvariantCulture, out int i) ? i : def;
        public static float GetFloat(string key, float def = 0f) => Values.TryGetValue(key, out string v) && float.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out float f) ? f : def;
        public static void SetInt(string key, int value) => Values[key] = value.ToString(CultureInfo.InvariantCulture);
        public static void SetFloat(string key, float value) => Values[key] = value.ToString("R", CultureInfo.InvariantCulture);
        /// <summary>
        /// Only Save writes prefs.txt in this stub, while Unity also writes PlayerPrefs to disk by
        /// itself when the application quits.
        /// </summary>
        public static void Save()
        {
            Directory.CreateDirectory(Application.persistentDataPath);
            File.WriteAllLines(FilePath, Values.Select(kv => kv.Key + "=" + kv.Value));
        }
        // Forgets what was read, so the next read takes the file again (a new start).
        public static void Reload() => values = null;
    }

    public static class JsonUtility
    {
        const BindingFlags Flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

        static IEnumerable<FieldInfo> Fields(Type t) => t.GetFields(Flags).Where(f =>
            !f.IsDefined(typeof(NonSerializedAttribute)) && (f.IsPublic || f.IsDefined(typeof(SerializeField)) || t.Namespace == "UnityEngine") && Serializable(f.FieldType));
        static bool Serializable(Type t) => t.IsPrimitive || t.IsEnum || t == typeof(string) || (t.IsArray && t.GetArrayRank() == 1 && Serializable(t.GetElementType()))
            || (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>) && Serializable(t.GetGenericArguments()[0]))
            || (!typeof(Object).IsAssignableFrom(t) && (t.IsDefined(typeof(SerializableAttribute)) || (t.IsValueType && t.Namespace == "UnityEngine")));

        public static string ToJson(object obj) => ToJson(obj, false);
        public static string ToJson(object obj, bool prettyPrint)
        {
            if (obj == null) return "";
            var ms = new MemoryStream();
            using (var w = new Utf8JsonWriter(ms, new JsonWriterOptions { Indented = prettyPrint, Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping }))
                WriteObject(w, obj, obj.GetType());
            return Encoding.UTF8.GetString(ms.ToArray());
        }

        static void WriteObject(Utf8JsonWriter w, object obj, Type t)
        {
            w.WriteStartObject();
            foreach (FieldInfo f in Fields(t)) { w.WritePropertyName(f.Name); Write(w, obj == null ? null : f.GetValue(obj), f.FieldType); }
            w.WriteEndObject();
        }
        static void Write(Utf8JsonWriter w, object v, Type t)
        {
            if (t == typeof(string)) w.WriteStringValue((string)v ?? "");
            else if (t == typeof(bool)) w.WriteBooleanValue((bool)v);
            else if (t.IsEnum) w.WriteNumberValue(Convert.ToInt64(v));
            else if (t == typeof(float)) w.WriteNumberValue((float)v);
            else if (t == typeof(double)) w.WriteNumberValue((double)v);
            else if (t.IsPrimitive) w.WriteNumberValue(Convert.ToDecimal(v));
            else if (t.IsArray || t.IsGenericType)
            {
                Type e = t.IsArray ? t.GetElementType() : t.GetGenericArguments()[0];
                w.WriteStartArray();
                if (v != null) foreach (object item in (IEnumerable)v) Write(w, item, e);
                w.WriteEndArray();
            }
            else WriteObject(w, v, t);
        }

        public static T FromJson<T>(string json) => (T)FromJson(json, typeof(T));
        public static object FromJson(string json, Type type)
        {
            if (string.IsNullOrEmpty(json)) return null;
            JsonDocument doc;
            try { doc = JsonDocument.Parse(json); }
            catch (JsonException e) { throw new ArgumentException("JSON parse error: " + e.Message); }
            using (doc)
            {
                if (doc.RootElement.ValueKind != JsonValueKind.Object) throw new ArgumentException("JSON must represent an object type.");
                return Read(doc.RootElement, type, null);
            }
        }

        static object Read(JsonElement e, Type t, object current)
        {
            if (t == typeof(string)) return e.ValueKind == JsonValueKind.String ? e.GetString() : current;
            if (t == typeof(bool)) return e.ValueKind == JsonValueKind.True;
            if (t.IsEnum) return Enum.ToObject(t, e.GetInt64());
            if (t == typeof(float)) return e.GetSingle();
            if (t.IsPrimitive) return Convert.ChangeType(e.GetDouble(), t, CultureInfo.InvariantCulture);
            if (t.IsArray || t.IsGenericType)
            {
                Type et = t.IsArray ? t.GetElementType() : t.GetGenericArguments()[0];
                var items = e.EnumerateArray().Select(x => Read(x, et, null)).ToList();
                if (t.IsArray) { Array a = Array.CreateInstance(et, items.Count); for (int i = 0; i < items.Count; i++) a.SetValue(items[i], i); return a; }
                var list = (IList)Activator.CreateInstance(t);
                foreach (object item in items) list.Add(item);
                return list;
            }
            object obj = current ?? Activator.CreateInstance(t, true);
            foreach (FieldInfo f in Fields(t))
                if (e.TryGetProperty(f.Name, out JsonElement v)) f.SetValue(obj, Read(v, f.FieldType, f.GetValue(obj)));
            return obj;
        }
    }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        public int buildIndex { get; internal set; }
        public string name { get; internal set; }
    }

    public static class SceneManager
    {
        // The start program hands in the code that builds the scene; LoadScene destroys the scene's
        // objects and builds it again at the end of the frame, as the engine does.
        public static Action builder;
        public static bool reloadPending { get; private set; }
        /// <summary>
        /// A fixed scene with index 0 named Main, whatever was loaded; Unity returns the scene that
        /// is actually active.
        /// </summary>
        public static Scene GetActiveScene() => new Scene { buildIndex = 0, name = "Main" };
        /// <summary>
        /// The index or name is ignored in both overloads, and nothing is loaded until
        /// SceneManager.Reload runs and rebuilds the one scene through builder; Unity loads the
        /// scene that was asked for.
        /// </summary>
        public static void LoadScene(int buildIndex) => reloadPending = true;
        public static void LoadScene(string name) => reloadPending = true;
        public static void Reload()
        {
            reloadPending = false;
            Engine.Unload();
            builder?.Invoke();
        }
    }
}
