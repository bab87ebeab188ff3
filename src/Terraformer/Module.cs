/*
 * Plugs the terrain tools into the shared module host: it names the mod, binds its settings,
 * refuses to run beside a conflicting terrain mod, drives the per-frame work and lists the steps
 * that undo everything when it is switched off. The constructor stores the instance in a static
 * field that the static Log, IsOn and Guard go through. Resolve flags an installed rival as a
 * prefixed missing entry, and DescribeMissing turns those entries back into a message naming the
 * rival.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using DrareVex.Kit;

namespace Terraformer
{
    /// <summary>The mod's module: its identity, its settings, its check for rival mods, its per-frame update and what switching it off undoes.</summary>
    internal sealed class Module : QoLModule
    {
        internal const string Guid = "obtetia.terraformer";
        internal const string Name = "Terraformer";
        internal const string Version = "0.5.0";
        /// <summary>The other terrain mod this one collides with; see Resolve.</summary>
        internal const string AdvancedTerrainModifiers = "Searica.Valheim.TerrainTools";
        private const string RivalMark = "rival:";
        /// <summary>
        /// The constructor sets this field. Log and Guard read it without a null check, so they
        /// need a constructed module, while IsOn returns false until it and its host exist.
        /// </summary>
        private static Module current;

        internal Module() { current = this; }

        internal override string Id { get => Name; }
        internal override string DisplayName { get => Name; }
        internal override string ModuleVersion { get => Version; }
        internal override string SingleGuid { get => Guid; }

        internal override string EnabledDescription => "Turns the mod on or off. Off takes its tools out of the hoe's and cultivator's menus and gives the game's own tools back their own size and sharpness at once; on brings everything back, with each tool's remembered size.";
        internal override string SwitchedOffNote => "The hoe and the cultivator work as in the game.";

        internal static BepInEx.Logging.ManualLogSource Log => current.Host.Log;
        internal static bool IsOn => current != null && current.Host != null && current.Host.IsOn;
        internal static void Guard(string task, Action work) => current.Host.Guard(task, work);

        internal override string UpdateTask => "keeping the terrain tools in step with their settings";
        internal override bool OneSectionInBundle => false;

        internal override void BindSettings(ModuleSettings settings) => Settings.Bind(settings);

        internal static readonly (string Guid, string Short)[] Rivals =
        {
            // another mod changing the same terrain tools; the two would undo each other's work
            (AdvancedTerrainModifiers, "AdvancedTerrainModifiers"),
        };

        /// <summary>Marks each installed rival as missing, then resolves the other hooks.</summary>
        internal override void Resolve(List<string> missing, List<string> missingOptional)
        {
            // A rival counts only when it is listed and its plugin instance exists. It is reported
            // through missing as "rival:" plus its short name, e.g.
            // "rival:AdvancedTerrainModifiers".
            foreach (var (guid, shortName) in Rivals)
                if (BepInEx.Bootstrap.Chainloader.PluginInfos.TryGetValue(guid, out var info) && info.Instance != null)
                    missing.Add(RivalMark + shortName);
            GameHooks.Resolve(missing, missingOptional);
            WheelKeys.Resolve(missingOptional);
            QuickSlots.Resolve(missingOptional);
            GameWheel.Resolve(missingOptional);
            Trees.TreeHooks.Resolve(missingOptional);
            Folds.RebuildList = ManagerLink.Rebuild();
        }

        internal override string DescribeMissing(IList<string> missing)
        {
            // Entries with the rival prefix lose it here so the message can name the mods; with
            // none, the host's usual description is used.
            var rivals = missing.Where(each => each.StartsWith(RivalMark, StringComparison.Ordinal))
                                .Select(each => each.Substring(RivalMark.Length)).ToList();
            if (rivals.Count == 0) return base.DescribeMissing(missing);
            string names = string.Join(" and ", rivals);
            // With one rival the verb is "is", with more it is "are", and the names are joined by
            // "and".
            return $"{names} {(rivals.Count > 1 ? "are" : "is")} installed, and two mods changing the same terrain tools would undo each other. Uninstall {names} (or switch it off in the mod manager) and start the game again to use Terraformer. {SwitchedOffNote}";
        }

        internal override void Update()
        {
            Folds.Tick();
            Settings.UpgradeOnce();
            Memory.LoadOnce();
            Pieces.Sync();
            Dust.Sync();
            Controls.Tick();
            Strokes.Tick();
            Trees.TreeControls.Tick();
            // Without a local player, or with the mod off, the tool marks and the grid are hidden
            // every frame.
            if (Player.m_localPlayer == null || !IsOn) { Marks.Hide(); Grid.Hide(); }
        }

        // what switching the mod off undoes
        internal override IEnumerable<Action> UndoSteps =>
            new Action[] { Pieces.TakeOut, Marks.Clear, Grid.Clear, Dust.Restore, UnscaleGhost, Strokes.Forget, Trees.TreeGhost.Clear, WheelKeys.Forget, PaintOnly.Forget };

        /// <summary>
        /// Only a local player's ghost can be unscaled; with none, this step does nothing.
        /// </summary>
        private static void UnscaleGhost()
        {
            if (Player.m_localPlayer != null) Ghost.Unscale(Player.m_localPlayer);
        }
    }
}
