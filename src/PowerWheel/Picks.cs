/*
 * Turns what the wheel asked for into the game's guardian power. Choose runs ChooseNow inside the
 * module's guard, and ChooseNow goes through these steps in order: it takes and resets how the
 * pick was made, asks PowerRules what the settings say to do, finds the power's status effect,
 * decides whether it may be taken, then sets or refuses it, tells the player and may start it. The
 * result is true only when the power ends up current.
 */
using DrareVex.Kit;
using UnityEngine;

namespace PowerWheel
{
    // Taking what the wheel asked for (Wheel.Tick).
    //
    // A pick while no player is in the world is discarded rather than
    // remembered.
    internal static class Picks
    {
        internal static bool Choose(string power)
        {
            bool done = false;
            // done stays false unless ChooseNow runs to its end and returns true.
            Module.Guard("picking a power", () => { done = ChooseNow(power); });
            return done;
        }

        private static bool ChooseNow(string power)
        {
            // the way the pick was made, reset for the next one
            Via via = Controls.Via;
            // The reset comes before the player check, so a discarded pick doesn't leave its way
            // behind for the next one.
            Controls.Via = Via.Click;

            Player player = Player.m_localPlayer;
            if (player == null) return false;

            Outcome outcome = PowerRules.OutcomeOf(via, Settings.LetGo.Value, Settings.LeftClick.Value, Settings.RightClick.Value);
            if (outcome == Outcome.Nothing)
            {
                KeyLog.Line($"{power} chosen by {via}: its setting says to do nothing.");
                return false;
            }

            StatusEffect effect = Powers.Find(power);
            if (effect == null)
            {
                KeyLog.Line($"{power} chosen by {via}: it's gone from the game's list, so nothing changes.");
                return false;
            }

            EarnedChoice earned = Settings.Earned.Value;
            PowerFacts facts = Powers.FactsOf(player, power);
            // The cooldown goes in as a yes or no only: any time left above zero counts as
            // cooling.
            PickResult result = PowerRules.Decide(facts, Settings.WhichPowers.Value, earned, player.m_guardianPowerCooldown > 0f, Settings.PickWhileCooling.Value);
            string name = Localization.instance.Localize(effect.m_name);
            KeyLog.Line($"{name} chosen by {via}: {result}" + (PowerRules.Uses(outcome, result, via) ? ", and the power is started (the game may still refuse it, while it cools down say)." : "."));

            switch (result)
            {
                case PickResult.Picked:
                    player.SetGuardianPower(power);
                    Tell(player, PowerRules.PickedText(name), effect.m_icon);
                    // A fresh pick goes on into the already-current case, so it is started when
                    // the outcome says so and returns true.
                    goto case PickResult.AlreadyCurrent;
                case PickResult.Locked:
                    // With the padlock-only look, the message names neither the power nor its
                    // icon.
                    bool padlockOnly = Settings.LockedLook.Value == LockedLookChoice.PadlockOnly;
                    Tell(player, PowerRules.LockedText(padlockOnly ? null : name, earned, facts.BossBeaten != null),
                        padlockOnly ? null : effect.m_icon);
                    return false;
                // Every other result gets the game's own not-ready text.
                default:
                    Tell(player, "$hud_powernotready", effect.m_icon);
                    return false;
                case PickResult.AlreadyCurrent:
                    // the current power: it is started when the outcome says so
                    if (PowerRules.Uses(outcome, result, via)) player.StartGuardianPower();
                    return true;
            }
        }

        // tells the result of a pick where the Message setting says
        internal static void Tell(Player player, string text, Sprite icon)
        {
            // Any other Message choice shows nothing.
            switch (Settings.Message.Value)
            {
                case MessageChoice.Centre:
                    Say.Center(text);
                    break;
                case MessageChoice.TopLeft:
                    Say.To(MessageHud.MessageType.TopLeft, text, 0, icon, false);
                    break;
            }
        }
    }
}
