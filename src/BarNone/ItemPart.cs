using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace BarNone
{
    // ItemDrop.Awake: loose items with a body and a live network view, fish aside, get a passer that lets
    // them through the listed pieces
    internal static class ItemPart
    {
        internal static bool On
        {
            get { return Module.IsOn && Settings.ItemsThrough.Value && !Broken.Is(Feature.Items) && GameHooks.ItemsReady; }
        }

        internal static void AfterItemDropAwake(ItemDrop item)
        {
            if (item == null || !ShouldCarry(item)) return;
            // Never added twice, whether Awake ran again or PassEveryItem reached it first.
            if (item.GetComponent<ItemPasser>() == null) item.gameObject.AddComponent<ItemPasser>();
        }

        private static bool ShouldCarry(ItemDrop item)
        {
            // one with a body, in play, and not a fish
            return ItemRules.Carries(item.GetComponent<Rigidbody>() != null,
                item.TryGetComponent(out ZNetView view) && view.IsValid(),
                item.GetComponent<Fish>() != null);
        }

        // follows the option and both lists as they change mid-game
        private static bool wasOn;
        private static string pieceList, exceptList;
        internal static void Follow()
        {
            bool on = On;
            // While off both lists are held as null, so a list edited while off reads as no change
            // until it is switched on.
            string pieces = on ? Settings.ItemPieces.Value : null;
            string except = on ? Settings.ExceptItems.Value : null;

            ItemChange change = ItemRules.ChangeOf(wasOn, pieceList, exceptList, on, pieces, except);
            if (change == ItemChange.None) return;
            // Saved only after a real change, so the comparison is always against what was last
            // applied.
            wasOn = on;
            pieceList = pieces;
            exceptList = except;

            switch (change)
            {
                case ItemChange.SwitchedOn:   PassEveryItem(); break;
                case ItemChange.SwitchedOff:  RestorePairs(); break;
                // Entries can be destroyed objects, so each is checked before use.
                default:                      for (int i = 0; i < ItemPasser.Live.Count; i++) { ItemPasser pair = ItemPasser.Live[i]; if (pair != null) pair.FollowTheLists(); } break;
            }
        }

        // every item back to the game's behaviour
        internal static void RestoreAll() { RestorePairs(); }

        private static void RestorePairs()
        {
            ItemPasser.RestoreEvery();
            // Must be cleared so the next Follow while on is seen as SwitchedOn and walks the
            // world again.
            wasOn = false;
        }

        private static void PassEveryItem()
        {
            // Covers items dropped before the option came on, which Awake hook never saw carrying.
            foreach (ItemDrop item in Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None))
            {
                if (item == null || !ShouldCarry(item)) continue;
                ItemPasser pair = item.GetComponent<ItemPasser>();
                if (pair == null) pair = item.gameObject.AddComponent<ItemPasser>();
                pair.PassWhatItTouches();
            }
        }

        // the listed pieces whose surface one of the item's own colliders is currently touching
        private static readonly Collider[] touching = new Collider[64];
        private static readonly List<Collider> kept = new List<Collider>();
        private static readonly int[] masks = new int[32];
        private static readonly bool[] maskKnown = new bool[32];

        internal static List<Collider> ListedTouching(Collider[] own)
        {
            kept.Clear();
            foreach (Collider mine in own)
            {
                if (mine == null || !mine.enabled || mine.isTrigger) continue;
                Bounds bounds = mine.bounds;
                // The radius is the half-diagonal of the bounds plus 0.05, a sphere round the
                // whole collider with a small margin, e.g. extents (0.3, 0.4, 0) give 0.5 + 0.05 =
                // 0.55.
                int n = Physics.OverlapSphereNonAlloc(bounds.center, bounds.extents.magnitude + 0.05f, touching,
                    MaskFor(mine.gameObject.layer), QueryTriggerInteraction.Ignore);   // the layers it would have touched anyway
                for (int i = 0; i < n; i++)
                {
                    Collider collider = touching[i];
                    // A collider touched by several of the item's own colliders is kept once.
                    if (collider == null || kept.Contains(collider) || !PieceLists.Has(PieceLists.Items, collider)) continue;
                    kept.Add(collider);
                }
            }
            // The same shared list is reused and cleared on each call, so a caller must finish
            // with it before calling again.
            return kept;
        }

        // the layers the physics settings let this layer collide with, worked out once per layer
        private static int MaskFor(int layer)
        {
            // Unity layers run 0 to 31; anything else hits nothing.
            if (layer < 0 || layer > 31) return 0;
            if (!maskKnown[layer])
            {
                int mask = 0;
                for (int other = 0; other < 32; other++)
                    if (other != layer && !Physics.GetIgnoreLayerCollision(layer, other)) mask |= 1 << other;
                masks[layer] = mask;
                maskKnown[layer] = true;
            }
            return masks[layer];
        }
    }
}
