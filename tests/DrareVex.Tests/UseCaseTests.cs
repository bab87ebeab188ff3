/*
 * Drives the Use Case module through a small game world and checks the "Used In" panel it adds
 * beside item tooltips. World builds wood, resin, a club recipe and a hammer-built sconce. It lets
 * each test add more through its callback, then waits in Reread so the module reads the new
 * recipes and pieces. Tests open a tooltip from the inventory, a trader row, the build bar or a
 * recipe cost. They read the panel back as plain text through PanelText and Words, and change
 * settings through Setting to see the panel follow. The static item fields are refilled on every
 * World call, so helpers that read them, such as Piece, need World to have run first.
 */
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using BepInEx;
using BepInEx.Configuration;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using DrareVex.Kit;
using UseCase;
using Xunit;

namespace DrareVex.Tests
{
    public class UseCaseTests
    {
        private const string Section = "Use Case";

        /// <summary>
        /// Static and set afresh by every World call, so each test sees only the world its own
        /// World call built.
        /// </summary>
        private static ItemDrop wood, resin, club, hammer;
        private static Recipe clubRecipe;
        private static PieceTable hammerPieces;

        /// <summary>
        /// A null part addresses the module's main section "Use Case"; a part X addresses "Use Case
        /// - X".
        /// </summary>
        private static ConfigEntry<T> Setting<T>(string part, string key) => Pack.Setting<T>(part == null ? Section : Section + " - " + part, key);

        /// <summary>
        /// A fresh world whose game has wood and resin: a club crafted from wood at the workbench (and upgraded with
        /// more), and a sconce the hammer builds of both, which burns resin. The player knows both.
        /// </summary>
        private static Player World(System.Action more = null)
        {
            // NewWorld comes first so the items, recipes and pieces below land in the fresh
            // world's ObjectDB, localization and scene.
            Player player = Pack.NewWorld();
            wood = Item("Wood", "Wood");
            resin = Item("Resin", "Resin");
            club = Item("Club", "Club", ItemDrop.ItemData.ItemType.OneHandedWeapon);
            // Three qualities give the club two upgrade steps, each priced by the 3 wood per level
            // set just below.
            club.m_itemData.m_shared.m_maxQuality = 3;
            // The club costs 6 wood at the workbench, the figure the panel shows under Crafting.
            clubRecipe = Recipe("Recipe_Club", club, StandInPrefabs.Get("piece_workbench").GetComponent<CraftingStation>(), (wood, 6));
            clubRecipe.m_resources[0].m_amountPerLevel = 3;
            // Must exist before Piece is called, since Piece adds every built piece to this table.
            hammerPieces = new GameObject("_HammerPieces").AddComponent<PieceTable>();
            hammer = Item("Hammer", "Hammer", ItemDrop.ItemData.ItemType.Tool);
            hammer.m_itemData.m_shared.m_buildPieces = hammerPieces;
            GameObject sconce = Piece("piece_walltorch", "Sconce", (wood, 2), (resin, 2));
            Fireplace fire = sconce.AddComponent<Fireplace>();
            // Resin as fuel with a maximum of 6 is what makes the panel list "Refueling • Sconce ·
            // 6" for resin.
            fire.m_fuelItem = resin;
            fire.m_maxFuel = 6f;
            // These tokens match the names Item and Piece give ("$item_" plus the lowercased
            // prefab, "$" plus the piece prefab); without them these lines would count as unknown.
            player.m_knownRecipes.Add("$item_club");
            player.m_knownRecipes.Add("$piece_walltorch");
            // Runs after the base world and before Reread, so anything the callback adds is part
            // of the module's first read.
            more?.Invoke();
            Reread();
            return player;
        }

        private static ItemDrop Item(string prefab, string word, ItemDrop.ItemData.ItemType type = ItemDrop.ItemData.ItemType.Material)
        {
            // The key is "item_" plus the lowercased prefab, so "Wood" becomes the token
            // "$item_wood", the form the known lists and NeverShowFor use.
            Localization.instance.AddWord("item_" + prefab.ToLowerInvariant(), word);
            return StandInWorld.MakeItem(prefab, "$item_" + prefab.ToLowerInvariant(), 50, type);
        }

