/*
 * Shows the game's radial menu on a page of powers. Open builds slots and their elements through
 * Make and parks them in pending, then opens the Root config. RootOpened sets up the wheel and
 * opens Page, and PageOpened takes pending and builds the ring. Open counts the page as taken only
 * if pending was consumed during radial.Open; otherwise it destroys the elements. While the page
 * shows, Tick rewrites the slots' subtitles and the centre text, and it closes the wheel when the
 * application loses focus.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using Valheim.UI;

namespace PowerWheel
{
	internal static class Wheel
	{
		internal const string Title = "Forsaken powers";

		private static PowerRoot root;
		/// <summary>
		/// Slots handed from Open to PageOpened; null at every other time.
		/// </summary>
		private static List<Slot> pending;
		private static int pendingStart = -1;
		private static List<Slot> slots = new List<Slot>();
		private static int startSlot = -1;
		private static readonly PowerPage Page = new PowerPage();

		internal static bool CanOpen => MissingPart() == null;

		internal static float IconDistance { get; private set; }

		private static RadialBase Radial => Hud.instance != null ? Hud.instance.m_radialMenu : null;

		/// <summary>
		/// The checks run in order and return the first missing piece, or null. WheelData.Get may
		/// set up the wheel data as a side effect.
		/// </summary>
		internal static string MissingPart()
		{
			if (Radial == null) { return Hud.instance == null ? "the HUD" : "the HUD's wheel (Hud.m_radialMenu)"; }
			RadialDataSO data = WheelData.Get();
			if (data == null) { return "the wheel's data (RadialData.SO)"; }
			if (data.GroupElement == null) { return "the wheel's element (RadialDataSO.GroupElement)"; }
			if (data.EmptyElement == null) { return "the wheel's empty slot (RadialDataSO.EmptyElement)"; }
			return ObjectDB.instance == null ? "the game's item and effect list (ObjectDB)" : null;
		}

		internal static bool IsOurs(RadialBase radial)
		{
			return radial != null && radial.CurrentConfig == Page;
		}

		internal static bool Shows
		{
			get
			{
				RadialBase radial = Radial;
				// A radial with no config counts as showing, as long as the HUD is in radial mode.
				return radial != null && Hud.InRadial() && (IsOurs(radial) || radial.CurrentConfig == null);
			}
		}

		internal static RadialMenuElement CurrentElement
		{
			get
			{
				foreach (Slot slot in slots)
				{
					if (slot.Current && slot.Element != null) { return slot.Element; }
				}
				return null;
			}
		}

		private static PowerRoot Root
		{
			get
			{
				if (root == null)
				{
					// HideAndDontSave keeps the object out of the hierarchy and out of saves, and
					// stops scene changes from unloading it.
					root = ScriptableObject.CreateInstance<PowerRoot>();
					root.name = "PowerWheel_Root";
					root.hideFlags = HideFlags.HideAndDontSave;
				}
				return root;
			}
		}

		internal static bool Open(Player player, out string why)
		{
			RadialBase radial = Radial;
			string missing = MissingPart();
			if (radial == null || missing != null)
			{
				why = "the game's wheel isn't there yet (" + (missing ?? "the HUD's wheel") + " is missing)";
				return false;
			}

			List<Slot> made = Make(radial, player, out int start);
			if (made == null)
			{
				why = "no power to show (none in the game's list, or \"Which powers show\" is EarnedOnly and none is earned)";
				return false;
			}

			// The game's CanOpen is forced on for this call. It is put back only if the page was
			// not taken and the HUD has left radial mode.
			bool couldOpen = radial.CanOpen;
			pending = made;
			pendingStart = start;
			bool taken;
			try
			{
				radial.CanOpen = true;
				radial.Open(Root, null);
			}
			finally
			{
				// pending still being set means PageOpened never ran. The new elements are then
				// destroyed, even when Open threw.
				taken = pending == null;
				if (!taken)
				{
					pending = null;
					Destroy(made);
					if (!Hud.InRadial()) { radial.CanOpen = couldOpen; }
				}
			}
			if (!taken)
			{
				why = player.InPlaceMode()
					? "the game's wheel won't open while a build tool, hoe or cultivator is in your hand"
					: "the game's wheel refused to open its page";
				return false;
			}

			slots = made;
			startSlot = start;
			// The page was taken, but another page or a close may already have replaced it.
			if (!IsOurs(radial) || !Hud.InRadial())
			{
				why = "the game's wheel opened and closed at once (" + (Hud.InRadial() ? "another page took its place" : "it closed") + ")";
				return false;
			}

			AfterOpen(radial);
			int locked = 0;
			int powers = 0;
			foreach (Slot slot in slots)
			{
				if (slot.Power == null) { continue; }
				powers++;
				// Anything but a plain false counts as locked.
				if (slot.Locked != false) { locked++; }
			}
			Slot first = start >= 0 && start < slots.Count ? slots[start] : null;
			// A start of -1 reads "none in particular"; a pad reads "an empty slot".
			string startsOn = first != null && first.Power != null ? first.ShownName : first != null ? "an empty slot" : "none in particular";
			why = string.Format("{0} powers ({1} locked), starting on {2}", powers, locked, startsOn);
			return true;
		}

		internal static void RootOpened(RadialBase radial)
		{
			// The game's input delay is passed on so the wheel's clicks don't reach the player
			// controller.
			radial.OnInteractionDelay = delay => PlayerController.SetTakeInputDelay(delay);
			radial.ShouldAnimateIn = true;
			Controls.Install(radial);
			radial.Open(Page, null);
		}

		internal static void PageOpened(RadialBase radial)
		{
			List<Slot> made = pending;
			pending = null;
			// A null pending means the open came from the game rather than from Open, so the wheel
			// is closed.
			if (made == null)
			{
				KeyLog.Line("The game opened the power page again by itself: the wheel closes.");
				radial.QueuedClose();
				return;
			}

			Controls.Via = Via.Click;
			int segments = PowerRules.SegmentsFor(made.Count, RadialData.SO.MaxElementsRange);
			// The segment count and the start index both come from PowerRules, based on the slot
			// count and the wheel's per-layer limit.
			radial.StartItemIndex = PowerRules.StartIndexFor(pendingStart, radial.MaxElementsPerLayer, segments);
			List<RadialMenuElement> elements = new List<RadialMenuElement>(made.Count);
			foreach (Slot slot in made) { elements.Add(slot.Element); }
			radial.ConstructRadial(elements);
		}

		internal static void CloseIfOurs()
		{
			RadialBase radial = Radial;
			if (radial == null || !radial.gameObject.activeSelf) { return; }
			// Closes the wheel when it shows either the power page or the bare root.
			if (IsOurs(radial) || (root != null && radial.CurrentConfig == root))
			{
				radial.QueuedClose();
			}
		}

		internal static void Tick()
		{
			RadialBase radial = Radial;
			if (radial == null || !IsOurs(radial))
			{
				Looks.Hide();
				return;
			}
			if (!Application.isFocused)
			{
				radial.QueuedClose();
				Looks.Hide();
				return;
			}

			Player player = Player.m_localPlayer;
			if (player == null) { return; }

			float cooldown = player.m_guardianPowerCooldown;
			// The strings are computed once per tick rather than once per slot.
			string ready = Localization.instance.Localize("$hud_ready");
			string timeLeft = StatusEffect.GetTimeString(cooldown, false, false);
			bool showCooldown = Settings.ShowCooldown.Value;
			foreach (Slot slot in slots)
			{
				if (slot.Power != null && slot.Element != null)
				{
					WriteSubTitle(slot, SubtitleOf(slot, showCooldown, cooldown, ready, timeLeft));
				}
			}

			Slot selected = SlotOf(radial.Selected);
			// The centre text is rewritten only when the selected slot's subtitle changed this
			// tick; the flags are then cleared for all slots.
			if (selected != null && selected.SubTitleChanged)
			{
				TMP_Text centre = GameHooks.CentreSubTitle(radial);
				if (centre != null) { centre.text = selected.SubTitle; }
			}
			foreach (Slot slot in slots) { slot.SubTitleChanged = false; }
			Looks.Describe(radial, selected);
		}

		private static List<Slot> Make(RadialBase radial, Player player, out int start)
		{
			start = -1;
			// An ordinal dictionary; when names repeat, the first effect wins.
			Dictionary<string, StatusEffect> effects = new Dictionary<string, StatusEffect>(System.StringComparer.Ordinal);
			foreach (StatusEffect effect in ObjectDB.instance.m_StatusEffects)
			{
				if (effect != null && PowerRules.IsPower(effect.name) && !effects.ContainsKey(effect.name))
				{
					effects.Add(effect.name, effect);
				}
			}

			ShowChoice which = Settings.WhichPowers.Value;
			EarnedChoice earned = Settings.Earned.Value;
			LockedLookChoice lockedLook = Settings.LockedLook.Value;
			bool markCurrent = Settings.MarkCurrent.Value;
			bool showCooldown = Settings.ShowCooldown.Value;
			float cooldown = player.m_guardianPowerCooldown;
			string ready = Localization.instance.Localize("$hud_ready");
			string timeLeft = StatusEffect.GetTimeString(cooldown, false, false);
			RadialDataSO data = WheelData.Get();
			List<Slot> made = new List<Slot>();
			try
			{
				foreach (string name in PowerRules.Order(effects.Keys))
				{
					PowerFacts facts = Powers.FactsOf(player, name);
					if (!PowerRules.Shown(in facts, which, earned)) { continue; }

					StatusEffect effect = effects[name];
					Slot slot = new Slot
					{
						Power = name,
						Effect = effect,
						ShownName = Localization.instance.Localize(effect.m_name),
						Current = facts.IsCurrent,
						Locked = PowerRules.Locked(in facts, which, earned)
					};
					slot.Hidden = PowerRules.Hidden(slot.Locked, lockedLook);
					slot.LockedReason = slot.Hidden ? PowerRules.LockedReason(earned, facts.BossBeaten.HasValue) : null;

					GroupElement element = Object.Instantiate(data.GroupElement);
					slot.Element = element;
					// The slot is added before Init so the catch also destroys this element if
					// Init throws.
					made.Add(slot);
					element.name = "PowerWheel_" + name;
					PowerChoice choice = slot.Hidden
						? new PowerChoice("Locked", Looks.PadlockIconOrNone())
						: new PowerChoice(slot.ShownName, effect.m_icon);
					element.Init(choice, null, radial);
					element.Interact = () => Picks.Choose(name);
					element.CloseOnInteract = () => true;
					element.Activated = markCurrent && slot.Current ? 1f : 0f;
					WriteSubTitle(slot, SubtitleOf(slot, showCooldown, cooldown, ready, timeLeft));
					// If several slots are current, the last one becomes the start.
					if (slot.Current) { start = made.Count - 1; }
				}

				if (made.Count == 0)
				{
					Picks.Tell(player, "You have no forsaken powers yet", null);
					// Nothing was instantiated, so there is nothing to destroy.
					return null;
				}

				int pads = PowerRules.PadsFor(made.Count, data.MaxElementsRange);
				for (int i = 0; i < pads; i++)
				{
					EmptyElement empty = Object.Instantiate(data.EmptyElement);
					made.Add(new Slot { Element = empty });
					empty.name = "PowerWheel_Empty";
					empty.Init();
					// With no current power, the start falls on the first pad.
					if (start < 0) { start = made.Count - 1; }
				}
			}
			catch
			{
				Destroy(made);
				throw;
			}

			Looks.Dress(made);
			return made;
		}

		private static void AfterOpen(RadialBase radial)
		{
			Slot started = startSlot >= 0 && startSlot < slots.Count ? slots[startSlot] : null;
			RadialMenuElement firstElement = slots.Count > 0 ? slots[0].Element : null;
			Transform ring = firstElement != null ? firstElement.transform.parent : null;
			// The element distance is scaled by the ring's world scale: 100 at a scale of 0.5
			// gives 50. Without a ring the distance is 0.
			IconDistance = ring != null ? Mathf.Abs(RadialData.SO.ElementsDistance * ring.lossyScale.x) : 0f;

			if (!ZInput.IsExclusiveGamepadActive() && Cursor.lockState != CursorLockMode.Locked)
			{
				// The cursor is centred when the setting says so or when the start slot is missing
				// or empty; otherwise it moves onto the start slot, unless that slot is already
				// selected.
				if (Settings.CursorStarts.Value == CursorChoice.InTheCentre || started == null || started.Power == null)
				{
					ZInput.SetMousePosition(radial.InfoPosition);
				}
				else if (started.Element != null && radial.Selected != started.Element)
				{
					ZInput.SetMousePosition(started.Element.ElementTransform.position);
				}
			}
			Looks.Label(radial, slots);
		}

		private static Slot SlotOf(RadialMenuElement element)
		{
			if (element == null) { return null; }
			foreach (Slot slot in slots)
			{
				// Pads have no Power, so they never match.
				if (slot.Power != null && ReferenceEquals(slot.Element, element)) { return slot; }
			}
			return null;
		}

		private static string SubtitleOf(Slot slot, bool showCooldown, float cooldown, string ready, string timeLeft)
		{
			return slot.Hidden
				? slot.LockedReason
				: PowerRules.Subtitle(slot.Locked, showCooldown, cooldown, ready, timeLeft);
		}

		private static void WriteSubTitle(Slot slot, string text)
		{
			// SubTitle keeps only text that SetSubTitle accepted, so a failed write is tried again
			// on the next tick.
			if (text == slot.SubTitle || !GameHooks.SetSubTitle(slot.Element, text)) { return; }
			slot.SubTitle = text;
			slot.SubTitleChanged = true;
		}

		private static void Destroy(List<Slot> made)
		{
			foreach (Slot slot in made)
			{
				// Only the elements' game objects are destroyed; the list itself is left to the
				// caller.
				if (slot.Element != null) { Object.Destroy(slot.Element.gameObject); }
			}
		}
	}
}
