/*
 * Decides whether a projectile passes through a listed piece and lets dropped items fall through
 * listed pieces. ProjectilePart classifies the shooter from the projectile's owner, hit type and
 * the scene's catapult prefabs, then ShotRules checks that shooter's switch and the size cap.
 * ItemPasser sits on each dropped item, registers itself in a shared list and switches off physics
 * contact between the item's colliders and listed pieces. It does this on contact and on a slow
 * repeating check, and undoes it when the lists change or on restore.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace BarNone
{
    /// <summary>Who fired a projectile, as the projectile settings tell them apart.</summary>
    internal enum Shooter
    {
        Player,
        Tame,
        Enemy,
        Ballista,
    }

    internal static class ProjectilePart
    {
        // the prefab names of the catapults' shots, read once per scene
        private static HashSet<string> catapultShots;
        private static ZNetScene catapultShotsOf;

        internal static bool On
        {
            get { return Module.IsOn && Settings.ProjectilesThrough.Value && !Rivals.ProjectilesStandAside && !Broken.Is(Feature.Projectiles) && GameHooks.ProjectilesReady; }
        }

        // on, or only logging hits
        internal static bool Watching
        {
            // Logging alone keeps the hit patch calling in, so hits are still described while
            // passing is switched off.
            get { return On || (Module.IsOn && Settings.LogHits.Value && !Rivals.ProjectilesStandAside && !Broken.Is(Feature.Projectiles) && GameHooks.ProjectilesReady); }
        }

        // true lets the game's hit run, false lets the projectile pass the piece
        internal static bool BeforeOnHit(Projectile projectile, Collider collider)
        {
            if (collider == null) return true;

            bool sparing = On;
            bool logging = Settings.LogHits.Value;
            bool listed = PieceLists.Has(PieceLists.Projectiles, collider);

            // Only a listed piece with the part on can be passed, so every other hit keeps the
            // game's result unless it is being logged.
            if (!(sparing && listed) && !logging) return true;

            Character owner = GameHooks.OwnerOf(projectile);
            bool thrown = owner != null;
            HitData.HitType type = projectile.m_hitType;
            // The catapult shot lookup runs only for ownerless projectiles whose hit type doesn't
            // already mark them as a turret's or catapult's.
            bool catapult = !thrown && type != HitData.HitType.Turret && type != HitData.HitType.Catapult && IsCatapultShot(projectile);
            // The player and tamed checks are gated by thrown, so a null owner is never called.
            Shooter shooter = ShotRules.ShooterOf(thrown, thrown && owner.IsPlayer(), thrown && owner.IsTamed(), type, catapult);
            // For example, a player's shot of radius 0.2 at a listed wall, with player shots on
            // and a largest size of 0.5, passes; with a largest size of 0.1 it hits.
            bool passes = sparing && listed
                && ShotRules.Passes(shooter, projectile.m_rayRadius,
                    Settings.PlayersShots.Value, Settings.BallistasShots.Value, Settings.TamesShots.Value, Settings.EnemiesShots.Value,
                    Settings.LargestProjectile.Value);

            if (logging)
            {
                string line = "Projectile " + Utils.GetPrefabName(projectile.gameObject) + " (size " + projectile.m_rayRadius.ToString("0.###") + " m, "
                    + ShotRules.Describe(shooter) + ") hit " + NameOf(collider)
                    + (listed ? ", a listed piece" : string.Empty) + ": "
                    + (passes ? "passes through" : listed ? (sparing ? "hits (not this shooter or size)" : "hits (the part is off)") : "hits") + ".";
                Module.Log.LogInfo(line);
            }
            return !passes;
        }

        // whether the projectile is one of the shots the scene's catapult prefabs fire
        private static bool IsCatapultShot(Projectile projectile)
        {
            ZNetScene scene = ZNetScene.instance;
            if (scene == null) return false;

            // The set is rebuilt whenever ZNetScene.instance is a different object from the one it
            // was built from, so each scene's own prefab list is used.
            if (catapultShots == null || !ReferenceEquals(catapultShotsOf, scene))
            {
                catapultShots = new HashSet<string>(StringComparer.Ordinal);
                catapultShotsOf = scene;
                foreach (GameObject prefab in scene.m_prefabs)
                {
                    Catapult catapult = prefab == null ? null : prefab.GetComponent<Catapult>();
                    if (catapult != null && catapult.m_projectile != null) catapultShots.Add(Utils.GetPrefabName(catapult.m_projectile.gameObject));
                }
            }
            return catapultShots.Contains(Utils.GetPrefabName(projectile.gameObject));
        }

        private static string NameOf(Collider collider)
        {
            string piece = PieceNames.Of(collider);
            // A collider outside any piece is named by its root object's prefab name instead.
            string objectName = piece ?? Utils.GetPrefabName(collider.transform.root.gameObject);
            return piece == null ? objectName : "the piece " + objectName;
        }
    }

    internal static class ShotRules
    {
        internal static Shooter ShooterOf(bool hasOwner, bool ownerIsPlayer, bool ownerIsTamed, HitData.HitType hitType, bool catapultShot)
        {
            // An owner decides first: player, then tame, otherwise enemy; an ownerless shot is a
            // ballista's when its hit type is Turret or Catapult or it is a known catapult shot,
            // else an enemy's.
            if (hasOwner) return ownerIsPlayer ? Shooter.Player : ownerIsTamed ? Shooter.Tame : Shooter.Enemy;
            return hitType == HitData.HitType.Turret || hitType == HitData.HitType.Catapult || catapultShot ? Shooter.Ballista : Shooter.Enemy;
        }

        internal static string Describe(Shooter shooter)
        {
            return shooter == Shooter.Player ? "a player's" : shooter == Shooter.Ballista ? "a ballista's or catapult's" :
                shooter == Shooter.Tame ? "a tame's" : "an enemy's or the world's";
        }

        // the shooter's switch, then the size cap (0 or less: no cap)
        internal static bool Passes(Shooter shooter, float radius, bool players, bool ballistas, bool tames, bool enemies, float largest)
        {
            // A cap of 0 or less lets every size through; otherwise the radius may equal the cap,
            // so radius 0.3 with cap 0.3 still passes.
            bool sizedRight = largest <= 0f || radius <= largest;
            return (shooter == Shooter.Player ? players : shooter == Shooter.Ballista ? ballistas : shooter == Shooter.Tame ? tames : enemies) && sizedRight;
        }
    }

    // Sits on a dropped item and lets it fall through the pieces on the item list, checking again while it rests.
    internal sealed class ItemPasser : MonoBehaviour
    {
        internal const float CheckEvery = 2f;

        /// <summary>
        /// Each passer keeps its own index into this list so that removal can swap the last entry
        /// into its slot.
        /// </summary>
        internal static readonly List<ItemPasser> Live = new List<ItemPasser>();

        /// <summary>
        /// These hand arguments to the cached delegates, which read and clear them before working
        /// so no passer stays referenced.
        /// </summary>
        private static ItemPasser waitingPasser;
        private static Collider waitingOther;

        private Collider[] own;
        private Rigidbody body;
        private ZNetView nview;
        private string itemName;
        private string itemKey;
        /// <summary>
        /// Kept between slow checks and passed by reference to ItemRules.PassOnCheck, which may
        /// change it.
        /// </summary>
        private bool passedAsOwner;
        private int liveIndex = -1;
        private readonly List<Collider> ignored = new List<Collider>();
        private readonly List<Collider> logged = new List<Collider>();

        private void Awake()
        {
            own = GetComponentsInChildren<Collider>();
            body = GetComponent<Rigidbody>();
            nview = GetComponent<ZNetView>();
            itemName = Utils.GetPrefabName(gameObject);
            itemKey = itemName.ToLowerInvariant();
            liveIndex = Live.Count;
            Live.Add(this);
        }

        private void Start()
        {
            // The first check comes after a random 0.5 to 1.5 s, so items dropped together check
            // on different frames, and then every CheckEvery seconds.
            InvokeRepeating("SlowCheck", UnityEngine.Random.Range(0.5f, 1.5f), CheckEvery);
        }

        private void OnDestroy()
        {
            // Swap-remove: with Live [A, B, C] and A destroyed at 0, C moves into slot 0, takes
            // index 0 and the last slot is dropped, giving [C, B]; the ReferenceEquals check skips
            // a passer whose slot no longer holds it.
            if (liveIndex >= 0 && liveIndex < Live.Count && ReferenceEquals(Live[liveIndex], this))
            {
                int last = Live.Count - 1;
                ItemPasser moved = Live[last];
                Live[liveIndex] = moved;
                moved.liveIndex = liveIndex;
                Live.RemoveAt(last);
            }
            liveIndex = -1;
        }

        internal static void RestoreEvery()
        {
            // Iterates a copy and sets liveIndex to -1 before the deferred Destroy, so the later
            // OnDestroy leaves the list alone and Live.Clear empties it in one step.
            foreach (ItemPasser passer in Live.ToArray())
            {
                if (passer != null)
                {
                    passer.Restore();
                    passer.liveIndex = -1;
                    Destroy(passer);
                }
            }
            Live.Clear();
        }

        private void OnCollisionEnter(Collision collision)
        {
            Collider other = collision.collider;
            if (own == null || own.Length == 0 || other == null || body == null || !ItemPart.On) return;

            waitingPasser = this;
            waitingOther = other;
            Module.Guard("letting an item fall through a piece", touchWaiting);
        }

        private void SlowCheck()
        {
            waitingPasser = this;
            Module.Guard("letting a resting item fall through a piece", checkWaiting);
        }

        private void SlowWork()
        {
            // Without a rigidbody the item can't fall, so its ignored pairs are undone and the
            // passer removes itself.
            if (body == null)
            {
                Restore();
                Destroy(this);
                return;
            }
            if (ItemPart.On) CheckOwner();
        }

        internal bool Excepted { get { return PieceLists.ExceptItems.HasName(itemKey); } }

        internal int IgnoredCount { get { return ignored.Count; } }

        internal void PassWhatItTouches()
        {
            // Falls is asked as if a piece were listed; if even a listed piece wouldn't let this
            // item fall, there is nothing worth searching for.
            if (own == null || body == null || !ItemRules.Falls(true, Excepted)) return;

            foreach (Collider piece in ItemPart.ListedTouching(own)) Ignore(piece);
        }

        internal void FollowTheLists()
        {
            bool excepted = Excepted;
            // Walks backward so RemoveAt doesn't shift entries not yet visited; pieces no longer
            // listed, or now excepted, get their collisions back before touching pieces are
            // searched again.
            for (int i = ignored.Count - 1; i >= 0; i--)
            {
                Collider other = ignored[i];
                if (other == null || !ItemRules.Falls(PieceLists.Has(PieceLists.Items, other), excepted))
                {
                    if (other != null) SetIgnored(other, false);
                    ignored.RemoveAt(i);
                }
            }
            PassWhatItTouches();
        }

        internal void Restore()
        {
            foreach (Collider other in ignored)
            {
                if (other != null) SetIgnored(other, false);
            }
            ignored.Clear();
        }

        private void Ignore(Collider other)
        {
            SetIgnored(other, true);
            if (!ignored.Contains(other)) ignored.Add(other);
            // Waking the body lets a resting item drop through at once instead of waiting for
            // physics to wake it.
            if (body != null) body.WakeUp();
        }

        private void SetIgnored(Collider other, bool ignore)
        {
            // A pair is changed only while both colliders are enabled and active; a skipped pair
            // keeps whatever setting it had.
            if (!other.enabled || !other.gameObject.activeInHierarchy) return;

            foreach (Collider mine in own)
            {
                if (mine != null && mine.enabled && mine.gameObject.activeInHierarchy) Physics.IgnoreCollision(mine, other, ignore);
            }
        }

        private void Touched(Collider other)
        {
            bool listed = PieceLists.Has(PieceLists.Items, other);
            bool excepted = Excepted;
            if (ItemRules.Falls(listed, excepted)) Ignore(other);

            // Each piece collider is logged once per item; colliders that aren't pieces are never
            // logged or remembered.
            if (Settings.LogItems.Value && !logged.Contains(other))
            {
                string piece = PieceNames.Of(other);
                if (piece != null)
                {
                    logged.Add(other);
                    Module.Log.LogInfo(ItemRules.Describe(itemName, piece, listed, excepted));
                }
            }
        }

        private void CheckOwner()
        {
            bool owner = nview != null && nview.IsValid() && nview.IsOwner();
            // PassOnCheck decides from the current ownership and the remembered flag whether this
            // check goes on to pass touching pieces.
            if (!ItemRules.PassOnCheck(owner, ref passedAsOwner)) return;

            PassWhatItTouches();
            if (ignored.Count > 0 && body != null) body.WakeUp();
        }

        private static readonly Action touchWaiting = TouchWaiting;
        private static readonly Action checkWaiting = CheckWaiting;

        private static void TouchWaiting()
        {
            // The fields are copied to locals and cleared before the work, so they are empty
            // afterwards even if the work fails.
            ItemPasser passer = waitingPasser;
            Collider other = waitingOther;
            waitingPasser = null;
            waitingOther = null;
            if (passer != null && other != null) passer.Touched(other);
        }

        private static void CheckWaiting()
        {
            ItemPasser passer = waitingPasser;
            waitingPasser = null;
            if (passer != null) passer.SlowWork();
        }
    }
}
