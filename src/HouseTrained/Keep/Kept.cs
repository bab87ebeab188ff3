using BepInEx.Configuration;
using HarmonyLib;
using DrareVex.Kit;
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using System.Text;
using UnityEngine;

namespace HouseTrained.Keep;

/// <summary>
/// A tame can be kept by a player: the butcher knife can't hurt it then. The mark lives
/// in the tame's own record (<c>ZDO</c>), so it is saved with the world, and only the
/// game that owns that record writes it: any other game asks that one over a routed RPC.
/// </summary>
static class Kept
{
  #region record

  // Who kept the tame, by ID and by name.
  public static readonly int KeeperHash  = "modprojects.housetrained.kept".GetStableHashCode();
  /// <summary>
  /// These names hash to the keys of saved records; changing one loses every mark already saved.
  /// </summary>
  public static readonly int KeeperNameHash = "modprojects.housetrained.keptby".GetStableHashCode();

  // Whether any player may let it go, not only its keeper.
  public static readonly int AnyoneHash = "modprojects.housetrained.keptany".GetStableHashCode();

  static ZDO RecordOf(UnityEngine.Component thing)
  {
    var view = thing != null ? thing.GetComponent<ZNetView>() : null;
    // A view that isn't valid has no record to read or write.
    return view != null && view.IsValid() ? view.GetZDO() : null;
  }

  /// <summary>The ID of whoever it is kept per, or 0 for any player can have it back.</summary>
  public static long KeeperOf(UnityEngine.Component tame)
  {
    var record = RecordOf(tame);
    return record != null ? record.GetLong(KeeperHash) : 0L;
  }

  /// <summary>The defence, whichever word it is being called by.</summary>
  public static bool IsKept(Character tame) => tame != null && KeeperOf(tame) != 0L;

  static KeepWords Words => KeepRules.Of(Settings.KeepWord.Value);
  #endregion

  #region the keys

  /// <summary>The key has just been pressed, on the tame if there is one to keep or give back.</summary>
  public static Tameable Decide(Player player, bool pressed)
  {
    if (!pressed || player == null || !Parts.KeepOn) return null;
    Tameable tameable = Fight.CommandKeys.TameAt(player);
    bool found =
      tameable != null &&
      tameable.GetComponent<Character>() != null &&
      tameable.IsTamed() &&
      RecordOf(tameable) != null;
    return found ? tameable : null;
  }

  public static void Tick(float now)
  {
    // The handlers are registered again on every new routed RPC instance.
    var routed = ZRoutedRpc.instance;
    // A new instance comes with each new connection. Its handlers start out unregistered, and
    // answers to asks sent on the old one never arrive.
    if (routed != null && routed != registeredOn) Register(routed);

    if (Waiting.Count > 0)
    {
      Overdue.Clear();
      foreach (var wait in Waiting)
        if (now - wait.Value.At > 4f || now < wait.Value.At) Overdue.Add(wait.Key);
      // Removed from a separate list, because the dictionary can't change while it is being
      // walked.
      foreach (ZDOID gone in Overdue)
      {
        Say(Waiting[gone].Name + " wasn't changed: the game looking after it didn't answer (it may not run this version of House Trained).");
        Waiting.Remove(gone);
      }
    }

    Tameable kept = Fight.CommandKeys.ThisFrame().Keep;
    if (kept != null && Parts.KeepOn) Press(kept, now);
  }

  #endregion
  #region what the key does

  // Only the game that owns the tame's record writes to it: any other game asks that one.
  static void Press(Tameable tameable, float now)
  {
    Player me = Player.m_localPlayer;
    var character = tameable.GetComponent<Character>();
    var view = tameable.GetComponent<ZNetView>();
    if (me == null || character == null || view == null || !view.IsValid()) return;

    ZDO record = view.GetZDO();
    string name = tameable.GetHoverName();
    long pressing = me.GetPlayerID();
    long keeper = record.GetLong(KeeperHash);
    KeepWords words = Words;
    KeepPress ask = KeepRules.OnPress(tameable.IsTamed(), keeper, record.GetBool(AnyoneHash), pressing);
    if (ask == KeepPress.Nothing) return;
    if (ask == KeepPress.Refused)
    {
      Say(name + " is " + words.Is + " by " + KeeperName(record) + ": only they can " + words.UndoIt + ".");
      return;
    }
    bool keep = ask == KeepPress.Keep;
    bool anyone = Settings.KeepWho.Value == KeepWho.Anyone;

    if (view.IsOwner())
    {
      Say(Order(character, keep, pressing, me.GetPlayerName(), anyone) ? Done(name, keep) : name + " couldn't be changed.");
      return;
    }

    long owner = record.GetOwner();
    // An owner of 0 means no game holds the record, so there's no one to ask.
    if (!listening || owner == 0)
    {
      // No game to ask: the tame wasn't changed, and the keeper hears as much.
      Say(name + " wasn't changed: no game this copy of House Trained can ask looks after it this moment. Try again.");
      return;
    }

    ZDOID uid = record.m_uid;
    // One ask per tame at a time: a second press is dropped until the answer comes or the wait
    // runs out.
    if (Waiting.ContainsKey(uid)) return;

    Waiting[uid] = new(name, now, keep);
    // The order of these writes must match the order OnAsk reads them.
    var package = new ZPackage();
    package.Write(Protocol);
    package.Write(uid);
    package.Write(keep);
    package.Write(pressing);
    package.Write(me.GetPlayerName() ?? string.Empty);
    package.Write(anyone);
    ZRoutedRpc.instance.InvokeRoutedRPC(owner, AskName, package);
  }