        private static Recipe Recipe(string name, ItemDrop makes, CraftingStation station, params (ItemDrop item, int amount)[] costs)
        {
            Recipe recipe = ScriptableObject.CreateInstance<Recipe>();
            recipe.name = name;
            recipe.m_item = makes;
            recipe.m_craftingStation = station;
            // One requirement per (item, amount) pair, in the order given; index 0 is the one
            // World and the tests change later.
            recipe.m_resources = costs.Select(cost => new Piece.Requirement { m_resItem = cost.item, m_amount = cost.amount }).ToArray();
            // Added to ObjectDB's recipes so the module finds it among the game's own.
            ObjectDB.instance.m_recipes.Add(recipe);
            return recipe;
        }

        /// <summary>A piece the hammer builds, not in the world.</summary>
        private static GameObject Piece(string prefab, string word, params (ItemDrop item, int amount)[] costs)
        {
            Localization.instance.AddWord(prefab, word);
            GameObject go = new GameObject(prefab);
            // Kept inactive, so the piece stays a prefab in the hammer's table and never runs in
            // the scene.
            go.SetActive(false);
            Piece piece = go.AddComponent<Piece>();
            piece.m_name = "$" + prefab;
            piece.m_resources = costs.Select(cost => new Piece.Requirement { m_resItem = cost.item, m_amount = cost.amount }).ToArray();
            // Relies on World having set hammerPieces; the panel lists pieces in the order they
            // are added here unless a sort is set.
            hammerPieces.m_pieces.Add(go);
            return go;
        }

        /// <summary>A prefab the game's scene knows, with a component.</summary>
        private static T Prefab<T>(string name) where T : Component
        {
            GameObject go = new GameObject(name);
            go.SetActive(false);
            // Registered with the scene so ZNetScene.GetPrefab finds it by name, as the trader
            // test does.
            ZNetScene.instance.m_prefabs.Add(go);
            return go.AddComponent<T>();
        }

        /// <summary>Waits the few seconds the module takes to notice that the game's recipes and pieces changed.</summary>
        private static void Reread()
        {
            // The frame length is saved and put back so the steps after this keep their usual
            // frame time.
            float frame = Engine.FrameSeconds;
            Engine.FrameSeconds = 1f;
            // Six frames of one second each pass six seconds of game time.
            Engine.Frames(6);
            Engine.FrameSeconds = frame;
        }

        /// <summary>Puts the item in the player's inventory, opens it and points at the item: the panel's lines, or null.</summary>
        private static string Hover(ItemDrop item)
        {
            Player player = Player.m_localPlayer;
            // An existing stack with the same shared name is reused, so hovering the same item
            // twice adds nothing to the inventory.
            ItemDrop.ItemData held = player.GetInventory().GetAllItems().Find(each => each.m_shared.m_name == item.m_itemData.m_shared.m_name)
                ?? player.GetInventory().AddItem(item.gameObject, 1);
            // Show is called only when the inventory is closed; the frame after it lays out the
            // grid before its element is looked up.
            if (!InventoryGui.IsVisible()) InventoryGui.instance.Show(null);
            Engine.Frame();
            InventoryGui.instance.m_playerGrid.GetElement(held.m_gridPos.x, held.m_gridPos.y).m_tooltip.OnPointerEnter(null);
            // Two frames let the tooltip open and the panel be built beside it.
            Engine.Frames(2);
            return PanelText();
        }

        /// <summary>The panel beside the tooltip shown, as its lines without their markup, or null.</summary>
        private static string PanelText()
        {
            // Null when no tooltip is open or when the open one has no child with the panel's
            // object name.
            Transform panel = UITooltip.m_tooltip != null ? Utils.FindChild(UITooltip.m_tooltip.transform, Panel.ObjectName) : null;
            return panel == null ? null : Words(panel);
        }

        private static string Words(Transform panel)
        {
            // Every text field under the panel, one per line in hierarchy order, so a panel split
            // into columns reads its columns in order.
            string shown = string.Join("\n", panel.GetComponentsInChildren<TMP_Text>().Select(text => text.text));
            // Strips the noparse, bold and color tags so the asserts compare plain words.
            return Regex.Replace(shown, "</?noparse>|</?b>|<color=#\\w+>|</color>", "");
        }

        [Fact]
        public void TheModuleStartsActiveWithEveryPartFound()
        {
            World();
            Assert.True(Pack.Host(Section).Active);
            string log = Pack.LogSince(0);
            // Any "Not found" warning or "off" message would show that the module failed to locate
            // part of the game.
            Assert.Contains("Use Case 0.2.3 is ready.", log);
            Assert.DoesNotContain("[Warning:Use Case] Not found", log);
            Assert.DoesNotContain("Use Case is off", log);
        }

