using System;
using System.Collections.Generic;
using UnityEngine;

namespace HouseTrained
{
    /// <summary>
    /// Lets tames walk through each other and through players, as the settings say, by
    /// ignoring the collisions between their colliders. The pairs are kept in a book, so
    /// they are put back when they stop being wanted or the feature is turned off.
    /// </summary>
    internal static class PassThrough
    {
        /// <summary>
        /// The pairs are redone at most twice a second, not every frame.
        /// </summary>
        const float Every = 0.5f;
        static float next;

        static readonly PassBook<Collider> Book = new(
            (first, second, ignore) => Physics.IgnoreCollision(first, second, ignore), id => id.GetInstanceID(), Usable);
        static readonly List<PassBook<Collider>.Member> Seen = new();
        static readonly List<Collider> Found = new();
        static readonly Action work = new(Work);

        internal static void Tick(float now)
        {
            if (!Parts.PassOn)
            {
                // Turning the feature off lets every booked pair bump again once; afterwards the
                // empty book skips the work.
                if (Book.Count > 0)
                { Module.Guard("letting hens and chicks bump again", Forget); }
                return;
            }
            if (now < next)
            { return; }
            next = now + Every;

            Module.Guard("letting hens and chicks pass through", work);
        }

        static void Work()
        {
            Seen.Clear();
            foreach (Character character in Character.GetAllCharacters())
            {
                if (character == null)
                { continue; }

                bool player = character.IsPlayer();
                // Players are always taken; creatures only when their tame record says they pass.
                if (!player && !Tames.Of(character).Passes)
                { continue; }

                Add(character, player);
            }

            Book.Pass(Seen, Settings.PassEachOther.Value, Settings.PassPlayers.Value, false);
            Seen.Clear();
        }

        // Triggers are left out.
        static void Add(Character character, bool player)
        {
            character.GetComponents(Found);
            foreach (Collider collider in Found)
            {
                if (collider == null || collider.isTrigger)
                { continue; }

                // The layer is used as the state, so a collider that changes layer has its ignores
                // set again.
                Seen.Add(new PassBook<Collider>.Member(collider, player, Usable(collider), collider.gameObject.layer));
            }
            Found.Clear();
        }

        static bool Usable(Collider collider)
        { return collider != null && collider.enabled && collider.gameObject.activeInHierarchy; }

        internal static void Forget()
        { Book.Clear(); }
    }
}
