using UnityEngine;

namespace Terraformer
{
    /// <summary>
    /// Resize, sharpen, line up and narrow the stone you are holding — and nothing else.  The mouse
    /// wheel changes whichever of them the held key asks for.
    /// </summary>
    internal static class Controls
    {
        /// <summary>The sum of one frame's wheel has to pass this before it counts as a notch.</summary>
        private const float NotchThreshold = 0.1f;

        /// <summary>What is waiting for more wheel.</summary>
        private static float wheelSum;

        /// <summary>Whether the game was placing last frame — so leaving build mode is noticed.</summary>
        private static bool wasBuilding;

        /// <summary>Which way to rise was last said, so the line is said once rather than every frame.</summary>
        private static FlattenHeight? saidFlatten;

        /// <summary>How many tools have been taken in by a wheel so far — a change of tool is not a key being held.</summary>
        private static int takesSeen;

        /// <summary>The whole of it, called once a frame from the place‑target step.</summary>
        internal static void Frame(Player player, bool takeInput, int turnBefore)
        {
            // Only the local player's placing is adjusted, and nothing is done while the module is
            // switched off.
            if (!Module.IsOn || player != Player.m_localPlayer)
            {
                return;
            }

            bool turretOpen = GameWheel.IsOpen();
            // When the keys do not act, every pending wheel amount and the last said flatten
            // choice are dropped, so nothing carries over into the next frame the keys act.
            if (!WheelRule.KeysAct(turretOpen))
            {
                // While the wheel is open the turn is decided by the wheel rule instead.
                int turn = WheelRule.TurnWhileOpen(turnBefore, GameHooks.PlaceRotation(player), turretOpen, GameWheel.HoeOrCultivatorInHand(player));
                // The rotation is written back only when it differs, so an unchanged turn leaves
                // the game's field untouched.
                if (turn != GameHooks.PlaceRotation(player))
                {
                    GameHooks.PlaceRotation(player) = turn;
                }

                wheelSum = 0f;
                saidFlatten = null;
                PaintOnly.NotAiming();
                return;
            }

            Piece piece = player.GetBuildTool()?.GetSelectedPiece();
            TerrainOp op = piece != null ? piece.GetComponent<TerrainOp>() : null;
            // Pending wheel and the said flatten choice are dropped whenever there is no terrain
            // piece, input is not taken or the piece menu is open, so a stale sum cannot fire a
            // notch later.
            if (op == null || !takeInput || Hud.IsPieceSelectionVisible())
            {
                wheelSum = 0f;
                saidFlatten = null;
                PaintOnly.NotAiming();
                return;
            }

            string prefab = piece.gameObject.name;
            Tool tool = Tool.Named(prefab);
            // Facts gathers the piece's terrain settings, its tool and the dig depth setting once,
            // so every step below reads the same values this frame.
            Facts facts = new Facts(op.m_settings, tool, Settings.DigDepth.Value);
            // Unscaled time is used, so pausing or slowing the game does not delay when choices
            // are stamped.
            float now = Time.unscaledTime;

            // R puts it back, and stops keeping a choice for it — back to the game's own.
            if (Settings.Pressed(Settings.ResetKey))
            {
                // Crouch is put back before the reset and the undo, in case the held key had taken
                // it.
                WheelKeys.PutCrouchBack(player);
                Memory.Reset(prefab, now);
                Say(player, Localization.instance.Localize(piece.m_name) + ": back to its own", false);
                if (tool != null && tool.IsSlope)
                {
                    // A slope tool also forgets its own remembered state when the piece is reset.
                    SlopeTool.Forget(player, true);
                }
            }

            // Ctrl+Z takes back the last place.
            if (Settings.Pressed(Settings.UndoKey))
            {
                WheelKeys.PutCrouchBack(player);
                Say(player, Undo.UndoLast(player), true);
            }

            // The flatten choice is said before the wheel is read, so a change of key shows even
            // in a frame with no wheel.
            SayFlattenChoice(player, tool);
            PaintOnly.Frame(player, prefab);

            // The line-up key only works on square pieces.
            bool straighten = facts.Square && Settings.Pressed(Settings.StraightenKey);
            bool resizing = Settings.Held(Settings.RadiusKey);
            bool sharpening = Settings.Held(Settings.SharpnessKey);
            bool widening = WidthHeld(facts, Limits.Now, Settings.Held(SlopeTool.WidthKey));

            // Which way it turns — lined up while the line‑up key is pressed, held where it was
            // while an adjusting key is held, and otherwise wherever the player aimed it.
            int planted = GameHooks.PlaceRotation(player);
            // Any adjusting key holds the turn where it was, so scrolling to resize does not also
            // rotate the piece.
            int turnAfter = TurnAfter(turnBefore, planted, straighten, resizing || sharpening || widening,
                facts.Square, Settings.Turn.Value, out bool turnedByWheel);
            if (turnAfter != planted)
            {
                GameHooks.PlaceRotation(player) = turnAfter;
            }

            // Lining up takes the whole frame: the wheel sum is dropped and no resize or sharpen
            // follows.
            if (straighten)
            {
                wheelSum = 0f;
                Say(player, "Lined up with the world", false);
                return;
            }

            if (!resizing && !sharpening && !widening)
            {
                // With no adjusting key held, the wheel belongs to the game's own rotation, so the
                // sum is cleared rather than kept for later.
                wheelSum = 0f;

                // The turn of a square piece is announced when it changed.
                if (turnedByWheel)
                {
                    bool across = (Memory.For(prefab, facts).Chosen & Chosen.Across) != 0;
                    Say(player, string.Format("Turned {0:0.#}°", Turn.Shown(turnAfter, across)), false);
                }

                return;
            }

            // Notch is only read while a key is held; it returns 0 until the summed wheel passes
            // the threshold.
            int notch = Notch(ZInput.GetMouseScrollWheel());
            if (notch == 0)
            {
                return;
            }

            // Reported before the direction is reversed, so the wheel keys see that the wheel was
            // used whichever way it counts.
            WheelKeys.WheelTurned(player, resizing, sharpening, widening);

            if (Settings.ReverseWheel.Value)
            {
                notch = -notch;
            }

            Numbers numbers = Memory.For(prefab, facts);

            // Exactly one adjusting key must be held; with two or more held, the notch is used up
            // and nothing changes.
            if (resizing && !sharpening && !widening)
            {
                Resize(player, prefab, op.m_settings, facts, numbers, notch, now);
            }
            else if (sharpening && !resizing && !widening)
            {
                Sharpen(player, prefab, tool, facts, numbers, notch, now);
            }
            else if (widening && !resizing && !sharpening)
            {
                Rewiden(player, prefab, facts, numbers, notch, now);
            }
        }

