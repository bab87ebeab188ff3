/*
 * Places keys and mouse buttons on a grid measured in key-widths so a board can be drawn. Of
 * builds a desktop board, with or without the number pad, or a laptop board once for each
 * KeyboardKind, adds the mouse, and caches the result. Board keys are stored in board coordinates,
 * while mouse buttons keep coordinates relative to the mouse and are moved beside the board only
 * when TryGet hands one out.
 */
using System.Collections.Generic;
using UnityEngine;

namespace SpareKeys
{
	// A key and the space it sits in, in key-widths, measured from the top of the block
	internal readonly struct KeySpot
	{
		internal readonly int Id;
		internal readonly float X, Y, W, H;

		internal KeySpot(int id, float x, float y, float w = 1f, float h = 1f)
		{
			Id = id;
			X = x;
			Y = y;
			W = w;
			H = h;
		}

		internal float MiddleX
		{
			get
			{
				return X + W / 2f;
			}
		}

		internal float MiddleY
		{
			get
			{
				return Y + H / 2f;
			}
		}
	}

	internal sealed class Layout
	{
		private static readonly Dictionary<KeyboardKind, Layout> made = new Dictionary<KeyboardKind, Layout>();

		// Made once for each kind
		internal static Layout Of(KeyboardKind kind)
		{
			Layout layout;
			if (!made.TryGetValue(kind, out layout))
			{
				// Only Laptop gets the laptop board; Full gets a desktop board with the number
				// pad, and any other kind a desktop board without it.
				layout = kind == KeyboardKind.Laptop ? Laptop() : Desktop(kind == KeyboardKind.Full);
				layout.AddMouse();
				made[kind] = layout;
			}
			return layout;
		}

		internal readonly List<KeySpot> Keys = new List<KeySpot>();

		// the mouse's buttons, in the mouse's own coordinates
		internal readonly List<KeySpot> Mouse = new List<KeySpot>();

		// the gap, in key-widths, between the board and the mouse
		internal const float MouseGap = 0.75f;

		// the mouse's body, in its own coordinates
		internal static readonly Rect MouseBody = new Rect(0.6f, 1.6f, 3f, 3f);

		// the mouse's size, in key-widths
		internal const float MouseWidth = 3.6f, MouseHeight = 4.6f;

		/// <summary>
		/// The board's extent, set by Desktop or Laptop; Width also places the mouse, which TryGet
		/// puts MouseGap to its right.
		/// </summary>
		internal float Width, Height;

		// The spot a key is drawn at, or false if it is not on this keyboard
		internal bool TryGet(int id, out KeySpot spot)
		{
			// Searches the board first, then the mouse, and the first spot with the id wins.
			foreach (KeySpot candidate in Keys)
			{
				if (candidate.Id != id) continue;
				spot = candidate;
				return true;
			}
			foreach (KeySpot candidate in Mouse)
			{
				if (candidate.Id != id) continue;
				// the mouse sits right of the board, across the gap and 1.25 down
				spot = new KeySpot(candidate.Id, Width + MouseGap + candidate.X, candidate.Y + 1.25f, candidate.W, candidate.H);
				// E.g. Mouse0 on a desktop board without a pad, Width 18.25, lands at x 18.25 +
				// 0.75 + 0.6 = 19.6 and y 0 + 1.25.
				return true;
			}
			spot = default(KeySpot);
			return false;
		}

		private void Add(KeyCode code, float x, float y, float w = 1f, float h = 1f)
		{
			Keys.Add(new KeySpot((int)code, x, y, w, h));
		}

		// A run of one-wide letter keys, from x to the right
		private void Row(string letters, float x, float y)
		{
			// Each letter is one wide, so a row of n letters ends at x + n, where MainBlock puts
			// the next key.
			foreach (char letter in letters)
			{
				Add((KeyCode)char.ToLowerInvariant(letter), x, y);
				x += 1f;
			}
		}

		// The mouse's buttons and side buttons
		private void AddMouse()
		{
			// The left and right buttons each take 1.2 of the body's 3-wide top, with the middle
			// button at 1.8 to 2.4 between them, so the three meet without gaps; the side buttons
			// sit at the left edge.
			Mouse.Add(new KeySpot((int)KeyCode.Mouse0, 0.6f, 0f, 1.2f, 1.6f));
			Mouse.Add(new KeySpot((int)KeyCode.Mouse2, 1.8f, 0.3f, 0.6f, 1f));
			Mouse.Add(new KeySpot((int)KeyCode.Mouse1, 2.4f, 0f, 1.2f, 1.6f));
			Mouse.Add(new KeySpot((int)KeyCode.Mouse3, 0f, 1.9f, 0.5f, 0.9f));
			Mouse.Add(new KeySpot((int)KeyCode.Mouse4, 0f, 2.9f, 0.5f, 0.9f));
		}

