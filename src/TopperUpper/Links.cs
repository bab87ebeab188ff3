using System;
using System.Collections.Generic;
using DrareVex.Chests;
using UnityEngine;
using TopperUpper.Logic;

namespace TopperUpper
{
    /// <summary>A crafting station is fed only by the chests linked to it with the link key; the links are kept as text on the station.</summary>
    internal static class Links
    {
        internal const string Key = "obtetia.topperupper.links";

        /// <summary>
        /// Linking ends 60 seconds of Time.time after the last change, or beyond 30 units from the
        /// station. The distance is compared squared, against 900.
        /// </summary>
        internal const float EndAfter = 60f;
        internal const float EndBeyond = 30f;
        private static Fed linking;
        private static float changedAt;

        /// <summary>
        /// Null once the station is gone while the field still holds it, so Update can tell a lost
        /// station from no linking at all.
        /// </summary>
        internal static Fed Linking { get { return linking == null || !linking.Alive ? null : linking; } }

        /// <summary>The links a station's text holds.</summary>
        internal static List<Logic.Link> Of(Fed fed)
        {
            var text = fed.LinkText;
            // Returns shared lists, either the cached parse or Empty; callers must not change
            // them.
            if (string.IsNullOrEmpty(text)) return Empty;
            // Parsed once per text rather than per station a scan.
            List<Logic.Link> links;
            if (!Parsed.TryGetValue(text, out links))
            {
                // Past 256 texts the whole cache is dropped, and later scans just parse again.
                if (Parsed.Count > 256) Parsed.Clear();
                links = Logic.LinkText.Parse(text);
                Parsed[text] = links;
            }
            return links;
        }

        /// <summary>
        /// Texts are matched ordinally, character for character.
        /// </summary>
        private static readonly Dictionary<string, List<Logic.Link>> Parsed
            = new Dictionary<string, List<Logic.Link>>(System.StringComparer.Ordinal);
        private static readonly List<Logic.Link> Empty = new List<Logic.Link>();
        private static readonly Dictionary<Container, string> PrefabOf = new Dictionary<Container, string>();

        /// <summary>The loaded chests a station is linked to, as inputs and outputs, found by where each chest is.</summary>
        internal static void Resolve(Fed fed, out List<Container> inputs, out List<Container> outputs)
        {
            inputs = new List<Container>();
            outputs = new List<Container>();
            var links = Of(fed);
            if (links.Count == 0) return;
            foreach (var chest in ChestFinder.Loaded())
            {
                if (chest == null) continue;
                var at = chest.transform.position;
                bool? linkable = null;
                foreach (var link in links)
                {
                    // A cheap filter before link.Is, with link coordinates in hundredths. A chest
                    // passes within 5 of them on each axis: x 12.345 gives 1234.5, so a link X
                    // from 1229.5 to 1239.5 passes.
                    if (Math.Abs(at.x * 100d - link.X) > 5d) continue;
                    if (Math.Abs(at.y * 100d - link.Y) > 5d) continue;
                    if (Math.Abs(at.z * 100d - link.Z) > 5d) continue;
                    if (!link.Is(Prefab(chest), at.x, at.y, at.z)) continue;
                    // Checked lazily and at most once each chest.
                    linkable = linkable ?? WhyNotLinkable(chest) == null;
                    if (linkable != true) continue;
                    var bucket = link.Output ? outputs : inputs;
                    // A chest can be both an input and an output, but it appears only once in each
                    // list.
                    if (!bucket.Contains(chest)) bucket.Add(chest);
                }
            }
            // Nearest to the station first.
            var station = fed.Position;
            // Squared distances give the same order without a square root.
            inputs.Sort((a, b) => ((a.transform.position - station).sqrMagnitude)
                .CompareTo((b.transform.position - station).sqrMagnitude));
            outputs.Sort((a, b) => ((a.transform.position - station).sqrMagnitude)
                .CompareTo((b.transform.position - station).sqrMagnitude));
        }

        /// <summary>The stations a chest is linked to, each with what the chest is to it, read back from the stations' links.</summary>
        internal static List<KeyValuePair<Fed, string>> LinkedTo(Container chest)
        {
            var all = new List<KeyValuePair<Fed, string>>();
            var at = chest.transform.position;
            string prefab = null;
            foreach (var fed in Registry.All)
            {
                if (fed.IsLight || !fed.Alive) continue;
                var links = Of(fed);
                if (links.Count == 0) continue;
                // Looked up only once a station with links is found, and then reused.
                prefab = prefab ?? Prefab(chest);
                bool input, output;
                Logic.LinkText.RolesOf(links, prefab, at.x, at.y, at.z, out input, out output);
                var role = Logic.LinkWords.Role(input, output);
                if (role != null) all.Add(new KeyValuePair<Fed, string>(fed, role));
            }
            return all;
        }

