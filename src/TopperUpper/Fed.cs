using System;
using System.Collections.Generic;
using TopperUpper.Logic;
using UnityEngine;

namespace TopperUpper
{
    // One fed piece: a light or fire, or a station. What it is and where it came from are read once, when it is
    // noted. The rest is this mod's memory of it.
    internal sealed class Fed
    {
        internal readonly MonoBehaviour Component;
        internal readonly FedType Type;
        internal readonly ZNetView View;
        internal readonly string Prefab;

        // When it's next looked at, and when its products are next looked at.
        internal float Due;
        internal float ProductsDue;

        // Why it was last left alone.
        internal string Why;

        // Who last owned it, so a change from owned to ownerless can be seen.
        internal long LastOwner;

        // Looks in a row that found it with nothing left to burn.
        internal int Barren;

        // When it was noted.
        internal readonly float LoadedAt;

        internal bool CatchUpDone;
        internal bool OwnedElsewhere;

        private string rootPrefab;

        // When the server took it over, and when it was last fed by hand.
        internal float ServerTookAt = -1000f;
        /// <summary>
        /// Start far in the past so the first hand feed or takeover check isn't held back by a
        /// wait.
        /// </summary>
        internal float HandFedAt = -1000f;

        /// <summary>
        /// Below zero means not waiting for a catch-up.
        /// </summary>
        internal float CatchUpWaitSince = -1f;
        internal float CatchUpLookedAt = -1000f;
        internal float WindNotedAt = -1000f;

        internal Fed(MonoBehaviour component, FedType type, ZNetView view)
        {
            Component = component;
            Type = type;
            View = view;
            Prefab = Utils.GetPrefabName(component.gameObject);
            LoadedAt = Time.time;
        }

        // The prefab name of the whole piece, read from its network view.
        internal string RootPrefab
        {
            get
            {
                // Read on first use and kept, falling back to the component's own prefab when the
                // view's object is gone.
                return rootPrefab ?? (rootPrefab = View != null && View.gameObject != null
                    ? Utils.GetPrefabName(View.gameObject) : Prefab);
            }
        }
        internal bool Alive => Component != null && View != null && View.IsValid();

        // Fires are lights, and so is the bathtub, which is noted as a smelter.
        internal bool IsLight => Type == FedType.Fire || Type == FedType.Smelter && Prefab == "piece_bathtub";
        internal Vector3 Position => Component.transform.position;
        internal ZDO Zdo => View.GetZDO();
        internal bool Mine => View.IsOwner();

        internal bool PlayerBuilt
        {
            get
            {
                Piece piece = Component.GetComponentInParent<Piece>();
                return piece != null && piece.IsPlacedByPlayer();
            }
        }

        internal int Mark => Marks.Feed(this);
        internal string LinkText => Marks.LinkText(this);
    }

    internal static class Registry
    {
        internal static readonly List<Fed> All = new List<Fed>();
        private static bool toldFailed;

        // Keyed by the component, so each piece is noted once.
        private static readonly Dictionary<MonoBehaviour, Fed> ByComponent = new Dictionary<MonoBehaviour, Fed>();

        internal static void Add(MonoBehaviour component, FedType type, ZNetView view)
        {
            try
            {
                // Without a ZDO the piece can't carry marks or be owned, so it isn't noted.
                if (component == null || view == null || view.GetZDO() == null) return;
                if (ByComponent.ContainsKey(component)) return;

                Fed fed = new Fed(component, type, view);
                ByComponent[component] = fed;
                All.Add(fed);
                // Fermenters are watched for catching up.
                if (type == FedType.Fermenter) CatchUps.Watch(fed);
            }
            catch (Exception armoured)
            {
                // A piece that can't be noted isn't fed. This is said once, not for each piece.
                if (!toldFailed)
                { toldFailed = true; Module.Warn($"A light or station couldn't be noted, so it isn't fed: {armoured}"); }
            }
        }

        internal static Fed Of(MonoBehaviour component)
        {
            if (component == null) return null;
            // A noted piece whose view is no longer valid is treated as unknown.
            if (!ByComponent.TryGetValue(component, out Fed fed) || !fed.Alive) return null;
            return fed;
        }

        // The fed piece that the hovered object belongs to. Stations are looked for first and fires last.
        internal static Fed Pointed(GameObject hover)
        {
            if (hover == null) return null;

            // The first match wins, so a piece with both a station and a fireplace is treated as
            // the station.
            MonoBehaviour component = (MonoBehaviour)hover.GetComponentInParent<Smelter>()
                ?? (MonoBehaviour)hover.GetComponentInParent<Fermenter>()
                ?? (MonoBehaviour)hover.GetComponentInParent<ShieldGenerator>()
                ?? (MonoBehaviour)hover.GetComponentInParent<CookingStation>()
                ?? (MonoBehaviour)hover.GetComponentInParent<Turret>()
                ?? (MonoBehaviour)hover.GetComponentInParent<Beehive>()
                ?? (MonoBehaviour)hover.GetComponentInParent<SapCollector>()
                ?? hover.GetComponentInParent<Fireplace>();
            return Of(component);
        }

        // Drops pieces whose component or ZDO is gone, and tells each turn list which index went.
        internal static int Prune(params Turns[] turns)
        {
            int removed = 0;
            // Walks backwards so RemoveAt doesn't shift the indexes still to be checked, and each
            // turn list gets the index as it was when removed.
            for (int index = All.Count - 1; index >= 0; index--)
            {
                Fed fed = All[index];
                if (fed.Component == null || fed.View == null || fed.View.GetZDO() == null)
                {
                    All.RemoveAt(index);
                    foreach (Turns each in turns) each.Removed(index);
                    removed++;
                }
            }

            // The same dead pieces then leave the map.
            if (removed > 0)
            {
                List<MonoBehaviour> parked = new List<MonoBehaviour>();
                foreach (KeyValuePair<MonoBehaviour, Fed> pair in ByComponent)
                    if (pair.Key == null || pair.Value.View == null || pair.Value.View.GetZDO() == null) parked.Add(pair.Key);
                foreach (MonoBehaviour gone in parked) ByComponent.Remove(gone);
            }

            return removed;
        }
    }
}
