namespace Terraformer.Trees;

// The window in which a planting locks what the preview shows in it, so that the lock is a choice and not a side effect.
//
// It is armed by a click on a sapling while the preview is up, and stays open for a short while in time or in frames.
//
// Kept in one class, with the clock passed in, so that the rules can be read and can be tested without the game's time.
internal sealed class LockWindow {
  private int prefab;
  private Pick pick;
  private float last;
  private int lastFrame;
  private bool armed;

  internal bool Armed { get { return armed; } }
  internal int Prefab { get { return prefab; } }

  // A click on a sapling: what the next one will say.
  internal void Arm(int prefabHash, Pick pickToWrite, float now, int frame) {
    // A pick with nothing in it never arms the window, so a click with locking off can't lock
    // anything.
    armed = !pickToWrite.IsEmpty;
    prefab = prefabHash;
    pick = pickToWrite;
    last = now;
    lastFrame = frame;
  }

  // A click elsewhere, or pressing the preview key: the window is shut.
  internal void Disarm() {
    armed = false;
  }

  internal bool Open(float now, int frame) {
    // The lock stays open while either the time or the frame count is still within its limit.
    return armed && (now - last <= TreeRules.QuietSeconds || frame - lastFrame <= TreeRules.QuietFrames);
  }

  internal void Expire(float now, int frame) {
    if (armed && !Open(now, frame)) armed = false;
  }

  // The pick for the next sapling, if the window is open: a fresh ghost of the prefab that was clicked, not already
  // locked. Taking it keeps the window open from now; a window found shut is disarmed.
  internal Pick? Take(int prefabHash, bool fresh, bool alreadyLocked, float now, int frame) {
    if (!armed) return null;

    if (!Open(now, frame)) { armed = false; return null; }

    // A ghost already locked is left as it is, so a second pass over the same sapling can't
    // overwrite it.
    if (!fresh || alreadyLocked || prefabHash != prefab) return null;

    // Each sapling taken starts the window again, so a row planted by one click gets locked along
    // its whole length.
    last = now;
    lastFrame = frame;
    return pick;
  }
}
