/*
 * Exercises the Grand Entrance module in a fresh test world by building gates, pressing keys frame
 * by frame and reading which doors end up open, and calls the DoorRules helpers directly for the
 * distance, name and state checks. Row puts the world in place before the gates, and Press waits
 * after each key so the doors have changed before Open reads them. Settings are changed between
 * presses and show up on the next press. Each test leaves the doors in a known state before it
 * asserts again.
 */
using System.Linq;
using BepInEx.Configuration;
using DrareVex.Kit;
using GrandEntrance;
using UnityEngine;
using Xunit;

namespace DrareVex.Tests
{
    public class GrandEntranceTests
    {
        private const string Section = "Grand Entrance";

        /// <summary>
        /// Every setting of this module sits under the one section, so only the key varies from
        /// call to call.
        /// </summary>
        private static ConfigEntry<T> Setting<T>(string key) => Pack.Setting<T>(Section, key);

        /// <summary>
        /// Builds a door at (x, 1, z) with a ZNetView and a 2 × 2 × 0.2 m box collider. Its name is
        /// the prefab name plus the suffix Unity gives instantiated copies, so it reads as that
        /// prefab's door.
        /// </summary>
        private static Door Gate(float x, float z = 2f, string prefab = "darkwood_gate")
        {
            GameObject go = new GameObject(prefab + "(Clone)", typeof(ZNetView));
            go.transform.position = new Vector3(x, 1f, z);
            go.AddComponent<BoxCollider>().size = new Vector3(2f, 2f, 0.2f);
            return go.AddComponent<Door>();
        }

        /// <summary>Three darkwood gates in a row 2 m apart, the player pointing at the middle one.</summary>
        private static Door[] Row()
        {
            // The world is made first so the gates are created in it; the two frames that follow
            // let them start before any key is pressed.
            Pack.NewWorld();
            Door[] row = { Gate(-2f), Gate(0f), Gate(2f) };
            Engine.Frames(2);
            return row;
        }

        /// <summary>
        /// Results keep the order the doors were passed in, so the asserts compare gate by gate.
        /// </summary>
        private static bool[] Open(params Door[] doors) => doors.Select(door => door.IsOpen()).ToArray();

        /// <summary>
        /// Shift is let go only after two frames, while the key press is still being read together
        /// with it. The 1.2 s afterwards lets the doors change state before the next check or
        /// press.
        /// </summary>
        private static void Press(KeyCode key, bool shift = false)
        {
            if (shift) Input.Hold(KeyCode.LeftShift);
            Input.Press(key);
            Engine.Frames(2);
            if (shift) Input.Release(KeyCode.LeftShift);
            Engine.Seconds(1.2f);
        }

        [Fact]
        public void GrandEntranceStartsActiveWithNoMissingPart()
        {
            Pack.NewWorld();
            ModuleHost host = Pack.Host(Section);
            Assert.True(host.Active);
            Assert.True(host.IsOn);
            string log = Pack.LogSince(0);
            // The ready line must be logged, and no warning tagged with this module may appear.
            Assert.Contains("Grand Entrance 0.1.0 is ready.", log);
            Assert.DoesNotContain("[Warning:Grand Entrance]", log);
        }

        [Fact]
        public void ShiftEOpensThePointedGateAndTheGatesBesideItAndClosesThemAgain()
        {
            Door[] row = Row();
            // The game's own E: only the gate pointed at.
            Press(KeyCode.E);
            Assert.Equal(new[] { false, true, false }, Open(row));
            // A second plain E closes the middle gate, so the shift presses start from all three
            // closed.
            Press(KeyCode.E);
            Press(KeyCode.E, shift: true);
            Assert.Equal(new[] { true, true, true }, Open(row));
            Press(KeyCode.E, shift: true);
            Assert.Equal(new[] { false, false, false }, Open(row));

            // Switched off, the key is the game's E alone.
            Setting<bool>("Enabled").Value = false;
            // With the module off, shift E acts as the game's E and toggles only the middle gate,
            // giving false, true, false.
            Press(KeyCode.E, shift: true);
            Assert.Equal(new[] { false, true, false }, Open(row));
        }

        [Fact]
        public void AKeyWhoseMainKeyIsNotTheGamesEPressesThroughTheGame()
        {
            Door[] row = Row();
            Setting<KeyboardShortcut>("Key").Value = new KeyboardShortcut(KeyCode.V);
            Press(KeyCode.V);
            // The module carries out the press itself here, and all three gates open.
            Assert.Equal(new[] { true, true, true }, Open(row));
            // Not while the inventory is open.
            InventoryGui.instance.Show(null);
            Press(KeyCode.V);
            // Still all open: with the inventory showing, the press changed nothing.
            Assert.Equal(new[] { true, true, true }, Open(row));
        }

