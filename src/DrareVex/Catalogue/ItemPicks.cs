using System;
using System.Collections.Generic;

namespace DrareVex.Catalogue
{
  /// <summary>The per-item picked mode. Empty when the player has picked nothing.
  /// </summary>
  internal sealed class ItemPicks
  {
    internal const string Version = "picks1";
    internal const string VersionWithGroupExcepts = "picks2";
    // Bounds for a setup.
    internal const int MaxParts = 256;
    internal const int MaxLength = 4000;
    // What a biomes-only setup weighs above a plain item pick.
    internal const int BiomesOnlyStrength = 1;
    // What a pick gains where it names the item itself.
    internal const int ItemStrength = 5;
    internal const int SecondPlaceFit = 1;
    internal const int ByHome = 5;

    private const char Separator = '|';
    // The mark that keeps a group pick's own biomes apart from its value.
    private const string NarrowedSign = "n:";
    private const char BiomeSeparator = ',';

    private readonly List<ItemPick> takes = new List<ItemPick>();
    private readonly List<ItemPick> excepts = new List<ItemPick>();
    private readonly List<string> biomes = new List<string>();
    private readonly List<string> unknown = new List<string>();
    private readonly Dictionary<ItemPick, List<string>> own = new Dictionary<ItemPick, List<string>>();
    private readonly List<SetupFood> foods = new List<SetupFood>();
    private static readonly Dictionary<string, string> Renamed = new Dictionary<string, string>(StringComparer.Ordinal);

    internal IReadOnlyList<ItemPick> Takes => takes;
    internal IReadOnlyList<SetupFood> Foods => foods;
    internal IReadOnlyList<ItemPick> Excepts => excepts;
    internal IReadOnlyList<string> InBiomes => biomes;
    // False when it could not be read: then its text is kept and written back untouched.
    internal bool Readable { get; private set; } = true;
    // The text it was read from, kept when it could not be read.
    private string newerText;
    // Why it cannot be read: simply newer, or too long for this version to hold.
    internal bool TooLong { get; private set; }

    internal bool IsEmpty => Readable && takes.Count == 0 && biomes.Count == 0 &&
      unknown.Count == 0 && foods.Count == 0;
    internal int Parts => takes.Count + excepts.Count + biomes.Count + unknown.Count + foods.Count;

    internal static bool IsVersion(string word)
    {
      return word == Version || word == VersionWithGroupExcepts;
    }

    internal static bool LooksLikeSetup(string text)
    {
      return text != null &&
        (text.StartsWith(Version, StringComparison.Ordinal) ||
         text.StartsWith(VersionWithGroupExcepts, StringComparison.Ordinal));
    }

    /// <summary>A setup this game understands, an unreadable one that keeps its text,
    ///          or null when there is nothing saved there.
    /// </summary>
    internal static ItemPicks Parse(string text)
    {
      if (string.IsNullOrWhiteSpace(text)) return null;
      ItemPicks result = new ItemPicks();
      string[] parts = text.Split(Separator);
      // Only the first separated part is checked against the version words; any other first part
      // makes the setup unreadable, not too long, and its text is kept whole.
      if (!IsVersion(parts[0])) return result.Unread(text, false);
      // The length cap is checked before any part is read, so an over-long setup keeps its text
      // untouched instead of being cut short.
      if (text.Length > MaxLength) return result.Unread(text, true);
      // The plain takes read so far: a narrowed part of one of them adds no biomes of its own.
      HashSet<ItemPick> made = new HashSet<ItemPick>();
      List<(ItemPick pick, string text)> narrowed = new List<(ItemPick, string)>();
      for (int i = 1; i < parts.Length; i++)
      {
        string part = parts[i];
        if (part.Length == 0) continue;
        bool understood;
        // A "+n:" part is tried as a narrowed group pick before a food or a plain pick; an
        // item-level pick or an empty biome name there makes it fall through to the later
        // branches.
        if (part[0] == '+' && TryNarrowed(part.Substring(1), out ItemPick narrow, out List<string> ownBiomes))
        {
          // A pick saved under an old name is still the same pick.
          ItemPick aliased = Aliased(narrow);
          narrowed.Add((aliased, part));
          // A pick already listed as an except is not turned into a take. Its written part is
          // remembered in narrowed, so it can be kept as unknown text after the loop.
          if (result.Has(aliased, true))
            // Already an except: nothing to add.
            understood = true;
          else
            understood = result.Add(aliased) && (made.Contains(aliased) || result.KeepOwn(aliased, ownBiomes));
        }
        else if (part[0] == '+' && SetupFood.TryParse(part.Substring(1), RenamedBiome, out SetupFood food))
        {
          understood = result.AddFood(food);
        }
        else if ((part[0] == '+' || part[0] == '-') && ItemPick.TryParse(part.Substring(1), out ItemPick pick))
        {
          ItemPick take = Aliased(pick);
          // A '-' part turns the pick into an except. Add moves it out of the takes if it was
          // there and drops its own biomes.
          understood = result.Add(take, part[0] == '-');
          if (part[0] == '+')
          {
            made.Add(take);
            // A plain take drops any biomes of its own.
            result.own.Remove(take);
          }
        }
        else if (part.StartsWith("b:", StringComparison.Ordinal) && part.Length > 2)
        {
          string name = part.Substring(2);
          // A biome saved under an old name is read under its new one.
          understood = result.KeepBiome(RenamedBiome(name));
        }
        else
        {
          // From a newer version of the pack: kept as it is.
          understood = result.KeepUnknown(part);
        }
        // One part that does not fit throws away everything read so far. The whole text is kept on
        // a fresh instance, so no half-read setup is ever returned.
        if (!understood)
          // Too long for this version to hold.
          return new ItemPicks().Unread(text, true);
      }
      // A narrowed part whose pick is only an except is kept as it was written.
      if (!result.TakesGroups)
        foreach ((ItemPick pick, string part) in narrowed)
          if (result.Has(pick, true) && !result.KeepUnknown(part))
            return new ItemPicks().Unread(text, true);
      return result;
    }

