using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace HouseTrained.Sounds
{
    /// <summary>
    /// Which effect lists and prefabs an object refers to: its fields read
    /// by reflection, down to Deepest levels, in the game's own types.
    /// </summary>
    internal static class SoundUses
    {
        /// <summary>How deep the walk goes into nested objects and
        /// lists.</summary>
        private const int Deepest = 4;
        /// <summary>
        /// Private fields too: the game keeps effect lists in non-public fields.
        /// </summary>
        private const BindingFlags Fields = BindingFlags.Instance |
            BindingFlags.Public | BindingFlags.NonPublic;

        /// <summary>The effect lists in every MonoBehaviour of a prefab and
        /// its children, and the objects they refer to outside it. Each
        /// object once.</summary>
    internal static void OfPrefab(GameObject prefab,
        Action<EffectList> list, Action<GameObject> referenced)
    {
        if (prefab == null) return;
        // Reuses one shared list, filled and cleared within this call, so it is not safe to call
        // from two threads at once.
        prefab.GetComponentsInChildren<Component>(true, components);
        // One set for all components, so an object shared between them is walked, and reported,
        // once.
        var held = new HashSet<object>(ReferenceComparer.Instance);
        var root = prefab.transform;
        Action<GameObject> beneath = go =>
        {
            // Only objects outside this prefab: its own children are
            // walked already.
            if (go != null && go.transform.root != root) referenced(go);
        };
        // Copied to an array first: the callbacks could bind another prefab and refill the shared
        // list.
        foreach (var component in components.ToArray())
            if (component is MonoBehaviour)
                Walk(component, 0, held, list, beneath);
        components.Clear();
    }

    /// <summary>The lists an object's fields hold, as for a
    /// prefab.</summary>
    internal static void OfObject(object holder,
        Action<EffectList> list, Action<GameObject> referenced) =>
        Walk(holder, 0, new HashSet<object>(ReferenceComparer.Instance),
            list, referenced);

        private static void Walk(object holder, int depth, HashSet<object> seen,
            Action<EffectList> list, Action<GameObject> referenced)
        {
            // The depth limit and the seen set stop the walk on cycles and long chains.
            if (holder == null || depth > Deepest || !seen.Add(holder)) return;
            foreach (var field in FieldsOf(holder.GetType()))
            {
                object value;
                // A field that throws on read is skipped; the walk goes on.
                try { value = field.GetValue(holder); }
                catch (Exception) { continue; }
                Value(value, depth, seen, list, referenced);
            }
        }

        private static void Value(object value, int depth,
            HashSet<object> seen, Action<EffectList> list,
            Action<GameObject> referenced)
        {
            if (value == null) return;
            // Unity objects other than GameObjects are not followed. This keeps the walk inside
            // plain game classes.
            if (value is EffectList reference) list(reference);
            else if (value is GameObject game) referenced(game);
            else if (value is UnityEngine.Object || value is string) return;
            else if (value is System.Collections.IEnumerable many)
            {
                // Collections count as one level; their items are walked one level deeper.
                if (depth >= Deepest) return;
                foreach (var one in many)
                    if (one is EffectList || one is GameObject ||
                        (one != null && Worth(one.GetType())))
                        Value(one, depth + 1, seen, list, referenced);
            }
            else if (Worth(value.GetType())) Walk(value, depth + 1, seen, list, referenced);
        }

        // The fields worth reading of each type, found once per type.
        private static readonly Dictionary<Type, FieldInfo[]> fieldsOf =
            new Dictionary<Type, FieldInfo[]>();

        /// <summary>
        /// Shared buffer for GetComponentsInChildren, to spare a new list on every prefab.
        /// </summary>
        private static readonly List<Component> components = new List<Component>();

        /// <summary>Whether a type is one of the game's own classes, worth
        /// reading into: no Unity object, string or delegate.</summary>
        private static bool Worth(Type type) =>
            type.IsClass && !typeof(UnityEngine.Object).IsAssignableFrom(type) &&
            type != typeof(string) && type.Assembly == typeof(EffectList).Assembly &&
            !typeof(Delegate).IsAssignableFrom(type);

        /// <summary>
        /// Climbs base types, but stops at the Unity and object bases, whose fields are never read.
        /// </summary>
        private static FieldInfo[] FieldsOf(Type type)
        {
            if (fieldsOf.TryGetValue(type, out var cached)) return cached;
            var fields = new List<FieldInfo>();
            for (var at = type; at != null && at != typeof(MonoBehaviour) &&
                at != typeof(ScriptableObject) && at != typeof(object);
                at = at.BaseType)
                foreach (var field in at.GetFields(BindingFlags.Instance |
                    BindingFlags.Public | BindingFlags.NonPublic |
                    BindingFlags.DeclaredOnly))
                    if (field.FieldType == typeof(EffectList) ||
                        field.FieldType == typeof(GameObject) ||
                        Worth(field.FieldType) || ManyWorth(field.FieldType))
                        fields.Add(field);
            var found = fields.ToArray();
            fieldsOf[type] = found;
            return found;
        }

        /// <summary>Whether a field holds many: an array or a generic with
        /// one type argument, of effect lists, prefabs or the game's own
        /// classes.</summary>
        private static bool ManyWorth(Type type)
        {
            // A string counts as a collection of characters, so it is ruled out first.
            if (type == typeof(string) || !typeof(System.Collections.IEnumerable)
                .IsAssignableFrom(type)) return false;
            // Arrays give their element type; generics with one type argument give that argument.
            // Dictionaries and other types with two arguments are left out.
            var of = type.IsArray ? type.GetElementType() : null;
            // A generic collection: its one type argument.
            if (of == null && type.IsGenericType && type.GetGenericArguments().Length == 1)
                of = type.GetGenericArguments()[0];
            return of != null && (of == typeof(EffectList) || of == typeof(GameObject) ||
                Worth(of));
        }

        // Compares by reference only.
        private sealed class ReferenceComparer : IEqualityComparer<object>
        {
            /// <summary>
            /// Equality by reference, so objects that override Equals are never merged, and cycles
            /// are caught.
            /// </summary>
            internal static readonly ReferenceComparer Instance = new ReferenceComparer();
            public bool Equals(object a, object b) => ReferenceEquals(a, b);
            public int GetHashCode(object obj) =>
                System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(obj);
        }
    }
}
