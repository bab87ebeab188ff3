/*
 * Lets the local player mark a placed chest as reserved, or free it again. There are two ways to
 * do it: a key pressed while pointing at the chest, or a padlock button copied from Place stacks
 * in the open chest's window. Settings binds the config entries that both paths read. The mark is
 * a bool in the chest's ZDO, and it only sticks when this client owns that ZDO. When it does,
 * Mark.Update writes at once; otherwise it queues a single Pending request, Advance hands it to
 * ChestClaims, and Claimed writes once ownership arrives. WindowButton.Update shows the button
 * only for a chest that Mark.Reservable accepts, and repaints it when the mark changes.
 */
using BepInEx.Configuration;
using DrareVex.Chests;
using DrareVex.Kit;
using System;
using System.Linq;
using System.Reflection;
using Splatform;
using UnityEngine;
using UnityEngine.UI;

namespace ReserveStock
{
    /// <summary>
    /// Holds the config entries, which stay null until Bind runs, and the key checks that Mark and
    /// the patches read every frame.
    /// </summary>
    internal static class Settings
    {
        internal static ConfigEntry<bool> Enabled { get; private set; }

        internal static ConfigEntry<bool> BlockPlaceStacks { get; private set; }

        internal static ConfigEntry<bool> ShowButton { get; private set; }

        internal static ConfigEntry<bool> ShowHoverLine { get; private set; }

        internal static ConfigEntry<bool> ShowKeyHint { get; private set; }

        internal static ConfigEntry<KeyboardShortcut> Key { get; private set; }

        /// <summary>
        /// Must run before any Update or patch reads these entries.
        /// </summary>
        internal static void Bind(ModuleSettings settings)
        {
            Enabled = settings.Enabled;
            PerformanceMods.Bind(settings);
            Key = settings.Bind("General", "Key", new KeyboardShortcut(KeyCode.E, KeyCode.LeftAlt),
                "Key to reserve the chest you point at", 40,
                "Reserves the chest you're pointing at, or frees it if it's reserved, without opening it. " +
                "Left Alt + E by default, since Left Shift + E renames a chest (MyLittleUI). Keep a key such as Left Alt with E: " +
                "with plain E, E would reserve chests instead of opening them. Anyone who could " +
                "open the chest can reserve or free it; not while someone has it open.");
            ShowButton = settings.Bind("General", "ShowButton", true, "Button in the chest window", 39,
                "A padlock button beside Place stacks in an open chest's window: click it to reserve the chest or free it. " +
                "Closed and orange while the chest is reserved. Off: no button; the key works either way.");
            ShowHoverLine = settings.Bind("General", "ShowHoverLine", true, "Say \"Reserved\" when pointing at one", 38,
                "Adds a line, Reserved, to a reserved chest's hover text.");
            ShowKeyHint = settings.Bind("General", "ShowKeyHint", false, "Show the key when pointing at a chest", 37,
                "Adds the key and what it does (Reserve, or Unreserve) to every chest's hover text, as the game shows its own keys.");
            BlockPlaceStacks = settings.Bind("General", "BlockPlaceStacks", false,
                "Place stacks leaves reserved chests alone too", 36,
                "Off: by hand, nothing is ever blocked at a reserved chest: taking, adding and Place stacks in its window, and holding E on it, all work as usual, since they're a choice made at that one chest. On: " +
                "Place stacks and holding E do nothing at a reserved chest and say why. StoreStash (in the pack) has the same setting for its own Place stacks and holding E: either one on leaves reserved chests alone. " +
                "Quick stack to nearby chests (StoreStash's, or HexQuickStackStorage's P and Q) leaves reserved chests alone either way.");
        }

        // Pressed once, not held.
        internal static bool Pressed(KeyboardShortcut key) =>
            key.MainKey != KeyCode.None && ZInput.GetKeyDown(key.MainKey) &&
            key.Modifiers.All(modifier => ZInput.GetKey(modifier));