    /// <summary>Is this one of the group picks, which owns the biomes its own part names?</summary>
    private static bool TryNarrowed(string body, out ItemPick pick, out List<string> ownBiomes)
    {
      pick = default(ItemPick);
      ownBiomes = null;
      if (!body.StartsWith(NarrowedSign, StringComparison.Ordinal)) return false;
      string rest = body.Substring(NarrowedSign.Length);
      int colon = rest.IndexOf(':');
      if (colon <= 0) return false;
      // Only the text after the first colon in the rest is parsed as the pick, so a colon in a
      // biome name makes the pick fail to read. A narrowed part may never name a single item.
      if (!ItemPick.TryParse(rest.Substring(colon + 1), out pick) || pick.Level == PickLevel.Item) return false;
      ownBiomes = new List<string>();
      foreach (string biome in rest.Substring(0, colon).Split(BiomeSeparator))
      {
        // A biomes part with nothing in it can never come from this game.
        if (biome.Length == 0) return false;
        string name = RenamedBiome(biome);
        // Duplicate biomes in one part are folded together after renaming; for example "A,A" keeps
        // just "A".
        if (!ownBiomes.Contains(name)) ownBiomes.Add(name);
      }
      return true;
    }

    /// <summary>A biome's current name, by the rename table when there is one.</summary>
    private static string RenamedBiome(string biome)
    {
      // Biome renames share one table with pick renames, kept apart by the "b:" prefix.
      return Renamed.TryGetValue("b:" + biome, out string to) ? to : biome;
    }

    /// <summary>Marks this setup unreadable, keeps the text as it came, and forgets what was read.</summary>
    private ItemPicks Unread(string text, bool tooLong)
    {
      Readable = false;
      TooLong = tooLong;
      newerText = text;
      // Everything read so far is cleared, so an unreadable setup holds only its text and IsEmpty
      // stays false.
      takes.Clear();
      excepts.Clear();
      biomes.Clear();
      unknown.Clear();
      own.Clear();
      foods.Clear();
      return this;
    }

    /// <summary>Keeps a part from a newer version of the pack if it is not already kept, and says
    ///          whether it ended up kept: false when it does not fit.
    /// </summary>
    private bool KeepUnknown(string part)
    {
      // A part kept already counts as kept, so the same newer part is never stored twice.
      if (unknown.Contains(part)) return true;
      // Under the same caps as every other part.
      if (!Readable || Parts >= MaxParts || LengthWith(1 + part.Length) > MaxLength) return false;
      unknown.Add(part);
      return true;
    }


    /// <summary>Keeps a group pick's own biomes if they fit. On a pick that already has some, they
    ///          are added to the ones there are. False when any will not fit; then nothing is added
    ///          and nothing that was there is lost.
    /// </summary>
    private bool KeepOwn(ItemPick pick, List<string> ownBiomes)
    {
      // A biome that holds a separator cannot be written.
      foreach (string biome in ownBiomes)
        if (biome.IndexOf('|') >= 0 || biome.IndexOf(BiomeSeparator) >= 0 || biome.IndexOf(':') >= 0) return false;
      // The old list itself is held on to, not a copy. The merge builds a new list, so restoring
      // just puts the old list back.
      List<string> had = own.TryGetValue(pick, out List<string> existing) ? existing : null;
      List<string> merged = had != null ? new List<string>(had) : new List<string>();
      foreach (string biome in ownBiomes) if (!merged.Contains(biome)) merged.Add(biome);
      own[pick] = merged;
      // Too long: taken back.
      if (LengthWith(0) > MaxLength)
      {
        Restore(pick, had);
        return false;
      }
      return true;
    }