        [Fact]
        public void TheInventoryTooltipGetsAPanelOfTheItemsUses()
        {
            World();
            // Wood gives 2 for the sconce, 6 for the club and 3 per club upgrade; resin gives 2
            // for the sconce and the sconce's maximum fuel of 6.
            Assert.Equal("Used In\nBuilding\n• Sconce · 2\nCrafting\n• Club · 6\nUpgrading\n• Club · 3 per level", Hover(wood));
            Assert.Equal("Used In\nBuilding\n• Sconce · 2\nRefueling\n• Sconce · 6", Hover(resin));
            // Switched off, the module takes the panel away at once.
            Setting<bool>(null, "Enabled").Value = false;
            // Checked without a frame in between, so switching off takes effect at once.
            Assert.Null(PanelText());
            Setting<bool>(null, "Enabled").Value = true;
            // Switched back on, the panel needs a frame before it returns.
            Engine.Frame();
            Assert.NotNull(PanelText());
            // Pointing away takes it down with the tooltip; the setting for the inventory keeps it away.
            UITooltip.m_current.OnPointerExit(null);
            Engine.Frame();
            Assert.Null(PanelText());
            Setting<bool>(Settings.WherePart, "Inventory").Value = false;
            // With the inventory setting off, the hover opens the tooltip but no panel.
            Assert.Null(Hover(wood));
        }

        [Fact]
        public void TheTradersWaresAndTheBuildPanelsCostsGetAPanelToo()
        {
            Player player = World(() =>
            {
                // The club's value, 10, is what Selling shows, not the trader's price of 40.
                club.m_itemData.m_shared.m_value = 10;
                Localization.instance.AddWord("npc_haldor", "Haldor");
                Trader haldor = Prefab<Trader>("Haldor");
                haldor.m_name = "$npc_haldor";
                haldor.m_items.Add(new Trader.TradeItem { m_prefab = club, m_price = 40 });
            });
            // Made from the registered prefab, the way the game places a trader.
            Trader inWorld = Object.Instantiate(ZNetScene.instance.GetPrefab("Haldor")).GetComponent<Trader>();
            StoreGui.instance.Show(inWorld);
            Engine.Frame();
            // Row 0 is the club, the trader's only ware.
            StoreGui.instance.Rows[0].GetComponent<UITooltip>().OnPointerEnter(null);
            Engine.Frames(2);
            Assert.Equal("Used In\nSelling\n• Haldor · 10", PanelText());
            StoreGui.instance.Hide();

            // With the hammer in hand and the sconce picked, the build bar's first cost is the wood.
            player.EquipItem(player.GetInventory().AddItem(hammer.gameObject, 1));
            player.SetSelectedPiece(hammerPieces.m_pieces[0].GetComponent<Piece>());
            Engine.Frame();
            // The first requirement slot holds wood, the sconce's first cost.
            UITooltip cost = Hud.instance.m_requirementItems[0].GetComponent<UITooltip>();
            cost.OnPointerEnter(null);
            Engine.Frames(2);
            // StartsWith, because the wood's Crafting and Upgrading lines follow.
            Assert.StartsWith("Used In\nBuilding\n• Sconce · 2\nCrafting", PanelText());
            Setting<bool>(Settings.WherePart, "BuildCosts").Value = false;
            Engine.Frame();
            Assert.Null(PanelText());

            // A cost elsewhere is a crafting cost, with a setting of its own.
            UITooltip recipeCost = new GameObject("res", typeof(RectTransform)).AddComponent<UITooltip>();
            recipeCost.m_tooltipPrefab = StandInUI.Tooltip(recipeCost.transform);
            InventoryGui.SetupRequirement(recipeCost.transform, clubRecipe.m_resources[0], player, true, 1, 1);
            recipeCost.OnPointerEnter(null);
            Engine.Frames(2);
            Assert.StartsWith("Used In\nBuilding\n• Sconce · 2\nCrafting", PanelText());
            // BuildCosts was already off, yet this panel stayed until CraftingCosts went off, so
            // the two settings act apart.
            Setting<bool>(Settings.WherePart, "CraftingCosts").Value = false;
            Engine.Frame();
            Assert.Null(PanelText());
        }

