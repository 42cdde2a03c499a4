// Stand-in for Unity: Camera (orthographic projection only), renderers, textures and sprites (no drawing), Application, Debug.
using System;
using System.IO;
using System.Text;
using StbImageSharp;
using StbImageWriteSharp;

namespace UnityEngine
{
    public sealed class Camera : Behaviour
    {
        public bool orthographic { get; set; }
        public float orthographicSize { get; set; } = 5f;
        public float aspect => (float)pixelWidth / pixelHeight;
        /// <summary>The whole screen, 1280 x 720 pixels here.</summary>
        public Rect pixelRect => new Rect(0, 0, 1280, 720);
        int pixelWidth => (int)pixelRect.width;
        public int pixelHeight => (int)pixelRect.height;
        float UnitsPerPixel => 2f * orthographicSize / pixelHeight;
        /// <summary>Orthographic: world = position + rotation * ((screen - pixel rect centre) * 2 * orthographicSize / pixelHeight, screen.z).</summary>
        public Vector3 ScreenToWorldPoint(Vector3 position)
        {
            var u = UnitsPerPixel;
            return transform.position + transform.rotation * new Vector3((position.x - pixelWidth / 2f) * u, (position.y - pixelHeight / 2f) * u, position.z);
        }
        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            var local = Quaternion.Inverse(transform.rotation) * (position - transform.position); var u = UnitsPerPixel;
            return new Vector3(pixelWidth / 2f + local.x / u, pixelHeight / 2f + local.y / u, local.z);
        }
    }

    /// <summary>Nothing is drawn; the values are kept for whoever reads them.</summary>
    public class Renderer : Component
    {
        public bool enabled { get; set; } = true;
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
        /// <summary>Sets up to positionCount positions, as Unity does.</summary>
        public void SetPositions(Vector3[] positions) => Array.Copy(positions, _positions, Math.Min(positions.Length, _positions.Length));
        public Color startColor { get; set; } = Color.white;
        public Color endColor { get; set; } = Color.white;
        public float startWidth { get; set; } = 1f;
        public float endWidth { get; set; } = 1f;
        public float widthMultiplier { get; set; } = 1f;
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
        public void SetPixels(Color[] colors)
        {
            for (var i = 0; i < colors.Length && i < _width * _height; i++) { var c = colors[i]; _rgba[i * 4] = Byte(c.r); _rgba[i * 4 + 1] = Byte(c.g); _rgba[i * 4 + 2] = Byte(c.b); _rgba[i * 4 + 3] = Byte(c.a); }
        }
        public void Apply() { }
        static byte Byte(float v) => (byte)Math.Round(Math.Clamp(v, 0, 1) * 255f);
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
        public static bool LoadImage(this Texture2D tex, byte[] data)
        {
            ImageResult image;
            try { image = ImageResult.FromMemory(data, StbImageSharp.ColorComponents.RedGreenBlueAlpha); }
            catch (Exception) { return false; }
            tex._width = image.Width; tex._height = image.Height; tex._rgba = Texture2D.Flip(image.Data, image.Width, image.Height);
            return true;
        }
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
        /// <summary>Only the size is kept: the rect in units of pixelsPerUnit.</summary>
        public Bounds bounds { get; private set; }
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit = 100f) =>
            new Sprite { texture = texture, bounds = new Bounds { size = new Vector3(rect.width / pixelsPerUnit, rect.height / pixelsPerUnit, 0.2f) } };
    }

    public class TextAsset : Object
    {
        public TextAsset(string text) { bytes = Encoding.UTF8.GetBytes(text); }
        public byte[] bytes { get; }
    }

    public sealed class Canvas : Behaviour
    {
        /// <summary>There is no layout, so there is nothing to update.</summary>
        public static void ForceUpdateCanvases() { }
    }

    public static class Application
    {
        /// <summary>Setter is stand-in only; default: a "DalsaRen" folder under the user's local application data.</summary>
        public static string persistentDataPath { get; set; } = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create), "DalsaRen");
    }

    /// <summary>Writes to standard error, so the host's standard output stays readable.</summary>
    public static class Debug
    {
        public static void Log(object message) => Console.Error.WriteLine(message);
        public static void LogWarning(object message) => Console.Error.WriteLine("Warning: " + message);
        public static void LogException(Exception exception) => Console.Error.WriteLine(exception);
    }
}
