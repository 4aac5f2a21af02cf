// Stand-in for the game engine (UnityEngine and TextMeshPro): the few value types, the texture and
// the clipboard that the plug-in uses. Plain C#, no drawing; a texture keeps its pixels in memory,
// row 0 at the bottom as in the engine.
using System;

namespace UnityEngine
{
    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a = 1f) { this.r = r; this.g = g; this.b = b; this.a = a; }
    }

    public struct Color32
    {
        public byte r, g, b, a;
        public Color32(byte r, byte g, byte b, byte a) { this.r = r; this.g = g; this.b = b; this.a = a; }
    }

    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public static Vector2 zero => new(0f, 0f);
        public float magnitude => MathF.Sqrt(x * x + y * y);
        public static Vector2 operator +(Vector2 a, Vector2 b) => new(a.x + b.x, a.y + b.y);
        public static Vector2 operator -(Vector2 a, Vector2 b) => new(a.x - b.x, a.y - b.y);
        public static Vector2 operator *(Vector2 a, float k) => new(a.x * k, a.y * k);
        public static Vector2 operator /(Vector2 a, float k) => new(a.x / k, a.y / k);
    }

    public struct Vector2Int
    {
        public int x, y;
        public Vector2Int(int x, int y) { this.x = x; this.y = y; }
    }

    public static class Mathf
    {
        public static int Clamp(int v, int min, int max) => v < min ? min : v > max ? max : v;
        public static float Clamp(float v, float min, float max) => v < min ? min : v > max ? max : v;
        public static int RoundToInt(float v) => (int)MathF.Round(v, MidpointRounding.ToEven);
        public static int FloorToInt(float v) => (int)MathF.Floor(v);
        public static float Abs(float v) => MathF.Abs(v);
        public static int Max(int a, int b) => a > b ? a : b;
        public static int Min(int a, int b) => a < b ? a : b;
    }

    public class GameObject
    {
        public bool activeSelf { get; private set; } = true;
        public void SetActive(bool value) => activeSelf = value;
    }

    public class RectTransform
    {
        public GameObject gameObject { get; } = new();
        public Vector2 anchoredPosition;
        public Vector2 sizeDelta;
    }

    /// <summary>Pixels in memory, row by row from the bottom row up.</summary>
    public class Texture2D
    {
        private Color32[] _pixels;
        public int width { get; }
        public int height { get; }
        public Texture2D(int width, int height)
        {
            this.width = width; this.height = height;
            _pixels = new Color32[width * height];
        }
        public void SetPixels32(Color32[] colors)
        {
            if (colors.Length != _pixels.Length) throw new ArgumentException("SetPixels32: wrong number of pixels");
            _pixels = (Color32[])colors.Clone();
        }
        public Color32[] GetPixels32() => (Color32[])_pixels.Clone();
        public void Apply() { }
    }

    public static class GUIUtility
    {
        /// <summary>The system clipboard; the host fills and reads it.</summary>
        public static string systemCopyBuffer { get; set; } = "";
    }
}

namespace TMPro
{
    public enum TextAlignmentOptions { Left, Center, Right }
}