		private void Digits(float y)
		{
			Add(KeyCode.BackQuote, 0f, y);
			for (int digit = 1; digit <= 9; digit++)
				Add((KeyCode)('0' + digit), digit, y);
			Add(KeyCode.Alpha0, 10f, y);
			Add(KeyCode.Minus, 11f, y);
			Add(KeyCode.Equals, 12f, y);
			Add(KeyCode.Backspace, 13f, y, 2f);
		}

		// Digits, the letter rows and the left shift, at x 0..15 from top
		private void MainBlock(float top)
		{
			// The tab row adds up to 15 key-widths, as 1.5 + 10 + 1 + 1 + 1.5, and so does the
			// home row, as 1.75 + 9 + 1 + 1 + 2.25; the shift row stops at 12.25, for the caller
			// to finish with its right shift.
			Digits(top);
			Add(KeyCode.Tab, 0f, top + 1f, 1.5f);
			Row("QWERTYUIOP", 1.5f, top + 1f);
			Add(KeyCode.LeftBracket, 11.5f, top + 1f);
			Add(KeyCode.RightBracket, 12.5f, top + 1f);
			Add(KeyCode.Backslash, 13.5f, top + 1f, 1.5f);

			Add(KeyCode.CapsLock, 0f, top + 2f, 1.75f);
			Row("ASDFGHJKL", 1.75f, top + 2f);
			Add(KeyCode.Semicolon, 10.75f, top + 2f);
			Add(KeyCode.Quote, 11.75f, top + 2f);
			Add(KeyCode.Return, 12.75f, top + 2f, 2.25f);

			Add(KeyCode.LeftShift, 0f, top + 3f, 2.25f);
			Row("ZXCVBNM", 2.25f, top + 3f);
			Add(KeyCode.Comma, 9.25f, top + 3f);
			Add(KeyCode.Period, 10.25f, top + 3f);
			Add(KeyCode.Slash, 11.25f, top + 3f);
		}