        /// <summary>
        /// Where it points once this turn is settled — straight when the line‑up key is pressed, back
        /// where it was when an adjusting key is held, the doubled turn while 45° is asked for, and
        /// otherwise wherever the player aimed it.
        /// </summary>
        internal static int TurnAfter(int before, int after, bool straighten, bool keyHeld, bool square, TurnChoice choice,
            out bool turnedByWheel)
        {
            // A doubled step is only made for a single step of ±1, so a jump of several steps is
            // kept as it is.
            turnedByWheel = false;
            if (straighten)
            {
                return 0;
            }

            if (keyHeld)
            {
                return before;
            }

            // Example: before 3 and after 4 gives pressed 1; with 45° chosen on a square piece,
            // after becomes 5.
            int pressed = after - before;
            if (square && choice == TurnChoice.FortyFiveDegrees)
            {
                if (pressed == 1 || pressed == -1)
                {
                    after += pressed;
                }
            }

            // A turn is reported only for square pieces that moved, and never when the choice is
            // not to turn.
            turnedByWheel = square && pressed != 0 && choice != TurnChoice.DontTurn;
            return after;
        }

        /// <summary>Whether one of the keys that make the wheel useful is being held.</summary>
        internal static bool Adjusting(Player player)
        {
            // This mirrors the gates at the top of Frame, so it says "adjusting" only in the
            // frames where Frame would use the keys.
            if (!Module.IsOn || player != Player.m_localPlayer || !WheelRule.KeysAct(GameWheel.IsOpen()))
            {
                return false;
            }

            // Tree controls are checked first, so their keys count even when the piece in hand is
            // not terrain.
            if (Trees.TreeControls.Adjusting(player))
            {
                return true;
            }

            Piece piece = player.GetBuildTool()?.GetSelectedPiece();
            if (piece == null || piece.GetComponent<TerrainOp>() == null)
            {
                return false;
            }

            if (Settings.Held(Settings.RadiusKey) || Settings.Held(Settings.SharpnessKey))
            {
                return true;
            }

            Tool tool = Tool.Named(piece.gameObject.name);
            return WidthHeld(new Facts(piece.GetComponent<TerrainOp>().m_settings, tool, Settings.DigDepth.Value),
                Limits.Now, Settings.Held(SlopeTool.WidthKey));
        }

