// Stand-in for the Unity engine (not the engine): the value types and the maths the game's scripts
// call. The structs are not [Serializable]: the game's save code brings surrogates for them.
using System.Globalization;

namespace UnityEngine
{
    /// <summary>
    /// Fields only. Unity's Vector2 also has a constructor, operators and static members.
    /// </summary>
    public struct Vector2
    {
        public float x, y;
    }

    public struct Vector3
    {
        public float x, y, z;

        public Vector3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public static Vector3 zero => new Vector3(0, 0, 0);

        public static Vector3 one => new Vector3(1, 1, 1);

        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);

        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);

        public static Vector3 operator /(Vector3 a, float d) => new Vector3(a.x / d, a.y / d, a.z / d);

        public override string ToString()
        {
            return string.Format(CultureInfo.InvariantCulture, "({0:0.00}, {1:0.00}, {2:0.00})", x, y, z);
        }
    }

    public struct Quaternion
    {
        public float x, y, z, w;

        public Quaternion(float x, float y, float z, float w)
        {
            this.x = x;
            this.y = y;
            this.z = z;
            this.w = w;
        }

        public static Quaternion identity => new Quaternion(0, 0, 0, 1);
    }

    public struct Color
    {
        public float r, g, b, a;

        public Color(float r, float g, float b, float a = 1.0f)
        {
            this.r = r;
            this.g = g;
            this.b = b;
            this.a = a;
        }

        public static Color white => new Color(1, 1, 1);

        public static Color red => new Color(1, 0, 0);

        public static Color Lerp(Color from, Color to, float t)
        {
            t = Mathf.Clamp01(t);
            return new Color(from.r + (to.r - from.r) * t, from.g + (to.g - from.g) * t,
                             from.b + (to.b - from.b) * t, from.a + (to.a - from.a) * t);
        }
    }

    public struct Bounds
    {
        public Bounds(Vector3 center, Vector3 size)
        {
            this.center = center;
            this.size = size;
        }

        public Vector3 center { get; }

        public Vector3 size { get; }

        public bool Contains(Vector3 point)
        {
            return System.Math.Abs(point.x - center.x) <= size.x / 2
                   && System.Math.Abs(point.y - center.y) <= size.y / 2
                   && System.Math.Abs(point.z - center.z) <= size.z / 2;
        }
    }

    public static class Mathf
    {
        public static int CeilToInt(float f) => (int)System.Math.Ceiling(f);

        public static int FloorToInt(float f) => (int)System.Math.Floor(f);

        public static int RoundToInt(float f) => (int)System.Math.Round(f);

        public static float Clamp01(float f) => f < 0 ? 0 : f > 1 ? 1 : f;

        public static float Min(float a, float b) => a < b ? a : b;

        public static float Max(float a, float b) => a > b ? a : b;
    }

    public static class Random
    {
        private static System.Random generator = new System.Random();

        public static float value => (float)generator.NextDouble();

        /// <summary>Seeds the generator, for runs that repeat.</summary>
        public static void InitState(int seed)
        {
            generator = new System.Random(seed);
        }

        /// <summary>
        /// The max can't come out here, because NextDouble stays below one. Unity's float Range
        /// includes max.
        /// </summary>
        public static float Range(float min, float max) => min + value * (max - min);

        /// <summary>max is excluded.</summary>
        public static int Range(int min, int max) => generator.Next(min, max);
    }
}
