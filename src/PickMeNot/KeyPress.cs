using System;
using DrareVex.Kit;
using Splatform;
using UnityEngine;

namespace PickMeNot;

/// <summary>
/// The key that locks or unlocks the plant pointed at.
/// </summary>
internal static class KeyPress
{
    /// <summary>
    /// The plant the key last toggled, kept while the main key is held.
    /// </summary>
    private static Component toggled;

    internal static void Update()
    {
        // Kept until the plant is destroyed or the main key is let go; ReferenceEquals sees a
        // destroyed Unity object that == calls null.
        if (!ReferenceEquals(toggled, null) && (toggled == null || !Settings.MainKeyHeld()))
            toggled = null;

        if (!Module.IsOn || !Settings.KeyPressed() || !Settings.TakesKeys())
            return;

        if (Plants.Pointed(out var target))
            Toggle(target);
    }

    internal static void Forget()
    {
        toggled = null;
    }

    internal static bool JustToggled(Component plant)
    {
        // A destroyed plant never matches.
        return plant != null && toggled != null && toggled == plant;
    }

    internal static void Toggle(Target target)
    {
        // Noted before any check, so a refused press also counts as just toggled.
        toggled = target.Thing;
        var view = target.View;
        var value = Locks.Value(view);
        var at = target.Position;

        if (LockRules.IsLocked(value))
        {
            if (!MayUnlock(view, value, at))
            {
                // Only a lock builders under the ward may open flashes the ward that refused.
                if (LockRules.RuleOf(value) == Unlocker.MeAndWardBuilders)
                    Ward.Flash(at);
                Say.Center(LockRules.CantUnlockSay(value, Locks.ByName(view)));
                return;
            }
            Locks.Unlock(view);
            Say.Center("Unlocked.");
            return;
        }

        if (!Plants.Lockable(target, Settings.WhatCanBeLocked.Value))
        {
            Say.Center("Only plants can be locked (the setting \"What can be locked\").");
            return;
        }

        if (!LockRules.MayLock(Settings.LockOnlyWhereYouBuild.Value, Ward.MayBuildHere(at)))
        {
            // A no-build place is named as such; any other refusal flashes the ward.
            if (Ward.NoBuildPlace(at))
            {
                Say.Center("You can't lock it: nobody may build here.");
                return;
            }
            Ward.Flash(at);
            Say.Center("You can't lock it: the ward here doesn't let you build.");
            return;
        }

        var who = Settings.WhoMayUnlock.Value;
        Locks.Lock(view, who);
        Say.Center(LockRules.LockedSay(who));
    }

    /// <summary>
    /// Whether the local player may unlock: an admin or host with "unlock anything" on, or whoever the lock itself lets.
    /// </summary>
    internal static bool MayUnlock(ZNetView view, int value, Vector3 at)
    {
        var anything = Settings.UnlockAnything.Value;
        // Unlock anything only helps an admin or host; anyone else falls back to what the lock
        // allows.
        return (anything && LockRules.OverridesLocks(anything, AdminOrHost()))
            || Locks.MayUnlockByLock(view, value, Ward.LetsMeBuild(at));
    }

    /// <summary>
    /// The host, or a player on the server's admin list by platform and user id.
    /// </summary>
    private static bool AdminOrHost()
    {
        var net = ZNet.instance;
        if (net == null)
            return false;
        if (net.LocalPlayerIsAdminOrHost())
            return true;

        // Any failure reading the platform user or admin list counts as not an admin.
        try
        {
            var id = ((IUser)PlatformManager.DistributionPlatform.LocalUser).PlatformUserID;
            return id.IsValid && LockRules.AdminListed(net.GetAdminList(), id.m_platform.ToString(), id.m_userID);
        }
        catch (Exception)
        {
            return false;
        }
    }
}