        /// <summary>How one station's links hold a chest (input, output, or both).</summary>
        internal static void RolesOf(Fed fed, Container chest, out bool input, out bool output)
        {
            var at = chest.transform.position;
            Logic.LinkText.RolesOf(Of(fed), Prefab(chest), at.x, at.y, at.z, out input, out output);
        }

        /// <summary>Why a chest is not linkable, or null when it is.</summary>
        internal static string WhyNotLinkable(Container chest)
        {
            // Only the plain Container type qualifies; a subclass counts as another mod's kind.
            if (chest == null || chest.GetType() != typeof(Container)) return "another mod's kind of container";
            if (Obliterator.Is(chest)) return "the Obliterator (what goes in is destroyed)";
            if (chest.GetComponentInParent<Ship>() != null || chest.GetComponentInParent<Vagon>() != null)
                return "on a cart or a ship (it moves)";
            var netview = ChestHooks.NetView(chest);
            // The net view must sit on the chest's own object; one found higher up belongs to
            // something larger.
            if (netview == null || netview.gameObject != chest.gameObject) return "part of something that moves";
            // The same test the list applies to the chests it reads, as far as the hand checks can say in advance.
            var why = ChestFinder.WhyNot(chest, new ChestRules { OnlyBuiltByMe = Settings.Chests.Value == WhichChests.OnlyChestsIBuilt },
                ChestClaims.PlayerId());
            // Another player about to open the chest is a passing state, so it doesn't stop the
            // link.
            return why == "about to be opened by another player" ? null : why;
        }

        /// <summary>The link key on a fed crafting station starts linking it; while it runs, the use key on a container toggles it among the station's links. Walking away, a minute without a change, or a menu opening ends it.</summary>
        internal static void Update()
        {
            if (!Module.IsOn) { Cancel(); return; }
            var me = Player.m_localPlayer;
            if (me == null) { Cancel(); return; }
            var now = Time.time;
            var doing = Linking;
            // Tests the field rather than Linking, so a lost station still ends with a message.
            if (linking != null)
            {
                if (doing == null) { End("Linking ended: the station is gone."); return; }
                if ((me.transform.position - doing.Position).sqrMagnitude > EndBeyond * EndBeyond) { End("Linking ended: you walked away."); return; }
                if (now - changedAt > EndAfter) { End("Linking ended: a minute without a change."); return; }
                // A menu, the inventory or the map ends it.
                if (Menu.IsVisible() || InventoryGui.IsVisible() || Minimap.IsOpen()) { End(null, "a menu, the inventory or the map opened"); return; }
            }
            if (!Keys.TakesKeys()) return;
            var pointed = me.GetHoverObject();
            var pressedKey = Keys.Pressed(Settings.LinkKey.Value);
            // The link key is dealt with first and the frame ends there; the use key counts only
            // when the link key wasn't pressed.
            if (pressedKey)
            {
                // A crafting station or a kiln a setting feeds; starts (or ends) the linking.
                var fed = Registry.Pointed(pointed);
                var station = fed != null && !fed.IsLight && Stations.Feedable(fed);
                if (doing != null)
                {
                    // The link key on the station or on nothing ends it; at a chest it does nothing.
                    if (fed == null || fed == doing)
                    {
                        if (pointed == null || pointed.GetComponentInParent<Container>() == null) End("Linking done.");
                        else Module.Log.LogInfo("Linking the " + Names.Of(doing) + ": the link key at a chest does nothing to its links (E and Left Shift + E link it); linking goes on.");
                        return;
                    }
                    // Another station starts linking that one instead.
                }
                // Another station replaces the one being linked, without an end message. A light
                // or an unfed station does nothing, and linking goes on.
                if (station) Start(fed);
                return;
            }
            if (doing == null || !Keys.UseDown()) return;
            var chest = pointed != null ? pointed.GetComponentInParent<Container>() : null;
            if (chest == null) return;
            var alt = Keys.AltHeld();
            var press = Logic.LinkPresses.Of(true, alt, Keys.CtrlHeld(), Keys.GameAlt());
            var where = Prefab(chest) + " at " + Place(chest.transform.position);
            // E with Alt or Ctrl held belongs to another key, so nothing is toggled.
            if (press == LinkPress.None)
            {
                Module.Log.LogInfo("Linking the " + Names.Of(doing) + ": E on " + where + " with "
                    + (alt ? "Alt" : "Ctrl") + " held is another key's, so it links nothing.");
                return;
            }
            var output = press == LinkPress.Output;
            // What a chest can't be linked as (kind, Obliterator, a cart, a ship, another mod's kind).
            var why = WhyNotLinkable(chest);
            if (why != null) { Marks.Show("Can't link it: the chest is " + why + "."); Module.Log.LogInfo("Linking the " + Names.Of(doing) + ": " + where + " can't be linked: it is " + why + "."); return; }
            var at = chest.transform.position;
            // Parsed into a new list, because Of hands out a shared cached one.
            var current = new List<Logic.Link>(Logic.LinkText.Parse(doing.LinkText, out var known));
            if (!known) current.Clear(); // an unreadable link is a fresh start
            var change = Logic.LinkText.Toggle(current, Logic.LinkText.At(output, Prefab(chest), at.x, at.y, at.z));
            if (change == LinkChange.Full)
            {
                Marks.Show(string.Format("The {0} has as many {1}\nas it can keep ({2}).", Names.Of(doing), output ? "outputs" : "inputs", 12));
                Module.Log.LogInfo("Linking the " + Names.Of(doing) + ": " + where + " not linked as " + (output ? "an output" : "an input")
                    + ": " + string.Format("it has {0} already.", 12));
                return;
            }
            // The returned note is empty unless the text overflowed; it is added to the shown and
            // logged text.
            var overflow = Marks.SetLinks(doing, Logic.LinkText.Write(current));
            // Only a real change restarts the minute.
            changedAt = now;
            bool nowIn, nowOut;
            Logic.LinkText.RolesOf(current, Prefab(chest), at.x, at.y, at.z, out nowIn, out nowOut);
            var text = Logic.LinkWords.After(Names.Of(doing), output, change, nowIn, nowOut, Summary(doing));
            if (overflow.Length > 0) text += "\n" + overflow.Trim();
            Marks.Show(text);
            Module.Log.LogInfo("Linking the " + Names.Of(doing) + ": " + (output ? "Left Shift + E" : "E") + " on " + where + ": "
                + (change == LinkChange.Unlinked ? "unlinked as" : "linked as") + " " + (output ? "an output" : "an input")
                + "; the chest is now " + (Logic.LinkWords.Role(nowIn, nowOut) ?? "not linked") + overflow + ".");
            // Due 0 makes the station due at once, so the new links are used on its next look.
            doing.Due = 0f;
        }

