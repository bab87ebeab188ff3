/*
 * Each frame, Tick puts marks over the heads of Attack targets and state icons beside tame name
 * bars, and hides whatever is not drawn that frame. Draw stops early unless a setting is on and
 * the HUD and camera are live. Ready then builds a root under the HUD root and measures sizes once
 * for each EnemyHud. Head marks come from a pool of holders that is reused by index each frame.
 * Bar icons live inside each game bar and are stamped with a frame counter, so HideUnseen can hide
 * the ones not touched. The game's bars are read by reflection, looked up once; a failure there
 * sets barsMissing, which stops only the tame icons, while any other error sets lost and stops
 * everything.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

// Draws the icons over creatures: a mark over the head of an Attack command's
// target, and state icons beside the name on a tame's name bar. Sizes and places
// are measured off the game's own HUD where they can be, with fixed fallbacks
// where they can not.
namespace HouseTrained.Icons
{
    /// <summary>
    /// All state is static and shared, so Tick, Hide and Forget all act on the same pool, bar map
    /// and measured sizes.
    /// </summary>
    internal static class IconDraw
    {
        /// <summary>
        /// Name of the single object made under the HUD root that parents every head-mark holder.
        /// </summary>
        internal const string RootName = "HouseTrained_Icons";
        /// <summary>
        /// Name of each pooled head-mark holder, and the prefix of its one image.
        /// </summary>
        internal const string HolderName = "HouseTrained_Icon";
        /// <summary>
        /// Name of the child added inside a game name bar to hold that bar's two icons.
        /// </summary>
        internal const string BarHolderName = "HouseTrained_BarIcons";

        // What is used when the game's own numbers can not be measured.
        private const float FallbackSize = 24f;
        /// <summary>
        /// Star height used when neither a live bar nor the base bar's level_2 group gives a
        /// plausible one.
        /// </summary>
        private const float FallbackStar = 16f;
        /// <summary>
        /// Space left between the bar's top edge, or the head point, and the bottom of a head mark.
        /// </summary>
        private const float Gap = 4f;
        // How far off the screen, either side, a head can be and still have an icon over it.
        private const float ScreenSlack = 80f;

        /// <summary>
        /// Reflection flags for reading EnemyHud's fields, whether public or not.
        /// </summary>
        private const BindingFlags Fields =
            BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

        /// <summary>
        /// Head-mark holders, taken in order each frame up to `used`. The list only grows, except
        /// when Ready replaces the root and clears it.
        /// </summary>
        private static readonly List<Holder> Pool = new List<Holder>();
        /// <summary>
        /// Targets already marked this frame, so a target commanded by several players gets one
        /// mark.
        /// </summary>
        private static readonly HashSet<ZDOID> TargetsShown = new HashSet<ZDOID>();
        /// <summary>
        /// Icon holders keyed by the instance id of the game bar they sit in.
        /// </summary>
        private static readonly Dictionary<int, BarIcons> Bars = new Dictionary<int, BarIcons>();
        /// <summary>
        /// Scratch list of keys whose holder was destroyed, removed after the dictionary loop
        /// because a Dictionary can not be changed while it is enumerated.
        /// </summary>
        private static readonly List<int> Gone = new List<int>();
        /// <summary>
        /// Reused buffer for GetComponentsInChildren in BarTop. It is cleared before and after each
        /// use.
        /// </summary>
        private static readonly List<Graphic> BarPictures = new List<Graphic>();
        /// <summary>
        /// Reused list that BoxesOf fills and returns; its contents are only good until the next
        /// call.
        /// </summary>
        private static readonly List<IconRules.Box> Boxes = new List<IconRules.Box>();
        /// <summary>
        /// Shared four-corner buffer for GetWorldCorners, overwritten by every measuring method.
        /// </summary>
        private static readonly Vector3[] Corners = new Vector3[4];

        private static RectTransform root;
        /// <summary>
        /// The EnemyHud that the sizes were measured for; a different instance makes Ready clear
        /// Bars and measure again.
        /// </summary>
        private static EnemyHud measuredFor;
        private static float gameSize = FallbackSize;
        private static float starSize = FallbackStar;
        /// <summary>
        /// Star height taken from a live bar by Span. Zero means it is not known yet; once set, it
        /// wins over starSize.
        /// </summary>
        private static float liveStar;
        /// <summary>
        /// Number of pool holders handed out this frame; holders from this index on are hidden at
        /// the end of Draw.
        /// </summary>
        private static int used;
        /// <summary>
        /// Frame stamp that bars are marked with. It is only compared for equality, so wrapping
        /// round does no harm.
        /// </summary>
        private static int seen;
        /// <summary>
        /// Set by Tick after an error; nothing shown here clears it again.
        /// </summary>
        private static bool lost;
        /// <summary>
        /// Makes LookUp run only on the first Huds call.
        /// </summary>
        private static bool looked;
        /// <summary>
        /// True when the bar fields could not be found or reading them threw. Tame icons and the
        /// bar-top lookup for head marks are then skipped.
        /// </summary>
        private static bool barsMissing;

        private static FieldInfo hudsField;
        private static FieldInfo guiField;
        private static FieldInfo oneStarField;
        private static FieldInfo twoStarsField;
        private static FieldInfo nameField;

        internal static bool Lost { get { return lost; } }

        /// <summary>Shows each enabled icon on the creature it is about, and hides the rest. Never throws: after an error the icons stop for the rest of the run.</summary>
        internal static void Tick()
        {
            // After a failure nothing is drawn again, and the icons were already hidden when lost
            // was set.
            if (lost)
            {
                return;
            }

            try
            {
                Draw();
            }
            catch (Exception error)
            {
                // Set before Hide, so a second error can not bring this path back on a later
                // frame.
                lost = true;
                Hide();
                // The warning is guarded too, so nothing can escape Tick.
                try
                {
                    Module.Warn("House Trained switched its icons over heads off until the game is "
                        + "started again, after an error " + string.Format("drawing them. The rest of House Trained is not affected.\n{0}", error));
                }
                catch (Exception)
                {
                }
            }
        }

        private static void Draw()
        {
            bool icons = Parts.IconsOn;
            bool overYou = icons && Settings.IconTarget.Value;
            bool overTames = icons && Settings.IconTames.Value;
            Player me = Player.m_localPlayer;
            EnemyHud hud = EnemyHud.instance;
            Camera camera = Utils.GetMainCamera();
            // Any missing piece hides everything already shown, rather than leaving stale icons on
            // screen.
            if ((!overYou && !overTames) || me == null || hud == null || hud.m_hudRoot == null || !hud.m_hudRoot.activeSelf || camera == null)
            {
                Hide();
                return;
            }

            // Must run before drawing: it may replace the root and empty the pool, and it sets the
            // sizes used below.
            Ready(hud);
            // Called once for each drawn frame, before any TameStates reads in this frame.
            TameStates.NewFrame();

            // Null when the bar fields are missing, which turns off the bar-based parts below.
            IDictionary huds = Huds(hud);
            // Restart pool use and move the frame stamp on, so this frame's bars can be told from
            // older ones.
            used = 0;
            seen++;
            if (overYou)
            {
                DrawTargets(me, me.transform.position, camera, huds);
            }

            // Tame icons need the game's bar data, so they are skipped when it is missing.
            if (overTames && huds != null && !barsMissing)
            {
                try
                {
                    DrawTames(me, huds);
                }
                catch (Exception error)
                {
                    // A failure here only turns the tame icons off; the head marks keep drawing on
                    // this and later frames.
                    BarsFailed(error);
                }
            }

            // Holders used on an earlier frame but not this one are hidden, not destroyed, so they
            // can be reused.
            for (int index = used; index < Pool.Count; index++)
            {
                Show(Pool[index], false);
            }

            // Runs after DrawTames has stamped this frame's bars.
            HideUnseen();
        }

        /// <summary>The target of your own Attack command, and, if the config asks for it, those of the other players.</summary>
        private static void DrawTargets(Player me, Vector3 from, Camera camera, IDictionary huds)
        {
            // Cleared for each frame, so the dedupe only covers marks drawn together.
            TargetsShown.Clear();
            float range = Settings.IconTargetRange.Value;
            // For example, a measured size of 24 at 150 percent gives 36.
            float size = IconRules.Size(gameSize, Settings.IconTargetSize.Value);
            Color color = Settings.IconTargetColor.Value;

            // Your own command is drawn first, so it takes the first free holder.
            DrawTarget(TameStates.CommandOf(me), from, camera, huds, range, size, color);
            if (!Settings.IconTargetFriends.Value)
            {
                return;
            }

            foreach (Player player in TameStates.Players)
            {
                if (player != null && player != me)
                {
                    DrawTarget(TameStates.CommandOf(player), from, camera, huds, range, size, color);
                }
            }
        }

        private static void DrawTarget(Fight.SicCommand command, Vector3 from, Camera camera, IDictionary huds, float range, float size, Color color)
        {
            // Add runs only for an active command, and it returns false when this target already
            // has a mark this frame.
            if (!command.Active || !TargetsShown.Add(command.Target) || ZNetScene.instance == null)
            {
                return;
            }

            GameObject body = ZNetScene.instance.FindInstance(command.Target);
            Character target = body != null ? body.GetComponent<Character>() : null;
            bool alive = target != null && !target.IsDead();
            // A dead or missing target gets an infinite distance, so the range check below fails
            // it.
            float distance = alive ? Vector3.Distance(from, target.transform.position) : float.PositiveInfinity;
            Vector3 screen;
            // OnScreen is only reached when TargetShows passed, which needs a live target, so
            // target is not null there.
            if (!IconRules.TargetShows(true, true, alive, distance, range) || !OnScreen(target, camera, out screen))
            {
                return;
            }

            float barTop = 0f;
            bool barShown = false;
            // Bosses skip the bar lookup, so their mark goes just above the head point.
            if (huds != null && !barsMissing && !target.IsBoss())
            {
                try
                {
                    GameObject bar = BarOf(huds, target);
                    // A bar that is inactive, or whose top can not be measured, counts as not
                    // shown.
                    barShown = bar != null && bar.activeSelf && BarTop(bar, out barTop);
                }
                catch (Exception error)
                {
                    BarsFailed(error);
                    barShown = false;
                    barTop = 0f;
                }
            }

            Holder holder = Next();
            holder.Root.position = screen;
            // The holder sits on the head's screen point and the image is offset up inside it.
            // With no bar, a size of 24 and a gap of 4 give y = 0 + 4 + 12 = 16. A bar top of 30
            // gives 46.
            Dress(holder.First, Shape.Target, color, size, 0f, IconRules.TargetY(barShown, barTop, Gap, size));
            Show(holder, true);
        }

        /// <summary>Where a bar's top edge is, above the bar's own position and in the icon root's scale, read off the bar's visible pictures other than ours. Nothing of the bar's is changed.</summary>
        private static bool BarTop(GameObject bar, out float top)
        {
            top = 0f;
            float highest = float.NegativeInfinity;
            // Our own icon holder in this bar, if there is one, so its pictures do not push the
            // measured top up.
            Transform ours = Bars.TryGetValue(bar.GetInstanceID(), out BarIcons mine) && mine.Go != null ? mine.Go.transform : null;

            BarPictures.Clear();
            // Only active pictures are collected, so hidden parts of the bar do not count.
            bar.GetComponentsInChildren(false, BarPictures);
            foreach (Graphic picture in BarPictures)
            {
                // Our images are direct children of our holder, so a match on the parent is enough
                // to skip them.
                if (picture == null || !picture.enabled || (ours != null && picture.transform.parent == ours))
                {
                    continue;
                }

                picture.rectTransform.GetWorldCorners(Corners);
                for (int corner = 0; corner < 4; corner++)
                {
                    highest = Mathf.Max(highest, Corners[corner].y);
                }
            }

            BarPictures.Clear();
            // Converts world height into the root's units, the same units the head mark's size and
            // offset use.
            float scale = Mathf.Abs(root.lossyScale.y);
            if (float.IsNegativeInfinity(highest) || scale <= 0f)
            {
                return false;
            }

            // For example, a highest corner at 520 and a bar at 500 with a scale of 0.5 give a top
            // of 40.
            top = (highest - bar.transform.position.y) / scale;
            return true;
        }

        /// <summary>Each living tame with a shown name bar, whose owner the config asks about and that you are not riding: the state icon that applies and is switched on, and the kept icon, beside its name, moved clear of the name text.</summary>
        private static void DrawTames(Player me, IDictionary huds)
        {
            // Settings are read once for the whole pass, not once per creature.
            string myName = me.GetPlayerName();
            int onMask = Settings.IconStates();
            bool keptOn = Settings.IconKept.Value;
            IconWhose whose = Settings.IconShowWhose.Value;
            int sizePercent = Settings.IconSize.Value;

            foreach (Character creature in Character.GetAllCharacters())
            {
                if (creature == null || creature.IsPlayer() || !creature.IsTamed() || creature.IsDead())
                {
                    continue;
                }

                // A creature with no bar gives null, because the non-generic indexer of a
                // Dictionary returns null for a missing key.
                object data = huds[creature];
                GameObject bar = data != null ? guiField.GetValue(data) as GameObject : null;
                // Read fills facts; skip when the facts can not be read, when the owner is not
                // wanted, or when you ride the creature.
                if (bar == null || !bar.activeSelf || !TameStates.Read(creature, me, myName, out TameFacts facts) || !IconRules.Whose(whose, facts.FollowsOther) || facts.RiddenByYou)
                {
                    continue;
                }

                TameIcon pick = IconRules.Pick(facts, onMask);
                bool kept = keptOn && TameStates.IsKept(creature);
                // A bar with nothing to show is left unstamped, so HideUnseen hides any icons it
                // had.
                if (pick == TameIcon.None && !kept)
                {
                    continue;
                }

                BarIcons drawn = IconsIn(bar);
                // No usable anchor means nothing is drawn, and the bar stays unstamped.
                if (!Beside(drawn, bar.transform, data, out float right, out float middle))
                {
                    continue;
                }

                // The live star height is preferred over the one measured from the base bar.
                float size = IconRules.StarSize(liveStar > 0f ? liveStar : starSize, sizePercent);
                // For example, a size of 16 gives a gap of 3.2.
                float gap = size * IconRules.BesideGapShare;
                // The row holds one or two icons and is pushed right past the name text if it
                // would overlap it.
                right = IconRules.ClearOf(right, middle, size, gap, (pick != TameIcon.None ? 1 : 0) + (kept ? 1 : 0), BoxesOf(bar.transform, data));
                // Counts the icons placed so far, which is both the slot index and which image to
                // use.
                int next = 0;
                if (pick != TameIcon.None)
                {
                    // With right = 50, size 16 and gap 3.2, the first centre is 50 + 3.2 + 8 =
                    // 61.2 and a second one is 19.2 further, at 80.4.
                    Dress(drawn.First, IconShapes.Of(pick), Settings.IconColor(pick), size, IconRules.BesideX(right, size, gap, next++), middle);
                }

                if (kept)
                {
                    // With no state icon, the heart takes the first image and the first slot, so
                    // no hole is left.
                    Dress(next == 0 ? drawn.First : drawn.Second, Shape.Heart, Settings.IconKeptColor.Value, size, IconRules.BesideX(right, size, gap, next++), middle);
                }

                // First is always dressed here, because a bar with neither icon was skipped above.
                // Only Second can be left over.
                if (next < 2)
                {
                    Hide(drawn.Second);
                }

                // The stamp keeps HideUnseen from hiding this bar's icons this frame.
                drawn.Seen = seen;
                Show(drawn, true);
            }
        }

        /// <summary>Where the icons start beside a name bar, in the bar's own coordinates: right of the two-star group if it is shown, else of the one-star group, else of the name text.</summary>
        private static bool Beside(BarIcons icons, Transform bar, object data, out float right, out float middle)
        {
            RectTransform two = twoStarsField.GetValue(data) as RectTransform;
            RectTransform one = oneStarField.GetValue(data) as RectTransform;
            // Only groups whose own object is active count as shown.
            IconRules.Anchor anchor = IconRules.AnchorOf(two != null && two.gameObject.activeSelf, one != null && one.gameObject.activeSelf);
            switch (anchor)
            {
                case IconRules.Anchor.TwoStars:
                    // The group's pictures, inactive ones included, are fetched once per bar and
                    // cached on its holder.
                    return Span(icons.TwoStars ?? (icons.TwoStars = two.GetComponentsInChildren<Graphic>(true)), two, bar, out right, out middle);
                case IconRules.Anchor.OneStar:
                    return Span(icons.OneStar ?? (icons.OneStar = one.GetComponentsInChildren<Graphic>(true)), one, bar, out right, out middle);
                default:
                    // No star group is shown, so the icons go beside the name text.
                    return NameSpan(nameField.GetValue(data) as TMP_Text, bar, out right, out middle);
            }
        }

        /// <summary>The right edge and vertical middle of a star group's shown pictures; the first picture of a plausible height also gives the star size, if none is known yet.</summary>
        private static bool Span(Graphic[] pictures, RectTransform group, Transform bar, out float right, out float middle)
        {
            float x = float.NegativeInfinity;
            float low = float.PositiveInfinity;
            float high = float.NegativeInfinity;
            foreach (Graphic picture in pictures)
            {
                if (picture == null || !picture.isActiveAndEnabled)
                {
                    continue;
                }

                // Only the first picture with a height between 2 and 200 sets liveStar, and from
                // then on it serves every bar.
                if (liveStar <= 0f)
                {
                    float pictureRight = float.NegativeInfinity;
                    float pictureLow = float.PositiveInfinity;
                    float pictureHigh = float.NegativeInfinity;
                    Take(picture.rectTransform, bar, ref pictureRight, ref pictureLow, ref pictureHigh);
                    float height = pictureHigh - pictureLow;
                    if (height >= 2f && height <= 200f)
                    {
                        liveStar = height;
                    }
                }

                Take(picture.rectTransform, bar, ref x, ref low, ref high);
            }

            // Falls back to the group's rectangle when every picture is inactive or disabled.
            if (float.IsNegativeInfinity(x))
            {
                // No picture of the group was measured: take the group's own
                // rectangle instead.
                Take(group, bar, ref x, ref low, ref high);
            }

            right = x;
            middle = (low + high) / 2f;
            // Fails when nothing was measured, or when the middle is not a finite number.
            return !float.IsNegativeInfinity(x) && !float.IsInfinity(middle) && !float.IsNaN(middle);
        }

        /// <summary>
        /// Widens the running right edge and vertical extent with a rectangle's corners, taken in
        /// the bar's local space.
        /// </summary>
        private static void Take(RectTransform rect, Transform bar, ref float maxX, ref float minY, ref float maxY)
        {
            rect.GetWorldCorners(Corners);
            for (int corner = 0; corner < 4; corner++)
            {
                Vector3 point = bar.InverseTransformPoint(Corners[corner]);
                maxX = Mathf.Max(maxX, point.x);
                minY = Mathf.Min(minY, point.y);
                maxY = Mathf.Max(maxY, point.y);
            }
        }

        private static bool NameSpan(TMP_Text name, Transform bar, out float right, out float middle)
        {
            right = middle = 0f;
            if (name == null || !name.isActiveAndEnabled)
            {
                return false;
            }
            // textBounds is in the text's own space: it is moved to world space and then into the
            // bar's space. Empty text fails.
            Bounds text = name.textBounds;
            if (text.size.x <= 0f || text.size.y <= 0f)
            {
                return false;
            }
            Vector3 low = bar.InverseTransformPoint(name.rectTransform.TransformPoint(text.min));
            Vector3 high = bar.InverseTransformPoint(name.rectTransform.TransformPoint(text.max));
            right = Mathf.Max(low.x, high.x);
            middle = (low.y + high.y) / 2f;
            return true;
        }

        /// <summary>
        /// Right now the only box kept clear is the name text. An empty list leaves ClearOf with
        /// nothing to move past.
        /// </summary>
        private static List<IconRules.Box> BoxesOf(Transform bar, object data)
        {
            Boxes.Clear();
            if (nameField.GetValue(data) is TMP_Text name && name.isActiveAndEnabled)
            {
                Bounds text = name.textBounds;
                // Only the width is checked here; a box of zero height overlaps no row.
                if (text.size.x > 0f)
                {
                    Vector3 low = bar.InverseTransformPoint(name.rectTransform.TransformPoint(text.min));
                    Vector3 high = bar.InverseTransformPoint(name.rectTransform.TransformPoint(text.max));
                    Boxes.Add(new IconRules.Box(Mathf.Min(low.x, high.x), Mathf.Max(low.x, high.x), Mathf.Min(low.y, high.y), Mathf.Max(low.y, high.y)));
                }
            }
            return Boxes;
        }

        private static BarIcons IconsIn(GameObject bar)
        {
            int key = bar.GetInstanceID();
            // A holder whose object was destroyed with its bar is replaced with a new one under
            // the same key.
            if (Bars.TryGetValue(key, out BarIcons found) && found.Go != null)
            {
                return found;
            }

            // ignoreLayout keeps any layout group on the bar from moving or sizing our holder, or
            // from making room for it.
            GameObject go = new GameObject(BarHolderName, typeof(RectTransform), typeof(LayoutElement));
            go.GetComponent<LayoutElement>().ignoreLayout = true;
            go.transform.SetParent(bar.transform, false);
            RectTransform rect = (RectTransform)go.transform;
            rect.localPosition = Vector3.zero;
            rect.localScale = Vector3.one;
            // Zero size at the bar's origin, so the images' local positions are in the bar's own
            // coordinates.
            rect.sizeDelta = Vector2.zero;

            found = new BarIcons
            {
                Go = go,
                First = MakeImage(go.transform, BarHolderName + "_State"),
                Second = MakeImage(go.transform, BarHolderName + "_Kept"),
                Shown = true
            };
            // Shown starts true because a new GameObject is active.
            Bars[key] = found;
            return found;
        }

        private static void HideUnseen()
        {
            Gone.Clear();
            foreach (KeyValuePair<int, BarIcons> pair in Bars)
            {
                // A destroyed holder compares equal to null; its key is removed after the loop.
                if (pair.Value.Go == null)
                {
                    Gone.Add(pair.Key);
                }
                else if (pair.Value.Seen != seen)
                {
                    // Bars not stamped this frame are hidden but kept, ready for reuse.
                    Show(pair.Value, false);
                }
            }
            foreach (int key in Gone)
            {
                Bars.Remove(key);
            }
            Gone.Clear();
        }

        // ------------------------------------------------------- the game's bars

        private static IDictionary Huds(EnemyHud hud)
        {
            if (!looked)
            {
                looked = true;
                LookUp();
            }

            // Null while barsMissing, which turns off everything that reads the bars.
            return barsMissing ? null : hudsField.GetValue(hud) as IDictionary;
        }

        private static GameObject BarOf(IDictionary huds, Character creature)
        {
            object data = huds[creature];
            // Null when the creature has no bar entry.
            return data == null ? null : guiField.GetValue(data) as GameObject;
        }

        private static void LookUp()
        {
            // The dictionary of bars by creature and its nested HudData type are found by name.
            hudsField = typeof(EnemyHud).GetField("m_huds", Fields);
            Type hudData = typeof(EnemyHud).GetNestedType("HudData", BindingFlags.NonPublic | BindingFlags.Public);
            guiField = hudData != null ? hudData.GetField("m_gui", Fields) : null;
            oneStarField = hudData != null ? hudData.GetField("m_level2", Fields) : null;
            twoStarsField = hudData != null ? hudData.GetField("m_level3", Fields) : null;
            nameField = hudData != null ? hudData.GetField("m_name", Fields) : null;
            Type[] arguments = hudsField != null && hudsField.FieldType.IsGenericType
                ? hudsField.FieldType.GetGenericArguments() : null;
            // The bars count as missing unless every field exists with the expected type, and the
            // dictionary maps Character to HudData.
            barsMissing = hudsField == null || !typeof(IDictionary).IsAssignableFrom(hudsField.FieldType)
                || arguments == null || arguments.Length != 2 || arguments[0] != typeof(Character) || arguments[1] != hudData
                || guiField == null || guiField.FieldType != typeof(GameObject)
                || oneStarField == null || !typeof(RectTransform).IsAssignableFrom(oneStarField.FieldType)
                || twoStarsField == null || !typeof(RectTransform).IsAssignableFrom(twoStarsField.FieldType)
                || nameField == null || !typeof(TMP_Text).IsAssignableFrom(nameField.FieldType);
            if (barsMissing)
            {
                Module.Warn("House Trained can't find the game's name bars over creatures (EnemyHud.m_huds and its "
                    + "HudData), so the icons on tames are off until the game is updated for it; the sight over your Attack's target still shows, just above the head. The rest of "
                    + "House Trained is not affected.");
            }
        }

        /// <summary>
        /// Turns off bar reading until restart and hides the bar icons. Each step is guarded, so
        /// this can be called from inside a catch.
        /// </summary>
        private static void BarsFailed(Exception error)
        {
            barsMissing = true;
            foreach (BarIcons bar in Bars.Values)
            {
                try
                {
                    Show(bar, false);
                }
                catch (Exception)
                {
                }
            }
            try
            {
                Module.Warn("House Trained switched its icons on tames off until the game is started again, after an error reading the game's name bars; the "
                    + "sight over your Attack's target still shows. The rest of House Trained is " + string.Format("not affected.\n{0}", error));
            }
            catch (Exception)
            {
            }
        }

        // --------------------------------------------------------------- pieces

        private static bool OnScreen(Character creature, Camera camera, out Vector3 screen)
        {
            // The screen point of the creature's top point, with z as depth in front of the
            // camera.
            screen = Utils.WorldToScreenPointScaled(camera, creature.GetTopPoint());
            // The margin grows with the icon size. A size of 24 at a scale of 1 gives 80 + 144 =
            // 224 pixels either side.
            float slack = ScreenSlack + 6f * gameSize * Mathf.Abs(root.lossyScale.y);
            // A positive z keeps out points behind the camera, which also project to screen
            // coordinates.
            return screen.z > 0f && screen.x > -slack && screen.x < Screen.width + slack && screen.y > -slack && screen.y < Screen.height + slack;
        }

        /// <summary>
        /// Each property is written only when it differs, so an icon that does not change causes no
        /// writes from frame to frame.
        /// </summary>
        private static void Dress(Image image, Shape shape, Color color, float size, float x, float y)
        {
            Sprite wanted = IconShapes.Sprite(shape);
            if (image.sprite != wanted)
            {
                image.sprite = wanted;
            }
            if (image.color != color)
            {
                image.color = color;
            }
            RectTransform rect = image.rectTransform;
            Vector2 area = new Vector2(size, size);
            if (rect.sizeDelta != area)
            {
                rect.sizeDelta = area;
            }
            Vector3 at = new Vector3(x, y, 0f);
            if (rect.localPosition != at)
            {
                rect.localPosition = at;
            }
            if (!image.gameObject.activeSelf)
            {
                image.gameObject.SetActive(true);
            }
        }

        private static void Hide(Image image)
        {
            if (image.gameObject.activeSelf)
            {
                image.gameObject.SetActive(false);
            }
        }

        /// <summary>
        /// Shown mirrors the active state, so SetActive is only called on a change; a destroyed
        /// holder is left alone.
        /// </summary>
        private static void Show(Holder holder, bool shown)
        {
            if (holder.Shown != shown && holder.Go != null)
            {
                holder.Go.SetActive(shown);
                holder.Shown = shown;
            }
        }

        private static void Show(BarIcons bar, bool shown)
        {
            if (bar.Shown != shown && bar.Go != null)
            {
                bar.Go.SetActive(shown);
                bar.Shown = shown;
            }
        }

        /// <summary>
        /// Hands out the next pooled holder and makes a new one when the pool runs out. Either way
        /// it counts the holder in `used`.
        /// </summary>
        private static Holder Next()
        {
            if (used < Pool.Count)
            {
                return Pool[used++];
            }

            GameObject go = new GameObject(HolderName, typeof(RectTransform));
            // The holder is parented to root, so Ready must have run.
            go.transform.SetParent(root, false);
            Holder made = new Holder
            {
                Go = go,
                Root = (RectTransform)go.transform,
                First = MakeImage(go.transform, HolderName + "_Target"),
                Shown = true
            };
            Pool.Add(made);
            used++;
            return made;
        }

        private static Image MakeImage(Transform parent, string name)
        {
            GameObject go = new GameObject(name, typeof(RectTransform), typeof(Image));
            go.transform.SetParent(parent, false);
            Image image = go.GetComponent<Image>();
            // Off so the icons never catch clicks, and preserveAspect keeps the sprite unstretched
            // in its square.
            image.raycastTarget = false;
            image.preserveAspect = true;
            return image;
        }

        private static void Ready(EnemyHud hud)
        {
            Transform above = hud.m_hudRoot.transform;
            // The root is rebuilt when it was destroyed or now sits under a different HUD root.
            if (root == null || root.parent != above)
            {
                if (root != null)
                {
                    UnityEngine.Object.Destroy(root.gameObject);
                }
                // The old holders were children of the old root, so the pool is emptied with it.
                Pool.Clear();
                GameObject go = new GameObject(RootName, typeof(RectTransform));
                go.transform.SetParent(above, false);
                root = (RectTransform)go.transform;
            }

            // A new EnemyHud has new bars, so the old bar map and the live star height are
            // dropped.
            if (measuredFor != hud)
            {
                measuredFor = hud;
                Bars.Clear();
                liveStar = 0f;
                Measure(hud);
            }
        }

        /// <summary>The head icon size off the base bar's Alerted mark, and the star size off the first picture of a plausible height in its level_2 group. Anything that can not be measured keeps the fallbacks.</summary>
        private static void Measure(EnemyHud hud)
        {
            // Reset first, so a failed measurement never leaves numbers from an older HUD.
            gameSize = FallbackSize;
            starSize = FallbackStar;
            RectTransform bar = hud.m_baseHud != null ? hud.m_baseHud.transform as RectTransform : null;
            if (bar == null)
            {
                return;
            }

            RectTransform alerted = bar.Find("Alerted") as RectTransform;
            if (alerted != null)
            {
                // The larger side of the Alerted mark, scaled by its own scale and the bar's. For
                // example, 20 wide at a scale of 1.2 on a bar scaled 1 gives 24.
                float design = Mathf.Max(alerted.rect.width * Mathf.Abs(alerted.localScale.x), alerted.rect.height * Mathf.Abs(alerted.localScale.y)) * Mathf.Abs(bar.localScale.y);
                // Sizes outside 4 to 200 are taken as bad measurements, and the fallback is kept.
                if (design >= 4f && design <= 200f)
                {
                    gameSize = design;
                }
            }

            RectTransform twoStars = bar.Find("level_2") as RectTransform;
            if (twoStars != null)
            {
                // Inactive pictures are included, because the base bar's groups may be hidden. The
                // first with a height of 2 to 200 in the bar's space wins.
                foreach (Graphic picture in twoStars.GetComponentsInChildren<Graphic>(true))
                {
                    picture.rectTransform.GetWorldCorners(Corners);
                    float lowest = float.PositiveInfinity;
                    float highest = float.NegativeInfinity;
                    for (int corner = 0; corner < 4; corner++)
                    {
                        float y = bar.InverseTransformPoint(Corners[corner]).y;
                        lowest = Mathf.Min(lowest, y);
                        highest = Mathf.Max(highest, y);
                    }
                    float height = highest - lowest;
                    if (height < 2f || height > 200f)
                    {
                        continue;
                    }
                    starSize = height;
                    return;
                }
            }
        }

        /// <summary>Takes every icon off the screen.</summary>
        internal static void Hide()
        {
            // Each hide is guarded, so one broken holder does not leave the rest on screen.
            foreach (Holder holder in Pool)
            {
                try
                {
                    Show(holder, false);
                }
                catch (Exception)
                {
                }
            }
            foreach (BarIcons bar in Bars.Values)
            {
                try
                {
                    Show(bar, false);
                }
                catch (Exception)
                {
                }
            }
        }

        /// <summary>Hides every icon and forgets the shown targets and the creatures' kept states.</summary>
        internal static void Forget()
        {
            // Only hides: holders and bar icons are kept for reuse.
            Hide();
            TargetsShown.Clear();
            TameStates.Forget();
        }

        /// <summary>
        /// One head mark: Root is placed on the screen point, and First is offset within it.
        /// </summary>
        private sealed class Holder
        {
            internal GameObject Go;
            internal RectTransform Root;
            internal Image First;
            internal bool Shown;
        }

        /// <summary>
        /// The icons of one game bar: First holds the state icon, or the heart when there is no
        /// state icon, and Second holds the heart when both are shown.
        /// </summary>
        private sealed class BarIcons
        {
            internal GameObject Go;
            internal Image First;
            internal Image Second;
            // The pictures of the bar's one-star and two-star groups, fetched
            // the first time they are needed.
            internal Graphic[] OneStar;
            internal Graphic[] TwoStars;
            /// <summary>
            /// The frame stamp from the last time DrawTames drew on this bar.
            /// </summary>
            internal int Seen;
            /// <summary>
            /// Mirrors whether Go is active, so Show skips calls that change nothing.
            /// </summary>
            internal bool Shown;
        }
    }
}
