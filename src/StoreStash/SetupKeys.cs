using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using DrareVex.Chests;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace StoreStash
{
    /// <summary>
    /// The setup keys. With a chest's window open, the setup key toggles the setups window for that
    /// chest and the copy and paste keys copy and paste its setup. With no window open, the copy and
    /// paste pointing keys do the same for the chest pointed at, and the setup key opens that chest;
    /// its setups window opens when the chest's window does, within the time out.
    /// </summary>
    internal static class SetupKeys
    {
        /// <summary>True while the inventory shows a chest's window.</summary>
        internal static Func<bool> ChestWindowOpen = () =>
        {
            InventoryGui gui = InventoryGui.instance;
            return gui != null && InventoryGui.IsVisible() && GameHooks.OpenChest(gui) != null;
        };
        private static int pressFrame = -1;   // the frame the pointing press is worked out on
        private static int boundFrame = -1;   // the frame the button names on the keys were worked out on

        private static PointingPress press;      // this frame's pointing press
        private static Container pressChest;     // the chest this frame's pointing press is for

        /// <summary>
        /// The names of the game's own buttons (<see cref="GameButtons.Candidates"/>) bound to the
        /// key of this frame's pointing press.
        /// </summary>
        private static readonly HashSet<string> Bound = new HashSet<string>(StringComparer.Ordinal);

        /// <summary>
        /// What a press of the copy or paste pointing key at a chest means, worked out once a frame by
        /// <see cref="PointingPressNow"/>.
        /// </summary>
        internal enum PointingPress
        {
            None,
            Copy,
            Paste,
        }

        /// <summary>
        /// Called once a frame. Setups off, the press is not looked at and a pending press is
        /// forgotten, so the keys keep whatever else they do. A pending press opens the setups
        /// window when its chest's window opens, within <see cref="WaitForWindow"/> seconds.
        /// </summary>
        internal static void Update()
        {
            if (!SetupSettings.Active)
            {
                waitingFor = null;
                keepCrouchUntil = -1f;
                return;
            }
            WatchCrouch();

            InventoryGui gui = InventoryGui.instance;
            Container open = gui != null && InventoryGui.IsVisible() ? GameHooks.OpenChest(gui) : null;
            if (!ReferenceEquals(waitingFor, null))
            {
                // A destroyed chest compares equal to null under Unity's overloaded operator while
                // the reference is still held, so a chest gone while waiting is dropped here; the
                // same holds for a different chest opening first or the time out running past.
                if (waitingFor == null || Time.time - waitingSince > WaitForWindow || (open != null && open != waitingFor))
                {
                    waitingFor = null;
                }
                else if (open == waitingFor)
                {
                    // The pending chest is cleared before the window opens, so a throw inside the
                    // open can't leave it pending and retry on every later frame.
                    Container chest = waitingFor;
                    waitingFor = null;
                    SetupWindow.Open(chest);
                }
            }

            // While a key is being asked for in settings, every press belongs to that prompt and
            // none is acted on here.
            if (Keys.Asking())
            {
                return;
            }
            if (Keys.Pressed() != Keys.Which.Setup)
            {
                return;
            }
            if (open != null)
            {
                // With the chest's window open, a typed name, the chat, the console or a split
                // dialog own the keys, and a press there must stay text.
                if (!KeysFree(gui))
                {
                    return;
                }
                // The setup key is looked at before copy and paste, so a combo shared with either
                // toggles the window and does nothing else.
                if (Keys.IsPressed(SetupSettings.Key.Value))
                {
                    if (Setups.Settable(open))
                    {
                        SetupWindow.Toggle(open);
                    }
                    else
                    {
                        Messages.Center("This chest can't have a setup.");
                    }
                    return;
                }
                if (Keys.IsPressed(SetupSettings.CopyKey.Value))
                {
                    // A name typed into the setups window but not yet written is saved first, so
                    // the copy carries it and a paste doesn't overwrite it afterwards.
                    SetupWindow.SaveTyped();
                    SetupClipboard.Copy(open);
                    return;
                }
                if (Keys.IsPressed(SetupSettings.PasteKey.Value))
                {
                    SetupWindow.SaveTyped();
                    SetupClipboard.Paste(open);
                }
                return;
            }

            // This reads the press worked out once for the frame, the same one the button patch
            // hid the game's own buttons by, so the two always agree.
            PointingPress point = PointingPressNow(out Container hovered);
            if (point != PointingPress.None)
            {
                // The copy and paste keys' modifiers are also the game's crouch gesture; the
                // crouch from before they went down is put back.
                PutCrouchBack();
                if (point == PointingPress.Copy)
                {
                    SetupClipboard.Copy(hovered);
                }
                else
                {
                    SetupClipboard.PastePointed(hovered);
                }
                return;
            }
            // The setup key opens a pointed chest only with no window showing, and only when the
            // quick stack part doesn't want the key itself.
            if (InventoryGui.IsVisible() || !Keys.IsPressed(SetupSettings.Key.Value) || !QuickStack.TakesKeys())
            {
                return;
            }
            Player player = Player.m_localPlayer;
            Container hover = Pointed(player);
            if (hover == null)
            {
                return;
            }
            // The wait starts only when the game accepts the interaction; a locked or out of range
            // chest leaves nothing pending.
            if (hover.Interact(player, false, false))
            {
                waitingFor = hover;
                waitingSince = Time.time;
            }
        }

        /// <summary>Forgets a pending setup press.</summary>
        internal static void Cancel()
        {
            waitingFor = null;
            keepCrouchUntil = -1f;
        }

        /// <summary>The nearby chest the player points at, when there is one that takes a setup.</summary>
        internal static Container Pointed(Player player)
        {
            GameObject hovering = player != null ? player.GetHoverObject() : null;
            Container found = hovering != null ? hovering.GetComponentInParent<Container>() : null;
            return Setups.Settable(found) ? found : null;
        }

        /// <summary>True when pointing at a chest, with that chest's own window closed.</summary>
        internal static bool PointingAtChest()
        {
            return !InventoryGui.IsVisible() && Pointed(Player.m_localPlayer) != null;
        }

        /// <summary>
        /// Whether copy and paste pointing at a chest is off until the game starts again, as told once.
        /// </summary>
        internal static bool PointingOff { get; private set; }

        /// <summary>
        /// Said once and off until the game starts again, when the pointing keys can no longer be
        /// handled; the gesture's own crouch is then back and the game's keys left as they are.
        /// This is the emergency switch, not how the keys are told apart, which is <see cref="Decide"/>.
        /// </summary>
        internal static void SwitchPointingOff(string task, Exception error)
        {
            if (PointingOff)
            {
                return;
            }
            PointingOff = true;
            // The message is best effort: a throw while logging or showing it must not escape from
            // the input patch that called this.
            try
            {
                Module.Log.LogWarning(
                    "An error while " + task + ": copying and pasting setups pointing at a chest is off until "
                    + "the game starts again; " + string.Format("the rest of StoreStash works on, and with a chest's window open its copy and paste keys "
                    + "do. {0}", error));
                Messages.Center(
                    "StoreStash: copy and paste pointing at a chest is off until the game starts again (see the log). With the chest open they still work.");
            }
            catch (Exception)
            {
            }
        }

        internal static PointingPress PointingPressNow(out Container chest)
        {
            // Worked out at most once a frame: the button patch asks for each game button it sees,
            // and all of them need the same answer.
            int frame = Time.frameCount;
            if (frame != pressFrame)
            {
                pressFrame = frame;
                press = PointingPress.None;
                pressChest = null;
                if (!PointingOff)
                {
                    try
                    {
                        // Only a throw in deciding turns pointing off, not a press that comes to
                        // nothing.
                        Decide();
                    }
                    catch (Exception error)
                    {
                        press = PointingPress.None;
                        pressChest = null;
                        SwitchPointingOff("telling a copy or paste pointing at a chest", error);
                    }
                }
            }
            chest = pressChest;
            return press;
        }

        /// <summary>
        /// Says what this press of either key pointing at a chest is, when it is one; with both
        /// pressed, the one with more modifiers wins, copy on a tie. Written into <see cref="press"/>
        /// and <see cref="pressChest"/>.
        /// </summary>
        private static void Decide()
        {
            KeyboardShortcut copy = SetupSettings.CopyKeyPointing.Value;
            KeyboardShortcut paste = SetupSettings.PasteKeyPointing.Value;
            bool copyPressed = Keys.IsPressed(copy);
            bool pastePressed = Keys.IsPressed(paste);
            if (copyPressed || pastePressed)
            {
                // The setup key itself held means a setup press, not a copy or paste, so a combo
                // shared with the setup key never turns into one.
                if (SetupSettings.Active && !Keys.Asking()
                    && !InventoryGui.IsVisible()
                    && QuickStack.TakesKeys()
                    && !Keys.IsPressed(SetupSettings.Key.Value)
                    && Keys.Pressed() == Keys.Which.Setup)
                {
                    pressChest = Pointed(Player.m_localPlayer);
                    if (pressChest != null)
                    {
                        // Ctrl+Shift+C against Ctrl+V: copy has two modifiers to paste's one and
                        // wins; with equal counts copy wins too.
                        press = copyPressed && (!pastePressed || copy.Modifiers.Count() >= paste.Modifiers.Count())
                            ? PointingPress.Copy
                            : PointingPress.Paste;
                    }
                }
            }
        }

        /// <summary>The game's table of its own buttons, read once.</summary>
        private static readonly FieldInfo ButtonsField = AccessTools.Field(typeof(ZInput), "m_buttons");

        /// <summary>ZInput's path for an always listed key, also read once.</summary>
        private static readonly MethodInfo PathOfKey = AccessTools.Method(
            typeof(ZInput), "KeyCodeToPath", new[] { typeof(KeyCode), typeof(bool) });

        /// <summary>Whether a game's own button's bindings hide it this frame, worked out once a frame.</summary>
        internal static bool HidesButton(string name)
        {
            // Within a fixed time step nothing is hidden.
            if (Time.inFixedTimeStep || PointingOff)
            {
                return false;
            }
            PointingPress press = PointingPressNow(out Container chest);
            if (press == PointingPress.None)
            {
                return false;
            }
            KeyCode key = (press == PointingPress.Copy ? SetupSettings.CopyKeyPointing.Value : SetupSettings.PasteKeyPointing.Value).MainKey;
            // The set is rebuilt for this frame's press only, not for each button name asked
            // about.
            if (boundFrame != pressFrame)
            {
                boundFrame = pressFrame;
                FindBound(key);
            }
            return Bound.Contains(name);
        }

        /// <summary>The game's buttons bound to a key pointing at a chest, the set built once a frame rather than on every checked button.</summary>
        private static void FindBound(KeyCode key)
        {
            Bound.Clear();
            object buttons = ZInput.instance != null && ButtonsField != null ? ButtonsField.GetValue(ZInput.instance) : null;
            // The path is the game's own name for the key, compared against each candidate
            // button's bound path.
            string path = PathOfKey != null ? PathOfKey.Invoke(null, new object[] { key, false }) as string : null;
            IDictionary<string, ZInput.ButtonDef> table = buttons as IDictionary<string, ZInput.ButtonDef>;
            // Without the game's table or path nothing is hidden, and the warning is written once
            // per run.
            if (table == null || string.IsNullOrEmpty(path))
            {
                if (!saidUnfound)
                {
                    saidUnfound = true;
                    Module.Log.LogWarning(
                        "The game's own buttons on the setup copy and paste keys couldn't be found (the game has "
                        + "changed): pointing at a chest, Ctrl+C may also toggle walking, and Ctrl+V auto pickup.");
                }
                return;
            }
            Bound.UnionWith(GameButtons.BoundTo(path, GameButtons.Candidates, name =>
            {
                return table.TryGetValue(name, out ZInput.ButtonDef def) && def != null ? def.GetActionPath(true) : null;
            }));
        }

        private static bool saidUnfound;

        /// <summary>The game's crouch toggle on the local player, read and set directly.</summary>
        private static readonly AccessTools.FieldRef<Player, bool> CrouchOf = FindCrouch();

        /// <summary>The crouch toggle's field, or null when the game no longer has it as a flag.</summary>
        private static AccessTools.FieldRef<Player, bool> FindCrouch()
        {
            FieldInfo field = AccessTools.Field(typeof(Player), "m_crouchToggled");
            if (field == null || field.FieldType != typeof(bool))
            {
                return null;
            }
            return AccessTools.FieldRefAccess<Player, bool>(field);
        }

        /// <summary>
        /// Until when a crouch put back by a pointing press is held against the game's gestures,
        /// while the modifiers stay down; -1 when none is.
        /// </summary>
        private static float keepCrouchUntil = -1f;

        internal const float KeepCrouchFor = 0.3f;

        /// <summary>The crouch as last seen with no pointing modifier held.</summary>
        private static bool crouchBefore;

        /// <summary>Whether a crouch reading has been seen at all, and so a real one for the chest.</summary>
        private static bool crouchSeen;

        /// <summary>
        /// The crouch a pointing press put back, held while <see cref="keepCrouchUntil"/> runs.
        /// </summary>
        private static bool crouchWanted;

        private static Container waitingFor;          // the chest whose window a pending setup press opens
        private static float waitingSince;             // when the press was seen
        internal const float WaitForWindow = 6f;        // seconds the chest may take to come into range

        /// <summary>
        /// Notes the crouch while no pointing modifier is held, and keeps a put back crouch as
        /// <see cref="crouchWanted"/> while the modifiers stay down, up to <see cref="KeepCrouchFor"/>.
        /// </summary>
        private static void WatchCrouch()
        {
            Player player = Player.m_localPlayer;
            if (player == null || CrouchOf == null)
            {
                crouchSeen = false;
                keepCrouchUntil = -1f;
                return;
            }
            bool held = ModifiersHeld();
            // Up to 0.3 seconds after a press, with the modifiers still down, the game may set the
            // crouch again each fixed step; it is set back every frame within that time.
            if (keepCrouchUntil >= 0f)
            {
                if (held && Time.time <= keepCrouchUntil)
                {
                    // The game's gestures set the crouch each fixed step from keys this mod doesn't
                    // hold; the next ticks after a press may run before this update sees it.
                    if (CrouchOf(player) != crouchWanted)
                    {
                        CrouchOf(player) = crouchWanted;
                    }
                }
                else
                {
                    keepCrouchUntil = -1f;
                }
            }
            // With a modifier down, the crouch may already be the gesture's own, so only a reading
            // taken with none held counts as the one before.
            if (!held)
            {
                crouchBefore = CrouchOf(player);
                crouchSeen = true;
            }
        }

        /// <summary>
        /// Puts the crouch back to the one the player had before a modifier was pressed, since a
        /// setup's pointing keys never mean crouching.
        /// </summary>
        private static void PutCrouchBack()
        {
            Player player = Player.m_localPlayer;
            // Without a reading taken with no modifier held, there is no earlier crouch to put
            // back, and none is set.
            if (player == null || CrouchOf == null || !crouchSeen || !ModifiersHeld())
            {
                return;
            }
            crouchWanted = crouchBefore;
            keepCrouchUntil = Time.time + KeepCrouchFor;
            if (CrouchOf(player) != crouchWanted)
            {
                CrouchOf(player) = crouchWanted;
            }
        }

        /// <summary>Rebuilt from both keys' combos when the pointing keys change.</summary>
        private static KeyCode[] pointingModifiers;

        /// <summary>Forgets the keys' combos, rebuilt from whatever they hold next.</summary>
        internal static void PointingKeysChanged()
        {
            pointingModifiers = null;
        }

        /// <summary>True when a modifier of either copy or paste pointing at a chest key is held.</summary>
        private static bool ModifiersHeld()
        {
            if (pointingModifiers == null)
            {
                // KeyCode.None fills unused modifier slots and would never read as held, so it is
                // left out; duplicates between the two keys are checked once.
                pointingModifiers = SetupSettings.CopyKeyPointing.Value.Modifiers.Concat(SetupSettings.PasteKeyPointing.Value.Modifiers)
                    .Where(modifier => modifier != KeyCode.None)
                    .Distinct()
                    .ToArray();
            }
            for (int i = 0; i < pointingModifiers.Length; i++)
            {
                if (ZInput.GetKey(pointingModifiers[i], false))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>False while something else owns the keyboard.</summary>
        private static bool KeysFree(InventoryGui gui)
        {
            if (gui.m_splitDialog != null && gui.m_splitDialog.IsActive)
            {
                return false;
            }
            if (Chat.instance != null && Chat.instance.HasFocus())
            {
                return false;
            }
            if (Console.IsVisible() || TextInput.IsVisible() || Menu.IsVisible() || QuickStack.ManagerWindowOpen())
            {
                return false;
            }
            GameObject selected = EventSystem.current != null ? EventSystem.current.currentSelectedGameObject : null;
            if (selected != null)
            {
                TMP_InputField typing = selected.GetComponent<TMP_InputField>();
                if (typing != null && typing.isFocused)
                {
                    return false;
                }
                InputField legacy = selected.GetComponent<InputField>();
                if (legacy != null && legacy.isFocused)
                {
                    return false;
                }
            }
            return true;
        }
    }

    /// <summary>
    /// Keeps the game's own buttons off while the player is pointing at a chest with a copy or a
    /// paste, so the two keys [StoreStash] registers there don't also toggle the walk and pick up
    /// items.
    /// </summary>
    [HarmonyPatch(typeof(ZInput), nameof(ZInput.GetButtonDown))]
    [HarmonyPriority(Priority.Last)]
    internal static class SetupKeysKeepTheGamesButtons
    {
        private static void Postfix(string name, ref bool __result)
        {
            if (!__result || SetupKeys.PointingOff || !SetupSettings.Active)
            {
                return;
            }
            try
            {
                // Resetting the result, not ZInput.ResetButtonStatus(): that changes the pressed
                // state on every button's pair, and one that has been told which button this is
                // keeps apart would stop checking the keys for the rest of the frame.
                if (SetupKeys.HidesButton(name))
                {
                    __result = false;
                }
            }
            catch (Exception error)
            {
                SetupKeys.SwitchPointingOff("keeping the game's own keys out of a setup's copy or paste", error);
            }
        }
    }
}
