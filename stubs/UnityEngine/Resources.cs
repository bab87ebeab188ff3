// Stand-in for the Unity engine's Resources: finds the loaded objects of a type, inactive ones included. The
// stand-in keeps no assets apart from its objects, so only components and GameObjects are found; of the engine's
// built-in assets it has its font.
using System;
using System.Linq;

namespace UnityEngine
{
    public static class Resources
    {
        public static Object[] FindObjectsOfTypeAll(Type type) => Engine.Find(type, true).ToArray();
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Engine.Find(typeof(T), true).OfType<T>().ToArray();

        /// <summary>One of the engine's own assets by its file name: its built-in font; there is no other.</summary>
        public static T GetBuiltinResource<T>(string path) where T : Object
            => typeof(T) == typeof(Font) && path == "LegacyRuntime.ttf" ? (T)(Object)BuiltinFont : throw new ArgumentException("no built-in resource " + path);

        private static readonly Font BuiltinFont = new Font("LegacyRuntime");
    }
}
