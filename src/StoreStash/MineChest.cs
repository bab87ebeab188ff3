using System;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using DrareVex.Chests;
using DrareVex.Kit;
using UnityEngine;
using UnityEngine.UI;

namespace StoreStash;

/// <summary>
/// The key's half of "Personal chests": marks the chest the player points at or has open as
/// theirs, or takes their mark off it.
/// </summary>
internal static class Mine
{
    // How long a key press waits for other chest claims to finish, in seconds.
    internal const float WaitForService = 5f;

    private static Pending pending;

    /// <summary>Per frame: advances a marking that is waiting for its claim.</summary>
    internal static void Update()
    {
        if (pending != null)
        {
            Advance();
        }
    }

    /// <summary>The module went off: a wait still standing is no claim.</summary>
    internal static void Cancel()
    {
        pending = null;
    }

    /// <summary>The key: marks what the key is pointed at, or takes the player's mark off it.</summary>
    internal static void Press()
    {
        var chest = Target(Player.m_localPlayer);
        if (chest != null)
        {
            PressOn(chest);
        }
    }

    // The chest the key acts on: the open chest while the inventory is showing, otherwise the one
    // the player is hovering; nothing when the key doesn't act on it.
    internal static Container Target(Player player)
    {
        Container chest;
        if (InventoryGui.IsVisible())
        {
            chest = GameHooks.OpenChest(InventoryGui.instance);
        }
        else
        {
            var hovered = player != null ? player.GetHoverObject() : null;
            chest = hovered != null ? hovered.GetComponentInParent<Container>() : null;
        }

        return chest != null && KeyActs(chest, ChestClaims.PlayerId()) ? chest : null;
    }

    // The key acts on a plain chest a player placed, or on an obliterator the player has marked.
    internal static bool KeyActs(Container chest, long me)
    {
        return chest != null && (Markable(chest) || (ChestMine.IsMine(chest, me) && ChestAccess.IsObliterator(chest)));
    }

    // The key's job on a chest: marks it as the player's, or takes the player's mark off, unless
    // someone else marked it; when this game can't write it now, waits for a claim on it.
    internal static void PressOn(Container chest)
    {
        var me = ChestClaims.PlayerId();
        if (ChestMine.MarkedByOther(chest, me))
        {
            Messages.Center(Whose(chest) + " chest: only they can take their mark off.");
            return;
        }

        var mark = !ChestMine.IsMine(chest, me);
        var told = WhyNot(chest);

        // Unmarking an obliterator the player marked earlier is still allowed, since only marking
        // one is refused; this relies on the exact wording Judge returns for an obliterator.
        if (!mark && told == "an obliterator, not a chest")
        {
            told = null;
        }

        if (told != null)
        {
            Messages.Center("Can't " + Verb(mark) + " it: the chest is " + told + ".");
            return;
        }

        if (Write(chest, mark))
        {
            Wrote(chest, mark);
            return;
        }

        // Only one key press waits at a time, so a second press while a claim is queued or out
        // only reports what the first is waiting on.
        if (pending != null)
        {
            Messages.Center(!pending.Started
                ? (pending.Chest == chest
                    ? "Still waiting: other chests are being taken from; this one is next."
                    : "Still waiting: other chests are being taken from. Try again in a moment.")
                : (pending.Chest == chest
                    ? "Still waiting for this chest's owner to answer."
                    : "Still waiting for the last chest's owner to answer."));
            return;
        }

        // Reached only when this game can't write the chest now: the press is kept and a claim is
        // asked for, first tried on this same frame.
        pending = new Pending
        {
            Chest = chest,
            Mark = mark,
            Since = Clock(),
        };
        // Started is still false here, so this attempt goes ahead unless another claim is busy.
        Advance();
    }

    // Writes or removes the player's mark, name and access rule on one chest and sends it; false
    // when this game doesn't own the chest or someone else has marked it.
    internal static bool Write(Container chest, bool mark)
    {
        var zone = chest != null ? ChestHooks.NetView(chest) : null;

        if (zone == null || !zone.IsValid() || !zone.IsOwner())
        {
            return false;
        }

        var me = ChestClaims.PlayerId();

        // An id of zero means no player, and would read as unmarked on the chest.
        if (me == 0 || ChestMine.MarkedByOther(chest, me))
        {
            return false;
        }

        var zdo = zone.GetZDO();
        // All three fields go together: unmarking writes zero, empty and zero, so no stale name or
        // rule stays on an unmarked chest.
        zdo.Set("obtetia.drarevex.mine", mark ? me : 0L);
        zdo.Set("obtetia.drarevex.minename", mark ? Plain(MyName()) : string.Empty);
        zdo.Set("obtetia.drarevex.mineaccess", mark ? MineSettings.Wanted() : 0);
        // Sent at once so other games see the new mark without waiting for the regular sync.
        ZDOMan.instance?.ForceSendZDO(zdo.m_uid);
        return true;
    }

