// Stand-in for the engine's static services: Random, PlayerPrefs (kept in PlayerPrefs.json in the
// working directory), JsonUtility (public fields), Resources (what the host registers through
// EngineLoop.RegisterResource), ScriptableObject, the webcam list (EngineLoop.AddWebCamDevice)
// and Terrain (flat ground).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization.Metadata;

namespace UnityEngine
{
    public static class Random
    {
        private static readonly System.Random generator = new System.Random();

        /// <summary>A number from 0 to 1, both included.</summary>
        public static float value => (float)(generator.Next(0, 16777217) / 16777216.0);

        /// <summary>An int from min to max, max excluded (min when max is not above it).</summary>
        public static int Range(int minInclusive, int maxExclusive) => maxExclusive > minInclusive ? generator.Next(minInclusive, maxExclusive) : minInclusive;

        /// <summary>A float from min to max, both included.</summary>
        public static float Range(float minInclusive, float maxInclusive) => minInclusive + (maxInclusive - minInclusive) * value;
    }

    public static class PlayerPrefs
    {
        private const string FileName = "PlayerPrefs.json";
        private static Dictionary<string, object> values;

        private static Dictionary<string, object> Values
        {
            get
            {
                if (values != null) return values;
                values = new Dictionary<string, object>();
                if (!File.Exists(FileName)) return values;
                foreach (var entry in JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(File.ReadAllText(FileName)))
                {
                    values[entry.Key] = entry.Value.ValueKind == JsonValueKind.Number ? entry.Value.GetInt32() : (object)entry.Value.GetString();
                }
                return values;
            }
        }

        public static bool HasKey(string key) => Values.ContainsKey(key);

        public static int GetInt(string key) => Values.TryGetValue(key, out var v) && v is int i ? i : 0;

        public static void SetInt(string key, int value) => Values[key] = value;

        public static string GetString(string key) => GetString(key, "");

        public static string GetString(string key, string defaultValue) => Values.TryGetValue(key, out var v) && v is string s ? s : defaultValue;

        public static void SetString(string key, string value) => Values[key] = value;

        public static void Save()
        {
            if (values != null) File.WriteAllText(FileName, JsonSerializer.Serialize(values));
        }
    }

    public static class JsonUtility
    {
        // Public fields only, as the engine writes them; properties are left out.
        private static readonly JsonSerializerOptions options = new JsonSerializerOptions
        {
            IncludeFields = true,
            TypeInfoResolver = new DefaultJsonTypeInfoResolver
            {
                Modifiers =
                {
                    info =>
                    {
                        if (info.Kind != JsonTypeInfoKind.Object) return;
                        foreach (var p in info.Properties.Where(p => !(p.AttributeProvider is System.Reflection.FieldInfo)).ToArray()) info.Properties.Remove(p);
                    },
                },
            },
        };

        public static string ToJson(object obj) => obj == null ? "" : JsonSerializer.Serialize(obj, obj.GetType(), options);

        public static T FromJson<T>(string json) => string.IsNullOrEmpty(json) ? default : JsonSerializer.Deserialize<T>(json, options);
    }

    public static class Resources
    {
        internal static readonly Dictionary<string, Object> registered = new Dictionary<string, Object>();

        public static Object Load(string path, Type systemTypeInstance) =>
            registered.TryGetValue(path, out var asset) && systemTypeInstance.IsInstanceOfType(asset) ? asset : null;

        public static T Load<T>(string path) where T : Object => Load(path, typeof(T)) as T;
    }

    public class ScriptableObject : Object { }

    public struct WebCamDevice
    {
        public string name { get; internal set; }
    }

    public static class WebCamTexture
    {
        internal static readonly List<WebCamDevice> registered = new List<WebCamDevice>();

        /// <summary>The cameras registered with EngineLoop.AddWebCamDevice; empty until then.</summary>
        public static WebCamDevice[] devices
        {
            get { lock (registered) return registered.ToArray(); }
        }
    }

    public class Terrain : Behaviour
    {
        /// <summary>The first active terrain of the scene.</summary>
        public static Terrain activeTerrain => Object.FindObjectOfType<Terrain>();

        /// <summary>The ground is flat: every point lies at height 0 in the terrain's space.</summary>
        public float SampleHeight(Vector3 worldPosition) => 0f;
    }
}