    /// <summary>Returns one pick's biomes to what they were, or to none.</summary>
    private void Restore(ItemPick pick, List<string> had)
    {
      if (had == null) own.Remove(pick);
      else own[pick] = had;
    }

    /// <summary>The length the text would have if it grew by <paramref name="more" />, counted
    ///          part by part rather than by writing it out.
    /// </summary>
    private int LengthWith(int more)
    {
      // Every part except the version word adds one separator. The "+"/"-" prefix adds one more to
      // excepts and foods, and "b:" adds two to biomes, which gives the 1, 2, 2 and 3 below.
      int length = VersionWord.Length + more;
      foreach (ItemPick take in takes)
        length += 1 + TakePart(take).Length;
      foreach (ItemPick except in excepts)
        length += 2 + except.Token().Length;
      foreach (string biome in biomes)
        length += 3 + biome.Length;
      // Unknown parts are stored with their leading sign, so only the separator is added.
      foreach (string part in unknown)
        length += 1 + part.Length;
      foreach (SetupFood food in foods)
        length += 2 + food.Token(true).Length;
      return length;
    }

    /// <summary>Does any take reach more than a single item: a group pick, a food, or a take from a
    ///          newer version?
    /// </summary>
    internal bool TakesGroups
    {
      get
      {
        foreach (ItemPick pick in takes) if (pick.Level != PickLevel.Item) return true;
        // A kept newer part starting with '+' counts as a take, because this version cannot tell
        // how much it reaches.
        return foods.Count > 0 || UnknownTakes();
      }
    }

    /// <summary>Was some take from a newer version of the pack kept unread?
    /// </summary>
    internal bool NewerPicks
    {
      get
      {
        return UnknownTakes();
      }
    }

    /// <summary>The newer version word when any except is a group pick, which an older version
    ///          could not read.
    /// </summary>
    internal string VersionWord
    {
      get
      {
        // One group except is enough to write "picks2"; otherwise it is "picks1", so older readers
        // keep reading setups that have no group excepts.
        foreach (ItemPick pick in excepts) if (pick.Level == PickLevel.Group) return VersionWithGroupExcepts;
        return Version;
      }
    }

    private bool UnknownTakes()
    {
      // Parts are never stored empty, because Parse skips empty parts, so part[0] is always there.
      foreach (string part in unknown) if (part[0] == '+') return true;
      return false;
    }

    /// <summary>One take's part, with the pick's own biomes, sorted, behind the narrowing sign when
    ///          it has any, and just the pick otherwise.
    /// </summary>
    private string TakePart(ItemPick pick)
    {
      if (!own.TryGetValue(pick, out List<string> ownBiomes) || ownBiomes.Count == 0) return "+" + pick.Token();
      List<string> sorted = new List<string>(ownBiomes);
      sorted.Sort(CompareBiomes);
      // Biomes are sorted so the same setup always writes the same text; Same and Copy compare and
      // rebuild by that text.
      return "+" + NarrowedSign + string.Join(BiomeSeparator.ToString(), sorted) + ":" +  pick.Token();
    }

    /// <summary>Written the way this version writes, or unchanged when it could not be read; and
    ///          empty when nothing is picked.
    /// </summary>
    internal string Text()
    {
      if (!Readable) return newerText;
      // An empty setup writes as the empty string, which Parse reads back as null, not as a setup.
      return IsEmpty ? string.Empty : Written(true);
    }

    /// <summary>The text without any biome parts or biomes of the picks' own.</summary>
    internal string TextWithoutBiomes()
    {
      // This differs from Text: an empty readable setup still writes its version word here.
      return Readable ? Written(false) : newerText;
    }

