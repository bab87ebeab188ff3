/*
 * Decides how an interaction with a pickable is answered. When the local player's pick is refused,
 * it says why in the centre of the screen, at most once every SayEvery seconds through the shared
 * saidAt.
 */
using UnityEngine;

namespace PickMeNot;

internal static class Picking
{
    // A refused pick is explained at most once a second.
    private static float saidAt = float.NegativeInfinity;
    private const float SayEvery = 1f;

    internal static PickAnswer Answer(Pickable pickable, Humanoid character, bool repeat)
    {
        ZNetView view = pickable.GetComponent<ZNetView>();
        int value = Locks.Value(view);
        // Only the local player pointing at this pickable counts. Anyone else gets a plain refusal
        // when the pickable is locked and the game's own answer when it is not.
        bool asksHere = character != null && character == Player.m_localPlayer
            && Plants.IsPointed(pickable);
        bool keyHeldOnIt = LockRules.KeysPressAt(asksHere, asksHere && Settings.KeyHeld(),
            KeyPress.JustToggled(pickable), asksHere && Settings.MainKeyHeld());
        PickAnswer answer = LockRules.OnInteract(true, LockRules.IsLocked(value), keyHeldOnIt);

        if (answer == PickAnswer.Refused && asksHere && !repeat && Settings.SayWhy.Value)
        {
            SayLocked(view, value, pickable.transform.position);
        }

        return answer;
    }

    private static void SayLocked(ZNetView view, int value, Vector3 at)
    {
        // saidAt starts at negative infinity, so the first refusal always speaks. With refusals at
        // 10.0 and 10.5 only the first speaks, and the next one at 11.0 speaks again.
        if (Time.time - saidAt < SayEvery)
        {
            return;
        }

        saidAt = Time.time;
        bool mayUnlock = KeyPress.MayUnlock(view, value, at);
        string name = Locks.ByName(view);
        DrareVex.Kit.Say.Center(LockRules.RefusedSay(name, Locks.ByMe(view), mayUnlock, Settings.KeyText()));
    }
}