        [Fact]
        public void KeysShowThePanelPinItAndStopListingAnItem()
        {
            World();
            // In this mode the panel starts shown and the first key press hides it.
            Setting<ShowWhen>(null, "When").Value = ShowWhen.ToggledByKey;
            Setting<KeyboardShortcut>(null, "Key").Value = new KeyboardShortcut(KeyCode.F7);
            Setting<KeyboardShortcut>(null, "PinKey").Value = new KeyboardShortcut(KeyCode.F8);
            Setting<KeyboardShortcut>(null, "IgnoreKey").Value = new KeyboardShortcut(KeyCode.F9);
            Assert.NotNull(Hover(wood));
            Input.Press(KeyCode.F7);
            Engine.Frame();
            Assert.Null(PanelText());
            // Typed into the chat, the key does nothing.
            Chat.instance.m_focused = true;
            // The chat has focus, so this press must not toggle and the panel stays hidden.
            Input.Press(KeyCode.F7);
            Engine.Frame();
            Assert.Null(PanelText());
            Chat.instance.m_focused = false;
            // Pressed again once the chat lets go, the panel comes back.
            Input.Press(KeyCode.F7);
            Engine.Frame();
            Assert.NotNull(PanelText());

            // Pinned, the panel stays when the pointer moves on, until the inventory closes.
            Input.Press(KeyCode.F8);
            // Pinning makes a separate object named UseCase_Panel_Pinned, which outlives the
            // pointer leaving.
            Engine.Frame();
            UITooltip.m_current.OnPointerExit(null);
            Engine.Frame();
            GameObject pinned = GameObject.Find("UseCase_Panel_Pinned");
            Assert.StartsWith("Used In\nBuilding\n• Sconce · 2", Words(pinned.transform));
            InventoryGui.instance.Hide();
            Engine.Frame();
            // Unity's == reports a destroyed object as null, so closing the inventory has
            // destroyed the pinned copy.
            Assert.True(pinned == null);

            // Marks the log so only lines written after this point are checked.
            int mark = Pack.LogMark;
            Assert.NotNull(Hover(resin));
            // The ignore key adds the hovered item's name to NeverShowFor and hides its panel.
            Input.Press(KeyCode.F9);
            Engine.Frame();
            Assert.Equal("Resin", Setting<string>(Settings.IgnorePart, "NeverShowFor").Value);
            Assert.Contains("Resin added to \"Never show a list for these resources\".", Pack.LogSince(mark));
            Assert.Null(PanelText());
        }

        [Fact]
        public void WhatIsListedFollowsTheKindsTheAnythingRulesAndTheTorchMod()
        {
            World(() =>
            {
                // A value of 3 on resin is what Selling shows for it.
                resin.m_itemData.m_shared.m_value = 3;
                ItemDrop coal = Item("Coal", "Coal");
                // The obliterator costs 10 wood and by default turns 4 of any item into coal;
                // resin gets a rule of its own for 2.
                Incinerator obliterator = Piece("piece_incinerator", "Obliterator", (wood, 10)).AddComponent<Incinerator>();
                obliterator.m_defaultResult = coal;
                obliterator.m_defaultCost = 4;
                Incinerator.IncineratorConversion rule = new Incinerator.IncineratorConversion { m_result = coal };
                rule.m_requirements.Add(new Incinerator.Requirement { m_resItem = resin, m_amount = 2 });
                obliterator.m_conversions.Add(rule);
                Player.m_localPlayer.m_knownRecipes.Add("$piece_incinerator");
            });
            // AnythingRules is not on yet, so wood has no Processing line here.
            Assert.Equal("Used In\nBuilding\n• Sconce · 2\n• Obliterator · 10\nCrafting\n• Club · 6\nUpgrading\n• Club · 3 per level", Hover(wood));
            Setting<bool>(Settings.WhatPart, "Building").Value = false;
            Setting<bool>(Settings.WhatPart, "AnythingRules").Value = true;
            Engine.Frame();
            // With AnythingRules on, wood shows the default cost of 4; Building is gone since it
            // was turned off.
            Assert.Equal("Used In\nCrafting\n• Club · 6\nUpgrading\n• Club · 3 per level\nProcessing\n• Obliterator · 4", PanelText());
            // Resin has a rule of its own at the obliterator, and a price; the torch mod keeps the sconce lit.
            Assert.Equal("Used In\nRefueling\n• Sconce · 6\nProcessing\n• Obliterator · 2\nSelling\n• Haldor · 3", Hover(resin));
            // Resin lists its own rule of 2 instead of the default 4; leaving kept-lit pieces out
            // drops the sconce, so Refueling has nothing to show.
            Setting<KeptLitPieces>(Settings.WhatPart, "KeptLit").Value = KeptLitPieces.LeftOutOfRefueling;
            Setting<bool>(Settings.WhatPart, "Selling").Value = false;
            Engine.Frame();
            Assert.Equal("Used In\nProcessing\n• Obliterator · 2", PanelText());
        }

