// Stand-in for Unity: Camera (orthographic projection only), renderers, textures and sprites (no drawing), Application, Debug, Time, Screen.
using System;
using System.IO;
using System.Text;
using StbImageSharp;
using StbImageWriteSharp;

namespace UnityEngine
{
    public sealed class Camera : Behaviour
    {
        private float? _aspect;
        private Rect? _pixelRect;
        public bool orthographic { get; set; }
        public float orthographicSize { get; set; } = 5f;
        /// <summary>pixelWidth / pixelHeight unless set.</summary>
        public float aspect { get => _aspect ?? (pixelHeight == 0 ? 0 : (float)pixelWidth / pixelHeight); set => _aspect = value; }
        /// <summary>(0, 0, Screen.width, Screen.height) unless set.</summary>
        public Rect pixelRect { get => _pixelRect ?? new Rect(0, 0, Screen.width, Screen.height); set => _pixelRect = value; }
        public int pixelWidth => (int)pixelRect.width;
        public int pixelHeight => (int)pixelRect.height;
        /// <summary>The first enabled camera tagged "MainCamera".</summary>
        public static Camera main { get { foreach (var c in StandInHost.Live) if (c is Camera camera && !camera._destroyed && camera.isActiveAndEnabled && camera.gameObject.CompareTag("MainCamera")) return camera; return null; } }
        float UnitsPerPixel => 2f * orthographicSize / pixelRect.height;
        /// <summary>Orthographic: world = position + rotation * ((screen - pixel rect centre) * 2 * orthographicSize / pixelHeight, screen.z).</summary>
        public Vector3 ScreenToWorldPoint(Vector3 position)
        {
            var centre = pixelRect.center; var u = UnitsPerPixel;
            return transform.position + transform.rotation * new Vector3((position.x - centre.x) * u, (position.y - centre.y) * u, position.z);
        }
        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            var local = Quaternion.Inverse(transform.rotation) * (position - transform.position); var centre = pixelRect.center; var u = UnitsPerPixel;
            return new Vector3(centre.x + local.x / u, centre.y + local.y / u, local.z);
        }
    }

    /// <summary>Nothing is drawn; the values are kept for whoever reads them.</summary>
    public class Renderer : Component
    {
        public bool enabled { get; set; } = true;
        public int sortingOrder { get; set; }
    }

    public sealed class SpriteRenderer : Renderer
    {
        public Sprite sprite { get; set; }
        public Color color { get; set; } = Color.white;
    }

    public sealed class LineRenderer : Renderer
    {
        private Vector3[] _positions = new Vector3[0];
        public int positionCount { get => _positions.Length; set => Array.Resize(ref _positions, Math.Max(0, value)); }
        public void SetPosition(int index, Vector3 position) => _positions[index] = position;
        public Vector3 GetPosition(int index) => _positions[index];
        /// <summary>Sets up to positionCount positions, as Unity does.</summary>
        public void SetPositions(Vector3[] positions) => Array.Copy(positions, _positions, Math.Min(positions.Length, _positions.Length));
        public Color startColor { get; set; } = Color.white;
        public Color endColor { get; set; } = Color.white;
        public float startWidth { get; set; } = 1f;
        public float endWidth { get; set; } = 1f;
        public float widthMultiplier { get; set; } = 1f;
        public bool loop { get; set; }
        public bool useWorldSpace { get; set; } = true;
    }

    public class Texture : Object
    {
        internal int _width, _height;
        public int width => _width;
        public int height => _height;
    }

    /// <summary>Pixels are kept as RGBA bytes, row 0 at the bottom as in Unity.</summary>
    public sealed class Texture2D : Texture
    {
        internal byte[] _rgba;
        public Texture2D(int width, int height) { _width = width; _height = height; _rgba = new byte[width * height * 4]; }
        public Color GetPixel(int x, int y) { var i = (y * _width + x) * 4; return new Color(_rgba[i] / 255f, _rgba[i + 1] / 255f, _rgba[i + 2] / 255f, _rgba[i + 3] / 255f); }
        public void SetPixel(int x, int y, Color color) { var i = (y * _width + x) * 4; _rgba[i] = Byte(color.r); _rgba[i + 1] = Byte(color.g); _rgba[i + 2] = Byte(color.b); _rgba[i + 3] = Byte(color.a); }
        public void SetPixels(Color[] colors) { for (var i = 0; i < colors.Length && i < _width * _height; i++) SetPixel(i % _width, i / _width, colors[i]); }
        public void Apply() { }
        static byte Byte(float v) => (byte)Math.Round(Mathf.Clamp01(v) * 255f);
        /// <summary>Swaps top-down image rows and Unity's bottom-up rows.</summary>
        internal static byte[] Flip(byte[] rgba, int width, int height)
        {
            var flipped = new byte[rgba.Length]; var row = width * 4;
            for (var y = 0; y < height; y++) Buffer.BlockCopy(rgba, y * row, flipped, (height - 1 - y) * row, row);
            return flipped;
        }
    }

    /// <summary>PNG/JPEG decoding through StbImageSharp and PNG encoding through StbImageWriteSharp.</summary>
    public static class ImageConversion
    {
        /// <summary>Replaces the texture's size and pixels; false when the data is not a readable image.</summary>
        public static bool LoadImage(this Texture2D tex, byte[] data, bool markNonReadable)
        {
            ImageResult image;
            try { image = ImageResult.FromMemory(data, StbImageSharp.ColorComponents.RedGreenBlueAlpha); }
            catch (Exception) { return false; }
            if (image == null || image.Width <= 0 || image.Height <= 0) return false;
            tex._width = image.Width; tex._height = image.Height; tex._rgba = Texture2D.Flip(image.Data, image.Width, image.Height);
            return true;
        }
        public static bool LoadImage(this Texture2D tex, byte[] data) => LoadImage(tex, data, false);
        public static byte[] EncodeToPNG(this Texture2D tex)
        {
            using (var stream = new MemoryStream())
            {
                new ImageWriter().WritePng(Texture2D.Flip(tex._rgba, tex.width, tex.height), tex.width, tex.height, StbImageWriteSharp.ColorComponents.RedGreenBlueAlpha, stream);
                return stream.ToArray();
            }
        }
    }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        /// <summary>In pixels, as Unity reports it (Create takes it normalized).</summary>
        public Vector2 pivot { get; private set; }
        public float pixelsPerUnit { get; private set; }
        public Bounds bounds { get { var size = new Vector3(rect.width / pixelsPerUnit, rect.height / pixelsPerUnit, 0.2f); return new Bounds(new Vector3((0.5f - pivot.x / rect.width) * size.x, (0.5f - pivot.y / rect.height) * size.y, 0), size); } }
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit = 100f) =>
            new Sprite { texture = texture, rect = rect, pivot = new Vector2(pivot.x * rect.width, pivot.y * rect.height), pixelsPerUnit = pixelsPerUnit };
    }

    public class TextAsset : Object
    {
        public TextAsset() : this("") { }
        public TextAsset(string text) { this.text = text; }
        public string text { get; }
        public byte[] bytes => Encoding.UTF8.GetBytes(text);
    }

    [RequireComponent(typeof(RectTransform))]
    public sealed class Canvas : Behaviour
    {
        /// <summary>There is no layout, so there is nothing to update.</summary>
        public static void ForceUpdateCanvases() { }
    }

    public static class Application
    {
        /// <summary>Setter is stand-in only; default: a "DalsaRen" folder under the user's local application data.</summary>
        public static string persistentDataPath { get; set; } = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DalsaRen");
    }

    /// <summary>Writes to standard error, so the host's standard output stays readable.</summary>
    public static class Debug
    {
        public static void Log(object message) => Console.Error.WriteLine(message);
        public static void Log(object message, Object context) => Log(message);
        public static void LogWarning(object message) => Console.Error.WriteLine("Warning: " + message);
        public static void LogWarning(object message, Object context) => LogWarning(message);
        public static void LogError(object message) => Console.Error.WriteLine("Error: " + message);
        public static void LogError(object message, Object context) => LogError(message);
        public static void LogException(Exception exception) => Console.Error.WriteLine(exception);
        public static void LogException(Exception exception, Object context) => LogException(exception);
    }

    public static class Time
    {
        /// <summary>Setter is stand-in only (default 1/60 s).</summary>
        public static float deltaTime { get; set; } = 1f / 60f;
        public static float time { get; internal set; }
        public static int frameCount { get; internal set; }
    }

    public static class Screen
    {
        /// <summary>Setters are stand-in only.</summary>
        public static int width { get; set; } = 1280;
        public static int height { get; set; } = 720;
    }
}