    // Why the key doesn't act on this chest; the same screen the automatic stash uses.
    internal static string WhyNot(Container chest)
    {
        return ChestFinder.Judge(chest, new ChestRules(), ChestClaims.PlayerId());
    }

    // Whose the chest is, as the messages name it.
    internal static string Whose(Container chest, bool capital = true)
    {
        return ChestMine.Whose(chest, capital);
    }

    // The player's name as it is saved with the mark.
    private static string Plain(string name)
    {
        return ChestMine.Plain(name);
    }

    // One attempt for the waiting chest; called per frame. Gives up when the module is off, the
    // chest is gone or the wait ran out; otherwise starts a claim on the chest once no other
    // claim is running.
    private static void Advance()
    {
        var waiting = pending;

        // Once a claim is out, only its callback ends the wait, so the timeout below never cuts a
        // claim short.
        if (waiting.Started)
        {
            return; // Waiting for this claim.
        }

        if (!Module.IsOn)
        {
            pending = null;
            return;
        }

        // Compared with Unity's null, a destroyed chest counts as gone.
        if (waiting.Chest == null)
        {
            pending = null;
            Messages.Center("Couldn't " + Verb(waiting.Mark) + " it: the chest is gone.");
            return;
        }

        // The five seconds run from the key press and cover only the wait for other claims to
        // finish; an answered claim has its own outcome.
        if (Clock() - waiting.Since > WaitForService)
        {
            pending = null;
            Messages.Center("Couldn't " + Verb(waiting.Mark) + " it: other chests were being taken from. Try again.");
            return;
        }

        if (ChestClaims.Busy)
        {
            return;
        }

        // Set before Start, since the callback may run before Start returns and must see the claim
        // as out.
        waiting.Started = true;
        var claimed = ChestClaims.Start(Module.Chests, new[] { waiting.Chest }, result => Module.Guard(
            "marking a chest as yours", () => Claimed(waiting, result)));

        // A refused start leaves the press waiting, so the next frame tries again until the wait
        // runs out.
        if (!claimed)
        {
            waiting.Started = false;
        }
    }

    private static void Claimed(Pending waiting, ClaimResult result)
    {
        // A newer press may have replaced this one; only this press's own entry is cleared.
        if (pending == waiting)
        {
            pending = null;
        }

        if (!Module.IsOn)
        {
            return;
        }

        var verb = Verb(waiting.Mark);

        // The claim made this game the holder, so the write can go ahead now, unless a mark by
        // someone else arrived while waiting.
        if (result.Held.Contains(waiting.Chest))
        {
            // Someone else's mark went on meanwhile: the player's mark doesn't go on a stranger's chest.
            if (ChestMine.MarkedByOther(waiting.Chest, ChestClaims.PlayerId()))
            {
                Messages.Center("Can't " + verb + " it: it's " + Whose(waiting.Chest, capital: false) + " chest now.");
                return;
            }

            if (Write(waiting.Chest, waiting.Mark))
            {
                Said(waiting.Mark);
            }
            else
            {
                Messages.Center("Couldn't " + verb + " it: the chest is gone.");
            }
        }
        else if (result.InUse > 0)
        {
            Messages.Center("Can't " + verb + " it: someone has the chest open, or is pulling its cart.");
        }
        else if (result.NoAnswer > 0)
        {
            Messages.Center("Couldn't " + verb + " it: the chest's owner didn't answer in time. Try again.");
        }
        else
        {
            Messages.Center("Couldn't " + verb + " it: the chest is gone.");
        }
    }

    private static void Said(bool mark)
    {
        Messages.Center(mark ? "Marked as yours." : "No longer marked as yours.");
    }

    private static void Wrote(Container chest, bool mark)
    {
        // Only a wait whose claim isn't out is dropped; a started one still gets its callback,
        // which leaves a newer pending alone.
        if (pending != null && !pending.Started && pending.Chest == chest)
        {
            pending = null; // A wait standing from an earlier key press is answered by this write.
        }

        Said(mark);
    }

