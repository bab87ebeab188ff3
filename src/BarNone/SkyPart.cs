using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace BarNone
{
    /// <summary>
    /// Sky: crops and saplings see the sky through listed pieces, and, each on a checkbox of
    /// its own, listed pieces take no growing space, and beehives and birds' nests, windmills
    /// and wisp fountains don't count them as cover.
    /// </summary>
    internal static class SkyPart
    {
        /// <summary>How far the roof ray goes up from a crop.</summary>
        internal const float RoofRayLength = 100f;
        /// <summary>How far a cover ray reaches from the point.</summary>
        internal const float CoverRayLength = 30f;
        /// <summary>How far along its direction a cover ray starts off the point.</summary>
        internal const float CoverRayStart = 0.5f;

        /// <summary>
        /// These start as false and null. The first Follow with windmills on therefore differs from
        /// them, and every windmill is measured once.
        /// </summary>
        private static bool windmillsWereOn;
        private static string windmillsList;

        internal static bool On
        {
            // Everything is off until Bind has set Enabled.
            get { return Settings.Enabled != null && Settings.Enabled.Value && Settings.SkyThrough.Value; }
        }

        internal static bool PlantsOn
        {
            get { return On && !Broken.Is(Feature.SkyRoof) && GameHooks.PlantsReady; }
        }

        internal static bool SpaceOn
        {
            get { return On && Settings.SkyGrowSpace.Value && !Broken.Is(Feature.SkySpace) && GameHooks.SpaceReady; }
        }

        internal static bool BeehivesOn
        {
            get { return On && Settings.SkyBeehives.Value && !Broken.Is(Feature.SkyBeehives) && GameHooks.BeehivesReady; }
        }

        internal static bool WispsOn
        {
            get { return On && Settings.SkyWisps.Value && !Broken.Is(Feature.SkyWisps) && GameHooks.WispsReady; }
        }

        internal static bool WindmillsOn
        {
            get { return On && Settings.SkyWindmills.Value && !Broken.Is(Feature.SkyWindmills) && GameHooks.WindmillsReady; }
        }

        /// <summary>Whether a roof remains above the crop once listed pieces (and, where set, leaky ones) are left out.</summary>
        internal static bool RoofRemains(Plant plant)
        {
            int count = Physics.RaycastNonAlloc(plant.transform.position, Vector3.up,
                                                roofHits, RoofRayLength, GameHooks.PlantRoofMask);
            bool leaky = Settings.SkyThroughLeaky.Value;
            listedFlags.Clear();
            leakyFlags.Clear();
            // The bound on roofHits.Length keeps the flag lists within the buffer even if count
            // were larger.
            for (int i = 0; i < count && i < roofHits.Length; i++)
            {
                Collider collider = roofHits[i].collider;
                listedFlags.Add(PieceLists.Has(PieceLists.Sky, collider));
                leakyFlags.Add(leaky && collider.CompareTag("leaky"));
            }

            // A full buffer counts as a roof, because hits further up were never seen.
            return SkyRules.RoofRemains(count, roofHits.Length, listedFlags, leakyFlags);
        }

        /// <summary>
        /// The growing-space test with listed pieces left out: anything else within the crop's
        /// radius takes the space, except the crop itself and plants that aren't healthy; a vine
        /// within the vine radius takes it too.
        /// </summary>
        internal static bool HasSpace(Plant plant)
        {
            Vector3 position = plant.transform.position;
            int count = Physics.OverlapSphereNonAlloc(position, plant.m_growRadius, spaceHits, GameHooks.PlantSpaceMask);
            // A full buffer may hide colliders, so the space is refused rather than granted.
            if (count >= spaceHits.Length)
            {
                return false;
            }

            for (int i = 0; i < count; i++)
            {
                Collider collider = spaceHits[i];
                // Listed pieces are skipped before the plant test, so they never take the space.
                if (!PieceLists.Has(PieceLists.Sky, collider))
                {
                    Plant other = collider.GetComponent<Plant>();
                    // Any collider that isn't a plant takes the space. So does a healthy plant
                    // other than this crop.
                    if (!SkyRules.SpaceAllows(other != null, other == plant,
                                              other != null && other.GetStatus() == Plant.Status.Healthy))
                    {
                        return false;
                    }
                }
            }

            // A vine within the vine radius takes the space too.
            if (plant.m_growRadiusVines > 0f)
            {
                // This reuses spaceHits. In this pass listed pieces aren't left out: any collider
                // with a Vine in its parents takes the space.
                count = Physics.OverlapSphereNonAlloc(position, plant.m_growRadiusVines, spaceHits, GameHooks.PlantSpaceMask);
                for (int i = 0; i < count; i++)
                {
                    if (spaceHits[i].GetComponentInParent<Vine>() != null)
                    {
                        return false;
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// The share of the game's cover rays from the point that meet cover other than listed
        /// pieces. -1 where there are no rays or no mask to test with.
        /// </summary>
        internal static float CoverWithoutListed(Vector3 point)
        {
            Vector3[] rays = GameHooks.CoverRays;
            int mask = GameHooks.CoverMask;
            // The -1 here tells callers there was no reading. SkyRules.FreeSpace treats any
            // negative value as no free space.
            if (rays == null || rays.Length == 0 || mask == 0)
            {
                return -1f;
            }

            int covered = 0;
            foreach (Vector3 ray in rays)
            {
                // Each ray starts 0.5 m out along its direction and runs 29.5 m, so it ends 30 m
                // from the point.
                int count = Physics.RaycastNonAlloc(point + ray * CoverRayStart, ray,
                                                    coverHits, CoverRayLength - CoverRayStart, mask);
                listedFlags.Clear();
                for (int i = 0; i < count && i < coverHits.Length; i++)
                {
                    listedFlags.Add(PieceLists.Has(PieceLists.Sky, coverHits[i].collider));
                }
                if (SkyRules.RayCovered(count, coverHits.Length, listedFlags))
                {
                    covered++;
                }
            }

            // For example, 3 of 8 rays covered gives 0.375.
            return SkyRules.Share(covered, rays.Length);
        }

        /// <summary>Watches whether the windmill part is on and its list, and measures every windmill again when either changes.</summary>
        internal static void Follow()
        {
            try
            {
                bool wanted = WindmillsOn;
                // The list is kept as null while the part is off, so editing the list while off
                // triggers no measuring.
                string list = wanted ? Settings.SkyPieces.Value : null;
                if (wanted != windmillsWereOn || !string.Equals(list, windmillsList, StringComparison.Ordinal))
                {
                    windmillsWereOn = wanted;
                    windmillsList = list;
                    MeasureWindmillsAgain();
                }
            }
            catch (Exception error)
            {
                // An exception here is handed to Broken.Running under the windmill feature.
                Broken.Running(Feature.SkyWindmills, "measuring the windmills again", error);
            }
        }

        /// <summary>
        /// Has every windmill check its cover again, at once.
        /// </summary>
        internal static void MeasureWindmillsAgain()
        {
            if (GameHooks.WindmillCheckCover == null)
            {
                return;
            }

            // This searches the whole scene, which is why it runs only when the part or its list
            // changes.
            Windmill[] windmills = UnityEngine.Object.FindObjectsByType<Windmill>(FindObjectsSortMode.None);
            foreach (Windmill windmill in windmills)
            {
                try
                {
                    // A failure on one windmill is swallowed, so the remaining windmills are still
                    // measured.
                    GameHooks.WindmillCheckCover.Invoke(windmill, null);
                }
                catch (Exception)
                {
                }
            }
        }

        private static readonly RaycastHit[] roofHits = new RaycastHit[64];
        private static readonly RaycastHit[] coverHits = new RaycastHit[32];
        private static readonly Collider[] spaceHits = new Collider[64];
        private static readonly List<bool> listedFlags = new List<bool>(64);
        private static readonly List<bool> leakyFlags = new List<bool>(64);
    }
}