    private string Written(bool withBiomes)
    {
      List<string> parts = new List<string> { VersionWord };
      List<ItemPick> sortedTakes = new List<ItemPick>(takes);
      sortedTakes.Sort(ItemPick.Compare);
      foreach (ItemPick pick in sortedTakes) parts.Add(withBiomes ? TakePart(pick) : "+" + pick.Token());
      List<ItemPick> sortedExcepts = new List<ItemPick>(excepts);
      sortedExcepts.Sort(ItemPick.Compare);
      foreach (ItemPick pick in sortedExcepts) parts.Add("-" + pick.Token());
      if (withBiomes)
      {
        List<string> sortedBiomes = new List<string>(biomes);
        sortedBiomes.Sort(CompareBiomes);
        foreach (string biome in sortedBiomes) parts.Add("b:" + biome);
      }
      // Foods sort among the newer parts; without biomes, a food already kept as written is not
      // added twice.
      List<string> kept = new List<string>(unknown);
      foreach (SetupFood food in foods)
      {
        string part = "+" + food.Token(withBiomes);
        // Without biomes, a food's token can equal a kept unknown part word for word, so the copy
        // is skipped.
        if (withBiomes || !kept.Contains(part)) kept.Add(part);
      }
      // Ordinal sorting puts unknown parts and foods into one order, so the written text is
      // stable.
      kept.Sort(String.CompareOrdinal);
      parts.AddRange(kept);
      return String.Join(Separator.ToString(), parts);
    }

    internal ItemPicks Copy()
    {
      // This round-trips through the text, so the copy shares no lists. An empty setup, which is
      // read back as null, becomes a new empty one.
      return Parse(Text()) ?? new ItemPicks();
    }

    internal static bool Same(ItemPicks a, ItemPicks b)
    {
      // Null and empty setups count as the same, since both compare as the empty string.
      return (a?.Text() ?? string.Empty) == (b?.Text() ?? string.Empty);
    }

    internal bool Has(ItemPick pick, bool except = false)
    {
      return (except ? excepts : takes).Contains(pick);
    }

    internal bool Add(ItemPick pick, bool except = false)
    {
      if (!Readable || !Writable(pick)) return false;
      List<ItemPick> same = except ? excepts : takes;
      List<ItemPick> other = except ? takes : excepts;
      if (same.Contains(pick)) return true;
      // A switch from the other list needs no room of its own.
      if (!other.Contains(pick) && (Parts >= MaxParts || LengthWith(2 + pick.Token().Length) > MaxLength)) return false;
      other.Remove(pick);
      // Switching lists drops the pick's own biomes, so an except never carries any and a take
      // starts plain.
      own.Remove(pick);
      same.Add(pick);
      return true;
    }

    internal bool Remove(ItemPick pick)
    {
      if (!Readable) return false;
      own.Remove(pick);
      // From both lists, so neither keeps it.
      bool taken = takes.Remove(pick);
      bool dropped = excepts.Remove(pick);
      return taken || dropped;
    }

    internal bool AddBiome(string biome)
    {
      return IsBiome(biome) && KeepBiome(biome);
    }

    internal static bool IsBiome(string label)
    {
      return label == "Other" || Array.IndexOf(Taxonomy.Biomes, label) >= 0;
    }

    private bool KeepBiome(string biome)
    {
      if (!Readable || string.IsNullOrEmpty(biome) || biome.IndexOf(Separator) >= 0 ||
        biomes.Contains(biome) || Parts >= MaxParts || LengthWith(3 + biome.Length) > MaxLength) return biomes.Contains(biome);
      biomes.Add(biome);
      return true;
    }

    internal bool RemoveBiome(string biome)
    {
      return Readable && biomes.Remove(biome);
    }

    /// <summary>The biomes a group pick narrows itself to, empty when it has none of its own.</summary>
    internal IReadOnlyList<string> OwnBiomesOf(ItemPick pick)
    {
      return own.TryGetValue(pick, out List<string> ownBiomes) ? ownBiomes : NoBiomes;
    }

    private static readonly string[] NoBiomes = new string[0];

    /// <summary>Does any pick have biomes of its own?</summary>
    internal bool AnyOwnBiomes => own.Count > 0;

    /// <summary>Adds a biome to a taken group pick's own biomes. False when it is there already or
    ///          will not fit.
    /// </summary>
    internal bool AddOwnBiome(ItemPick pick, string biome)
    {
      // Own biomes belong only to group-level takes that are already in the list; an item pick or
      // an except cannot narrow.
      if (!Readable || pick.Level == PickLevel.Item || !takes.Contains(pick) || !IsBiome(biome)) return false;
      if (own.TryGetValue(pick, out List<string> existing) && existing.Contains(biome)) return false;
      return KeepOwnBiome(pick, biome);
    }