    // The verb the messages use.
    private static string Verb(bool mark)
    {
        return mark ? "mark" : "unmark";
    }

    // The clock and the player's name, as replaceable delegates.
    internal static Func<float> Clock = () => Time.time;
    internal static Func<string> MyName = () => Game.instance != null ? Game.instance.GetPlayerProfile().GetName() : string.Empty;

    // A chest the key can mark: a plain container, not a tombstone nor an obliterator, that a
    // player placed.
    internal static Func<Container, bool> Markable = chest =>
    {
        // The exact type check keeps subtypes of Container out; tombstones and obliterators are
        // ruled out apart from that.
        if (chest == null || chest.GetType() != typeof(Container) || chest.GetComponentInParent<TombStone>() != null ||
            ChestFinder.IsObliterator(chest))
        {
            return false;
        }

        var placed = chest.GetComponentInParent<Piece>();
        return placed != null && placed.IsPlacedByPlayer();
    };

    // One key press waiting for its claim: the chest, whether to mark it, when it was pressed, and
    // whether its claim is out.
    private sealed class Pending
    {
        internal Container Chest;
        internal bool Mark;
        internal float Since;
        internal bool Started;
    }
}

/// <summary>The module half of "Personal chests": keeps the access rule on the player's marked chests current.</summary>
internal static class MineAccess
{
    // Seconds between passes over the loaded chests.
    internal const float Every = 1f;

    private static float next;

    // Per frame, once a second: brings the access rule on the player's marked chests in line with
    // the settings.
    internal static void Update()
    {
        if (!Module.IsOn || Player.m_localPlayer == null)
        {
            return;
        }

        var now = Clock();

        // Time.time starts at zero, so the first pass runs on the first frame the player and
        // module are there.
        if (now < next)
        {
            return;
        }

        next = now + Every;
        Refresh(ChestClaims.PlayerId(), MineSettings.Wanted());
    }

    // One pass over the loaded chests the player marked, writing `wanted` into the stored access
    // rule where it differs; obliterators and chests that may not be changed now are skipped.
    // Returns how many this pass changed.
    internal static int Refresh(long me, int wanted)
    {
        if (me == 0)
        {
            return 0;
        }

        var changed = 0;
        foreach (var chest in Loaded())
        {
            if (chest == null || !ChestMine.IsMine(chest, me))
            {
                continue;
            }

            var stored = ChestAccess.Stored(chest);
            // Mixed merges the wanted rule into the stored one; the write happens only when the
            // result differs, so a steady setting costs no writes.
            var wish = ChestAccess.Mixed(stored, wanted);

            // MayChange gates the write to chests this module may touch now; the others keep their
            // old rule until a later pass.
            if (wish != stored && !ChestAccess.IsObliterator(chest)
                && ChestClaims.MayChange(chest, Module.Chests)
                && ChestAccess.Write(chest, wish))
            {
                changed++;
            }
        }

        return changed;
    }

    internal static Func<float> Clock = () => Time.time;
    internal static Func<System.Collections.Generic.IEnumerable<Container>> Loaded = ChestFinder.Loaded;
}

/// <summary>The module half of "Personal chests": the button in the chest window.</summary>
internal static class MineButton
{
    // The button's object name.
    internal const string ObjectName = "StoreStash_PersonalChestButton";

    // Reserve Stock's padlock in the chest window.
    private const string PadlockName = "ReserveStock_Button";

    // The icon's colours while the chest is unmarked and while someone else marked it.
    internal static readonly Color PlainColor = new Color(0.82f, 0.8f, 0.76f, 1f);
    internal static readonly Color TheirsColor = new Color(0.55f, 0.7f, 1f, 1f);

    private static Button button;
    private static Image icon;
    private static UITooltip tooltip;
    private static bool toldNoTooltip;

    // A setting the tooltip's wording depends on has changed since the last paint.
    private static bool tipStale = true;

    // What the widget last painted for, so it repaints only when that has changed.
    private static long shownMark = -1;
    private static Color shownColor;

    // A setting moved; the next paint sets the tooltip right.
    internal static void TipChanged()
    {
        tipStale = true;
    }

