using System.Collections.Generic;

namespace HouseTrained.Fight
{
    // What fighting keeps on records: the Attack word a player said last, and the list of
    // creatures after him, each written to bytes and read back.
    internal static class FightRecords
    {
        /// <summary>The player's last Attack word, on his record.</summary>
        internal static readonly int SicHash = "modprojects.housetrained.sic".GetStableHashCode();

        /// <summary>The creatures after the player, on his record.</summary>
        internal static readonly int ThreatsHash = "modprojects.housetrained.threats".GetStableHashCode();

        private const int Format = 1;

        internal static byte[] WriteSic(SicCommand command)
        {
            var pkg = new ZPackage();
            pkg.Write(Format);
            pkg.Write(command.Seq);
            pkg.Write(command.Target);
            return pkg.GetArray();
        }

        /// <summary>Reads a word back; false (and no word) for bytes that aren't one.</summary>
        internal static bool ReadSic(byte[] bytes, out SicCommand command)
        {
            command = new SicCommand(0L, ZDOID.None);
            if (bytes == null || bytes.Length == 0) return false;
            try
            {
                var pkg = new ZPackage(bytes);
                if (pkg.ReadInt() != Format) return false;
                var seq = pkg.ReadLong();
                command = new SicCommand(seq, pkg.ReadZDOID());
                return true;
            }
            catch (System.Exception)
            {
                return false;
            }
        }

        internal static byte[] WriteThreats(List<Threat> threats)
        {
            var pkg = new ZPackage();
            pkg.Write(Format);
            pkg.Write(threats.Count);
            foreach (var threat in threats)
            {
                pkg.Write(threat.Who);
                pkg.Write(threat.AttackedAt);
                pkg.Write(threat.TargetedAt);
            }
            return pkg.GetArray();
        }

        /// <summary>Fills the list from the bytes; empty for none or for bytes that aren't a list.</summary>
        internal static void ReadThreats(byte[] bytes, List<Threat> into)
        {
            into.Clear();
            if (bytes == null || bytes.Length == 0) return;
            try
            {
                var pkg = new ZPackage(bytes);
                if (pkg.ReadInt() != Format) return;
                var count = pkg.ReadInt();
                for (var i = 0; i < count; i++)
                    into.Add(new Threat { Who = pkg.ReadZDOID(), AttackedAt = pkg.ReadDouble(), TargetedAt = pkg.ReadDouble() });
            }
            catch (System.Exception)
            {
                into.Clear();
            }
        }

        /// <summary>
        /// Notes a creature hitting (attacked) or going for the player now. True when the list
        /// changed in a way worth sending: a new creature, a hit, or one newly after him. At most
        /// <paramref name="most"/> are kept; the one heard of longest ago makes room.
        /// </summary>
        internal static bool Note(List<Threat> list, ZDOID who, bool attacked, double now, int most)
        {
            if (who.IsNone()) return false;
            for (var i = 0; i < list.Count; i++)
            {
                if (list[i].Who != who) continue;
                var threat = list[i];
                var fresh = attacked || double.IsNaN(threat.TargetedAt);
                if (attacked) threat.AttackedAt = now;
                else threat.TargetedAt = now;
                list[i] = threat;
                return fresh;
            }
            if (list.Count >= most && most > 0)
            {
                var oldest = 0;
                for (var i = 1; i < list.Count; i++)
                    if (Latest(list[i]) < Latest(list[oldest])) oldest = i;
                list.RemoveAt(oldest);
            }
            list.Add(new Threat
            {
                Who = who,
                AttackedAt = attacked ? now : double.NaN,
                TargetedAt = attacked ? double.NaN : now,
            });
            return true;
        }

        /// <summary>
        /// Wears the list off: a creature no longer after him for <paramref name="targetKeep"/>
        /// seconds stops counting as after him, and one neither hitting nor after him for
        /// <paramref name="keep"/> seconds is dropped. True when anything changed.
        /// </summary>
        internal static bool Prune(List<Threat> list, double now, double keep, double targetKeep)
        {
            var changed = false;
            for (var i = list.Count - 1; i >= 0; i--)
            {
                var threat = list[i];
                if (!double.IsNaN(threat.TargetedAt) && (now - threat.TargetedAt > targetKeep || now < threat.TargetedAt))
                {
                    threat.TargetedAt = double.NaN;
                    list[i] = threat;
                    changed = true;
                }
                var attacked = !double.IsNaN(threat.AttackedAt) && now - threat.AttackedAt <= keep && now >= threat.AttackedAt;
                if (!attacked && double.IsNaN(threat.TargetedAt))
                {
                    list.RemoveAt(i);
                    changed = true;
                }
            }
            return changed;
        }

        private static double Latest(Threat threat)
        {
            var a = double.IsNaN(threat.AttackedAt) ? double.NegativeInfinity : threat.AttackedAt;
            var t = double.IsNaN(threat.TargetedAt) ? double.NegativeInfinity : threat.TargetedAt;
            return a > t ? a : t;
        }
    }
}