        /// <summary>
        /// Whether the width key is being held for this piece — only for one that may be a rectangle.
        /// </summary>
        internal static bool WidthHeld(Facts facts, Limits limits, bool keyHeld)
            => keyHeld && limits.AllowsRectangle(facts);

        /// <summary>Which way this piece rises to meet the ground, as its own keys are held down right now.</summary>
        internal static FlattenHeight FlattenChoice()
        {
            // The first held flatten key in the order of Settings.FlattenKeys wins; with none
            // held, the setting's own choice is used.
            foreach ((var key, var amount) in Settings.FlattenKeys)
            {
                if (WheelKeys.HeldForClick(key))
                {
                    return amount.Value;
                }
            }

            return Settings.FlattenTo.Value;
        }

        /// <summary>
        /// Whether a terrain piece is the one in hand while placing.
        /// </summary>
        internal static bool TerrainToolInHand(Player player)
        {
            if (player == null || player != Player.m_localPlayer || !player.InPlaceMode()
                || Hud.IsPieceSelectionVisible())
            {
                return false;
            }

            Piece piece = player.GetBuildTool()?.GetSelectedPiece();
            return piece != null && piece.GetComponent<TerrainOp>() != null;
        }

        /// <summary>What an amount of rise is called in the text said when it is changed.</summary>
        internal static string Describe(FlattenHeight choice) => choice switch
        {
            FlattenHeight.Pointed => "where you point",
            FlattenHeight.Lowest => "the lowest point",
            FlattenHeight.Highest => "the highest point",
            FlattenHeight.Median => "the median",
            FlattenHeight.Average => "the average",
            _ => "your feet",
        };

        /// <summary>Says which way a flattening piece rises, as it changes.</summary>
        private static void SayFlattenChoice(Player player, Tool tool)
        {
            if (tool == null || !tool.Flattens)
            {
                saidFlatten = null;
                return;
            }

            FlattenHeight choice = FlattenChoice();
            int taken = WheelKeys.Taken.Takes;
            // A change in the take count means the tool was just switched, and the new tool's
            // choice is not announced as a change.
            bool tookTool = taken != takesSeen;
            takesSeen = taken;

            // Nothing is said on the first frame after the choice was cleared, only when it
            // changes afterwards.
            if (saidFlatten.HasValue && saidFlatten.Value != choice && !tookTool)
            {
                Say(player, "Flatten to " + Describe(choice), false);
            }

            saidFlatten = choice;
        }

        /// <summary>How far it has been turned since the last click, and what a click counts as.</summary>
        internal static int Notch(float wheel)
        {
            // The wheel adds up across frames, and the sum is cleared each time a notch is
            // returned, so one notch never fires twice.
            wheelSum += wheel;

            if (wheelSum > NotchThreshold)
            {
                wheelSum = 0f;
                return 1;
            }

            if (wheelSum < -NotchThreshold)
            {
                wheelSum = 0f;
                return -1;
            }

            return 0;
        }

        /// <summary>
        /// How wide up or down, lined back to a step when the step is one — so turning the wheel
        /// always arrives at a whole step rather than wherever it started.
        /// </summary>
        internal static float NextRadius(float radius, int notch, float step, float largest)
        {
            float counted;
            // A step of zero or less leaves the radius as it was, apart from the clamp and
            // rounding below.
            if (step <= 0f)
            {
                counted = radius;
            }
            else
            {
                // The 1e-4 nudge stops a float just off a whole step from skipping one. Example:
                // radius 2.5, step 0.5, notch +1 gives floor(5)+1=6, so 3.0. Radius 2.7 with notch
                // −1 gives ceil(5.4)−1=5, so 2.5.
                double steps = (double)radius / step;
                counted = (float)((notch > 0 ? System.Math.Floor(steps + 1e-4) + notch
                    : System.Math.Ceiling(steps - 1e-4) + notch) * step);
            }

            // The lower bound is 0.5 even when the largest allowed is set below it; the result is
            // rounded to hundredths.
            counted = Mathf.Clamp(counted, 0.5f, System.Math.Max(0.5f, largest));
            return Mathf.Round(counted * 100f) / 100f;
        }

