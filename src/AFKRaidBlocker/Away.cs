/*
 * Each frame, Update does one of two things. When the module is off or there is no network
 * instance, it reverts everything. Otherwise it builds a Sample of movement, input, seat and
 * stillness and hands it to AwayRules.Step, and Tell announces the new Away state and Reason only
 * on frames where Step returns true. While away, SomeoneThere looks for other players within the
 * configured distance, and the hold is on only when away with nobody near. SetHolding asks the
 * game's random event system to refresh only when the hold or its mode changes, and ChairOf keeps
 * its last attach point across frames.
 */
using DrareVex.Kit;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace AFKRaidBlocker {
	/// Each update the player's state is read, then AwayRules decides from the snapshot.
	internal static class Away {
		/// <summary>
		/// Keeps the away clocks across frames; Reset(now) restarts them from the given time.
		/// </summary>
		private static readonly AwayRules rules = new AwayRules();
		private static readonly EmoteList emotes = new EmoteList();
		private static readonly List<Other> others = new List<Other>();
		/// <summary>
		/// Both are cleared and refilled on every SomeoneThere call; loaded keeps the IDs of
		/// players loaded here so the player list pass doesn't count them twice.
		/// </summary>
		private static readonly HashSet<ZDOID> loaded = new HashSet<ZDOID>();
		/// <summary>
		/// The last attach point ChairOf resolved, its chair, and the ship above that chair; SeatOf
		/// reads shipOfPoint for OnShip and for ship-seat stillness.
		/// </summary>
		private static Transform chairPoint;
		private static Chair chairOfPoint;
		private static Ship shipOfPoint;
		private static ZNet world;
		private static bool holding;
		private static HeldOff heldMode;
		private static bool someoneThere;
		/// <summary>
		/// At this limit a mount moving at 0.4 horizontally counts as still, and one at 0.6 counts
		/// as moving.
		/// </summary>
		private const float StillSpeed = 0.5f;   // Metres a second of level speed.
		internal static bool HoldsOff { get { return holding; } }
		internal static void Update() {
			double now = Time.realtimeSinceStartupAsDouble;
			Player player = Player.m_localPlayer;
			ZNet net = ZNet.instance;
			if (!Module.IsOn || net == null) {
				rules.Reset(now);
				world = null;
				someoneThere = false;
				SetHolding(false);
				Mark.WriteOwn(player, false, false);
				Icon.Show(false);
				return;
			}
			// A new world starts the clocks afresh rather than reading the time in the menu as time away.
			if (!ReferenceEquals(net, world)) {
				world = net;
				rules.Reset(now);
				someoneThere = false;
			}
			emotes.Read(Settings.Emotes.Value);
			bool still = true;
			// Moved also counts steering, so holding the helm of a sailing ship or riding a moving
			// mount reads as movement.
			Sample sample = new Sample {
				Now = now,
				Moved = player != null && (player.GetMoveDir() != Vector3.zero || Steering(player)),
				Input = InputSeen.ThisFrame(now),
				Seat = player != null ? SeatOf(player, out still) : Seat.None,
			};
			// Assigned only after the initializer, since still gets its value through SeatOf's out
			// parameter while Seat is evaluated.
			sample.Still = still;
			if (rules.Step(sample, Settings.Rules)) Tell(rules.Away, rules.Reason);
			// Checked only while away, so someoneThere falls back to false once the player is
			// back.
			bool near = rules.Away && SomeoneThere(player, someoneThere);
			if (rules.Away && near != someoneThere && Settings.Log.Value) Module.Log.LogInfo(near
				? "A player still playing is near you: raids can start on you while they are."
				: "Nobody near you is playing any more: " + Held(Settings.HeldOff.Value) + " held off again.");
			someoneThere = near;
			SetHolding(rules.Away && !near);
			Mark.WriteOwn(player, rules.Away, rules.Away && Settings.ShowMyMark.Value);
			Icon.Show(rules.Away && player != null && Settings.ShowIcon.Value);
		}
		internal static void Stop() {
			SetHolding(false);
			Mark.WriteOwn(Player.m_localPlayer, false, false);
		}
		// What's at the attach point is what the character sits on.
		private static Seat SeatOf(Player player, out bool still) {
			// A chair is looked for only when attached with no bed, helm or mount, and an emote
			// only when none of these hold. SeatKinds.Of then picks the kind, and still changes
			// only for ship seats, helms and saddles.
			still = true;
			bool lying = player.InBed();
			bool attached = player.IsAttached();
			bool helm = player.GetControlledShip() != null;
			bool mounted = player.IsRiding();
			SeatFacts facts = new SeatFacts { InBed = lying, Attached = attached, AtHelm = helm, Riding = mounted };
			if (attached && !lying && !helm && !mounted) {
				Chair chair = ChairOf(player.GetAttachPoint());
				facts.Chair = chair != null;
				facts.ChairPose = chair != null ? chair.m_attachAnimation : null;
				facts.OnShip = chair != null && (chair.m_inShip || shipOfPoint != null);
			} else if (!attached && !lying && !helm && !mounted) {
				ZNetView view = player.GetComponent<ZNetView>();
				ZDO zdo = view != null && view.IsValid() ? view.GetZDO() : null;
				// An invalid view or a missing value reads as an empty name; the emote must be in
				// the configured list and still be playing.
				string emote = zdo?.GetString(ZDOVars.s_emote, "") ?? "";
				facts.Emote = emotes.Has(emote) && player.InEmote();
			}
			Seat kind = SeatKinds.Of(facts);
			switch (kind) {
				case Seat.ShipSeat: still = ShipStill(shipOfPoint); break;
				case Seat.Helm: still = ShipStill(player.GetControlledShip()); break;
				case Seat.Saddle: still = !TameMoving(player); break;
			}
			return kind;
		}
		/// <summary>
		/// A null ship counts as still, so a ship seat whose chair has no Ship above it reads as
		/// still.
		/// </summary>
		private static bool ShipStill(Ship ship) { return ship == null || ship.GetSpeedSetting() == Ship.Speed.Stop; }
		private static bool TameMoving(Player player) {
			Sadle sadle = player.GetDoodadController() as Sadle;
			if (!(sadle?.GetControlledComponent() is Character mount) || mount == null) return false;
			Vector3 velocity = mount.GetVelocity();
			// Vertical speed is dropped: a velocity of (0.3, 2, 0.4) has a level speed of 0.5,
			// which isn't above StillSpeed.
			velocity.y = 0f;
			return velocity.magnitude > StillSpeed;
		}
		private static bool Steering(Player player) {
			Ship ship = player.GetControlledShip();
			return ship != null ? !ShipStill(ship) : player.IsRiding() && TameMoving(player);
		}
		// Which chair owns a point is scanned for once and remembered until the point changes.
		private static Chair ChairOf(Transform point) {
			if (point == null) return null;
			// The cache keys on the point alone, so a remembered null chair is returned again for
			// the same point.
			if (point == chairPoint) return chairOfPoint;
			chairPoint = point;
			chairOfPoint = point.GetComponentInParent<Chair>();
			// Falls back to scanning every chair under the point's root for one whose attach point
			// is this very transform.
			if (chairOfPoint == null) foreach (Chair chair in point.root.GetComponentsInChildren<Chair>()) if (chair.m_attachPoint == point) {
				chairOfPoint = chair;
				break;
			}
			shipOfPoint = chairOfPoint != null ? chairOfPoint.GetComponentInParent<Ship>() : null;
			return chairOfPoint;
		}
		// Every other player within the setting, whether loaded nearby or only published on the player list.
		private static bool SomeoneThere(Player player, bool wasThere) {
			int metres = Settings.NearbyMetres.Value;
			// A distance of 0 or less switches the check off, so being away is then enough to
			// hold.
			if (player == null || metres <= 0) return false;
			others.Clear();
			loaded.Clear();
			Vector3 origin = player.transform.position;
			foreach (Player other in Player.GetAllPlayers()) {
				if (other == null || other == player) continue;
				loaded.Add(other.GetZDOID());
				Vector3 at = other.transform.position;
				others.Add(new Other { Dx = at.x - origin.x, Dz = at.z - origin.z, Away = Mark.IsAway(other) });
			}
			// Players not loaded here but publishing their position count at the listed position.
			ZDOID mine = player.GetZDOID();
			foreach (ZNet.PlayerInfo published in ZNet.instance.GetPlayerList()) {
				if (!published.m_publicPosition || published.m_characterID.IsNone() || published.m_characterID == mine || loaded.Contains(published.m_characterID)) continue;
				Vector3 at = published.m_position;
				// There is no loaded character to read a mark from, so players known only from the
				// list count as still playing.
				others.Add(new Other { Dx = at.x - origin.x, Dz = at.z - origin.z, Away = false });
			}
			return Nearby.AnyoneThere(others, metres, wasThere);
		}
		private static void SetHolding(bool hold) {
			HeldOff now = Settings.HeldOff.Value;
			// While holding, a change of the held-off mode also gets through, so the refresh sees
			// the new mode; while not holding, a mode change is ignored.
			if (hold == holding && (!hold || now == heldMode)) return;
			holding = hold;
			heldMode = now;
			RandEventSystem.SetRandomEventsNeedsRefresh();
		}
		private static void Tell(bool away, Why reason) {
			HeldOff what = Settings.HeldOff.Value;
			MessagePlace place = Settings.Message.Value;
			// Shows on screen only with messages on, a place other than None and a hud present;
			// TopLeft maps to the top-left slot and any other place to the centre.
			if (Settings.ShowMessages.Value && place != MessagePlace.None && MessageHud.instance != null) Say.To(place == MessagePlace.TopLeft ? MessageHud.MessageType.TopLeft : MessageHud.MessageType.Center, Message(away, what, Settings.NearbyMetres.Value > 0));
			if (Settings.Log.Value) Module.Log.LogInfo(away
				? "Away (" + Because(reason) + "): " + Held(what) + " held off" + (Settings.NearbyMetres.Value > 0 ? " while nobody near you is playing." : ".")
				: "Back: " + Held(what) + " can start on you again.");
		}
		/// <summary>
		/// Example: away, EveryRandomEvent and a positive distance give "Away: no raid or event
		/// will start on you while nobody near you is playing".
		/// </summary>
		internal static string Message(bool away, HeldOff what, bool unlessSomeoneNear) {
			if (!away) return what != HeldOff.EveryRandomEvent ? "Back: raids can start on you again" : "Back: raids and events can start on you again";
			string all = what == HeldOff.EveryRandomEvent ? "Away: no raid or event will start on you" : "Away: raids won't start on you";
			return unlessSomeoneNear ? all + " while nobody near you is playing" : all;
		}
		internal static string Because(Why reason) {
			switch (reason) {
				case Why.Emote: return "sitting or lying down by an emote";
				case Why.Chair: return "sitting in a chair";
				case Why.Bed: return "lying in a bed";
				case Why.Lying: return "lying down on furniture";
				case Why.ShipSeat: return "sitting on a ship's seat";
				case Why.Helm: return "holding a ship's helm";
				case Why.Saddle: return "sitting in a saddle";
				case Why.NoMovement: return Settings.InputCounts.Value == InputCounts.MovementOnly
					? "no movement for " + Settings.AwayAfterMinutes.Value + " minutes"
					: "no movement or input for " + Settings.AwayAfterMinutes.Value + " minutes";
				default: return "there";
			}
		}
		private static string Held(HeldOff what) { return what == HeldOff.EveryRandomEvent ? "every random event" : "raids that need a base"; }
	}
}
