using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;

namespace Terraformer.Trees;

/// <summary>
/// The rewrite of Plant.Grow's random draws: its one whole-number draw (the tree) and its two decimal
/// draws (the turn, then the size) are replaced by calls to <see cref="TreeLock"/>'s own draws, each
/// given the plant as its first argument, so a locked pick decides what grows.
/// </summary>
internal static class TreeGrow
{
    /// <summary>
    /// Both public and non-public statics are searched, so the replacements are found whatever
    /// their access.
    /// </summary>
    private const BindingFlags AnyStatic = BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;

    /// <summary>The replacement for the tree's draw.</summary>
    internal static MethodInfo TreeMethod => typeof(TreeLock).GetMethod(nameof(TreeLock.GrowTree), AnyStatic);

    /// <summary>The replacement for the turn's draw.</summary>
    internal static MethodInfo TurnMethod => typeof(TreeLock).GetMethod(nameof(TreeLock.GrowTurn), AnyStatic);

    /// <summary>The replacement for the size's draw.</summary>
    internal static MethodInfo SizeMethod => typeof(TreeLock).GetMethod(nameof(TreeLock.GrowSize), AnyStatic);

    /// <summary>
    /// The body with the three draws replaced, or null (with the problem said) when the replacements
    /// are missing or the body doesn't hold the draws in the expected number and order.
    /// </summary>
    internal static List<CodeInstruction> Rewrite(IEnumerable<CodeInstruction> instructions, MethodInfo rangeInt,
        MethodInfo rangeFloat, MethodInfo tree, MethodInfo turn, MethodInfo size, out string problem)
    {
        var body = instructions.ToList();
        if (tree == null || turn == null || size == null)
        {
            problem = "Terraformer couldn't find its own replacement draws (TreeLock.GrowTree, GrowTurn, GrowSize): " +
                      "a fault in Terraformer, not in the game";
            return null;
        }
        // These are the indexes of instructions that call the int and float range draws.
        var ints = new List<int>();
        var floats = new List<int>();
        for (var i = 0; i < body.Count; i++)
            if (Calls(body[i], rangeInt)) ints.Add(i);
            else if (Calls(body[i], rangeFloat)) floats.Add(i);
        // An exact count is required; any other shape is left alone rather than guessed at.
        if (ints.Count != 1 || floats.Count != 2)
        {
            problem = "Plant.Grow holds " + ints.Count + " whole-number and " + floats.Count + " decimal random draws " +
                      "where Terraformer " + "expects 1 and 2 (a game update, or another mod's change to it)";
            return null;
        }
        // The draws must come in the order tree, turn, size.
        if (ints[0] >= floats[0] || floats[0] >= floats[1])
        {
            problem = "Plant.Grow's random draws aren't in the order Terraformer expects (tree, turn, size)";
            return null;
        }
        problem = null;
        var before = new Dictionary<int, MethodInfo> { [ints[0]] = tree, [floats[0]] = turn, [floats[1]] = size };
        var rewritten = new List<CodeInstruction>(body.Count + 3);
        for (var i = 0; i < body.Count; i++)
        {
            // Each instruction is copied so the instructions passed in are not changed.
            var copy = new CodeInstruction(body[i]);
            if (before.TryGetValue(i, out var method))
            {
                // The plant goes in first, taking over the draw's labels and blocks.
                var loaded = new CodeInstruction(OpCodes.Ldarg_0);
                loaded.labels.AddRange(copy.labels);
                loaded.blocks.AddRange(copy.blocks);
                copy.labels.Clear();
                copy.blocks.Clear();
                rewritten.Add(loaded);
                // Then the replacement draw in place of the game's.
                copy.opcode = OpCodes.Call;
                copy.operand = method;
            }
            rewritten.Add(copy);
        }
        return rewritten;
    }

    /// <summary>The warning for a failed rewrite (<see cref="Rewrite"/>), the first time only; null every time after.</summary>
    internal static string WarningOnce(string problem)
    {
        // Only the first failure gives back text; later calls return null, so the warning is
        // logged once.
        if (warned) return null;
        warned = true;
        return problem + ", so Plant.Grow is left as the game has it: saplings grow as the game picks, even those " +
               "planted with the grown tree showing. The preview still shows.";
    }

    /// <summary>
    /// Whether an instruction calls this method (direct or virtual call): the same method, or one with
    /// the same declaring type, name, return type and parameter types.
    /// </summary>
    internal static bool Calls(CodeInstruction instruction, MethodInfo method)
    {
        if (method == null || (instruction.opcode != OpCodes.Call && instruction.opcode != OpCodes.Callvirt) ||
            !(instruction.operand is MethodInfo m))
            return false;
        return m == method ||
               (m.DeclaringType == method.DeclaringType && m.Name == method.Name && m.ReturnType == method.ReturnType &&
                m.GetParameters() is var a && method.GetParameters() is var b && a.Length == b.Length &&
                !a.Where((_, i) => _.ParameterType != b[i].ParameterType).Any());
    }

    private static bool warned;
}
