using System;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using UnityEngine;

namespace DrareVex.HoarstoneGround
{
	// Where the hoarstone settlements are, asked either of a source handed in directly or of the
	// separate Hoarstone plugin, found by its id and read through reflection.
	internal static class Ground
	{
		/// <summary>
		/// The id the plugin is looked up by in the loaded plugin list; a plugin under any other id
		/// is never found.
		/// </summary>
		internal const string ModuleGuid  = "modprojects.hoarstone";
		internal const int WithAHoarstone = 1;
		internal const int WithoutAHoarstone = 2;

		internal const string OnProperty     = "GroundOn";
		internal const string InsideMethod    = "GroundInside";
		internal const string StoneMethod     = "GroundNearestStone";

		/// <summary>
		/// A provided source takes precedence over the plugin in every query, even when it reports
		/// off.
		/// </summary>
		private static IGroundSource local;
		private static BaseUnityPlugin single;
		private static PropertyInfo singleOn;
		private static InsideCall singleInside;
		private static StoneCall singleStone;
		/// <summary>
		/// The plugin instance whose members did not bind; the same instance is not tried again,
		/// but a different one found later is.
		/// </summary>
		private static BaseUnityPlugin refused;
		private static bool toldOld;

		// Where to report that the installed plugin could not be used.
		internal static Action<string> Warn { get; set; }

		// A source handed in here is asked in place of looking for the plugin.
		internal static void Provide(IGroundSource source)
		{
			local = source;
		}

		internal static IGroundSource Local
		{
			get { return local; }
		}

		// A source that throws while asked counts as off.
		internal enum Standing { NotInstalled, Off, On }
		internal static Standing Now
		{
			get
			{
				if (local != null)
				{
					// Only a source handed in is asked through Guarded; Inside and NearestStone
					// call it unguarded.
					return Guarded(() => local.On) ? Standing.On : Standing.Off;
				}
				if (!FindSingle())
				{
					return Standing.NotInstalled;
				}
				// A value that is not a boxed bool, or a getter that throws, reads as off.
				return Guarded(() => singleOn.GetValue(single) is bool on && on) ? Standing.On : Standing.Off;
			}
		}

		private delegate bool InsideCall(Vector3 point, int layers);
		private delegate bool StoneCall(Vector3 from, float within, out Vector3 stone);

		internal static bool Inside(Vector3 point, int layers)
		{
			if (local != null)
			{
				// An off source never answers Inside, so nothing is inside while it is off.
				return local.On && local.Inside(point, layers);
			}
			return FindSingle() && singleInside(point, layers);
		}

		// The nearest hoarstone within the given range; the point itself when there is none.
		internal static bool NearestStone(Vector3 from, float within, out Vector3 stone)
		{
			// Set first so an out value exists on every path, including not installed and off.
			stone = from;
			if (local != null)
			{
				return local.On && local.NearestStone(from, within, out stone);
			}
			return FindSingle() && singleStone(from, within, out stone);
		}

		private static bool Guarded(Func<bool> ask)
		{
			try
			{
				return ask();
			}
			catch (Exception)
			{
				return false;
			}
		}

		// Finds the plugin once and binds its members; a plugin without them is refused and
		// reported a single time.
		private static bool FindSingle()
		{
			// The On property is assigned last on success, so its presence means all three members
			// are bound.
			if (singleOn != null)
			{
				return true;
			}
			BaseUnityPlugin found;
			try
			{
				found = FindPlugin(ModuleGuid);
			}
			catch (Exception)
			{
				found = null;
			}
			// Compared as object so Unity's overloaded equality on a destroyed plugin does not
			// affect the check.
			if ((object)found == null || (object)found == refused)
			{
				return false;
			}
			Type plugin = found.GetType();
			try
			{
				PropertyInfo on = plugin.GetProperty(OnProperty, BindingFlags.Public | BindingFlags.Instance);
				MethodInfo inside = plugin.GetMethod(InsideMethod, BindingFlags.Public | BindingFlags.Instance,
					null, new Type[] { typeof(Vector3), typeof(int) }, null);
				MethodInfo stone = plugin.GetMethod(StoneMethod, BindingFlags.Public | BindingFlags.Instance,
					null, new Type[] { typeof(Vector3), typeof(float), typeof(Vector3).MakeByRefType() }, null);
				// All three members must be present with bool results; a partial match binds
				// nothing.
				if (on != null && on.PropertyType == typeof(bool)
					&& inside != null && inside.ReturnType == typeof(bool)
					&& stone != null && stone.ReturnType == typeof(bool))
				{
					singleInside = (InsideCall)Delegate.CreateDelegate(typeof(InsideCall), found, inside);
					singleStone = (StoneCall)Delegate.CreateDelegate(typeof(StoneCall), found, stone);
					single = found;
					singleOn = on;
					return true;
				}
			}
			catch (Exception)
			{
			}
			// Reached both when a member is missing and when binding throws.
			refused = found;
			// Warns once per run, even if later plugin instances are refused too.
			if (!toldOld)
			{
				toldOld = true;
				Warn?.Invoke("Hoarstone (its own release) is too old to say where its settlements" +
					" are, so tames can't keep to its ground; update it, or use telsalix's" +
					" QoL Pack.");
			}
			return false;
		}

		// The lookup of a loaded plugin by its id, replaceable so it can run without BepInEx.
		internal static Func<string, BaseUnityPlugin> FindPlugin = guid =>
		{
			PluginInfo info;
			// A registered entry with no instance counts as not installed.
			return Chainloader.PluginInfos.TryGetValue(guid, out info) ? info?.Instance : null;
		};
	}
}