    // Per frame: shows the button while a chest the key acts on is open; hides it otherwise.
    internal static void Update()
    {
        var gui = InventoryGui.instance;
        var open = Module.IsOn && MineSettings.Button.Value && gui != null && InventoryGui.IsVisible()
            ? GameHooks.OpenChest(gui)
            : null;

        // The button shows only where the key would act, so a click always reaches the same checks
        // as the key.
        if (open == null || !Mine.KeyActs(open, ChestClaims.PlayerId()))
        {
            Hide();
            return;
        }

        if (button == null)
        {
            Create(gui);

            // Create gives up without a stack-all button, its parent or a Button component; the
            // next frame tries again.
            if (button == null)
            {
                return;
            }
        }

        // By the stack-all button, one slot further when Reserve Stock's padlock is showing.
        var stackButton = (RectTransform)gui.m_stackAllButton.transform;
        var parent = stackButton.parent;
        var padlock = parent != null ? parent.Find(PadlockName) : null;
        Place(
            (RectTransform)button.transform,
            stackButton,
            padlock != null && padlock.gameObject.activeInHierarchy ? 1 : 0,
            MineSettings.ButtonOffset.Value);

        if (!button.gameObject.activeSelf)
        {
            button.gameObject.SetActive(true);
        }

        // Repainted only when the mark, the colour or the tooltip's settings have changed.
        var me = ChestClaims.PlayerId();
        var mark = ChestMine.MarkOf(open);
        var colour = Look(mark, me);

        // Painting sets the icon colour and rebuilds the tooltip string, so it is skipped while
        // nothing shown has changed.
        if (mark != shownMark || colour != shownColor || tipStale)
        {
            shownMark = mark;
            shownColor = colour;
            tipStale = false;
            icon.color = colour;

            if (tooltip != null)
            {
                var key = Settings.MineKey.Value;
                tooltip.Set(
                    "Personal chest",
                    Tip(
                        mark,
                        me,
                        key.MainKey != KeyCode.None ? Settings.KeyText(key) : string.Empty,
                        MineSettings.Others.Value,
                        MineSettings.ModsFollow.Value,
                        Mine.Whose(open)));
            }
        }
    }

    // The icon's colour: the player's own while yours, their colour while theirs, the plain one otherwise.
    internal static Color Look(long mark, long me)
    {
        // With a mark of 1 and me of 1 this gives the player's colour; with a mark of 2 it gives
        // TheirsColor; with 0 it gives PlainColor.
        return mark == 0 ? PlainColor : mark == me ? Settings.MineColor.Value : TheirsColor;
    }

    // The button's tooltip: what it toggles and, at a chest someone else marked, whose it is.
    internal static string Tip(
        long mark,
        long me,
        string key,
        OthersAtMyChests others,
        bool modsFollow,
        string whose)
    {
        key = string.IsNullOrEmpty(key) ? string.Empty : " (" + key + ")";

        // At someone else's chest the tooltip only names the owner and says nothing about the key
        // or the rule.
        if (mark != 0 && mark != me)
        {
            return whose + " personal chest: only they can take their mark off.";
        }

        if (mark == 0)
        {
            return "Click to mark this chest as yours" + key
                + ": your personal quick stack fills it, and other players' quick stacks leave it alone."
                + Others(others, modsFollow, marked: false);
        }

        return "Yours: click to take your mark off" + key + "."
            + Others(others, modsFollow, marked: true);
    }

    // What the setting lets other players do at the chest; for an unmarked chest, what marking it
    // will give them.
    private static string Others(OthersAtMyChests others, bool modsFollow, bool marked)
    {
        var who = marked ? "Other players" : "Once it's yours, other players";

        return others switch
        {
            OthersAtMyChests.LookDontTouch => " " + who + " can look inside but not touch"
                + (modsFollow ? "." : " (their mods may still use it)."),
            OthersAtMyChests.KeepThemOut => " " + who + " can't open it"
                + (modsFollow ? "." : " (their mods may still use it)."),
            _ => marked ? " Other players open it as usual." : string.Empty,
        };
    }

    // Removes the widget when the module goes off, so no button is left behind; resets for the next creation.
    internal static void Remove()
    {
        if (button != null)
        {
            UnityEngine.Object.Destroy(button.gameObject);
        }

        button = null;
        icon = null;
        tooltip = null;
        // Resetting the paint state makes the first paint after the next Create run in full.
        tipStale = true;
        shownMark = -1;
    }

    // Hides the button; nothing when already hidden.
    private static void Hide()
    {
        if (button != null && button.gameObject.activeSelf)
        {
            button.gameObject.SetActive(false);
        }
    }

