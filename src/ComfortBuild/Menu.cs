using System;
using System.Collections.Generic;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace ComfortBuild
{
    /// <summary>
    /// The Comfort tab in the build menu: put in after Favorites whenever the menu is set up for a tool with comfort
    /// pieces, and taken out for one without; while it shows, the Gray Out Unneeded switch and the comfort here at the
    /// top of its list; and, on it (or on every tab), the badges on the pieces and the comfort line.
    /// </summary>
    internal static class Menu
    {
        private const string RowName = "ComfortBuild_Switch";

        private static readonly ComfortTab Tab = new ComfortTab();
        private static GameObject row;
        private static Toggle box;
        private static TextMeshProUGUI here;
        private static int orderSeen;
        private static int shownSeen;
        private static object sceneSeen;

        /// <summary>The build menu the tab was last looked after in.</summary>
        internal static BuildUi Ui { get; private set; }

        /// <summary>Whether the menu's list picked is the Comfort tab.</summary>
        internal static bool OnOurTab
        {
            get
            {
                if (Ui == null || Game.PieceLists == null || Game.CurrentList == null) return false;
                List<IPieceList> lists = Game.PieceLists(Ui);
                int at = Game.CurrentList(Ui);
                return lists != null && at >= 0 && at < lists.Count && lists[at] == Tab;
            }
        }

        /// <summary>Whether the tool in hand has the tab: the module and the setting on, and a comfort piece in it.</summary>
        private static bool Wanted()
        {
            Player player = Player.m_localPlayer;
            return Module.IsOn && Settings.ComfortTab.Value && ComfortTab.HasAny(player != null ? player.GetBuildTool() : null);
        }

        /// <summary>Puts the tab after Favorites, or takes it out, as the tool in hand asks; true where that changed the lists.</summary>
        internal static bool Place(BuildUi ui, bool want)
        {
            List<IPieceList> lists = ui != null ? Game.PieceLists(ui) : null;
            if (lists == null) return false;
            int at = lists.IndexOf(Tab);
            if (want == at >= 0) return false;
            if (want)
            {
                int favorites = lists.FindIndex(list => list is FavoritePieceList);
                lists.Insert(favorites >= 0 ? favorites + 1 : lists.Count, Tab);
                return true;
            }
            lists.RemoveAt(at);
            // The list picked keeps its place; the tab's own goes back to the first.
            int current = Game.CurrentList(ui);
            Game.CurrentList(ui) = current == at ? 0 : current > at ? current - 1 : current;
            return true;
        }

        internal static void Tick()
        {
            // A new scene, or none: the comfort line's strip went with the old one.
            if (!ReferenceEquals(ZNetScene.instance, sceneSeen))
            {
                sceneSeen = ZNetScene.instance;
                Line.Forget();
            }
            Ui = Hud.instance != null ? Hud.instance.m_buildUi : null;
            if (Ui == null || !Module.IsOn) return;
            if (Ui.gameObject.activeSelf)
            {
                // The tool or the settings changed what the menu should list: it is set up again.
                // On the tab, a change of the settings or of what counts here shows in its groups and pieces at once.
                List<IPieceList> lists = Game.PieceLists(Ui);
                int shown = Settings.Version * 31 + ComfortMath.Sum(Nearby.Things) * 7 + (Nearby.Sheltered ? 1 : 0);
                bool again = (Settings.OrderVersion != orderSeen || shown != shownSeen) && OnOurTab;
                orderSeen = Settings.OrderVersion;
                shownSeen = shown;
                if (again || lists != null && lists.Contains(Tab) != Wanted()) Ui.OpenBuildMenu();
                ShowSwitch(OnOurTab);
                Badges.DressAll(Ui);
            }
            Player player = Player.m_localPlayer;
            Piece piece = player != null && player.InPlaceMode() ? player.GetSelectedPiece() : null;
            if (piece != null && ComfortTab.IsComfort(piece) && (OnOurTab || Settings.EveryTab.Value)) Line.Show(Hud.instance, LineFor(piece));
            else Line.Hide();
        }

        /// <summary>Takes the tab out of the menu, and its switch with it.</summary>
        internal static void TakeOut()
        {
            BuildUi ui = Hud.instance != null ? Hud.instance.m_buildUi : null;
            if (ui != null && Place(ui, false) && ui.gameObject.activeSelf) ui.OpenBuildMenu();
            if (row != null) UnityEngine.Object.Destroy(row);
            row = null;
        }

        /// <summary>The comfort line for the piece: what it adds where the player stands, what is in its way, and an unlit fire that would give more.</summary>
        private static string LineFor(Piece piece)
        {
            Thing candidate = Nearby.AsCandidate(piece);
            List<Thing> near = Nearby.Things;
            int gain = ComfortMath.Gain(near, candidate);
            int way = ComfortMath.InTheWay(near, candidate);
            string inTheWay = way >= 0 ? Named(Nearby.Pieces[way]) : null;
            Piece unlit = Unlit(candidate);
            bool grouped = candidate.Group != ComfortMath.NoGroup;
            return Words.PieceLine(piece.m_comfort, grouped ? ComfortTab.GroupLabel(candidate.Group) : "no group", grouped,
                gain, inTheWay, way >= 0 ? near[way].Comfort : 0, unlit != null ? Named(unlit) : null, unlit != null ? unlit.m_comfort : 0,
                "lit", Nearby.Sheltered, Looks.Hex(Settings.NumberColor.Value));
        }

        /// <summary>The best fire near that is out, of the candidate's group (or its kind, without one), where it would give more than what counts.</summary>
        private static Piece Unlit(Thing candidate)
        {
            Player player = Player.m_localPlayer;
            if (player == null || Settings.UnlitAsLit.Value) return null;
            Piece best = null;
            foreach (Piece piece in Nearby.Unlit)
            {
                Thing thing = Nearby.AsCandidate(piece);
                bool same = candidate.Group != ComfortMath.NoGroup ? thing.Group == candidate.Group : thing.Group == ComfortMath.NoGroup && thing.Name == candidate.Name;
                if (same && (best == null || piece.m_comfort > best.m_comfort)) best = piece;
            }
            return best;
        }

        private static string Named(Piece piece) => Localization.instance.Localize(piece.m_name).ToLowerInvariant();

        /// <summary>The switch and the comfort here, first in the tab's list, while the tab shows.</summary>
        private static void ShowSwitch(bool show)
        {
            RectTransform content = Game.TagContent != null ? Game.TagContent(Ui) : null;
            if (content == null) return;
            if (show && (row == null || row.transform.parent != content)) MakeRow(content);
            if (row == null) return;
            if (row.activeSelf != show) row.SetActive(show);
            if (!show) return;
            row.transform.SetAsFirstSibling();
            box.SetIsOnWithoutNotify(Settings.GreyOut.Value);
            here.text = Words.Here(Nearby.Level, Nearby.Sheltered, Looks.Hex(Settings.NumberColor.Value));
        }

        private static void MakeRow(RectTransform content)
        {
            if (row != null) UnityEngine.Object.Destroy(row);
            Looks.Find(Ui);
            row = new GameObject(RowName, typeof(RectTransform));
            row.transform.SetParent(content, false);
            // The game's own check box where it was found, else a plain one; the tick shows while the switch is on.
            GameObject square = Looks.CheckBox != null ? UnityEngine.Object.Instantiate(Looks.CheckBox, row.transform, false) : new GameObject("Box", typeof(RectTransform));
            square.transform.SetParent(row.transform, false);
            square.SetActive(true);
            box = square.GetComponent<Toggle>() ?? square.AddComponent<Toggle>();
            Image tick = square.GetComponentInChildren<Image>(true);
            if (tick == null)
            {
                GameObject mark = new GameObject("Tick", typeof(RectTransform));
                mark.transform.SetParent(square.transform, false);
                tick = mark.AddComponent<Image>();
                tick.sprite = Looks.Tick;
            }
            box.graphic = tick;
            box.onValueChanged.AddListener(on => Module.Guard("switching Gray Out Unneeded", () => Settings.GreyOut.Value = on));
            Looks.Text(row.transform, "Label", false, 16f, false).text = Words.GreyOutSwitch;
            here = Looks.Text(row.transform, "Here", false, 14f, false);
        }
    }

    /// <summary>
    /// Each time the build menu is set up, the Comfort tab comes or goes with the tool in hand; after it, the old
    /// buttons' badges are forgotten, and where the tab came in, the buttons' navigation is set up again.
    /// </summary>
    [HarmonyPatch(typeof(BuildUi), nameof(BuildUi.OpenBuildMenu))]
    internal static class ComfortTabPatch
    {
        private static void Prefix(BuildUi __instance, out bool __state)
        {
            bool added = false;
            if (Module.IsOn)
                Module.Guard("putting the Comfort tab in the build menu", () =>
                {
                    Player player = Player.m_localPlayer;
                    bool want = Settings.ComfortTab.Value && ComfortTab.HasAny(player != null ? player.GetBuildTool() : null);
                    added = Menu.Place(__instance, want) && want;
                });
            __state = added;
        }

        private static void Postfix(BuildUi __instance, bool __state)
        {
            if (!Module.IsOn) return;
            Badges.Forget();
            if (__state) Game.ConfigureNavigation(__instance);
        }
    }
}
