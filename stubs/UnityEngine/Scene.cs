// Stand-in for the game engine (UnityEngine): cameras, lights, render settings, time, meshes,
// renderers, shaders, materials and the enums the plug-in names.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine {
    /// <summary>
    /// Imitates the engine's scene objects with plain lists and dictionaries and no graphics
    /// device, so the plug-in's calls can be made and read back. Static collections hold the state:
    /// every camera created, and the shader ids, shader lookups and global vectors, which
    /// ResetGlobals and RenderSettings.Reset clear between runs. Nothing here draws.
    /// </summary>
    public enum KeyCode {
        None = 0, Backspace = 8, Tab = 9, Return = 13, Escape = 27, Space = 32,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Delete = 127, Insert = 277, Home, End, PageUp, PageDown,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
    }

    public enum CameraClearFlags { Skybox = 1 }

    public static class Time {
        public static int frameCount { get; internal set; }
        public static float deltaTime { get; internal set; }
        public static float unscaledTime { get; internal set; }
        public static float unscaledDeltaTime { get; internal set; }
    }

    public sealed class Camera : Behaviour {
        public delegate void CameraCallback(Camera cam);

        private static readonly List<Camera> All = new List<Camera>();
        private static Camera assigned;
        private readonly Dictionary<CameraEvent, List<CommandBuffer>> buffers = new Dictionary<CameraEvent, List<CommandBuffer>>();

        public Camera() => All.Add(this);

        public static event CameraCallback onPreRender;

        // The setter is stand-in only; unset, the first live enabled camera is the main one.
        public static Camera main {
            // Unity's Camera.main is read-only and returns the first enabled camera tagged
            // MainCamera; this stub ignores tags.
            get => assigned != null ? assigned : All.FirstOrDefault(Renders);
            set => assigned = value;
        }

        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
        public float farClipPlane { get; set; } = 1000f;

        private static bool Renders(Camera c) => c != null && c.enabled && c.gameObject != null && c.gameObject.activeInHierarchy;

        // The main camera first, then the others in creation order.
        internal static List<Camera> Rendering() {
            All.RemoveAll(c => c == null);
            Camera first = main;
            var list = All.Where(c => c != first && Renders(c)).ToList();
            if (first != null && Renders(first)) list.Insert(0, first);
            return list;
        }

        internal static void RaisePreRender(Camera camera) {
            try {
                onPreRender?.Invoke(camera);
            } catch (Exception e) {
                System.Console.Error.WriteLine("Exception in Camera.onPreRender: " + e);
            }
        }

        private List<CommandBuffer> List(CameraEvent evt) {
            if (!buffers.TryGetValue(evt, out List<CommandBuffer> list)) buffers[evt] = list = new List<CommandBuffer>();
            return list;
        }

        public void AddCommandBuffer(CameraEvent evt, CommandBuffer buffer) => List(evt).Add(buffer);
        public CommandBuffer[] GetCommandBuffers(CameraEvent evt) => List(evt).ToArray();
        public void RemoveCommandBuffers(CameraEvent evt) => List(evt).Clear();
        public void RemoveCommandBuffer(CameraEvent evt, CommandBuffer buffer) => List(evt).RemoveAll(b => b == buffer);
    }

    public sealed class Light : Behaviour {
        public float intensity { get; set; } = 1f;
        public Color color { get; set; } = Color.white;
    }

    public static class RenderSettings {
        public static Material skybox { get; set; }
        public static Color ambientLight { get; set; }
        public static Color fogColor { get; set; }
        public static float fogDensity { get; set; }

        static RenderSettings() => Reset();

        internal static void Reset() {
            skybox = null;
            ambientLight = new Color(0.212f, 0.227f, 0.259f);
            fogColor = new Color(0.5f, 0.5f, 0.5f);
            fogDensity = 0.01f;
        }
    }

    public sealed class Mesh : Object {
        public Vector3[] vertices { get; set; }
        public Vector2[] uv { get; set; }
        public Color32[] colors32 { get; set; }
        public int[] triangles { get; set; }

        /// <summary>
        /// Both do nothing here; in Unity RecalculateBounds recomputes the bounds from the
        /// vertices.
        /// </summary>
        public void MarkDynamic() { }
        public void RecalculateBounds() { }
    }

    public sealed class MeshFilter : Component {
        public Mesh sharedMesh { get; set; }
    }

    public class Renderer : Component {
        public Material sharedMaterial { get; set; }
        public ShadowCastingMode shadowCastingMode { get; set; }
        public bool receiveShadows { get; set; }
        public LightProbeUsage lightProbeUsage { get; set; }
        public ReflectionProbeUsage reflectionProbeUsage { get; set; }
        public bool allowOcclusionWhenDynamic { get; set; }
        public bool enabled { get; set; } = true;
    }

    public sealed class MeshRenderer : Renderer { }

    public sealed class Shader : Object {
        private static readonly Dictionary<string, int> Ids = new Dictionary<string, int>();
        private static readonly Dictionary<string, Shader> Found = new Dictionary<string, Shader>();
        private static readonly Dictionary<int, Vector4> Globals = new Dictionary<int, Vector4>();

        private Shader() { }

        /// <summary>
        /// Always true here, whereas Unity reports whether the current graphics hardware can run
        /// the shader.
        /// </summary>
        public bool isSupported => true;

        // Thread-safe and usable from static initialisers: no loop needs to run.
        public static int PropertyToID(string name) {
            lock (Ids) {
                if (!Ids.TryGetValue(name, out int id)) Ids[name] = id = Ids.Count + 1;
                return id;
            }
        }

        // Any name is found, and one name always gives the same object while it lives.
        public static Shader Find(string name) {
            // Unity returns null for a name with no shader; here an unknown name still yields a
            // new Shader.
            lock (Found) {
                if (!Found.TryGetValue(name, out Shader shader) || shader == null) Found[name] = shader = new Shader { name = name };
                return shader;
            }
        }

        public static void SetGlobalVector(int nameID, Vector4 value) { lock (Globals) Globals[nameID] = value; }
        public static void SetGlobalColor(int nameID, Color value) => SetGlobalVector(nameID, new Vector4(value.r, value.g, value.b, value.a));
        public static Vector4 GetGlobalVector(string name) => GetGlobalVector(PropertyToID(name));

        public static Vector4 GetGlobalVector(int nameID) {
            lock (Globals) return Globals.TryGetValue(nameID, out Vector4 v) ? v : Vector4.zero;
        }

        internal static void ResetGlobals() { lock (Globals) Globals.Clear(); }
    }

    public class Material : Object {
        private readonly Dictionary<int, float> floats = new Dictionary<int, float>();
        private readonly Dictionary<int, Vector4> vectors = new Dictionary<int, Vector4>();
        private readonly Dictionary<int, Texture> textures = new Dictionary<int, Texture>();

        public Material(Shader shader) => this.shader = shader;

        public Shader shader { get; }
        public int renderQueue { get; set; } = 2000;

        // True once the material holds the property (a Set* call adds it).
        public bool HasProperty(int nameID) => floats.ContainsKey(nameID) || vectors.ContainsKey(nameID) || textures.ContainsKey(nameID);

        public float GetFloat(int nameID) => floats.TryGetValue(nameID, out float f) ? f : 0f;
        public void SetFloat(int nameID, float value) => floats[nameID] = value;
        public Vector4 GetVector(int nameID) => vectors.TryGetValue(nameID, out Vector4 v) ? v : Vector4.zero;
        public void SetVector(int nameID, Vector4 value) => vectors[nameID] = value;
        public Texture GetTexture(int nameID) => textures.TryGetValue(nameID, out Texture t) ? t : null;
        public void SetTexture(int nameID, Texture value) => textures[nameID] = value;
        public void SetColor(int nameID, Color value) => vectors[nameID] = new Vector4(value.r, value.g, value.b, value.a);

        public Color GetColor(int nameID) {
            Vector4 v = GetVector(nameID);
            return new Color(v.x, v.y, v.z, v.w);
        }
    }

    public sealed class SystemInfo {
        /// <summary>
        /// Fixed values here: Unity reports the real graphics API and checks each texture format
        /// against the device.
        /// </summary>
        public static GraphicsDeviceType graphicsDeviceType => GraphicsDeviceType.Null;
        public static bool SupportsTextureFormat(TextureFormat format) => true;
    }

    // Reads the placeholder bundle: a header line, then one shader name per non-empty line.
    public sealed class AssetBundle : Object {
        private readonly List<string> shaderNames = new List<string>();

        private AssetBundle() { }

        public static AssetBundle LoadFromFile(string path) {
            string[] lines;
            try {
                lines = File.ReadAllLines(path);
            } catch (Exception) {
                return null;
            }
            var bundle = new AssetBundle { name = Path.GetFileName(path) };
            bundle.shaderNames.AddRange(lines.Skip(1).Select(l => l.Trim()).Where(l => l.Length > 0));
            return bundle;
        }

        public T[] LoadAllAssets<T>() where T : Object =>
            typeof(T).IsAssignableFrom(typeof(Shader)) ? shaderNames.Select(n => (T)(Object)Shader.Find(n)).ToArray() : new T[0];
    }
}

namespace UnityEngine.Rendering {
    public enum CameraEvent { AfterSkybox, BeforeImageEffectsOpaque }
    public enum ShadowCastingMode { Off }
    public enum LightProbeUsage { Off }
    public enum ReflectionProbeUsage { Off }
    public enum GraphicsDeviceType { Null }

    // Records its draws so tests can read what would be drawn, in which order and with what.
    public class CommandBuffer {
        private readonly List<(Mesh mesh, Matrix4x4 matrix, Material material, int submeshIndex, int shaderPass)> draws =
            new List<(Mesh, Matrix4x4, Material, int, int)>();

        public string name { get; set; } = "";

        // Stand-in only.
        public IReadOnlyList<(Mesh mesh, Matrix4x4 matrix, Material material, int submeshIndex, int shaderPass)> StandInDraws => draws;

        public void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material, int submeshIndex, int shaderPass) =>
            draws.Add((mesh, matrix, material, submeshIndex, shaderPass));

        public void Clear() => draws.Clear();
        public void Release() => draws.Clear();
    }
}