        private static string Place(Vector3 at) { return string.Format("x {0:0.0}, z {1:0.0}", at.x, at.z); }

        /// <summary>How many chests a station takes from and puts into; "" with none.</summary>
        internal static string Summary(Fed fed)
        {
            var links = Of(fed);
            var inputs = Logic.LinkText.CountOf(links, false);
            var outputs = Logic.LinkText.CountOf(links, true);
            if (inputs == 0 && outputs == 0) return string.Empty;
            var parts = new List<string>();
            if (inputs > 0) parts.Add(string.Format("Takes from {0} chest{1}", inputs, inputs == 1 ? string.Empty : "s"));
            if (outputs > 0) parts.Add(string.Format("Puts into {0}", outputs));
            return string.Join(" · ", parts.ToArray());
        }

        private static void Start(Fed fed)
        {
            linking = fed;
            changedAt = Time.time;
            Marks.Show(Logic.LinkWords.Start(Names.Of(fed), Keys.UseName(), Keys.AltName(), Keys.Text(Settings.LinkKey.Value)));
            Module.Log.LogInfo("Linking the " + Names.Of(fed) + "'s chests (at " + Place(fed.Position) + "): "
                + Summary(fed).ToLowerInvariant() + (Of(fed).Count == 0 ? "none linked yet" : string.Empty)
                + ".");
        }

        private static void End(string said, string why = null)
        {
            // Logs only when linking was on, and a given reason replaces the text in the log. A
            // null text shows nothing on screen.
            if (linking != null) Module.Log.LogInfo(why != null ? "Linking ended: " + why + "." : said);
            linking = null;
            if (said != null) Marks.Show(said);
        }

        internal static void Cancel() { linking = null; }

        /// <summary>The prefab name a chest's link holds (the name behind the "(Clone)").</summary>
        internal static string Prefab(Container chest)
        {
            // Cached per chest; cleared when it grows large.
            string value;
            if (!PrefabOf.TryGetValue(chest, out value))
            {
                // Past 2048 chests the whole cache is dropped.
                if (PrefabOf.Count > 2048) PrefabOf.Clear();
                value = Utils.GetPrefabName(chest.gameObject);
                PrefabOf[chest] = value;
            }
            return value;
        }
    }
}
