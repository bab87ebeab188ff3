using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;

namespace UseCase
{
  // what TimedTorchesStayLit keeps lit, read from that mod's own config entries when it is installed
  internal static class TorchesStayLit
  {
    internal const string Guid = "TorchKeeper.TimedTorchesStayLit";
    private static readonly (string entry, string prefab)[] Switches = new[]
    {
      ("Wall Torch Stay Lit", "piece_walltorch"),
      ("Metal Torch Stay Lit", "piece_groundtorch"),
      ("Wood Torch Stay Lit", "piece_groundtorch_wood"),
      ("Green Torch Stay Lit", "piece_groundtorch_green"),
      ("Blue Torch Stay Lit", "piece_groundtorch_blue"),
      ("Floor Brazier Stay Lit", "piece_brazierfloor01"),
      ("Ceiling Brazier Stay Lit", "piece_brazierceiling01"),
      ("Jackoturnip Stay Lit", "piece_jackoturnip"),
    };

    // what was kept when this was last read, by prefab name; empty with the other absent or off
    private static HashSet<string> kept = new HashSet<string>(StringComparer.Ordinal);

    // reads the other mod's switches from its own config file
    internal static void Read()
    {
      HashSet<string> set = new HashSet<string>(StringComparer.Ordinal);
      try
      {
        // Only an installed and loaded plugin is read; otherwise the set stays empty and nothing
        // counts as kept.
        if (Chainloader.PluginInfos.TryGetValue(Guid, out PluginInfo other) && other?.Instance != null)
        {
          ConfigFile file = other.Instance.Config;
          // A missing master switch counts as on; only an existing switch set off turns the whole
          // reading off.
          if (!file.TryGetEntry("", "Mod Enabled", out ConfigEntry<bool> master) || master.Value)
          {
            foreach ((string entryName, string prefab) in Switches)
            {
              if (file.TryGetEntry("Stay Lit", entryName, out ConfigEntry<bool> entry) && entry.Value)
              {
                set.Add(prefab);
              }
            }
            if (file.TryGetEntry("Custom", "Custom Items Stay Lit",
                                 out ConfigEntry<string> custom) && !string.IsNullOrEmpty(custom.Value))
            {
              // Custom names are added as written, only trimmed, and matched case-sensitively
              // against prefab names.
              foreach (string one in custom.Value.Split(','))
              {
                string name = one.Trim();
                if (name.Length > 0)
                {
                  set.Add(name);
                }
              }
            }
          }
        }
      }
      catch (Exception)
      {
        set.Clear();                  // no answer to read, which is what keeping nothing means
      }
      // The new set replaces the old in one assignment, so Keeps never sees a half-filled set.
      kept = set;
    }

    internal static bool Keeps(string prefab) => prefab != null && kept.Contains(prefab);
  }
}