    /// <summary>Sets a taken group pick's own biomes, none for all. False, and nothing changed, when
    ///          any cannot be written or will not fit.
    /// </summary>
    internal bool SetOwnBiomes(ItemPick pick, IEnumerable<string> ownBiomes)
    {
      if (!Readable || pick.Level == PickLevel.Item || !takes.Contains(pick)) return false;
      List<string> had = own.TryGetValue(pick, out List<string> existing) ? existing : null;
      // The old list is taken out first, so the new set replaces it instead of joining it. Restore
      // puts it back on any failure.
      own.Remove(pick);
      foreach (string biome in ownBiomes ?? NoBiomes)
      {
        bool clean = !string.IsNullOrEmpty(biome) && biome.IndexOf(Separator) < 0 &&
          biome.IndexOf(BiomeSeparator) < 0 && biome.IndexOf(':') < 0;
        bool there = own.TryGetValue(pick, out List<string> kept) && kept.Contains(biome);
        // The && binds first: a bad name fails at once, and a duplicate is skipped without
        // spending room.
        if (!clean || !there && !KeepOwnBiome(pick, biome))
        {
          Restore(pick, had);
          return false;
        }
      }
      return true;
    }

    /// <summary>Takes a biome out of a pick's own biomes; the last one out leaves the pick plain.</summary>
    internal bool RemoveOwnBiome(ItemPick pick, string biome)
    {
      if (!Readable || !own.TryGetValue(pick, out List<string> ownBiomes) || !ownBiomes.Remove(biome)) return false;
      if (ownBiomes.Count == 0) own.Remove(pick);
      return true;
    }

    /// <summary>Adds everything the other setup names, never removing. False when either setup is
    ///          unreadable or any part does not fit.
    /// </summary>
    internal bool AddAll(ItemPicks other)
    {
      if (other == null || !other.Readable || !Readable) return false;
      // Everything that fits, even past a part that does not.
      bool added = true;
      foreach (ItemPick pick in other.takes)
      {
        // This is taken before Add, which drops own biomes when a pick switches lists, so the
        // merge rules can see what was there.
        bool hadPlain = takes.Contains(pick), hadOwn = own.ContainsKey(pick);
        if (!Add(pick)) { added = false; continue; }
        IReadOnlyList<string> ownBiomes = other.OwnBiomesOf(pick);
        if (hadPlain)
        {
          // A plain take on either side wins, since the plain one already reaches every allowed
          // biome; the pick ends up with no own biomes.
          if (!hadOwn || ownBiomes.Count == 0)
          {
            own.Remove(pick);
            continue;
          }
          // Both narrowed: the biomes are joined.
        }
        foreach (string biome in ownBiomes)
          if (!(own.TryGetValue(pick, out List<string> kept) && kept.Contains(biome)) && !KeepOwnBiome(pick, biome))
            added = false;
      }
      // An except from the other setup never turns one of this setup's takes into an except,
      // because the method only adds.
      foreach (ItemPick pick in other.excepts) if (!takes.Contains(pick)) added &= Add(pick, true);
      foreach (string biome in other.biomes) added &= KeepBiome(biome);
      foreach (string part in other.unknown) added &= KeepUnknown(part);
      foreach (SetupFood food in other.foods) added &= AddFood(food);
      return added;
    }

    internal bool HasFood(SetupFood food)
    {
      return IndexOfFood(food) >= 0;
    }

    private int IndexOfFood(SetupFood food)
    {
      if (food == null) return -1;
      string token = food.Token(true);
      for (int i = 0; i < foods.Count; i++) if (foods[i].Token(true) == token) return i;
      return -1;
    }

    /// <summary>Takes the food if it fits, under the same caps a pick stays inside; one already
    ///          there is a yes.
    /// </summary>
    internal bool AddFood(SetupFood food)
    {
      if (!Readable || food == null || !food.Writable) return false;
      if (HasFood(food)) return true;
      if (Parts >= MaxParts || LengthWith(2 + food.Token(true).Length) > MaxLength) return false;
      // A copy is stored, so later changes to the caller's food do not reach this setup.
      foods.Add(food.Copy());
      return true;
    }

    internal bool RemoveFood(SetupFood food)
    {
      int at = Readable ? IndexOfFood(food) : -1;
      if (at < 0) return false;
      foods.RemoveAt(at);
      return true;
    }

    /// <summary>Replaces one food with another. False when the old one is not there or the new one
    ///          will not fit; then the old one stays where it was.
    /// </summary>
    internal bool ReplaceFood(SetupFood was, SetupFood now)
    {
      int at = Readable ? IndexOfFood(was) : -1;
      if (at < 0 || now == null || !now.Writable) return false;
      SetupFood old = foods[at];
      // The old food is taken out first so its room can be used by the new one. On failure it goes
      // back in at the same index.
      foods.RemoveAt(at);
      if (AddFood(now)) return true;
      foods.Insert(at, old);
      return false;
    }

