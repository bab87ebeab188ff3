/*
 * Builds a GameFactsRead from the live ObjectDB and ZNetScene: recipes, the pieces of every build
 * menu, tameable creatures, fish, traders and guardian stones. Read filters and orders recipes and
 * hands each to ReadRecipe. It then collects the build menus from tool items, sorts them and
 * passes each piece once to ReadPiece, which also fills the shared AnythingFacts with the first
 * obliterator and catapult it meets. ReadCatapultAnything has to run after that, because it starts
 * from the kept catapult. Every scene prefab and item then goes through the creature, fish, trader
 * and stone readers. Signature hashes the same inputs so that a change to them can be detected.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DrareVex.Catalogue;
using UnityEngine;

namespace UseCase
{
    // Reads the game's own data into GameFacts: every recipe, the pieces of every build menu with what
    // they burn, convert and load, tameable creatures, fish baits, traders and guardian stones.
    //
    // A recipe that is turned off is STILL READ, flagged, with the season that may turn it on.
    internal static class GameReader
    {
        /// <summary>
        /// Needs ObjectDB.instance and ZNetScene.instance to exist, since both are used without
        /// checks. A prefab that throws is counted and skipped, and the failures are reported
        /// together through warn once at the end.
        /// </summary>
        internal static GameFactsRead Read(Action<string> warn)
        {
            ObjectDB db = ObjectDB.instance;
            ZNetScene scene = ZNetScene.instance;
            var facts = new GameFactsRead();
            // The season, mod, biome and lit-torch lookups are prepared here, before any reader
            // consults them. Biomes.LabelOf serves creatures and stones, and TorchesStayLit.Keeps
            // serves pieces.
            Seasons seasons = Seasons.Read();
            ModNames mods = ModNames.Read();
            int broken = 0;
            Biomes.Build(null);
            TorchesStayLit.Read();

            // This drops null recipes, recipes with no item or shared data, and those whose DLC is
            // missing. Because of this filter, later code can dereference
            // recipe.m_item.m_itemData.m_shared without checks.
            List<Recipe> crafts = db.m_recipes.Where(recipe => recipe != null && recipe.m_item != null && recipe.m_item.m_itemData?.m_shared != null && HasDlc(recipe.m_item.m_itemData.m_shared.m_dlc)).ToList();
            // The order the game lists things in: `m_listSortWeight` first, then the name. Each recipe
            // carries the position it holds in that order.
            var ingredient = new Dictionary<Recipe, int>();
            // LINQ OrderBy is stable, and names break ties by ordinal comparison. For example, two
            // weight-0 recipes named "$a" and "$b" get positions 0 and 1, and a weight-10 recipe
            // gets 2.
            foreach (Recipe each in crafts.OrderBy(recipe => recipe.m_listSortWeight).ThenBy(recipe => recipe.m_item.m_itemData.m_shared.m_name, StringComparer.Ordinal))
            {
                // The dictionary's current count serves as the next position, so positions run 0,
                // 1, 2 and so on.
                ingredient[each] = ingredient.Count;
            }
            // Looked up once here, because every recipe fact carries the same upgrader label.
            string upgrader = UpgraderStation();
            foreach (Recipe recipe in crafts)
            {
                // The lookup always succeeds, because crafts is the same list that was ordered
                // above.
                try { facts.Recipes.Add(ReadRecipe(recipe, seasons, mods, ingredient[recipe], upgrader)); }
                catch (Exception) { broken++; }
            }

            // Every build menu the game has, with the tool that opens it: the tools in ToolsFirst come
            // first, then every other tool in ObjectDB's order.
            var menus = new List<(PieceTable Table, string Tool, int ToolOrder)>();
            // The index is the item's position in ObjectDB. It orders tools that are not in
            // ToolsFirst.
            foreach ((GameObject prefab, int index) in db.m_items.Select((prefab, index) => (prefab, index)))
            {
                ItemDrop item = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
                PieceTable table = item?.m_itemData?.m_shared?.m_buildPieces;
                // When several tools share one PieceTable, only the first in ObjectDB order keeps
                // it.
                if (table != null && menus.All(each => each.Table != table))
                {
                    int toolOrder = Array.IndexOf(ToolsFirst, prefab.name);
                    // ToolsFirst is matched on the prefab name, but the menu is labelled with the
                    // item's name token. Listed tools get 0–2, and any other tool gets 3 plus its
                    // index. For example, Hammer at index 40 gets 0, while a tool at index 5 gets
                    // 8.
                    menus.Add((table, item.m_itemData.m_shared.m_name, toolOrder >= 0 ? toolOrder : ToolsFirst.Length + index));
                }
            }
            // Tools outside ToolsFirst get distinct keys, because their ObjectDB indexes differ.
            menus.Sort((a, b) => a.ToolOrder.CompareTo(b.ToolOrder));

            // A piece placed in several menus is read only under the first menu after sorting.
            var pickable = new HashSet<GameObject>();
            // tool is the menu's position after sorting. It advances for every menu, even one that
            // yields no pieces.
            int tool = 0;
            // sequence counts every slot across all menus, including null and repeated ones. With
            // a first menu of 3 slots, the next menu's first piece gets 4.
            int sequence = 0;
            foreach ((PieceTable menu, string toolName, _) in menus)
            {
                // A menu with a null piece list counts as empty.
                foreach (GameObject prefab in menu.m_pieces ?? new List<GameObject>())
                {
                    sequence++;
                    if (prefab == null || !pickable.Add(prefab)) continue;
                    try
                    {
                        var piece = prefab.GetComponent<Piece>();
                        // Prefabs without a Piece component, or whose DLC is missing, are skipped
                        // without counting as broken.
                        if (piece != null && HasDlc(piece.m_dlc)) facts.Pieces.Add(ReadPiece(prefab, piece, toolName, tool, sequence, seasons, mods, facts.Anything));
                    }
                    catch (Exception) { broken++; }
                }
                tool++;
            }

            // Must run after the piece loop, because it reads the catapult that ReadPiece kept.
            ReadCatapultAnything(db, facts.Anything);

            // This set is shared across the whole loop, so a fish found in both the scene prefabs
            // and the items is read once.
            var seen = new HashSet<string>(StringComparer.Ordinal);
            // Scene prefabs come first, then items, so the same object can come up twice. The
            // fish, trader and stone readers each skip a prefab name they have already handled.
            foreach (GameObject prefab in scene.m_prefabs.Concat(db.m_items))
            {
                if (prefab == null) continue;
                try
                {
                    // All four readers share one try block, so an exception in an earlier reader
                    // skips the later ones for that prefab.
                    ReadCreature(prefab, facts, mods);
                    ReadFish(prefab, facts, mods, seen);
                    ReadTrader(prefab, facts);
                    ReadGuardianStone(prefab, facts);
                }
                catch (Exception) { broken++; }
            }
            // These are appended after the guardian stones have been read from prefabs.
            foreach (PlaceFact place in Places.Facts()) facts.Places.Add(place);

            if (broken > 0 && warn != null)
            {
                warn?.Invoke($"{broken} of the game's objects (another mod's?) couldn't be read, so their uses aren't listed.");
            }
            return facts;
        }

        /// <summary>
        /// menuOrder is the recipe's position in the game's list. upgrader is the label computed
        /// once in Read.
        /// </summary>
        private static RecipeFact ReadRecipe(Recipe recipe, Seasons seasons, ModNames mods, int menuOrder, string upgrader)
        {
            ItemDrop.ItemData.SharedData shared = recipe.m_item.m_itemData.m_shared;
            // A season is looked up only for a disabled recipe. An enabled recipe gets an empty
            // Season, InSeason true and Enabled true. A disabled recipe whose season is on now
            // gets Enabled and InSeason true; if its season is off, both are false.
            string season = recipe.m_enabled ? null : seasons.Of(recipe);
            var fact = new RecipeFact
            {
                Name = recipe.name, Item = shared.m_name, ItemPrefab = recipe.m_item.name,
                Makes = Math.Max(1, recipe.m_amount),
                Enabled = recipe.m_enabled || seasons.OnNow(recipe),
                Season = season ?? string.Empty, InSeason = season == null || seasons.OnNow(recipe),
                UpgradeOnly = recipe.m_noCraftOnlyUpgrade, MaxQuality = shared.m_maxQuality,
                Station = recipe.m_craftingStation != null ? GameFacts.StationLabel(recipe.m_craftingStation.gameObject) : string.Empty,
                UpgraderStation = upgrader, OnlyOne = recipe.m_requireOnlyOneIngredient,
                Mod = mods.OfRecipe(recipe),
                // Its place in the game's sorted list of recipes.
                GameOrder = menuOrder,
            };
            var materials = new List<string>();
            // A null requirement array counts as empty.
            foreach (Piece.Requirement req in recipe.m_resources ?? new Piece.Requirement[0])
            {
                // Requirements without an item are skipped, so they appear in neither Costs nor
                // materials.
                if (req?.m_resItem == null) continue;
                var cost = new Cost { Item = req.m_resItem.m_itemData.m_shared.m_name, Amount = req.m_amount,
                    PerLevel = req.m_amountPerLevel, Upgrader = req.m_upgraderResource };
                // The amount each quality costs, as the game itself computes it. Levels 2..max.
                if (shared.m_maxQuality > 1) cost.Levels = Enumerable.Range(2, shared.m_maxQuality - 1).Select(req.GetAmount).ToArray();
                fact.Costs.Add(cost);
                materials.Add(cost.Item);
            }
            // materials holds the ingredient tokens in requirement order. A recipe with no station
            // is shelved under "By Hand", and a minimum station level of 0 counts as 1.
            fact.Sort = Listings.Item(Shelf.Craft, "recipe:" + recipe.name, GameFacts.Localize(shared.m_name), shared.m_name, materials, fact.Station.Length > 0 ? fact.Station : "By Hand", Math.Max(1, recipe.m_minStationLevel));
            return fact;
        }

        private static PieceFact ReadPiece(GameObject prefab, Piece piece, string tool, int toolOrder, int gameOrder, Seasons seasons, ModNames mods, AnythingFacts anything)
        {
            // Same season rule as ReadRecipe, keyed by the prefab instead of the recipe.
            string season = piece.m_enabled ? null : seasons.Of(prefab);
            var fact = new PieceFact
            {
                Prefab = prefab.name, Token = piece.m_name ?? string.Empty, Tool = tool, ToolOrder = toolOrder,
                GameOrder = gameOrder,
                Enabled = piece.m_enabled || seasons.OnNow(prefab),
                Season = season ?? string.Empty, InSeason = season == null || seasons.OnNow(prefab),
                Station = piece.m_craftingStation != null ? GameFacts.StationLabel(piece.m_craftingStation.gameObject) : string.Empty,
                KeptLit = TorchesStayLit.Keeps(prefab.name), Mod = mods.OfPrefab(prefab.name),
            };
            foreach (Piece.Requirement req in piece.m_resources ?? new Piece.Requirement[0])
            {
                // Piece costs record only the item and its amount. Pieces have no per-level costs
                // here.
                if (req?.m_resItem != null) fact.Costs.Add(new Cost { Item = req.m_resItem.m_itemData.m_shared.m_name, Amount = req.m_amount });
            }

            // Fuel, conversions and ammo, read off each component the piece carries.
            var fire = prefab.GetComponentInChildren<Fireplace>(true);
            // Every lookup passes true, so components on inactive children count too. A fireplace
            // that can't be refilled lists nothing. One with infinite fuel still lists its
            // fireworks, and a fractional m_maxFuel is truncated, for example 10.5 becomes 10.
            if (fire != null && fire.m_canRefill)
            {
                if (fire.m_fuelItem != null && !fire.m_infiniteFuel) fact.Fuel.Add(new FuelFact { Item = NameOf(fire.m_fuelItem), Holds = (int)fire.m_maxFuel });
                foreach (Fireplace.FireworkItem firework in fire.m_fireworkItemList ?? new Fireplace.FireworkItem[0])
                {
                    if (firework.m_fireworkItem != null) fact.Fireworks.Add(NameOf(firework.m_fireworkItem));
                }
            }
            // Every smelter on the piece is read, not just the first one.
            foreach (Smelter smelter in prefab.GetComponentsInChildren<Smelter>(true))
            {
                if (smelter.m_fuelItem != null && smelter.m_maxFuel > 0) fact.Fuel.Add(new FuelFact { Item = NameOf(smelter.m_fuelItem), Holds = smelter.m_maxFuel });
                foreach (Smelter.ItemConversion conversion in smelter.m_conversion ?? new List<Smelter.ItemConversion>())
                {
                    if (conversion?.m_from == null) continue;
                    // A conversion with no output lists its input as fuel held up to m_maxOre.
                    if (conversion.m_to == null) fact.Fuel.Add(new FuelFact { Item = NameOf(conversion.m_from), Holds = smelter.m_maxOre });
                    else fact.Conversions.Add(new ConversionFact { From = NameOf(conversion.m_from), To = NameOf(conversion.m_to), Holds = smelter.m_maxOre, PerProduct = 1 });
                }
            }
            var cooker = prefab.GetComponentInChildren<CookingStation>(true);
            if (cooker != null)
            {
                if (cooker.m_useFuel && cooker.m_fuelItem != null) fact.Fuel.Add(new FuelFact { Item = NameOf(cooker.m_fuelItem), Holds = cooker.m_maxFuel });
                // Cooking capacity is the slot count, or 1 when there are no slots.
                int slots = cooker.m_slots != null ? cooker.m_slots.Length : 1;
                foreach (CookingStation.ItemConversion conversion in cooker.m_conversion ?? new List<CookingStation.ItemConversion>())
                {
                    if (conversion?.m_from != null && conversion.m_to != null) fact.Conversions.Add(new ConversionFact { From = NameOf(conversion.m_from), To = NameOf(conversion.m_to), Holds = slots, PerProduct = 1 });
                }
            }
            var fermenter = prefab.GetComponentInChildren<Fermenter>(true);
            if (fermenter != null)
            {
                foreach (Fermenter.ItemConversion conversion in fermenter.m_conversion ?? new List<Fermenter.ItemConversion>())
                {
                    if (conversion?.m_from == null || conversion.m_to == null) continue;
                    // A fermenter holds one item, and each input makes m_producedItems.
                    fact.Conversions.Add(new ConversionFact { From = NameOf(conversion.m_from), To = NameOf(conversion.m_to), Holds = 1, PerProduct = 1, Makes = conversion.m_producedItems });
                }
            }
            var incinerator = prefab.GetComponentInChildren<Incinerator>(true);
            if (incinerator != null)
            {
                foreach (Incinerator.IncineratorConversion conversion in incinerator.m_conversions ?? new List<Incinerator.IncineratorConversion>())
                {
                    if (conversion?.m_result == null || conversion.m_requirements == null) continue;
                    foreach (Incinerator.Requirement requirement in conversion.m_requirements)
                    {
                        // Each requirement becomes its own conversion. A result needing two kinds
                        // of item yields two facts with the same result, and requirements of zero
                        // or less are ignored.
                        if (requirement?.m_resItem == null || requirement.m_amount <= 0) continue;
                        string from = NameOf(requirement.m_resItem);
                        fact.Conversions.Add(new ConversionFact { From = from, To = NameOf(conversion.m_result), Holds = requirement.m_amount, PerProduct = requirement.m_amount, Makes = conversion.m_resultAmount });
                        // Records items that have an explicit conversion, which sets them apart
                        // from the default "anything" result.
                        anything.ObliteratorListed.Add(from);
                    }
                }
                // The first obliterator read with a default result is the one that takes anything else.
                if (incinerator.m_defaultResult != null && anything.Obliterator == null)
                {
                    anything.Obliterator = fact;
                    // A cost of 0 or less counts as 1.
                    anything.ObliteratorCost = Math.Max(1, incinerator.m_defaultCost);
                    anything.ObliteratorResult = NameOf(incinerator.m_defaultResult);
                }
            }
            var shield = prefab.GetComponentInChildren<ShieldGenerator>(true);
            if (shield != null)
            {
                foreach (ItemDrop stone in shield.m_fuelItems ?? new List<ItemDrop>())
                {
                    // Every fuel stone shares the generator's single capacity.
                    if (stone != null) fact.Fuel.Add(new FuelFact { Item = NameOf(stone), Holds = shield.m_maxFuel });
                }
            }
            var turret = prefab.GetComponentInChildren<Turret>(true);
            if (turret != null)
            {
                foreach (Turret.AmmoType ammo in turret.m_allowedAmmo ?? new List<Turret.AmmoType>())
                {
                    if (ammo.m_ammo != null) fact.Ammo.Add(new FuelFact { Item = NameOf(ammo.m_ammo), Holds = turret.m_maxAmmo });
                }
                foreach (Turret.TrophyTarget trophy in turret.m_configTargets ?? new List<Turret.TrophyTarget>())
                {
                    // Trophy targets are kept only as item tokens.
                    if (trophy.m_item != null) fact.Targets.Add(NameOf(trophy.m_item));
                }
            }
            var catapult = prefab.GetComponentInChildren<Catapult>(true);
            if (catapult != null)
            {
                foreach (ItemDrop projectile in catapult.m_includeItemsOverride ?? new List<ItemDrop>())
                {
                    // The override list is what the catapult lists as its own projectiles.
                    if (projectile != null) fact.Ammo.Add(new FuelFact { Item = NameOf(projectile), Holds = catapult.m_maxLoadStack });
                }
                // The first catapult read is the one kept.
                if (anything.Catapult == null)
                {
                    anything.Catapult = fact;
                    // A load stack of 0 or less counts as 1.
                    anything.CatapultHolds = Math.Max(1, catapult.m_maxLoadStack);
                }
            }

            fact.Sort = Listings.Piece("piece:" + prefab.name, prefab, piece, gameOrder);
            return fact;
        }

        // Everything in ObjectDB the kept catapult would take besides its own listed projectiles,
        // judged by its item types, its exclusions and whether it only takes items with an `attach`.
        private static void ReadCatapultAnything(ObjectDB db, AnythingFacts anything)
        {
            // The piece fact stores only the prefab name, so the component is fetched again from
            // ZNetScene. Without a kept catapult nothing is added.
            GameObject prefab = anything.Catapult != null ? ZNetScene.instance.GetPrefab(anything.Catapult.Prefab) : null;
            var catapult = prefab != null ? prefab.GetComponentInChildren<Catapult>(true) : null;
            if (catapult == null) return;
            // Items already listed as its projectiles are skipped below.
            var kept = new HashSet<string>((catapult.m_includeItemsOverride ?? new List<ItemDrop>()).Where(each => each != null).Select(NameOf));
            var taken = new HashSet<string>((catapult.m_excludeItemsOverride ?? new List<ItemDrop>()).Where(each => each != null).Select(NameOf));
            List<ItemDrop.ItemData.ItemType> types = catapult.m_includeExcludeTypesList ?? new List<ItemDrop.ItemData.ItemType>();
            foreach (GameObject candidate in db.m_items)
            {
                ItemDrop item = candidate != null ? candidate.GetComponent<ItemDrop>() : null;
                if (item?.m_itemData?.m_shared == null) continue;
                string name = item.m_itemData.m_shared.m_name;
                // When only included projectiles are used, an item without an "attach" child
                // transform is skipped.
                if (kept.Contains(name) || (catapult.m_onlyUseIncludedProjectiles && candidate.transform.Find("attach") == null)) continue;
                bool wanted = types.Contains(item.m_itemData.m_shared.m_itemType);
                // When m_defaultIncludeAndListExclude is true, the type list excludes, so an item
                // is taken when its type is absent. When it is false, the list includes. In both
                // cases a name in the exclude override list is never taken.
                if (!(catapult.m_defaultIncludeAndListExclude ? wanted : !wanted) && !taken.Contains(name))
                {
                    anything.CatapultTakes.Add(name);
                }
            }
        }

        // A tameable creature's page: what it eats, its saddle, and the item it is known by (its trophy,
        // else its first drop).
        private static void ReadCreature(GameObject prefab, GameFactsRead facts, ModNames mods)
        {
            var tameable = prefab.GetComponent<Tameable>();
            var monster = prefab.GetComponent<MonsterAI>();
            var character = prefab.GetComponent<Character>();
            // All three components must be on the root object, or the prefab is ignored.
            if (tameable == null || monster == null || character == null) return;
            var fact = new CreatureFact { Prefab = prefab.name, Token = character.m_name ?? string.Empty, Mod = mods.OfPrefab(prefab.name) };
            foreach (ItemDrop food in monster.m_consumeItems ?? new List<ItemDrop>())
            {
                if (food != null) fact.Eats.Add(NameOf(food));
            }
            if (tameable.m_saddleItem != null) fact.Saddle = NameOf(tameable.m_saddleItem);
            var drops = prefab.GetComponent<CharacterDrop>();
            string asset = null, first = null;
            // A missing CharacterDrop or drop list counts as having no drops.
            foreach (CharacterDrop.Drop drop in drops != null && drops.m_drops != null ? drops.m_drops : new List<CharacterDrop.Drop>())
            {
                ItemDrop item = drop?.m_prefab != null ? drop.m_prefab.GetComponent<ItemDrop>() : null;
                if (item == null) continue;
                // Both come from the drop order: the first drop seen, and the first drop that is a
                // trophy.
                if (first == null) first = NameOf(item);
                if (asset == null && item.m_itemData.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Trophy) asset = NameOf(item);
            }
            fact.KnownItem = asset ?? first ?? string.Empty;
            // A creature with no known item is shelved under the "Other" biome.
            fact.Sort = new Listing { Shelf = Shelf.Take, Key = "creature:" + prefab.name, Name = GameFacts.Localize(fact.Token), Biome = fact.KnownItem.Length > 0 ? Biomes.LabelOf(fact.KnownItem) : "Other" };
            // A creature that neither eats anything nor has a saddle is left out.
            if (fact.Eats.Count > 0 || fact.Saddle.Length > 0) facts.Creatures.Add(fact);
        }

        // A fish's page: what it bites, which is one `Fish.BaitSetting` a line.
        private static void ReadFish(GameObject prefab, GameFactsRead facts, ModNames mods, HashSet<string> seen)
        {
            var fish = prefab.GetComponent<Fish>();
            ItemDrop item = prefab.GetComponent<ItemDrop>();
            // The name is recorded even when the fish ends up with no baits, so a later prefab
            // with the same name is skipped.
            if (fish == null || item == null || !seen.Add(prefab.name)) return;
            string token = NameOf(item);
            var fact = new FishFact { Prefab = prefab.name, Token = token, Mod = mods.OfPrefab(prefab.name) };
            foreach (Fish.BaitSetting bait in fish.m_baits ?? new List<Fish.BaitSetting>())
            {
                // Baits with a chance of zero or less are not listed. A fish with no remaining
                // baits is not added.
                if (bait?.m_bait != null && bait.m_chance > 0f) fact.Baits.Add(NameOf(bait.m_bait));
            }
            fact.Sort = Listings.Item(Shelf.Take, "fish:" + prefab.name, GameFacts.Localize(token), token, null, string.Empty, 1);
            if (fact.Baits.Count > 0) facts.Fish.Add(fact);
        }

        // A vendor's page: what the trader sells and what he takes back.
        private static void ReadTrader(GameObject prefab, GameFactsRead facts)
        {
            var trader = prefab.GetComponent<Trader>();
            // Duplicates are detected by prefab name with a linear scan of the traders already
            // read.
            if (trader == null || facts.Traders.Any(each => each.Prefab == prefab.name)) return;
            // A trader without a name gets a token made from its prefab's name.
            string name = string.IsNullOrEmpty(trader.m_name) ? "$npc_" + prefab.name.ToLowerInvariant() : trader.m_name;
            var fact = new TraderFact { Prefab = prefab.name, Token = name };
            foreach (Trader.TradeItem ware in trader.m_items ?? new List<Trader.TradeItem>())
            {
                if (ware?.m_prefab == null) continue;
                string item = NameOf(ware.m_prefab);
                // The key joins the trader and ware prefab names, so the same item sold by two
                // traders gets two entries.
                fact.Sells.Add(new Ware { Item = item, ItemPrefab = ware.m_prefab.name, Stack = ware.m_stack, Price = ware.m_price, RequiredKey = ware.m_requiredGlobalKey ?? string.Empty, Sort = Listings.Item(Shelf.Take, "ware:" + prefab.name + ":" + ware.m_prefab.name, GameFacts.Localize(item), item, null, string.Empty, 1) });
            }
            foreach (Trader.TraderUseItem use in trader.m_useItems ?? new List<Trader.TraderUseItem>())
            {
                if (use?.m_prefab == null) continue;
                // How many of his wares need the key this item sets.
                int unlocks = string.IsNullOrEmpty(use.m_setsGlobalKey) ? 0 : (trader.m_items ?? new List<Trader.TradeItem>()).Count(ware => ware != null && string.Equals(ware.m_requiredGlobalKey, use.m_setsGlobalKey, StringComparison.OrdinalIgnoreCase));
                fact.TakesBack.Add(new TakeBack { Item = NameOf(use.m_prefab), Unlocks = unlocks });
            }
            facts.Traders.Add(fact);
        }

        // A guardian stone: each item its stand takes, named after the power it grants, else the stand's
        // own name, else the prefab's.
        private static void ReadGuardianStone(GameObject prefab, GameFactsRead facts)
        {
            var boss = prefab.GetComponent<BossStone>();
            ItemStand stand = boss != null ? boss.m_itemStand : null;
            // Stones whose prefab name is already in Places, or whose stand has a null item list,
            // are skipped.
            if (stand == null || stand.m_supportedItems == null || facts.Places.Any(place => place.Prefab == prefab.name)) return;
            // The ?? falls back to the prefab name only when the stand's name is null.
            string token = stand.m_guardianPower != null && !string.IsNullOrEmpty(stand.m_guardianPower.m_name) ? stand.m_guardianPower.m_name : stand.m_name ?? prefab.name;
            foreach (ItemDrop trophy in stand.m_supportedItems)
            {
                if (trophy == null) continue;
                string item = NameOf(trophy);
                // Each supported item gets its own PlaceFact, and all of them share one "stone:"
                // key.
                facts.Places.Add(new PlaceFact { Kind = UseKind.GuardianStones, Token = token, Prefab = prefab.name, Item = item, AlwaysKnown = true, Sort = new Listing { Shelf = Shelf.Take, Key = "stone:" + prefab.name, Name = GameFacts.Localize(token), Biome = Biomes.LabelOf(item) } });
            }
        }

        // The station that upgrades, named once: every upgrade recipe carries it.
        private static string UpgraderStation()
        {
            // Returns the first upgrader station in ZNetScene prefab order, or an empty string
            // when there is none.
            foreach (GameObject prefab in ZNetScene.instance.m_prefabs)
            {
                var station = prefab != null ? prefab.GetComponent<CraftingStation>() : null;
                if (station != null && station.m_upgrader) return GameFacts.StationLabel(prefab);
            }
            return string.Empty;
        }

        /// <summary>
        /// Returns the item's localization token, not its prefab name. It expects m_itemData and
        /// m_shared to be set.
        /// </summary>
        internal static string NameOf(ItemDrop item) => item.m_itemData.m_shared.m_name;

        /// <summary>
        /// An empty DLC name means no DLC is needed, and a missing DLCMan counts as installed.
        /// </summary>
        private static bool HasDlc(string dlc) => string.IsNullOrEmpty(dlc) || DLCMan.instance == null || DLCMan.instance.IsDLCInstalled(dlc);

        /// <summary>
        /// Matched against prefab names. Array position gives menu order.
        /// </summary>
        private static readonly string[] ToolsFirst = { "Hammer", "Cultivator", "Hoe" };

        // A hash of the recipe and item counts, each recipe's amount, switch and requirements, and each
        // build menu's piece count and piece requirements, so a change to any of them can be noticed.
        internal static int Signature()
        {
            ObjectDB db = ObjectDB.instance;
            if (db == null) return 0;
            int signature = db.m_recipes.Count * 31 + db.m_items.Count;
            foreach (Recipe recipe in db.m_recipes)
            {
                if (recipe == null) continue;
                // An enabled recipe adds 7 and a disabled one adds 3, so toggling a recipe changes
                // the result.
                signature = signature * 31 + recipe.m_amount + (recipe.m_enabled ? 7 : 3);
                // The type pattern also skips a null requirement array.
                if (recipe.m_resources is Piece.Requirement[] needs)
                {
                    foreach (Piece.Requirement req in needs)
                    {
                        // A null requirement still multiplies by 31, so the number of requirements
                        // matters. Items are identified by their Unity instance ID.
                        signature = signature * 31 + (req == null ? 0 : req.m_amount * 17 + req.m_amountPerLevel + (req.m_resItem == null ? 0 : req.m_resItem.GetInstanceID()));
                    }
                }
            }
            foreach (GameObject prefab in db.m_items)
            {
                // Tables are not deduplicated here, so a table shared by two tools is hashed
                // twice.
                PieceTable table = prefab != null ? prefab.GetComponent<ItemDrop>()?.m_itemData?.m_shared?.m_buildPieces : null;
                if (table?.m_pieces == null) continue;
                signature = signature * 31 + table.m_pieces.Count;
                foreach (GameObject pieceObject in table.m_pieces)
                {
                    Piece piece = pieceObject != null ? pieceObject.GetComponent<Piece>() : null;
                    if (piece?.m_resources == null) continue;
                    foreach (Piece.Requirement req in piece.m_resources)
                    {
                        // Unlike recipe requirements, piece requirements leave out the per-level
                        // amount.
                        signature = signature * 31 + (req == null ? 0 : req.m_amount * 17 + (req.m_resItem == null ? 0 : req.m_resItem.GetInstanceID()));
                    }
                }
            }
            return signature;
        }
    }
}
