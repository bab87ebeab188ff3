using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace GrandEntrance;

/// <summary>
/// The key does at a chosen door what the game's E does, and moves the doors of the same kind beside it along. Whether a door stands still is read through the game's own Door.CanInteract, and a key whose main key isn't E presses through the game's own Player.Interact.
/// </summary>
internal static class Doors
{
    private static MethodInfo canInteract;
    private static MethodInfo playerInteract;

    /// <summary>
    /// Set while this mod presses the doors beside the one pressed, so those presses are not followed again.
    /// </summary>
    private static bool grouping;

    /// <summary>
    /// Set while this mod makes the game's E press for a key that isn't it, so that press is followed without the key being read again.
    /// </summary>
    private static bool ownPress;

    /// <summary>
    /// A missing Door.CanInteract is required; a missing Player.Interact only drops keys other than
    /// the game's E.
    /// </summary>
    internal static void Resolve(List<string> missing, List<string> missingOptional)
    {
        canInteract = typeof(Door).GetMethod(
            "CanInteract", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
        if (canInteract == null || canInteract.ReturnType != typeof(bool))
        {
            // A method of the wrong return type is cleared so nothing later casts its result to
            // bool.
            canInteract = null;
            missing.Add("the game's check that a door stands still (Door.CanInteract)");
        }

        playerInteract = typeof(Player).GetMethod(
            "Interact", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null,
            new[] { typeof(GameObject), typeof(bool), typeof(bool) }, null);
        if (playerInteract == null)
            missingOptional.Add("the game's E press (Player.Interact): only a key whose main key is the game's E works");
    }

    /// <summary>
    /// The game unloads its scenes between sessions, so nothing noted in one is kept for the next.
    /// </summary>
    internal static void Forget()
    {
        grouping = false;
        ownPress = false;
        pressFrame = -1;
    }

    /// <summary>
    /// A door that needs a key to open, or one that can't be closed again, is never moved by this mod.
    /// </summary>
    internal static bool CanGroup(GameObject prefab)
    {
        var door = prefab != null ? prefab.GetComponent<Door>() : null;
        return door != null && door.m_keyItem == null && !door.m_canNotBeClosed;
    }

    /// <summary>
    /// Noted before the door reacts to the press, from what the door is like right at that moment. Null where the press moves no other door.
    /// </summary>
    internal static Press Before(Door door, Humanoid who, bool hold)
    {
        // Presses made while grouping, held presses and presses by anyone but the local player
        // never start a group.
        if (grouping || hold || door == null || who == null || who != Player.m_localPlayer)
            return null;
        // A press this mod made itself from LateUpdate is followed without reading the key again,
        // since the key was already read that frame.
        if (!ownPress && !Settings.KeyPressed())
            return null;

        // Noted before the list check, so LateUpdate in the same frame doesn't press the door a
        // second time.
        pressFrame = Time.frameCount;
        var prefab = Utils.GetPrefabName(door.gameObject);
        if (!DoorRules.Listed(Settings.Doors.Value, prefab))
            return null;
        if (!Read(door, prefab, out var facts) || !DoorRules.PressMoves(facts))
            return null;

        return new Press { Door = door, Who = (Player)who, Facts = facts };
    }

    /// <summary>
    /// Once the pressed door has reacted, the doors of its kind within the range that go with it are pressed the same way.
    /// </summary>
    internal static void After(Press press, bool result)
    {
        // A false result means the game didn't move the pressed door, so none beside it moves
        // either.
        if (press == null || !result || press.Door == null || press.Who == null)
            return;

        var range = Settings.Radius.Value;
        var sameState = Settings.SameStateOnly.Value;
        var pressed = new Vector3(press.Facts.X, press.Facts.Y, press.Facts.Z);
        // The same reach DoorRules.Moves uses; the extra 0.01 on the square only lets the cheap
        // pre-check pass doors Moves then decides on exactly.
        var reach = range + DoorRules.Tolerance;

        // Collected first and pressed after, so the decision for every door rests on the state
        // before any of them moved.
        var others = new List<Door>();
        foreach (var door in UnityEngine.Object.FindObjectsByType<Door>(FindObjectsSortMode.None))
        {
            if (door == null || door == press.Door)
                continue;
            if ((door.transform.position - pressed).sqrMagnitude > reach * reach + 0.01f)
                continue;

            var prefab = Utils.GetPrefabName(door.gameObject);
            if (prefab != press.Facts.Prefab)
                continue;

            if (!Read(door, prefab, out var facts) || !DoorRules.Moves(press.Facts, facts, range, sameState))
                continue;
            others.Add(door);
        }
        if (others.Count == 0)
            return;

        // Cleared in finally, so a throwing Interact can't leave every later press treated as part
        // of a group.
        grouping = true;
        try
        {
            foreach (var other in others)
                other.Interact(press.Who, false, false);
        }
        finally { grouping = false; }
    }

    /// <summary>
    /// For a key the game's E doesn't handle: the pointed door is pressed through the game's own Player.Interact, unless a press at a door was already noted this frame or the game's own Use button is down.
    /// </summary>
    internal static void LateUpdate()
    {
        if (!Module.IsOn || playerInteract == null)
            return;
        // Skipped when the game's own press at a door was already followed this frame, or the door
        // would be pressed twice.
        if (pressFrame == Time.frameCount)
            return;

        if (!Settings.KeyPressed() || !Settings.TakesKeys())
            return;
        // The game's Use button handles this frame's press itself, and its Interact patch follows
        // it.
        if (ZInput.GetButtonDown("Use") || ZInput.GetButtonDown("JoyUse"))
            return;

        var player = Player.m_localPlayer;
        var hover = player != null ? player.GetHoverObject() : null;
        if (hover == null)
            return;
        // Only a Door that is the hovered object's interactable counts; any other interactable is
        // left to the game.
        var door = hover.GetComponentInParent<Interactable>() as Door;
        if (door == null)
            return;
        if (!DoorRules.Listed(Settings.Doors.Value, Utils.GetPrefabName(door.gameObject)))
            return;

        pressFrame = Time.frameCount;
        // Cleared in finally, so a throwing Invoke can't make later presses skip the key check.
        ownPress = true;
        try
        {
            playerInteract.Invoke(player, new object[] { hover, false, false });
        }
        finally { ownPress = false; }
    }

    /// <summary>
    /// What the decision works from: the synced state, and Door.CanInteract as the game reads it.
    /// </summary>
    private static bool Read(Door door, string prefab, out DoorFacts facts)
    {
        // Default facts on false; callers skip the door then.
        facts = default;
        var view = door.GetComponent<ZNetView>();
        // A door without a valid network view has no synced state to read.
        if (view == null || !view.IsValid())
            return false;

        var pos = door.transform.position;
        facts = new DoorFacts
        {
            Prefab = prefab,
            X = pos.x,
            Y = pos.y,
            Z = pos.z,
            Open = view.GetZDO().GetInt(ZDOVars.s_state, 0) != 0,
            Ready = (bool)canInteract.Invoke(door, null),
            NeedsKey = door.m_keyItem != null,
            StaysOpen = door.m_canNotBeClosed,
            WardAllows = !door.m_checkGuardStone || PrivateArea.CheckAccess(pos, 0f, false, false),
        };
        return true;
    }

    /// <summary>
    /// -1 matches no frame, so the first frame is never taken for one already pressed.
    /// </summary>
    private static int pressFrame = -1;

    internal sealed class Press
    {
        internal Door Door;
        internal Player Who;
        internal DoorFacts Facts;
    }
}
