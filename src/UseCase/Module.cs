/*
 * Plugs the UseCase feature into the shared module host. At load it binds its settings, resolves
 * the game members it needs and records anything optional that is missing. Each frame it advances
 * the folds and hides the panel while the mod or the panel is off; otherwise it ticks the index,
 * reads the panel's keys and tidies the panel. UndoSteps hides the panel and then forgets the
 * index.
 */
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace UseCase
{
    /// <summary>
    /// The UseCase module: it binds its settings, resolves the game members it needs, and each frame
    /// keeps the panel's keys and its list of uses.
    /// </summary>
    internal sealed class Module : DrareVex.Kit.QoLModule
    {
        internal const string Guid = "modprojects.usecase";
        internal const string Name = "Use Case";
        internal const string Version = "0.2.3";

        private static Module current;
        /// <summary>
        /// The constructor stores the instance in a static so that Log, IsOn and Guard can reach
        /// the host; Log and Guard need a module to exist.
        /// </summary>
        internal Module() { current = this; }
        internal override string Id { get { return "UseCase"; } }
        internal override string DisplayName { get { return Name; } }
        internal override string ModuleVersion { get { return Version; } }
        internal override string SingleGuid { get { return Guid; } }
        internal override bool OneSectionInBundle { get { return false; } }
        internal override string EnabledDescription { get {
            return "Turns the mod on or off. Off takes the panel away at once and the game's tooltip is all that shows; on brings it back. Out of the box the panel itself waits for \"Show the panel\" below."; } }
        internal override string SwitchedOffNote { get { return "The game's tooltips show as they do without the mod."; } }
        internal override string UpdateTask { get { return "keeping the panel's keys and its list of uses"; } }

        internal static ManualLogSource Log { get { return current.Host.Log; } }
        internal static bool IsOn { get { return current != null && current.Host != null && current.Host.IsOn; } }
        internal static void Guard(string task, System.Action work) { current.Host.Guard(task, work); }

        internal override void BindSettings(DrareVex.Kit.ModuleSettings settings) { Settings.Bind(settings); }

        /// <summary>
        /// Knowledge only records missing optional fields here; Stamp works without them by taking
        /// the caller's number instead.
        /// </summary>
        internal override void Resolve(System.Collections.Generic.List<string> missing, System.Collections.Generic.List<string> missingOptional)
        {
            GameHooks.Resolve(missing, missingOptional);
            Knowledge.Resolve(missingOptional);
            Seasons.Resolve(missingOptional);
            Folds.RebuildList = ManagerLink.Rebuild();
            // The seen-places data is kept under BepInEx's configuration folder.
            Seen.Folder = BepInEx.Paths.ConfigPath;
            DrareVex.ListPicker.Lists.Resolve(missingOptional);
        }

        internal override void Update()
        {
            // Folds tick before the on/off check, so they keep running even while the panel is
            // hidden.
            Folds.Tick();
            // While off, the panel is hidden every frame and neither the index nor the keys are
            // touched.
            if (!IsOn || !Settings.ShowPanel.Value) { Panel.HideAll(); return; }
            Index.Tick();
            Keys();
            Panel.Tidy();
        }

        internal override System.Collections.Generic.IEnumerable<System.Action> UndoSteps
        {
            get
            {
                yield return Panel.HideAll;
                yield return Index.Forget;
            }
        }

        private static void Keys()
        {
            // No key is read while text is being typed, so typing a bound letter does not toggle,
            // pin or hide anything.
            if (Typing()) { return; }
            // The toggle key flips the panel only in the key-toggled mode; the pin key works in
            // every mode.
            if (Settings.When.Value == ShowWhen.ToggledByKey && Settings.Pressed(Settings.Key.Value))
            {
                Panel.ToggledOn = !Panel.ToggledOn;
            }
            if (Settings.Pressed(Settings.PinKey.Value))
            {
                Panel.Pin();
            }
            var shown = Panel.ShownFor;
            // The ignore key acts only while the panel is showing a resource.
            if (shown == null || !Settings.Pressed(Settings.IgnoreKey.Value)) { return; }
            var name = DrareVex.Catalogue.GameFacts.Localize(shown);
            // Loose.WithName leaves the setting unchanged when the name is already on it, so
            // pressing the key again adds no duplicate.
            Settings.NeverShowFor.Value = Loose.WithName(Settings.NeverShowFor.Value, name);
            Log.LogInfo(name + " added to \"Never show a list for these resources\".");
        }

        internal static bool Typing()
        {
            // Typing is assumed when chat has focus, the console or text input is visible, or a
            // focused TextMeshPro or legacy input field is selected.
            if (Chat.instance != null && Chat.instance.HasFocus()) { return true; }
            if (Console.IsVisible() || TextInput.IsVisible()) { return true; }
            var selected = UnityEngine.EventSystems.EventSystem.current != null ? UnityEngine.EventSystems.EventSystem.current.currentSelectedGameObject : null;
            if (selected == null) { return false; }
            var inputField = selected.GetComponent<TMPro.TMP_InputField>();
            var legacyInput = selected.GetComponent<UnityEngine.UI.InputField>();
            return (inputField != null && inputField.isFocused) || (legacyInput != null && legacyInput.isFocused);
        }
    }
}
