using System;
using System.Collections.Generic;
using System.Text;

namespace PickMeNot;

// The decisions of the mod, with nothing from the game in them: what a lock
// means, who may do what, and what is shown and said.
internal static class LockRules
{
    // The value of the lock's data entry: nothing locked, or locked by the rule
    // it was put on with.
    internal const int Unlocked = 0;

    internal const int NameLength = 40;

    // The hover line's orange.
    internal const string LockedColor = "#FF9E1F";

    internal const int IdLength = 64;

    internal const string UnlockedSay = "Unlocked.";

    internal const string CantLockSay = "You can't lock it: the ward here doesn't let you build.";

    internal const string CantLockNoBuildSay = "You can't lock it: nobody may build here.";

    internal const string OnlyPlantsSay = "Only plants can be locked (the setting \"What can be locked\").";

    internal const string NoRemoveSay = "It's locked: unlock it before removing it.";

    internal static bool IsLocked(int value)
    {
        return value != LockRules.Unlocked;
    }

    internal static Unlocker RuleOf(int value)
    {
        // Any locked value but the two made for the choice means only the locker.
        return value == (int)Unlocker.MeAndWardBuilders ? Unlocker.MeAndWardBuilders
            : value == (int)Unlocker.Anyone ? Unlocker.Anyone
            : Unlocker.OnlyMe;
    }

    internal static int ValueOf(Unlocker rule)
    {
        return rule == Unlocker.MeAndWardBuilders || rule == Unlocker.Anyone ? (int)rule : (int)Unlocker.OnlyMe;
    }

    // Anyone may while it is unlocked or nobody is recorded on it; the locker
    // always; others by the rule the lock carries.
    internal static bool MayUnlock(int value, long lockedBy, string lockedByUser, long me, string myUser, bool wardLetsMeBuild)
    {
        // A lock with no locker recorded, neither id, can be unlocked by anyone.
        if (!IsLocked(value)
            || ((lockedBy == 0L && string.IsNullOrEmpty(lockedByUser))
                || IsLocker(lockedBy, lockedByUser, me, myUser)))
        {
            return true;
        }

        switch (RuleOf(value))
        {
            // MeAndWardBuilders lets another player unlock only where the ward lets them build.
            case Unlocker.MeAndWardBuilders:
                return wardLetsMeBuild;
            case Unlocker.Anyone:
                return true;
            default:
                return false;
        }
    }

    // The locker, by character id or by platform id.
    internal static bool IsLocker(long lockedBy, string lockedByUser, long me, string myUser)
    {
        // A zero character id and an empty platform id never match, so two players without ids are
        // not taken for each other.
        return (me != 0L && lockedBy == me)
            || (!string.IsNullOrEmpty(lockedByUser) && !string.IsNullOrEmpty(myUser)
                && string.Equals(lockedByUser, myUser, StringComparison.Ordinal));
    }

    internal static bool OverridesLocks(bool unlockAnything, bool adminOrHost)
    {
        return unlockAnything && adminOrHost;
    }

    // Whether someone is in the admin list, as platform_id, or on Steam by the bare id too.
    internal static bool AdminListed(IList<string> adminList, string platform, string userId)
    {
        // A missing list, platform or id is never an admin.
        if (adminList == null || string.IsNullOrEmpty(platform) || string.IsNullOrEmpty(userId))
        {
            return false;
        }

        // Entries look like "Steam_123"; for Steam a bare "123" matches as well.
        return adminList.Contains(platform + "_" + userId)
            || (platform == "Steam" && adminList.Contains(userId));
    }

    internal static bool MayLock(bool onlyWhereYouBuild, bool mayBuildHere)
    {
        // With the setting off, anyone may lock anywhere.
        return !onlyWhereYouBuild || mayBuildHere;
    }

    internal static bool MayBuildHere(bool noBuildPlace, bool wardLetsMeBuild)
    {
        return !noBuildPlace && wardLetsMeBuild;
    }

    internal static bool KeysPressAt(bool pointed, bool keyHeld, bool toggledThisOne, bool mainKeyHeld)
    {
        // The key counts when it is held, or when this plant was just toggled and the main key is
        // still held.
        return pointed && (keyHeld || (toggledThisOne && mainKeyHeld));
    }

    // How the game should answer an interaction at a plant.
    internal static PickAnswer OnInteract(bool on, bool locked, bool keyHeldOnIt)
    {
        if (!on)
        {
            return PickAnswer.Game;
        }

        // The key is checked before the lock, so a held key goes to locking or unlocking even on a
        // locked plant.
        if (keyHeldOnIt)
        {
            return PickAnswer.KeysPress;
        }

        return locked ? PickAnswer.Refused : PickAnswer.Game;
    }

    internal static bool RefusedByOwner(bool on, int value, bool removing)
    {
        // A pick that is part of removing the plant is not refused here; RefusedRemoval decides
        // that.
        return on && IsLocked(value) && !removing;
    }

    internal static bool RefusedRemoval(bool on, bool noRemoving, bool removing, int value)
    {
        return on && noRemoving && removing && IsLocked(value);
    }

    internal static bool StartsLocked(StartLocking mode, string list, string prefab)
    {
        switch (mode)
        {
            case StartLocking.Everything:
                return true;
            case StartLocking.Listed:
                // The list is parsed on every call; names match without regard to case.
                return !string.IsNullOrEmpty(prefab) && Names(list).Contains(prefab.Trim());
            default:
                return false;
        }
    }