		// A desktop board, with the number pad when asked for
		private static Layout Desktop(bool numberPad)
		{
			Layout layout = new Layout();

			layout.Add(KeyCode.Escape, 0f, 0f);
			// F keys in three groups of four with half-key gaps: F1..F4 at 2..5, F5..F8 at
			// 6.5..9.5, F9..F12 at 11..14.
			float[] columns = { 2, 3, 4, 5, 6.5f, 7.5f, 8.5f, 9.5f, 11, 12, 13, 14 };
			for (int fKey = 0; fKey < 12; fKey++)
				layout.Add((KeyCode)(282 + fKey), columns[fKey], 0f);
			layout.Add(KeyCode.Print, 15.25f, 0f);
			layout.Add(KeyCode.ScrollLock, 16.25f, 0f);
			layout.Add(KeyCode.Pause, 17.25f, 0f);

			layout.MainBlock(1.25f);

			layout.Add(KeyCode.RightShift, 12.25f, 4.25f, 2.75f);

			// the bottom row
			float bottom = 5.25f;
			layout.Add(KeyCode.LeftControl, 0f, bottom, 1.25f);
			layout.Add(KeyCode.LeftWindows, 1.25f, bottom, 1.25f);
			layout.Add(KeyCode.LeftAlt, 2.5f, bottom, 1.25f);
			layout.Add(KeyCode.Space, 3.75f, bottom, 6.25f);
			layout.Add(KeyCode.RightAlt, 10f, bottom, 1.25f);
			layout.Add(KeyCode.RightWindows, 11.25f, bottom, 1.25f);
			layout.Add(KeyCode.Menu, 12.5f, bottom, 1.25f);
			layout.Add(KeyCode.RightControl, 13.75f, bottom, 1.25f);

			// The navigation cluster sits a quarter key right of the 15-wide main block, at 15.25
			// to 18.25, which sets Width.
			layout.Add(KeyCode.Insert, 15.25f, 1.25f);
			layout.Add(KeyCode.Home, 16.25f, 1.25f);
			layout.Add(KeyCode.PageUp, 17.25f, 1.25f);
			layout.Add(KeyCode.Delete, 15.25f, 2.25f);
			layout.Add(KeyCode.End, 16.25f, 2.25f);
			layout.Add(KeyCode.PageDown, 17.25f, 2.25f);
			layout.Add(KeyCode.UpArrow, 16.25f, 4.25f);
			layout.Add(KeyCode.LeftArrow, 15.25f, bottom);
			layout.Add(KeyCode.DownArrow, 16.25f, bottom);
			layout.Add(KeyCode.RightArrow, 17.25f, bottom);
			layout.Width = 18.25f;

			if (numberPad)
			{
				// The number pad starts at 18.5; Plus and Enter are two rows tall and Keypad0 two
				// keys wide, widening the board to 22.5.
				layout.Add(KeyCode.Numlock, 18.5f, 1.25f);
				layout.Add(KeyCode.KeypadDivide, 19.5f, 1.25f);
				layout.Add(KeyCode.KeypadMultiply, 20.5f, 1.25f);
				layout.Add(KeyCode.KeypadMinus, 21.5f, 1.25f);
				layout.Add(KeyCode.Keypad7, 18.5f, 2.25f);
				layout.Add(KeyCode.Keypad8, 19.5f, 2.25f);
				layout.Add(KeyCode.Keypad9, 20.5f, 2.25f);
				layout.Add(KeyCode.KeypadPlus, 21.5f, 2.25f, 1f, 2f);
				layout.Add(KeyCode.Keypad4, 18.5f, 3.25f);
				layout.Add(KeyCode.Keypad5, 19.5f, 3.25f);
				layout.Add(KeyCode.Keypad6, 20.5f, 3.25f);
				layout.Add(KeyCode.Keypad1, 18.5f, 4.25f);
				layout.Add(KeyCode.Keypad2, 19.5f, 4.25f);
				layout.Add(KeyCode.Keypad3, 20.5f, 4.25f);
				layout.Add(KeyCode.KeypadEnter, 21.5f, 4.25f, 1f, 2f);
				layout.Add(KeyCode.Keypad0, 18.5f, bottom, 2f);
				layout.Add(KeyCode.KeypadPeriod, 20.5f, bottom);
				layout.Width = 22.5f;
			}

			layout.Height = bottom + 1f;
			return layout;
		}

		// A laptop board: the function row beside Escape, and no number pad
		private static Layout Laptop()
		{
			Layout layout = new Layout();

			layout.Add(KeyCode.Escape, 0f, 0f);
			for (int number = 1; number <= 12; number++)
				layout.Add((KeyCode)(282 + number - 1), number, 0f);
			layout.Add(KeyCode.Insert, 13f, 0f);
			layout.Add(KeyCode.Delete, 14f, 0f);

			layout.MainBlock(1f);

			// This key's width is MouseGap, 0.75, which ends it at 13 where Up starts; changing
			// MouseGap also changes this key.
			layout.Add(KeyCode.RightShift, 12.25f, 4f, MouseGap);
			layout.Add(KeyCode.UpArrow, 13f, 4f);

			float bottom = 5f;
			layout.Add(KeyCode.LeftControl, 0f, bottom, 1.25f);
			layout.Add(KeyCode.LeftWindows, 1.25f, bottom);
			layout.Add(KeyCode.LeftAlt, 2.25f, bottom, 1.25f);
			layout.Add(KeyCode.Space, 3.5f, bottom, 5.5f);
			layout.Add(KeyCode.RightAlt, 9f, bottom);
			layout.Add(KeyCode.Menu, 10f, bottom);
			layout.Add(KeyCode.RightControl, 11f, bottom);
			layout.Add(KeyCode.LeftArrow, 12f, bottom);
			layout.Add(KeyCode.DownArrow, 13f, bottom);
			layout.Add(KeyCode.RightArrow, 14f, bottom);
			// Home, Page Up, Page Down and End stack in one column right of the board, which sets
			// Width to 16.25.
			layout.Add(KeyCode.Home, 15.25f, 1f);
			layout.Add(KeyCode.PageUp, 15.25f, 2f);
			layout.Add(KeyCode.PageDown, 15.25f, 3f);
			layout.Add(KeyCode.End, 15.25f, 4f);

			layout.Width = 16.25f;
			layout.Height = bottom + 1;
			return layout;
		}
	}
}