  // The keeper's name as written down, or a stand-in when there is none.
  static string KeeperName(ZDO record)
  {
    string named = record.GetString(KeeperNameHash);
    return !string.IsNullOrEmpty(named) ? named : "another player";
  }

  // What the keeper hears once the change is made.
  static string Done(string name, bool keep)
  {
    KeepWords words = Words;
    return !keep ? name + " is no longer " + words.Is + "." : name + " is " + words.Is + ": the butcher knife can't hurt it.";
  }

  /// <summary>
  /// Makes the change here, where that's for certain.
  /// </summary>
  /// <returns>
  /// Whether it was made. It isn't when this game doesn't own a valid record of a tamed
  /// creature for it.
  /// </returns>
  public static bool Order(Character tame, bool keep, long who, string whoName, bool anyone)
  {
    var view = tame != null ? tame.GetComponent<ZNetView>() : null;
    if (view == null || !view.IsValid() || !view.IsOwner() || !tame.IsTamed()) return false;

    ZDO record = view.GetZDO();
    long kept = record.GetLong(KeeperHash);
    // A change that is already there still counts as made.
    if (!KeepRules.Changes(keep, kept)) return true;

    record.Set(KeeperHash, keep ? who : 0L);
    // On letting go, the name and the anyone mark are cleared too, so the next keeper doesn't
    // inherit them.
    record.Set(KeeperNameHash, keep ? Plain(whoName) : string.Empty);
    record.Set(AnyoneHash, keep && anyone);
    return true;
  }

  // The name cut down to 40 letters, digits and a few marks, fit for a hover line.
  static string Plain(string name)
  {
    if (string.IsNullOrEmpty(name)) return string.Empty;
    var kept = new StringBuilder();
    foreach (char letter in name)
      if (kept.Length < 40 && (char.IsLetterOrDigit(letter) || letter == ' ' || letter == '-' || letter == '_' || letter == '.')) kept.Append(letter);
    return kept.ToString();
  }
  #endregion

  #region wire

  internal const string AskName = "modprojects.housetrained.keep";
  internal const string AnswerName = "modprojects.housetrained.keepanswer";
  internal const int Protocol = 1;

  // The routed RPC instance the handlers are registered on, and whether that worked.
  static ZRoutedRpc registeredOn;
  static bool listening;

  readonly struct Asked
  {
    internal readonly string Name;
    internal readonly float At;
    internal readonly bool Keep;

    internal Asked(string name, float at, bool keep)
    {
      Name = name;
      At = at;
      Keep = keep;
    }
  }

  static readonly Dictionary<ZDOID, Asked> Waiting = new();
  static readonly List<ZDOID> Overdue = new();

  static void Register(ZRoutedRpc rpc)
  {
    registeredOn = rpc;
    // Waits from before are dropped, since their answers would come on the old instance.
    Waiting.Clear();
    listening = false;
    try
    {
      rpc.Register<ZPackage>(AskName, OnAsk);
      rpc.Register<ZPackage>(AnswerName, OnAnswer);
      listening = true;
    }
    // Already registered on this instance.
    catch (ArgumentException) { }
  }

  static Character servingTame;
  static bool servingKeep;
  static long servingWho;
  static string servingName;
  static bool servingAnyone;
  static bool served;
  /// <summary>
  /// The serving fields carry the ask in, so this single cached action needs no new closure per
  /// ask.
  /// </summary>
  static readonly Action serve = () => { served = Order(servingTame, servingKeep, servingWho, servingName, servingAnyone); };

