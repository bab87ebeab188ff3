using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using BepInEx;
using BepInEx.Bootstrap;
using UnityEngine;

namespace SpareKeys
{
    /// <summary>
    /// Every fixed key a mod reads, found in its code <em>without running it</em>: for the
    /// mods that don't write their keys down in a setting.
    ///
    /// What is read is IL: a call to <c>Input.GetKey*</c> whose key argument is a constant gives
    /// away the key, which is all a key map needs.
    ///
    /// Off the game thread, after the plugins have loaded.
    /// </summary>
    internal static class CodeScan
    {
        private const long MostBytes = 20000000L;   // larger files are left unread

        private static Thread thread;
        private static volatile bool done;
        private static string summary;
        private static List<Found> results = new List<Found>();
        private static bool summarised;

        internal static bool Started => thread != null;

        /// <summary>Once, after the game has loaded its plugins: there is nothing of theirs before that.</summary>
        internal static void StartOnce()
        {
            if (thread != null) return;

            var plugins = new List<Plugin>();
            var paths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (PluginInfo plugin in Chainloader.PluginInfos.Values)
            {
                string id = plugin?.Metadata?.GUID;
                // A null GUID, a missing path or a file already queued is skipped, so an assembly
                // holding several plugins is read only once.
                if (id == null || id.StartsWith("obtetia.", StringComparison.OrdinalIgnoreCase)
                    || string.IsNullOrEmpty(plugin.Location) || !paths.Add(plugin.Location))
                    continue;
                plugins.Add(new Plugin { Path = plugin.Location, Id = id, Name = plugin.Metadata.Name });
            }

            // A background thread, so it never keeps the game from quitting, at lower priority so
            // the game thread comes first.
            thread = new Thread(() => Work(plugins)) { IsBackground = true, Name = "Spare Keys: reading mods' code", Priority = ThreadPriority.BelowNormal };
            thread.Start();
        }

        private static void Work(List<Plugin> plugins)
        {
            var found = new List<Found>();
            var failed = new List<string>();
            var clock = Stopwatch.StartNew();
            foreach (Plugin plugin in plugins)
            {
                try
                {
                    var file = new FileInfo(plugin.Path);
                    // A file that is gone is skipped without being counted as a failure.
                    if (!file.Exists) continue;
                    if (file.Length > MostBytes)
                    {
                        failed.Add($"{plugin.Name} (over {MostBytes / 1000000} MB, left unread)");
                        continue;
                    }
                    foreach (CodeHit hit in CodeReader.Scan(plugin.Path))
                        found.Add(new Found { Plugin = plugin, Hit = hit });
                }
                catch (Exception error)
                {
                    // Any failure, unreadable IL included, loses that one mod only; the loop goes
                    // on.
                    failed.Add(plugin.Name + " (" + error.GetType().Name + ")");
                }
            }

            // Counts distinct mod and key pairs, so the same key read in several methods of one
            // mod counts once.
            int uses = found.Select(each => each.Plugin.Id + (int)each.Hit.Key).Distinct().Count();
            summary = $"Read {plugins.Count} mods' code in {clock.ElapsedMilliseconds} ms: {uses} fixed key reads found"
                    + (failed.Count > 0 ? "; couldn't read " + string.Join(", ", failed) + "." : ".");
            // results is written before the volatile done, so a reader that sees done also sees
            // the finished list.
            results = found;
            done = true;
        }

        internal static IEnumerable<Use> Uses()
        {
            // Nothing is given before the thread finishes, so a half-built list is never read.
            if (!done) yield break;
            foreach (Found each in results)
            {
                Use use = ModKeys.FromCode(each.Plugin.Id, each.Plugin.Name, each.Hit.Key, each.Hit.Held, each.Hit.Where);
                if (use != null) yield return use;
            }
        }

        /// <summary>Once the reading is done: log its summary and have the keys collected again.</summary>
        internal static void Tick()
        {
            if (!done || summarised) return;
            summarised = true;
            Module.Log?.LogInfo(summary);
            // Keys collected before the reading ended lacked these, so collection is run again
            // once.
            Collector.MarkDirty();
        }

        private sealed class Plugin { internal string Path; internal string Id; internal string Name; }
        private sealed class Found { internal Plugin Plugin; internal CodeHit Hit; }
    }

    internal sealed class CodeHit
    {
        /// <summary>The fixed key whose state the code asks about.</summary>
        internal KeyCode Key;

        /// <summary>Held, as opposed to pressed.</summary>
        internal bool Held;

        /// <summary>The enclosing type's name, and the method: enough to say where it is.</summary>
        internal string Where;
    }

}
