using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace TopperUpper
{
    /// <summary>
    /// The few game members feeding a station is pulled off its own back for, found once
    /// when the game is open and kept, so that a column's per-frame sweep can ask again
    /// and again at nothing's cost - what is asked is which fields it has and what is
    /// in them.
    /// </summary>
    static internal class GameHooks
    {
        private const BindingFlags AnyInstance = BindingFlags.Instance | BindingFlags.Public
                                               | BindingFlags.NonPublic;

        internal static FieldInfo FireplaceView, SmelterView, FermenterView, FermenterRoof, FermenterExposed,
                                  ShieldView, CookingView, TurretView, BeehiveView, SapView;
        internal static MethodInfo CookingHasUncooked;
        internal static Action<Smelter, string, bool> QueueOre;
        internal static FieldInfo SmelterHaveRoof;
        internal static MethodInfo TurretUpdateVisualBolt;
        internal static bool Fireplaces, Smelters, Fermenters, ShieldGenerators,
                             CookingStations, Turrets, Beehives, SapCollectors;

        internal static MethodInfo CookingFireLit, CookingFreeSlot, CookingUpdate;

        /// <summary>
        /// Whether adding food to a cooking station is done by the game's own RPCs rather
        /// than writing its lists directly: the changes a station makes to its food are its
        /// own, so that a guardian's sweep doing the same thing at the same time cannot tread
        /// on it, and so that what is eaten away is offered away too. When what the game
        /// offers has changed, a station gets its fuel alone: food put in any other way would
        /// more likely be taken out again than be part of the basket.
        /// </summary>
        internal static bool CookingFood;

        internal static void Resolve(List<string> missing, List<string> missingOptional)
        {
            Fireplaces = Kind("lights and fires", missingOptional, found =>
                FireplaceView = Field(typeof(Fireplace), "m_nview", typeof(ZNetView), found));

            Smelters = Kind("smelters, kilns, the windmill, the spinning wheel, the eitr refinery and the hot tub",
                            missingOptional, found =>
            {
                SmelterView = Field(typeof(Smelter), "m_nview", typeof(ZNetView), found);
            });

            // The member the game's own paths add with, so that what is loaded by hand is
            // started from and said in the log exactly as the station would have put it
            // there itself.
            var queue = new List<string>();
            MethodInfo queueOre = Method(typeof(Smelter), "QueueOre",
                                         typeof(void), new[] { typeof(string), typeof(bool) }, queue);
            // Bound once as a delegate, so calls in the sweep do not go through MethodInfo.Invoke.
            QueueOre = queueOre != null
                ? (Action<Smelter, string, bool>)Delegate.CreateDelegate(typeof(Action<Smelter, string, bool>), queueOre)
                : null;
            if (queueOre == null)
            {
                missingOptional.Add("writing a smelter's queue straight into it (Smelter.QueueOre not found): "
                    + "each item goes through the game's own message, with its log line");
            }

            SmelterHaveRoof = Field(typeof(Smelter), "m_haveRoof", typeof(bool), queue);

            TurretUpdateVisualBolt = Method(typeof(Turret), "UpdateVisualBolt",
                                            typeof(void), Type.EmptyTypes, queue);

            Fermenters = Kind("the fermenter", missingOptional, found =>
            {
                FermenterView    = Field(typeof(Fermenter), "m_nview", typeof(ZNetView), found);
                FermenterRoof    = Field(typeof(Fermenter), "m_hasRoof", typeof(bool), found);
                FermenterExposed = Field(typeof(Fermenter), "m_exposed", typeof(bool), found);
            });

            ShieldGenerators = Kind("the shield generator", missingOptional, found =>
            {
                ShieldView = Field(typeof(ShieldGenerator), "m_nview", typeof(ZNetView), found);
            });

            CookingStations = Kind("cooking stations (their food, and the Frost Foundry's and the stone oven's fuel)",
                                   missingOptional, found =>
            {
                CookingView        = Field(typeof(CookingStation), "m_nview", typeof(ZNetView), found);
                CookingHasUncooked = Method(typeof(CookingStation), "HaveUncookedItem", typeof(bool),
                                            Type.EmptyTypes, found);
            });
            if (CookingStations)
            {
                // Food goes in through the game's own RPCs when both are found; otherwise
                // only the fuel is fed.
                var gone = new List<string>();
                Method(typeof(CookingStation), "RPC_AddItem",
                       typeof(void), new[] { typeof(long), typeof(string), typeof(bool) }, gone);
                Method(typeof(CookingStation), "RPC_RemoveDoneItem",
                       typeof(void), new[] { typeof(long), typeof(Vector3), typeof(int) }, gone);
                // Food is enabled only if both RPCs are found; either one missing turns it off and
                // adds a message.
                CookingFood = gone.Count == 0;
                if (!CookingFood)
                {
                    missingOptional.Add("cooking food on cooking stations (the game has changed: "
                        + string.Join(", ", gone) + " not found); their fuel is fed as before");
                }

                // The station's own notion of whether a fire is burning in it, its way of
                // offering a free slot, and its cooking update - private in every case.
                CookingFireLit   = Method(typeof(CookingStation), "IsFireLit", typeof(bool),
                                          Type.EmptyTypes, queue);
                CookingFreeSlot  = Method(typeof(CookingStation), "GetFreeSlot", typeof(int),
                                          Type.EmptyTypes, queue);
                CookingUpdate    = Method(typeof(CookingStation), "UpdateCooking", typeof(void),
                                          Type.EmptyTypes, queue);
            }

            Turrets = Kind("the ballista", missingOptional, found =>
                TurretView = Field(typeof(Turret), "m_nview", typeof(ZNetView), found));

            Beehives = Kind("beehives and birds' nests", missingOptional, found =>
                BeehiveView = Field(typeof(Beehive), "m_nview", typeof(ZNetView), found));

            SapCollectors = Kind("sap extractors", missingOptional, found =>
                SapView = Field(typeof(SapCollector), "m_nview", typeof(ZNetView), found));
        }

        /// <summary>
        /// Whether one kind of station is left out for a member the game no longer has, worth
        /// saying about once: a game patch that renames those few fields would otherwise
        /// take all of them away together without a word, and nobody would think to look.
        /// </summary>
        private static bool Kind(string what, List<string> missingOptional,
                                 Action<List<string>> lookUp)
        {
            var gone = new List<string>();
            lookUp(gone);
            if (gone.Count == 0) { return true; }
            missingOptional.Add($"feeding {what} (the game has changed: {string.Join(", ", gone)} not found)");
            return false;
        }

        private static FieldInfo Field(Type type, string name, Type fieldType, List<string> notFound)
        {
            FieldInfo field = type.GetField(name, AnyInstance);
            // A field whose type differs from the expected one is reported as missing, just as if
            // it were absent.
            if (field == null || field.FieldType != fieldType)
            {
                notFound.Add($"{type.Name}.{name}");
                return null;
            }
            return field;
        }

        private static MethodInfo Method(Type type, string name, Type returnType,
                                         Type[] parameters, List<string> notFound)
        {
            MethodInfo method = type.GetMethod(name, AnyInstance, null, parameters, null);
            // Parameters are matched exactly, and a null returnType accepts any return type.
            if (method == null || (returnType != null && method.ReturnType != returnType))
            {
                notFound.Add($"{type.Name}.{name}");
                return null;
            }
            return method;
        }

        internal static T Read<T>(FieldInfo field, object instance)
        {
            // A null field or instance yields the type's default value rather than an error.
            return field != null && instance != null ? (T)field.GetValue(instance) : default;
        }

        /// <summary>
        /// A game member found by reflection, called with what it takes.
        /// </summary>
        internal static T Call<T>(MethodInfo method, object instance, params object[] arguments)
        {
            // Unlike Read, this does not check for a null method; callers must test the member
            // first.
            return (T)method.Invoke(instance, arguments);
        }
    }
}
