// Stand-in for the Unity engine (with HDRP, VFX, Audio, Networking and Netcode): a plain engine that keeps live
// objects, runs frames when the host calls Engine.Step, plays audio as a state machine and reads image and audio headers.
using System;
using System.Buffers.Binary;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using UnityEngine.Audio;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum HideFlags { None, HideAndDontSave }
    public enum TextureFormat { RGBA32 }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum AudioType { MPEG, OGGVORBIS, WAV }
    public enum AudioRolloffMode { Logarithmic, Linear, Custom }
    public enum AudioSourceCurveType { CustomRolloff }

    // The host's frame loop, which Unity runs itself: Start once, coroutines, LateUpdate, then audio playback.
    public static class Engine
    {
        internal static readonly List<(MonoBehaviour owner, Stack<IEnumerator> stack)> Coroutines = [];

        /// <summary>
        /// Unlike Unity, which calls Update before LateUpdate and calls Start only on enabled
        /// behaviours, this loop calls no Update and starts disabled behaviours too.
        /// </summary>
        public static void Step(float dt)
        {
            Time.deltaTime = dt; Time.time += dt;
            while (Object.Live.OfType<MonoBehaviour>().FirstOrDefault(b => !b.started) is { } b) { b.started = true; Call(b, "Start"); }
            foreach (var c in Coroutines.ToArray()) if (!c.owner || !Advance(c.stack)) Coroutines.Remove(c);
            foreach (var b in Object.Live.OfType<Behaviour>().Where(b => b.enabled).ToArray()) if (b) Call(b, "LateUpdate");
            foreach (var s in Object.Live.OfType<AudioSource>()) s.Advance(dt);
        }

        // Runs a coroutine to its next plain yield; a yielded IEnumerator runs to its end first.
        private static bool Advance(Stack<IEnumerator> stack)
        {
            while (stack.Count > 0)
            {
                if (!stack.Peek().MoveNext()) stack.Pop();
                else if (stack.Peek().Current is IEnumerator inner) stack.Push(inner);
                else return true;
            }
            return false;
        }

        internal static void Call(object o, string method) =>
            o.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null)?.Invoke(o, null);
    }

    public static class Time { public static float time, deltaTime; }

    public class Object
    {
        internal static readonly List<Object> Live = [];
        private bool destroyed;
        public Object() => Live.Add(this);
        public virtual string name { get; set; }
        public HideFlags hideFlags;
        /// <summary>
        /// Destroys at once, so the object tests false right after the call; Unity waits until the
        /// end of the frame.
        /// </summary>
        public static void Destroy(Object o) { if (o) o.OnDestroyed(); }
        /// <summary>
        /// Does nothing, since the stub has no scene loads that would unload objects.
        /// </summary>
        public static void DontDestroyOnLoad(Object o) { }
        private protected virtual void OnDestroyed() { destroyed = true; Live.Remove(this); }
        public static implicit operator bool(Object o) => o is { destroyed: false };
        public static bool operator ==(Object a, Object b) => a ? ReferenceEquals(a, b) : !b;
        public static bool operator !=(Object a, Object b) => !(a == b);
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = [];
        public GameObject(string name) { this.name = name; transform = AddComponent<Transform>(); }
        public Transform transform { get; }
        public T AddComponent<T>() where T : Component, new() { var c = new T { gameObject = this }; components.Add(c); Engine.Call(c, "Awake"); return c; }
        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();

        private protected override void OnDestroyed()
        {
            base.OnDestroyed();
            foreach (var c in components.ToArray()) Destroy(c);
            foreach (var g in Live.OfType<GameObject>().Where(g => g.transform.parent == transform).ToArray()) Destroy(g);
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T[] GetComponents<T>() => gameObject.components.OfType<T>().ToArray();
        public T[] GetComponentsInChildren<T>(bool includeInactive) => Live.OfType<T>().Where(c => c is Component k && k.transform.IsChildOf(transform)).ToArray();
        private protected override void OnDestroyed() { base.OnDestroyed(); gameObject.components.Remove(this); Engine.Call(this, "OnDestroy"); }
    }

    public class Transform : Component
    {
        public Vector3 position;
        public Quaternion rotation = Quaternion.identity;
        public Transform parent;
        public Vector3 right => rotation * new Vector3(1, 0, 0);
        public Vector3 up => rotation * Vector3.up;
        public Vector3 forward => rotation * new Vector3(0, 0, 1);
        public bool IsChildOf(Transform p) => this == p || parent != null && parent.IsChildOf(p);
    }

    /// <summary>
    /// A plain field here: setting it calls no OnEnable or OnDisable, as Unity's property does.
    /// </summary>
    public class Behaviour : Component { public bool enabled = true; }
    public class MonoBehaviour : Behaviour
    {
        internal bool started;
        /// <summary>
        /// Unity runs the routine to its first yield inside StartCoroutine; here it first moves at
        /// the next Engine.Step.
        /// </summary>
        public void StartCoroutine(IEnumerator routine) => Engine.Coroutines.Add((this, new Stack<IEnumerator>([routine])));
    }

    /// <summary>
    /// Gives any live camera, even a disabled one, where Unity gives the first enabled camera
    /// tagged MainCamera.
    /// </summary>
    public class Camera : Behaviour { public static Camera main => Object.Live.OfType<Camera>().FirstOrDefault(); }
    public class Renderer : Component { public bool enabled = true; public Material sharedMaterial; }
    public class MeshRenderer : Renderer { public ShadowCastingMode shadowCastingMode; }
    public class MeshFilter : Component { public Mesh sharedMesh; }
    public struct Bounds { public Vector3 size; }

    public class Mesh : Object
    {
        public Vector3[] vertices, normals;
        public Vector2[] uv;
        public int[] triangles;
        public Bounds bounds;
        public void MarkDynamic() { }

        public void RecalculateBounds()
        {
            Vector3 lo = vertices[0], hi = lo;
            foreach (var v in vertices)
            {
                lo = new Vector3(MathF.Min(lo.x, v.x), MathF.Min(lo.y, v.y), MathF.Min(lo.z, v.z));
                hi = new Vector3(MathF.Max(hi.x, v.x), MathF.Max(hi.y, v.y), MathF.Max(hi.z, v.z));
            }
            bounds = new Bounds { size = hi - lo };
        }
    }

    public class Shader : Object
    {
        public Shader(string name) => this.name = name;
        /// <summary>
        /// Finds only shaders made with the constructor, which Unity's Shader lacks; Unity looks up
        /// the shaders included in the build.
        /// </summary>
        public static Shader Find(string name) => Live.OfType<Shader>().FirstOrDefault(s => s.name == name);
    }

    public class Material : Object
    {
        private readonly HashSet<string> keywords = [];
        private readonly Dictionary<string, object> properties = [];
        public Shader shader;
        public Material(Shader shader) => this.shader = shader;
        public Material(Material m) { shader = m.shader; name = m.name; keywords = [.. m.keywords]; properties = new(m.properties); }
        public void EnableKeyword(string keyword) => keywords.Add(keyword);
        public bool IsKeywordEnabled(string keyword) => keywords.Contains(keyword);
        /// <summary>
        /// True only for names set through a Set call; Unity's answers whether the shader declares
        /// the property.
        /// </summary>
        public bool HasProperty(string name) => properties.ContainsKey(name);
        public void SetFloat(string name, float value) => properties[name] = value;
        public void SetColor(string name, Color value) => properties[name] = value;
        public void SetTexture(string name, Texture2D value) => properties[name] = value;
        public void SetTextureScale(string name, Vector2 value) => properties[name + "_Scale"] = value;
        public void SetTextureOffset(string name, Vector2 value) => properties[name + "_Offset"] = value;
    }

    public class Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : Object
    {
        public int width = width, height = height, anisoLevel;
        public TextureWrapMode wrapMode;
        public FilterMode filterMode;
        /// <summary>
        /// Compress and Apply do nothing here; Unity's change the texture format and upload the
        /// pixels.
        /// </summary>
        public void Compress(bool highQuality) { }
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { }
    }

    public static class ImageConversion
    {
        // Reads the size from a PNG's IHDR header; pixels are not decoded.
        public static bool LoadImage(Texture2D tex, byte[] data, bool markNonReadable)
        {
            if (data.Length < 24 || Encoding.ASCII.GetString(data, 1, 3) != "PNG") return false;
            tex.width = BinaryPrimitives.ReadInt32BigEndian(data.AsSpan(16));
            tex.height = BinaryPrimitives.ReadInt32BigEndian(data.AsSpan(20));
            return true;
        }
    }

    public static class Resources { public static T[] FindObjectsOfTypeAll<T>() => Object.Live.OfType<T>().ToArray(); }

    public class AsyncOperation { }
    public class AnimationCurve { }
    public class AudioClip : Object { public float length; }
    public class AudioLowPassFilter : Behaviour { public float cutoffFrequency; }

    public class AudioSource : Behaviour
    {
        private bool paused;
        private AnimationCurve rolloffCurve;
        public bool playOnAwake, loop, mute;
        public float volume = 1, spatialBlend, spread, dopplerLevel, minDistance, maxDistance, reverbZoneMix, time;
        public int priority;
        public AudioClip clip;
        public AudioMixerGroup outputAudioMixerGroup;
        public AudioRolloffMode rolloffMode;
        public bool isPlaying { get; private set; }
        public void Play() { isPlaying = clip != null; paused = false; }
        public void Pause() { paused = isPlaying; isPlaying = false; }
        public void UnPause() { isPlaying |= paused; paused = false; }
        public void Stop() { isPlaying = paused = false; time = 0; }
        public void SetCustomCurve(AudioSourceCurveType type, AnimationCurve curve) => rolloffCurve = curve;
        public AnimationCurve GetCustomCurve(AudioSourceCurveType type) => rolloffCurve;

        internal void Advance(float dt)
        {
            if (!isPlaying) return;
            time += dt;
            if (time < clip.length) return;
            if (loop) time %= clip.length;
            else Stop();
        }
    }

    public struct Color { public float r, g, b, a; public static Color white => new() { r = 1, g = 1, b = 1, a = 1 }; }

    public struct Vector2(float x, float y)
    {
        public float x = x, y = y;
        public static Vector2 zero => new(0, 0);
        public static Vector2 one => new(1, 1);
    }

    public struct Vector3(float x, float y, float z)
    {
        public float x = x, y = y, z = z;
        public static Vector3 up => new(0, 1, 0);
        public float sqrMagnitude => x * x + y * y + z * z;
        public static Vector3 operator +(Vector3 a, Vector3 b) => new(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator -(Vector3 a) => new(-a.x, -a.y, -a.z);
        public static Vector3 operator *(Vector3 a, float d) => new(a.x * d, a.y * d, a.z * d);
        public static Vector3 Lerp(Vector3 a, Vector3 b, float t) => a + (b - a) * Mathf.Clamp01(t);
        public static Vector3 Cross(Vector3 a, Vector3 b) => new(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);
        public override string ToString() => $"({x:0.0}, {y:0.0}, {z:0.0})";
    }

    public struct Quaternion(float x, float y, float z, float w)
    {
        public float x = x, y = y, z = z, w = w;
        public static Quaternion identity => new(0, 0, 0, 1);

        public static Quaternion AngleAxis(float angle, Vector3 axis)
        {
            Vector3 a = axis * (1f / MathF.Sqrt(axis.sqrMagnitude));
            float half = angle * MathF.PI / 360f, s = MathF.Sin(half);
            return new Quaternion(a.x * s, a.y * s, a.z * s, MathF.Cos(half));
        }

        public static Vector3 operator *(Quaternion q, Vector3 v)
        {
            var u = new Vector3(q.x, q.y, q.z);
            Vector3 t = Vector3.Cross(u, v) * 2f;
            return v + t * q.w + Vector3.Cross(u, t);
        }
    }

    public static class Mathf
    {
        public static int Clamp(int value, int min, int max) => Math.Clamp(value, min, max);
        public static float Clamp01(float value) => Math.Clamp(value, 0f, 1f);
        public static float Exp(float power) => MathF.Exp(power);
        public static float Max(float a, float b) => MathF.Max(a, b);
        public static float MoveTowards(float current, float target, float maxDelta) =>
            MathF.Abs(target - current) <= maxDelta ? target : current + MathF.Sign(target - current) * maxDelta;
        // Smooth noise in 0..1, not Perlin's.
        public static float PerlinNoise(float x, float y) => 0.5f + 0.25f * MathF.Sin(x * 1.7f + y * 0.9f) + 0.25f * MathF.Sin(y * 1.3f - x * 0.6f);
    }

    public static class Random
    {
        private static readonly System.Random Rng = new();
        public static float value => (float)Rng.NextDouble();
        public static float Range(float min, float max) => min + value * (max - min);
        public static int Range(int min, int max) => Rng.Next(min, max);

        public static Vector3 insideUnitSphere
        {
            get { Vector3 v; do v = new Vector3(value * 2 - 1, value * 2 - 1, value * 2 - 1); while (v.sqrMagnitude > 1); return v; }
        }

        public static Vector3 onUnitSphere
        {
            get { Vector3 v; do v = insideUnitSphere; while (v.sqrMagnitude < 1e-4f); return v * (1f / MathF.Sqrt(v.sqrMagnitude)); }
        }
    }
}

namespace UnityEngine.Audio { public class AudioMixerGroup : Object { } }
namespace UnityEngine.Rendering { public enum ShadowCastingMode { Off, On } }

namespace UnityEngine.Rendering.HighDefinition
{
    public static class HDMaterial
    {
        public static void SetAlphaClipping(Material material, bool value) { if (value) material.EnableKeyword("_ALPHATEST_ON"); }
        public static void SetAlphaCutoff(Material material, float value) => material.SetFloat("_AlphaCutoff", value);
        /// <summary>
        /// Does nothing here; HDRP's sets the material's keywords and passes from its properties.
        /// </summary>
        public static void ValidateMaterial(Material material) { }
    }
}

namespace UnityEngine.VFX
{
    public class VisualEffect : Behaviour
    {
        private readonly Dictionary<string, bool> bools = [];
        public bool GetBool(string name) => bools.TryGetValue(name, out bool v) && v;
        public void SetBool(string name, bool value) => bools[name] = value;
    }
}

namespace Unity.Netcode { public class NetworkBehaviour : UnityEngine.MonoBehaviour { public ulong NetworkObjectId; } }

namespace UnityEngine.Networking
{
    public class DownloadHandler { }
    public class DownloadHandlerAudioClip : DownloadHandler { public bool compressed; public AudioClip audioClip { get; internal set; } }

    public static class UnityWebRequestMultimedia
    {
        public static UnityWebRequest GetAudioClip(string uri, AudioType audioType) => new(uri, audioType);
    }

    // Reads a file URI at once; the clip's length comes from the decoded data, or the clip is null when it won't decode.
    public class UnityWebRequest(string uri, AudioType audioType) : IDisposable
    {
        public enum Result { InProgress, Success, ConnectionError }
        public Result result;
        public string error;
        public DownloadHandler downloadHandler = new DownloadHandlerAudioClip();

        public AsyncOperation SendWebRequest()
        {
            try
            {
                byte[] data = File.ReadAllBytes(new Uri(uri).LocalPath);
                ((DownloadHandlerAudioClip)downloadHandler).audioClip = Decode(data);
                result = Result.Success;
            }
            catch (Exception e) { result = Result.ConnectionError; error = e.Message; }
            return new AsyncOperation();
        }

        private AudioClip Decode(byte[] data)
        {
            try
            {
                double seconds = audioType switch
                {
                    AudioType.MPEG => new NLayer.MpegFile(new MemoryStream(data)).Duration.TotalSeconds,
                    AudioType.OGGVORBIS => new NVorbis.VorbisReader(new MemoryStream(data), false).TotalTime.TotalSeconds,
                    _ => WavSeconds(data),
                };
                return seconds > 0 ? new AudioClip { length = (float)seconds } : null;
            }
            catch { return null; }
        }

        // The data chunk's size over the fmt chunk's byte rate.
        private static double WavSeconds(byte[] d)
        {
            if (d.Length < 12 || Encoding.ASCII.GetString(d, 0, 4) != "RIFF") return 0;
            int byteRate = 0;
            for (int p = 12; p + 8 <= d.Length; p += 8 + BitConverter.ToInt32(d, p + 4))
            {
                string id = Encoding.ASCII.GetString(d, p, 4);
                if (id == "fmt ") byteRate = BitConverter.ToInt32(d, p + 16);
                if (id == "data" && byteRate > 0) return BitConverter.ToInt32(d, p + 4) / (double)byteRate;
            }
            return 0;
        }

        public void Dispose() { }
    }
}
