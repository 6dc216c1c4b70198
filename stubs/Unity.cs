// Stand-in for the Unity engine (a host, not served here): destroyable objects, SendMessage, the clock, maths.
using System;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        private bool destroyed;

        /// <summary>
        /// Destroy takes effect at once in this stub, while Unity delays it until after the current
        /// frame's update loop.
        /// </summary>
        public static void Destroy(Object obj) => obj.destroyed = true;

        public static implicit operator bool(Object obj) => obj is not null && !obj.destroyed;
    }

    public class MonoBehaviour : Object
    {
        public void SendMessage(string methodName) => GetType().GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(this, null);
    }

    public static class Time
    {
        public static float fixedTime;
    }

    public static class Mathf
    {
        public static int Min(int a, int b) => Math.Min(a, b);

        public static float Min(float a, float b) => Math.Min(a, b);

        public static int CeilToInt(float f) => (int)Math.Ceiling(f);
    }
}