    // Clones the game's stack-all button, with its gamepad hints and text taken off, and puts the icon on it.
    private static void Create(InventoryGui gui)
    {
        var stackAll = gui.m_stackAllButton;

        if (stackAll == null || stackAll.transform.parent == null)
        {
            return;
        }

        var created = UnityEngine.Object.Instantiate(stackAll.gameObject, stackAll.transform.parent);
        created.name = ObjectName;

        // The cloned gamepad hints would answer the stack-all button's gamepad input, so they go;
        // DestroyImmediate removes the components before the clone is used.
        foreach (var pad in created.GetComponentsInChildren<UIGamePad>(true))
        {
            if (pad.m_hint != null)
            {
                UnityEngine.Object.Destroy(pad.m_hint);
            }

            UnityEngine.Object.DestroyImmediate(pad);
        }

        // The stack-all label is hidden, so the icon alone shows on the clone.
        foreach (var text in created.GetComponentsInChildren<TMPro.TMP_Text>(true))
        {
            text.gameObject.SetActive(false);
        }

        var createdButton = created.GetComponent<Button>();

        if (createdButton == null)
        {
            UnityEngine.Object.Destroy(created);
            return;
        }

        // A fresh event drops the stack-all listeners the clone copied, so a click never stacks
        // the chest.
        createdButton.onClick = new Button.ButtonClickedEvent();
        createdButton.onClick.AddListener(Clicked);
        createdButton.interactable = true;

        var navigation = createdButton.navigation;
        // With no navigation, gamepad focus doesn't move onto the button.
        navigation.mode = Navigation.Mode.None;
        createdButton.navigation = navigation;

        // The clone starts hidden; Update shows it once it is placed.
        created.SetActive(false);

        var markRect = new GameObject("StoreStash_PersonalChestPerson", typeof(RectTransform), typeof(Image))
            .transform as RectTransform;
        markRect.SetParent(created.transform, false);
        markRect.pivot = new Vector2(0.5f, 0.5f);
        markRect.anchorMin = markRect.anchorMax = new Vector2(0.5f, 0.5f);
        markRect.sizeDelta = new Vector2(26f, 26f);
        markRect.anchoredPosition = Vector2.zero;

        var image = markRect.GetComponent<Image>();
        image.sprite = MineIcon.Sprite;
        // The icon doesn't take pointer hits, so clicks reach the button under it.
        image.raycastTarget = false;
        image.preserveAspect = true;

        // The game's own tooltip (the window's repair one, else its craft one, else any of its
        // own); a window with none gets none.
        var looked = TooltipOf(gui.m_repairButton) ?? TooltipOf(gui.m_craftButton)
            ?? gui.GetComponentsInChildren<UITooltip>(true).FirstOrDefault(each => each.m_tooltipPrefab != null);
        UITooltip given = null;

        if (looked != null)
        {
            given = created.GetComponent<UITooltip>();

            // The clone may already carry a tooltip copied from stack-all; it is reused rather
            // than added twice.
            if (given == null)
            {
                given = created.AddComponent<UITooltip>();
            }

            given.m_tooltipPrefab = looked.m_tooltipPrefab;
        }
        else if (!toldNoTooltip)
        {
            // The note is logged once per session, not on every creation.
            toldNoTooltip = true;
            Module.Log.LogInfo("The chest window's personal chest button has no tooltip: "
                + "no tooltip of the game's was found in the window.");
        }

        button = createdButton;
        icon = image;
        tooltip = given;
        tipStale = true;
        shownMark = -1;
    }

    // The tooltip a button of the game's window carries, if it has one with a prefab.
    private static UITooltip TooltipOf(Button of)
    {
        var tooltip = of != null ? of.GetComponent<UITooltip>() : null;
        return tooltip != null && tooltip.m_tooltipPrefab != null ? tooltip : null;
    }

    // The button's rect: the stack-all button's anchors, a fixed size, at the slot SetupButton
    // gives for it, plus the player's offset.
    internal static void Place(RectTransform rect, RectTransform stack, int above, Vector2 offset)
    {
        rect.anchorMin = stack.anchorMin;
        rect.anchorMax = stack.anchorMax;
        rect.pivot = new Vector2(0.5f, 0.5f);
        rect.sizeDelta = new Vector2(36f, 36f);
        // The slot comes from SetupButton.Spot, so the button lines up with the other buttons
        // there; the player's offset is added last.
        rect.anchoredPosition =
            SetupButton.Spot(stack.anchoredPosition, stack.rect.size, stack.pivot, above) + offset;
    }

