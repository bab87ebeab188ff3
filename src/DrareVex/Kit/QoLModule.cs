using System;
using System.Collections.Generic;

namespace DrareVex.Kit
{
    /// <summary>
    /// One module of the pack. The plug-in makes each with its parameterless constructor, binds its settings,
    /// lets it look up the game parts it needs, applies its patches and calls it every frame.
    /// </summary>
    internal abstract class QoLModule
    {
        /// <summary>The module's id; its Harmony id is the bundle's id, a dot and this in lower case.</summary>
        internal abstract string Id { get; }

        /// <summary>How the module is written for the player, in the log, and as its settings section.</summary>
        internal abstract string DisplayName { get; }

        internal abstract string ModuleVersion { get; }

        /// <summary>The plug-in id of the module's own release.</summary>
        internal abstract string SingleGuid { get; }

        /// <summary>The description of the module's Enabled setting.</summary>
        internal abstract string EnabledDescription { get; }

        /// <summary>Added to the end of the message when the module can't run.</summary>
        internal virtual string SwitchedOffNote => "";

        /// <summary>What Update does, for the log when it throws.</summary>
        internal virtual string UpdateTask => "updating";

        /// <summary>What LateUpdate does, for the log when it throws.</summary>
        internal virtual string LateUpdateTask => "updating after the frame";

        /// <summary>False puts each part of the module's settings in a section of its own.</summary>
        internal virtual bool OneSectionInBundle => true;

        /// <summary>True leaves the patches in place when the module stops after errors.</summary>
        internal virtual bool KeepPatchesAfterError => false;

        internal virtual bool EnabledByDefault => true;

        /// <summary>Logged once, when the module has started.</summary>
        internal virtual string ReadyMessage => DisplayName + " " + ModuleVersion + " is ready.";

        /// <summary>Why the module can't run, from what Resolve found missing.</summary>
        internal virtual string DescribeMissing(IList<string> missing)
            => ("The game has changed, and these parts were not found: " + string.Join(", ", missing) + ". " + SwitchedOffNote).Trim();

        internal abstract void BindSettings(ModuleSettings settings);

        /// <summary>
        /// Looks up the game parts the module needs. An entry in <paramref name="missing"/> keeps the module off;
        /// one in <paramref name="missingOptional"/> names a part that is then left out.
        /// </summary>
        internal abstract void Resolve(List<string> missing, List<string> missingOptional);

        /// <summary>Called every frame while the module runs, whether it is switched on or off.</summary>
        internal virtual void Update() { }

        /// <summary>Called after every frame's updates while the module runs, whether it is switched on or off.</summary>
        internal virtual void LateUpdate() { }

        /// <summary>Run in this order when the module is switched off or stops after errors.</summary>
        internal abstract IEnumerable<Action> UndoSteps { get; }

        /// <summary>Null until the plug-in has made the module's host.</summary>
        internal ModuleHost Host { get; set; }
    }
}