    /// <summary>Adds the biome to a group pick's own biomes if the text stays within its length
    ///          cap, like <see cref="KeepOwn" />. True when it was added.
    /// </summary>
    private bool KeepOwnBiome(ItemPick pick, string biome)
    {
      bool had = own.TryGetValue(pick, out List<string> existing);
      // A pick's first own biome costs the "n:" sign and the colon; each later one costs one
      // comma. For example, a 6-letter first biome costs 6 + 3 = 9.
      if (LengthWith(biome.Length + (had ? 1 : NarrowedSign.Length + 1)) > MaxLength) return false;
      if (!had) own[pick] = existing = new List<string>();
      existing.Add(biome);
      return true;
    }

    /// <summary>The pick with family, group, member and kind renames applied: the same pick under
    ///          its current names.
    /// </summary>
    private static ItemPick Aliased(ItemPick pick)
    {
      // Item picks are never renamed, and nothing is renamed while the table is empty.
      if (Renamed.Count == 0 || pick.Level == PickLevel.Item) return pick;
      string family = Renamed.TryGetValue("f:" + pick.Family, out string f) ? f : pick.Family;
      if (pick.Level == PickLevel.Kind)
      {
        // The member's new name is looked up under the family's new name, and the kind's under
        // both, so every rename key must use the current names of the levels above it.
        string member = Renamed.TryGetValue("m:" + family + "/" + pick.Member, out string m) ? m : pick.Member;
        string kind = Renamed.TryGetValue("k:" + family + "/" + member + "/" + pick.Kind, out string k) ? k : pick.Kind;
        return ItemPick.OfKind(family, member, kind);
      }
      if (pick.Level == PickLevel.Member)
      {
        string member = Renamed.TryGetValue("m:" + family + "/" + pick.Member, out string m) ? m : pick.Member;
        return ItemPick.OfMember(family, member);
      }
      return pick.Level == PickLevel.Group
        ? ItemPick.OfGroup(family, Renamed.TryGetValue("g:" + family + "/" + pick.Group, out string g) ? g : pick.Group)
        : ItemPick.OfFamily(family);
    }

    private static bool Writable(ItemPick pick)
    {
      switch (pick.Level)
      {
        // Item names may hold '/', but group labels may not; a group label is also checked for the
        // separator.
        case PickLevel.Item: return pick.Item.Length > 0 && pick.Item.IndexOf(Separator) < 0;
        case PickLevel.Group: return Clean(pick.Family) && Clean(pick.Group);
        default: return Clean(pick.Family) && (pick.Level < PickLevel.Member || Clean(pick.Member)) &&
          (pick.Level < PickLevel.Kind || Clean(pick.Kind));
      }
    }

    private static bool Clean(string label)
    {
      return label.Length > 0 && label.IndexOf(Separator) < 0 && label.IndexOf('/') < 0;
    }

    internal int Fit(string sharedName, ItemHome home, string biome)
    {
      return Fit(sharedName, home, biome, null);
    }

    /// <summary>How well this setup asks for the item: 0 when it does not, or more the stronger
    ///          the pick that covers it, unless an except weighs as much.
    /// </summary>
    internal int Fit(string sharedName, ItemHome home, string biome, ItemFacts facts)
    {
      if (!Readable || IsEmpty) return 0;
      string here = string.IsNullOrEmpty(biome) ? "Other" : biome;
      // A setup with no biomes of its own counts everywhere; an item with no biome counts as
      // "Other".
      bool anywhere = biomes.Count == 0 || biomes.Contains(here);
      int strength = 0;
      // A setup with a pick wider than one item, a take from a newer version, or a food is not
      // a biomes-only one.
      bool broad = UnknownTakes();
      foreach (ItemPick pick in takes)
      {
        bool item = pick.Level == PickLevel.Item;
        broad |= !item;
        // A pick with biomes of its own counts only there; the others where the setup's biomes
        // allow.
        bool rolls = item || (own.Count > 0 && own.TryGetValue(pick, out List<string> places) ? places.Contains(here) : anywhere);
        if (rolls) strength = Math.Max(strength, Rank(pick, sharedName, home, false));
      }

      // A food counts where it rolls, and covers the item under its own rules alone.
      foreach (SetupFood food in foods)
      {
        broad = true;
        // A covering food weighs 9, and that is returned as 9 - 5 + 1 = 5 unless an except weighs
        // as much.
        if (food.From(here, anywhere) && food.Covers(home, facts)) strength = Math.Max(strength, 9);
      }
      // A biomes-only setup asks wherever it is set.
      if (strength == 0 && !broad && biomes.Count > 0 && anywhere) strength = ItemStrength + BiomesOnlyStrength;
      if (strength == 0) return 0;
      int against = 0;
      foreach (ItemPick pick in excepts) against = Math.Max(against, Rank(pick, sharedName, home, true));
      // A tie goes to the except, so an except on the same item cancels the take.
      if (against >= strength) return 0;
      // The result is 1 for strengths up to ItemStrength; above that it is shifted so the weakest
      // strong pick returns SecondPlaceFit + 1. For example, strength 7 returns 7 - 5 + 1 = 3.
      if (strength <= ItemStrength) return 1;
      return strength - ItemStrength + SecondPlaceFit;
    }