    // A click: the same as the key, on the chest this window belongs to.
    private static void Clicked()
    {
        Module.Guard(
            "marking the open chest as yours from its button",
            () =>
            {
                // The chest is looked up again at click time, since the window may have changed
                // since the button was shown.
                var chest = Module.IsOn ? GameHooks.OpenChest(InventoryGui.instance) : null;

                if (chest != null && Mine.KeyActs(chest, ChestClaims.PlayerId()))
                {
                    Mine.PressOn(chest);
                }
            });
    }
}

/// <summary>The module half of "Personal chests": the icon the button carries.</summary>
internal static class MineIcon
{
    private static Sprite sprite;

    /// <summary>
    /// Built on first use and kept; a destroyed sprite compares as null and is built again.
    /// </summary>
    internal static Sprite Sprite => sprite != null ? sprite : sprite = Icon.Make("StoreStash_PersonalChestIcon", Pixels());

    // The icon's pixels, drawn from the silhouette's distance.
    internal static Color[] Pixels()
    {
        return Icon.Pixels(Distance);
    }

    // The silhouette's distance: a round head over rounded shoulders, with a gap cut around the head.
    internal static float Distance(Vector2 at)
    {
        var head = (at - new Vector2(16f, 21.5f)).magnitude - 6f;
        var shoulders = Icon.Box(at, new Vector2(16f, 7.5f), new Vector2(11f, 5.5f), 5f);
        var ring = (at - new Vector2(16f, 21.5f)).magnitude - 8f;

        // Max with the negated ring cuts an 8-unit circle out of the shoulders, and Min puts the
        // 6-unit head back, leaving a 2-unit gap around the head.
        return Mathf.Min(head, Mathf.Max(shoulders, -ring));
    }
}

/// <summary>The module half of "Personal chests": the lines a chest's hover text gains.</summary>
internal static class MineHover
{
    // The lines a chest's hover text gains: whose a marked chest is, and the key's hint where the
    // key would mark or unmark it; each switched by the player's settings.
    internal static string Add(Container chest, string text)
    {
        // Unlike Markable, this is reached through the patch with a chest that is never null.
        if (chest.GetType() != typeof(Container))
        {
            return text; // Only the plain container type, not its subtypes.
        }

        var me = ChestClaims.PlayerId();
        var mark = ChestMine.MarkOf(chest);

        if (mark != 0 && Settings.MineHoverLine.Value)
        {
            text += "\n" + (mark == me
                ? "<color=#" + ColorUtility.ToHtmlStringRGB(Settings.MineColor.Value) + ">Yours</color>"
                : Mine.Whose(chest) + Kept(chest));
        }

        // The key hint shows only where the key would act: on an unmarked chest or the player's
        // own, when the key is bound and the chest passes the stash's checks.
        if (Settings.MineKeyHint.Value && Settings.MineKey.Value.MainKey != KeyCode.None && (mark == 0 || mark == me)
            && Mine.Markable(chest) && Mine.WhyNot(chest) == null)
        {
            text += "\n[<color=yellow><b>" + Settings.KeyText(Settings.MineKey.Value) + "</b></color>] "
                + (mark == me ? "Unmark" : "Mark as yours");
        }

        return text;
    }

    // What the chest's access rule keeps others from, in words, for the hover line's end: "" with none.
    private static string Kept(Container chest)
    {
        var words = ChestAccess.HoverWords(ChestAccess.HisHands(chest));
        return words.Length > 0 ? " (" + words + ")" : string.Empty;
    }
}

/// <summary>
/// Adds whose a chest is, and the key's hint, to its hover text, after the other patches.
/// </summary>
[HarmonyPatch(typeof(Container), "GetHoverText")]
internal static class SayWhoseWhenPointing
{
    /// <summary>
    /// Running last makes these lines come after what other patches add.
    /// </summary>
    [HarmonyPriority(Priority.Last)]
    private static void Postfix(Container __instance, ref string __result)
    {
        // When both hover settings are off, nothing is added, so the Guard call is skipped.
        if (!Module.IsOn || __instance == null || __result == null
            || !Settings.MineHoverLine.Value && !Settings.MineKeyHint.Value)
        {
            return;
        }

        var chest = __instance;
        var text = __result;
        // Guard keeps any error out of the game's hover text: on a failure, the text stays as it
        // was.
        Module.Guard("showing whose a chest is in its hover text", () => text = MineHover.Add(chest, text));
        __result = text;
    }
}