        // Held, so a chest can be kept open while reserving it.
        internal static bool Held(KeyboardShortcut key) =>
            key.MainKey != KeyCode.None && ZInput.GetKey(key.MainKey) &&
            key.Modifiers.All(modifier => ZInput.GetKey(modifier));

        /// <summary>
        /// Lists modifiers first and the main key last, each passed through Spaced: Left Alt with E
        /// reads "Left Alt + E".
        /// </summary>
        internal static string KeyText(KeyboardShortcut key) =>
            string.Join(" + ", key.Modifiers.Concat(new[] { key.MainKey }).Select(Spaced));

        // LeftAlt as "Left Alt", Alpha8 as 8.
        static string Spaced(KeyCode code)
        {
            string name = code.ToString();
            // "Alpha8" is six characters long and keeps only its last one, giving "8".
            if (name.StartsWith("Alpha") && name.Length == 6) return name.Substring(5);
            var text = new System.Text.StringBuilder();
            for (int i = 0; i < name.Length; i++)
            {
                // A space goes before a capital that follows a non-capital, so "LeftAlt" becomes
                // "Left Alt", while "F12" stays "F12".
                if (i > 0 && char.IsUpper(name[i]) && !char.IsUpper(name[i - 1])) text.Append(' ');
                text.Append(name[i]);
            }
            return text.ToString();
        }
    }

    /// <summary>
    /// Turns a key press or a button click into a write of the reserve mark. When another client
    /// owns the chest's ZDO, it keeps at most one request waiting in pending.
    /// </summary>
    internal static class Mark
    {
        // How long to keep waiting for the chests being taken from to let go.
        internal const float WaitForService = 5f;

        /// <summary>
        /// The one request waiting for ownership, or null. Update sets it; Advance, Claimed, Wrote
        /// and Cancel clear it.
        /// </summary>
        static Pending pending;

        /// <summary>
        /// Since is the Time.time at which the request was queued, and bounds the wait for
        /// ChestClaims. Started turns true once ChestClaims.Start has taken the chest; after that
        /// Advance only waits for Claimed.
        /// </summary>
        sealed class Pending
        {
            internal Container Chest;
            internal bool Reserve;
            internal float Since;
            internal bool Started;
        }

        // Whether a chest can carry the mark at all.
        internal static bool Reservable(Container chest)
        {
            if (chest == null || chest.GetType() != typeof(Container)) return false;       // only a plain Container, no subclass
            // No graves.
            if (chest.GetComponentInParent<TombStone>() != null) return false;
            // An obliterator can only be freed, not reserved.
            if (ChestFinder.IsObliterator(chest) && !ChestReserve.IsReserved(chest)) return false;
            // Only a piece a player built counts, so a chest with no Piece in its parents is not
            // reservable.
            Piece piece = chest.GetComponentInParent<Piece>();
            return piece != null && piece.IsPlacedByPlayer();
        }

        // Stores the mark in the chest's ZDO; only the owner's write sticks.
        internal static bool Write(Container chest, bool reserved)
        {
            // Writes nothing and returns false when the chest or its view is missing or another
            // client owns the ZDO; callers then report this or queue a claim.
            ZNetView view = chest != null ? ChestHooks.NetView(chest) : null;
            if (view == null || !view.IsValid() || !view.IsOwner()) return false;
            ZDO zdo = view.GetZDO();
            zdo.Set("obtetia.drarevex.reserved", reserved);
            // Asks for the changed ZDO to be sent at once, so the new mark spreads without
            // waiting.
            ZDOMan.instance?.ForceSendZDO(zdo.m_uid);
            return true;
        }