    /// <summary>The weight a pick carries for one item: its level's strength, <see cref="ItemStrength" />
    ///          above it where it names the item itself rather than reaching it along the way. An
    ///          except that only reaches the item along the way still weighs as if it named it.
    /// </summary>
    internal static int Rank(ItemPick pick, string sharedName, ItemHome home, bool except)
    {
      if (pick.Covers(sharedName, home)) return pick.Strength + ItemStrength;
      if (!pick.CoversAlso(home)) return 0;
      // An except that only reaches the item along the way weighs as much as if it named it, so it
      // can cancel a take that names the item.
      return except ? pick.Strength + ItemStrength : pick.Strength;
    }

    internal int Fit(string sharedName)
    {
      if (string.IsNullOrEmpty(sharedName)) return 0;
      // An item the game does not place still has its name and biome to go on.
      return Fit(sharedName, GameFacts.HomeOf(sharedName) ?? ItemHome.Unknown, Biomes.LabelOf(sharedName),
        foods.Count > 0 ? GameFacts.FactsOf(sharedName) : null);
    }

    /// <summary>A readable summary: takes, except, biomes, one line.
    ///          itemName(sharedName) supplies the display names; the caller passes the item lookup.
    /// </summary>
    internal string Describe(Func<string, string> itemName, int most = 6)
    {
      // An unreadable setup is described only by why it could not be read.
      if (!Readable) return TooLong ? "a setup longer than this version can follow" : "a setup from a newer version of the pack";
      List<ItemPick> sortedTakes = new List<ItemPick>(takes);
      sortedTakes.Sort(ItemPick.Compare);
      // Group picks with biomes of their own are listed apart, after the foods.
      List<ItemPick> others = sortedTakes.FindAll(pick => pick.Level != PickLevel.Item && !own.ContainsKey(pick));
      List<ItemPick> named = sortedTakes.FindAll(pick => own.ContainsKey(pick));
      List<ItemPick> ones = sortedTakes.FindAll(pick => pick.Level == PickLevel.Item);
      List<ItemPick> sortedExcepts = new List<ItemPick>(excepts);
      sortedExcepts.Sort(ItemPick.Compare);
      System.Text.StringBuilder text = new System.Text.StringBuilder();
      for (int i = 0; i < others.Count && i < most; i++)
        text.Append(i == 0 ? string.Empty : ", ").Append(others[i].Label(itemName));
      if (others.Count > most) text.Append(" and " + (others.Count - most) + " more");
      // A newer version's takes are said, not listed.
      if (UnknownTakes()) text.Append(others.Count > 0 ? ", and what a newer version picked" : "What a newer version picked");
      // A setup that goes no further than its biomes takes everything seen there.
      else if (others.Count == 0 && named.Count == 0 && foods.Count == 0 && biomes.Count > 0) text.Append("Everything");
      if (biomes.Count > 0 && text.Length > 0)
      {
        List<string> sortedBiomes = new List<string>(biomes);
        sortedBiomes.Sort(CompareBiomes);
        text.Append(" · ").Append(string.Join(", ", sortedBiomes));
      }
      List<string> foodPhrases = new List<string>();
      foreach (SetupFood food in foods) foodPhrases.Add(food.Describe(biomes));
      foodPhrases.Sort(String.CompareOrdinal);
      for (int i = 0; i < foodPhrases.Count && i < most; i++)
        text.Append(text.Length > 0 ? "; " : string.Empty).Append(foodPhrases[i]);
      if (foodPhrases.Count > most) text.Append("; and " + (foodPhrases.Count - most) + " more");
      // Then the group picks with their own biomes.
      for (int i = 0; i < named.Count && i < most; i++)
      {
        List<string> sorted = new List<string>(own[named[i]]);
        sorted.Sort(CompareBiomes);
        text.Append(text.Length > 0 ? "; " : string.Empty).Append(named[i].Label(itemName)).Append(" · ").Append(string.Join(", ", sorted));
      }
      if (named.Count > most) text.Append("; and " + (named.Count - most) + " more");
      bool hadSome = text.Length > 0;
      for (int i = 0; i < ones.Count && i < most; i++)
        text.Append(i == 0 ? (hadSome ? ", plus " : string.Empty) : ", ").Append(ones[i].Label(itemName));
      if (ones.Count > most) text.Append(" and " + (ones.Count - most) + " more");
      // "Nothing" can still be followed by its excepts.
      if (!hadSome && ones.Count == 0) text.Append("Nothing");
      for (int i = 0; i < sortedExcepts.Count && i < most; i++)
        text.Append(i == 0 ? ", except " : ", ").Append(sortedExcepts[i].Label(itemName));
      if (sortedExcepts.Count > most) text.Append(" and " + (sortedExcepts.Count - most) + " more");
      return text.ToString();
    }