  // A package under this name may hold anything: a bad one is warned about, not thrown.
  static void OnAsk(long sender, ZPackage package)
  {
    try
    {
      // An ask of another protocol gets no answer, so the asker's wait runs out.
      if (package.ReadInt() != Protocol) return;
      ZDOID uid = package.ReadZDOID();
      bool keep = package.ReadBool();
      long who = package.ReadLong();
      string whoName = package.ReadString();
      bool anyone = package.ReadBool();

      GameObject instance = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(uid) : null;
      Character character = instance != null ? instance.GetComponent<Character>() : null;
      var view = instance != null ? instance.GetComponent<ZNetView>() : null;
      bool here = character != null && view != null && view.IsValid();
      ZDO record = here ? view.GetZDO() : null;
      // Each "here &&" keeps the view and character from being touched when the tame isn't found.
      int answer = KeepRules.Answer(Parts.KeepOn, here, here && view.IsOwner(), here && character.IsTamed(), keep, record != null ? record.GetLong(KeeperHash) : 0L, record != null && record.GetBool(AnyoneHash), who);

      if (answer == KeepRules.AnswerDone)
      {
        servingTame = character;
        servingKeep = keep;
        servingWho = who;
        servingName = whoName;
        servingAnyone = anyone;
        served = false;
        Module.Guard("keeping a tame for another player", serve);
        // If the guarded change fails, served stays false and the asker hears the tame is gone.
        answer = served ? KeepRules.AnswerDone : KeepRules.AnswerGone;
      }

      var response = new ZPackage();
      response.Write(Protocol);
      response.Write(uid);
      response.Write(answer);
      // Whose the kept tame now is, so a refusal can be said by name.
      response.Write(record != null ? record.GetString(KeeperNameHash) : string.Empty);
      ZRoutedRpc.instance.InvokeRoutedRPC(sender, AnswerName, response);
    }
    catch (Exception ex) { Module.Warn("A friend's ask to keep a tame couldn't be read: " + ex.Message); }
  }

  static void OnAnswer(long sender, ZPackage package)
  {
    try
    {
      package.ReadInt();
      ZDOID uid = package.ReadZDOID();
      int answer = package.ReadInt();
      string theirs = package.ReadString();
      Asked wait;
      // Answers for a tame not waited on, or one whose wait ran out, are dropped.
      if (!Waiting.TryGetValue(uid, out wait)) return;
      Waiting.Remove(uid);

      KeepWords words = Words;
      switch (answer)
      {
        case KeepRules.AnswerDone:
          // Kept already by someone else: the record still names them.
          string mine = Plain(Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerName() : string.Empty);
          // Names are compared after Plain, since the record holds only the cleaned name.
          Say(wait.Keep && !string.IsNullOrEmpty(theirs) && Plain(theirs) != mine
            ? wait.Name + " is already " + words.Is + " by " + Plain(theirs) + "."
            : Done(wait.Name, wait.Keep));
          break;
        case KeepRules.AnswerOff:
          Say(wait.Name + " wasn't changed: the game looking after it has \"Kept tames\" switched off.");
          break;
        case KeepRules.AnswerNotHere:
          Say(wait.Name + " wasn't changed: it was changing hands between games. Try again.");
          break;
        case KeepRules.AnswerRefused:
          Say(wait.Name + " is " + words.Is + " by " + (string.IsNullOrEmpty(theirs) ? "another player" : Plain(theirs)) + ": only they can " + words.UndoIt + ".");
          break;
        default:
          Say(wait.Name + " wasn't changed.");
          break;
      }
    }
    catch (Exception ex) { Module.Warn("A friend's answer to keeping a tame couldn't be read: " + ex.Message); }
  }
  #endregion

  #region hover text

  static string keyText = string.Empty;

  // The key's text is made again only when the key changes.
  static System.Nullable<KeyboardShortcut> keyTextFor;
  /// <summary>
  /// The tame's hover text with the keep word added.
  /// </summary>
  public static string Hover(Tameable tameable, string text)
  {
    Player player = Player.m_localPlayer;
    ZDO record = RecordOf(tameable);
    if (!Parts.KeepOn || player == null || record == null || !tameable.IsTamed()) return text;

    KeepWords words = Words;
    long who = record.GetLong(KeeperHash);
    long me = player.GetPlayerID();

    // Who kept it, left out when it is this player.
    if (who != 0 && Settings.KeepShowKept.Value)
      text += who == me ? "\n" + words.Label : "\n" + words.Label + " by " + KeeperName(record);

    KeyboardShortcut key = Settings.KeepKey.Value;
    // A main key of None means no key is set, so no key line is offered.
    if (key.MainKey == KeyCode.None || !KeepRules.ShowsKey(Settings.KeepShowKey.Value, Knife.Is(player.GetCurrentWeapon()))) return text;

    // The key is offered only for what this player can do with it.
    switch (KeepRules.OnPress(true, who, record.GetBool(AnyoneHash), me))
    {
      case KeepPress.Keep: return text + FollowRules.KeyLine(KeyText(key), words.Verb);
      case KeepPress.LetGo: return text + FollowRules.KeyLine(KeyText(key), words.Undo);
      default: return text;
    }
  }

  static string KeyText(KeyboardShortcut key)
  {
    // Empty on the first call, so the text is made then.
    if (keyTextFor is null || !keyTextFor.Value.Equals(key))
    {
      keyTextFor = key;
      keyText = Keys.Text(key);
    }
    return keyText;
  }

  static void Say(string text) => DrareVex.Kit.Say.Center(text);
  #endregion

  public static void Forget()
  {
    Waiting.Clear();
  }
}