        /// <summary>"Radius 2.5 m · 5 m across".</summary>
        internal static string RadiusText(float radius)
            => "Radius " + radius.ToString("0.0#", System.Globalization.CultureInfo.CurrentCulture)
                + " m · " + (2f * radius).ToString("0.#", System.Globalization.CultureInfo.CurrentCulture) + " m across";

        /// <summary>The same for the painted part of a paint‑only piece.</summary>
        internal static string PaintRadiusText(float radius)
            => "Paint radius " + radius.ToString("0.0#", System.Globalization.CultureInfo.CurrentCulture)
                + " m · " + (2f * radius).ToString("0.#", System.Globalization.CultureInfo.CurrentCulture) + " m across";

        /// <summary>How far the paint reaches for a piece sized to <paramref name="reach"/>.</summary>
        internal static float PaintRadiusAt(TerrainOp.Settings settings, float reach)
            => RoundStroke.Of(settings, new Numbers { Radius = reach, Chosen = Chosen.Radius }, Vector3.zero, false).PaintRadius;

        /// <summary>"7 m" for a square, "7 × 5 m" for one that is longer one way than the other.</summary>
        internal static string SquareText(int points, float turn)
            => SquareText(points, points, turn);

        /// <param name="length">The narrow side, counted in points.</param>
        /// <param name="width">The wide side — the same number as <paramref name="length"/> for a square.</param>
        internal static string SquareText(int length, int width, float turn)
        {
            // Spacing depends on the turn. The size shown is (points−1)×spacing, so a single point
            // shows as 0 m.
            double spacing = Footprint.Spacing(turn);
            string narrow = ((length - 1) * spacing).ToString("0.#", System.Globalization.CultureInfo.CurrentCulture);

            if (length == width)
            {
                return string.Format("Square {0} × {1} · {2} m", length, length, narrow);
            }

            string wide = ((width - 1) * spacing).ToString("0.#", System.Globalization.CultureInfo.CurrentCulture);
            return string.Format("Rectangle {0} × {1} · {2} × {3} m", length, width, narrow, wide);
        }

        /// <summary>Another point up or down, lined back to a whole number of them and to be between one and the widest ever wanted.</summary>
        internal static int NextSide(int points, int notch, int largest)
            => Footprint.OddWithin(System.Math.Max(1, System.Math.Min(largest, points + 2 * notch)));

        private static void Resize(Player player, string prefab, TerrainOp.Settings settings, Facts facts, Numbers numbers, int notch, float now)
        {
            if (facts.Square)
            {
                if (!Settings.SquaresResize.Value)
                {
                    return;
                }

                int narrow = NextSide(numbers.Points, notch, Settings.LargestSquare.Value);

                // A square is given the same width, unless a width of its own was chosen.
                int wide = narrow;
                Memory.SetPoints(prefab, narrow, now);
                // A square is only made wider when a width was chosen for it. A width equal to its
                // length is stored as null, which makes it a plain square again.
                if ((numbers.Chosen & Chosen.Across) != 0)
                {
                    wide = NextSide(numbers.Width, notch, Settings.LargestSquare.Value);
                    Memory.SetWidth(prefab, wide == narrow ? (int?)null : wide, now);
                }

                Say(player, SquareText(narrow, wide, Turn.Effective(GameHooks.PlaceRotation(player))), false);
                return;
            }

            // The rim is taken off before stepping and added back after storing, so the steps
            // count the part inside the rim.
            float radius = NextRadius(numbers.Radius - facts.Rim, notch, Settings.RadiusStep.Value, Settings.LargestRadius.Value);
            Memory.SetRadius(prefab, radius + facts.Rim, now);
            Say(player, PaintOnly.AppliesTo(prefab)
                ? PaintRadiusText(PaintRadiusAt(settings, radius + facts.Rim))
                : RadiusText(radius), false);
        }