    /// <summary>By biome rank, then "Other" first, then name; one seam, not every caller's own.</summary>
    internal static int CompareBiomes(string a, string b)
    {
      // Biome rank comes first. "Other" goes first only between biomes of equal rank, and then
      // names sort ordinally so the order is stable.
      int order = Taxonomy.BiomeRank(a).CompareTo(Taxonomy.BiomeRank(b));
      if (order != 0) return order;
      bool aOther = a == "Other", bOther = b == "Other";
      if (aOther != bOther) return aOther ? -1 : 1;
      return string.CompareOrdinal(a, b);
    }
  }

  /// <summary>What the game says about an item: its prefab, type, food values, value, skill, biome
  ///          and where it is made.
  /// </summary>
  internal sealed class ItemFacts
  {
    internal string Prefab;
    internal string Type;
    internal float Health, Stamina, Eitr, Duration;
    internal int Value;
    internal bool Farmed;
    internal string Skill = string.Empty;
    internal string Biome = "Other";
    internal string BiomeHow = string.Empty;
    /// <summary>The stations it is made at.</summary>
    internal readonly HashSet<string> MadeAt = new HashSet<string>();
  }

  /// <summary>Where an item sits in the picker: its family, section, slot, preparation and kind,
  ///          with the other places it also turns up.
  /// </summary>
  internal sealed class ItemHome
  {
    /// <summary>One item family, or Other.</summary>
    internal readonly string Family;
    internal readonly string Section;
    internal readonly string Slot;
    internal readonly string Preparation;
    internal readonly string Kind;
    internal readonly int ExplicitOrder;
    internal readonly IReadOnlyList<string> Groups;
    internal readonly IReadOnlyList<(string family, string section)> Also;

    internal ItemHome(string family, string section, string sub, string slot, string preparation, string kind, string kindSub, int explicitOrder, IReadOnlyList<string> groups = null, IReadOnlyList<(string, string)> also = null)
    {
      Family = family ?? "Other";
      Section = section ?? string.Empty;
      Sub = sub ?? string.Empty;
      Slot = slot ?? string.Empty;
      Preparation = preparation ?? string.Empty;
      Kind = kind ?? "Other";
      KindSub = kindSub ?? string.Empty;
      ExplicitOrder = explicitOrder;
      Groups = groups ?? NoGroups;
      Also = also ?? NoPlaces;
    }

    private static readonly string[] NoGroups = new string[0];
    private static readonly (string, string)[] NoPlaces = new (string, string)[0];

    /// <summary>
    /// The fallback home for items the game does not place, with a high explicit order.
    /// </summary>
    internal static readonly ItemHome Unknown = new ItemHome("Other", "Odds and Ends", string.Empty, string.Empty, string.Empty, "Other", "Other", 999);
    internal readonly string Sub;
    internal readonly string KindSub;

    /// <summary>Is the item in this family and section, as its own or as well?</summary>
    internal bool IsIn(string family, string section)
    {
      // && binds tighter than ||, so an item is in a place either as its own home or through Also.
      return Family == family && Section == section || AlsoIn(family, section);
    }

    /// <summary>Does the item turn up in it at this place as well?</summary>
    internal bool AlsoIn(string family, string section)
    {
      foreach ((string f, string s) in Also) if (f == family && s == section) return true;
      return false;
    }

    /// <summary>Is the item in this one of the groups?</summary>
    internal bool InGroup(string label)
    {
      foreach (string group in Groups) if (group == label) return true;
      return false;
    }
  }

  /// <summary>One quick-pick button: its family, member, label, description, and the rule that
  ///          reads an item's facts and shared name to say whether it takes the item.
  /// </summary>
  internal sealed class QuickPick
  {
    internal readonly string Family, Member, Label, About;
    internal readonly Func<ItemFacts, string, bool> Rule;

    internal QuickPick(string family, string member, string label, string about, Func<ItemFacts, string, bool> rule)
    {
      Family = family; Member = member ?? string.Empty; Label = label; About = about ?? string.Empty; Rule = rule;
    }
  }
}