        // The open chest's button toggles it.
        internal static void ToggleOpen(Container chest)
        {
            // Unlike the key path, no claim is queued here: if the ZDO isn't this client's, the
            // click only reports it.
            if (!Reservable(chest)) return;
            // The action is the opposite of the current mark: a reserved chest is freed, a free
            // one reserved.
            bool reserve = !ChestReserve.IsReserved(chest);
            // Only hand access is checked here, not the ChestFinder rules that WhyNot adds for the
            // key.
            string reason = ChestAccess.WhyNotByHand(chest, Game.instance.GetPlayerProfile().GetPlayerID());
            if (reason != null)
            {
                Messages.Center("Can't " + Verb(reserve) + " it: the chest is " + reason + ".");
                return;
            }
            if (Write(chest, reserve)) Wrote(chest, reserve);
            else Messages.Center("Couldn't " + Verb(reserve) + " it: the chest isn't yours yet. Try again in a moment.");
        }

        /// <summary>
        /// Runs every frame. It first moves a queued request along, then handles a fresh key press
        /// on the pointed chest.
        /// </summary>
        internal static void Update()
        {
            // Runs before the key check, so a queued request keeps moving on frames with no key
            // press.
            if (pending != null) Advance();
            // Pressed is true only on the frame the main key goes down, so holding the key toggles
            // a chest once, not every frame.
            if (!Module.IsOn || !Settings.Pressed(Settings.Key.Value) || !TakesKeys()) return;

            Container chest = Pointed(Player.m_localPlayer);
            if (chest == null) return;
            bool reserve = !ChestReserve.IsReserved(chest);
            string reason = WhyNot(chest, reserve);
            if (reason != null)
            {
                Messages.Center("Can't " + Verb(reserve) + " it: the chest is " + reason + ".");
                return;
            }

            // Owning the ZDO already means no claim is needed.
            if (Write(chest, reserve)) { Wrote(chest, reserve); return; }
            // A second press doesn't replace a waiting request; the message says whether that
            // request is for this chest and whether its claim has started.
            if (pending != null)
                Messages.Center(pending.Started
                    ? ReferenceEquals(pending.Chest, chest) ? "Still waiting for this chest's owner to answer." : "Still waiting for the last chest's owner to answer."
                    : ReferenceEquals(pending.Chest, chest) ? "Still waiting: other chests are being taken from; this one is next." : "Still waiting: other chests are being taken from. Try again in a moment.");
            else
            {
                // Since starts the WaitForService clock, and Advance runs now so the claim can
                // begin this same frame if ChestClaims is free.
                pending = new Pending { Chest = chest, Reserve = reserve, Since = Time.time };
                Advance();
            }
        }

        /// <summary>
        /// A claim that has already started still calls Claimed, which then sees that pending isn't
        /// its request and leaves pending alone.
        /// </summary>
        internal static void Cancel() => pending = null;

        // Takes the waiting chest from its owner, one chest at a time, then writes the mark.
        static void Advance()
        {
            // Works on a local copy, because later branches set pending to null.
            Pending waiting = pending;
            // Once started, the request only waits for the Claimed callback.
            if (waiting.Started) return;
            if (!Module.IsOn) { pending = null; return; }
            // Unity's null check also treats a destroyed chest as gone.
            if (waiting.Chest == null) { pending = null; Messages.Center("Couldn't " + Verb(waiting.Reserve) + " it: the chest is gone."); return; }
            // For example, a request queued at Time.time 10.0 is dropped on the first frame after
            // 15.0 if it hasn't started by then.
            if (Time.time - waiting.Since > WaitForService) { pending = null; Messages.Center("Couldn't " + Verb(waiting.Reserve) + " it: other chests were being taken from. Try again."); return; }
            // While ChestClaims is busy with other chests, the request waits for a later frame.
            if (ChestClaims.Busy) return;
            waiting.Started = true;

            // If Start refuses the chest, Started goes back to false and the next frame's Advance
            // tries again until the time limit.
            if (!ChestClaims.Start(Module.Chests, new[] { waiting.Chest }, result => Module.Guard("reserving a chest", () => Claimed(waiting, result))))
                waiting.Started = false;
        }

