// Stand-in for the Unity engine: values, plain holders and the static services the scripts call.
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;

namespace UnityEngine
{
    [AttributeUsage(AttributeTargets.Field)]
    public class SerializeField : Attribute { }

    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public static Vector2 zero => new Vector2(0, 0);
        public static Vector2 Lerp(Vector2 a, Vector2 b, float t) => new Vector2(a.x + (b.x - a.x) * t, a.y + (b.y - a.y) * t);
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public void Scale(Vector3 scale) { x *= scale.x; y *= scale.y; z *= scale.z; }
    }

    public struct Rect
    {
        public float width, height;
    }

    public static class Mathf
    {
        public static float Max(float a, float b) => Math.Max(a, b);
        public static int Max(int a, int b) => Math.Max(a, b);
        public static int FloorToInt(float f) => (int)Math.Floor(f);
    }

    public static class Time
    {
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; }
    }

    public static class Input
    {
        internal static string key;
        public static bool GetKeyDown(string name) => name == key;
    }

    public static class Debug
    {
        public static void Log(object message) => Console.WriteLine(message);
        public static void LogError(object message) => Console.WriteLine("Error: " + message);
    }

    public static class Cursor
    {
        /// <summary>
        /// This is only a field here, and setting it hides nothing, unlike Unity, where false hides
        /// the cursor.
        /// </summary>
        public static bool visible = true;
    }

    public static class Application
    {
        public static bool runInBackground;
        public static void Quit() => Engine.quit = true;
    }

    public static class JsonUtility
    {
        /// <summary>
        /// Json.NET stands in here. It also reads and writes public properties, which Unity's
        /// JsonUtility skips.
        /// </summary>
        public static T FromJson<T>(string json) => JsonConvert.DeserializeObject<T>(json);
        public static string ToJson(object obj) => JsonConvert.SerializeObject(obj);
    }

    public class WaitForSeconds
    {
        internal readonly float seconds;
        public WaitForSeconds(float seconds) { this.seconds = seconds; }
    }

    public class AnimationCurve
    {
        float time0, value0, time1, value1;

        public static AnimationCurve Linear(float timeStart, float valueStart, float timeEnd, float valueEnd) =>
            new AnimationCurve { time0 = timeStart, value0 = valueStart, time1 = timeEnd, value1 = valueEnd };

        public float Evaluate(float time) => value0 + (value1 - value0) * Math.Min(1, Math.Max(0, (time - time0) / (time1 - time0)));
    }

    public static class Shader
    {
        internal static readonly List<string> names = new List<string>();

        public static int PropertyToID(string name)
        {
            if (!names.Contains(name)) names.Add(name);
            return names.IndexOf(name);
        }
    }

    public class Material
    {
        readonly Dictionary<string, float> floats = new Dictionary<string, float>();
        public void SetFloat(string name, float value) => floats[name] = value;
        public void SetFloat(int nameID, float value) => floats[Shader.names[nameID]] = value;
        public float GetFloat(string name) => floats.TryGetValue(name, out float value) ? value : 0;
        public override string ToString() => string.Concat(floats.Select(f => $" {f.Key}={f.Value:0.00}"));
    }

    public class SpriteRenderer : Component
    {
        public Material material { get; } = new Material();
        internal override string Describe() => material.ToString();
    }

    public enum TextureFormat { RGBA32 }

    public class Texture2D : Object
    {
        public int width { get; }
        public int height { get; }
        byte[] data;

        /// <summary>
        /// The format and mipChain are ignored, and Apply does nothing. LoadRawTextureData keeps
        /// the array as given without checking its size, whereas Unity throws when too little data
        /// is given.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) { this.width = width; this.height = height; }
        public void LoadRawTextureData(byte[] data) => this.data = data;
        public byte[] GetRawTextureData() => data;
        public void Apply() { }
    }
}
