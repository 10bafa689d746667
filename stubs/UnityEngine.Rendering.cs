// Stand-in for the game engine's (UnityEngine's) cameras, lights, renderers, animator, canvas, UI
// image, screen, cursor, shaders, materials, asset bundles and render textures. Nothing is drawn:
// a render texture keeps what drew it, so a frame tells which material drew the screen.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public class Camera : Behaviour
    {
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public float fieldOfView { get; set; } = 60f;
        public float depth { get; set; }
        public int pixelWidth => Screen.width;
        public int pixelHeight => Screen.height;
        /// <summary>The first enabled camera tagged MainCamera.</summary>
        public static Camera main => Engine.Cameras().FirstOrDefault(c => c.gameObject.tag == "MainCamera");
    }

    public enum LightType { Spot, Directional, Point }
    public enum LightShadows { None, Hard, Soft }

    public class Light : Behaviour
    {
        public LightType type { get; set; }
        public float intensity { get; set; } = 1f;
        public float range { get; set; } = 10f;
        public Color color { get; set; } = new(1f, 1f, 1f);
        public LightShadows shadows { get; set; }
    }

    public class Animator : Behaviour
    {
        private readonly Dictionary<string, bool> _bools = new();
        public bool GetBool(string name) => _bools.TryGetValue(name, out bool value) && value;
        public void SetBool(string name, bool value) => _bools[name] = value;
    }

    public class SkinnedMeshRenderer : Component
    {
        public bool enabled { get; set; } = true;
    }

    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }

    public class Canvas : Behaviour
    {
        public RenderMode renderMode { get; set; }
        public int sortingOrder { get; set; }
    }

    public class RectTransform : Component
    {
        public Vector2 anchorMin { get; set; }
        public Vector2 anchorMax { get; set; }
        public Vector2 offsetMin { get; set; }
        public Vector2 offsetMax { get; set; }
    }

    public static class Screen
    {
        /// <summary>
        /// Fixed at 1920 by 1080; in Unity this is the current size of the game window.
        /// </summary>
        public static int width => 1920;
        public static int height => 1080;
    }

    public enum CursorLockMode { None, Locked, Confined }

    public static class Cursor
    {
        public static CursorLockMode lockState { get; set; }
        public static bool visible { get; set; } = true;
    }

    public class Shader : Object { }

    public class Material : Object
    {
        private readonly Dictionary<string, object> _values = new();
        public Material(Shader shader) => this.shader = shader;
        public Shader shader { get; }
        public void SetFloat(string name, float value) => _values[name] = value;
        public void SetInt(string name, int value) => _values[name] = value;
        public void SetVector(string name, Vector4 value) => _values[name] = value;
        public override string ToString() => shader.name + " " + string.Join(", ", _values.Select(v => FormattableString.Invariant($"{v.Key}={v.Value}")));
    }

    public class AssetBundle : Object
    {
        /// <summary>Shaders are built in the engine's editor and none is compiled here: a loaded
        /// bundle gives a shader of each name asked for.</summary>
        public static AssetBundle LoadFromMemory(byte[] binary) => binary == null ? null : new AssetBundle();
        public T LoadAsset<T>(string name) where T : Object => typeof(T) == typeof(Shader) ? (T)(Object)new Shader { name = name } : null;
        public void Unload(bool unloadAllLoadedObjects) => destroyed = true;
    }

    public class Texture : Object { }

    public class Texture2D : Texture
    {
        /// <summary>
        /// Keeps no pixels: SetPixel and Apply do nothing, where Unity stores and uploads them.
        /// </summary>
        public Texture2D(int width, int height) { }
        public void SetPixel(int x, int y, Color color) { }
        public void Apply() { }
    }

    public struct RenderTextureDescriptor { }

    public class RenderTexture : Texture
    {
        /// <summary>What drew this texture: "plain" for the scene itself, else a material.</summary>
        public string content { get; internal set; } = "plain";
        public RenderTextureDescriptor descriptor => default;
        /// <summary>
        /// Ignores the descriptor and makes a new texture on every call, where Unity may hand back
        /// a pooled one.
        /// </summary>
        public static RenderTexture GetTemporary(RenderTextureDescriptor desc) => new();
        public static void ReleaseTemporary(RenderTexture temp) { }
    }

    public static class Graphics
    {
        /// <summary>
        /// A source that is not a RenderTexture throws InvalidCastException here; Unity copies any
        /// texture.
        /// </summary>
        public static void Blit(Texture source, RenderTexture dest) => dest.content = ((RenderTexture)source).content;
        public static void Blit(Texture source, RenderTexture dest, Material mat) => dest.content = mat.ToString();
    }
}

namespace UnityEngine.UI
{
    public class Image : MonoBehaviour
    {
        public Color color { get; set; } = new(1f, 1f, 1f);
        private void Awake() { if (GetComponent<RectTransform>() == null) gameObject.AddComponent<RectTransform>(); }
    }
}