        /// <summary>
        /// Clears pending only while it still holds this request, so a newer request queued after
        /// Cancel survives. The mark is written only if the chest is among those held and the write
        /// succeeds.
        /// </summary>
        static void Claimed(Pending waiting, ClaimResult result)
        {
            if (ReferenceEquals(pending, waiting)) pending = null;
            if (!Module.IsOn) return;
            string verb = Verb(waiting.Reserve);
            if (result.Held.Contains(waiting.Chest) && Write(waiting.Chest, waiting.Reserve)) Said(waiting.Reserve);
            // The only reasons for refusal are these two; any other shows as the chest gone.
            else if (result.InUse > 0) Messages.Center("Can't " + verb + " it: someone has the chest open, or is pulling its cart.");
            else if (result.NoAnswer > 0) Messages.Center("Couldn't " + verb + " it: the chest's owner didn't answer in time. Try again.");
            else Messages.Center("Couldn't " + verb + " it: the chest is gone.");
        }

        static void Said(bool reserved) => Messages.Center(reserved ? "Chest reserved." : "Chest no longer reserved.");

        // A direct write makes a request still waiting for the same chest moot.
        static void Wrote(Container chest, bool reserve)
        {
            // A request whose claim has started is left in place, so its Claimed still runs and
            // reports.
            if (pending != null && !pending.Started && ReferenceEquals(pending.Chest, chest)) pending = null;
            Said(reserve);
        }

        // Why it can't be done, before anything is asked.
        internal static string WhyNot(Container chest, bool reserve = true)
        {
            // Returns null when the key may act; otherwise a phrase that callers put after "the
            // chest is".
            long observer = Game.instance.GetPlayerProfile().GetPlayerID();
            // The chest's own reserve is what the key changes, so it is no reason against it.
            string reason = ChestFinder.WhyNot(chest, new ChestRules { UseReserved = true }, observer);
            // A reserved obliterator may still be freed.
            if (!reserve && reason == "an obliterator, not a chest") reason = null;
            // Finder rules come first; hand access is asked only when they raise nothing.
            return reason ?? ChestAccess.WhyNotByHand(chest, observer);
        }

        static string Verb(bool reserve) => reserve ? "reserve" : "unreserve";

        // The reservable chest under the cursor, if any.
        internal static Container Pointed(Player player)
        {
            // Looks through the hovered object's parents as well, so pointing at a child object of
            // a chest still finds it.
            GameObject pointed = player != null ? player.GetHoverObject() : null;
            Container chest = pointed != null ? pointed.GetComponentInParent<Container>() : null;
            return Reservable(chest) ? chest : null;               // same reservable chests the button gets
        }

        // No text field, not dead, and not in a cutscene.
        static bool TakesKeys()
        {
            // With any text field, menu, map, inventory or store open, the key does nothing; in
            // the chest window, the button is the way instead.
            Player player = Player.m_localPlayer;
            if (player == null || player.IsDead() || player.InCutscene()) return false;
            if (Chat.instance != null && Chat.instance.HasFocus()) return false;
            if (Console.IsVisible() || TextInput.IsVisible() || Menu.IsVisible()) return false;
            if (TextViewer.instance != null && TextViewer.instance.IsVisible()) return false;
            if (Minimap.IsOpen() || InventoryGui.IsVisible() || StoreGui.IsVisible()) return false;
            return !Hud.InRadial();
        }
    }

    // What the player is tapped on the shoulder with, and why.
    internal static class Messages
    {
        internal static void Center(string text) => Say.Center(text);
    }

    // The padlock button beside Place stacks in the chest window.
    internal static class WindowButton
    {
        const string ObjectName = "ReserveStock_Button";
        internal const float Size = 36f;
        internal const float Gap = 4f;

        /// <summary>
        /// These three live as long as the copied button; Remove clears them together.
        /// </summary>
        static UnityEngine.UI.Button button;
        static Image icon;
        static UITooltip tooltip;
        static bool toldNoTooltip;

