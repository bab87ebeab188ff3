/*
 * Looks up game methods and fields by reflection and keeps, for each SaddleFeature, a lost flag
 * and a patched flag. It also installs the prefixes and postfixes that run saddle-bag work inside
 * a guard, which switches off only the feature whose code threw. Resolve must run first: it fills
 * the lookups, marks features lost when a lookup fails, then patches the manual targets once. The
 * two attribute patches read the same lookups in Prepare and report through Patching.
 * SaddleParts.Follow recomputes the on-flags and runs the ticks each time it is called. Each patch
 * passes its arguments to a cached work delegate through static fields that are set before the
 * call and cleared after it.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace HouseTrained.Saddle {
    /// The game methods and fields a saddle bag needs, found when the game starts — every one
    /// optional. Missing fields turn bags off; missing methods withdraw only their patch.
    internal static class SaddleHooks {
        /// <summary>
        /// Only instance members, public or not, are searched, so a static game method with a
        /// matching name is never found by Find.
        /// </summary>
        private const BindingFlags Instance = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
        /// <summary>
        /// Has one slot per SaddleFeature value, indexed by the value's integer. The shown code
        /// only ever sets a slot to true, so a lost feature stays off until the game restarts.
        /// </summary>
        private static readonly bool[] lost = new bool[Enum.GetValues(typeof(SaddleFeature)).Length];
        /// <summary>
        /// Set only after a patch is installed. BagMaking and MapMarks have no patch here, so they
        /// are never Live and are tested with Is instead.
        /// </summary>
        private static readonly bool[] patched = new bool[Enum.GetValues(typeof(SaddleFeature)).Length];
        /// <summary>
        /// Created once by PatchSafety. Once it is non-null, later calls do not install the manual
        /// patches a second time.
        /// </summary>
        private static Harmony own;
        internal static AccessTools.FieldRef<Inventory, int> InventoryWidth;
        internal static AccessTools.FieldRef<Inventory, string> InventoryName;
        internal static AccessTools.FieldRef<Container, bool> ContainerInUse;
        internal static AccessTools.FieldRef<Container, uint> ContainerLastRevision;
        internal static MethodInfo ContainerLoad { get; private set; }
        internal static MethodInfo ContainerRequestOpen { get; private set; }
        internal static MethodInfo SadleInteract { get; private set; }
        internal static MethodInfo SadleRequestControl { get; private set; }
        internal static MethodInfo TameableDropSaddle { get; private set; }
        internal static MethodInfo DestroyZdo { get; private set; }
        internal static MethodInfo RpcDestroyZdo { get; private set; }
        internal static MethodInfo InventoryShow { get; private set; }
        internal static MethodInfo InventoryUpdateContainer { get; private set; }
        internal static MethodInfo NetUpdate { get; private set; }
        /// <summary>
        /// A direct delegate to Container.Load. It is null when the method is missing or the
        /// delegate can't be bound, and in that case Resolve turns BagReload off.
        /// </summary>
        internal static Func<Container, bool> LoadChest;
        internal static AccessTools.FieldRef<InventoryGui, Container> CurrentChest;
        internal static AccessTools.FieldRef<Minimap, UnityEngine.GameObject> PinNamePrefab;
        internal static AccessTools.FieldRef<ZDOMan, System.Collections.Generic.List<ZDO>[]> RecordsBySector;
        /// <summary>
        /// Returns true when the feature is lost, so callers test Is to skip work.
        /// </summary>
        internal static bool Is(SaddleFeature feature) { return lost[(int)feature]; }
        internal static bool Live(SaddleFeature feature) { return patched[(int)feature] && !lost[(int)feature]; }
        /// <summary>
        /// InventoryName is not part of this check; only these three fields decide whether bags can
        /// work.
        /// </summary>
        internal static bool HasBagFields { get { return InventoryWidth != null && ContainerInUse != null && ContainerLastRevision != null; } }
        /// <summary>
        /// The order of steps matters. Method lookups come first, then fields, then the delegate,
        /// then the losses that depend on those, and patching comes last so that Apply sees every
        /// lost flag. Each failed lookup adds one readable line to missingOptional.
        /// </summary>
        internal static void Resolve(List<string> missingOptional) {
            ContainerLoad = Find(typeof(Container), "Load", Type.EmptyTypes, typeof(bool), SaddleFeature.BagLoad, missingOptional);
            ContainerRequestOpen = Find(typeof(Container), "RPC_RequestOpen", new Type[] { typeof(long), typeof(long) }, typeof(void), SaddleFeature.BagOpenRequest, missingOptional);
            SadleInteract = Find(typeof(Sadle), "Interact", new Type[] { typeof(Humanoid), typeof(bool), typeof(bool) }, typeof(bool), SaddleFeature.SaddleRemoveAsk, missingOptional);
            SadleRequestControl = Find(typeof(Sadle), "RPC_RequestControl", new Type[] { typeof(long), typeof(long) }, typeof(void), SaddleFeature.RideRequest, missingOptional);
            TameableDropSaddle = Find(typeof(Tameable), "DropSaddle", new Type[] { typeof(Vector3) }, typeof(bool), SaddleFeature.SaddleRemove, missingOptional);
            DestroyZdo = Find(typeof(ZDOMan), "DestroyZDO", new Type[] { typeof(ZDO) }, typeof(void), SaddleFeature.BagDrop, missingOptional);
            RpcDestroyZdo = Find(typeof(ZDOMan), "RPC_DestroyZDO", new Type[] { typeof(long), typeof(ZPackage) }, typeof(void), SaddleFeature.BagWatch, missingOptional);
            InventoryShow = Find(typeof(InventoryGui), "Show", new Type[] { typeof(Container), typeof(int) }, typeof(void), SaddleFeature.BagInventoryKey, missingOptional);
            InventoryUpdateContainer = Find(typeof(InventoryGui), "UpdateContainer", new Type[] { typeof(Player) }, typeof(void), SaddleFeature.BagReload, missingOptional);
            NetUpdate = Find(typeof(ZNet), "Update", Type.EmptyTypes, typeof(void), SaddleFeature.WatchTick, missingOptional);
            InventoryWidth = Field<Inventory, int>("m_width");
            InventoryName = Field<Inventory, string>("m_name");
            ContainerInUse = Field<Container, bool>("m_inUse");
            ContainerLastRevision = Field<Container, uint>("m_lastRevision");
            CurrentChest = Field<InventoryGui, Container>("m_currentContainer");
            PinNamePrefab = Field<Minimap, UnityEngine.GameObject>("m_pinNamePrefab");
            RecordsBySector = Field<ZDOMan, System.Collections.Generic.List<ZDO>[]>("m_objectsBySector");
            // Binding can throw when the found method doesn't fit Func<Container, bool>; the error
            // is swallowed and the delegate stays null.
            try { LoadChest = ContainerLoad != null ? AccessTools.MethodDelegate<Func<Container, bool>>(ContainerLoad) : null; }
            catch (Exception) { LoadChest = null; }
            // The lost check prevents a second line when Find has already reported Container.Load
            // as missing and marked BagLoad lost.
            if (!HasBagFields && !lost[(int)SaddleFeature.BagLoad]) {
                lost[(int)SaddleFeature.BagLoad] = true;
                missingOptional.Add("Inventory.m_width, Container.m_inUse or Container.m_lastRevision (" + Consequence(SaddleFeature.BagLoad) + ")");
            }
            // BagReload is marked lost here even when UpdateContainer itself was found, so Apply
            // never installs its prefix.
            if (LoadChest == null || CurrentChest == null) {
                if (!lost[(int)SaddleFeature.BagReload]) {
                    lost[(int)SaddleFeature.BagReload] = true;
                    missingOptional.Add("Container.Load or InventoryGui.m_currentContainer (" + Consequence(SaddleFeature.BagReload) + ")");
                }
            }
            PatchSafety();
        }
        /// <summary>
        /// Runs once per session because the Harmony instance is the marker. The attribute-based
        /// patches are not applied here.
        /// </summary>
        private static void PatchSafety() {
            if (own != null) { return; }
            string author = typeof(SaddleHooks).Assembly.GetName().Name.ToLowerInvariant();
            own = new Harmony("obtetia." + author + ".saddlebags");
            // Priority 400 is Harmony's Normal and 800 is First. The three refusal prefixes run at
            // First so they decide before most other prefixes. WatchTick is installed as a
            // postfix, so it runs after ZNet.Update.
            Apply(SaddleFeature.BagLoad, ContainerLoad, typeof(BagLoadPatch), "Before", 400);
            Apply(SaddleFeature.BagOpenRequest, ContainerRequestOpen, typeof(BagOpenRequestPatch), "Before", 800);
            Apply(SaddleFeature.RideRequest, SadleRequestControl, typeof(RideRequestPatch), "Before", 800);
            Apply(SaddleFeature.SaddleRemove, TameableDropSaddle, typeof(SaddleRemovePatch), "Before", 800);
            Apply(SaddleFeature.BagDrop, DestroyZdo, typeof(BagDropPatch), "Before", 400);
            Apply(SaddleFeature.BagWatch, RpcDestroyZdo, typeof(BagWatchPatch), "Before", 400);
            Apply(SaddleFeature.BagReload, InventoryUpdateContainer, typeof(BagReloadPatch), "Before", 400);
            Apply(SaddleFeature.WatchTick, NetUpdate, typeof(WatchTickPatch), "After", 400, true);
        }
        /// <summary>
        /// Does nothing when the target was not found or the feature is already lost. For example,
        /// BagLoad lost through missing fields never gets its prefix. If installing throws, the
        /// feature is marked lost, this body is removed from the target where possible, and a
        /// warning is logged.
        /// </summary>
        private static void Apply(SaddleFeature feature, MethodBase original, Type patchClass, string method, int priority, bool after = false) {
            if (original == null || lost[(int)feature]) { return; }
            // The patch body is looked up by name on the patch class, as either "Before" or
            // "After".
            MethodInfo body = AccessTools.Method(patchClass, method);
            try {
                HarmonyMethod hook = new HarmonyMethod(body) { priority = priority };
                if (after) { own.Patch(original, postfix: hook); } else { own.Patch(original, prefix: hook); }
                patched[(int)feature] = true;
            } catch (Exception ex) {
                lost[(int)feature] = true;
                // This has its own try so that a failing Unpatch can't stop the warning from being
                // logged.
                try { own.Unpatch(original, body); } catch (Exception) { }
                Warn(feature, "another mod's patch on the same method may have failed first", ex);
            }
        }
        /// <summary>
        /// The parameter types and the return type must match exactly. For example, if
        /// Tameable.DropSaddle(Vector3) returned void instead of bool, the result would be null and
        /// SaddleRemove would be marked lost. An ambiguous match is treated the same as a missing
        /// method.
        /// </summary>
        private static MethodInfo Find(Type type, string name, Type[] parameters, Type returns, SaddleFeature feature, List<string> missing) {
            MethodInfo method = null;
            try { method = type.GetMethod(name, Instance, null, parameters, null); } catch (AmbiguousMatchException) { }
            if (method == null || method.ReturnType != returns) {
                lost[(int)feature] = true;
                missing.Add(type.Name + "." + name + " (" + Consequence(feature) + ")");
                return null;
            }
            return method;
        }
        /// <summary>
        /// Returns null unless the field exists with exactly the type TField. For example,
        /// m_lastRevision declared as int rather than uint gives null, which makes HasBagFields
        /// false.
        /// </summary>
        private static AccessTools.FieldRef<TObject, TField> Field<TObject, TField>(string name) {
            try {
                FieldInfo found = AccessTools.Field(typeof(TObject), name);
                return found != null && found.FieldType == typeof(TField)
                    ? AccessTools.FieldRefAccess<TObject, TField>(name) : null;
            } catch (Exception) { return null; }
        }
        /// <summary>Shared by the attribute patches' cleanup: on an error, take the
        /// patch back and keep its feature off.</summary>
        internal static Exception Patching(SaddleFeature feature, Type patchClass, MethodBase original, Exception error, Harmony harmony) {
            // Harmony calls Cleanup on success as well, with a null error, and that is where the
            // feature is marked patched. Returning null in both cases stops Harmony from
            // rethrowing.
            if (error == null) { patched[(int)feature] = true; return null; }
            lost[(int)feature] = true;
            Broken.TakeBack(patchClass, original, harmony);
            Warn(feature, "another mod's patch on the same method may have failed first", error);
            return null;
        }
        /// <summary>
        /// Only the first error for a feature is logged; later errors for a feature that is already
        /// lost are silent.
        /// </summary>
        internal static void Lose(SaddleFeature feature, string doing, Exception error) {
            if (lost[(int)feature]) { return; }
            lost[(int)feature] = true;
            Warn(feature, "an error while " + doing, error);
        }
        /// <summary>
        /// The try keeps a failure in logging from reaching the game method that is being patched.
        /// </summary>
        private static void Warn(SaddleFeature feature, string why, Exception error) {
            try {
                Module.Warn("House Trained couldn't change " + What(feature) + " (" + why
                    + "): " + Consequence(feature) + " until the game is started again. The rest of"
                    + " House Trained is not affected." + (error != null ? "\n" + error : string.Empty));
            } catch (Exception) { }
        }
        /// <summary>
        /// The default branch covers MapMarks and any value not listed above.
        /// </summary>
        internal static string What(SaddleFeature feature) {
            switch (feature) {
                case SaddleFeature.BagLoad: return "a chest's loading (Container.Load)";
                case SaddleFeature.BagOpenRequest: return "a chest's open request (Container.RPC_RequestOpen)";
                case SaddleFeature.SaddleRemoveAsk: return "E on a saddle (Sadle.Interact)";
                case SaddleFeature.SaddleRemove: return "a saddle taken off (Tameable.DropSaddle)";
                case SaddleFeature.BagDrop: return "records removed by this game (ZDOMan.DestroyZDO)";
                case SaddleFeature.BagWatch: return "records removed by other games (ZDOMan.RPC_DestroyZDO)";
                case SaddleFeature.BagInventoryKey: return "the inventory opening (InventoryGui.Show)";
                case SaddleFeature.RideRequest: return "a request to ride (Sadle.RPC_RequestControl)";
                case SaddleFeature.BagReload: return "the chest window (InventoryGui.UpdateContainer)";
                case SaddleFeature.BagMaking: return "the saddle bags of loaded tames";
                case SaddleFeature.WatchTick: return "the network's turn each frame (ZNet.Update)";
                default: return "the map (its saddle marks)";
            }
        }
        /// <summary>
        /// The same text appears both in the missingOptional lines and in runtime warnings.
        /// </summary>
        internal static string Consequence(SaddleFeature feature) {
            switch (feature) {
                case SaddleFeature.BagLoad: return "saddle bags can't be opened on this game (their items stay safe on their tames)";
                case SaddleFeature.BagOpenRequest: return "a saddle bag can't be opened on this game (its items stay safe on its tame)";
                case SaddleFeature.SaddleRemoveAsk: return "Left Shift + E on a saddle with a full bag does nothing and says nothing";
                case SaddleFeature.SaddleRemove: return "a saddle can be taken off with things in its bag (they stay safe on the tame and come back with a saddle)";
                case SaddleFeature.BagDrop: return "a tame that dies on this game doesn't drop its saddle bag's items, unless a friend's game on the pack nearby does";
                case SaddleFeature.BagWatch: return "a saddle bag's items aren't dropped for a tame that dies on a friend's game without the pack";
                case SaddleFeature.BagInventoryKey: return "the inventory key while riding doesn't open the saddle bag (E at the saddle still does)";
                case SaddleFeature.RideRequest: return "someone can get on a tame while its saddle bag is open (the bag's window then closes)";
                case SaddleFeature.BagReload: return "you don't open saddle bags on this game (their items stay safe on their tames)";
                case SaddleFeature.BagMaking: return "no new saddle bags are made on this game (their items stay safe on their tames)";
                case SaddleFeature.WatchTick: return "this game tells friends what it does with saddle bags only while House Trained runs, and drops a bag only once it has, or alone";
                default: return "saddled tames aren't marked on the map";
            }
        }
    }

    /// <summary>
    /// Skips the work once its feature is lost. The first exception marks the feature lost and is
    /// never rethrown, so patched game methods keep running and the work is not tried again.
    /// </summary>
    internal static class SaddleGuard {
        internal static void Run(SaddleFeature feature, string doing, Action work) {
            if (SaddleHooks.Is(feature)) { return; }
            try { work(); } catch (Exception ex) { SaddleHooks.Lose(feature, doing, ex); }
        }
    }

    /// <summary>
    /// The saddle as the map draws a mark: its own picture as a silhouette, or the
    /// game's round pin when that can't be made. Copies only — the item's own picture
    /// is never changed.
    /// </summary>
    internal static class SaddleIcon {
        /// <summary>
        /// Made silhouettes are cached by source sprite. The failed set keeps sprites that can't be
        /// converted from being retried on every call.
        /// </summary>
        private static readonly Dictionary<Sprite, Sprite> made = new Dictionary<Sprite, Sprite>();
        private static readonly HashSet<Sprite> failed = new HashSet<Sprite>();
        /// <summary>
        /// The failure is reported once for the whole session, not once per sprite.
        /// </summary>
        private static bool toldFailed;
        /// <summary>
        /// Falls back to the game's Icon3 pin when the look is not Saddle, when the tame has no
        /// saddle item or icon, or when the silhouette can't be made.
        /// </summary>
        internal static Sprite For(Tameable kind, MarkLook look, Minimap map) {
            if (look == MarkLook.Saddle) {
                Sprite saddle = SaddleOf(kind);
                Sprite flat = saddle != null ? White(saddle) : null;
                if (flat != null) { return flat; }
            }
            return GamePin(map, Minimap.PinType.Icon3);
        }

        /// <summary>
        /// Returns the first entry whose type matches. It returns null when map is null or no entry
        /// has that type.
        /// </summary>
        internal static Sprite GamePin(Minimap map, Minimap.PinType type) {
            if (map == null) { return null; }
            foreach (Minimap.SpriteData data in map.m_icons) {
                if (data.m_name == type) { return data.m_icon; }
            }
            return null;
        }

        /// <summary>
        /// A null tame, a missing item or any exception while reading the icon all give null.
        /// </summary>
        private static Sprite SaddleOf(Tameable kind) {
            try {
                ItemDrop saddle = kind != null ? kind.m_saddleItem : null;
                return saddle != null ? saddle.m_itemData.GetIcon() : null;
            } catch (Exception) { return null; }
        }

        private static Sprite White(Sprite icon) {
            Sprite copy;
            if (made.TryGetValue(icon, out copy)) { return copy; }
            if (failed.Contains(icon)) { return null; }
            try { copy = Make(icon); } catch (Exception ex) {
                copy = null;
                if (!toldFailed) {
                    toldFailed = true;
                    Module.Log?.LogInfo("House Trained: a saddle's picture couldn't be made for the map ("
                        + ex.Message + "); its mark is the game's round pin.");
                }
            }
            // A null result from Make, such as a null texture or a region over 512 pixels, is
            // remembered as failed in the same way as an exception.
            if (copy == null) { failed.Add(icon); return null; }
            made[icon] = copy;
            return copy;
        }

        /// <summary>
        /// Copies the sprite's region of a texture that may be an atlas into a temporary render
        /// texture on the GPU, then reads it back. Because of this, the source texture doesn't need
        /// to be readable on the CPU. Only the alpha channel is passed on to MapRules.Silhouette.
        /// </summary>
        private static Sprite Make(Sprite icon) {
            Texture2D source = icon.texture;
            Rect rect = icon.textureRect;
            // The size is rounded and kept at a minimum of 1, so a zero-sized rect still gives a
            // 1×1 texture.
            int width = Mathf.Max(1, Mathf.RoundToInt(rect.width));
            int height = Mathf.Max(1, Mathf.RoundToInt(rect.height));
            if (source == null || width > 512 || height > 512) { return null; }
            RenderTexture target = RenderTexture.GetTemporary(width, height, 0);
            // The previously active render texture is saved so the finally block can restore it
            // even if reading throws.
            RenderTexture previous = RenderTexture.active;
            try {
                // Scale and offset are fractions of the whole texture. For example, a 64×64 rect
                // at (128, 0) in a 512×256 atlas gives a scale of (0.125, 0.25) and an offset of
                // (0.25, 0).
                Graphics.Blit(source, target,
                    new Vector2(rect.width / source.width, rect.height / source.height),
                    new Vector2(rect.x / source.width, rect.y / source.height));
                RenderTexture.active = target;
                Texture2D mark = new Texture2D(width, height, TextureFormat.RGBA32, false);
                // ReadPixels reads from the active render texture, which is why target is made
                // active just before this line.
                mark.ReadPixels(new Rect(0, 0, width, height), 0, 0, false);
                Color32[] pixels = mark.GetPixels32();
                byte[] alpha = new byte[pixels.Length];
                for (int i = 0; i < pixels.Length; i++) { alpha[i] = pixels[i].a; }
                mark.SetPixels32(MapRules.Silhouette(alpha, width, height));
                // No mipmaps are built, and the CPU-side copy is dropped once the pixels are
                // uploaded.
                mark.Apply(false, true);
                mark.name = "HouseTrained_SaddleMark";
                // The pivot is centred and the pixels-per-unit value is the source's, so the mark
                // matches the item picture's scale.
                return Sprite.Create(mark, new Rect(0, 0, width, height), new Vector2(0.5f, 0.5f), icon.pixelsPerUnit, 0, SpriteMeshType.FullRect);
            } finally {
                RenderTexture.active = previous;
                RenderTexture.ReleaseTemporary(target);
            }
        }
    }

    internal static class SaddleParts {
        internal static bool BagsOn;
        internal static bool InventoryKeyOn;
        internal static bool GuardAskOn;
        internal static bool MapOn;
        private static bool madeSafe;
        private static float tickNow;
        /// <summary>
        /// Opening bags needs both the load prefix and the open-request prefix to be installed and
        /// not lost, as well as the three bag fields.
        /// </summary>
        internal static bool BagPatchesOn { get { return SaddleHooks.HasBagFields && SaddleHooks.Live(SaddleFeature.BagLoad) && SaddleHooks.Live(SaddleFeature.BagOpenRequest); } }
        internal static bool Opens { get { return BagPatchesOn && !SaddleHooks.Is(SaddleFeature.BagMaking) && Bags.MadeLately; } }
        internal static bool DropPatchOn { get { return SaddleHooks.Live(SaddleFeature.BagDrop); } }
        internal static bool Carries { get { return BagRules.Carries(DropPatchOn, BagWatch.SaidSo, BagWatch.Alone); } }
        /// <summary>
        /// Reads Settings.Enabled only when it exists, so a missing setting turns the guard off
        /// rather than throwing.
        /// </summary>
        internal static bool GuardOn { get { return Settings.Enabled != null && Settings.Enabled.Value && SaddleHooks.Live(SaddleFeature.SaddleRemove); } }
        internal static bool WatchOn { get { return Carries && SaddleHooks.Live(SaddleFeature.BagWatch); } }
        /// <summary>
        /// Rebuilds every on-flag from Module.IsOn, the settings and the hook state. The first time
        /// BagLoad is not Live, Bags.MakeSafe runs once. The time is stored before the ticks, which
        /// read it through their cached delegates. The watch tick runs here only when the
        /// ZNet.Update postfix is not Live, so it is driven from one place or the other, not both.
        /// </summary>
        internal static void Follow(float now) {
            bool switchOn = Module.IsOn;
            BagsOn = switchOn && BagPatchesOn && SaddleHooks.Live(SaddleFeature.BagReload) && Settings.Bags.Value;
            InventoryKeyOn = BagsOn && Settings.BagInventoryKey.Value && SaddleHooks.Live(SaddleFeature.BagInventoryKey);
            GuardAskOn = switchOn && SaddleHooks.Live(SaddleFeature.SaddleRemoveAsk);
            // MapMarks has no patch, so this uses Is rather than Live.
            MapOn = switchOn && Settings.Marks.Value && !SaddleHooks.Is(SaddleFeature.MapMarks);
            if (!SaddleHooks.Live(SaddleFeature.BagLoad) && !madeSafe) {
                madeSafe = true;
                Bags.MakeSafe();
            }
            tickNow = now;
            SaddleGuard.Run(SaddleFeature.BagMaking, "making saddle bags", bagsTick);
            if (!SaddleHooks.Live(SaddleFeature.WatchTick)) {
                SaddleGuard.Run(SaddleFeature.BagWatch, "saying what this game does with saddle bags", watchTick);
            }
            SaddleGuard.Run(SaddleFeature.MapMarks, "finding the saddled tames for the map", marksTick);
        }
        /// <summary>
        /// The finally block removes the map marks even if MakeSafe throws; that exception still
        /// propagates afterwards.
        /// </summary>
        internal static void AllOff() {
            MapOn = GuardAskOn = InventoryKeyOn = BagsOn = false;
            try { Bags.MakeSafe(); }
            finally { MapMarks.Remove(); }
        }
        /// <summary>
        /// The delegates are cached so that no closure is allocated on each call; they read tickNow
        /// instead of taking an argument.
        /// </summary>
        private static readonly Action bagsTick = delegate { Bags.Tick(tickNow); };
        private static readonly Action watchTick = delegate { BagWatch.Tick(tickNow); };
        private static readonly Action marksTick = delegate { MapMarks.Tick(tickNow); };
    }

    internal static class BagLoadPatch {
        private static Container bag;
        private static Tameable tame;
        private static bool skip;
        /// <summary>
        /// Only containers that Bags.Is recognises are handled. When BeforeLoad says to skip, the
        /// original Load is skipped and reports false. If the guarded work throws, skip stays false
        /// and the game's own load runs.
        /// </summary>
        internal static bool Before(Container __instance, ref bool __result) {
            Tameable found;
            if (!Bags.Is(__instance, out found)) { return true; }
            bag = __instance;
            tame = found;
            skip = false;
            SaddleGuard.Run(SaddleFeature.BagLoad, "loading a saddle bag", work);
            // Clearing the statics keeps no reference to the container or tame after the call.
            bag = null;
            tame = null;
            if (!skip) { return true; }
            __result = false;
            return false;
        }
        private static readonly Action work = delegate { skip = Bags.BeforeLoad(bag, tame); };
    }

    internal static class BagOpenRequestPatch {
        private static Container bag;
        private static Tameable tame;
        private static long asker;
        private static bool refused;
        /// <summary>
        /// The first long argument of the RPC is passed on as asker. If the work throws, refused
        /// stays false and the request goes ahead.
        /// </summary>
        internal static bool Before(Container __instance, long __0) {
            Tameable found;
            if (!Bags.Is(__instance, out found)) { return true; }
            bag = __instance;
            tame = found;
            asker = __0;
            refused = false;
            SaddleGuard.Run(SaddleFeature.BagOpenRequest, "answering a request to open a saddle bag", work);
            bag = null;
            tame = null;
            return !refused;
        }
        private static readonly Action work = delegate { refused = Bags.Refuses(bag, tame, asker); };
    }

    internal static class RideRequestPatch {
        private static Sadle saddle;
        private static long asker;
        private static bool refused;
        /// <summary>
        /// A refusal skips the game's RPC_RequestControl; an error in the work leaves the request
        /// to the game.
        /// </summary>
        internal static bool Before(Sadle __instance, long __0) {
            if (__instance == null) { return true; }
            saddle = __instance;
            asker = __0;
            refused = false;
            SaddleGuard.Run(SaddleFeature.RideRequest, "answering a request to ride a tame whose saddle bag is open", work);
            saddle = null;
            return !refused;
        }
        private static readonly Action work = delegate { refused = Bags.RefusesRide(saddle, asker); };
    }

    internal static class SaddleRemovePatch {
        private static Tameable tame;
        private static bool stays;
        /// <summary>
        /// Runs only while GuardOn holds. When the saddle must stay, DropSaddle is skipped and
        /// reports false.
        /// </summary>
        internal static bool Before(Tameable __instance, ref bool __result) {
            if (!SaddleParts.GuardOn || __instance == null) { return true; }
            tame = __instance;
            stays = false;
            SaddleGuard.Run(SaddleFeature.SaddleRemove, "keeping a saddle on while its bag holds anything", work);
            tame = null;
            if (!stays) { return true; }
            __result = false;
            return false;
        }
        /// <summary>
        /// Without a valid network view the method returns early with stays false, so the saddle
        /// comes off normally. The bag counts as in use if either the live container or the
        /// record's s_inUse value of 1 says so.
        /// </summary>
        private static void Work() {
            ZNetView hive = tame.GetComponent<ZNetView>();
            if (hive == null || !hive.IsValid()) { return; }
            Container bag = tame.m_saddle != null ? Bags.At(tame.m_saddle) : null;
            bool inUse = (bag != null && bag.IsInUse()) || hive.GetZDO().GetInt(ZDOVars.s_inUse, 0) == 1;
            int items = BagRecord.Read(hive.GetZDO()).Items;
            stays = !BagRules.SaddleMayComeOff(true, items, inUse);
        }
        private static readonly Action work = Work;
    }

    internal static class BagDropPatch {
        private static ZDO removing;
        /// <summary>
        /// Runs before DestroyZDO, while the record being removed still exists, and only when
        /// Carries allows it.
        /// </summary>
        internal static void Before(ZDO __0) {
            if (__0 == null || !SaddleParts.Carries) { return; }
            removing = __0;
            SaddleGuard.Run(SaddleFeature.BagDrop, "dropping a saddle bag's items", work);
            removing = null;
        }
        private static readonly Action work = delegate { BagWatch.Removing(removing); };
    }

    internal static class BagWatchPatch {
        private static long from;
        private static ZPackage removed;
        /// <summary>
        /// The removal package is cleared after the work, but the sender id is left in place.
        /// </summary>
        internal static void Before(long __0, ZPackage __1) {
            if (!SaddleParts.WatchOn || __1 == null) { return; }
            from = __0;
            removed = __1;
            SaddleGuard.Run(SaddleFeature.BagWatch, "watching other games' removals for saddle bags", work);
            removed = null;
        }
        private static readonly Action work = delegate { BagWatch.Removed(from, removed); };
    }

    internal static class WatchTickPatch {
        /// <summary>
        /// Runs in the BagWatch guard, not WatchTick, so an error here turns off the watch itself.
        /// It uses Unity's own frame time.
        /// </summary>
        internal static void After() {
            SaddleGuard.Run(SaddleFeature.BagWatch, "saying what this game does with saddle bags", work);
        }
        private static readonly Action work = delegate { BagWatch.Tick(UnityEngine.Time.time); };
    }

    internal static class BagReloadPatch {
        private static InventoryGui gui;
        /// <summary>
        /// Runs before the chest window updates, so Bags.BeforeShown sees the window's state for
        /// this player.
        /// </summary>
        internal static void Before(InventoryGui __instance) {
            if (__instance == null) { return; }
            gui = __instance;
            SaddleGuard.Run(SaddleFeature.BagReload, "reading a saddle bag again as it's shown", work);
            gui = null;
        }
        private static readonly Action work = delegate { Bags.BeforeShown(gui); };
    }

    [HarmonyPatch]
    internal static class SaddleRemoveAskPatch {
        private static Sadle saddle;
        private static bool stays;
        /// <summary>
        /// Returning false skips patching when Sadle.Interact wasn't found or this feature is
        /// already lost.
        /// </summary>
        private static bool Prepare() { return SaddleHooks.SadleInteract != null && !SaddleHooks.Is(SaddleFeature.SaddleRemoveAsk); }
        private static MethodBase TargetMethod() { return SaddleHooks.SadleInteract; }
        private static Exception Cleanup(MethodBase original, Exception ex, Harmony harmony) {
            return SaddleHooks.Patching(SaddleFeature.SaddleRemoveAsk, typeof(SaddleRemoveAskPatch), original, ex, harmony);
        }
        [HarmonyPriority(Priority.First)]
        private static bool Prefix(Sadle __instance, Humanoid __0, bool __1, bool __2, ref bool __result) {
            // Acts only when the third bool is true and the second is false, and only for the
            // local player; the guard text names this as Left Shift + E. The player check compares
            // references.
            if (!__2 || __1 || !SaddleParts.GuardAskOn || __instance == null || (object)__0 != Player.m_localPlayer) { return true; }
            saddle = __instance;
            stays = false;
            SaddleGuard.Run(SaddleFeature.SaddleRemoveAsk, "Left Shift + E at a saddle", work);
            saddle = null;
            if (!stays) { return true; }
            // The original Interact is skipped but reported as handled.
            __result = true;
            return false;
        }
        /// <summary>
        /// If the saddle may not come off, stays is set and a centred message from
        /// BagRules.StaysOnWords is shown. Otherwise nothing happens and Interact runs.
        /// </summary>
        private static void Work() {
            Tameable tamed = saddle.GetTameable();
            ZNetView hive = tamed != null ? tamed.GetComponent<ZNetView>() : null;
            if (hive == null || !hive.IsValid()) { return; }
            Container bag = Bags.At(saddle);
            bool inUse = (bag != null && bag.IsInUse()) || hive.GetZDO().GetInt(ZDOVars.s_inUse, 0) == 1;
            int items = BagRecord.Read(hive.GetZDO()).Items;
            if (BagRules.SaddleMayComeOff(true, items, inUse)) { return; }
            stays = true;
            DrareVex.Kit.Say.Center(BagRules.StaysOnWords(SaddleParts.BagsOn, inUse));
        }
        private static readonly Action work = Work;
    }

    [HarmonyPatch]
    internal static class BagInventoryKeyPatch {
        private static bool opened;
        private static bool inside;
        private static int group;
        /// <summary>
        /// Like the other attribute patch, this skips patching when InventoryGui.Show is missing or
        /// the feature is lost.
        /// </summary>
        private static bool Prepare() { return SaddleHooks.InventoryShow != null && !SaddleHooks.Is(SaddleFeature.BagInventoryKey); }
        private static MethodBase TargetMethod() { return SaddleHooks.InventoryShow; }
        private static Exception Cleanup(MethodBase original, Exception ex, Harmony harmony) {
            return SaddleHooks.Patching(SaddleFeature.BagInventoryKey, typeof(BagInventoryKeyPatch), original, ex, harmony);
        }
        private static bool Prefix(Container __0, int __1) {
            // Acts only for a Show call without a container. The inside flag lets a nested Show
            // during the work run the original unchanged. If the bag was opened, the original Show
            // is skipped.
            if (__0 != null || inside || !SaddleParts.InventoryKeyOn || Player.m_localPlayer == null) { return true; }
            inside = true;
            opened = false;
            group = __1;
            try { SaddleGuard.Run(SaddleFeature.BagInventoryKey, "opening the saddle bag with the inventory", work); }
            finally { inside = false; }
            return !opened;
        }
        private static readonly Action work = delegate { opened = Bags.OpenWhileRiding(group); };
    }
}

namespace HouseTrained.Ride {
    /// <summary>Whether a tame is underneath its rider.</summary>
    internal static class Mounts {
        /// <summary>
        /// A rider must be present first. own means the local player's saddle is this tame's
        /// saddle, compared by reference. local means this game owns the tame's network object.
        /// RideRules.TrulyRidden combines the two.
        /// </summary>
        internal static bool Ridden(Character tame) {
            if (tame == null || !tame.HaveRider()) { return false; }
            Tameable state = tame.GetComponent<Tameable>();
            Sadle seat = state != null ? state.m_saddle : null;
            ZNetView hive = tame.GetComponent<ZNetView>();
            bool own = seat != null && (object)Riding.SaddleOf(Player.m_localPlayer) == (object)seat;
            bool local = hive != null && hive.IsValid() && hive.IsOwner();
            return RideRules.TrulyRidden(true, own, local);
        }
        /// <summary>
        /// A null AI, or one without a Character component, counts as not ridden.
        /// </summary>
        internal static bool Ridden(BaseAI ai) {
            return ai != null && Ridden(ai.GetComponent<Character>());
        }
    }
}