        /// <summary>Only the width of a rectangle, leaving its length where it was.</summary>
        private static void Rewiden(Player player, string prefab, Facts facts, Numbers numbers, int notch, float now)
        {
            // The width is left alone for pieces that may not be rectangles under the limits in
            // force now.
            if (!Limits.Now.AllowsRectangle(facts))
            {
                return;
            }

            int narrow = NextSide(numbers.Width, notch, Settings.LargestSquare.Value);
            // A width equal to the length is stored as null, so the piece falls back to a square.
            Memory.SetWidth(prefab, narrow == numbers.Points ? (int?)null : narrow, now);
            Say(player, SquareText(numbers.Points, narrow, Turn.Effective(GameHooks.PlaceRotation(player))), false);
        }

        private static void Sharpen(Player player, string prefab, Tool tool, Facts facts, Numbers numbers, int notch, float now)
        {
            // On a tool that lowers, the same key and the same wheel cut the ground lower with each notch.
            if (tool != null && tool.IsPrecisionLower)
            {
                // Lowering depth is kept as a negative lift. The depth shown runs from 0.01 to the
                // largest lift, and 0 is never reached.
                float depth = Mathf.Clamp(-numbers.Lift + notch * Settings.LiftStep.Value,
                    0.01f, Settings.LargestLift.Value);
                depth = Mathf.Round(depth * 100f) / 100f;
                Memory.SetLift(prefab, -depth, now);

                Say(player, "Depth " + depth.ToString("0.00", System.Globalization.CultureInfo.CurrentCulture) + " m", false);
                return;
            }

            // On one that raises, the same key and the same wheel change the height it lifts to,
            // and below the ground too when Settings.LiftCanDig allows it.
            if (tool != null && tool.IsPrecisionRaise)
            {
                float top = Settings.LargestLift.Value;
                // Below zero is only allowed when LiftCanDig is on; either way the value is
                // rounded to hundredths.
                float bottom = Settings.LiftCanDig.Value ? -top : 0f;
                float digsTo = Mathf.Clamp(numbers.Lift + notch * Settings.LiftStep.Value, bottom, top);
                digsTo = Mathf.Round(digsTo * 100f) / 100f;
                Memory.SetLift(prefab, digsTo, now);

                Say(player, digsTo < 0f
                    ? "Digs " + (-digsTo).ToString("0.00", System.Globalization.CultureInfo.CurrentCulture) + " m"
                    : "Lift " + digsTo.ToString("0.00", System.Globalization.CultureInfo.CurrentCulture) + " m", false);
                return;
            }

            if (!facts.CanSharpen)
            {
                return;
            }

            // Sharpness is kept between 0 and 100 and rounded to a whole percent.
            float sharpness = Mathf.Clamp(numbers.Sharpness + notch * Settings.SharpnessStep.Value, 0f, 100f);
            sharpness = Mathf.Round(sharpness);
            Memory.SetSharpness(prefab, sharpness, now);

            Say(player, facts.Slopes ? string.Format("Edge {0:0} % sharp", sharpness) : string.Format("Sharpness {0:0} %", sharpness), false);
        }

        private static void Say(Player player, string text, bool always = false)
        {
            switch (Settings.Messages.Value)
            {
                case MessageChoice.Centre:
                    DrareVex.Kit.Say.Center(text);
                    break;
                case MessageChoice.TopLeft:
                    DrareVex.Kit.Say.TopLeft(text, false);
                    break;
                default:
                    // With messages off, only the lines passed with always set, such as undo, are
                    // still shown in the centre.
                    if (always)
                    {
                        DrareVex.Kit.Say.Center(text);
                    }
                    break;
            }
        }

        /// <summary>Saves what is pending after a lull, and forgets them for good once nothing is being placed.</summary>
        internal static void Tick()
        {
            float now = Time.unscaledTime;
            Player player = Player.m_localPlayer;
            bool building = player != null && player.InPlaceMode();

            // Leaving build mode forgets every choice when remembering is off, and the forgetting
            // comes before the forced write.
            if (wasBuilding && !building && !Settings.Remember.Value)
            {
                Memory.ForgetAll(now);
            }

            if (wasBuilding && !building)
            {
                // A write is forced on leaving build mode; the unforced write below each tick
                // waits until it is due.
                Memory.WriteIfDue(now, true);
            }

            wasBuilding = building;

            Memory.WriteIfDue(now, false);
            Undo.Trim();
            WheelKeys.Tick(player);
            PaintOnly.Tick(player);
            SlopeTool.Tick(player);
        }
    }
}
