// Stands in for the Unity engine members the local room server calls (temporary until the engine stand-in has them).
using System;
namespace UnityEngine
{
    public partial class Object { }
    public partial class Component : Object { }
    public partial class Behaviour : Component { public bool enabled = true; }
    public partial class MonoBehaviour : Behaviour { }
    public static partial class Application { public static bool runInBackground; public static int targetFrameRate; }
    public static partial class Time { public static float deltaTime = 1f / 60f; public static float realtimeSinceStartup; }
    public static partial class Debug { public static void Log(object o) { Console.WriteLine(o); } public static void LogWarning(object o) { Console.WriteLine(o); } }
    public static partial class Random { public static float value => 0.5f; public static float Range(float a, float b) => a; public static int Range(int a, int b) => a; }
    public static partial class Mathf
    {
        public const float Deg2Rad = (float)Math.PI / 180f, Rad2Deg = 180f / (float)Math.PI;
        public static float Min(float a, float b) => Math.Min(a, b); public static int Min(int a, int b) => Math.Min(a, b);
        public static float Max(float a, float b) => Math.Max(a, b); public static int Max(int a, int b) => Math.Max(a, b);
        public static float Sqrt(float a) => (float)Math.Sqrt(a); public static float Sin(float a) => (float)Math.Sin(a); public static float Cos(float a) => (float)Math.Cos(a);
        public static float Atan2(float a, float b) => (float)Math.Atan2(a, b); public static float Abs(float a) => Math.Abs(a); public static int Abs(int a) => Math.Abs(a);
        public static float Round(float a) => (float)Math.Round(a); public static int RoundToInt(float a) => (int)Math.Round(a);
        public static float Clamp(float v, float a, float b) => v < a ? a : v > b ? b : v; public static int Clamp(int v, int a, int b) => v < a ? a : v > b ? b : v;
        public static float Clamp01(float v) => Clamp(v, 0f, 1f);
        public static float Repeat(float t, float l) => Clamp(t - (float)Math.Floor(t / l) * l, 0f, l);
        public static float DeltaAngle(float a, float b) { float d = Repeat(b - a, 360f); return d > 180f ? d - 360f : d; }
        public static float MoveTowards(float c, float t, float m) => Math.Abs(t - c) <= m ? t : c + Math.Sign(t - c) * m;
        public static float Lerp(float a, float b, float t) => a + (b - a) * Clamp01(t);
    }
}