/// <summary>The module half of "Personal chests": its settings.</summary>
internal static class MineSettings
{
    // The settings sit in their own group.
    private const string Part = "Personal Stacker";

    internal static ConfigEntry<bool> Button { get; private set; }

    internal static ConfigEntry<Vector2> ButtonOffset { get; private set; }

    internal static ConfigEntry<OthersAtMyChests> Others { get; private set; }

    internal static ConfigEntry<bool> ModsFollow { get; private set; }

    // The module's settings, registered in menu order.
    internal static void Bind(ModuleSettings settings, Folds.Fold personal)
    {
        Button = settings.Bind(
            Part,
            "MineButton",
            true,
            "Personal chest button in the chest window",
            order: 789,
            description: "A button in an open chest's window, under Reserve Stock's padlock (in the "
                + "padlock's place without it): click it to mark the chest as yours, or to take your "
                + "mark off, as the key does. Lit gold while the chest is yours. On a chest someone "
                + "else marked, it shows that it's theirs and only says whose it is.");

        ButtonOffset = settings.Bind(
            Part,
            "MineButtonOffset",
            Vector2.zero,
            "Personal chest button position (offset)",
            order: 788,
            description: "Moves that button from its place under the padlock, in the window's own "
                + "units: x to the right, y up. The setup and tidy buttons keep their places below its own.");

        Folds.AddGroup(settings, Part, "MineButtonUnfolded", "Button in the chest window", 790,
            new ConfigEntryBase[] { Button, ButtonOffset }, personal);

        Others = settings.Bind(
            Part,
            "OthersAtMyChests",
            OthersAtMyChests.OpenAsUsual,
            "Other players at my marked chests",
            order: 779,
            description: "What other players may do at the chests you marked as yours. OpenAsUsual: "
                + "they open and use them as any chest. LookDontTouch: they can open one and see "
                + "what's inside, but not take, put in or move anything. KeepThemOut: they can't open "
                + "them. You're never kept out, and the game's own Personal Chests stay as the game has "
                + "them (only their builder opens one). Saved on each chest you marked, so friends on "
                + "the pack follow it; a chest takes a new choice the next time your game holds it "
                + "(when you're the first one near it, or open it). A player without the pack, or "
                + "with an older version of it, isn't stopped: the pack runs only in each player's "
                + "own game. Your other characters count as other players, as with the game's "
                + "Personal Chests.");

        ModsFollow = settings.Bind(
            Part,
            "OthersModsToo",
            true,
            "Their mods follow it too",
            order: 778,
            description: "On: with LookDontTouch or KeepThemOut, other players' mods leave your marked "
                + "chests alone too: the pack's quick stack, Craft from Chests, Add to Cart, Outfitter "
                + "and tidying (and HexQuickStackStorage's quick stack, where Reserve Stock is on). "
                + "Off: only their hands are kept out, and those mods may still take from and put "
                + "into your marked chests. With OpenAsUsual it changes nothing.");

        Folds.AddGroup(settings, Part, "OthersUnfolded", "Other players at your marked chests", 780,
            new ConfigEntryBase[] { Others, ModsFollow }, personal);

        // Each setting the tooltip names marks it stale, so the next paint rewrites it.
        Settings.MineKey.SettingChanged += (_, __) => MineButton.TipChanged();
        Others.SettingChanged += (_, __) => MineButton.TipChanged();
        ModsFollow.SettingChanged += (_, __) => MineButton.TipChanged();

        // The shared chest part takes the personal chests' kinds from this module.
        ChestMine.KindsFrom = Personal.Kinds;
    }

    // The setting as the module-free part names the rule.
    internal static OthersMay ToPart(OthersAtMyChests choice)
    {
        return choice switch
        {
            OthersAtMyChests.LookDontTouch => OthersMay.LookOnly,
            OthersAtMyChests.KeepThemOut => OthersMay.KeepOut,
            _ => OthersMay.Open,
        };
    }

    // The access rule saved on a marked chest, encoded from the settings.
    internal static int Wanted()
    {
        // This is what Write saves on a newly marked chest and what MineAccess brings older marks
        // in line with.
        return ChestAccess.Encode(ToPart(Others.Value), ModsFollow.Value);
    }
}