    // A comma-separated prefab list as a set of names, trimmed, empty entries out.
    internal static HashSet<string> Names(string text)
    {
        // The set ignores case, so "Carrot" and "carrot" are one entry.
        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        if (string.IsNullOrEmpty(text))
        {
            return names;
        }

        foreach (string raw in text.Split(','))
        {
            var name = raw.Trim();
            if (name.Length > 0)
            {
                names.Add(name);
            }
        }

        return names;
    }

    internal static bool ShowPadlocks(PadlockShow mode, bool keyHasModifiers, bool modifiersHeld)
    {
        return mode == PadlockShow.Always
            || (mode == PadlockShow.WhileModifierHeld && keyHasModifiers && modifiersHeld);
    }

    // Only letters and digits, the space, apostrophe, hyphen, underscore and dot,
    // cut to NameLength.
    internal static string Plain(string name)
    {
        if (string.IsNullOrEmpty(name))
        {
            return string.Empty;
        }

        var plain = new StringBuilder(name.Length);
        foreach (char c in name)
        {
            if (char.IsLetterOrDigit(c) || c == ' ' || c == '\'' || c == '-' || c == '_' || c == '.')
            {
                plain.Append(c);
            }
        }

        string trimmed = plain.ToString().Trim();
        // The cut is made after trimming, then trailing spaces are trimmed again, so a
        // 41-character name ending "ab c" keeps 40 and loses a space left at the end.
        return trimmed.Length <= NameLength ? trimmed : trimmed.Substring(0, NameLength).TrimEnd();
    }

    // Only ASCII letters, digits and the separators an id is written with, cut to IdLength.
    internal static string PlainId(string id)
    {
        if (string.IsNullOrEmpty(id))
        {
            return string.Empty;
        }

        var plain = new StringBuilder(id.Length);
        foreach (char c in id)
        {
            // The length is capped while copying, so at most 64 kept characters come out, however
            // long the input.
            if (plain.Length >= IdLength)
            {
                break;
            }

            // Only ASCII is kept, so a letter like 'é' is dropped here though Plain would keep it.
            if ((c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z') || (c >= '0' && c <= '9')
                || c == '_' || c == '-' || c == '.' || c == ':')
            {
                plain.Append(c);
            }
        }

        return plain.ToString();
    }

    // The key's name in yellow bold, then what it does.
    internal static string KeyLine(string keyText, string what)
    {
        return $"[<color=yellow><b>{keyText}</b></color>] {what}";
    }

    internal static string HoverLines(bool locked, bool showWho, string byName, bool byMe, bool mayUnlock, bool showHint, bool mayLock, string keyText)
    {
        bool keyed = !string.IsNullOrEmpty(keyText);
        if (!locked)
        {
            // Unlocked: the Lock hint shows only when hints are on, locking is allowed here and
            // the key has a name.
            return (showHint && mayLock && keyed) ? KeyLine(keyText, "Lock") : string.Empty;
        }

        string who = showWho
            ? byMe ? " by you" : !string.IsNullOrEmpty(byName) ? $" by {byName}" : string.Empty
            : string.Empty;
        string line = $"<color={LockedColor}>Locked</color>{who}";
        // The Unlock line needs both the right to unlock and a key name; otherwise only "Locked"
        // shows.
        return mayUnlock && keyed ? $"{line}\n{KeyLine(keyText, "Unlock")}" : line;
    }

    private static string Who(bool showWho, string byName, bool byMe)
    {
        if (!showWho)
        {
            return string.Empty;
        }

        if (byMe)
        {
            return " by you";
        }

        return !string.IsNullOrEmpty(byName) ? $" by {byName}" : string.Empty;
    }

    // The text with one line taken out.
    internal static string Without(string text, string line)
    {
        if (string.IsNullOrEmpty(text) || string.IsNullOrEmpty(line))
        {
            return text ?? string.Empty;
        }

        int i = text.IndexOf(line, StringComparison.Ordinal);
        // Only the first occurrence is removed; the text is returned as it was if the line isn't
        // in it.
        return i < 0 ? text : text.Remove(i, line.Length);
    }

    // Lines added at the end of a text, empty ones left out.
    internal static string Joined(string text, string lines)
    {
        text = text ?? string.Empty;
        if (string.IsNullOrEmpty(lines))
        {
            return text;
        }

        return text.Length == 0 ? lines : $"{text}\n{lines}";
    }

    // What the locker is told on locking, by the rule the lock was put on with.
    internal static string LockedSay(Unlocker rule)
    {
        // The rule goes through ValueOf and RuleOf so any unknown rule is said as OnlyMe, the same
        // as it is stored.
        switch (RuleOf(ValueOf(rule)))
        {
            case Unlocker.MeAndWardBuilders:
                return "Locked: you, and anyone the ward here lets build, can unlock it.";
            case Unlocker.Anyone:
                return "Locked: anyone with Pick Me Not can unlock it.";
            default:
                return "Locked: only you can unlock it.";
        }
    }

    internal static string CantUnlockSay(int value, string byName)
    {
        string who = string.IsNullOrEmpty(byName) ? "whoever locked it" : byName;
        return RuleOf(value) == Unlocker.MeAndWardBuilders
            ? $"Only {who}, or someone the ward here lets build, can unlock it."
            : $"Only {who} can unlock it.";
    }

    internal static string RefusedSay(string byName, bool byMe, bool mayUnlock, string keyText)
    {
        string line = $"Locked{Who(true, byName, byMe)}.";
        return mayUnlock && !string.IsNullOrEmpty(keyText) ? $"{line} {keyText} unlocks it." : line;
    }
}