        // Keeps the button beside Place stacks, shown only for a chest that can be reserved.
        internal static void Update()
        {
            InventoryGui gui = InventoryGui.instance;
            // Shown stays null unless the module, the setting and the open-chest hook all allow it
            // and the inventory window is up.
            Container shown = Module.IsOn && Settings.ShowButton.Value && GameHooks.CanSeeOpenChest && gui != null && InventoryGui.IsVisible()
                ? GameHooks.OpenChest(gui) : null;
            // Hidden, not destroyed, so the same copy returns the next time a reservable chest is
            // opened.
            if (shown == null || !Mark.Reservable(shown) || !ChestAccess.MayTouch(shown))
            {
                Hide();
                return;
            }

            // Create can fail and leave button null; it is then tried again next frame.
            if (button == null) { Create(gui); if (button == null) return; }
            // Placed every frame, so it follows Place stacks whenever that button is moved or
            // resized.
            Place((RectTransform)button.transform, (RectTransform)gui.m_stackAllButton.transform);
            if (!button.gameObject.activeSelf) button.gameObject.SetActive(true);

            bool reserved = ChestReserve.IsReserved(shown);
            int state = reserved ? 1 : 0;
            // shownState caches the last painted mark, with -1 meaning never painted, so sprite,
            // colour and tooltip are set only when the mark changes.
            if (state != shownState)
            {
                shownState = state;
                icon.sprite = reserved ? ReserveLock.Closed : ReserveLock.Open;
                icon.color = reserved ? ReserveLock.ReservedColor : ReserveLock.FreeColor;
                if (tooltip != null)
                    tooltip.Set("Reserve Stock", reserved
                        ? "Reserved: quick stack, Add to Cart and Craft from Chests leave this chest alone (unless Craft from Chests' setting \"Reserved chests\" uses them). Click to free it."
                        : "Click to reserve this chest: quick stack, Add to Cart and Craft from Chests will leave it alone (unless Craft from Chests' setting \"Reserved chests\" uses them).");
            }
        }

        internal static void Remove()
        {
            if (button != null) UnityEngine.Object.Destroy(button.gameObject);
            // Back to -1, so a later copy is painted on its first shown frame.
            button = null; icon = null; tooltip = null; shownState = -1;
        }

        static void Hide()
        {
            if (button != null && button.gameObject.activeSelf) button.gameObject.SetActive(false);
        }