        [Fact]
        public void UnknownThingsStayHiddenUntilLearnedSeenOrShownByTheGame()
        {
            Player player = World(() =>
            {
                ItemDrop trophy = Item("TrophyDeer", "Deer Trophy", ItemDrop.ItemData.ItemType.Trophy);
                Localization.instance.AddWord("enemy_eikthyr", "Eikthyr");
                Prefab<Character>("Eikthyr").m_name = "$enemy_eikthyr";
                Localization.instance.AddWord("enemy_boar", "Boar");
                Tameable boar = Prefab<Tameable>("Boar");
                boar.gameObject.AddComponent<Character>().m_name = "$enemy_boar";
                boar.gameObject.AddComponent<MonsterAI>().m_consumeItems.Add(resin);
                boar.gameObject.AddComponent<CharacterDrop>().m_drops.Add(new CharacterDrop.Drop { m_prefab = Item("TrophyBoar", "Boar Trophy", ItemDrop.ItemData.ItemType.Trophy).gameObject });
                SeasonalItemGroup halloween = ScriptableObject.CreateInstance<SeasonalItemGroup>();
                halloween.name = "Halloween_Season";
                Recipe mask = Recipe("Recipe_Mask", Item("Mask", "Mask"), null, (wood, 1));
                mask.m_enabled = false;
                halloween.Recipes.Add(mask);
                Player.m_localPlayer.m_seasonalItemGroups.Add(halloween);
                Player.m_localPlayer.m_knownRecipes.Add("$item_mask");
            });
            // Forgetting the club recipe turns both club lines into "???".
            player.m_knownRecipes.Remove("$item_club");
            // The mask recipe is disabled but sits in the player's seasonal group and is known, so
            // it shows with the group's season, "Halloween_Season" read as (Halloween).
            Assert.Equal("Used In\nBuilding\n• Sconce · 2\nCrafting\n• Mask · 1 (Halloween)\n• ??? · 6\nUpgrading\n• ??? · 3 per level", Hover(wood));
            Setting<UnknownLine>(Settings.SpoilersPart, "Unknown").Value = UnknownLine.CountedAtTheEnd;
            Setting<OutOfSeason>(Settings.SpoilersPart, "Seasonal").Value = OutOfSeason.Hidden;
            Engine.Frame();
            // CountedAtTheEnd replaces each unknown line with a count, and Hidden drops the
            // out-of-season mask.
            Assert.Equal("Used In\nBuilding\n• Sconce · 2\nCrafting\n1 more you haven't found\nUpgrading\n1 more you haven't found", PanelText());
            // With the no-cost cheat the game shows every recipe, and so does the panel.
            player.m_noPlacementCost = true;
            // Half a second of game time passes before the panel follows the cheat.
            Engine.Seconds(0.5f);
            Assert.Equal("Used In\nBuilding\n• Sconce · 2\nCrafting\n• Club · 6\nUpgrading\n• Club · 3 per level", PanelText());

            // Eikthyr's altar is unknown until it has loaded near the player, once; it is remembered in the seen file.
            ItemDrop trophy = ObjectDB.instance.GetItemPrefab("TrophyDeer").GetComponent<ItemDrop>();
            // The deer trophy's summoning use counts as unknown until its altar has been met.
            Assert.Equal("Used In\nSummoning\n1 more you haven't found", Hover(trophy));
            // An altar object appearing in the scene is how it loads near the player here.
            OfferingBowl altar = new GameObject("offeraltar_deer").AddComponent<OfferingBowl>();
            altar.m_name = "$piece_offerbowl_eikthyr";
            Engine.Seconds(0.5f);
            Assert.Equal("Used In\nSummoning\n• Eikthyr · 2", PanelText());
            // The sighting is written to the seen file in the config folder, so it is remembered
            // beyond this world.
            Assert.Contains("Tester\tbowl:$piece_offerbowl_eikthyr@offeraltar_deer", File.ReadAllText(Path.Combine(Paths.ConfigPath, "obtetia.usecase.seen.txt")));

            // Taming shows the creature, unless hidden until its trophy is known.
            Assert.Equal("Used In\nBuilding\n• Sconce · 2\nRefueling\n• Sconce · 6\nTaming\n• Boar", Hover(resin));
            // By default taming lists the boar, whose AI eats resin.
            Setting<bool>(Settings.SpoilersPart, "TamingAndBait").Value = true;
            Engine.Frame();
            Assert.EndsWith("Taming\n1 more you haven't found", PanelText());
            // Knowing the trophy the boar drops lifts the TamingAndBait hiding after half a
            // second.
            player.m_knownMaterial.Add("$item_trophyboar");
            Engine.Seconds(0.5f);
            Assert.EndsWith("Taming\n• Boar", PanelText());
        }

