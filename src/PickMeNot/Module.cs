/*
 * Presents Pick Me Not to the Kit as a module: its id, name, version, descriptions and task
 * labels, and the settings, game hooks and per-frame work the Kit drives. The constructor stores
 * the instance in a static field, and static code uses it to read the host's log and state and to
 * run guarded work. Each frame, Update handles the key before the padlocks, LateUpdate runs the
 * removal messages, and UndoSteps lists what to tear down.
 */
using System.Collections.Generic;
using Jotunn;
using DrareVex.Kit;

namespace PickMeNot;

// Which mod this is and its version, as a module of the Kit.
internal sealed class Module : QoLModule
{
    internal const string Guid = "obtetia.pickmenot";
    internal const string Name = "Pick Me Not";
    internal const string Version = "0.1.2";

    /// <summary>
    /// Set by the constructor. Until a module with a host exists, Log gives null and IsOn and
    /// IsActive give false.
    /// </summary>
    private static Module current;

    internal Module()
    {
        current = this;
    }

    internal override string Id
    {
        get { return "PickMeNot"; }
    }

    internal override string DisplayName
    {
        get { return Name; }
    }

    internal override string ModuleVersion
    {
        get { return Version; }
    }

    internal override string SingleGuid
    {
        get { return Guid; }
    }

    internal override string EnabledDescription
    {
        get
        {
            return "Turns the mod on or off. Off: no key, no lock lines or padlocks, and your game no longer keeps anyone from picking or removing a locked plant. The plants keep their locks, so friends with the mod on still can't pick them. On brings it all back.";
        }
    }

    internal override string SwitchedOffNote
    {
        get { return "Plants keep their locks: friends with Pick Me Not on still can't pick them."; }
    }

    internal static BepInEx.Logging.ManualLogSource Log
    {
        get { return current?.Host?.Log; }
    }

    internal static bool IsOn
    {
        get { return current != null && current.Host != null && current.Host.IsOn; }
    }

    internal static bool IsActive
    {
        get { return current != null && current.Host != null && current.Host.Active; }
    }

    internal static void Guard(string task, System.Action work)
    {
        current.Host.Guard(task, work);
    }

    internal override string UpdateTask
    {
        get { return "locking plants"; }
    }

    internal override string LateUpdateTask
    {
        get { return "saying why a plant wasn't removed"; }
    }

    internal override void BindSettings(ModuleSettings settings)
    {
        Settings.Bind(settings);
    }

    /// <summary>
    /// Missing required hooks go into the first list; the two other helpers only report into the
    /// optional one.
    /// </summary>
    internal override void Resolve(List<string> missing, List<string> missingOptional)
    {
        GameHooks.Resolve(missing, missingOptional);
        PlantEverything.Resolve(missingOptional);
        DrareVex.ListPicker.Lists.Resolve(missingOptional);
    }

    internal override void Update()
    {
        KeyPress.Update();
        Padlocks.Update();
    }

    internal override void LateUpdate()
    {
        Removal.LateUpdate();
    }

    /// <summary>
    /// Yielded in this order: the padlocks are hidden and their host destroyed first, then the
    /// removal and key state are dropped.
    /// </summary>
    internal override IEnumerable<System.Action> UndoSteps
    {
        get
        {
            yield return Padlocks.Hide;
            yield return Removal.Forget;
            yield return KeyPress.Forget;
        }
    }
}