        // A copy of Place stacks, with a padlock instead of its label.
        static void Create(InventoryGui gui)
        {
            UnityEngine.UI.Button stock = gui.m_stackAllButton;
            if (stock == null || stock.transform.parent == null) return;

            // The copy shares the original's parent, so Place can reuse its anchors.
            var copy = UnityEngine.Object.Instantiate(stock.gameObject, stock.transform.parent);
            copy.name = ObjectName;
            // The copy gets no gamepad hint of its own.
            foreach (UIGamePad pad in copy.GetComponentsInChildren<UIGamePad>(true))
            {
                if (pad.m_hint != null) UnityEngine.Object.Destroy(pad.m_hint);
                // DestroyImmediate removes the gamepad component at once rather than at the end of
                // the frame.
                UnityEngine.Object.DestroyImmediate(pad);
            }
            // Labels are hidden, not removed; the padlock image takes their place.
            foreach (TMPro.TMP_Text label in copy.GetComponentsInChildren<TMPro.TMP_Text>(true)) label.gameObject.SetActive(false);
            UnityEngine.UI.Button copied = copy.GetComponent<UnityEngine.UI.Button>();
            if (copied == null) { UnityEngine.Object.Destroy(copy); return; }
            // A fresh event drops every listener copied from Place stacks, so a click runs only
            // Clicked.
            copied.onClick = new UnityEngine.UI.Button.ButtonClickedEvent();
            copied.onClick.AddListener(Clicked);
            copied.interactable = true;
            Navigation navigation = copied.navigation;
            // With no navigation, gamepad or arrow-key movement between buttons never lands on the
            // padlock.
            navigation.mode = Navigation.Mode.None;
            copied.navigation = navigation;

            // The padlock is a child Image, 26 by 26 inside the 36-unit button, centred by its
            // middle anchors and pivot.
            var symbol = new GameObject("ReserveStock_Lock", typeof(RectTransform), typeof(Image));
            var rect = (RectTransform)symbol.transform;
            rect.SetParent(copy.transform, false);
            rect.anchorMin = rect.anchorMax = rect.pivot = new Vector2(0.5f, 0.5f);
            rect.sizeDelta = new Vector2(26, 26);
            rect.anchoredPosition = Vector2.zero;
            Image image = symbol.GetComponent<Image>();
            // Raycasts off, so clicks pass through the image to the button.
            image.raycastTarget = false;
            image.preserveAspect = true;

            // The game's own tooltip prefab, so the hover text is the one the game shows.
            UITooltip source = TooltipOf(gui.m_repairButton) ?? TooltipOf(gui.m_craftButton) ??
                               gui.GetComponentsInChildren<UITooltip>(true).FirstOrDefault(each => each.m_tooltipPrefab != null);
            // Tries the repair button, then the craft button, then any tooltip in the window with
            // a prefab; the first one found lends its prefab.
            UITooltip made = null;
            if (source != null)
            {
                // A tooltip component copied from Place stacks is reused before a new one is
                // added.
                made = copy.GetComponent<UITooltip>();
                if (made == null) made = copy.AddComponent<UITooltip>();
                made.m_tooltipPrefab = source.m_tooltipPrefab;
            }
            else if (!toldNoTooltip)
            {
                // The flag is never reset, so this logs once however often Create runs.
                toldNoTooltip = true;
                Module.Log.LogInfo("The chest window's reserve button has no tooltip: no tooltip of the game's was found in the window.");
            }

            button = copied; icon = image; tooltip = made; shownState = -1;
        }

        // A button's tooltip, if it has a prefab to show.
        static UITooltip TooltipOf(UnityEngine.UI.Button button) =>
            button != null && button.TryGetComponent(out UITooltip tip) && tip.m_tooltipPrefab != null ? tip : (UITooltip)null;

        // Same anchors as Place stacks, placed beside it.
        internal static void Place(RectTransform rect, RectTransform stack)
        {
            // Only the anchors are copied; the pivot is forced to the centre, which Beside's
            // result assumes.
            rect.anchorMin = stack.anchorMin;
            rect.anchorMax = stack.anchorMax;
            rect.pivot = new Vector2(0.5f, 0.5f);
            rect.sizeDelta = new Vector2(Size, Size);
            // With Place stacks at (100, 50), 120 by 30, pivot (0.5, 0.5): x = 100 + 60 + 4 + 18 =
            // 182, y = 50 + 0 = 50.
            rect.anchoredPosition = Beside(stack.anchoredPosition, stack.rect.size, stack.pivot);
        }

        // Where the copy's centre goes: one gap past the stack's right edge plus half the copy's width, level with the stack's centre.
        internal static Vector2 Beside(Vector2 stackPosition, Vector2 stackSize, Vector2 stackPivot) =>
            new Vector2(stackPosition.x + stackSize.x * (1 - stackPivot.x) + Gap + 18f, stackPosition.y + stackSize.y * (0.5f - stackPivot.y));

        /// <summary>
        /// The open chest is read at click time, because one copy serves every chest window.
        /// </summary>
        static void Clicked() => Module.Guard("reserving the open chest", () =>
        {
            if (Module.IsOn) Mark.ToggleOpen(GameHooks.OpenChest(InventoryGui.instance));
        });

        static int shownState = -1;
    }
}
