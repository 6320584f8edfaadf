// A plain stand-in for the game's engine (UnityEngine), not the engine: only the members the mod and the
// stand-in call, with plain math and no rendering.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum TextAnchor { UpperLeft, MiddleCenter, MiddleRight }

    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public static Vector2 zero => new Vector2(0f, 0f);
    }

    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
        public float xMax => x + width;
        public float yMax => y + height;
        public Vector2 center => new Vector2(x + width / 2f, y + height / 2f);
        public bool Contains(Vector2 p) => p.x >= x && p.x < xMax && p.y >= y && p.y < yMax;
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a = 1f) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color white => new Color(1f, 1f, 1f);
    }

    public static class Mathf
    {
        public static int Min(int a, int b) => Math.Min(a, b);
        public static float Min(float a, float b) => Math.Min(a, b);
        public static float Max(float a, float b) => Math.Max(a, b);
        public static int Clamp(int value, int min, int max) => Math.Clamp(value, min, max);
        public static float Clamp01(float value) => Math.Clamp(value, 0f, 1f);
        public static int RoundToInt(float f) => (int)Math.Round(f);
    }

    /// <summary>Holds the draw colour and the offsets of open groups and scroll views.</summary>
    public static class GUI
    {
        public static Color color = Color.white;
        private static readonly Stack<Vector2> offsets = new Stack<Vector2>();
        internal static Vector2 Offset => offsets.Count > 0 ? offsets.Peek() : Vector2.zero;
        internal static void Push(float x, float y) => offsets.Push(new Vector2(Offset.x + x, Offset.y + y));
        /// <summary>
        /// Unlike Unity's, this group only shifts positions and does not clip its contents.
        /// </summary>
        public static void BeginGroup(Rect position) => Push(position.x, position.y);
        public static void EndGroup() => offsets.Pop();
    }
}