        [Fact]
        public void LinesReadAsTheNumbersOrderAndHeadingsAreSet()
        {
            World(() =>
            {
                // The club recipe makes 2 per craft, shown only once Makes is on.
                clubRecipe.m_amount = 2;
                Piece("piece_bench", "Bench", (wood, 4));
                Player.m_localPlayer.m_knownRecipes.Add("$piece_bench");
            });
            // The default order keeps pieces as added: Sconce before Bench.
            Assert.Equal("Used In\nBuilding\n• Sconce · 2\n• Bench · 4\nCrafting\n• Club · 6\nUpgrading\n• Club · 3 per level", Hover(wood));
            Setting<UpgradeNumber>(Settings.NumbersPart, "Upgrade").Value = UpgradeNumber.EachLevel;
            Setting<bool>(Settings.NumbersPart, "Makes").Value = true;
            Setting<bool>(Settings.NumbersPart, "Station").Value = true;
            // Names match regardless of case and "nonsense" matches nothing; Upgrading and
            // Crafting come first, and Building follows them.
            Setting<string>(Settings.OrderPart, "SectionOrder").Value = "upgrading, Crafting, nonsense";
            Setting<InsideOrder>(Settings.OrderPart, "Inside").Value = InsideOrder.AToZ;
            Setting<bool>(Settings.OrderPart, "BuildingByTool").Value = true;
            Setting<string>(Settings.OrderPart, "Title").Value = "";
            Setting<string>(Settings.OrderPart, "Bullet").Value = "-";
            Engine.Frame();
            // An empty Title drops "Used In", BuildingByTool heads building with the tool's name
            // Hammer, and AToZ puts Bench before Sconce; each-level upgrading reads 3 / 6, the 3
            // per level for one and then two levels.
            Assert.Equal("Upgrading\n- Club · 3 / 6 (piece_workbench)\nCrafting\n- Club · 6 (makes 2, piece_workbench)\nHammer\n- Bench · 4\n- Sconce · 2", PanelText());
            Setting<bool>(Settings.NumbersPart, "Amounts").Value = false;
            // Without amounts or headings only the bullet lines stay, still with their station and
            // makes notes.
            Setting<bool>(Settings.OrderPart, "Headings").Value = false;
            Engine.Frame();
            Assert.Equal("- Club (piece_workbench)\n- Club (makes 2, piece_workbench)\n- Bench\n- Sconce", PanelText());
        }

