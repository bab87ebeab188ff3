/*
 * Lets the local player ride a tamed creature with their own keys to get on, get off and use the
 * power. The mouse buttons and jump drive the mount's own attacks and hops. BeforePlayerUpdate
 * runs each frame before the player's update. It goes on hiding a key that already did an action,
 * retries a power on foot, and stamps a claims array shared through the AppDomain. It then lets
 * RideRules pick at most one action. Controls runs on the mounted input, hands buttons to the
 * mount and stores a turn rate that TurnView applies on the next BeforePlayerUpdate. State is kept
 * in static fields across frames, and Forget resets it.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using static DrareVex.Kit.Say;

namespace HouseTrained {
    // Separate keys to get on, get off and use the power while riding, and the
    // mount's own attacks and hops on the mouse buttons and jump.
    internal static class Riding {
        /// <summary>
        /// Read fresh on every access, so a changed get-off key setting takes effect at once; the
        /// get-on property below works the same way.
        /// </summary>
        internal static bool OffUsable { get { return Keys.Usable(Settings.RideOffKey.Value); } }
        internal static bool OnUsable { get { return Keys.Usable(Settings.RideOnKey.Value); } }

        // The key a can't-be-used warning was last given for, so it is given once
        private static KeyboardShortcut? saidOff, saidOn;

        // Which riding keys are claimed this frame, shared through the AppDomain with other assemblies
        private static readonly RaycastHit[] Hits = new RaycastHit[64];
        /// <summary>
        /// RaycastNonAlloc gives hits in no set order, so Find sorts the filled part of Hits
        /// nearest first with this comparer.
        /// </summary>
        private static readonly IComparer<RaycastHit> ByDistance
            = Comparer<RaycastHit>.Create((a, b) => a.distance.CompareTo(b.distance));
        /// <summary>
        /// AppDomain key of the four-int claims array: slot 0 gets the frame number it was last
        /// written in, and slots 1 to 3 are filled by RideRules.Claims or zeroed here.
        /// </summary>
        internal const string ClaimsSlot = "modprojects.housetrained.ridingkeys";
        /// <summary>
        /// Built on first need when GameHooks gives no interact mask; zero means it has not been
        /// built yet.
        /// </summary>
        private static int fallbackMask;
        /// <summary>
        /// Local reference to the shared array, set by Claimed on first use so later frames skip
        /// the AppDomain lookup.
        /// </summary>
        static int[] claims;

        // A key that did a riding action, kept from the game while it is held
        private static KeyCode swallowing = KeyCode.None;
        /// <summary>
        /// Frames left to hide the key, set to 2 by Swallow and updated by RideRules.Swallow each
        /// frame.
        /// </summary>
        private static int swallowFrames;
        /// <summary>
        /// Set when the game's Use button was down, or bound to the same key, at the moment of
        /// swallowing, so Use is cleared along with GP.
        /// </summary>
        private static bool swallowingUse;
        /// <summary>
        /// Resets all per-ride state. Only claim slots 1 to 3 are zeroed; the array and its frame
        /// stamp in slot 0 stay, so other readers keep the same shared array.
        /// </summary>
        internal static void Forget() {
            swallowing = KeyCode.None; swallowFrames = 0; swallowingUse = false;
            GettingOnByKey = false; TurnsNow = false; turnRate = 0f; turnRateAt = -1f;
            powerUntil = 0f; keptSlot = -1; keptOn = null; triedSlot = -1;
            if (claims != null) { claims[1] = claims[2] = claims[3] = 0; }
        }

        // The saddle this player is riding, if any
        internal static Sadle SaddleOf(Player player) {
            if (player == null) { return null; }
            var saddle = player.GetDoodadController() as Sadle;
            return saddle != null && saddle.IsValid() ? saddle : null;
        }

        // The saddle of a tamed creature being pointed at, if it can be got onto from here
        internal static Sadle GetOnAt(Player player) {
            if (player == null) { return null; }
            var hovering = player.GetHoverObject();
            RideAim pointingAt = RideAim.Nothing;
            Tameable creature = null;
            // If an object is hovered, the saddle is found through it, or failing that the tamed
            // creature. Otherwise it falls back to the hovered creature, which RideRules treats as
            // a tame farther off.
            if (hovering != null) {
                var saddle = hovering.GetComponentInParent<Sadle>();
                creature = saddle != null ? saddle.GetTameable() : hovering.GetComponentInParent<Tameable>();
                pointingAt = saddle != null ? RideAim.Saddle : creature != null ? RideAim.Tame
                    : RideAim.Nothing;
            } else {
                var aimed = player.GetHoverCreature();
                creature = aimed != null ? aimed.GetComponent<Tameable>() : null;
                pointingAt = creature != null ? RideAim.TameFar : RideAim.Nothing;
            }
            // Both branches end at the creature's own m_saddle rather than the hovered piece, so a
            // hovered Sadle whose GetTameable is null yields no saddle at all.
            Sadle creatureSaddle = creature != null ? creature.m_saddle : null;
            if (creatureSaddle == null) { return null; }
            // Without an attach point the distance is infinity rather than zero, so a missing
            // point never reads as standing right beside the saddle.
            float away = creatureSaddle.m_attachPoint != null
                ? Vector3.Distance(player.transform.position, creatureSaddle.m_attachPoint.position)
                : float.PositiveInfinity;
            // RideRules weighs what is pointed at, the RideAnywhere setting, tamed state, a worn
            // saddle, the distance and the saddle's use range; a false answer returns null.
            if (!(RideRules.GetsOnAt(pointingAt, Settings.RideAnywhere.Value, creature.IsTamed(),
                WearsSaddle(creatureSaddle), away, creatureSaddle.m_maxUseRange))) { return null; }
            return creatureSaddle;
        }

        /// <summary>
        /// A saddle counts as worn only while its component is active and enabled, not merely
        /// present on the creature.
        /// </summary>
        internal static bool WearsSaddle(Sadle saddle) {
            return saddle != null && saddle.isActiveAndEnabled;
        }

        // Whether the press just read is taken to get on a saddle
        internal static bool TakesGetOnPress(Player player) {
            // The && chain stops at the first false, so GetOnAt, which reads the hover and
            // searches components, runs only after every cheaper check has passed.
            return Parts.RideKeysOn && player != null && SaddleOf(player) == null && OnUsable
                && Keys.Pressed(Settings.RideOnKey.Value) && Keys.TakesKeys()
                && !Hud.IsPieceSelectionVisible() && GetOnAt(player) != null;
        }

        // Whether what is pointed at would take the use press
        private static bool PointedTakesPress(Player player) {
            var pointed = player == null ? null : player.GetHoverObject();
            // Tells RideRules whether anything is hovered and whether it sits under a Character; a
            // null player counts as pointing at nothing.
            return RideRules.TakesThePress(pointed != null,
                pointed != null && pointed.GetComponentInParent<Character>() != null);
        }

        // The get-off line added under the hover text
        internal static string OffLine(Player player, string text) {
            if (player == null) { return text; }
            // The decision rests on the hint setting, whether riding keys are on and the get-off
            // key usable, gamepad use, being mounted, and whether the hovered thing would take the
            // press.
            bool different = RideRules.ShowsOffLine(Settings.RideOffHint.Value,
                Parts.RideKeysOn, OffUsable, ZInput.IsGamepadActive(),
                SaddleOf(player) != null, PointedTakesPress(player));
            if (!different)
                return text;
            // An empty line means the key has no text, and the hover text is then returned
            // unchanged.
            string line = LineFor(Settings.RideOffKey.Value, "Get off", ref offLineKey, ref offLine);
            if (line.Length == 0)
                return text;
            return string.IsNullOrEmpty(text) ? line : text + "\n" + line;
        }

        // The key each hint line was last written for
        private static KeyboardShortcut? rideLineKey, offLineKey;
        private static string rideLine = string.Empty, offLine = string.Empty;

        /// <summary>
        /// Rebuilds the hint only when the key differs from the one it was last built for, and
        /// otherwise reuses the string held through the ref. For example, Keys.Text giving "R" with
        /// "Ride" produces the key in yellow bold brackets followed by " Ride". Empty key text
        /// gives an empty line.
        /// </summary>
        private static string LineFor(KeyboardShortcut key, string what,
            ref KeyboardShortcut? madeFor, ref string line) {
            if (!(madeFor.HasValue && madeFor.Value.Equals(key))) {
                madeFor = key;
                string text = Keys.Text(key);
                line = text.Length == 0 ? string.Empty
                    : "[<color=yellow><b>" + text + "</b></color>] " + what;
            }
            return line;
        }
        /// <summary>
        /// Adds the Ride line under a tame's hover text for the local player. It returns the hover
        /// unchanged when riding keys are off, there is no tame, hover or local player, or the tame
        /// has no saddle.
        /// </summary>
        internal static string TameHover(Tameable tameable, string hover) {
            var player = Player.m_localPlayer;
            if (!Parts.RideKeysOn || tameable == null || string.IsNullOrEmpty(hover) || player == null) {
                return hover;
            }
            Sadle saddle = tameable.m_saddle;
            if (saddle == null) {
                return hover;
            }
            float away = saddle.m_attachPoint != null
                ? Vector3.Distance(player.transform.position, saddle.m_attachPoint.position)
                : float.PositiveInfinity;
            // Besides what GetOnAt weighs, this also passes gamepad use, whether the player
            // already rides, and whether the tame already has a rider.
            bool offered = RideRules.ShowsRideLine(true, Settings.RideAnywhere.Value,
                OnUsable, ZInput.IsGamepadActive(), SaddleOf(player) != null, tameable.IsTamed(),
                WearsSaddle(saddle), tameable.HaveRider(), away, saddle.m_maxUseRange);
            if (!offered) {
                return hover;
            }
            string line = LineFor(Settings.RideOnKey.Value, "Ride", ref rideLineKey, ref rideLine);
            return line.Length == 0 ? hover : hover + "\n" + line;
        }

        // Warns once per key that a riding key can't be used
        private static void SayOnce(bool usable, KeyboardShortcut key, ref KeyboardShortcut? said,
            string what, string instead) {
            // A usable key clears the record, so the same key warns again if it later becomes
            // unusable.
            if (usable) {
                said = null;
            } else if (!(said.HasValue && said.Value.Equals(key))) {
                said = key;
                // MainKey None reads as the key being unset; any other key is named by its quoted
                // text.
                string because = key.MainKey == KeyCode.None
                    ? "is set to none" : "\"" + Keys.Text(key) + "\" can't be read by the game";
                // Goes to the module's log as well as the short top-left message below.
                Module.Warn(what + ": it " + because + ", so " + instead
                    + ", as in the game, until another key is set.");
                TopLeft(what + ": " + instead, false);
            }
        }
        // Reads the riding keys before the player's own update
        internal static void BeforePlayerUpdate(Player player) {
            // Runs first, so a key still held after a riding action stays hidden from the game in
            // this frame too.
            KeepSwallowing();
            TryPowerOnFoot(player); // ahead of the mount check
            // Slot 0 gets the current frame on every call, even on the paths below that claim
            // nothing.
            int[] taken = Claimed(); taken[0] = Time.frameCount;
            Sadle sadle = SaddleOf(player);
            // Uses the rate stored by the last Controls call, and runs before any early return so
            // turning continues even when riding keys are off.
            TurnView(player, sadle);
            // With riding keys off, all three claims are cleared and no key is read.
            if (!Parts.RideKeysOn) { taken[1] = taken[2] = taken[3] = 0; return; }
            KeyboardShortcut onKey = Settings.RideOnKey.Value, offKey = Settings.RideOffKey.Value,
                powerKey = Settings.RidePowerKey.Value;
            // A saddle to get on is looked for only on foot. Neither riding nor pointing at one
            // clears the claims and ends here.
            Sadle pointed = sadle == null ? GetOnAt(player) : null;
            if (sadle == null && pointed == null) { taken[1] = taken[2] = taken[3] = 0; return; }
            var inGame = Keys.TakesKeys() && !Hud.IsPieceSelectionVisible();
            // The power key counts only while mounted, when the key is usable, and when the power
            // wheel's shared watch list does not hold its main key for this frame.
            bool powerUsable = sadle != null && Keys.Usable(powerKey)
                && !RideRules.Watched(Watches(), Time.frameCount, (int)powerKey.MainKey);

            // Claims are written before the in-game check below, so they hold even while a menu or
            // piece selection takes the keys.
            RideRules.Claims(true, sadle != null, pointed != null, (int)onKey.MainKey,
                sadle == null && Keys.Usable(onKey), (int)offKey.MainKey,
                sadle != null && Keys.Usable(offKey), (int)powerKey.MainKey,
                powerUsable, taken);
            // Mounted, only the get-off key is warned about; on foot, only the get-on key.
            if (sadle != null) {
                SayOnce(Keys.Usable(offKey), offKey, ref saidOff,
                    "The get-off key can't be used", "E gets you off");
                // Without the world-pointing part, the game's Use is cleared whenever RideRules
                // asks for it.
                if (!Parts.RideWorldOn && RideRules.KeepsEFromGame(true, Keys.Usable(offKey), inGame)) {
                    KeepFromGame("Use");
                }
            } else {
                SayOnce(Keys.Usable(onKey), onKey, ref saidOn,
                    "The get-on key can't be used", "E at a saddle gets you on");
            }
            // No key acts while the keys go elsewhere or piece selection is open; the claims above
            // still stand.
            if (!inGame) { return; }
            bool off = RideRules.GetOffCounts(
                sadle != null && Keys.Usable(offKey) && Keys.Pressed(offKey),
                sadle != null && PointedTakesPress(player));
            // Pick returns one action or none. It also gets the modifier counts of the off and
            // power keys, and every case below swallows its key so the game does not act on it
            // too.
            RideKey pressed = RideRules.Pick(true, sadle != null, pointed != null,
                sadle == null && Keys.Usable(onKey) && Keys.Pressed(onKey), off,
                Mods(offKey), powerUsable && Keys.Pressed(powerKey), Mods(powerKey));
            switch (pressed) {
                case RideKey.GetOff:
                    player.StopDoodadControl();
                    Swallow(offKey);
                    break;
                case RideKey.GetOn:
                    // The flag is up only for the length of Interact, so ESaddle can tell a key
                    // press from the game's own Use. The finally clears it even if Interact
                    // throws.
                    GettingOnByKey = true;
                    try { pointed.Interact(player, false, false); }
                    finally { GettingOnByKey = false; }
                    Swallow(onKey);
                    break;
                case RideKey.Power:
                    UsePower(player);
                    Swallow(powerKey);
                    break;
                default: return;
            }
        }

        /// <summary>
        /// Counts the shortcut's modifier keys; a plain key gives zero.
        /// </summary>
        private static int Mods(KeyboardShortcut key) {
            int count = 0;
            foreach (KeyCode ignored in key.Modifiers) { count++; }
            return count;
        }

        // Set while a get-on key press interacts with the saddle
        internal static bool GettingOnByKey;

        /// <summary>
        /// Hides the key for two frames and always clears GP. Use is cleared too when it is down
        /// now or shares the key, since the same press would otherwise reach the game as a Use.
        /// </summary>
        private static void Swallow(KeyboardShortcut key) {
            swallowing = key.MainKey;
            swallowFrames = 2;
            swallowingUse = ZInput.instance != null
                && (ZInput.GetButton("Use") || ZInput.GetButtonDown("Use")
                    || GameButtons.Shares(key.MainKey, "Use"));
            KeepFromGame("GP");
            if (swallowingUse) { KeepFromGame("Use"); }
        }
        private static void KeepSwallowing() {
            if (swallowing == KeyCode.None) { return; }
            // Still counts while GP is down, or while Use is down if Use was swallowed too.
            bool still = ZInput.instance != null
                && (ZInput.GetButton("GP") || ZInput.GetButtonDown("GP")
                    || (swallowingUse && (ZInput.GetButton("Use") || ZInput.GetButtonDown("Use"))));
            bool goOn;
            // RideRules.Swallow takes the frames left, whether the key is still held and whether
            // the buttons are still down. It returns the new count and, through goOn, whether to
            // carry on.
            swallowFrames = RideRules.Swallow(swallowFrames, KeyHeld(swallowing), still, out goOn);
            if (!goOn) { swallowing = KeyCode.None; swallowingUse = false; return; }
            KeepFromGame("GP");
            if (swallowingUse) { KeepFromGame("Use"); }
        }

        // Clears a game button that is down this frame
        private static void KeepFromGame(string button) {
            // Before ZInput exists there is nothing to clear.
            if (ZInput.instance == null) { return; }
            if (ZInput.GetButton(button) || ZInput.GetButtonDown(button)) { ZInput.ResetButtonStatus(button); }
        }

        private static bool KeyHeld(KeyCode key) {
            // Any exception while reading the key counts as not held, which lets the swallow end.
            try { return ZInput.GetKey(key, false); } catch (Exception) { return false; }
        }

        // The shared claims array, created in the AppDomain if no one has yet
        private static int[] Claimed() {
            // An array stored earlier under the slot is reused, so this and any other assembly
            // share one instance. A missing or shorter-than-four array is replaced by a new
            // four-slot array, which is then stored.
            if (claims == null) {
                claims = AppDomain.CurrentDomain.GetData(ClaimsSlot) as int[];
                if (claims == null || claims.Length < 4) { claims = new int[4]; AppDomain.CurrentDomain.SetData(ClaimsSlot, claims); }
            }
            return claims;
        }

        /// <summary>
        /// The mounted power key starts the power the same way the game does; a refusal comes back
        /// through PowerRefused.
        /// </summary>
        private static void UsePower(Player player) {
            player.StartGuardianPower();
        }

        // Until when the power is tried again on foot after getting off for it
        private static float powerUntil;
        /// <summary>
        /// Acts only while mounted and with a power set. Not ready shows the localized message, or
        /// "Not ready" without localization. GetOffAndUse dismounts and opens a 1.5 s window in
        /// which TryPowerOnFoot retries.
        /// </summary>
        internal static void PowerRefused(Player player, bool ranGame) {
            player.GetGuardianPowerHUD(out StatusEffect power, out float cooled);
            bool mount = SaddleOf(player) != null;
            if (!mount || power == null) return;
            switch (RideRules.AfterRefusal(mount, true, cooled, RideRules.WhyRefused(ranGame,
                player.CanMove(), Seated(player), OtherReason(player)))) {
                case RideRules.PowerRefusal.SayNotReady:
                    Center(Localization.instance != null
                        ? Localization.instance.Localize("$hud_powernotready") : "Not ready");
                    break;
                case RideRules.PowerRefusal.GetOffAndUse:
                    player.StopDoodadControl();
                    // For example, a refusal at Time.time 100 lets TryPowerOnFoot retry until
                    // 101.5.
                    powerUntil = Time.time + 1.5f;
                    break;
            }
        }
        // Looked up once by name, since not every game version has them
        private static MethodInfo queuedChain;
        private static MethodInfo animTag;
        private static bool looked;
        private static int sittingTag;
        /// <summary>
        /// The flag is set before the lookups, so they run at most once. animTag is kept only for a
        /// no-parameter method returning int, which lets the Invoke result be read as an int.
        /// </summary>
        private static void LookUpChecks() {
            if (looked) { return; }
            looked = true;
            queuedChain = AccessTools.Method(typeof(Player), "HaveQueuedChain");
            sittingTag = ZSyncAnimation.GetHash("sitting");
            var probe = AccessTools.Method(typeof(Character), "GetNextOrCurrentAnimHash");
            animTag = probe != null && probe.ReturnType == typeof(int)
                && probe.GetParameters().Length == 0 ? probe : null;
        }
        private static bool OtherReason(Player player) {
            LookUpChecks();
            // An attack counts as a reason unless HaveQueuedChain exists and returns true. Without
            // that method, any attack counts.
            bool attacking = player.InAttack() &&
                (queuedChain == null || !(queuedChain.Invoke(player, null) is bool queued) || !queued);
            // Dodging, knockback, stagger, a minor action, teleporting, a cutscene, or being
            // encumbered without stamina also count.
            return attacking || player.InDodge() || player.IsKnockedBack() || player.IsStaggering()
                || player.InMinorAction() || player.IsTeleporting() || player.InCutscene()
                || (player.IsEncumbered() && !player.HaveStamina());
        }
        private static bool Seated(Player player) {
            LookUpChecks();
            // Without the anim-hash method the player is always taken as seated; otherwise only
            // when the current or next hash equals the sitting hash.
            return animTag == null || animTag.Invoke(player, null) is int anim && anim == sittingTag;
        }
        // The power wheel's watched keys, if it shares them
        internal const string WatchesSlot = "modprojects.powerwheel.watches";
        private static int[] watches;
        /// <summary>
        /// Caches only a non-null result, so while the slot is empty the AppDomain is read again on
        /// each call.
        /// </summary>
        private static int[] Watches() {
            return watches == null ? watches = AppDomain.CurrentDomain.GetData(WatchesSlot) as int[] : watches;
        }

        // Uses the power once off the mount, while the retry lasts
        private static void TryPowerOnFoot(Player player) {
            // Zero means no retry is pending.
            if (powerUntil <= 0) { return; }
            // Ends the window when time runs out or the player is back on a saddle.
            if (Time.time > powerUntil || SaddleOf(player) != null) { powerUntil = 0; return; }
            if (player.IsAttached()) { return; }   // still attached: tried again next frame
            player.GetGuardianPowerHUD(out StatusEffect power, out float cooled);
            // Stops retrying when there is no power, it is cooling down, or it starts; a refused
            // start inside the window tries again next frame.
            if (power == null || cooled > 0 || player.StartGuardianPower()) { powerUntil = 0; }
        }

        // The mounted player's buttons, handed to the mount, and the turn on the spot
        internal static void Controls(Player player, Sadle saddle, ref Vector3 move,
            ref bool attack, ref bool attackHold, ref bool secondary, ref bool secondaryHold,
            ref bool block, ref bool blockHold, ref bool jump, bool run,
            ref bool dodge) {
            bool mouseIsMounts = Parts.RideAttacksOn;
            bool inPlaceMode = player.InPlaceMode();
            // Reset each call so TryKept can tell which slot Attack already tried in this frame.
            triedSlot = -1;
            // Each mouse button is mapped through ButtonUse from its setting; only the jump below
            // passes false as the last argument.
            Button(saddle, RideRules.ButtonUse(Settings.RideLeft.Value, mouseIsMounts, inPlaceMode, true), ref attack, ref attackHold);
            Button(saddle, RideRules.ButtonUse(Settings.RideMiddle.Value, mouseIsMounts, inPlaceMode, true), ref secondary, ref secondaryHold);
            Button(saddle, RideRules.ButtonUse(Settings.RideRight.Value, mouseIsMounts, inPlaceMode, true), ref block, ref blockHold);
            bool spaceHeldAgain = false;
            // The game's jump has no hold flag, so Button writes the hold into this local, which
            // is discarded.
            Button(saddle, RideRules.ButtonUse(Settings.RideSpace.Value, mouseIsMounts, inPlaceMode, false), ref jump, ref spaceHeldAgain);
            // A kept press is retried only while the mouse belongs to the mount and place mode is
            // off.
            TryKept(saddle, mouseIsMounts && !inPlaceMode);

            // The dodge is dropped while riding keys are on, when RideRules says so from the
            // get-off key's usability.
            if (Parts.RideKeysOn && RideRules.ClearsDodge(true, OffUsable)) { dodge = false; }

            // The turn state is cleared on every call, so a rate from an earlier frame never
            // outlives turning being off or the stick being released.
            TurnsNow = false;
            turnRate = 0f;
            if (!Parts.RideTurnOn){ return;}
                Character mount = saddle.GetCharacter();
                float speed = RideRules.TurnSpeed(Settings.RideTurnSpeed.Value,
                    mount != null ? mount.m_turnSpeed : 0f);
                // TurnStep gets the stick's x and z, running, the steer setting and the speed
                // derived from the mount's own m_turnSpeed.
                turnRate = RideRules.TurnStep(move.x, move.z, run, Settings.RideSteer.Value, speed, 1f);
                // The timestamp lets FrameTurn age the rate by the time since this call.
                turnRateAt = Time.time;
                TurnsNow = RideRules.TurnsOnSpot(move.x, move.z, run);
        }

        // Turns the view by the mount's turn rate
        private static float turnRateAt = -1f;
        private static void TurnView(Player player, Sadle riding) {
            // No turn while not riding, with the part off, at a zero rate, or with a radial menu
            // open.
            if (riding == null || !Parts.RideTurnOn || turnRate == 0 || Hud.InRadial()) { return; }
            // FrameTurn works from the stored rate, its age and this frame's delta; a zero step
            // leaves the view alone.
            float step = RideRules.FrameTurn(turnRate, Time.time - turnRateAt, Time.deltaTime);
            if (step != 0) { player.SetMouseLook(new Vector2(step, 0f)); }
        }

        /// <summary>
        /// AsTheGame leaves the flags to the game. Any other use takes them over and clears them,
        /// so the player does not act on them. Nothing just drops them. Jump hops on a fresh press
        /// only. An attack slot is tried on a press or while held.
        /// </summary>
        private static void Button(Sadle saddle, MountButton use, ref bool press, ref bool hold) {
            if (use == MountButton.AsTheGame) { return; }
            bool freshPress = press, freshHold = hold;
            press = hold = false;
            if (use == MountButton.Nothing || (!freshPress && !freshHold)) { return; }
            if (use == MountButton.Jump) {
                if (freshPress) { Jump(saddle); }   // the game jumps once, not while held
                return;
            }
            Attack(saddle, RideRules.Slot(use), freshPress);
        }

        // A press that could not be used yet is kept for a moment and tried again
        private static int keptSlot = -1;
        private static Sadle keptOn;
        private static float keptUntil;
        private static int triedSlot = -1;   // the slot tried this frame
        // The wait is said once a second at most
        private static float sayWaitAfter;

        /// <summary>
        /// A negative slot does nothing. A fresh press records the slot, the saddle and an expiry
        /// of now plus RideKeepPress, with negatives taken as 0. With a keep of 0.5 s pressed at
        /// 10, the press is kept until 10.5, and a try at 10.2 has heldFor 0.3.
        /// </summary>
        private static void Attack(Sadle saddle, int slot, bool pressed) {
            if (slot < 0) {
                return;
            }
            if (pressed) {
                keptSlot = slot; keptOn = saddle;
                keptUntil = Time.time + Mathf.Max(0f, Settings.RideKeepPress.Value);
            }
            bool kept = keptSlot == slot && keptOn == saddle && Time.time <= keptUntil;
            float heldFor = kept ? keptUntil - Time.time : 0f;
            triedSlot = slot;
            AttackTry result = TryAttack(saddle, slot, out float left);
            PressNext next = RideRules.AfterTry(result, left, heldFor);
            // A try that is not kept, because it expired or is another slot, leaves the record as
            // it is. A kept one stays on Keep and is dropped on any other outcome.
            if (!kept || next == PressNext.Keep) { return; }
            keptSlot = -1; keptOn = null;
            // The wait is said only with RideSayWait on, at most once a second, in whole seconds
            // rounded up: 1.2 s left shows "Ready in 2 s".
            if (next == PressNext.DoneSay && Settings.RideSayWait.Value && Time.time >= sayWaitAfter) {
                sayWaitAfter = Time.time + 1f;
                TopLeft(string.Format("Ready in {0} s", Mathf.CeilToInt(left)), false);
            }
        }

        // Tries a kept press again while the mount and the mouse still belong to it
        private static void TryKept(Sadle saddle, bool mouseIsMounts) {
            // A kept press is dropped when the mouse stops belonging to the mount, the player
            // rides another saddle, or the keep time has passed.
            if (keptSlot < 0) { return; }
            if (!mouseIsMounts || keptOn != saddle || Time.time > keptUntil) {
                keptSlot = -1; keptOn = null; return;
            }
            if (keptSlot != triedSlot) { Attack(saddle, keptSlot, false); } // not twice in one frame
        }

        /// <summary>
        /// Parsed attack list keyed by normalized creature name; rebuilt in Listed only when the
        /// setting's string changes.
        /// </summary>
        private static Dictionary<string, List<string>> list
            = new Dictionary<string, List<string>>(StringComparer.Ordinal);
        private static string listText;

        // Starts the mount's own attack with the weapon for the slot
        private static AttackTry TryAttack(Sadle saddle, int slot, out float left) {
            left = 0f;
            Humanoid mount = saddle.GetCharacter() as Humanoid;
            var mountView = mount != null ? mount.GetComponent<ZNetView>() : null;
            // Attacks are driven only where this client owns the mount's network view, the view is
            // valid and the mount is alive and Humanoid.
            if (slot < 0 || mountView == null || !mountView.IsValid() || !mountView.IsOwner()
                || mount.IsDead()) {
                return AttackTry.Cannot;
            }
            if (mount.InAttack()) {
                return AttackTry.Busy;
            }
            var offered = new List<ItemDrop.ItemData>();
            var names = new List<string>();
            // Offered weapons are those aimed at enemies, with a primary attack and a drop prefab,
            // named by the prefab's name.
            foreach (var item in mount.GetInventory().GetAllItems()) {
                if (item.IsWeapon() && item.m_shared.m_aiTargetType == ItemDrop.ItemData.AiTarget.Enemy
                    && item.HavePrimaryAttack() && item.m_dropPrefab != null) {
                    offered.Add(item);
                    names.Add(item.m_dropPrefab.name);
                }
            }
            // RideRules.Order arranges the names using the listed entries, and the slot indexes
            // that order; too few entries make the slot unusable.
            List<string> chosen = RideRules.Order(names, Listed(mount));
            if (slot >= chosen.Count) {
                return AttackTry.Cannot;
            }
            // IndexOf finds the first offered item with that name, so items sharing a prefab name
            // all map to the first.
            ItemDrop.ItemData weapon = offered[names.IndexOf(chosen[slot])];
            BaseAI ai = mount.GetBaseAI();
            if (ai != null && !ai.CanUseAttack(weapon)) {
                return AttackTry.Cannot;   // the same test the game's AI asks
            }
            var monster = ai as MonsterAI;
            float gap = monster != null ? monster.m_minAttackInterval : 0f;
            // Ready weighs the time since this weapon's last use against its AI attack interval,
            // and the mount's time since any attack against MonsterAI's minimum gap, which is 0
            // without a MonsterAI. It returns the seconds left.
            if (!RideRules.Ready(Settings.RideWait.Value, Time.time - weapon.m_lastAttackTime,
                weapon.m_shared.m_aiAttackInterval, mount.GetTimeSinceLastAttack(), gap, out left)) {
                return AttackTry.Waiting;
            }
            // Equips the weapon if needed. A weapon still not current afterwards means equipping
            // failed, and the try is reported as Cannot.
            if (mount.GetCurrentWeapon() != weapon) {
                mount.EquipItem(weapon, false);
            }
            if (mount.GetCurrentWeapon() != weapon) {
                return AttackTry.Cannot;
            }
            if (!mount.StartAttack(null, false)) {
                return AttackTry.Busy;
            }
            return AttackTry.Started;
        }

        // The weapon names listed for this mount in the settings, by prefab, name or translated name
        private static List<string> Listed(Character mount) {
            string text = Settings.RideAttackList.Value ?? string.Empty;
            // Compared by reference: a new string object from the setting causes a re-parse, even
            // when the text is the same.
            if (!ReferenceEquals(text, listText)) {
                listText = text;
                list = RideRules.ReadList(text, Names.Normal);
            }
            // Looked up by prefab name, raw m_name, then translated name, each normalized, and the
            // first match wins. Null means nothing is listed.
            string translated = Localization.instance != null
                ? Localization.instance.Localize(mount.m_name) : mount.m_name;
            foreach (string key in new string[] { Utils.GetPrefabName(mount.gameObject),
                mount.m_name, translated }) {
                if (list.TryGetValue(Names.Normal(key), out List<string> named)) { return named; }
            }
            return null;
        }
        private static void Jump(Sadle saddle) {
            Character mount = saddle.GetCharacter();
            ZNetView view = mount != null ? mount.GetComponent<ZNetView>() : null;
            // As with attacks, only the owner of the mount's network view makes it jump.
            if (view == null || !view.IsValid() || !view.IsOwner()) { return; }
            BaseAI ai = mount.GetBaseAI();
            // RideRules decides from whether the AI has a jump interval and from the hop setting.
            if (RideRules.Jumps(ai != null && ai.m_jumpInterval > 0f, Settings.RideHop.Value)) {
                mount.Jump(false);
            }
        }

        // While riding, finds what is pointed at past the rider and the mount
        internal static void Hover(Player player, ref GameObject hovering, ref Character hoveringCreature) {
            // Acts only while riding. With the world part on, Find replaces the game's hover; with
            // nothing hovered, Use may be cleared so the press cannot reach the game.
            Sadle riding = SaddleOf(player);
            if (riding == null) { return; }
            if (Parts.RideWorldOn && GameCamera.instance != null) {
                Find(player, riding.GetCharacter(), out hovering, out hoveringCreature);
            }
            if (hovering == null && Parts.RideKeysOn && RideRules.KeepsEFromGame(true,
                    OffUsable, Keys.TakesKeys())) {
                KeepFromGame("Use");
            }
        }

        private static void Find(Player player, Character mount,
            out GameObject hover, out Character creature) {
            hover = null; creature = null;
            var looking = GameCamera.instance.transform;
            // The hook's mask is used when it gives one. A missing hook or a zero mask falls back
            // to the fixed list of layers.
            int mask = GameHooks.InteractMask?.Invoke(player) ?? 0;
            if (mask == 0) {
                if (fallbackMask == 0) {
                    fallbackMask = LayerMask.GetMask("item", "piece", "piece_nonsolid",
                        "Default", "static_solid", "Default_small", "character", "character_net",
                        "terrain", "vehicle", "character_ghost");
                }
                mask = fallbackMask;
            }
            // A 50 m ray from the camera with room for 64 hits; any more are not returned.
            int count = Physics.RaycastNonAlloc(looking.position, looking.forward, Hits, 50f, mask);
            Array.Sort(Hits, 0, count, ByDistance);
            for (int i = 0; i < count; i++) {
                RaycastHit hit = Hits[i];
                var collider = hit.collider;
                if (collider == null) { continue; }
                var body = collider.attachedRigidbody;
                // Colliders of the rider or the mount, or on their rigidbodies, are skipped. The
                // first other hit ends the loop on either path below, so only the nearest such hit
                // is used.
                if (Ours(collider.transform, player, mount)
                    || (body != null && Ours(body.transform, player, mount))) {
                    continue;
                }
                var character = body != null ? body.GetComponent<Character>() : collider.GetComponent<Character>();
                // An awake creature not hidden behind mist becomes the hover creature, even if the
                // hit is then out of reach.
                if (character != null && (character.GetBaseAI() == null || !character.GetBaseAI().IsSleeping())
                    && !ParticleMist.IsMistBlocked(player.GetCenterPoint(), character.GetCenterPoint())) {
                    creature = character;
                }
                var hoverable = collider.GetComponentInParent<Hoverable>();
                float offset = hoverable != null ? hoverable.GetHoverOffset() : 0f;
                Vector3 from = player.m_eye != null ? player.m_eye.position : player.transform.position;
                // A hit past reach leaves hover null; the reach takes in the hover offset and the
                // RideReach setting, measured from the eye when there is one.
                if (!RideRules.InReach(Vector3.Distance(from, hit.point), player.m_maxInteractDistance,
                    offset, Settings.RideReach.Value)) {
                    break;
                }
                // The collider's own object is preferred when it is Hoverable, then the
                // rigidbody's object.
                var found = collider.gameObject.GetComponent<Hoverable>() != null ? collider.gameObject
                    : body != null ? body.gameObject : collider.gameObject;
                hover = Usable(found) && !Excluded(found, player) ? found : null;
                break;
            }
        }

        /// <summary>
        /// A found object counts when it or a parent can be interacted with or hovered.
        /// </summary>
        private static bool Usable(GameObject found) {
            return found.GetComponentInParent<Interactable>() != null
                || found.GetComponentInParent<Hoverable>() != null;
        }
        private static bool Ours(Transform thing, Player player, Character mount) {
            return thing.IsChildOf(player.transform)
                || (mount != null && thing.IsChildOf(mount.transform));
        }

        // What a mounted press must not use: seats, ladders, portals and the like,
        // and a chest too far away to stay open
        private static bool Excluded(GameObject found, Player player) {
            // These interactables seat, move or carry the player, so a mounted press does not use
            // them.
            var interactable = found.GetComponentInParent<Interactable>();
            if (interactable is Sadle || interactable is ShipControlls || interactable is Chair
                || interactable is Bed || interactable is Ladder || interactable is Barber
                || interactable is Teleport) {
                return true;
            }
            // A container counts as excluded only when InventoryGui exists and RideRules says it
            // would not stay open at this distance.
            var container = found.GetComponentInParent<Container>();
            return container != null && InventoryGui.instance != null
                && !RideRules.ChestStaysOpen(Vector3.Distance(container.transform.position,
                    player.transform.position), InventoryGui.instance.m_autoCloseDistance);
        }

        // Use at a saddle while the riding keys are on: returns whether it was handled
        internal static bool ESaddle(Sadle saddle, Humanoid user, bool hold, bool alt, out bool result) {
            // Returns false to leave the saddle to the game, and true when this handled it, with
            // result set. It acts only for the local player with riding keys on. Bag falls through
            // to Creature when OpenAt does not open.
            result = false;
            if (!Parts.RideKeysOn || user == null || user != Player.m_localPlayer) {
                return false;
            }
            Tameable creature = saddle.GetTameable();
            switch (RideRules.AtSaddle(true, OnUsable, GettingOnByKey, alt, ZInput.IsGamepadActive(),
                creature != null && creature.HaveRider(), Settings.RideSaddleE.Value)) {
                case RideRules.SaddleE.Nothing: return true;
                case RideRules.SaddleE.Bag:
                    if (!Saddle.Bags.OpenAt(saddle, user, hold, out result)) goto case RideRules.SaddleE.Creature;
                    return true;
                case RideRules.SaddleE.Creature:
                    result = creature != null && creature.Interact(user, hold, alt);
                    return true;
                default: return false;
            }
        }
        /// <summary>
        /// Swaps the game's localized Use prompt in a saddle's hover for a Ride line and a line for
        /// what E does. The hover is left unchanged when the prompt is missing, the key is
        /// unusable, a gamepad is active or the creature already has a rider.
        /// </summary>
        internal static string SaddleHover(Sadle saddle, string hover) {
            if (!Parts.RideKeysOn || Localization.instance == null || string.IsNullOrEmpty(hover)) { return hover; }
            Tameable creature = saddle.GetTameable();
            SaddleUse usable = Settings.RideSaddleE.Value;
            string prompt = Localization.instance.Localize("\n[<color=yellow><b>$KEY_Use</b></color>] $piece_use");
            int at = hover.IndexOf(prompt, StringComparison.Ordinal);
            if (at < 0 || !OnUsable || ZInput.IsGamepadActive()
                || creature != null && creature.HaveRider()) {
                return hover;
            }
            string line = FollowRules.KeyLine(Keys.Text(Settings.RideOnKey.Value), "Ride");
            // A bag line wins. Rides keeps the game's own prompt. LikeTheCreature, or OpensBag
            // without a bag line, adds a Use line naming follow or pet, for tamed creatures only.
            string bag = usable == SaddleUse.OpensBag ? Saddle.Bags.HoverLine(saddle) : null;
            if (bag != null) { line += bag; }
            else if (usable == SaddleUse.Rides) { line += prompt; }
            else if (usable == SaddleUse.LikeTheCreature || usable == SaddleUse.OpensBag) {
                if (creature != null && creature.IsTamed()) {
                    string means = Following.Follows(creature) ? FollowRules.Word(Following.FollowsSomeone(creature))
                        : Localization.instance.Localize("$hud_pet");
                    line += FollowRules.KeyLine(Localization.instance.Localize("$KEY_Use"), means);
                }
            }
            // The new lines replace the prompt at the place it was found, leaving the text around
            // it intact.
            return hover.Substring(0, at) + line + hover.Substring(at + prompt.Length);
        }

        // The turn asked for this frame, and whether the mount turns on the spot
        private static float turnRate;
        /// <summary>
        /// Set on each Controls call from RideRules.TurnsOnSpot and cleared by Forget.
        /// </summary>
        internal static bool TurnsNow;
    }
}