        [Fact]
        public void OnlyListedGatesOfTheSameKindWithinRangeThatAreFreeToMoveGoAlong()
        {
            Door[] row = Row();
            // far is 6 m from the middle gate, past the radius the test later restores to 4 m.
            // other is a different prefab, and locked is given a key item on the next line.
            Door far = Gate(6f), other = Gate(-4f, 2f, "wood_gate"), locked = Gate(0f, 4f);
            locked.m_keyItem = StandInWorld.MakeItem("CryptKey", "$item_cryptkey", 1);
            Engine.Frame();
            Press(KeyCode.E, shift: true);
            Assert.Equal(new[] { true, true, true }, Open(row));
            Assert.Equal(new[] { false, false, false }, Open(far, other, locked));
            Press(KeyCode.E, shift: true);
            // At 6 m the gate at x = 6 now lies in range of the middle gate and opens with the
            // row.
            Setting<float>("Radius").Value = 6f;
            Press(KeyCode.E, shift: true);
            Assert.True(far.IsOpen());
            Press(KeyCode.E, shift: true);
            Setting<float>("Radius").Value = 4f;

            // With only the same state, a gate already open stays open; without, it closes as the others open.
            row[0].Interact(Player.m_localPlayer, false, false);
            // Waiting lets the hand-opened gate finish before the shift press, which then sees it
            // as already open.
            Engine.Seconds(1.2f);
            Press(KeyCode.E, shift: true);
            Assert.Equal(new[] { true, true, true }, Open(row));
            Press(KeyCode.E, shift: true);
            Assert.Equal(new[] { false, false, false }, Open(row));
            row[0].Interact(Player.m_localPlayer, false, false);
            Engine.Seconds(1.2f);
            Setting<bool>("SameStateOnly").Value = false;
            Press(KeyCode.E, shift: true);
            // With SameStateOnly off, row[0] starts open and is toggled shut, while the other two
            // open.
            Assert.Equal(new[] { false, true, true }, Open(row));

            // A gate under another's ward stays; a gate not on the list moves alone.
            PrivateArea ward = new GameObject("guard_stone").AddComponent<PrivateArea>();
            ward.transform.position = new Vector3(6f, 0f, 2f);
            // The ward at x = 6 reaches 4.5 m, so row[2] at x = 2, which is 4 m away, is under it
            // and stays open. row[0] and row[1], 8 and 6 m away, toggle to true and false.
            ward.m_radius = 4.5f;
            Press(KeyCode.E, shift: true);
            Assert.Equal(new[] { true, false, true }, Open(row));
            // With only wood_gate listed, the darkwood gates no longer go along, so only the
            // pointed middle gate toggles, from false to true.
            Setting<string>("Doors").Value = "wood_gate";
            Press(KeyCode.E, shift: true);
            Assert.Equal(new[] { true, true, true }, Open(row));
        }

        [Fact]
        public void ADoorGoesAlongWithinTheRangeAndItsToleranceOnlyWhenItCanMove()
        {
            DoorFacts pressed = new DoorFacts { Prefab = "darkwood_gate", Ready = true, WardAllows = true };
            DoorFacts other = pressed;
            other.X = 4.04f;
            // With the radius at 4 m, 4.04 m passes and 4.06 m does not, so the tolerance lies
            // between 0.04 and 0.06 m.
            Assert.True(DoorRules.Moves(pressed, other, 4f, true));
            other.X = 4.06f;
            Assert.False(DoorRules.Moves(pressed, other, 4f, true));
            other.X = 2f;
            // A radius of 0 moves no other door, even at 2 m.
            Assert.False(DoorRules.Moves(pressed, other, 0f, true));
            // Prefab names must match exactly here, including case.
            Assert.False(DoorRules.Moves(pressed, new DoorFacts { Prefab = "Darkwood_Gate", Ready = true, WardAllows = true }, 4f, true));
            other.Ready = false;
            Assert.False(DoorRules.Moves(pressed, other, 4f, true));
            other.Ready = true;
            other.StaysOpen = true;
            Assert.False(DoorRules.Moves(pressed, other, 4f, true));
            // A door that needs a key does not move even when pressed.
            Assert.False(DoorRules.PressMoves(new DoorFacts { Ready = true, WardAllows = true, NeedsKey = true }));
            // Commas, semicolons, newlines and surrounding spaces all separate names, and the
            // empty entry at the end is dropped. Order isn't relied on.
            Assert.Equal(new[] { "a", "b", "c" }, DoorRules.Names("a, b;c\n").OrderBy(name => name));
            // Listed compares names ignoring case, unlike the prefab check in Moves.
            Assert.True(DoorRules.Listed("darkwood_gate; wood_gate", "Wood_Gate"));
        }
    }
}