        [Fact]
        public void LongListsAreCappedFoldedOrSplitIntoColumnsInTheLookSet()
        {
            World(() =>
            {
                // Three more one-wood pieces make four in Building, above the cap of 2 set below.
                foreach (string bench in new[] { "piece_bench", "piece_stool", "piece_table" })
                {
                    // Substring(6) cuts the "piece_" prefix, so the shown names are bench, stool
                    // and table.
                    Piece(bench, bench.Substring(6), (wood, 1));
                    Player.m_localPlayer.m_knownRecipes.Add("$" + bench);
                }
            });
            Setting<LongLists>(Settings.LookPart, "LongLists").Value = LongLists.CapPerSection;
            Setting<int>(Settings.LookPart, "Cap").Value = 2;
            // The cap of 2 shows the first two of the four building lines and counts the other 2.
            Assert.Equal("Used In\nBuilding\n• Sconce · 2\n• bench · 1\nand 2 more\nCrafting\n• Club · 6\nUpgrading\n• Club · 3 per level", Hover(wood));

            // Folded until the key is held.
            Setting<KeyboardShortcut>(null, "Key").Value = new KeyboardShortcut(KeyCode.F7);
            Setting<LongLists>(Settings.LookPart, "LongLists").Value = LongLists.FoldedUntilKeyHeld;
            Engine.Frame();
            // Folded, each heading shows its count: 4 building, 1 crafting and 1 upgrading.
            Assert.Equal("Used In\nBuilding (4)\nCrafting (1)\nUpgrading (1)", PanelText());
            Input.Hold(KeyCode.F7);
            Engine.Frame();
            Assert.StartsWith("Used In\nBuilding\n• Sconce · 2\n• bench · 1\n• stool · 1", PanelText());
            // Released so the held key does not carry into the column checks.
            Input.Release(KeyCode.F7);

            // In columns of at most four lines, at the size and opacity asked for.
            Setting<LongLists>(Settings.LookPart, "LongLists").Value = LongLists.Columns;
            Setting<int>(Settings.LookPart, "LinesPerColumn").Value = 4;
            Setting<int>(Settings.LookPart, "TextSize").Value = 30;
            Setting<float>(Settings.LookPart, "Opacity").Value = 0.5f;
            Engine.Frame();
            Transform panel = Utils.FindChild(UITooltip.m_tooltip.transform, Panel.ObjectName);
            // Columns are children named Column0, Column1 and so on; the second is expected to run
            // from the table line to the club's crafting line.
            Assert.Equal("• table · 1\nCrafting\n• Club · 6", Words(Utils.FindChild(panel, "Column1")));
            Assert.Equal(30f, Utils.FindChild(panel, "Column0").GetComponent<TMP_Text>().fontSize);
            // Opacity is the alpha of the panel's background image, compared to three decimals.
            Assert.Equal(0.5f, panel.GetComponent<Image>().color.a, 3);
        }

        [Fact]
        public void TheIgnoreListsLeaveThingsOutAndTheSettingsFoldInParts()
        {
            World();
            // Matched on the shown name, case aside, so "sconce" removes the Sconce.
            Setting<string>(Settings.IgnorePart, "NeverList").Value = "sconce";
            Assert.Equal("Used In\nCrafting\n• Club · 6\nUpgrading\n• Club · 3 per level", Hover(wood));
            // Entries may be a name token or a shown name, comma-separated; with both items
            // listed, neither gets a panel.
            Setting<string>(Settings.IgnorePart, "NeverShowFor").Value = "$item_resin, Wood";
            Assert.Null(Hover(wood));
            Assert.Null(Hover(resin));

            // A part of the settings is headed by its fold row, which says when a setting in it was changed.
            ConfigEntry<bool> fold = Setting<bool>(Settings.IgnorePart, "Unfolded");
            // The fold row and the settings it folds share the "Use Case" category, so they sit
            // together in the window.
            Assert.Equal("Use Case", ModuleSettings.HintsOf(fold).Category);
            Assert.Equal("Use Case", ModuleSettings.HintsOf(Setting<string>(Settings.IgnorePart, "NeverList")).Category);
            // The part reads as changed because NeverList and NeverShowFor were set above.
            new GameObject("SettingsWindow").AddComponent<FoldRow>().Entry = fold;
            Engine.Frame();
            Assert.True(IMGUI.Shows(Settings.IgnorePart + "   (changed)"));
        }

        /// <summary>The settings window, drawing one setting with the drawer the pack gave it.</summary>
        private sealed class FoldRow : MonoBehaviour
        {
            /// <summary>
            /// Set right after AddComponent and before the first OnGUI, which reads it.
            /// </summary>
            internal ConfigEntryBase Entry;

            /// <summary>
            /// Draws the entry with the custom drawer from its hints, as the settings window would.
            /// </summary>
            private void OnGUI() => ModuleSettings.HintsOf(Entry).CustomDrawer(Entry);
        }

        /// <summary>
        /// Runs the fold check for the "Where it shows" part and its inventory row inside
        /// Pack.InOwnGame.
        /// </summary>
        [Fact]
        public void APartOfTheSettingsFoldsInTheSettingsWindow()
            => Pack.InOwnGame(() => ConfigWindow.Folds("Where it shows", "In the inventory and chests"));
    }
}
