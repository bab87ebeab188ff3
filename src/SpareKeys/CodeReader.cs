/*
 * Reads a compiled assembly's IL without running it and collects each call to GetKey, GetKeyDown
 * or GetKeyUp on UnityEngine.Input, ZInput or a BepInEx type whose KeyCode argument is a constant.
 * Scan loads the file into memory, walks the bodies of the methods across all its modules and
 * passes each to ScanMethod. The hits list and the seen set are shared across that walk, so a
 * repeat is dropped across the whole assembly. Where names the location, and Constant decodes the
 * ldc.i4 loads.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Mono.Cecil;
using Mono.Cecil.Cil;
using UnityEngine;

namespace SpareKeys
{
    internal static class CodeReader
    {
        /// <summary>
        /// The key reads looked for, on <c>Input</c>, ZInput or BepInEx.
        /// </summary>
        private static readonly HashSet<string> Readers = new HashSet<string>(StringComparer.Ordinal)
        {
            "GetKey", "GetKeyDown", "GetKeyUp",
        };

        internal static List<CodeHit> Scan(string path)
        {
            var hits = new List<CodeHit>();
            var seen = new HashSet<string>(StringComparer.Ordinal);

            // File.ReadAllBytes closes the file before Cecil parses the in-memory copy.
            byte[] bytes = File.ReadAllBytes(path);
            using (var stream = new MemoryStream(bytes))
            using (var assembly = AssemblyDefinition.ReadAssembly(stream, new ReaderParameters { ReadSymbols = false }))
            {
                foreach (ModuleDefinition module in assembly.Modules)
                {
                    // GetTypes includes nested types, so compiler-made classes holding lambda
                    // bodies are scanned too.
                    foreach (TypeDefinition type in module.GetTypes())
                    {
                        foreach (MethodDefinition method in type.Methods)
                        {
                            // Abstract and extern methods have no body to read.
                            if (!method.HasBody) continue;
                            ScanMethod(type, method, hits, seen);
                        }
                    }
                }
            }

            return hits;
        }

        private static void ScanMethod(TypeDefinition type, MethodDefinition method, List<CodeHit> hits, HashSet<string> seen)
        {
            var code = method.Body.Instructions;
            for (int i = 0; i < code.Count; i++)
            {
                OpCode op = code[i].OpCode;
                if (op.Code != Code.Call && op.Code != Code.Callvirt) continue;
                if (!(code[i].Operand is MethodReference call)) continue;
                if (!Readers.Contains(call.Name)) continue;
                if (call.Parameters.Count < 1 || call.Parameters.Count > 2) continue;
                if (call.Parameters[0].ParameterType.FullName != "UnityEngine.KeyCode") continue;

                string owner = call.DeclaringType.FullName;
                if (owner != "UnityEngine.Input" && owner != "ZInput" && !owner.StartsWith("BepInEx.", StringComparison.Ordinal))
                    continue;

                // Arguments are pushed in order, so this assumes each was one load instruction: a
                // one-argument call at index 10 has its key at 9, a two-argument call has it at 8.
                int at = i - call.Parameters.Count;
                if (at < 0) continue;

                // A second argument must be a constant too, so the key sits right before it.
                if (call.Parameters.Count == 2 && Constant(code[i - 1]) == null) continue;

                int? constant = Constant(code[at]);
                // Zero is KeyCode.None, and a value outside the enum names no key.
                if (constant == null || !Enum.IsDefined(typeof(KeyCode), constant.Value) || constant.Value == 0) continue;
                var key = (KeyCode)constant.Value;

                // GetKeyDown and GetKeyUp both count as not held.
                bool held = call.Name == "GetKey";
                string where = Where(type, method);
                // The same key, kind and location is recorded once, however often that method
                // reads it.
                var dedupe = (int)key + "|" + held + "|" + where;
                if (!seen.Add(dedupe)) continue;
                hits.Add(new CodeHit { Key = key, Held = held, Where = where });
            }
        }

        /// <summary>The enclosing type's own name (not what a lambda's class is), and the method it's in.</summary>
        private static string Where(TypeDefinition type, MethodDefinition method)
        {
            TypeDefinition holder = type;
            // Compiler-generated types have names starting with "<", so the walk climbs to the
            // first enclosing type with a real name.
            while (holder.Name.StartsWith("<", StringComparison.Ordinal) && holder.DeclaringType != null)
                holder = holder.DeclaringType;
            string name = method.Name;
            if (name.StartsWith("<", StringComparison.Ordinal))
            {
                int end = name.IndexOf('>');
                // "<Update>b__0" becomes "Update"; a name like "<>c" has its '>' at 1 and stays
                // unchanged.
                name = end > 1 ? name.Substring(1, end - 1) : name;
            }
            return holder.Name + "." + name;
        }

        /// <summary>The constant an instruction loads, if it's one of the ldc family.</summary>
        private static int? Constant(Instruction instruction)
        {
            switch (instruction.OpCode.Code)
            {
                case Code.Ldc_I4: return (int)instruction.Operand;
                // The short form carries an sbyte, so it covers only -128 to 127.
                case Code.Ldc_I4_S: return (sbyte)instruction.Operand;
                case Code.Ldc_I4_0: return 0;
                case Code.Ldc_I4_1: return 1;
                case Code.Ldc_I4_2: return 2;
                case Code.Ldc_I4_3: return 3;
                case Code.Ldc_I4_4: return 4;
                case Code.Ldc_I4_5: return 5;
                case Code.Ldc_I4_6: return 6;
                case Code.Ldc_I4_7: return 7;
                case Code.Ldc_I4_8: return 8;
                case Code.Ldc_I4_M1: return -1;
                default: return null;
            }
        }
    }

}
