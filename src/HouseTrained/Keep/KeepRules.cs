namespace HouseTrained.Keep;

/// <summary>The words the keep key and its lines are said with.</summary>
internal readonly struct KeepWords
{
  internal readonly string Verb;
  internal readonly string Undo;
  internal readonly string Label;
  internal readonly string Is;
  internal readonly string UndoIt;

  internal KeepWords(string verb, string undo, string label, string isWord, string undoIt)
  {
    Verb = verb;
    Undo = undo;
    Label = label;
    Is = isWord;
    UndoIt = undoIt;
  }
}

/// <summary>What a press and an ask to keep a tame come to.</summary>
internal static class KeepRules
{
  // Answers sent back to the game that asked.
  internal const int AnswerOff = 0;
  /// <summary>
  /// These numbers go over the wire between games, so every game must give them the same meaning.
  /// </summary>
  internal const int AnswerDone = 1;
  internal const int AnswerNotHere = 2;
  internal const int AnswerGone = 3;
  internal const int AnswerRefused = 4;

  internal static KeepWords Of(KeepWord word)
  {
    switch (word)
    {
      case KeepWord.Spare: return new KeepWords("Spare", "Stop sparing", "Spared", "spared", "stop sparing it");
      case KeepWord.Cherish: return new KeepWords("Cherish", "Stop cherishing", "Cherished", "cherished", "stop cherishing it");
      case KeepWord.Favorite: return new KeepWords("Favorite", "Unfavorite", "Favorite", "a favorite", "unfavorite it");
      case KeepWord.Protect: return new KeepWords("Protect", "Unprotect", "Protected", "protected", "unprotect it");
      default: return new KeepWords("Keep", "Let go", "Kept", "kept", "let it go");
    }
  }

  // Only its keeper can let a tame go, unless it was kept for anyone to let go.
  internal static KeepPress OnPress(bool tamed, long keeper, bool anyone, long me)
  {
    if (!tamed) return KeepPress.Nothing;
    // A keeper of 0 means it isn't kept, so any player's press keeps it.
    if (keeper == 0L) return KeepPress.Keep;
    if (keeper == me || anyone) return KeepPress.LetGo;
    return KeepPress.Refused;
  }

  internal static int Answer(bool on, bool found, bool owner, bool tamed, bool keep, long keeper, bool anyone, long asker)
  {
    if (!on) return AnswerOff;
    if (!found || !tamed) return AnswerGone;
    if (!owner) return AnswerNotHere;
    // A keep is always answered as done, even when someone else already keeps it: the record is
    // then left alone, and the asker is told who keeps it.
    if (keep || keeper == 0L || keeper == asker || anyone) return AnswerDone;
    return AnswerRefused;
  }

  /// <summary>
  /// True only when the record would differ: a keep on a tame nobody keeps, or a let-go on one
  /// somebody keeps.
  /// </summary>
  internal static bool Changes(bool keep, long keeper) => keep ? keeper == 0L : keeper != 0L;

  /// <summary>
  /// &amp;&amp; binds tighter than ||, so the knife matters only with WithTheKnifeInHand.
  /// </summary>
  internal static bool ShowsKey(KeepKeyShown shown, bool knifeInHand) =>
    shown == KeepKeyShown.Always || shown == KeepKeyShown.WithTheKnifeInHand && knifeInHand;
}
