using System;
using Splatform;
using UnityEngine;

namespace PickMeNot;

internal static class Locks
{
    // The keys the lock lives under, on the plant and on the pickable it grows into.
    internal const string LockKey = "obtetia.pickmenot.lock";
    internal const string ByKey = "obtetia.pickmenot.lockby";
    internal const string ByUserKey = "obtetia.pickmenot.lockbyuser";
    internal const string ByNameKey = "obtetia.pickmenot.lockbyname";

    /// <summary>
    /// The hashes are taken once; the keys are hashed with the game's stable hash, so every peer
    /// reads the same entries.
    /// </summary>
    private static readonly int LockHash = LockKey.GetStableHashCode();
    private static readonly int ByHash = ByKey.GetStableHashCode();
    private static readonly int ByUserHash = ByUserKey.GetStableHashCode();
    private static readonly int ByNameHash = ByNameKey.GetStableHashCode();

    // The local platform account, kept once known.
    private static string myUser;

    internal static bool Valid(ZNetView view)
    {
        return view != null && view.IsValid();
    }

    internal static int Value(ZNetView view)
    {
        // A missing or invalid view reads as unlocked, so a plant whose network object is gone is
        // never refused.
        return Valid(view) ? view.GetZDO().GetInt(LockHash, LockRules.Unlocked) : LockRules.Unlocked;
    }

    internal static long By(ZNetView view)
    {
        return Valid(view) ? view.GetZDO().GetLong(ByHash, 0L) : 0L;
    }

    // The locker's platform id, cleaned to what a platform id may hold.
    internal static string ByUser(ZNetView view)
    {
        // The stored id is cleaned again on reading, because another peer may have written
        // anything there.
        return Valid(view) ? LockRules.PlainId(view.GetZDO().GetString(ByUserHash, string.Empty)) : string.Empty;
    }

    // The locker's name, cleaned to what a player name may hold.
    internal static string ByName(ZNetView view)
    {
        return Valid(view) ? LockRules.Plain(view.GetZDO().GetString(ByNameHash, string.Empty)) : string.Empty;
    }

    internal static void Lock(ZNetView view, Unlocker rule)
    {
        // The rule is folded to one of the three known values before it is stored, and the name is
        // cut to NameLength.
        Write(view, LockRules.ValueOf(rule), MyId(), MyUser(), LockRules.Plain(MyName()));
    }

    internal static void Unlock(ZNetView view)
    {
        // An unlock clears the locker too, so a later lock never shows an old locker's name.
        Write(view, LockRules.Unlocked, 0L, string.Empty, string.Empty);
    }

    // For the thing a plant grows into: same lock, same locker.
    internal static void Copy(ZNetView view, int value, long by, string user, string name)
    {
        Write(view, value, by, LockRules.PlainId(user), LockRules.Plain(name));
    }

    private static void Write(ZNetView view, int value, long by, string user, string name)
    {
        if (!Valid(view))
        {
            return;
        }

        // Take ownership, write the lock and push it out right away.
        view.ClaimOwnership();
        ZDO zdo = view.GetZDO();
        zdo.Set(LockHash, value);
        zdo.Set(ByHash, by);
        zdo.Set(ByUserHash, user ?? string.Empty);
        zdo.Set(ByNameHash, name ?? string.Empty);
        // Without a ZDOMan the entries are still set locally, only not pushed.
        ZDOMan.instance?.ForceSendZDO(zdo.m_uid);
    }

    // 0 when there is no player profile.
    internal static long MyId()
    {
        PlayerProfile profile = Game.instance != null ? Game.instance.GetPlayerProfile() : null;
        return profile != null ? profile.GetPlayerID() : 0L;
    }

    // The signed-in platform account's id; empty without one.
    internal static string MyUser()
    {
        // Only a found id is cached; an empty result is asked for again next time, so signing in
        // later still gets picked up.
        if (!string.IsNullOrEmpty(myUser))
        {
            return myUser;
        }

        try
        {
            ILocalUser user = PlatformManager.DistributionPlatform?.LocalUser;
            if (user == null || !user.IsSignedIn)
            {
                return string.Empty;
            }

            PlatformUserID id = user.PlatformUserID;
            myUser = id.IsValid ? LockRules.PlainId(id.ToString()) : string.Empty;
            return myUser;
        }
        catch (Exception)
        {
            return string.Empty;
        }
    }

    private static string MyName()
    {
        PlayerProfile profile = Game.instance != null ? Game.instance.GetPlayerProfile() : null;
        return profile != null ? profile.GetName() : string.Empty;
    }

    internal static bool ByMe(ZNetView view)
    {
        // Either id is enough: the character id or the platform account.
        return LockRules.IsLocker(By(view), ByUser(view), MyId(), MyUser());
    }

    // Whether I may unlock it by the rule the lock carries.
    internal static bool MayUnlockByLock(ZNetView view, int value, bool wardLetsMeBuild)
    {
        return LockRules.MayUnlock(value, By(view), ByUser(view), MyId(), MyUser(), wardLetsMeBuild);
    }
}
