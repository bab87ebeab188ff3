/*
 * Declares every House Trained setting as a BepInEx config entry and binds them all through one
 * ModuleSettings when Bind runs. Each property stays null until then, so Bind must run before
 * anything reads them. Bind works through the parts in a fixed order. Each part's entries go
 * through Add between a BeginFold and an EndFold, which gather them under that part's Unfolded
 * switch while a shared counter hands out descending order numbers. Any change to an entry bound
 * by Add raises Version. Two retired entries stay bound but hidden, and the two carry-over methods
 * move their saved values into the settings that replaced them.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using DrareVex.HoarstoneGround;
using DrareVex.Kit;
using DrareVex.ListPicker;
using UnityEngine;

namespace HouseTrained
{
    /// <summary>
    /// All members are static and are filled by one call to Bind. Other code reads the properties'
    /// Value or watches Version, and calls CarryOverOnce and CarryOverIconsOnce once Bind has run,
    /// to move old saved values across.
    /// </summary>
    internal static class Settings
    {
        /// <summary>
        /// Retired IconWhen switch, bound hidden at the end of BindIcons. It stays null until that
        /// point, and that null is the first thing CarryOverIconsOnce checks. It is bound through
        /// bound.Bind and not through Add, so it belongs to no fold and a change to it leaves
        /// Version alone.
        /// </summary>
        private static ConfigEntry<Icons.IconWhen> iconWhenOld;

        /// <summary>
        /// Retired EggsLeaveWarming switch, bound hidden in Bind right after the fighting parts.
        /// CarryOverOnce moves an on value into EggsWarmth and then sets this entry back to false,
        /// which keeps the move to a single time. It is bound outside Add, so it has no fold and no
        /// Version bump.
        /// </summary>
        private static ConfigEntry<bool> eggsLeaveWarmingOld;

        /// <summary>
        /// Each of these strings is both the config section the part's entries are saved under and
        /// the fold title the window shows, unless BeginFold gets a title function. BepInEx finds a
        /// saved value by its section and key. Editing one of these strings therefore leaves values
        /// saved under the old text behind and brings the part's entries back to their defaults.
        /// </summary>
        internal const string FightPart = "Fighting";
        internal const string StayPart = "Staying and patrol";
        internal const string WalkHomePart = "Walking home far away";
        internal const string IconsPart = "Icons";
        internal const string KeepPart = "Kept tames";
        internal const string StrayPart = "Strays";
        internal const string BagsPart = "Saddle bags";
        internal const string MarksPart = "Saddled tames on the map";
        internal const string SparePart = "Tames spare buildings";
        internal const string FriendlyPart = "Friendly fire";
        internal const string PensPart = "Tames in pens";
        /// <summary>
        /// The four "Pens:" sections are separate sections and separate folds, bound right after
        /// the PensPart fold is closed. Their entry keys start with Pens (PensNoStacking,
        /// PensHeads, PensNoSight, PensWander) even though the properties drop that prefix. The
        /// keys, not the property names, are what reach the saved file.
        /// </summary>
        internal const string KeptInPart = "Pens: kept in";
        internal const string HeadsPart = "Pens: heads";
        internal const string WallsPart = "Pens: enemies behind walls";
        internal const string WanderPart = "Pens: wandering";
        /// <summary>
        /// Healing has a section and a fold of its own. Its keys start with Pens too (PensHeal,
        /// PensHealRate), although its switch is bound and folded apart from the Pens switch.
        /// </summary>
        internal const string HealPart = "Pens: healing";
        internal const string FeedPart = "Feeding from the hand";
        internal const string FollowPart = "Following";
        /// <summary>
        /// Used as the section name only. The fold over it is titled by GroundTitle, which is
        /// worked out whenever the fold's drawer calls it, not fixed at bind time.
        /// </summary>
        internal const string GroundPart = "With the Hoarstone";
        internal const string KnifePart = "Butcher knife";
        internal const string PassPart = "Hens and chicks";
        internal const string BreedPart = "Breeding";
        internal const string PenFoodPart = "Food in pens";
        internal const string CatchUpPart = "Breeding catch-up";
        internal const string RidePart = "Riding";
        internal const string EggsPart = "Eggs";
        internal const string PathsPart = "Paths around defenses";

        /// <summary>
        /// The ModuleSettings given to Bind. Add, BeginFold, EndFold, the BindX helpers and the
        /// retired-entry binds all go through it, so none of them may run before Bind stores it
        /// here. While it is null, the first bound.Bind call would throw a NullReferenceException.
        /// </summary>
        private static ModuleSettings bound;
        /// <summary>
        /// The order number the next bound entry takes. Bind sets it to 990 once LogTames has taken
        /// 995, and each Add, BeginFold and retired-entry bind uses the current value and then
        /// lowers it by one. So the call order inside Bind alone fixes every entry's number: a
        /// fold's Unfolded switch is one above its first entry, which is one above the next. Moving
        /// a Bind call renumbers everything after it.
        /// </summary>
        private static int order;
        /// <summary>
        /// The open fold's Unfolded switch, held from BeginFold until EndFold passes it to
        /// Folds.Add and clears it. Only one fold can be open at a time. A second BeginFold before
        /// EndFold would overwrite this field and the list below, and the first fold would never
        /// reach Folds.Add.
        /// </summary>
        private static ConfigEntry<bool> foldUnfolded;
        /// <summary>
        /// The open fold's entries. BeginFold hands this same list object to FoldDrawer.For, Add
        /// appends to it while the fold is open, and EndFold hands it to Folds.Add, so the drawer
        /// and Folds see every entry bound in between. It is null outside a fold, where Add's
        /// null-conditional call leaves the entry out of every list.
        /// </summary>
        private static List<ConfigEntryBase> foldSettings;

        /// <summary>
        /// Title of the Hoarstone fold. BeginFold gets it as a function, so the text follows
        /// Ground.Now each time it is called. The namespace is written out because inside this
        /// class the bare name Ground is the ConfigEntry&lt;bool&gt; property of that name, which
        /// hides the HoarstoneGround type.
        /// </summary>
        internal static string GroundTitle()
        {
            return GroundRules.Title(DrareVex.HoarstoneGround.Ground.Now);
        }

        /// <summary>
        /// Fighting entries, set by BindFight. Each property is null until its Bind step runs, and
        /// the private setters keep every assignment inside this class. After Bind the entry
        /// objects stay the same and only their Value changes.
        /// </summary>
        internal static ConfigEntry<bool> FightBack { get; private set; }
        internal static ConfigEntry<int> FollowReach { get; private set; }
        internal static ConfigEntry<int> StayChase { get; private set; }
        internal static ConfigEntry<bool> Defend { get; private set; }
        internal static ConfigEntry<Fight.DefendWhen> DefendWhen { get; private set; }
        internal static ConfigEntry<Fight.DefendWhich> DefendWhich { get; private set; }
        internal static ConfigEntry<int> DefendReach { get; private set; }
        internal static ConfigEntry<int> DefendMemory { get; private set; }
        internal static ConfigEntry<bool> Sic { get; private set; }
        internal static ConfigEntry<KeyboardShortcut> SicKey { get; private set; }
        internal static ConfigEntry<int> SicWithin { get; private set; }
        internal static ConfigEntry<int> SicChase { get; private set; }
        internal static ConfigEntry<bool> SicHeelAnywhere { get; private set; }
        internal static ConfigEntry<bool> SicSay { get; private set; }
        internal static ConfigEntry<bool> SicHover { get; private set; }
        internal static ConfigEntry<bool> Hunt { get; private set; }
        internal static ConfigEntry<int> HuntStay { get; private set; }
        internal static ConfigEntry<int> HuntBeyond { get; private set; }
        internal static ConfigEntry<bool> HuntAnimals { get; private set; }
        internal static ConfigEntry<string> HuntNever { get; private set; }
        internal static ConfigEntry<PennedGuard> HuntPenned { get; private set; }
        internal static ConfigEntry<bool> FightLog { get; private set; }

        /// <summary>
        /// Staying and patrol entries, bound by BindFight in the second of its two folds rather
        /// than by a method of their own.
        /// </summary>
        internal static ConfigEntry<int> StayRadius { get; private set; }
        internal static ConfigEntry<bool> StayReturn { get; private set; }
        internal static ConfigEntry<bool> Patrol { get; private set; }
        internal static ConfigEntry<KeyboardShortcut> PatrolKey { get; private set; }
        internal static ConfigEntry<int> PatrolRadius { get; private set; }
        internal static ConfigEntry<bool> PatrolGround { get; private set; }
        internal static ConfigEntry<bool> PatrolHover { get; private set; }

        /// <summary>
        /// Binds the Fighting part and the Staying and patrol part as two folds in one call,
        /// closing the first before opening the second. Bind calls it after the Eggs fold, so these
        /// entries get lower order numbers than the eggs' even though they are declared first in
        /// this file. The HuntNever picker is attached only after both folds are closed, once that
        /// entry exists.
        /// </summary>
        private static void BindFight()
        {
            BeginFold(FightPart);
            // FightBack is the first Add after BeginFold, so it takes the order number just below
            // the fold's Unfolded switch.
            FightBack = Add(FightPart, "FightBack", true, "Tames fight back when hit", "On: a tame hit by a creature goes for it, even when it was after something else, as far as the distances below let it (the game takes an attacker only when a tame has nothing else in mind). Off: as in the game. Each game decides for the tames it looks after. On out of the box.");
            FollowReach = Add(FightPart, "FollowReach", 20, "How far followers go for an enemy, m", "A tame following you goes for an enemy up to this far from you, then comes back to you. 0: the game's own for each kind (20 m for the wolf, 10 for the asksvin, 6 for the Lox, the boar, the hen and the moose). 20 out of the box, a wolf's, for every tame.", new AcceptableValueRange<int>(0, 100));
            StayChase = Add(FightPart, "StayChase", 20, "How far beyond its roaming a tame chases, m", "A tame told to stay, or patrolling, goes for an enemy anywhere in the area it roams (\"Staying and patrol\" below) and up to this far beyond it, then walks back inside. 20 out of the box.", new AcceptableValueRange<int>(0, 100));
            Defend = Add(FightPart, "Defend", true, "Tames defend you", "On: your tames go for a creature that attacks you (or, by the next setting, one that's after you), as far as \"… how far from you\" below, even one they can't see. Which tames: below. It works for tames a friend's game looks after when that game runs this version of House Trained too. On out of the box.");
            DefendWhen = Add(FightPart, "DefendWhen", Fight.DefendWhen.AttackedYou, "… what counts", "AttackedYou (the default): a creature that hit you, for the time below. TargetedYou: also one that's after you, whether it has swung yet or not (one a friend's game looks after counts once it hits you, or when your tame's game or yours looks after it).");
            DefendWhich = Add(FightPart, "DefendWhich", Fight.DefendWhich.Followers, "… which tames", "Followers (the default): the tames following you. FollowersAndStaying: also tames told to stay or patrolling within the distance below of you. EveryTame: every tame within it, free ones too.");
            DefendReach = Add(FightPart, "DefendReach", 30, "… how far from you, m", "A creature up to this far from you is gone for; and with \"… which tames\" past Followers, tames up to this far from you go.", new AcceptableValueRange<int>(5, 100));
            DefendMemory = Add(FightPart, "DefendMemory", 15, "… for how long after it hit you, s", "A creature that hit you counts this long after its last hit.", new AcceptableValueRange<int>(2, 60));
            Sic = Add(FightPart, "Sic", true, "Attack and Call back", "On: the key below, pressed while pointing at a creature (up to 50 m off, as the game shows its name), sends every tame following you at it until it's dead (Attack); then they follow you again. The key on that creature again calls them back (Call back), and so does the key pointing anywhere else while an Attack is on (the setting below). E on one tame makes it follow or stay as before, and takes it out of the Attack. One that can't get to it gives up after a while. Tames a friend's game looks after go too when that game runs this version of House Trained. On out of the box.");
            // SicKey and PatrolKey share Q as their default. The descriptions spell out Q as
            // literal text, so a changed default needs its text changed by hand. This shortcut is
            // one main key with no held keys; KeepKey and GroundReturnKey add Left Alt as a second
            // argument.
            SicKey = Add(FightPart, "SicKey", new KeyboardShortcut(KeyCode.Q), "Attack key", "Pressed while pointing at a creature. Q out of the box (also the Patrol key, on your tames: never both at once). An extra Ctrl or Alt held stops it. The game's own use of the same key (auto-run on Q in the game's own keys) is kept from a press that attacks or calls back. None: no Attack.");
            // MovedDefault is called right after Add so that it gets the bound entry, together
            // with another value (here J) and a number. SicHeelAnywhere, PatrolKey,
            // GroundReturnKey, RideOnKey, RideOffKey, RideSaddleE and RidePowerKey also get 4.
            // Spare, Pens and the other early switches get 1.
            bound.MovedDefault(SicKey, new KeyboardShortcut(KeyCode.J), 4);
            // SicWithin decides which followers are sent, and SicChase how far from you they run.
            // Their ranges are set apart: 5 to 100 m for the first and 10 to 200 m for the second.
            SicWithin = Add(FightPart, "SicWithin", 40, "… followers within, m", "Followers up to this far from you when you press it are sent.", new AcceptableValueRange<int>(5, 100));
            SicChase = Add(FightPart, "SicChase", 60, "… how far they chase, m", "They chase it up to this far from you; past it they come back to you.", new AcceptableValueRange<int>(10, 200));
            SicHeelAnywhere = Add(FightPart, "SicHeelAnywhere", true, "… call back pointing anywhere else", "On (the default): while an Attack of yours is on, the key pointing at anything but a creature (the sky, the ground) calls them back too, but never with a hammer, hoe or cultivator in hand (the game's own key there, Q, picks a snap point). Off: only on the creature they're after.");
            bound.MovedDefault(SicHeelAnywhere, false, 4);
            SicSay = Add(FightPart, "SicSay", true, "… say how many went", "A line in the middle of the screen: how many tames went (or came back), and how many didn't go.");
            SicHover = Add(FightPart, "SicHover", true, "… show the key on a creature", "The key and Attack or Call back under the crosshair while you point at a creature they may be sent at, when a tame follows you.");
            Hunt = Add(FightPart, "Hunt", true, "Tames hunt around their post", "On: a tame told to stay seeks out creatures to kill within the distance below of its spot, even ones it can't see; one keeping to a Hoarstone's ground also goes the distance below beyond the ground's edge (while \"… they may leave it to fight\" under \"With the Hoarstone\" is on). Then each walks back. A patrolling tame always hunts its patrol area. On out of the box.");
            HuntStay = Add(FightPart, "HuntStay", 20, "… around a staying tame's spot, m", "How far from the spot it was told to stay at a tame hunts. 0: staying tames don't hunt.", new AcceptableValueRange<int>(0, 100));
            HuntBeyond = Add(FightPart, "HuntBeyond", 20, "… beyond a Hoarstone's ground, m", "How far past the edge of the Hoarstone's ground it keeps to a tame hunts. 0: only on the ground (guarding).", new AcceptableValueRange<int>(0, 100));
            HuntAnimals = Add(FightPart, "HuntAnimals", false, "… harmless animals too", "Off (the default): deer, hares and the other animals that never fight are left alone. On: they're hunted too, for their meat.");
            // Empty by default. Its picker, attached at the end of this method, is built with
            // tamesOnly false, so wild creatures can be chosen.
            HuntNever = Add(FightPart, "HuntNever", string.Empty, "… creatures they leave alone", "Creatures hunting and patrolling never go for, separated by commas: each its name as the game shows it, its prefab name or its $ token. They still fight one that attacks them or you.");
            // HuntPenned and GroundGuardPenned share the PennedGuard type and the default
            // ThroughAnOpenGate. They are two entries saved under different keys, so setting one
            // leaves the other as it is.
            HuntPenned = Add(FightPart, "HuntPenned", PennedGuard.ThroughAnOpenGate, "… from a pen", "ThroughAnOpenGate (the default): a tame in a pen hunts only while a door or gate of its pen is open. Never. Always: whenever it can walk there. A pen as \"Tames in a pen guard it\" counts one.");
            // FightLog, like each part's own Log switch, defaults to off. These are ordinary
            // entries bound through Add, so turning one on raises Version like any other change.
            FightLog = Add(FightPart, "FightLog", false, "Write what it does to the log", "For troubleshooting: what fighting does to each tame (an enemy let go of, gone for and why, a hunt, a walk back), in BepInEx\\LogOutput.log, the same kind of thing again at most every 10 s.");
            EndFold();
            BeginFold(StayPart);
            // The range starts at 0, and 0 is also the default. The description gives 0 its own
            // meaning, the game's own wander, rather than a distance of zero meters.
            StayRadius = Add(StayPart, "StayRadius", 0, "How far a staying tame roams, m", "A tame told to stay roams only this far from the spot it was told to stay at, and walks back inside whatever took it out. 0 (the default): its own wander, as in the game (a Lox's 10 m, an asksvin's 20, scaled by \"How far tames wander\"), back once it's twice that away.", new AcceptableValueRange<int>(0, 100));
            StayReturn = Add(StayPart, "StayReturn", true, "Walk back inside after a fight", "On: a staying or patrolling tame left outside the area it roams after a fight, a chase or a push walks back in at once. Off: as in the game, at its next wander (a Lox's comes every 60 to 90 s). On out of the box.");
            Patrol = Add(StayPart, "Patrol", true, "Patrol", "On: the key below, pointing at a tame you can tell to follow and stay, sets it to patrol, beside Follow and Stay: on a Hoarstone's ground it roams the whole ground and defends it; anywhere else it roams the radius below around where it was set and hunts what comes into it. The key again: it stays where it is. E: it follows, as before. A game without House Trained sees it stay. On out of the box.");
            PatrolKey = Add(StayPart, "PatrolKey", new KeyboardShortcut(KeyCode.Q), "Patrol key", "Pressed while pointing at a tame you can tell to follow and stay (or its saddle). Q out of the box (also the Attack key, on creatures: never both at once). An extra Ctrl or Alt held stops it. The game's own use of the same key (auto-run on Q in the game's own keys) is kept from that press. None: no patrol key.");
            bound.MovedDefault(PatrolKey, new KeyboardShortcut(KeyCode.J), 4);
            PatrolRadius = Add(StayPart, "PatrolRadius", 30, "Patrol radius off a Hoarstone's ground, m", "How far from where it was set a patrolling tame roams and hunts, away from a Hoarstone's ground.", new AcceptableValueRange<int>(5, 150));
            PatrolGround = Add(StayPart, "PatrolGround", true, "On a Hoarstone's ground, patrol all of it", "On: a tame set to patrol on a Hoarstone's ground roams the whole ground and guards it, as a tame never told to stay does there (\"With the Hoarstone\"). Off: it patrols the radius above, there too.");
            PatrolHover = Add(StayPart, "PatrolHover", true, "Show the key on a tame", "A tame's text shows the key: [Q] Patrol, or [Q] Stop patrolling while it patrols.");
            EndFold();
            // HuntNever's picker is attached here rather than with the other lists at the end of
            // Bind, but still only after the entry is bound.
            Lists.Attach(HuntNever, CreatureList("The creatures hunting and patrolling never go for.", false));
        }

        /// <summary>
        /// Walking home entries, set by BindHome.
        /// </summary>
        internal static ConfigEntry<Home.AtTheEdge> HomeAtEdge { get; private set; }
        internal static ConfigEntry<bool> HomeDalnono { get; private set; }
        internal static ConfigEntry<bool> HomeLog { get; private set; }

        /// <summary>
        /// Binds one fold of three entries. Bind calls it after BindMove, so these entries have
        /// lower order numbers than the strays' entries.
        /// </summary>
        private static void BindHome()
        {
            BeginFold(WalkHomePart);
            HomeAtEdge = Add(WalkHomePart, "HomeAtEdge", Home.AtTheEdge.PutHome, "Out of your game's reach", "A tame walking home (sent with \"Return to base\", walking back to a Hoarstone's ground, or a stray making its way back) is run by one player's game, usually the nearest's, and only within about 64 to 128 m of that player (the game's \"Simulation distance\"): farther out no game runs it, and it stands where it is until a player comes near. PutHome (the default): one that comes to that edge is put at its home at once, so it's there when you get there; so is one still on its way when you take a portal, respawn far off or log out. Unless a friend is near it: his game takes it over, and walks it on if he has this mod too. StopThere: it stands at the edge, as in the game, and walks on once a player comes near.");
            HomeDalnono = Add(WalkHomePart, "HomeDalnono", true, "Dalnono's AI throttle leaves it alone", "Only matters while Dalnono's Valheim Performance Overhaul is installed. Its \"AI Throttling\" lets a creature more than 60 m from every player think only once a second and stand still in between, so a tame walking home stopped 40 to 60 m from you; its \"Tamed Animal Idle Sleep\" puts a tame to sleep within 30 m of a building. On: a tame walking home (or a stray about to) is left alone by both until it's home, and every other creature is as that mod has it. Off: that mod as it comes.");
            HomeLog = Add(WalkHomePart, "HomeLog", false, "Write what it does to the log", "For troubleshooting: when a tame walking home is put home, and when Dalnono's AI throttle leaves one alone and has it back, in BepInEx\\LogOutput.log.");
            EndFold();
        }

        /// <summary>
        /// Icon entries, set by BindIcons. There are five for the target icon, a switch and a color
        /// for each tame state, and the kept heart's pair. IconStates reads the state switches and
        /// IconColor reads the state colors.
        /// </summary>
        internal static ConfigEntry<bool> IconTarget { get; private set; }
        internal static ConfigEntry<int> IconTargetRange { get; private set; }
        internal static ConfigEntry<int> IconTargetSize { get; private set; }
        internal static ConfigEntry<Color> IconTargetColor { get; private set; }
        internal static ConfigEntry<bool> IconTargetFriends { get; private set; }
        internal static ConfigEntry<bool> IconTames { get; private set; }
        internal static ConfigEntry<Icons.IconWhose> IconShowWhose { get; private set; }
        internal static ConfigEntry<int> IconSize { get; private set; }
        internal static ConfigEntry<bool> IconFollowing { get; private set; }
        internal static ConfigEntry<Color> IconFollowingColor { get; private set; }
        internal static ConfigEntry<bool> IconStaying { get; private set; }
        internal static ConfigEntry<Color> IconStayingColor { get; private set; }
        internal static ConfigEntry<bool> IconPatrolling { get; private set; }
        internal static ConfigEntry<Color> IconPatrollingColor { get; private set; }
        internal static ConfigEntry<bool> IconAttack { get; private set; }
        internal static ConfigEntry<Color> IconAttackColor { get; private set; }
        internal static ConfigEntry<bool> IconFighting { get; private set; }
        internal static ConfigEntry<Color> IconFightingColor { get; private set; }
        internal static ConfigEntry<bool> IconReturning { get; private set; }
        internal static ConfigEntry<Color> IconReturningColor { get; private set; }
        internal static ConfigEntry<bool> IconRidden { get; private set; }
        internal static ConfigEntry<Color> IconRiddenColor { get; private set; }
        internal static ConfigEntry<bool> IconFree { get; private set; }
        internal static ConfigEntry<Color> IconFreeColor { get; private set; }
        internal static ConfigEntry<bool> IconKept { get; private set; }
        internal static ConfigEntry<Color> IconKeptColor { get; private set; }

        /// <summary>
        /// Binds the Icons fold, then the retired IconWhen entry outside it. The state entries are
        /// bound in the same order as the precedence the IconTames description lists: ridden,
        /// Attack, fighting, going back to base, patrolling, staying, following, free. Their
        /// declarations above come in another order, which changes nothing, since order numbers
        /// come from these Add calls.
        /// </summary>
        private static void BindIcons()
        {
            BeginFold(IconsPart);
            IconTarget = Add(IconsPart, "IconTarget", true, "Icon over your Attack's target", "On: while your tames are on an Attack you sent them on, the creature they're after carries an icon over its head (a sight, just above the game's own name bar while it shows), seen from much farther than the game's own name bar, until it dies or you call them back. On out of the box.");
            IconTargetRange = Add(IconsPart, "IconTargetRange", 100, "… seen up to, m", "How far from you the target's icon still shows: 10 to 300 m, 100 out of the box. A creature farther than the game keeps around you isn't there to show.", new AcceptableValueRange<int>(10, 300));
            IconTargetSize = Add(IconsPart, "IconTargetSize", 125, "… size, %", "The target's icon's size, as a share of the game's own alert icon over a creature: 50 to 300%, 125 out of the box.", new AcceptableValueRange<int>(50, 300));
            // The target icon and the Attack state icon have the same default color, written out
            // twice. They are separate entries, so changing one leaves the other as it was set.
            IconTargetColor = Add(IconsPart, "IconTargetColor", new Color(1f, 0.55f, 0.1f, 1f), "… color", "The target's icon's color (its outline stays dark). Orange out of the box.");
            IconTargetFriends = Add(IconsPart, "IconTargetFriends", false, "… friends' Attacks too", "On: the creature a friend's tames are sent at carries the icon too (when the friend runs House Trained). Off (the default): only your own Attack's.");
            // IconTames is the switch that CarryOverIconsOnce may set from the retired IconWhen
            // value.
            IconTames = Add(IconsPart, "IconTames", true, "Icons over tames", "On: a tame carries an icon for what it's doing, right of the stars in the game's own name bar over it (right of its name when it has no star), the size of a star, and only while the game shows that bar (near, and for a while after you point at it): following, staying, patrolling, on your Attack, fighting, going back to base, ridden, or free; each switched on or off below, with its own color. Where several apply, one shows, the first of: ridden, Attack, fighting, going back to base, patrolling, staying, following, free (one switched off is passed over). A kept tame carries a heart right of it. On out of the box.");
            // The property is IconShowWhose but the saved key is IconWhose. The key is what ties
            // the entry to its saved value.
            IconShowWhose = Add(IconsPart, "IconWhose", Icons.IconWhose.Yours, "… whose tames", "Yours (the default): tames following you, and tames following nobody (told to stay, patrolling, free: the game keeps no owner of a tame). YoursAndFriends: tames following other players too.");
            IconSize = Add(IconsPart, "IconSize", 100, "… size, %", "The tames' icons' size, as a share of a star in the game's own name bar: 50 to 300%, 100 out of the box.", new AcceptableValueRange<int>(50, 300));
            IconRidden = Add(IconsPart, "IconRidden", true, "Ridden: a horseshoe", "A tame someone rides (not the one you ride: nothing shows over your own mount, as in the game).");
            IconRiddenColor = Add(IconsPart, "IconRiddenColor", new Color(0.85f, 0.75f, 0.55f, 1f), "… color", "Pale brown out of the box.");
            IconAttack = Add(IconsPart, "IconAttack", true, "Attack: a sword", "A tame on its player's Attack, going for the creature it was sent at, until it dies or its player calls the tames back.");
            IconAttackColor = Add(IconsPart, "IconAttackColor", new Color(1f, 0.55f, 0.1f, 1f), "… color", "Orange out of the box, as the target's icon.");
            IconFighting = Add(IconsPart, "IconFighting", true, "Fighting: crossed swords", "A tame fighting something by itself (defending you, fighting back, hunting, guarding).");
            IconFightingColor = Add(IconsPart, "IconFightingColor", new Color(0.95f, 0.25f, 0.2f, 1f), "… color", "Red out of the box.");
            IconReturning = Add(IconsPart, "IconReturning", true, "Going back to base: a house", "A tame walking back to the Hoarstone's ground it keeps to (sent back to base, or after a fight off the ground). Shows while \"With the Hoarstone\" is on, as only then do tames go back.");
            IconReturningColor = Add(IconsPart, "IconReturningColor", new Color(0.55f, 0.85f, 1f, 1f), "… color", "Pale blue out of the box.");
            IconPatrolling = Add(IconsPart, "IconPatrolling", true, "Patrolling: a circling arrow", "A tame patrolling its area (or a Hoarstone's whole ground).");
            IconPatrollingColor = Add(IconsPart, "IconPatrollingColor", new Color(0.55f, 0.9f, 0.45f, 1f), "… color", "Green out of the box.");
            IconStaying = Add(IconsPart, "IconStaying", true, "Staying: a pause sign", "A tame told to stay.");
            IconStayingColor = Add(IconsPart, "IconStayingColor", new Color(1f, 0.85f, 0.3f, 1f), "… color", "Yellow out of the box.");
            IconFollowing = Add(IconsPart, "IconFollowing", true, "Following: a paw", "A tame following a player.");
            IconFollowingColor = Add(IconsPart, "IconFollowingColor", Color.white, "… color", "White out of the box.");
            IconFree = Add(IconsPart, "IconFree", false, "Free: a ring", "A tame never told to follow or stay (it roams where it likes). Off out of the box.");
            IconFreeColor = Add(IconsPart, "IconFreeColor", new Color(0.75f, 0.75f, 0.75f, 1f), "… color", "Gray out of the box.");
            IconKept = Add(IconsPart, "IconKept", true, "Kept: a heart beside it", "A tame kept from the butcher knife carries a heart beside its state's icon (alone, when no state's icon shows).");
            IconKeptColor = Add(IconsPart, "IconKeptColor", new Color(1f, 0.45f, 0.6f, 1f), "… color", "Pink out of the box.");
            EndFold();
            // The retired entry is bound after EndFold and through bound.Bind rather than Add. It
            // therefore joins no fold and its changes don't raise Version, though it still takes
            // an order number from the counter. Its default, Always, is also the value
            // CarryOverIconsOnce writes back.
            iconWhenOld = bound.Bind(IconsPart, "IconWhen", Icons.IconWhen.Always, "… when they show (old)", order--, "Retired since 0.9.0: the tames' icons show exactly while the game shows the tame's name bar. A Never here was carried over once as \"Icons over tames\" off.", null, null);
            // Browsable false keeps the retired entry out of the settings window. It stays bound,
            // so its saved value is still there for CarryOverIconsOnce to read.
            ModuleSettings.HintsOf(iconWhenOld).Browsable = false;
        }

        /// <summary>
        /// Moves a value left in the retired IconWhen entry into IconTames. It has to run after
        /// Bind: before that iconWhenOld is null, so it returns at once, and IconTames would be
        /// null as well. FoldWhen alone decides whether anything carries over and what IconTames
        /// becomes.
        /// </summary>
        internal static void CarryOverIconsOnce()
        {
            if (iconWhenOld == null)
            {
                return;
            }
            Icons.IconWhen oldWhen = iconWhenOld.Value;
            // FoldWhen gets the old value and IconTames's current value. It returns the value
            // IconTames should take and sets carried to say whether there is anything to move.
            // With carried false the returned value goes unused and nothing is written.
            bool tamesOn = Icons.IconRules.FoldWhen(oldWhen, IconTames.Value, out bool carried);
            if (!carried)
            {
                return;
            }
            // Setting IconTames raises its SettingChanged when the value differs, and Add hooked
            // that event to raise Version. Code watching Version therefore picks up the carried
            // value like a player's change.
            IconTames.Value = tamesOn;
            // The retired entry goes back to Always, its default, so the next call hands FoldWhen
            // Always. The move repeats only if FoldWhen reports something to carry for Always.
            iconWhenOld.Value = Icons.IconWhen.Always;
            // Logs the old value and whether icons over tames are now on or off.
            Module.Info($"House Trained: \"… when they show\" ({oldWhen}) is retired; the tames' icons show while the game shows their name bar, and \"Icons over tames\" is {(tamesOn ? "on" : "off")}.");
        }

        /// <summary>
        /// Packs the state switches into one int mask, adding one Icons.IconRules.Bit for each
        /// switch that is on. It reads each entry's current value on every call, and IconKept has
        /// no bit here. With every switch off the mask is 0. With the defaults, every switch but
        /// IconFree is on, so the mask holds the bits of Following, Staying, Patrolling, Attack,
        /// Fighting, Returning and Ridden.
        /// </summary>
        internal static int IconStates()
        {
            // Starts empty. Each |= only adds one state's bit, so the order of the tests doesn't
            // change the result.
            int states = 0;
            if (IconFollowing.Value) states |= Icons.IconRules.Bit(Icons.TameIcon.Following);
            if (IconStaying.Value) states |= Icons.IconRules.Bit(Icons.TameIcon.Staying);
            if (IconPatrolling.Value) states |= Icons.IconRules.Bit(Icons.TameIcon.Patrolling);
            if (IconAttack.Value) states |= Icons.IconRules.Bit(Icons.TameIcon.Attack);
            if (IconFighting.Value) states |= Icons.IconRules.Bit(Icons.TameIcon.Fighting);
            if (IconReturning.Value) states |= Icons.IconRules.Bit(Icons.TameIcon.Returning);
            if (IconRidden.Value) states |= Icons.IconRules.Bit(Icons.TameIcon.Ridden);
            if (IconFree.Value) states |= Icons.IconRules.Bit(Icons.TameIcon.Free);
            return states;
        }

        /// <summary>
        /// Returns the color for a state icon, read from its entry at each call. Free, and any
        /// TameIcon value not named in a case, falls to default and gets IconFreeColor.
        /// IconKeptColor and IconTargetColor are never returned here.
        /// </summary>
        internal static Color IconColor(Icons.TameIcon icon)
        {
            switch (icon)
            {
                case Icons.TameIcon.Following: return IconFollowingColor.Value;
                case Icons.TameIcon.Staying: return IconStayingColor.Value;
                case Icons.TameIcon.Patrolling: return IconPatrollingColor.Value;
                case Icons.TameIcon.Attack: return IconAttackColor.Value;
                case Icons.TameIcon.Fighting: return IconFightingColor.Value;
                case Icons.TameIcon.Returning: return IconReturningColor.Value;
                case Icons.TameIcon.Ridden: return IconRiddenColor.Value;
                default: return IconFreeColor.Value;
            }
        }

        /// <summary>
        /// Kept tames entries, set by BindKeep.
        /// </summary>
        internal static ConfigEntry<bool> KeepTames { get; private set; }
        internal static ConfigEntry<KeyboardShortcut> KeepKey { get; private set; }
        internal static ConfigEntry<Keep.KeepWho> KeepWho { get; private set; }
        internal static ConfigEntry<Keep.KeepWord> KeepWord { get; private set; }
        internal static ConfigEntry<Keep.KeepKeyShown> KeepShowKey { get; private set; }
        internal static ConfigEntry<bool> KeepShowKept { get; private set; }
        internal static ConfigEntry<bool> KeepLog { get; private set; }

        /// <summary>
        /// Title of the Kept tames fold: the chosen word's Label followed by " tames". BindKeep
        /// opens the fold with this function before KeepWord is bound, so KeepWord can still be
        /// null when the title is asked for. The check then uses the enum's default value instead
        /// of reading a null entry.
        /// </summary>
        private static string KeepTitle()
        {
            Keep.KeepWord word = KeepWord != null ? KeepWord.Value : default(Keep.KeepWord);
            return Keep.KeepRules.Of(word).Label + " tames";
        }

        /// <summary>
        /// Binds the Kept tames fold. Bind calls it right after closing the Butcher knife fold, so
        /// its entries sit just below the knife's in order numbers.
        /// </summary>
        private static void BindKeep()
        {
            BeginFold(KeepPart, KeepTitle);
            KeepTames = Add(KeepPart, "KeepTames", true, "Keep a tame from the butcher knife", "On: the key below, pointing at a tame (or its saddle), keeps it: the butcher knife does nothing to it, whoever swings it, until it's let go with the key again. Other weapons are as in the game. It's kept on the tame, so every player sees it; a friend without the pack is stopped too wherever the game looking after the tame runs this version of House Trained. On out of the box: nothing changes until you press the key.");
            // KeyboardShortcut takes the main key first and the held keys after, so this is H with
            // Left Alt held. GroundReturnKey, RideOnKey, RideOffKey and the value moved onto
            // RidePowerKey are built the same way.
            KeepKey = Add(KeepPart, "KeepKey", new KeyboardShortcut(KeyCode.H, KeyCode.LeftAlt), "Keep key", "Pressed while pointing at a tame or its saddle: keeps it, or lets it go. Left Alt + H out of the box (the pack's \"mine\" key on chests and stands). An extra Ctrl or Alt held stops it. None: no key.");
            KeepWho = Add(KeepPart, "KeepWho", Keep.KeepWho.WhoeverKeptIt, "Who may let it go", "WhoeverKeptIt (the default): only the player who kept a tame can let it go. Anyone: any player on the pack can. Your choice goes with each tame you keep, as you keep it.");
            KeepWord = Add(KeepPart, "KeepWord", Keep.KeepWord.Keep, "The word", "The word a kept tame is shown with, on it and in the lines: Keep (Kept, Let go), Spare (Spared), Cherish (Cherished), Favorite (Unfavorite) or Protect (Protected, Unprotect).");
            KeepShowKey = Add(KeepPart, "KeepShowKey", Keep.KeepKeyShown.WithTheKnifeInHand, "Show the key on a tame", "WithTheKnifeInHand (the default): a tame's text shows the key ([Left Alt + H] Keep, or Let go) while the butcher knife is in your hand. Always. Never.");
            KeepShowKept = Add(KeepPart, "KeepShowKept", true, "Say it on a kept tame", "A kept tame's text says so (Kept, or Kept by the player who kept it).");
            KeepLog = Add(KeepPart, "KeepLog", false, "Write each spared hit to the log", "For troubleshooting: each butcher knife hit on a kept tame that was dropped, in BepInEx\\LogOutput.log.");
            EndFold();
        }

        /// <summary>
        /// Follower movement entries, set by BindMoveFollowing, and strays entries, set by
        /// BindMove. They are declared together here but bound in different folds.
        /// </summary>
        internal static ConfigEntry<bool> FollowStopShort { get; private set; }
        internal static ConfigEntry<float> FollowGap { get; private set; }
        internal static ConfigEntry<bool> FollowQueue { get; private set; }
        internal static ConfigEntry<bool> FollowUnstick { get; private set; }
        internal static ConfigEntry<bool> FollowStraight { get; private set; }
        internal static ConfigEntry<bool> FollowCatchUp { get; private set; }
        internal static ConfigEntry<int> FollowCatchUpFar { get; private set; }
        internal static ConfigEntry<int> FollowCatchUpAfter { get; private set; }
        internal static ConfigEntry<bool> FollowMoveLog { get; private set; }
        internal static ConfigEntry<bool> Strays { get; private set; }
        internal static ConfigEntry<int> StrayMargin { get; private set; }
        internal static ConfigEntry<Move.StrayPace> StrayPace { get; private set; }
        internal static ConfigEntry<bool> StrayChase { get; private set; }
        internal static ConfigEntry<bool> StrayPens { get; private set; }
        internal static ConfigEntry<bool> StrayLeftMount { get; private set; }
        internal static ConfigEntry<bool> StrayLog { get; private set; }

        /// <summary>
        /// Binds the follower movement entries under the FollowPart section without opening a fold
        /// of its own. Bind calls it between BeginFold(FollowPart) and that fold's EndFold, so Add
        /// puts these entries in the Following fold right after FollowFreeOfPens. Called while no
        /// fold is open, they would join no fold. Called inside another part's fold, they would be
        /// listed there while still saved under FollowPart.
        /// </summary>
        private static void BindMoveFollowing()
        {
            FollowStopShort = Add(FollowPart, "FollowStopShort", true, "Followers stop short of you", "On: a tame following you stops while the gap below is left between its body and yours, counting how far it slides before it stops, so a big tame (a Lox, an asksvin) never runs into you when you stand still. It moves on once you're 2 m farther (half a meter while you keep walking), and steps back if it touches you while you stand still. A floor or a ledge above or below it, it comes on up the stairs or finds its way. Off: as in the game, which stops it 3 m from your middle, whatever its size. On out of the box.");
            // A float entry, unlike the whole-meter distances elsewhere, so the gap can be set in
            // fractions of a meter, from half a meter up to 6.
            FollowGap = Add(FollowPart, "FollowGap", 1.5f, "… the gap they leave, m", "The space a follower leaves between its body and yours when it stops. Its body is measured from the front of its head, so a Lox stops farther from you than a wolf.", new AcceptableValueRange<float>(0.5f, 6f));
            FollowQueue = Add(FollowPart, "FollowQueue", true, "… they wait behind each other", "On: a follower whose way to you is blocked by another of your followers already standing stops behind it, rather than pushing it into you. Off: each goes to the gap on its own.");
            FollowUnstick = Add(FollowPart, "FollowUnstick", true, "Followers find their way when stuck", "On: a following tame that gets nowhere for a moment (walking into a rock, a tree or a gap too narrow for its body), or whose way ends short of you, asks for a fresh way and takes a few steps to the side, then tries again. Off: as in the game, which leaves it walking on the spot or standing.");
            FollowStraight = Add(FollowPart, "FollowStraight", true, "… walk straight where there's no way", "On: where the game finds no way to you at all (you on a rock or a roof, across water an asksvin can't plan a way through, or ground its way-finding doesn't know), the follower walks straight at you, steering round what's ahead, and asks for a way again after a few seconds. Off: as in the game, it stands until you come back to ground it can reach.");
            FollowCatchUp = Add(FollowPart, "FollowCatchUp", true, "Followers left far behind come to you", "The last resort: a follower of yours (one your game runs) farther behind you than the distance below, out of your sight, that has come no nearer for the time below, is put down behind you, out of your view, where it can walk to you. A friend's followers find their way by themselves. Never a staff's summon (the game sends those away when they're left behind), and never into or out of a dungeon. Past a certain distance your game stops running a creature and it stands where it is until you come back, so this acts only well within it. Off: it finds its way as it can.");
            // Bind gets only the range 15 to 60 m. The cap near 58 m that the description mentions
            // is not applied in this file.
            FollowCatchUpFar = Add(FollowPart, "FollowCatchUpFar", 40, "… how far behind, m", "How far from you a follower must be before it comes to you. Kept below the distance your game surely still runs it at (about 58 m; 26 m with the game's \"Simulation distance\" at its lowest), whatever is set here.", new AcceptableValueRange<int>(15, 60));
            FollowCatchUpAfter = Add(FollowPart, "FollowCatchUpAfter", 10, "… after how long, s", "How long a follower that far behind must have come no nearer to you.", new AcceptableValueRange<int>(3, 60));
            FollowMoveLog = Add(FollowPart, "FollowMoveLog", false, "Write what followers do to the log", "For troubleshooting: when a follower stops short of you, steps back, finds no way, steps aside, walks straight or comes to you, in BepInEx\\LogOutput.log, the same kind of thing again at most every 10 s.");
        }

        /// <summary>
        /// Binds the Strays fold only; the follower movement entries are bound from the Following
        /// part instead. Bind calls it after BindPaths.
        /// </summary>
        private static void BindMove()
        {
            BeginFold(StrayPart);
            // The key is the section constant itself, so the switch is saved as Strays in the
            // Strays section. Changing StrayPart changes both at once.
            Strays = Add(StrayPart, StrayPart, true, "Strays make their way back", "On: a tame with a home that ends up far outside it, after a chase or anything else, walks back once it has no fight: a tame told to stay to the area it roams round its spot, a patrolling one to its patrol, one kept to a Hoarstone's ground to the ground, one found in a pen (and never told to stay) to its pen. One stuck on its way tries a fresh way, steps aside or walks straight, rests a while and tries again; it never gives up. The game that runs the tame decides, so it must run House Trained with this on. On out of the box.");
            // The range is 0 to 100 m. Going by the description, at 0 a tame heads home by itself
            // as soon as it is outside its area.
            StrayMargin = Add(StrayPart, "StrayMargin", 10, "… once this far outside, m", "How far outside its area a tame heads home by itself as soon as it has no fight. Nearer than that, the walk back inside (\"Staying and patrol\") or the Hoarstone's walk home brings it in, and this takes over only if that gets it nowhere for 15 s.", new AcceptableValueRange<int>(0, 100));
            StrayPace = Add(StrayPart, "StrayPace", Move.StrayPace.Walk, "… pace", "Walk (the default): at its own pace when not running. Run: running all the way. Either way it runs for a while after a fight, as long as the game keeps it alert (up to a minute), and for a few seconds after it's hurt.");
            StrayPens = Add(StrayPart, "StrayPens", true, "… a pen counts as home", "On: a tame never told to stay, that \"Tames in pens\" looks after and was found in a pen (walls round it within \"How near a pen's walls are\", With the Hoarstone, 20 m: a walled yard or a house counts too), makes its way back once it ends up farther than that from where it was found, through an open gate or a fight. Off: such a tame is free once out, as in the game.");
            StrayLeftMount = Add(StrayPart, "StrayLeftMount", true, "… not a mount you got off away from home", "On (the default): a mount never told to stay that you got off away from its pen or its Hoarstone's ground stays free where you left it, as in the game, until it's home again or you tell it to follow or stay. Off: it makes its way home like any stray. A mount told to stay goes by its spot either way.");
            StrayChase = Add(StrayPart, "StrayChase", true, "Chases off a Hoarstone's ground count from the ground", "Works only while \"Strays make their way back\" is on. On: a tame kept to a Hoarstone's ground that leaves it to fight lets go of an enemy more than \"How far beyond its roaming a tame chases\" (Fighting) past the ground's edge, counted from the ground, so one chase can't carry it on from where the last one ended; one that hits it within its reach, or while it's farther out than that itself (walking home), is always fought back. Off: it chases as far as the fight takes it, and walks back after. A staying or patrolling tame's chases always count from its spot.");
            StrayLog = Add(StrayPart, "StrayLog", false, "Write what it does to the log", "For troubleshooting: when a stray heads home, gets stuck, rests and is home again, in BepInEx\\LogOutput.log, the same kind of thing again at most every 10 s.");
            EndFold();
        }

        /// <summary>
        /// Saddle bag and map mark entries, set by BindSaddle. Their saved keys start with Saddle,
        /// while the properties start with Bag and Marks.
        /// </summary>
        internal static ConfigEntry<bool> Bags { get; private set; }
        internal static ConfigEntry<int> BagColumns { get; private set; }
        internal static ConfigEntry<int> BagRows { get; private set; }
        internal static ConfigEntry<bool> BagInventoryKey { get; private set; }
        internal static ConfigEntry<bool> Marks { get; private set; }
        internal static ConfigEntry<bool> MarksMinimap { get; private set; }
        internal static ConfigEntry<bool> MarksLargeMap { get; private set; }
        internal static ConfigEntry<Saddle.MarkWhich> MarksWhich { get; private set; }
        internal static ConfigEntry<Saddle.MarkLook> MarksLook { get; private set; }
        internal static ConfigEntry<Saddle.MarkName> MarksName { get; private set; }
        internal static ConfigEntry<bool> MarksNameOnHover { get; private set; }

        /// <summary>
        /// Binds two folds, Saddle bags and then Saddled tames on the map, each closed before the
        /// next opens. Bind calls it last among the parts, just before PickerSettings.
        /// </summary>
        private static void BindSaddle()
        {
            BeginFold(BagsPart);
            // Bags uses BagsPart both as its section and as its shown name, so editing that
            // constant changes both.
            Bags = Add(BagsPart, "SaddleBags", true, BagsPart, "On: every saddle carries a bag, 4 cells wide and 2 high out of the box, which you open with E at the saddle (\"E at a saddle\" at OpensBag, under Riding) or, while you ride, with the inventory key. What it holds is kept on the tame, as a chest keeps its own, for everyone on the pack. A saddle can't be taken off while its bag holds anything or someone has it open. Off: you don't open saddle bags, and what they hold stays safe on the tames. Whatever this says, when a tame dies on a game running House Trained, or near one, its bag's items drop on the ground beside its saddle; only a tame that dies far from every player running House Trained loses what its bag held. On out of the box.");
            // Columns and rows each run from 1 to 8, so a bag sized by these settings has from 1
            // to 64 cells; the default 4 by 2 gives 8.
            BagColumns = Add(BagsPart, "SaddleBagColumns", 4, "Columns", "How many cells wide a saddle bag is. A bag holding something farther right (a friend's settings may be wider) shows those cells too, so nothing in it is ever out of sight. 4 out of the box.", new AcceptableValueRange<int>(1, 8));
            BagRows = Add(BagsPart, "SaddleBagRows", 2, "Rows", "How many cells high a saddle bag is, by the same rule. 2 out of the box.", new AcceptableValueRange<int>(1, 8));
            BagInventoryKey = Add(BagsPart, "SaddleBagInventoryKey", true, "Inventory key opens it while riding", "On: opening your inventory while you ride opens your mount's saddle bag beside it, as a chest's opens. Off: only E at the saddle opens it. On out of the box.");
            EndFold();
            BeginFold(MarksPart);
            Marks = Add(MarksPart, "SaddleMarks", true, "Mark saddled tames on the map", "On: every tame wearing a saddle has a mark of its own on the map and the minimap, which moves with it, so you can find your mounts. A tame far away is marked where your game last saw it this session (on your own world, wherever it is). An unsaddled tame has none. Off: no marks. On out of the box.");
            MarksMinimap = Add(MarksPart, "SaddleMarksMinimap", true, "On the minimap", "On: the marks show on the minimap. On out of the box.");
            MarksLargeMap = Add(MarksPart, "SaddleMarksLargeMap", true, "On the big map", "On: the marks show on the big map. On out of the box.");
            MarksWhich = Add(MarksPart, "SaddleMarksWhich", Saddle.MarkWhich.EverySaddledTame, "Which tames", "EverySaddledTame (the default): every tame wearing a saddle, yours and your friends'. OnlyNamed: only those someone has given a name (the game keeps no owner for a tame; a name is what makes one someone's).");
            MarksLook = Add(MarksPart, "SaddleMarksLook", Saddle.MarkLook.Saddle, "The mark", "Saddle (the default): a white saddle, the shape of the tame's own saddle, drawn as the game draws its pins. Dot: the game's own round pin.");
            MarksName = Add(MarksPart, "SaddleMarksName", Saddle.MarkName.Name, "Name under the mark", "Name (the default): the tame's name, or its kind when it has none, under its mark on the big map, shown as the game shows a pin's name (zoomed in). NameAndS: the same with \"(S)\" after it. None: no name.");
            MarksNameOnHover = Add(MarksPart, "SaddleMarksNameOnHover", true, "Name when pointed at", "On: on the big map, the mark you point at shows its name at any zoom. On out of the box.");
            EndFold();
        }

        /// <summary>
        /// Entries for the parts that Bind binds itself, from sparing buildings to eggs, plus the
        /// Paths entries that BindPaths sets. Enabled and LogTames are declared here too but are
        /// bound without Add.
        /// </summary>
        internal static ConfigEntry<bool> Enabled { get; private set; }
        internal static ConfigEntry<bool> Spare { get; private set; }
        internal static ConfigEntry<WhichTames> SpareWhich { get; private set; }
        internal static ConfigEntry<string> SpareList { get; private set; }
        internal static ConfigEntry<bool> SpareSummons { get; private set; }
        internal static ConfigEntry<bool> SpareTrample { get; private set; }
        internal static ConfigEntry<bool> SparePlayerBuilt { get; private set; }
        internal static ConfigEntry<bool> SpareShips { get; private set; }
        internal static ConfigEntry<bool> SpareWorld { get; private set; }
        internal static ConfigEntry<bool> SpareCrops { get; private set; }
        internal static ConfigEntry<int> SpareShare { get; private set; }
        internal static ConfigEntry<bool> SpareLog { get; private set; }
        internal static ConfigEntry<bool> Friendly { get; private set; }
        internal static ConfigEntry<bool> FfAreaAttacks { get; private set; }
        internal static ConfigEntry<bool> FfAreaObjects { get; private set; }
        internal static ConfigEntry<bool> FfBlasts { get; private set; }
        internal static ConfigEntry<bool> FfMelee { get; private set; }
        internal static ConfigEntry<bool> FfProjectiles { get; private set; }
        internal static ConfigEntry<int> FfShare { get; private set; }
        internal static ConfigEntry<bool> FfOwnKind { get; private set; }
        internal static ConfigEntry<bool> FfBosses { get; private set; }
        internal static ConfigEntry<string> FfNever { get; private set; }
        internal static ConfigEntry<bool> FfHurtTames { get; private set; }
        internal static ConfigEntry<bool> FfFightBack { get; private set; }
        internal static ConfigEntry<int> FfGrudge { get; private set; }
        internal static ConfigEntry<bool> FfOnlyAll { get; private set; }
        internal static ConfigEntry<int> FfNearby { get; private set; }
        internal static ConfigEntry<bool> FfLog { get; private set; }
        internal static ConfigEntry<bool> Pens { get; private set; }
        internal static ConfigEntry<WhichTames> PensWhich { get; private set; }
        internal static ConfigEntry<string> PensList { get; private set; }
        internal static ConfigEntry<bool> PensRidden { get; private set; }
        internal static ConfigEntry<bool> PensLog { get; private set; }
        internal static ConfigEntry<bool> NoStacking { get; private set; }
        internal static ConfigEntry<float> Nudge { get; private set; }
        internal static ConfigEntry<bool> NoClimbing { get; private set; }
        internal static ConfigEntry<float> Step { get; private set; }
        internal static ConfigEntry<bool> Births { get; private set; }
        internal static ConfigEntry<bool> GrowUps { get; private set; }
        internal static ConfigEntry<bool> Heads { get; private set; }
        internal static ConfigEntry<float> HeadMargin { get; private set; }
        internal static ConfigEntry<bool> EaseOut { get; private set; }
        internal static ConfigEntry<bool> NoSight { get; private set; }
        internal static ConfigEntry<bool> LetGo { get; private set; }
        internal static ConfigEntry<float> LetGoAfter { get; private set; }
        internal static ConfigEntry<WallKind> Walls { get; private set; }
        internal static ConfigEntry<bool> Wander { get; private set; }
        internal static ConfigEntry<float> WallMargin { get; private set; }
        internal static ConfigEntry<int> Tries { get; private set; }
        internal static ConfigEntry<float> Stuck { get; private set; }
        internal static ConfigEntry<bool> FarHome { get; private set; }
        internal static ConfigEntry<float> FarHomeTimes { get; private set; }
        internal static ConfigEntry<int> Range { get; private set; }
        internal static ConfigEntry<bool> Heal { get; private set; }
        internal static ConfigEntry<int> HealRate { get; private set; }
        internal static ConfigEntry<int> HealReach { get; private set; }
        internal static ConfigEntry<int> HealGaps { get; private set; }
        internal static ConfigEntry<bool> HealNumbers { get; private set; }
        internal static ConfigEntry<bool> HealLog { get; private set; }
        internal static ConfigEntry<bool> Feed { get; private set; }
        internal static ConfigEntry<FeedWhen> FeedTiming { get; private set; }
        internal static ConfigEntry<TameRefusal> FeedRefused { get; private set; }
        internal static ConfigEntry<bool> FeedWild { get; private set; }
        internal static ConfigEntry<int> FeedHeal { get; private set; }
        internal static ConfigEntry<bool> LogTames { get; private set; }
        internal static ConfigEntry<bool> Follow { get; private set; }
        internal static ConfigEntry<WhichTames> FollowWhich { get; private set; }
        internal static ConfigEntry<string> FollowList { get; private set; }
        internal static ConfigEntry<bool> FollowSummons { get; private set; }
        internal static ConfigEntry<KeyboardShortcut> FollowSaddleKey { get; private set; }
        internal static ConfigEntry<bool> FollowHover { get; private set; }
        internal static ConfigEntry<bool> FollowFreeOfPens { get; private set; }
        internal static ConfigEntry<bool> Ground { get; private set; }
        internal static ConfigEntry<WhichTames> GroundWhich { get; private set; }
        internal static ConfigEntry<string> GroundList { get; private set; }
        internal static ConfigEntry<bool> GroundFight { get; private set; }
        internal static ConfigEntry<bool> GroundFollow { get; private set; }
        internal static ConfigEntry<bool> GroundReturn { get; private set; }
        internal static ConfigEntry<KeyboardShortcut> GroundReturnKey { get; private set; }
        internal static ConfigEntry<bool> GroundGuard { get; private set; }
        internal static ConfigEntry<PennedGuard> GroundGuardPenned { get; private set; }
        internal static ConfigEntry<int> GroundPenReach { get; private set; }
        internal static ConfigEntry<bool> GroundGuardAnimals { get; private set; }
        internal static ConfigEntry<int> GroundGuardReach { get; private set; }
        internal static ConfigEntry<bool> GroundOthers { get; private set; }
        internal static ConfigEntry<bool> GroundLog { get; private set; }
        internal static ConfigEntry<bool> KnifeNoWear { get; private set; }
        internal static ConfigEntry<bool> KnifeSparesYoung { get; private set; }
        internal static ConfigEntry<bool> KnifeLog { get; private set; }
        internal static ConfigEntry<bool> PassEachOther { get; private set; }
        internal static ConfigEntry<bool> PassPlayers { get; private set; }
        internal static ConfigEntry<string> PassList { get; private set; }
        internal static ConfigEntry<bool> BreedEggs { get; private set; }
        internal static ConfigEntry<bool> PenFood { get; private set; }
        internal static ConfigEntry<bool> PenFoodNoDespawn { get; private set; }
        internal static ConfigEntry<PenItems> PenFoodWhich { get; private set; }
        internal static ConfigEntry<int> PenFoodReach { get; private set; }
        internal static ConfigEntry<int> PenFoodGaps { get; private set; }
        internal static ConfigEntry<bool> PenFoodLog { get; private set; }
        internal static ConfigEntry<bool> CatchUp { get; private set; }
        internal static ConfigEntry<float> CatchUpHours { get; private set; }
        internal static ConfigEntry<int> CatchUpMostNew { get; private set; }
        internal static ConfigEntry<bool> CatchUpSay { get; private set; }
        internal static ConfigEntry<bool> CatchUpLog { get; private set; }
        internal static ConfigEntry<bool> RideAttacks { get; private set; }
        internal static ConfigEntry<MountButton> RideLeft { get; private set; }
        internal static ConfigEntry<MountButton> RideRight { get; private set; }
        internal static ConfigEntry<MountButton> RideMiddle { get; private set; }
        internal static ConfigEntry<MountButton> RideSpace { get; private set; }
        internal static ConfigEntry<string> RideAttackList { get; private set; }
        internal static ConfigEntry<AttackWait> RideWait { get; private set; }
        internal static ConfigEntry<bool> RideSayWait { get; private set; }
        internal static ConfigEntry<bool> RideHop { get; private set; }
        internal static ConfigEntry<bool> RideKeys { get; private set; }
        internal static ConfigEntry<KeyboardShortcut> RideOnKey { get; private set; }
        internal static ConfigEntry<bool> RideAnywhere { get; private set; }
        internal static ConfigEntry<KeyboardShortcut> RideOffKey { get; private set; }
        internal static ConfigEntry<bool> RideOffHint { get; private set; }
        internal static ConfigEntry<SaddleUse> RideSaddleE { get; private set; }
        internal static ConfigEntry<KeyboardShortcut> RidePowerKey { get; private set; }
        internal static ConfigEntry<bool> RideWorld { get; private set; }
        internal static ConfigEntry<float> RideReach { get; private set; }
        internal static ConfigEntry<bool> RideTurn { get; private set; }
        internal static ConfigEntry<int> RideTurnSpeed { get; private set; }
        internal static ConfigEntry<bool> RideSteer { get; private set; }
        internal static ConfigEntry<float> RideKeepPress { get; private set; }
        internal static ConfigEntry<bool> RideStill { get; private set; }
        internal static ConfigEntry<StillFight> RideStillFight { get; private set; }
        internal static ConfigEntry<bool> RideKeepGoing { get; private set; }
        internal static ConfigEntry<bool> RideStayWhereLeft { get; private set; }
        internal static ConfigEntry<bool> RidePickup { get; private set; }
        internal static ConfigEntry<float> RidePickupRange { get; private set; }
        internal static ConfigEntry<bool> EggsAround { get; private set; }
        internal static ConfigEntry<KeyboardShortcut> EggsKey { get; private set; }
        internal static ConfigEntry<float> EggsRadius { get; private set; }
        internal static ConfigEntry<EggKinds> EggsWhich { get; private set; }
        internal static ConfigEntry<EggCenter> EggsFrom { get; private set; }
        internal static ConfigEntry<bool> EggsSay { get; private set; }
        internal static ConfigEntry<EggWarmth> EggsWarmth { get; private set; }
        internal static ConfigEntry<bool> EggsOnlySeen { get; private set; }
        internal static ConfigEntry<bool> EggsSkipWards { get; private set; }
        internal static ConfigEntry<bool> PathsAround { get; private set; }
        internal static ConfigEntry<WhichTames> PathsWhich { get; private set; }
        internal static ConfigEntry<string> PathsList { get; private set; }
        internal static ConfigEntry<bool> PathsSpikes { get; private set; }
        internal static ConfigEntry<bool> PathsTraps { get; private set; }
        internal static ConfigEntry<bool> PathsFires { get; private set; }
        internal static ConfigEntry<WallKind> PathsWhose { get; private set; }
        internal static ConfigEntry<float> PathsMargin { get; private set; }
        internal static ConfigEntry<int> PathsDetour { get; private set; }
        internal static ConfigEntry<int> PathsKeepMore { get; private set; }
        internal static ConfigEntry<bool> PathsFighting { get; private set; }
        internal static ConfigEntry<bool> PathsLog { get; private set; }

        /// <summary>
        /// Goes up by one on every change to any entry bound through Add. Code that caches settings
        /// can keep the number it last saw and rebuild when the number differs. It tells that
        /// something changed, not what. It starts at 0 and nothing here resets it.
        /// </summary>
        internal static int Version { get; private set; }

        /// <summary>
        /// Entry point. It stores settings, takes Enabled from it, binds LogTames into General, and
        /// then binds every part in this order: spare buildings, friendly fire, pens with its four
        /// sections, healing, feeding, following, the Hoarstone, the knife, kept tames, hens and
        /// chicks, breeding, food in pens, catch-up, riding and eggs, then fighting and staying,
        /// paths, strays, walking home, icons, saddles and the picker's own settings. Reordering
        /// these calls renumbers every entry after the move.
        /// </summary>
        internal static void Bind(ModuleSettings settings)
        {
            // Must come first, because every Add, BeginFold and EndFold below goes through bound.
            bound = settings;
            // Enabled is not bound in this file. It is taken from ModuleSettings, so Add's Version
            // hook is not attached to it.
            Enabled = settings.Enabled;
            // LogTames goes straight through settings.Bind in General with the fixed order 995,
            // above the 990 the parts count down from. Because it doesn't go through Add, it joins
            // no fold and a change to it doesn't raise Version.
            LogTames = settings.Bind("General", "LogTames", true, "Write tames' deaths and removals to the log", 995, "Writes a line to the game's log (BepInEx\\LogOutput.log) whenever one of the world's tames dies on your game (its kind, name, place and what hit it last), or a tame is removed from the world by any game (and whose). It changes nothing in the game; it's there so a tame that goes missing can be traced.", null, null);
            // From here every bound entry counts down from 990. The Spare fold's Unfolded switch
            // takes 990, SpareBuildings 989, SpareWhich 988, and so on through the rest of Bind.
            order = 990;

            BeginFold(SparePart);
            // The saved key is SpareBuildings and the shown name is SparePart's text, while the
            // property is named Spare.
            Spare = Add(SparePart, "SpareBuildings", true, SparePart, "On: the tames chosen below no longer damage buildings with their bites, stomps and their running trample. Only the damage is dropped: a bite still stops at the wall in its way, so tames don't start biting through walls. A building is spared if either the tame's owner or the building's owner runs this mod (with a share set below, the building's owner). On out of the box.");
            // MovedDefault is called right after Add, on the bound entry, with another value and a
            // number, here false and 1. SpareWhich, SpareCrops, Friendly, FfMelee, Pens and
            // PensNudge also get 1.
            settings.MovedDefault(Spare, false, 1);
            SpareWhich = Add(SparePart, "SpareWhich", WhichTames.EveryTame, "Which tames", "EveryTame (the default): every tamed creature (wolves, boars, hens, asksvin, Lox, the staffs' companions). TheList: only the tames in the list below.");
            settings.MovedDefault(SpareWhich, WhichTames.TheList, 1);
            // The default list holds one name, Lox. The pens, following, Hoarstone and paths lists
            // also default to Lox, each as its own entry with its own saved value.
            SpareList = Add(SparePart, "SpareList", "Lox", "The list", "Tames that spare buildings when \"Which tames\" is TheList, separated by commas: each its name as the game shows it (Lox), its prefab name (Lox) or its $ token ($enemy_lox). Case and spaces don't matter.");
            SpareSummons = Add(SparePart, "SpareSummons", false, "Summons that aren't tames", "Also spare buildings from creatures a staff calls up that the game doesn't count as tamed: the Trollstav's troll and the Staff of the Wild's roots.");
            SpareTrample = Add(SparePart, "SpareTrample", true, "Their running trample too", "The damage a Lox or a moose does to what it runs into above 5 m/s, ridden or not.");
            SparePlayerBuilt = Add(SparePart, "SparePlayerBuilt", true, "Buildings players built", "Every piece a player placed: walls, floors, fences, chests, stations, everything built with the hammer.");
            SpareShips = Add(SparePart, "SpareShips", true, "Ships and carts", "Rafts, karves, longships and carts.");
            SpareWorld = Add(SparePart, "SpareWorld", false, "The world's own buildings", "Ruins, fuling villages, dvergr outposts and the other buildings the world was made with.");
            SpareCrops = Add(SparePart, "SpareCrops", true, "Crops and saplings", "Growing crops and saplings, and what they grow into (carrots, turnips, barley and the rest, not wild berries or mushrooms). On by default.");
            settings.MovedDefault(SpareCrops, false, 1);
            // Whole percents from 0 to 100, so this share can't exceed a full hit, unlike the
            // friendly fire share further down.
            SpareShare = Add(SparePart, "SpareShare", 0, "Share of the damage they still do, %", "0: none. Any other share: that much of each hit still lands, worked out once, on the computer that owns the building (with a share set, a building whose owner doesn't run this mod takes the whole hit). On a world whose world level is raised, the game adds a flat amount to every creature's hit after the share, so a small share does more than its percent there.", new AcceptableValueRange<int>(0, 100));
            SpareLog = Add(SparePart, "SpareLog", false, "Write each spared hit to the log", "For troubleshooting: each hit a tame doesn't do, with the tame and the piece, in BepInEx\\LogOutput.log.");
            EndFold();

            BeginFold(FriendlyPart);
            // The key is FriendlyFire while the property is Friendly. The part's other keys start
            // with Ff, like their properties.
            Friendly = Add(FriendlyPart, "FriendlyFire", true, "Area attacks hurt the creatures around them", "On: wild creatures' area attacks (stomps, slams, spins, their shockwaves, clouds, fire patches and novas, and exploding projectiles' blasts) also hurt the creatures around them, not only their enemies. Never from a tame or a staff's summon, and never on a player. While it's on, the game's own friendly fire (Morgen's rolls, an asksvin's headbutt) follows the settings below too. On out of the box.");
            settings.MovedDefault(Friendly, false, 1);
            FfAreaAttacks = Add(FriendlyPart, "FfAreaAttacks", true, "The game's area attacks", "Stomps, slams and spins (a troll's ground slam, a Lox's stomp, the Abomination's slams).");
            FfAreaObjects = Add(FriendlyPart, "FfAreaObjects", true, "Shockwaves, clouds, fire patches and novas", "What an attack leaves behind that damages (Bonemass's cloud, a cultist's flames, a fireball's fire patch). Healing and shielding clouds stay friends-only, as in the game.");
            FfBlasts = Add(FriendlyPart, "FfBlasts", true, "Exploding projectiles' blasts", "The blast of a fuling shaman's fireball, a blob's burst, a gjall's spit, and of projectiles that burst around themselves as they fly (those then hurt friends all along their way). The projectile itself still flies past friends (the next setting but one).");
            FfMelee = Add(FriendlyPart, "FfMelee", true, "Wide melee swings too", "Melee attacks that sweep through several things (a troll's log swings, Moder's claws), not single bites. A friend in a swing's way then stops it there, and when several are hit, each takes less, as the game shares out a swing's damage. On by default.");
            settings.MovedDefault(FfMelee, false, 1);
            FfProjectiles = Add(FriendlyPart, "FfProjectiles", false, "Projectiles stop on friends in their way", "Arrows, spears and spit hit a friend in their path instead of flying through it, as they hit an enemy. A friend in the way then shields what's behind it.");
            // 0 to 500 percent. A friendly hit can be set to land up to five times as hard as on
            // an enemy, and at 0 such hits do no damage, going by the description.
            FfShare = Add(FriendlyPart, "FfShare", 100, "Share of the damage a friendly hit does, %", "100: as much as on an enemy. 0: friendly hits don't land at all. The game's own friendly fire is scaled too while this part is on. On a world whose world level is raised, the game adds a flat amount to every creature's hit after the share.", new AcceptableValueRange<int>(0, 500));
            FfOwnKind = Add(FriendlyPart, "FfOwnKind", true, "Also hurts its own kind", "A troll's slam hurts other trolls, a wild Lox's stomp other Lox. Off: only other kinds, and while this part is on the game's own friendly fire on its own kind stops too (Morgen's rolls on other Morgen).");
            FfBosses = Add(FriendlyPart, "FfBosses", true, "Bosses' area attacks too", "Bosses' area attacks hurt their own summons and the creatures around them (Bonemass's cloud on its blobs, the Elder's stomp on its roots, the Queen's blast on her seekers).");
            // Empty by default. Its picker is attached at the end of Bind with tamesOnly false, so
            // wild creatures can be named.
            FfNever = Add(FriendlyPart, "FfNever", string.Empty, "Creatures that never deal it", "Creatures whose friendly fire stops altogether while this part is on, the game's own included (Morgen's rolls, an asksvin's headbutt), separated by commas: each its name as the game shows it, its prefab name or its $ token.");
            FfHurtTames = Add(FriendlyPart, "FfHurtTames", false, "Your tames hurt by wild creatures' friendly fire", "Off: while this part is on, your tames are safe from every wild creature's friendly fire, the game's own included (a wild Lox's stomp beside your tamed Lox). On: they are hurt as other creatures are.");
            FfFightBack = Add(FriendlyPart, "FfFightBack", false, "Creatures fight back", "On: a creature hurt by a friend may fight it back for a while (below). Off: it lets it be, as in the game. Tames never take part.");
            FfGrudge = Add(FriendlyPart, "FfGrudge", 30, "How long a grudge lasts, s", "With \"Creatures fight back\" on: how long the two may fight each other after the hurt.", new AcceptableValueRange<int>(5, 300));
            // FfNearby matters only with FfOnlyAll on, going by its description. The two are
            // separate entries and are bound one after the other.
            FfOnlyAll = Add(FriendlyPart, "FfOnlyAll", false, "Only when every player nearby runs the pack", "On: creatures deal friendly fire only while every player near them runs this mod with this part on, so everyone nearby sees the same fight. Games with it on say hello to each other; nothing is written into the world.");
            FfNearby = Add(FriendlyPart, "FfNearby", 100, "How near counts as nearby, m", "For the setting above: players within this distance of the creature.", new AcceptableValueRange<int>(20, 500));
            FfLog = Add(FriendlyPart, "FfLog", false, "Write each friendly hit to the log", "For troubleshooting: each friendly hit, with the two creatures and the damage, in BepInEx\\LogOutput.log.");
            EndFold();

            BeginFold(PensPart);
            // Pens uses PensPart both as its section and as its shown name. Its sub-parts that
            // follow are each a fold of their own, so this fold holds only the switch, which
            // tames, the list, the wall kind, the riding switch and the log.
            Pens = Add(PensPart, "Pens", true, PensPart, "On: tames stay in their pens (no climbing onto each other or over fences), keep their heads out of walls, don't fight enemies through a wall, and wander where they can walk instead of standing at the wall. Each of the four has its own switch in the sections below, all on. On out of the box.");
            settings.MovedDefault(Pens, false, 1);
            PensWhich = Add(PensPart, "PensWhich", WhichTames.EveryTame, "Which tames", "EveryTame: every tamed creature. TheList: only the tames in the list below.");
            PensList = Add(PensPart, "PensList", "Lox", "The list", "Tames looked after when \"Which tames\" is TheList, separated by commas: each its name as the game shows it, its prefab name or its $ token.");
            // Walls and PathsWhose share the WallKind type but have different defaults:
            // PiecesPlayersBuilt here, AnyBuildingPiece for paths. It is bound in the PensPart
            // fold, although its description says it applies to the four sections after and to
            // healing.
            Walls = Add(PensPart, "PensWalls", WallKind.PiecesPlayersBuilt, "What counts as a wall", "For all four points below, and for healing in pens. PiecesPlayersBuilt: pieces a player placed (walls, fences, poles, gates, chests). AnyBuildingPiece: the world's own buildings too (ruins, villages).");
            PensRidden = Add(PensPart, "PensRidden", false, "Also while ridden", "On: a ridden tame can't climb onto creatures or building pieces either. Off: the rider steers, and the game's own rules hold.");
            PensLog = Add(PensPart, "PensLog", false, "Write what it does to the log", "For troubleshooting: what this part does to each tame, in BepInEx\\LogOutput.log: each kind of thing at once, the same kind again at most every 10 s (some come many times a second).");
            EndFold();

            BeginFold(KeptInPart);
            NoStacking = Add(KeptInPart, "PensNoStacking", true, "No standing on creatures", "A tame never counts another creature as ground: it can't walk up a neighbor's flank or rest on its back, so no stacks to climb out on.");
            // A float from 0 to 5 m/s with a default of 5. The MovedDefault call below gets 1f and
            // the number 1 for it.
            Nudge = Add(KeptInPart, "PensNudge", 5f, "Nudge off a creature, m/s", "A tame still on another creature after a second is pushed off sideways this fast. 0: no nudge. 5 by default.", new AcceptableValueRange<float>(0f, 5f));
            settings.MovedDefault(Nudge, 1f, 1);
            NoClimbing = Add(KeptInPart, "PensNoClimbing", true, "No climbing onto building pieces", "A tame can't walk up onto a fence, a wall or a chest by its edge. A floor at its feet, stairs and ramps still carry it.");
            // 0 to 1.5 m, default 0. The description reserves 0 for each tame's own step, so any
            // positive number replaces that step for every tame.
            Step = Add(KeptInPart, "PensStep", 0f, "Highest step onto a building piece, m", "The highest edge of a building piece a tame may still step onto, above the bottom of its body (a slope's rise doesn't count). 0: each tame's own step, as its paths are planned (0.6 m for the Lox, 0.3 m for wolves, boars, hens, asksvin and moose). Any other number: that, for every tame.", new AcceptableValueRange<float>(0f, 1.5f));
            Births = Add(KeptInPart, "PensBirths", true, "Births land inside", "A newborn or an egg lands on its parent's side of a fence or wall, not inside it or beyond it.");
            GrowUps = Add(KeptInPart, "PensGrowUps", true, "Grown-ups don't start in walls", "A calf growing into an adult that would start inside a fence or wall is moved out of it, toward the side the calf stood on.");
            EndFold();

            BeginFold(HeadsPart);
            Heads = Add(HeadsPart, "PensHeads", true, "Keep heads out of walls", "A tame walking about stops before its head reaches into a wall, and with \"Wander only where they can walk\" on, picks places to stand where its head stays clear. Fighting, following and riding aren't changed.");
            HeadMargin = Add(HeadsPart, "PensHeadMargin", 0.3f, "Margin ahead of the head, m", "How far ahead of the tip of its head a wall must stay.", new AcceptableValueRange<float>(0f, 2f));
            EaseOut = Add(HeadsPart, "PensEaseOut", true, "Walk away when the head is in a wall", "A tame standing with its head in a wall (pushed there, or a wall built through it) walks away from it.");
            EndFold();

            BeginFold(WallsPart);
            NoSight = Add(WallsPart, "PensNoSight", true, "Don't see or attack through walls", "A tame doesn't see an enemy behind a wall (measured from its body, not its eyes, which a wolf pushes through the wall it presses), so it doesn't attack across it: no more biting the pen's wall because a greydwarf stands outside. The young (calves, cubs, piglets, chicks) don't fight; letting go, below, covers them.");
            LetGo = Add(WallsPart, "PensLetGo", true, "Let go of enemies they can't reach", "A tame lets go of an enemy behind a wall that it has no way to walk to, and takes the nearest one it can reach instead. Once a wild creature breaks the wall or the gate opens, there's a way, and it goes for it.");
            LetGoAfter = Add(WallsPart, "PensLetGoAfter", 1f, "Let go after, s", "How long an enemy must stay out of reach before a tame lets go of it.", new AcceptableValueRange<float>(0f, 10f));
            EndFold();

            BeginFold(WanderPart);
            Wander = Add(WanderPart, "PensWander", true, "Wander only where they can walk", "A tame wandering about picks only places it can walk all the way to, a little way from the walls, with its head clear when it gets there: less standing at the pen's wall. If nothing fits, it stands where it is until its next pick.");
            WallMargin = Add(WanderPart, "PensMargin", 0.5f, "Keep this far from walls, m", "How far from the walls its body must stay at a place it picks (a Lox's middle then stays 2 m from the wall).", new AcceptableValueRange<float>(0f, 5f));
            // 1 to 12 tries. The description spends them two per distance, halving the distance
            // each time, so the default 6 covers three distances: the game's, half of it and a
            // quarter of it.
            Tries = Add(WanderPart, "PensTries", 6, "Tries before standing still", "How many places a tame tries at each pick, two at each distance: two at the game's distance, two at half, two at a quarter, and so on; then it stands still until its next pick.", new AcceptableValueRange<int>(1, 12));
            // 0 to 10 s, where 0 is given its own meaning: a stuck walk is never ended.
            Stuck = Add(WanderPart, "PensStuck", 2f, "End a stuck walk after, s", "A walk that gets nowhere (less than 0.2 m) for this long ends there. 0: never.", new AcceptableValueRange<float>(0f, 10f));
            FarHome = Add(WanderPart, "PensFarHome", true, "Ignore a far-away spawn point", "A tame caught near a spawner (boars from runestones and abandoned farms) keeps running back toward it, so it stands at the wall nearest its old home. On: a spawn point farther than below is ignored, and a nearer one no longer centers its wandering (it wanders around itself). Nothing is written to the tame: switched off, the game's rule is back. A wolf told to stay keeps its spot.");
            FarHomeTimes = Add(WanderPart, "PensFarHomeTimes", 2f, "… farther than × the wander range", "A spawn point farther than this many times the tame's own wander range (the game's, not scaled by \"How far tames wander\") is ignored. 2: where the game itself starts running back.", new AcceptableValueRange<float>(1f, 5f));
            // At the default 100, a Lox's 10 m wander stays 10 m; at 50 it is 5 m, and at 200 it
            // is 20 m, by the scaling the description gives.
            Range = Add(WanderPart, "PensRange", 100, "How far tames wander, %", "With \"Wander only where they can walk\" on: the game's own wander range (a Lox's 10 m), scaled. Smaller pens look calmer with less.", new AcceptableValueRange<int>(25, 200));
            EndFold();

            BeginFold(HealPart);
            Heal = Add(HealPart, "PensHeal", true, "Tames heal faster in pens", "On: a tame inside a pen (walls round it, below) gets its health back much faster than in the game, hungry or not, with nothing else needed. It works whether \"Tames in pens\" above is on or off, and for every tame. Only the game looking after the tame heals it (with friends, one player's game at a time), so it never heals twice; that game must run House Trained with this on. On out of the box.");
            // 1 to 100 percent of full health each minute, on top of the game's own healing. At
            // 10, a tame near death is whole in about 10 minutes; at 25, in about 4.
            HealRate = Add(HealPart, "PensHealRate", 10, "Healing in a pen, % a minute", "How much of its full health a tame in a pen gets back each minute, on top of the game's own healing (the game heals a fed tame fully in an hour, under 2% a minute, and a hungry one not at all). 10: a tame hurt to its last breath is whole again in 10 minutes.", new AcceptableValueRange<int>(1, 100));
            HealReach = Add(HealPart, "PensHealReach", 40, "How far its pen's walls may be, m", "A tame counts as in a pen when walls stand round it within this distance, looked for in 16 directions at three heights above the ground, following its slopes (up to 1.5 m, so fences with gaps between their rails count). What counts as a wall is the setting \"What counts as a wall\" under \"Tames in pens\". A house counts as a pen too.", new AcceptableValueRange<int>(5, 100));
            // 0 to 8 of the 16 directions the description counts, so at most half of them may be
            // open. PenFoodGaps has the same bounds.
            HealGaps = Add(HealPart, "PensHealGaps", 2, "Open directions allowed", "How many of the 16 directions may find no wall (an open gate, a gap between two fences) for a tame to still count as in a pen. 0: walls all round.", new AcceptableValueRange<int>(0, 8));
            HealNumbers = Add(HealPart, "PensHealNumbers", true, "Show the healing numbers", "The numbers the game shows over a tame as it heals, as over a fed tame. Off: it heals quietly.");
            HealLog = Add(HealPart, "PensHealLog", false, "Write healing to the log", "For troubleshooting: each hurt tame found in a pen or out of one, with how many directions are walled, in BepInEx\\LogOutput.log.");
            EndFold();

            BeginFold(FeedPart);
            // Saved as FeedHand, while the property is Feed.
            Feed = Add(FeedPart, "FeedHand", true, "Feed a tame from the hand", "On: using a food your tame eats on it (its hotbar key while you look at it or its saddle, as a saddle is put on) feeds it one. One leaves your inventory and the creature eats it as if it had found it on the ground: it's no longer hungry, it's soothed, and the game's own healing runs again (with what it held back while the tame was hungry, as below). A Lox eats Cloudberries, Barley and Flax. When a friend's game looks after the creature, that game feeds it, if it runs House Trained; otherwise nothing is taken and you're told. On out of the box.");
            // The key is FeedWhen, the same as the enum type's name, while the property is
            // FeedTiming.
            FeedTiming = Add(FeedPart, "FeedWhen", FeedWhen.OnlyWhenHungry, "When", "OnlyWhenHungry (the default): only a hungry creature takes food from your hand, as it only eats from the ground when hungry (what a tame that isn't does: the next setting). AnyTime: it takes food whenever you hold it out, and is fed for as long again from then.");
            FeedRefused = Add(FeedPart, "FeedRefused", TameRefusal.KeepItAndSayWhy, "When a tame won't eat", "What happens when you hold food out to one of your tames that won't take it (it isn't hungry). KeepItAndSayWhy (the default): you keep the food and are told why. EatItYourself: the game goes on as without the mod, so you eat it yourself, as when you eat while looking at it.");
            FeedWild = Add(FeedPart, "FeedWild", false, "Also wild creatures being tamed", "On: a calm wild creature that can be tamed takes food from your hand too (when hungry, or any time by \"When\"), which counts toward taming it as eating from the ground does. A wild creature that won't eat (frightened, fighting, or not hungry) never takes your food: you eat it yourself, as in the game. Off (the default): only your tames, so eating while you look at a wild boar works as always.");
            // 0 to 100 percent of full health, given back at once with each meal. At 20, a tame
            // with 1000 health gets 200 back from each meal from the hand.
            FeedHeal = Add(FeedPart, "FeedHeal", 20, "A meal from the hand heals, % of full health", "This much of its full health comes back at once with each meal from your hand. 0: as in the game. The game's own slow healing stops while a tame is hungry, and once it eats, from the ground or your hand, all it missed comes back at its next heal, a moment later: a tame hungry for long heals a lot at once, up to full.", new AcceptableValueRange<int>(0, 100));
            EndFold();

            BeginFold(FollowPart);
            // Saved as FollowEveryTame under Following, while the property is just Follow.
            // FollowFreeOfPens is the last entry bound here before BindMoveFollowing adds its own
            // entries to this fold.
            Follow = Add(FollowPart, "FollowEveryTame", true, "Every tame follows and stays", "On: E on any of your tames (a boar, a Lox, a hen, an asksvin, a moose) makes it follow you, and E again makes it stay, as the game lets you do with wolves: the game's own command, kept with the creature, so it follows you on a friend's game too. Point at the creature itself: on a saddle, E rides, as in the game (or set a key for the saddle below). Off: only wolves follow, as in the game. On out of the box.");
            FollowWhich = Add(FollowPart, "FollowWhich", WhichTames.EveryTame, "Which tames", "EveryTame (the default): every tamed creature. TheList: only the tames in the list below (wolves always follow, as in the game).");
            FollowList = Add(FollowPart, "FollowList", "Lox", "The list", "Tames that follow when \"Which tames\" is TheList, separated by commas: each its name as the game shows it, its prefab name or its $ token.");
            FollowSummons = Add(FollowPart, "FollowSummons", false, "The staffs' summons too", "The creatures blood magic calls up (the Dead Raiser's skeletons, the spirit callers' wolves, boars, bears and moose) follow their summoner by themselves, and the game sends one away when it's left too far behind. On: E tells them to stay too, and one told to stay waits there until you tell it to follow again (the game sends a summon away, and counts it toward your summons' limit, only while it follows). Off: E pets them, as in the game.");
            // KeyboardShortcut.Empty as the default leaves the saddle without a follow key until
            // one is set; the description calls this None.
            FollowSaddleKey = Add(FollowPart, "FollowSaddleKey", KeyboardShortcut.Empty, "Follow or stay, at a saddle", "A key that makes a saddled tame follow or stay while you point at its saddle (where E rides). None out of the box: point at the creature itself, beside or in front of the saddle, and press E.");
            FollowHover = Add(FollowPart, "FollowHover", true, "Say Follow or Stay on a tame", "A tame's own text says what E does: [E] Follow, or [E] Stay while it follows, in place of the game's [E] Pet (which the game shows on wolves too). The pet still happens. Off: the game's text.");
            FollowFreeOfPens = Add(FollowPart, "FollowFreeOfPens", true, "Pens' rules leave followers alone", "While a tame follows you, \"Tames in pens\" leaves it alone (its climbing, head, wall and wandering rules), so it can follow you up a step or into a house. Told to stay, it's under them again.");
            // Adds the follower movement entries to the Following fold while it is still open, so
            // the EndFold below closes both sets together.
            BindMoveFollowing();
            EndFold();

            // The Hoarstone fold takes GroundTitle as its title function rather than its section
            // text.
            BeginFold(GroundPart, GroundTitle);
            // Both the key and the property are named Ground. That property is why GroundTitle has
            // to name the HoarstoneGround type in full.
            Ground = Add(GroundPart, "Ground", true, "Tames keep to a Hoarstone's ground", "Works only while the Hoarstone mod is switched on (in telsalix's QoL Pack, or its own release): with it off or not installed, nothing in this part does anything. On: a tame on the ground of a settlement with a Hoarstone (the shape Hoarstone keeps monsters from spawning in) stays on it: it wanders only inside, and walks back in when it finds itself outside. It leaves only as the settings below allow. A tame told to stay outside stays where it was told, as in the game. The game that looks after a tame decides for it, so that game must run House Trained and Hoarstone. On out of the box.");
            GroundWhich = Add(GroundPart, "GroundWhich", WhichTames.EveryTame, "Which tames", "EveryTame (the default): every tamed creature but the staffs' summons. TheList: only the tames in the list below.");
            GroundList = Add(GroundPart, "GroundList", "Lox", "The list", "Tames kept to the ground when \"Which tames\" is TheList, separated by commas: each its name as the game shows it, its prefab name or its $ token.");
            GroundFight = Add(GroundPart, "GroundFight", true, "… they may leave it to fight (and come back)", "On: a tame may chase an enemy off the ground, as far as the game lets it chase, and walks back in once the fight is over. Off: it lets go of an enemy off the ground at the edge, unless it was hurt in the last few seconds.");
            GroundFollow = Add(GroundPart, "GroundFollow", true, "… they may leave it while following you", "On: a tame following you goes wherever you go; told to stay out there, it stays. Off: it follows you only to the ground's edge, and waits there until you come back in.");
            GroundReturn = Add(GroundPart, "GroundReturn", true, "\"Return to base\"", "On a tame off the ground, the key below sends it home: it stops following and walks back to the ground it came from (or, if it never was on one, the nearest Hoarstone's), and keeps to it again. Its hover text shows the key only while it's off the ground.");
            // This is Left Alt with Q held, by the same main-key-first rule as KeepKey. Its
            // MovedDefault call gets Left Alt with E and the number 4, the same key pair RideOnKey
            // and RideOffKey have as their default.
            GroundReturnKey = Add(GroundPart, "GroundReturnKey", new KeyboardShortcut(KeyCode.Q, KeyCode.LeftAlt), "\"Return to base\" key", "Pressed while pointing at a tame off the ground (or at its saddle). Left Alt + Q out of the box. An extra Ctrl or Alt held stops it. The game's own use of the same key (auto-run on Q in the game's own keys) is kept from that press. Where riding's \"Get on key\" takes the same press (a tame that wears a saddle), you get on instead.");
            settings.MovedDefault(GroundReturnKey, new KeyboardShortcut(KeyCode.E, KeyCode.LeftAlt), 4);
            GroundGuard = Add(GroundPart, "GroundGuard", true, "Tames guard the ground", "On: a tame on the ground notices an enemy anywhere on it, not only one it sees or hears, and goes for it if it can walk there. A tame in a pen goes only as the next setting says.");
            GroundGuardPenned = Add(GroundPart, "GroundGuardPenned", PennedGuard.ThroughAnOpenGate, "Tames in a pen guard it", "ThroughAnOpenGate (the default): a tame in a pen goes for an enemy only while a door or gate of its pen is open. Never: tames in pens stay out of it. Always: whenever it can walk there. A pen is what \"Pens: healing\" counts as one, but nearer (next setting): walls round the tame, with its open directions allowed.");
            GroundPenReach = Add(GroundPart, "GroundPenReach", 20, "How near a pen's walls are, m", "For the setting above: a tame counts as in a pen when walls stand round it within this distance (the walls of a whole base, farther off, don't make a pen), and its pen's doors and gates are looked for as near.", new AcceptableValueRange<int>(5, 60));
            GroundGuardAnimals = Add(GroundPart, "GroundGuardAnimals", false, "… against harmless animals too", "Off: deer, hares and the other animals that never fight are left alone on the ground. On: every creature the game lets tames fight.");
            // 0 to 300 m, where 0 is given its own meaning, anywhere on the ground, rather than no
            // distance at all.
            GroundGuardReach = Add(GroundPart, "GroundGuardReach", 0, "How far they go for an enemy, m", "0: anywhere on the ground. Any other: only an enemy at most this far from the tame.", new AcceptableValueRange<int>(0, 300));
            GroundOthers = Add(GroundPart, "GroundOthers", false, "Also settlements without a Hoarstone", "On: the ground of every settlement Hoarstone counts keeps tames too, as Hoarstone's own \"Where\" does when set to EverySettlement. Off: only settlements with a Hoarstone.");
            GroundLog = Add(GroundPart, "GroundLog", false, "Write what it does to the log", "For troubleshooting: what this part does to each tame, in BepInEx\\LogOutput.log, the same kind of thing again at most every 10 s.");
            EndFold();

            BeginFold(KnifePart);
            KnifeNoWear = Add(KnifePart, "KnifeNoWear", true, "The butcher knife never wears out", "On: your butcher knife loses no durability when you use it. A knife already worn stays as it is until you repair it. On out of the box.");
            KnifeSparesYoung = Add(KnifePart, "KnifeSparesYoung", true, "The butcher knife spares the young", "On: a hit of the butcher knife on a tame still growing up (a chick, a Lox calf, a wolf cub, a piggy, an asksvin hatchling, a moose calf) does nothing, so it can't kill one. Grown tames fall to it as in the game. Your own hits are spared on your game; a friend's hits too where the game looking after the young runs this mod. On out of the box.");
            KnifeLog = Add(KnifePart, "KnifeLog", false, "Write each spared hit to the log", "For troubleshooting: each butcher knife hit on a young tame that was dropped, in BepInEx\\LogOutput.log.");
            EndFold();
            // The Kept tames fold is bound here, between the knife and the hens and chicks, not
            // where its properties are declared.
            BindKeep();

            BeginFold(PassPart);
            PassEachOther = Add(PassPart, "PassEachOther", true, "Hens and chicks pass through each other", "On: the creatures in the list below don't bump into each other, so they never stand or pile on one another. Walls, floors, the ground and every other creature still stop them. Your game decides for the creatures it looks after. On out of the box.");
            PassPlayers = Add(PassPart, "PassPlayers", true, "… and through players", "On: players and the creatures in the list below walk through each other without pushing. Your game lets you through every one of them, and the ones it looks after through every player; a friend without this mod still bumps into them on his own game. On out of the box.");
            // The default names two creatures in one string, joined by ", " as CreatureList's
            // format joins them. Its picker, attached at the end of Bind, allows wild creatures
            // too.
            PassList = Add(PassPart, "PassList", "Hen, Chicken", "The creatures", "Which creatures pass through, separated by commas: each its name as the game shows it, its prefab name or its $ token. Hen, Chicken (the chick) out of the box.");
            EndFold();

            BeginFold(BreedPart);
            BreedEggs = Add(BreedPart, "BreedEggsDontCrowd", true, "Eggs don't crowd", "On: eggs lying near a hen (or an asksvin) no longer count as hens when it checks whether it's too crowded to breed, so a coop with eggs about breeds as if they weren't there. Its own kind still counts. The game looking after the tames decides. On out of the box.");
            // Binds one pair of entries per Crowding.Kind, in the order Crowding.Kinds gives them.
            // The keys are CrowdRange and CrowdMost followed by the kind's Prefab, so each kind
            // has its own saved pair as long as the Prefab values differ. The entries are stored
            // on the kind object itself, not in properties of this class.
            foreach (Crowding.Kind kind in Crowding.Kinds)
            {
                // Only the Hen and Asksvin prefabs get "its eggs" in their texts; every other kind
                // gets "its young". The test compares the exact prefab strings.
                string young = kind.Prefab == "Hen" || kind.Prefab == "Asksvin" ? "its eggs" : "its young";
                // {0:0} prints GameRange with no decimal places, so the text shows the game's
                // range in whole meters. The range 0 to 64 m is passed to Bind with each entry.
                kind.Range = Add(BreedPart, "CrowdRange" + kind.Prefab, 0f, kind.Shown + ": crowding distance, m", "Before breeding, a " + kind.Shown + " counts the creatures of its kind and " + young + " within this distance; with as " + string.Format("many as the number below, it's too crowded and it doesn't breed. 0: the game's own ({0:0} m).", kind.GameRange), new AcceptableValueRange<float>(0f, 64f));
                // Whole counts from 0 to 100. GameMost goes into the text as it is, through {0}.
                kind.Most = Add(BreedPart, "CrowdMost" + kind.Prefab, 0, kind.Shown + ": how many is crowded", "With this many of its kind and " + young + " within the distance above, a " + kind.Shown + " doesn't breed. 0: the game's " + string.Format("own ({0}).", kind.GameMost), new AcceptableValueRange<int>(0, 100));
            }
            EndFold();

            BeginFold(PenFoodPart);
            PenFood = Add(PenFoodPart, "PenFood", true, "Food in pens stays", "On: food lying in a pen, where a tame near it eats it, is never picked up automatically: not by you, not by the player who dropped it, not after he leaves and comes back. You can still pick it up with E. A pen is walls round the food (below). Each player's own game decides for him, so a friend without this mod still picks it up as he walks over it. On out of the box.");
            PenFoodNoDespawn = Add(PenFoodPart, "PenFoodNoDespawn", true, "… and never despawns", "On: food lying in a pen is never removed by the game, which otherwise removes a loose item over an hour old with nobody within 25 m and no base around it. The game looking after the food decides. On out of the box.");
            PenFoodWhich = Add(PenFoodPart, "PenFoodWhich", PenItems.FoodATameThereEats, "Which items", "FoodATameThereEats (the default): food a tame near it eats (within the distance it looks for food, and 5 m). AnyItem: any item lying in a pen with a tame within the distance below, eggs included.");
            // Same range and default as GroundPenReach, but a separate entry, so food in pens and
            // the Hoarstone's guard can be given different pen sizes.
            PenFoodReach = Add(PenFoodPart, "PenFoodReach", 20, "How near a pen's walls are, m", "Food counts as in a pen when walls stand round it within this distance, looked for in 16 directions at three heights (fences, walls, gates, stakes, poles and beams, by \"What counts as a wall\" under \"Tames in pens\"). A base's outer walls, farther off, don't make a pen.", new AcceptableValueRange<int>(5, 60));
            PenFoodGaps = Add(PenFoodPart, "PenFoodGaps", 2, "Open directions allowed", "How many of the 16 directions may find no wall (an open gate, a gap between two fences) for the food to still count as in a pen. 0: walls all round.", new AcceptableValueRange<int>(0, 8));
            PenFoodLog = Add(PenFoodPart, "PenFoodLog", false, "Write what it does to the log", "For troubleshooting: food kept in a pen from auto pickup or from despawning, in BepInEx\\LogOutput.log, the same kind of thing again at most every 10 s.");
            EndFold();

            BeginFold(CatchUpPart);
            // Saved as BreedCatchUp in its own section. Unlike most parts' switches, it defaults
            // to off.
            CatchUp = Add(CatchUpPart, "BreedCatchUp", false, "Breeding catches up while you're away", "On: when you come back to your pens after the area was unloaded, they catch up at once on the time players were on (anyone's, anywhere in the world) since a player was last near them, by the game's own rules: fed tames with a partner near and room enough breed, they eat the food lying in reach (stack by stack, as they would have), eggs hatch only where a fire's heat and a roof kept them warm while that fire would still have burned, and young grow up when they would have. Tames are taken to stand where you find them. A night you slept through counts as it does beside your bed: young grow and tames get hungry, but nothing breeds or eats while it passes; one slept through while you weren't on counts in full. Only pens the game looked after with this on catch up, and only on the game looking after them. Off out of the box.");
            // 1 to 168 hours, that is up to a week of play, with a default of 24.
            CatchUpHours = Add(CatchUpPart, "BreedCatchUpHours", 24f, "Most time made up (hours)", "The most time a pen catches up on at once, in hours of play: only time with players on counts (a server standing empty keeps the world's clock still).", new AcceptableValueRange<float>(1f, 168f));
            // 1 to 200 young and eggs per pen per catch-up, with a default of 40.
            CatchUpMostNew = Add(CatchUpPart, "BreedCatchUpMostNew", 40, "Most newborns and eggs at once", "The most young and eggs one pen's catch-up brings. Past it, a pregnancy waits, and the game gives its birth once the pen is loaded.", new AcceptableValueRange<int>(1, 200));
            CatchUpSay = Add(CatchUpPart, "BreedCatchUpSay", true, "Say what came of it", "A line at the top left when a pen caught up: what was born, what hatched or grew up, and what was eaten.");
            CatchUpLog = Add(CatchUpPart, "BreedCatchUpLog", false, "Write catch-ups to the log", "For troubleshooting: a line in BepInEx\\LogOutput.log for each pen that catches up (the time made up and what came of it), and for each that doesn't, why.");
            EndFold();

            BeginFold(RidePart);
            RideAttacks = Add(RidePart, "RideAttacks", true, "The mount's attacks on the mouse", "On: while you ride, the mouse buttons and Space do what the four settings below say. Out of the box the left button makes your mount bite (a Lox, an asksvin) or gore with its horns (a moose), the right button does its second attack (the Lox's stomp, the asksvin's pounce, the moose's hooves), the middle button its third (the asksvin's headbutt, the moose's sweep), and Space its jump, where it has one. In the game each of these gets you off. It's the mount's own attack, as when it fights by itself: its damage, its reach, its animation, seen by everyone; it strikes where the mount faces (turn it with A and D, or W). With a hammer, hoe or cultivator in hand, the mouse is the tool's. Off: as in the game. On out of the box.");
            RideLeft = Add(RidePart, "RideLeft", MountButton.FirstAttack, "Left mouse button", "What the game's Attack button does while you ride. FirstAttack (the default), SecondAttack, ThirdAttack: that attack in the mount's order (\"Each mount's attacks, in order\"). Jump: its jump. Nothing. AsTheGame: as in the game (it gets you off).");
            RideRight = Add(RidePart, "RideRight", MountButton.SecondAttack, "Right mouse button", "What the game's Block button does while you ride. SecondAttack out of the box. AsTheGame: as in the game (the mount turns on the spot toward where you look while it's held; A and D turn it too, below).");
            RideMiddle = Add(RidePart, "RideMiddle", MountButton.ThirdAttack, "Middle mouse button", "What the game's Secondary attack button does while you ride. ThirdAttack out of the box (a Lox has only two). AsTheGame: as in the game (it gets you off).");
            RideSpace = Add(RidePart, "RideSpace", MountButton.Jump, "Space", "What the game's Jump button does while you ride. Jump out of the box: the mount's own jump, where it has one (none of the game's mounts jumps by itself: see \"Mounts without a jump of their own hop\"). AsTheGame: as in the game (it gets you off).");
            // The default comes from RideRules.DefaultList rather than a literal here. The
            // description names the attack prefabs by hand, so the two must be kept in step.
            RideAttackList = Add(RidePart, "RideAttackList", RideRules.DefaultList, "Each mount's attacks, in order", "Which attack is first, second and third for each mount, separated by semicolons: the creature (its name as the game shows it, its prefab name or its $ token), a colon, then its attacks' prefab names separated by commas. Lox: lox_bite (its bite), lox_stomp (its stomp). Asksvin: Asksvin_Bite, Asksvin_Pounce (its leap), Asksvin_Headbutt. A mount not listed (the moose, other mods' mounts) uses its own attacks in the game's order: the moose's horns, hooves, then sweep.");
            RideWait = Add(RidePart, "RideWait", AttackWait.EachAttacksOwnWaitOnly, "Wait between attacks", "EachAttacksOwnWaitOnly (the default): each attack waits only its own time, as when the mount fights by itself (a Lox's bite 4 s, its stomp 12 s; an asksvin's bite and headbutt 8 s, its pounce 4 s; a moose's 4 s), and nothing between two different attacks, so they chain: a bite can follow a stomp as soon as the stomp ends. EachAttacksOwnWait: the same, and 2 s between any two attacks, as the mount waits by itself. BetweenAnyTwo: only the 2 s between any two attacks. NoWait: as soon as the last one has ended.");
            // Two MovedDefault calls on one entry, each with its own value and number:
            // BetweenAnyTwo with 2, then EachAttacksOwnWait with 3. Both run right after the entry
            // is bound, in that order.
            settings.MovedDefault(RideWait, AttackWait.BetweenAnyTwo, 2);
            settings.MovedDefault(RideWait, AttackWait.EachAttacksOwnWait, 3);
            RideSayWait = Add(RidePart, "RideSayWait", true, "Say when an attack isn't ready", "A short line at the top left (\"Ready in 8 s\") when you press for an attack whose wait is longer than a press is kept (below). Off: nothing happens until it's ready.");
            // 0 to 3 s. At the default 1.5, a press made while the wait has 1.5 s or less left is
            // kept, and its attack starts as soon as it can.
            RideKeepPress = Add(RidePart, "RideKeepPress", 1.5f, "Keep a press made during an attack, s", "A mouse button (or Space) set to an attack, pressed while your mount is still in an attack, or while its attack's wait has no longer than this left, is kept this long, and its attack starts the moment it can: a bite pressed during a stomp starts as the stomp ends. 0: a press while it can't attack does nothing (hold the button to repeat it). 1.5 out of the box.", new AcceptableValueRange<float>(0f, 3f));
            RideHop = Add(RidePart, "RideHop", false, "Mounts without a jump of their own hop", "On: Space (with \"Space\" at Jump) makes any mount leave the ground with the game's own jump, even one that never jumps by itself (the Lox, the asksvin, the moose). Off (the default): only a mount that jumps by itself.");
            RideKeys = Add(RidePart, "RideKeys", true, "Get on and off with a key of its own", "On: the keys below get you on (pointing at a tame that wears a saddle) and off, Left Alt + E out of the box, so E, the mouse buttons and Space are free while you ride: E then reaches the world (below) and never gets you off. While you ride, F uses your forsaken power (\"Forsaken power while riding\"). Where a riding key is the game's Forsaken power key (F), PowerWheel leaves that press alone there. A gamepad gets on and off with its own use button, as in the game. Off: E at the saddle gets you on and E gets you off, as in the game. On out of the box.");
            RideOnKey = Add(RidePart, "RideOnKey", new KeyboardShortcut(KeyCode.E, KeyCode.LeftAlt), "Get on key", "Pressed while pointing at a tame that wears a saddle (anywhere on it, with the next setting on, or at its saddle): you get on, as E at the saddle does in the game, as far from its saddle as the game lets you get on (its own limit, measured from the seat), even where E can't point at the saddle. Left Alt + E out of the box. None, or a key the game can't read: E at a saddle gets you on, as in the game (a line says so once).");
            // RideOnKey and RideOffKey share Left Alt + E as their default, and each gets F with 4
            // from MovedDefault. RidePowerKey, whose default is F, gets Left Alt + F with 4.
            settings.MovedDefault(RideOnKey, new KeyboardShortcut(KeyCode.F), 4);
            RideAnywhere = Add(RidePart, "RideAnywhere", true, "… anywhere on the tame", "On: the get-on key works pointing at any part of a tame that wears a saddle (its head, its flank, its legs), not only at the saddle, which is hard to aim at on some creatures; its text then shows the key too. Off: only at the saddle. Either way only as far from the saddle as the game lets you get on, measured from its seat; pointing at the creature from farther than E reaches still counts within that. On out of the box.");
            RideOffKey = Add(RidePart, "RideOffKey", new KeyboardShortcut(KeyCode.E, KeyCode.LeftAlt), "Get off key", "Pressed while you ride, pointing at nothing or at a creature (an enemy, a tame): you get off. Left Alt + E out of the box. Pointing at a thing E reaches from the saddle (a door, a chest, a plant, a light or station, a stand), the press is left to it, so the pack's own Left Alt + E there (reserving a chest, locking a plant …) never gets you off as well. None, or a key the game can't read: E (pointing at nothing) and dodge get you off, as in the game (a line says so once), so there is always a way off.");
            settings.MovedDefault(RideOffKey, new KeyboardShortcut(KeyCode.F), 4);
            RideOffHint = Add(RidePart, "RideOffHint", true, "… show it while riding", "While you ride and point where the get-off key gets you off (at nothing, or at a creature), the text under the crosshair shows it ([Left Alt + E] Get off). On out of the box.");
            // MovedDefault gets LikeTheCreature and the number 4 for this entry.
            RideSaddleE = Add(RidePart, "RideSaddleE", SaddleUse.OpensBag, "E at a saddle", "What E does pointing at a saddle while the keys above get you on and off. OpensBag (the default): opens the saddle bag (under \"Saddle bags\"); with saddle bags off, as LikeTheCreature. LikeTheCreature: what it does on the creature itself (a pet, or with \"Every tame follows and stays\" on, follow or stay). Rides: you get on, as in the game. Nothing. Left Shift + E still takes the saddle off, as in the game, once its bag is empty.");
            settings.MovedDefault(RideSaddleE, SaddleUse.LikeTheCreature, 4);
            RidePowerKey = Add(RidePart, "RidePowerKey", new KeyboardShortcut(KeyCode.F), "Forsaken power while riding", "Pressed while you ride: you use your forsaken power, as F does on foot. F out of the box. If the game doesn't let a rider use it in the saddle, you get off and it's used as you land. None: no key. While PowerWheel is on and watches the same key, the key in the saddle is PowerWheel's, as on foot: hold it for the wheel, tap it to use your power.");
            settings.MovedDefault(RidePowerKey, new KeyboardShortcut(KeyCode.F, KeyCode.LeftAlt), 4);
            RideWorld = Add(RidePart, "RideWorld", true, "E for the world while riding", "On: while you ride you point at the world as on foot (the game points at nothing while you ride), past yourself and your mount, so E opens doors and gates, picks up items, opens chests close by (the game closes a chest more than 4 m from you), and pets and feeds other tames within reach (below). Never another saddle, a ship's helm, a chair, a bed, a ladder or a dungeon's entrance. With nothing pointed at, E does nothing while \"Get on and off with a key of its own\" is on, and gets you off while it's off. On out of the box.");
            RideReach = Add(RidePart, "RideReach", 2f, "Extra reach while riding, m", "How much farther than on foot you reach from the saddle: the game's reach is 5 m from your eyes, which sit higher on a mount. 2 out of the box.", new AcceptableValueRange<float>(0f, 5f));
            RideTurn = Add(RidePart, "RideTurn", true, "A and D turn the mount on the spot", "On: holding A or D while W isn't held turns your mount on the spot, and your view with it, so W then walks the way you face. A mount still walking after you let go of W (with \"Keeps going after you let go\" on) steers with them too. In the game a mount turns only while it walks, or toward your view while the right button is held. On out of the box.");
            // 0 to 360 degrees a second. At 0 the mount's own speed is used, which the description
            // puts at 70 for a Lox, so a Lox turns a full circle in a little over 5 s.
            RideTurnSpeed = Add(RidePart, "RideTurnSpeed", 0, "Turning speed, degrees a second", "How fast A and D turn. 0 (the default): the mount's own turning speed (70 for the Lox and the moose, 95 for the asksvin).", new AcceptableValueRange<int>(0, 360));
            RideSteer = Add(RidePart, "RideSteer", false, "… and steer while walking", "On: A and D turn your view, and so your mount, while you hold W or run too. Off (the default): only on the spot, and while a mount walks on with W let go (with \"Keeps going after you let go\" on).");
            RideStill = Add(RidePart, "RideStill", true, "Stands still while you don't steer", "On: your mount moves only when you steer it (W, Shift, A and D, the right button where it turns it). With no key held, or S held, it stands where it is: it doesn't wander, walk or run back to where it was told to stay, go to eat food lying near, or follow anyone. In the game a mount you've stopped does all of those by itself. Whether it still fights is the next setting. Whether it follows you or stays once you get off doesn't change (where a staying mount stays is \"Getting off makes a staying mount stay where you got off\", below). Off: as in the game. On out of the box.");
            RideStillFight = Add(RidePart, "RideStillFight", StillFight.InPlace, "While it stands still, it fights", "What your mount does by itself about an enemy while it stands still under you. InPlace (the default): it attacks an enemy within reach of its attack, as it would by itself, turning only toward that enemy, never walking, and never turning toward food, an enemy farther off, or away from danger (an attack that leaps, such as an asksvin's pounce, still carries it forward). Chases: it goes for enemies as when it fights by itself, walking and running to them, but no farther from where you stopped than a follower goes from you (\"How far followers go for an enemy\", under Fighting: 20 m out of the box). Never: nothing by itself; only the attacks you start.");
            RideKeepGoing = Add(RidePart, "RideKeepGoing", false, "Keeps going after you let go", "On: as in the game, your mount keeps walking or running the way it was going after you let go of W and Shift, until S stops it. Off (the default): letting go of W and Shift stops it, and so does anything that takes your keys away from the game, such as the chat, the menu, or the map with a gamepad.");
            RideStayWhereLeft = Add(RidePart, "RideStayWhereLeft", true, "Getting off makes a staying mount stay where you got off", "On: when you get off a mount told to stay, the place you got off becomes where it stays, so it stands there instead of walking back to where you first told it to stay. A mount that follows you goes on following you. Off: as in the game, it goes back to its old spot. On out of the box.");
            RidePickup = Add(RidePart, "RidePickup", true, "Auto pickup while riding", "On: the game's auto pickup picks up items from the saddle as on foot, within the range below (from a mount's back the ground is mostly out of the game's reach). It follows the game's own auto pickup switch, and whatever keeps an item from auto pickup still does (\"Food in pens stays\", an item you dropped yourself). Off: as in the game. On out of the box.");
            RidePickupRange = Add(RidePart, "RidePickupRange", 4f, "Auto pickup range while riding, m", "How far from you items lying on the ground are picked up while you ride, measured along the ground from straight below your seat: from a meter below your mount's feet up to just above your seat, never through a floor above you. Close by, the game's own reach counts too (2 m on foot, from your hips). 4 out of the box.", new AcceptableValueRange<float>(1f, 10f));
            EndFold();

            BeginFold(EggsPart);
            EggsAround = Add(EggsPart, "EggsAround", true, "Pick up every egg around", "On: holding the key below (Left Shift) while you pick up an egg lying on the ground with E picks up every other egg within the distance below too, nearest first, until your inventory has no room, each through the game's own pick-up. E alone picks up one, as in the game. An egg is any item that hatches: a hen's, an asksvin's, other mods' eggs. On out of the box.");
            EggsKey = Add(EggsPart, "EggsKey", new KeyboardShortcut(KeyCode.LeftShift), "Hold with E", "The key held while pressing E on an egg. Left Shift out of the box. Anywhere else, the key with E does what it did.");
            // A float from 1 to 20 m with a default of 10. Where it is measured from is set by
            // EggsFrom.
            EggsRadius = Add(EggsPart, "EggsRadius", 10f, "How far, m", "Eggs within this distance are picked up: 1 to 20 m, 10 out of the box.", new AcceptableValueRange<float>(1f, 20f));
            EggsWhich = Add(EggsPart, "EggsWhich", EggKinds.SameKind, "Which eggs", "SameKind (the default): only eggs of the kind you picked up (hens' eggs with a hen's egg). EveryEgg: every egg.");
            EggsFrom = Add(EggsPart, "EggsFrom", EggCenter.TheEgg, "Measured from", "TheEgg (the default): the distance from the egg you picked up. You: from where you stand.");
            EggsSay = Add(EggsPart, "EggsSay", true, "Say how many", "A line at the top left saying how many more eggs were picked up, and how many didn't fit.");
            // EggsWarmth is the entry CarryOverOnce may rewrite from the retired EggsLeaveWarming
            // switch bound further down.
            EggsWarmth = Add(EggsPart, "EggsWarmth", EggWarmth.EveryEgg, "Warm eggs", "Which eggs it picks up, by the game's own warmth (an egg warming to hatch says \"warm\" in its text: a fire near and a roof over it; picking one up loses its warmth). EveryEgg (the default): warm and cold alike. OnlyCold: warm eggs stay where they are. OnlyWarm: only warm ones.");
            EggsOnlySeen = Add(EggsPart, "EggsOnlySeen", true, "Only eggs you can see", "On (the default): an egg behind a wall, a fence board, a floor or a rock, seen from your eyes, stays where it is, as E can't reach through one either: a coop next door keeps its eggs. Off: every egg within the distance.");
            EggsSkipWards = Add(EggsPart, "EggsSkipWards", true, "Not inside someone else's ward", "On (the default): an egg inside an active ward you aren't permitted at stays where it is (E alone still picks up the one you point at, as in the game). Off: wards don't matter, as for E.");
            EndFold();

            // Fighting and staying come after eggs in order numbers because BindFight is called
            // here, after the Eggs fold is closed.
            BindFight();
            // The retired egg switch is bound in the Eggs section after BindFight, when no fold is
            // open, so it joins none. It goes through bound.Bind, not Add, so it doesn't raise
            // Version. It takes the next order number, below every fighting and staying entry.
            eggsLeaveWarmingOld = bound.Bind(EggsPart, "EggsLeaveWarming", false, "Leave eggs already warming (old)", order--, "Replaced by \"Warm eggs\" (its OnlyCold) since 0.6.1; carried over once.", null, null);
            // Hidden from the window but still bound, so CarryOverOnce can read its saved value.
            ModuleSettings.HintsOf(eggsLeaveWarmingOld).Browsable = false;
            // Paths, strays, walking home, icons and saddles follow in this order, each opening
            // and closing its own folds.
            BindPaths();
            BindMove();
            BindHome();
            BindIcons();
            BindSaddle();
            // The picker's own settings go through the same ModuleSettings. This class's counter
            // is private, so they don't take numbers from it.
            PickerSettings.Bind(settings);
            // The list pickers, attached once every list entry exists. SpareList, PensList,
            // FollowList and GroundList pass true, so only tames can be picked; FfNever and
            // PassList pass false. HuntNever and PathsList got their pickers inside BindFight and
            // BindPaths.
            Lists.Attach(SpareList, CreatureList("The tames that spare buildings while \"Which tames\" is TheList.", true));
            Lists.Attach(FfNever, CreatureList("Creatures whose attacks never hurt other creatures.", false));
            Lists.Attach(PensList, CreatureList("The tames kept in pens while \"Which tames\" is TheList.", true));
            Lists.Attach(FollowList, CreatureList("The tames that follow you while \"Which tames\" is TheList.", true));
            Lists.Attach(GroundList, CreatureList("The tames kept to the ground while \"Which tames\" is TheList.", true));
            Lists.Attach(PassList, CreatureList("The creatures that pass through each other and through players.", false));
        }

        /// <summary>
        /// Moves an on value of the retired EggsLeaveWarming switch into EggsWarmth. It returns at
        /// once when that entry isn't bound yet or is off. After moving the value it sets the entry
        /// to false, so every later call stops at that first check and the move happens once per
        /// saved config. It reads EggsWarmth, so Bind must have run.
        /// </summary>
        internal static void CarryOverOnce()
        {
            if (eggsLeaveWarmingOld == null || !eggsLeaveWarmingOld.Value)
            {
                return;
            }
            EggWarmth current = EggsWarmth.Value;
            // CarriedWarmth gets true (the old switch's value) and the current setting, and
            // returns the value EggsWarmth takes. Setting it raises SettingChanged when the value
            // differs, and through that, Version.
            EggsWarmth.Value = EggRules.CarriedWarmth(true, current);
            // This write is what makes the method a one-time move, since the guard above returns
            // on false.
            eggsLeaveWarmingOld.Value = false;
            // Module.Log may be null. In that case only this line is lost, because the move has
            // already been written.
            Module.Log?.LogInfo($"House Trained: \"Leave eggs already warming\" (on) is now \"Warm eggs\": {EggsWarmth.Value}.");
        }

        /// <summary>
        /// Binds the paths fold and attaches its list picker straight after. Bind calls it after
        /// the retired egg switch and before BindMove.
        /// </summary>
        private static void BindPaths()
        {
            BeginFold(PathsPart);
            PathsAround = Add(PathsPart, "PathsAround", true, "Tames path around your defenses", "On: a tame walking anywhere on land (following you, wandering, going home, chasing) takes a slightly wider way around your stakes, traps and fires, so it doesn't walk into them and get hurt. Wild creatures still walk into them: only your tames' own paths change. Where there's no way around within \"Longest way around\" (a gate lined with stakes, a small coop with a fire), a tame goes the game's own way, so it always gets where it's going. On water, tames swim as in the game. The game looking after the tame decides (usually the nearest player's); it must run House Trained with this on. On out of the box.");
            PathsWhich = Add(PathsPart, "PathsWhich", WhichTames.EveryTame, "Which tames", "EveryTame (the default): every tamed creature, the staffs' summons too. TheList: only the tames in the list below. A tame being ridden is always yours to steer.");
            PathsList = Add(PathsPart, "PathsList", "Lox", "The list", "Tames that path around your defenses when \"Which tames\" is TheList, separated by commas: each its name as the game shows it, its prefab name or its $ token.");
            PathsSpikes = Add(PathsPart, "PathsSpikes", true, "Spikes and stakes", "Pieces that hurt whatever touches them with their points or blows: sharp stakes, the Dvergr's, the ashwood stakewall, a windmill's blades, and other mods' pieces that do the same.");
            PathsTraps = Add(PathsPart, "PathsTraps", true, "Traps", "Traps a creature sets off by stepping in (the game's trap goes off under your tames too).");
            PathsFires = Add(PathsPart, "PathsFires", true, "Fires", "Campfires, hearths, bonfires, braziers and anything else that burns (or freezes, shocks or poisons) whatever touches it. The game keeps wild creatures away from fire, but not tames.");
            // AnyBuildingPiece is the default here, while the pens' Walls entry of the same type
            // defaults to PiecesPlayersBuilt.
            PathsWhose = Add(PathsPart, "PathsWhose", WallKind.AnyBuildingPiece, "Whose pieces", "AnyBuildingPiece (the default): yours, your friends' and the world's own (the traders' fires). PiecesPlayersBuilt: only pieces a player placed.");
            // A float from 0 to 3 m. By the description, a tight spot falls back to half the
            // margin, so the default 1 m becomes 0.5 m there.
            PathsMargin = Add(PathsPart, "PathsMargin", 1f, "Margin, m", "How far beyond touching a defense a tame keeps from it, where there's room. Where there isn't, it keeps half that, then just clear of touching. A running tame cuts its corners by up to about 0.7 m, so under 1 m a running tame may brush a stake.", new AcceptableValueRange<float>(0f, 3f));
            // 0 to 200 m, measured against the game's own path. At 0 a way around is taken only
            // when it is no longer than that path.
            PathsDetour = Add(PathsPart, "PathsDetour", 30, "Longest way around, m", "How much longer than the game's own path a tame's way around may be. A longer way around isn't taken: the tame goes the game's way, past the defense.", new AcceptableValueRange<int>(0, 200));
            // 0 to 100 m. PathsDetour limits a way around against the game's path, while this one
            // compares two ways around with each other.
            PathsKeepMore = Add(PathsPart, "PathsKeepMore", 10, "Farther for more room, m", "A way that keeps more room from a defense is taken over one that keeps less only if it's no more than this much longer: so a tame passes through a gap with half the margin rather than walk round to another gate. 0: the shortest way that keeps clear.", new AcceptableValueRange<int>(0, 100));
            PathsFighting = Add(PathsPart, "PathsFighting", true, "Also while fighting", "On: a tame chasing an enemy keeps clear of your defenses too, but only on a way that ends where it can still attack the enemy; otherwise it goes the game's way, to fight. Off: while it has an enemy, it goes the game's way.");
            PathsLog = Add(PathsPart, "PathsLog", false, "Write what it does to the log", "For troubleshooting: once a minute, in BepInEx\\LogOutput.log, how many tames' paths passed near a defense, how many took a way around and how many went the game's way, and the time it took; and a path changed, at most every 10 s.");
            EndFold();
            // Attached here rather than at the end of Bind. It passes true, so only tames can be
            // picked.
            Lists.Attach(PathsList, CreatureList("The tames that path around your defenses while \"Which tames\" is TheList.", true));
        }

        /// <summary>
        /// Builds a fresh picker spec for one comma-list entry on each call, so the specs share no
        /// state. Comma, semicolon, newline and carriage return each separate names, and ", " joins
        /// them, the way defaults such as "Hen, Chicken" are written. The text to show goes in
        /// Says, and tamesOnly decides whether Holds gets a test.
        /// </summary>
        private static ListSpec CreatureList(string says, bool tamesOnly)
        {
            ListSpec spec = new ListSpec();
            spec.Module = "House Trained";
            // Only creatures are offered: the array holds one kind.
            spec.Kinds = new[] { ThingKind.Creatures };
            spec.Format = new ListFormat { Separators = ",;\n\r", Joiner = ", ", Normal = Names.Normal };
            spec.ShownNames = true;
            // With tamesOnly, Holds is a test on Thing.Tame; otherwise it stays null. The cast to
            // Func<Thing, bool> gives the conditional operator one type for both branches, since a
            // lambda alone has none.
            spec.Holds = tamesOnly ? (Func<Thing, bool>)(thing => thing.Tame) : null;
            spec.Says = says;
            // Warnings go to the module log. While Module.Log is null, the null-conditional call
            // drops them.
            spec.Warn = text => Module.Log?.LogWarning(text);
            return spec;
        }

        /// <summary>
        /// Binds one entry into section part under key, with its default, shown name, description,
        /// optional range and the next order number. Entries made here raise Version on every
        /// change and join the open fold's list, if one is open. LogTames, the retired entries and
        /// the fold switches are bound straight through bound.Bind and get neither.
        /// </summary>
        private static ConfigEntry<T> Add<T>(string part, string key, T value, string name, string description, AcceptableValueBase range = null)
        {
            // order-- passes the current number and then lowers it, so each Add takes one below
            // the previous bound entry. The last argument, which BeginFold uses for its
            // FoldDrawer, is null here.
            ConfigEntry<T> entry = bound.Bind(part, key, value, name, order--, description, range, null);
            // The handler is added once per entry at bind time and stays attached. It ignores
            // sender and args, so Version only counts changes.
            entry.SettingChanged += (sender, args) => Version++;
            // Null outside a fold, in which case the entry is simply not listed in any fold.
            foldSettings?.Add(entry);
            return entry;
        }

        /// <summary>
        /// Opens a fold for part. It binds that section's Unfolded switch, off by default, with the
        /// next order number and a FoldDrawer holding the title and the fresh list that Add fills
        /// from now on. Each part section gets its own Unfolded key, so the same key name can be
        /// used everywhere. The switch is not in its own list and, being bound outside Add, doesn't
        /// raise Version.
        /// </summary>
        private static void BeginFold(string part, Func<string> title = null)
        {
            List<ConfigEntryBase> fold = new List<ConfigEntryBase>();
            // FoldDrawer.For gets the title function when one is given, as for Kept tames and the
            // Hoarstone, and the part's text otherwise. Either way it gets the same list object
            // that is stored on the next line.
            foldUnfolded = bound.Bind(part, "Unfolded", false, part, order--, "Opens and closes this part of the settings in the window. It changes nothing else.", null, title != null ? FoldDrawer.For(title, fold) : FoldDrawer.For(part, fold));
            // Stored after the bind, which is why the switch is not part of its own list.
            foldSettings = fold;
        }

        /// <summary>
        /// Closes the open fold: hands its switch and entries to Folds.Add along with the General
        /// section, then clears both fields. Every BeginFold in this file is followed by one
        /// EndFold before the next BeginFold.
        /// </summary>
        private static void EndFold()
        {
            Folds.Add(foldUnfolded, foldSettings, bound.SectionOf("General"));
            // Clearing both fields keeps a later Add from landing in a closed fold's list, which
            // FoldDrawer and Folds still hold.
            foldUnfolded = null;
            foldSettings = null;
        }
    }
}
