// Stand-in for the Unity engine's Resources: finds the loaded objects of a type, inactive ones included. The
// stand-in keeps no assets apart from its objects, so only components and GameObjects are found.
using System;
using System.Linq;

namespace UnityEngine
{
    public static class Resources
    {
        public static Object[] FindObjectsOfTypeAll(Type type) => Engine.Find(type, true).ToArray();
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Engine.Find(typeof(T), true).OfType<T>().ToArray();
    }
}
