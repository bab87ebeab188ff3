/*
 * Looks up private game fields and methods by reflection and turns each failed lookup into a note
 * of lost core or optional behavior. It also drives a key that lets chests give up their last item
 * for building, crafting or filling stations. Resolve must run before anything reads the cached
 * members; any member it doesn't find stays null, and bool flags tell which feature groups
 * survived. Each frame, LastOne.Update reads the key, feeds the LastOneKey state machine,
 * announces latches and ends, and queues menu redraws when the lift changes. LastOne reads
 * LastOneKey's Active, JustLatched, JustEnded and Changed results after each Frame call.
 */
using BepInEx; using BepInEx.Bootstrap; using BepInEx.Configuration; using HarmonyLib; using Splatform; using System; using System.Collections; using System.Collections.Generic; using System.Reflection; using TMPro; using UnityEngine; using UnityEngine.EventSystems; using UnityEngine.UI; using Jotunn.Entities; using Jotunn.Managers; using Jotunn.Utils; using Object = UnityEngine.Object;
namespace CraftFromChests {
internal static class GameHooks {
/// <summary>
/// NonPublic is included so the game's private members are found, not just public ones.
/// </summary>
private const BindingFlags AnyInstance = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
internal static FieldInfo KnownStations, CraftTimer, CraftRecipe, CraftUpgradeItem, MultiCrafting;
internal static FieldInfo SelectedRecipe; internal static PropertyInfo SelectedRecipeRecipe, SelectedRecipeItem; internal static FieldInfo SelectedVariant, CraftVariant; internal static MethodInfo CraftPressed; internal static FieldInfo TouchMultiCrafting; internal static bool Batches;
internal static MethodInfo BuildStatusAll, CraftingPanel;
internal static FieldInfo SmelterView; internal static MethodInfo SmelterQueueSize, SmelterFuel, SmelterAllows;
internal static FieldInfo FireplaceView;
internal static FieldInfo CookingView; internal static MethodInfo CookingFireLit, CookingAllows, CookingHasDoneItem, CookingFuel;
internal static FieldInfo FermenterView; internal static MethodInfo FermenterStatus; internal static FieldInfo FermenterRoof; internal static FieldInfo FermenterExposed; internal static MethodInfo FermenterUpdateCover;
internal static FieldInfo ShieldView; internal static MethodInfo ShieldFuel;
internal static FieldInfo TurretView; internal static MethodInfo TurretAllows;
internal static bool Smelters, Fireplaces, CookingStations, Fermenters, ShieldGenerators, Turrets;
/// <summary>
/// Each group of lookups collects its failures in its own list, so each message names only that
/// group's misses. Crafting-menu fields go to missing; every other failure becomes a readable
/// sentence in missingOptional naming the behavior lost.
/// </summary>
internal static void Resolve(List<string> missing, List<string> missingOptional) {
var lost = new List<string>();
CraftTimer = Field(typeof(InventoryGui), "m_craftTimer", typeof(float), lost);
CraftRecipe = Field(typeof(InventoryGui), "m_craftRecipe", typeof(Recipe), lost);
CraftUpgradeItem = Field(typeof(InventoryGui), "m_craftUpgradeItem", typeof(ItemDrop.ItemData), lost);
MultiCrafting = Field(typeof(InventoryGui), "m_multiCrafting", typeof(bool), lost);
// These four craft-menu fields count as required, unlike everything after them.
missing.AddRange(lost);
var backup = new List<string>();
KnownStations = Field(typeof(Player), "m_knownStations", typeof(Dictionary<string, int>), backup);
if (backup.Count > 0) missingOptional.Add("showing pieces that need a station in the build menu's \"have some\" list (" + string.Join(", ", backup) + " not found)");
var later = new List<string>();
SelectedRecipe = typeof(InventoryGui).GetField("m_selectedRecipe", AnyInstance);
// The properties are looked up on whatever type m_selectedRecipe turns out to have; the
// null-conditional keeps a missing field from throwing here.
SelectedRecipeRecipe = SelectedRecipe?.FieldType.GetProperty("Recipe", AnyInstance);
SelectedRecipeItem = SelectedRecipe?.FieldType.GetProperty("ItemData", AnyInstance);
// Both properties must exist with exactly these types, otherwise the whole selected-recipe entry
// is reported as one missing name.
if (SelectedRecipeRecipe == null || SelectedRecipeRecipe.PropertyType != typeof(Recipe) || SelectedRecipeItem == null || SelectedRecipeItem.PropertyType != typeof(ItemDrop.ItemData)) later.Add("InventoryGui.m_selectedRecipe");
SelectedVariant = Field(typeof(InventoryGui), "m_selectedVariant", typeof(int), later);
CraftVariant = Field(typeof(InventoryGui), "m_craftVariant", typeof(int), later);
CraftPressed = Method(typeof(InventoryGui), "OnCraftPressed", typeof(void), Type.EmptyTypes, later);
// Crafting an amount needs all four entries in later: the selected recipe, both variant fields and
// OnCraftPressed.
Batches = later.Count == 0;
TouchMultiCrafting = typeof(InventoryGui).GetField("m_touchMultiCrafting", AnyInstance);
// This field is optional and silent: a wrong type just leaves it null, with no message.
if (TouchMultiCrafting != null && TouchMultiCrafting.FieldType != typeof(bool)) TouchMultiCrafting = null;
if (!Batches) missingOptional.Add("crafting an amount (the game has changed: " + string.Join(", ", later) + " not found)");
var redraw = new List<string>();
BuildStatusAll = Method(typeof(Hud), "UpdatePieceBuildStatusAll", typeof(void), new[] { typeof(List<Piece>), typeof(Player) }, redraw);
CraftingPanel = Method(typeof(InventoryGui), "UpdateCraftingPanel", typeof(void), new[] { typeof(bool) }, redraw);
if (redraw.Count > 0) missingOptional.Add("redrawing the menus at once for the key to use a chest's last one; they catch up by themselves (the game has changed: " + string.Join(", ", redraw) + " not found)");
// Each Station call runs its lookups into a fresh list and returns true only if none missed. For
// example, if Smelter.GetFuel is absent, Smelters is false and the note reads "filling smelters,
// kilns and the like from chests (… Smelter.GetFuel not found)". Members found before a miss stay
// set.
Smelters = Station("smelters, kilns and the like", missingOptional, found => {
SmelterView = Field(typeof(Smelter), "m_nview", typeof(ZNetView), found);
SmelterQueueSize = Method(typeof(Smelter), "GetQueueSize", typeof(int), Type.EmptyTypes, found);
SmelterFuel = Method(typeof(Smelter), "GetFuel", typeof(float), Type.EmptyTypes, found);
SmelterAllows = Method(typeof(Smelter), "IsItemAllowed", typeof(bool), new[] { typeof(string) }, found);
});
Fireplaces = Station("fires and torches", missingOptional, found => {
FireplaceView = Field(typeof(Fireplace), "m_nview", typeof(ZNetView), found);
});
CookingStations = Station("cooking stations and the oven", missingOptional, found => {
CookingView = Field(typeof(CookingStation), "m_nview", typeof(ZNetView), found);
CookingFireLit = Method(typeof(CookingStation), "IsFireLit", typeof(bool), Type.EmptyTypes, found);
CookingAllows = Method(typeof(CookingStation), "IsItemAllowed", typeof(bool), new[] { typeof(string) }, found);
CookingHasDoneItem = Method(typeof(CookingStation), "HaveDoneItem", typeof(bool), Type.EmptyTypes, found);
CookingFuel = Method(typeof(CookingStation), "GetFuel", typeof(float), Type.EmptyTypes, found);
});
Fermenters = Station("the fermenter", missingOptional, found => {
FermenterView = Field(typeof(Fermenter), "m_nview", typeof(ZNetView), found);
// A null return type makes Method accept any return type, because it checks the type only when one
// is given.
FermenterStatus = Method(typeof(Fermenter), "GetStatus", null, Type.EmptyTypes, found);
FermenterRoof = Field(typeof(Fermenter), "m_hasRoof", typeof(bool), found);
FermenterExposed = Field(typeof(Fermenter), "m_exposed", typeof(bool), found);
FermenterUpdateCover = Method(typeof(Fermenter), "UpdateCover", typeof(void), new[] { typeof(float), typeof(bool) }, found);
});
ShieldGenerators = Station("the shield generator", missingOptional, found => {
ShieldView = Field(typeof(ShieldGenerator), "m_nview", typeof(ZNetView), found);
ShieldFuel = Method(typeof(ShieldGenerator), "GetFuel", typeof(float), Type.EmptyTypes, found);
});
Turrets = Station("the ballista", missingOptional, found => {
TurretView = Field(typeof(Turret), "m_nview", typeof(ZNetView), found);
TurretAllows = Method(typeof(Turret), "IsItemAllowed", typeof(bool), new[] { typeof(string) }, found);
});
}
private static bool Station(string what, List<string> missingOptional, Action<List<string>> lookUp) {
var lost = new List<string>();
lookUp(lost);
if (lost.Count == 0) return true;
missingOptional.Add("filling " + what + " from chests (the game has changed: " + string.Join(", ", lost) + " not found)");
return false;
}
/// <summary>
/// The name must match and the field type must match exactly. A same-named field of another type is
/// recorded as "Type.name" and gives null.
/// </summary>
private static FieldInfo Field(Type type, string name, Type fieldType, List<string> notFound) {
var one = type.GetField(name, AnyInstance);
if (one == null || one.FieldType != fieldType) { notFound.Add(type.Name + "." + name); return null; }
return one;
}
private static MethodInfo Method(Type type, string name, Type returnType, Type[] parameters, List<string> notFound) {
// Passing the parameter types selects the overload with exactly that signature; a mismatched
// return type counts as not found.
var one = type.GetMethod(name, AnyInstance, null, parameters, null);
if (one == null || returnType != null && one.ReturnType != returnType) { notFound.Add(type.Name + "." + name); return null; }
return one;
}
/// <summary>
/// Both helpers cast the result to T, so asking for the wrong T throws InvalidCastException;
/// callers check the member for null before use.
/// </summary>
internal static T Read<T>(FieldInfo field, object instance) => (T)field.GetValue(instance);
internal static T Call<T>(MethodInfo method, object instance, params object[] arguments) => (T)method.Invoke(instance, arguments);
}
/// <summary>
/// Decides whether chests may give up their last item right now, and keeps the key state, its
/// messages and menu redraws in step each frame.
/// </summary>
internal static class LastOne {
private static readonly LastOneKey key = new LastOneKey();
private static bool atStation, keyFailed; private static KeyboardShortcut failedKey;
private static bool redrawBuild, redrawCraft, liftedLastFrame;
private static bool heldWhilePlacing, heldKeyFailed; private static KeyboardShortcut heldFailedKey;
private static readonly string[] TerrainItems = { "Hoe", "Cultivator" };
/// <summary>
/// Indexes match TerrainItems; the cache is tied to the ObjectDB instance in terrainDb.
/// </summary>
private static readonly PieceTable[] terrainTables = new PieceTable[2];
private static ObjectDB terrainDb;
internal static bool LiftedNow => LiftedFor(UseNow());
/// <summary>
/// The lift applies only once the settings exist (LastOneBuilding is non-null) and the module is
/// on; LastOneRule weighs the key, the held key and the per-use settings.
/// </summary>
internal static bool LiftedFor(LastOneUse use) => Settings.LastOneBuilding != null && Module.IsOn && LastOneRule.Lifts(key.Active, heldWhilePlacing, Settings.LeavesOne, use, ForBuilding, ForCrafting, ForStations);
private static bool ForBuilding => Settings.LastOneBuilding.Value && Settings.BuildFromChests.Value;
private static bool ForCrafting => Settings.LastOneCrafting.Value && Settings.CraftFromChests.Value;
private static bool ForStations => Settings.LastOneStations.Value && Settings.FillStations.Value;
internal static LastOneUse UseNow() {
var player = Player.m_localPlayer;
return LastOneRule.UseNow(atStation, InventoryGui.IsVisible(), player != null && player.InPlaceMode());
}
/// <summary>
/// atStation is set only while press runs, so UseNow reports a station use. The finally block
/// restores the earlier value, even for nested calls or when press throws.
/// </summary>
internal static bool AtStation(Func<bool> press) {
var was = atStation; atStation = true;
try { return press(); } finally { atStation = was; }
}
internal static void Used(LastOneUse use) {
// A use counts only when the lift actually applied to it; crafting uses are flagged so a latch
// isn't ended while that craft still runs.
if (LiftedFor(use)) key.Used(Time.frameCount, use == LastOneUse.Crafting);
}
internal static void Reset() { key.Reset(); heldWhilePlacing = false; }
internal static void Update() {
KeyboardShortcut shortcut = Settings.LastOneKey.Value;
// The key does nothing without a main key or without at least one of building, crafting or
// stations switched on.
bool enabled = Module.IsOn && Settings.LeavesOne && shortcut.MainKey != KeyCode.None && (ForBuilding || ForCrafting || ForStations);
bool down = false, held = false;
// When disabled, down and held stay false, and Frame then clears any latch.
if (enabled) Read(shortcut, out down, out held);
// Negative seconds are clamped to 0, which Frame treats as no time limit.
float seconds = Mathf.Max(0f, Settings.LastOneSeconds.Value);
key.Frame(enabled, Time.frameCount, Time.unscaledTime, down, held, Settings.LastOneWorks.Value, Settings.LastOneOnce.Value, seconds, CraftGoing());
heldWhilePlacing = ReadHeld();
if (Settings.LastOneSay.Value) {
// No end message is shown for a Cleared end, nor while the lift still holds through a press or the
// held key.
if (key.JustLatched) Messages.Center(LastOneRule.OnText(Settings.LastOneOnce.Value, seconds, ForBuilding, ForCrafting, ForStations, KeyName(shortcut)));
else if (key.JustEnded != LastOneEnd.None && key.JustEnded != LastOneEnd.Cleared && !key.Active && !heldWhilePlacing) Messages.Center("Each chest keeps its last one again");
}
bool lifted = LiftedNow;
// Redraws are queued on a key change and also when the lift flips for another reason, such as
// opening the inventory, which moves the use from building to crafting.
if (key.Changed || lifted != liftedLastFrame) {
Building.LiftChanged();
redrawBuild = true; redrawCraft = true;
}
liftedLastFrame = lifted;
Redraw();
}
private static bool ReadHeld() {
var shortcut = Settings.LastOneHeldKey.Value;
Player player = Player.m_localPlayer;
// The held key only matters while placing pieces with building from chests on.
if (!Module.IsOn || !Settings.LeavesOne || !ForBuilding || shortcut.MainKey == KeyCode.None || player == null || !player.InPlaceMode()) return false;
// A shortcut that threw once is not read again until the setting changes to a different shortcut.
if (heldKeyFailed && shortcut.Equals(heldFailedKey)) return false;
heldKeyFailed = false;
// held starts true and is ANDed with each modifier, so every modifier must be down; a shortcut
// with no modifiers leaves it true.
bool down, held = true;
try {
down = ZInput.GetKey(shortcut.MainKey);
foreach (var modifier in shortcut.Modifiers) held &= ZInput.GetKey(LastOneRule.Physical(modifier));
} catch (Exception ex) {
heldKeyFailed = true; heldFailedKey = shortcut;
Module.Log.LogWarning("The game can't read " + shortcut + " as the key for the last ones while held; pick another in that setting. (" + ex.Message + ")");
return false;
}
return down && held && LastOneRule.HeldWhilePlacing(true, down, held, true, TerrainTool(player.GetBuildTool()), TakesKeys());
}
private static bool TerrainTool(PieceTable table) {
if (table == null) return false;
ObjectDB database = ObjectDB.instance;
if (database != null) {
// The cache is rebuilt when the database instance changes, as after loading another world, or
// while either slot is still empty.
if (database != terrainDb || terrainTables[0] == null || terrainTables[1] == null) {
terrainDb = database;
for (int i = 0; i < TerrainItems.Length; i++) {
GameObject item = database.GetItemPrefab(TerrainItems[i]);
ItemDrop drop = item == null ? null : item.GetComponent<ItemDrop>();
terrainTables[i] = drop == null ? null : drop.m_itemData?.m_shared?.m_buildPieces;
}
}
}
// Tables are matched by reference, not by name.
if (database != null) foreach (var known in terrainTables) if (known != null && ReferenceEquals(known, table)) return true;
// Fallback for a table the database doesn't know: go by the table's name.
return LastOneRule.TerrainTool(table.name);
}
// A craft still under way: a batch being made, or the menu's craft timer running.
private static bool CraftGoing() {
if (Batches.Running) return true;
var gui = InventoryGui.instance;
// A craft timer at 0 or above counts as running; a negative one as idle.
return gui != null && InventoryGui.IsVisible() && GameHooks.CraftTimer != null && GameHooks.Read<float>(GameHooks.CraftTimer, gui) >= 0f;
}
private static void Read(KeyboardShortcut shortcut, out bool down, out bool held) {
down = false; held = false;
// A shortcut that threw once stays unread until the setting changes.
if (keyFailed && shortcut.Equals(failedKey)) return;
keyFailed = false;
try {
held = ZInput.GetKey(shortcut.MainKey);
// A press counts only on the frame the main key goes down, when pressing is allowed, keys are
// taken and no modifiers beyond its own are held. LastOneRule.GameTakesShiftN can then drop the
// press, judged from Terminal.m_showTests, the key and left shift.
if (ZInput.GetKeyDown(shortcut.MainKey) && MayPress() && TakesKeys() && LastOneRule.OnlyItsModifiers(shortcut.Modifiers, modifier => ZInput.GetKey(modifier), shortcut.MainKey))
down = !LastOneRule.GameTakesShiftN(Terminal.m_showTests, shortcut.MainKey, shortcut.Modifiers, ZInput.GetKey(KeyCode.LeftShift));
} catch (Exception ex) {
// Both outputs are cleared so a half-read key isn't acted on.
keyFailed = true; failedKey = shortcut; down = false; held = false;
Module.Log.LogWarning("The game can't read " + shortcut + " as the key to use a chest's last one; pick another in that setting. (" + ex.Message + ")");
}
}
private static bool MayPress() {
Player player = Player.m_localPlayer; if (player == null) return false;
return LastOneRule.MayPress(ForBuilding, ForCrafting, ForStations, player.InPlaceMode(), InventoryGui.IsVisible(), key.Latched);
}
private static bool TakesKeys() {
Player player = Player.m_localPlayer;
// Any of these game states means keys belong to something else.
if (player == null || player.IsDead() || player.InCutscene() || player.IsTeleporting()) return false;
if (Chat.instance != null && Chat.instance.HasFocus() || Console.IsVisible() || TextInput.IsVisible() || StoreGui.IsVisible()
|| Menu.IsVisible() || TextViewer.instance != null && TextViewer.instance.IsVisible() || Minimap.IsOpen() || GameCamera.InFreeFly() || PlayerCustomizaton.IsBarberGuiVisible()) return false;
if (Hud.instance != null && Hud.instance.m_buildUi != null && Hud.instance.m_buildUi.SearchFieldFocused) return false;
// Not while typing in a text box, nor while the configuration manager's window is open.
return !Typing() && !ManagerWindowOpen();
}
/// <summary>
/// Both ids are tried in order; the first plugin with a matching property is used.
/// </summary>
private static readonly string[] ManagerGuids = { "_shudnal.ConfigurationManager", "com.bepis.bepinex.configurationmanager" };
private static bool lookedForManager;
private static BaseUnityPlugin manager;
private static PropertyInfo managerWindowOpen;
internal static bool Typing() {
GameObject selected = EventSystem.current ? EventSystem.current.currentSelectedGameObject : null;
if (selected == null) return false;
InputField plain = selected.GetComponent<InputField>();
if (plain != null && plain.isFocused) return true;
TMP_InputField fancy = selected.GetComponent<TMP_InputField>();
return fancy != null && fancy.isFocused;
}
// The configuration manager is found by its plugin id and asked by name whether its window is shown.
private static bool ManagerWindowOpen() {
// The lookup happens once; if no manager is found, it is never tried again.
if (!lookedForManager) {
lookedForManager = true;
foreach (string guid in ManagerGuids)
if (Chainloader.PluginInfos.TryGetValue(guid, out PluginInfo info) && info.Instance != null) {
PropertyInfo open = info.Instance.GetType().GetProperty("DisplayingWindow", BindingFlags.Public | BindingFlags.Instance);
// Only a public, non-indexed bool property is accepted.
if (open != null && open.PropertyType == typeof(bool) && open.GetIndexParameters().Length == 0) { manager = info.Instance; managerWindowOpen = open; break; }
}
}
if (manager == null) return false;
// A failed read counts as the window being closed.
try { return (bool)managerWindowOpen.GetValue(manager, null); } catch (Exception) { return false; }
}
private static string KeyName(KeyboardShortcut shortcut) {
var parts = new List<string>();
foreach (var modifier in shortcut.Modifiers) parts.Add(modifier.ToString());
parts.Add(shortcut.MainKey.ToString());
// Modifiers come first; for example LeftControl and K give "Left Control + K".
return string.Join(" + ", parts).Replace("Left", "Left ").Replace("Right", "Right ");
}
private static void Redraw() {
Player player = Player.m_localPlayer; if (player == null) return;
// The build redraw waits until the piece selection is shown while placing. The flag clears only
// once a piece list is obtained, so it is kept until then.
if (redrawBuild && Hud.instance != null && Hud.IsPieceSelectionVisible() && player.InPlaceMode()) {
var pieces = player.GetBuildPieces();
if (pieces != null) {
redrawBuild = false;
if (GameHooks.BuildStatusAll != null) Call(ref GameHooks.BuildStatusAll, Hud.instance, pieces, player);
}
}
InventoryGui gui = InventoryGui.instance;
// The crafting redraw waits until the craft timer is idle.
if (redrawCraft && gui != null && InventoryGui.IsVisible() && GameHooks.Read<float>(GameHooks.CraftTimer, gui) < 0) {
redrawCraft = false;
if (GameHooks.CraftingPanel != null) Call(ref GameHooks.CraftingPanel, gui, false);
}
}
// Gives up on a redraw that fails.
private static void Call(ref MethodInfo method, object instance, params object[] arguments) {
// On failure the ref parameter nulls the GameHooks field itself, so every later Redraw skips that
// menu. A TargetInvocationException is unwrapped to log the game's own error.
try { method.Invoke(instance, arguments); }
catch (Exception e) {
Module.Log.LogWarning("Redrawing a menu for a chest's last one failed, and won't be tried again (the menu catches up by itself): " + (e is TargetInvocationException && e.InnerException != null ? e.InnerException : e));
method = null;
}
}
}
/// <summary>
/// Tracks the last-one key across frames: whether it is held, latched by a tap, or used, and how
/// and when a latch ends.
/// </summary>
internal sealed class LastOneKey {
/// <summary>
/// A release within this many seconds, with no use during the press, is a tap and latches. For
/// example, a press at 10.0 released at 10.25 latches; released at 10.4, it does not.
/// </summary>
internal const float TapLongest = 0.3f;
private bool pressing; private float pressedAt; private bool usedDuringPress, latchedBeforePress;
private bool latched; private float latchedAt;
private bool used; private bool usedByCraft; private int usedFrame = int.MinValue;
internal bool Active => pressing || latched;
internal bool Latched => latched;
internal bool Pressing => pressing;
internal bool JustLatched { get; private set; }
internal LastOneEnd JustEnded { get; private set; }
internal bool Changed { get; private set; }
/// <summary>
/// Called once per frame. It recomputes the Just flags and Changed each call, so they hold for that
/// frame only.
/// </summary>
internal void Frame(bool enabled, int frame, float now, bool down, bool held, LastOneKeyWorks works, bool endAfterUse, float seconds, bool craftGoing) {
bool wasActive = Active;
JustLatched = false; JustEnded = LastOneEnd.None;
// Disabling drops the press and clears any latch.
if (!enabled) { pressing = false; if (latched) End(LastOneEnd.Cleared); Changed = wasActive != Active; return; }
switch (works) {
// Taps only: the key never counts as held, and each press toggles the latch.
case LastOneKeyWorks.TapOnly:
pressing = false;
if (down) {
// A press while one is latched stops it rather than taking its place.
if (latched) End(LastOneEnd.Tapped);
else Latch(now);
}
break;
// Holding only: any latch is cleared, and the key is active just while held.
case LastOneKeyWorks.HoldOnly:
if (latched) End(LastOneEnd.Cleared);
if (down && !pressing) pressing = true;
else if (pressing && !held) pressing = false;
break;
default: // HoldOrTap
// A new press records when it began and whether a latch already existed, for judging the release.
if (down && !pressing) { pressing = true; pressedAt = now; usedDuringPress = false; latchedBeforePress = latched; }
else if (pressing && !held) {
pressing = false;
// A press that began while latched ends that latch on release, whatever its length, and never
// latches again.
if (latchedBeforePress) { if (latched) End(LastOneEnd.Tapped); }
else if (now - pressedAt <= TapLongest && !usedDuringPress) Latch(now);
}
break;
}
// End checks wait while the key is pressed, until a frame later than the last use so that use
// still saw the lift, and while a craft that used it is going.
if (latched && !pressing && frame > usedFrame && !(usedByCraft && craftGoing)) {
// When latches end after use, a recorded use ends it; otherwise a time limit ends it. For example,
// with 5 seconds and a latch at 20.0, it ends on the first frame where now is at least 25.0.
if (endAfterUse && used) End(LastOneEnd.Used);
else if (seconds > 0 && now - latchedAt >= seconds) End(LastOneEnd.TimeUp);
}
Changed = wasActive != Active;
}
/// <summary>
/// A use during a press marks it, so its release won't latch; a use while latched is recorded with
/// its frame and whether it came from crafting.
/// </summary>
internal void Used(int frame, bool craft = false) { if (pressing) usedDuringPress = true; if (latched) { used = true; usedByCraft |= craft; usedFrame = frame; } }
/// <summary>
/// Clears every state, including this frame's results, so nothing is announced or redrawn from
/// before.
/// </summary>
internal void Reset() { pressing = false; latched = false; used = false; usedByCraft = false; usedFrame = int.MinValue; JustLatched = false; JustEnded = LastOneEnd.None; Changed = false; }
/// <summary>
/// A fresh latch forgets earlier uses, so only uses after it can end it.
/// </summary>
private void Latch(float now) { latched = true; latchedAt = now; used = false; usedByCraft = false; usedFrame = int.MinValue; JustLatched = true; }
/// <summary>
/// Ending keeps the reason in JustEnded for this frame's message.
/// </summary>
private void End(LastOneEnd why) { latched = false; used = false; usedByCraft = false; usedFrame = int.MinValue; JustEnded = why; }
}
}
