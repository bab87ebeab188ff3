using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using UnityEngine;

namespace DrareVex.Serving
{
    /// <summary>
    /// Answers friends' games in a world this game hosts: each hello is
    /// answered with every module of the pack, whether it is switched on and
    /// the pairs it serves, and the remembered games are answered again when
    /// a module switches on or off. Stands aside while a server kit is in this
    /// game.
    /// </summary>
    internal static class HostPack
    {
        /// <summary>
        /// How many seconds a hello is remembered after it arrived.
        /// </summary>
        internal const float HelloFor = 90f;

        /// <summary>
        /// The most names one game's client may ask the answer under before its
        /// oldest name is left out.
        /// </summary>
        internal const int MostNamesPerGame = 8;

        /// <summary>
        /// Remembered games are answered again at most this often, in seconds.
        /// </summary>
        internal const float AnswerAgainEvery = 1f;

        /// <summary>
        /// The most pairs a hello may say it carries.
        /// </summary>
        internal const int MostSaid = 64;

        /// <summary>
        /// What every reply name a client asks its answer under must start with.
        /// </summary>
        internal const string ReplyPrefix = "modprojects.";

        /// <summary>
        /// The longest a reply name may be.
        /// </summary>
        internal const int LongestReplyName = 100;

        /// <summary>
        /// How often, in seconds, games that left or went quiet are forgotten.
        /// </summary>
        internal const float PruneEvery = 1f;

        private sealed class Served
        {
            internal string Id;
            internal string Version;
            internal Func<bool> On;
            internal Action<Action<string, string>> Pairs;
            internal bool LastOn;
            internal bool ToldFailed;
            internal string DisplayName;
        }

        private sealed class Guest
        {
            /// <summary>
            /// One per name the game's client asked the answer under, oldest
            /// first, as many as MostNamesPerGame; an answer goes to every name
            /// still remembered.
            /// </summary>
            internal readonly List<Hello> Hellos = new List<Hello>();
            internal string Sender = string.Empty;
        }

        private sealed class Hello
        {
            internal string ReplyName;
            internal float At;
        }

        private static readonly List<Served> Modules = new List<Served>();
        private static readonly Dictionary<long, Guest> Known = new Dictionary<long, Guest>();
        private static readonly List<long> forget = new List<long>();
        private static object registeredOn;
        private static bool answering;
        private static bool changePending;
        private static bool toldTaken;
        private static bool toldStandsAside;
        private static bool toldUnreadable;
        private static bool toldError;

        /// <summary>
        /// Whether this game answers remembered games right now.
        /// </summary>
        internal static bool AnswersHere
        {
            // Answering counts only while the router registered on is still the connection the
            // chest pack reports.
            get { return answering && registeredOn != null && registeredOn == Chests.ServerPack.Connection(); }
        }

        private static float answeredAllAt = float.NegativeInfinity;
        private static float prunedAt = float.NegativeInfinity;
        private static int tickedFrame = -1;
        private static long tickSelf;
        private static ZNet tickNet;

        /// <summary>
        /// One delegate is kept for every frame, rather than a new closure each tick.
        /// </summary>
        private static readonly Func<long, bool> StillHere = delegate(long game)
        {
            return (game == tickSelf)
                || ((UnityEngine.Object)tickNet != (UnityEngine.Object)null && tickNet.GetPeer(game) != null);
        };

        /// <summary>
        /// Adds a module to what the answer lists, or replaces the one with the
        /// same id.
        /// </summary>
        internal static void Serve(string id, string version, Func<bool> on, Action<Action<string, string>> pairs, string displayName = null)
        {
            if (string.IsNullOrEmpty(id) || on == null || pairs == null)
            {
                return;
            }
            Served module = new Served
            {
                Id = id,
                Version = version ?? string.Empty,
                On = on,
                Pairs = pairs,
                DisplayName = displayName ?? id
            };
            for (int i = 0; i < Modules.Count; i++)
            {
                if (Modules[i].Id == id)
                {
                    Modules[i] = module;
                    return;
                }
            }
            Modules.Add(module);
        }

        /// <summary>
        /// Marks that what a module serves changed, so remembered games are answered again.
        /// </summary>
        internal static void Changed()
        {
            changePending = true;
        }

        internal static string Number(double value)
        {
            return value.ToString("R", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Called every frame; does its work at most once per frame.
        /// </summary>
        internal static void Tick()
        {
            // Several callers may tick in one frame; the frame count lets only the first do the
            // work.
            if (tickedFrame == UnityEngine.Time.frameCount)
            {
                return;
            }
            tickedFrame = UnityEngine.Time.frameCount;
            try
            {
                ZRoutedRpc router = ZRoutedRpc.instance;
                ZNet net = ZNet.instance;
                if (router == null || (UnityEngine.Object)net == (UnityEngine.Object)null)
                {
                    return;
                }
                // A new router means a new session, so the remembered games and the pending change
                // are reset by Register.
                if (router != registeredOn)
                {
                    Register(router, net);
                }
                bool canPrune = ZDOMan.instance != null;
                // With no ZDOMan there is no session id to tell this game from a peer, so pruning
                // waits until there is one.
                tickSelf = canPrune ? ZDOMan.GetSessionID() : 0L;
                tickNet = net;
                // StillHere reads tickSelf and tickNet, so both are set for this frame just before
                // Turn uses it.
                if (Turn(UnityEngine.Time.realtimeSinceStartup, canPrune, StillHere))
                {
                    AnswerAll(router);
                }
            }
            catch (System.Exception error)
            {
                TellOnce(ref toldError,
                    string.Format("[Your own world] Answering friends' games hit an error, and goes on: {0}", error));
            }
        }

        /// <summary>
        /// What one frame does: forgets games that left, follows the modules'
        /// switches, and says whether every remembered game is to be answered
        /// now.
        /// </summary>
        internal static bool Turn(float now, bool canPrune, Func<long, bool> stillHere)
        {
            if (canPrune && now - prunedAt >= PruneEvery)
            {
                prunedAt = now;
                Prune(now, stillHere);
            }
            // Pruning runs even while not answering, so games remembered before are still
            // forgotten.
            if (!answering)
            {
                return false;
            }
            FollowSwitches();
            // A change seen within AnswerAgainEvery of the last answer stays pending and goes out
            // on a later frame, so rapid switching sends one answer per second at most. For
            // example, changes at 10.2 and 10.5 after an answer at 10.0 are both sent at 11.0.
            if (!changePending || now - answeredAllAt < AnswerAgainEvery)
            {
                return false;
            }
            // The flag is cleared before answering, so a change marked while AnswerAll runs is
            // kept for the next turn.
            changePending = false;
            answeredAllAt = now;
            return true;
        }

        /// <summary>
        /// Takes one hello: remembers its sender and returns the answer, or
        /// null with the problem when it is not to be answered.
        /// </summary>
        internal static ZPackage Received(long sender, ZPackage package, float now, bool fromHere,
            out string replyName, out string from, out string problem, out bool first)
        {
            replyName = null;
            from = null;
            first = false;
            if (!fromHere)
            {
                problem = "it came from no game in this world";
                return null;
            }
            // Pairs in a hello are read only to step past them and check their count; their
            // contents are not used.
            if (!Read(package, out replyName, out from, out problem))
            {
                return null;
            }
            // Read first, so a hello that fails to read is never remembered and the next good one
            // from that game still counts as its first.
            first = !Known.ContainsKey(sender);
            Remember(sender, replyName, from, now);
            return AnswerFor();
        }

        /// <summary>
        /// Reads a hello: its protocol version, the name it asks its answer
        /// under, who sent it, and the pairs it carries.
        /// </summary>
        internal static bool Read(ZPackage package, out string replyName, out string from, out string problem)
        {
            replyName = null;
            from = null;
            problem = null;
            try
            {
                int version = package.ReadInt();
                if (version < 1)
                {
                    problem = string.Format("its protocol is {0}", version);
                    return false;
                }
                replyName = package.ReadString();
                from = package.ReadString() ?? string.Empty;
                int count = package.ReadInt();
                // A count below zero or above MostSaid is refused before looping, so a bad count
                // cannot make it read thousands of strings.
                if (count < 0 || count > MostSaid)
                {
                    problem = string.Format("it says it carries {0} pairs", count);
                    return false;
                }
                for (int i = 0; i < count; i++)
                {
                    package.ReadString();
                    package.ReadString();
                }
            }
            catch (System.Exception error)
            {
                problem = "it couldn't be read (" + error.GetType().Name + ")";
                return false;
            }
            // The reply name is checked after the read, since a hello that ends early has thrown
            // before reaching here.
            if (!ReplyNameOk(replyName))
            {
                problem = "its reply name isn't one of the project's own";
                return false;
            }
            return true;
        }

        /// <summary>
        /// Whether a reply name is used: it carries the prefix, is short enough,
        /// and is not the hello's own name.
        /// </summary>
        internal static bool ReplyNameOk(string replyName)
        {
            return replyName != null
                && replyName.Length <= LongestReplyName
                && replyName.StartsWith(ReplyPrefix, StringComparison.Ordinal)
                && replyName != "modprojects.serverpack.hello";
        }

        /// <summary>
        /// One answer: the name of this build, then every module with its id,
        /// version, whether it is switched on and the pairs it serves. A module
        /// whose switch or pairs throw is listed as off.
        /// </summary>
        internal static ZPackage AnswerFor()
        {
            // The leading 1 is the answer's format version; the pair count is written after the
            // pairs are gathered, so it always matches them.
            ZPackage answer = new ZPackage();
            answer.Write(1);
            answer.Write(HostPack.Name);
            answer.Write(Modules.Count);
            foreach (Served module in Modules)
            {
                List<KeyValuePair<string, string>> pairs = new List<KeyValuePair<string, string>>();
                bool on;
                try
                {
                    on = module.On();
                    if (on)
                    {
                        // Pairs are asked only of modules switched on; an off module is listed
                        // with none.
                        module.Pairs(delegate(string key, string value) { Add(pairs, key, value); });
                    }
                }
                catch (System.Exception error)
                {
                    // Pairs gathered before the throw are dropped, so a failed module always goes
                    // out as off with no pairs.
                    on = false;
                    pairs.Clear();
                    Failed(module, error);
                }
                answer.Write(module.Id);
                answer.Write(module.Version);
                answer.Write(on);
                answer.Write(pairs.Count);
                foreach (KeyValuePair<string, string> pair in pairs)
                {
                    answer.Write(pair.Key);
                    answer.Write(pair.Value);
                }
            }
            return answer;
        }

        /// <summary>
        /// Drops hellos older than HelloFor, and forgets a game with none left
        /// or one that is no longer here.
        /// </summary>
        internal static void Prune(float now, Func<long, bool> stillHere)
        {
            // Keys are collected first and removed after, since a Dictionary may not be changed
            // while it is enumerated.
            forget.Clear();
            foreach (KeyValuePair<long, Guest> guest in Known)
            {
                // A hello aged exactly HelloFor is kept; it goes once it is older.
                guest.Value.Hellos.RemoveAll(delegate(Hello hello) { return now - hello.At > HelloFor; });
                // A null stillHere checks only the ages of the hellos.
                if (guest.Value.Hellos.Count == 0 || (stillHere != null && !stillHere(guest.Key)))
                {
                    forget.Add(guest.Key);
                }
            }
            foreach (long key in forget)
            {
                Known.Remove(key);
            }
        }

        /// <summary>
        /// Remembers what each module is switched to, and that one of them
        /// changed. A module whose switch throws is taken as off.
        /// </summary>
        internal static void FollowSwitches()
        {
            foreach (Served module in Modules)
            {
                bool on;
                try
                {
                    on = module.On();
                }
                catch (System.Exception error)
                {
                    on = false;
                    Failed(module, error);
                }
                // LastOn starts false, so a module that is on when first followed counts as a
                // change.
                if (on != module.LastOn)
                {
                    module.LastOn = on;
                    changePending = true;
                }
            }
        }

        internal static void Forget()
        {
            Known.Clear();
            changePending = false;
        }

        /// <summary>
        /// How many games are remembered right now.
        /// </summary>
        internal static int GamesKnown
        {
            get { return Known.Count; }
        }

        /// <summary>
        /// Every reply name a game is remembered under right now, oldest first.
        /// </summary>
        internal static IList<string> ReplyNamesOf(long game)
        {
            Guest guest;
            if (!Known.TryGetValue(game, out guest))
            {
                return new List<string>();
            }
            return guest.Hellos.ConvertAll(delegate(Hello hello) { return hello.ReplyName; });
        }

        internal static void AnsweringForHarness(bool on)
        {
            answering = on;
        }

        /// <summary>
        /// Every remembered game and pending change belongs to the old router, so they are cleared
        /// before anything else, even when this game won't answer.
        /// </summary>
        private static void Register(ZRoutedRpc router, ZNet net)
        {
            Known.Clear();
            changePending = false;
            registeredOn = router;
            answering = false;
            // A dedicated or non-hosting game registers nothing; registeredOn is still set so this
            // is not tried again every frame.
            if (!net.IsServer() || !ServerHalves.OwnWorld)
            {
                return;
            }
            if (ServerHalves.KitHere)
            {
                TellOnce(ref toldStandsAside,
                    "[Your own world] " + ServerHalves.Names + " " + ServerHalves.Are + " in this game and answer"
                    + (ServerHalves.Are == "is" ? "s" : string.Empty)
                    + " friends' games in the worlds it runs; Nap Time and World Settings serve nothing there themselves (the line under each one's Enabled switch in the settings window says what applies). Said once.",
                    false);
                return;
            }
            try
            {
                router.Register<ZPackage>("modprojects.serverpack.hello", OnHello);
                answering = true;
                // Reads the switches once to set LastOn, then drops the change this marks, so
                // registering sends nothing of itself.
                FollowSwitches();
                changePending = false;
            }
            catch (ArgumentException)
            {
                TellOnce(ref toldTaken,
                    "[Your own world] " + Name + ": another plugin already answers friends' games in the worlds this game runs (another of telsalix's QoL Pack's mods installed on its own), so this one's naps or day don't reach them. Install telsalix's QoL Pack in place of the separate mods. Said once.");
            }
        }

        private static void OnHello(long sender, ZPackage package)
        {
            try
            {
                long self = ZDOMan.instance != null ? ZDOMan.GetSessionID() : 0L;
                bool fromHere = sender == self
                    || ((UnityEngine.Object)ZNet.instance != (UnityEngine.Object)null && ZNet.instance.GetPeer(sender) != null);
                string replyName;
                string from;
                string problem;
                bool first;
                ZPackage answer = Received(sender, package, UnityEngine.Time.realtimeSinceStartup, fromHere,
                    out replyName, out from, out problem, out first);
                if (answer == null)
                {
                    TellOnce(ref toldUnreadable, "[Your own world] A hello from " + Who(sender) + " was ignored: " + problem + ". Said once.");
                    return;
                }
                Send(sender, replyName, answer);
                if (first)
                {
                    Info("[Your own world] " + Who(sender) + " runs " + Cut(from, 80) + ": answered with " + Listed() + ".");
                }
            }
            catch (System.Exception error)
            {
                TellOnce(ref toldError,
                    string.Format("[Your own world] Answering friends' games hit an error, and goes on: {0}", error));
            }
        }

        /// <summary>
        /// Targets are gathered before anything is sent, and the answer is built once and shared by
        /// every reply name.
        /// </summary>
        private static void AnswerAll(ZRoutedRpc router)
        {
            List<KeyValuePair<long, string>> targets = new List<KeyValuePair<long, string>>();
            foreach (KeyValuePair<long, Guest> guest in Known)
            {
                foreach (Hello hello in guest.Value.Hellos)
                {
                    targets.Add(new KeyValuePair<long, string>(guest.Key, hello.ReplyName));
                }
            }
            // With nobody to answer, AnswerFor and its calls into the modules are skipped.
            if (targets.Count == 0)
            {
                return;
            }
            ZPackage answer = AnswerFor();
            foreach (KeyValuePair<long, string> target in targets)
            {
                Send(target.Key, target.Value, answer);
            }
        }

        private static void Send(long game, string replyName, ZPackage answer)
        {
            ZRoutedRpc router = ZRoutedRpc.instance;
            // Reply names are checked again at sending, since Remember stores whatever Received
            // passes it.
            if (ReplyNameOk(replyName) && router != null)
            {
                router.InvokeRoutedRPC(game, replyName, new object[] { answer });
            }
        }

        private static void Remember(long sender, string replyName, string from, float now)
        {
            Guest guest;
            if (!Known.TryGetValue(sender, out guest))
            {
                Known[sender] = guest = new Guest();
            }
            // A name asked again moves to the end with its new time. A new name past
            // MostNamesPerGame drops the oldest, so a ninth name drops the first.
            int at = guest.Hellos.FindIndex(delegate(Hello hello) { return hello.ReplyName == replyName; });
            if (at >= 0)
            {
                guest.Hellos.RemoveAt(at);
            }
            else if (guest.Hellos.Count >= MostNamesPerGame)
            {
                guest.Hellos.RemoveAt(0);
            }
            guest.Hellos.Add(new Hello { ReplyName = replyName, At = now });
            // The sender's text is replaced by that of its latest hello.
            guest.Sender = from ?? string.Empty;
        }

        /// <summary>
        /// Only the first failure of each module is written; later ones are still counted as off
        /// but stay silent.
        /// </summary>
        private static void Failed(Served module, System.Exception error)
        {
            if (module.ToldFailed)
            {
                return;
            }
            module.ToldFailed = true;
            Warning(string.Format(
                "[Your own world] {0} (answering friends' games as {1}) couldn't say what it serves, so they hear it as off: {2}: {3}. Said once.",
                module.DisplayName, module.Id, error.GetType().Name, error.Message));
        }

        /// <summary>
        /// A null key is skipped and a null value becomes empty. A repeated key keeps its first
        /// place and takes the last value, so "a"=1, "b"=2, "a"=3 gives a=3, b=2.
        /// </summary>
        private static void Add(List<KeyValuePair<string, string>> pairs, string key, string value)
        {
            if (key == null)
            {
                return;
            }
            KeyValuePair<string, string> pair = new KeyValuePair<string, string>(key, value ?? string.Empty);
            int at = pairs.FindIndex(delegate(KeyValuePair<string, string> each) { return each.Key == key; });
            if (at >= 0)
            {
                pairs[at] = pair;
            }
            else
            {
                pairs.Add(pair);
            }
        }

        private static string name;

        /// <summary>
        /// The name and version of the plugin this code is built into, read
        /// once, with the assembly's own name and version as the fallback.
        /// </summary>
        internal static string Name
        {
            get
            {
                // The name is built once and kept; a failure while reading the loaded plugins
                // falls back to the assembly's own name and version.
                if (name != null)
                {
                    return name;
                }
                string id = null;
                try
                {
                    foreach (PluginInfo info in Chainloader.PluginInfos.Values)
                    {
                        // The plugin found is the one whose assembly is the one holding this code.
                        if (info?.Instance != null && info.Instance.GetType().Assembly == typeof(HostPack).Assembly && info.Metadata != null)
                        {
                            id = string.Format("{0} {1}", info.Metadata.Name, info.Metadata.Version);
                            break;
                        }
                    }
                }
                catch (System.Exception)
                {
                }
                if (id == null)
                {
                    AssemblyName built = typeof(HostPack).Assembly.GetName();
                    id = string.Format("{0} {1}", built.Name, built.Version);
                }
                name = id + " in the host's game";
                return name;
            }
        }

        /// <summary>
        /// Only for the log: a module whose switch throws is shown as off, without a warning.
        /// </summary>
        private static string Listed()
        {
            List<string> listed = new List<string>();
            foreach (Served module in Modules)
            {
                bool on;
                try
                {
                    on = module.On();
                }
                catch (System.Exception)
                {
                    on = false;
                }
                listed.Add(module.Id + " " + module.Version + " (" + (on ? "on" : "off") + ")");
            }
            if (listed.Count <= 0)
            {
                return "no modules";
            }
            return string.Join(", ", listed.ToArray());
        }

        private static string Who(long game)
        {
            ZNetPeer peer = (UnityEngine.Object)ZNet.instance != (UnityEngine.Object)null ? ZNet.instance.GetPeer(game) : null;
            if (peer == null || string.IsNullOrEmpty(peer.m_playerName))
            {
                return string.Format("game {0}", game);
            }
            return string.Format("{0} ({1})", peer.m_playerName, game);
        }

        internal static string Cut(string text, int most = 80)
        {
            if (text == null)
            {
                return string.Empty;
            }
            if (text.Length > most)
            {
                return text.Substring(0, most) + "...";
            }
            return text;
        }

        /// <summary>
        /// Each flag makes its message print at most once for as long as the game runs.
        /// </summary>
        private static void TellOnce(ref bool told, string message, bool warning = true)
        {
            if (told)
            {
                return;
            }
            told = true;
            (warning ? Warning : Info)(message);
        }

        /// <summary>
        /// Both are fields so another logger can be put in their place.
        /// </summary>
        internal static Action<string> Info = delegate(string text) { ZLog.Log((object)text); };
        internal static Action<string> Warning = delegate(string text) { ZLog.LogWarning((object)text); };
    }

    /// <summary>
    /// Whether this game hosts its own world, and whether a server kit - a
    /// plugin whose assembly holds the kit's handshake type - is in this game,
    /// with the names of such plugins.
    /// </summary>
    internal static class ServerHalves
    {
        internal const string KitHandshake = "ServerSideQoLPack.Kit.Handshake";

        /// <summary>Whether this game hosts its own world, not as a dedicated server.</summary>
        internal static bool OwnWorld
        {
            get
            {
                ZNet net = ZNet.instance;
                // Batch mode counts as not hosting one's own world, like a dedicated server.
                return net != null && net.IsServer() && !net.IsDedicated()
                    && !UnityEngine.Application.isBatchMode;
            }
        }

        /// <summary>Whether a server kit is in this game.</summary>
        internal static bool KitHere
        {
            get
            {
                Look();
                return Kits.Count > 0;
            }
        }

        /// <summary>
        /// The kit plugins' names and versions joined into one phrase, or the
        /// empty string when there are none.
        /// </summary>
        internal static string Names
        {
            get
            {
                Look();
                // Names reads "A", "A and B", or "A, B and C".
                if (NamesFound.Count <= 1)
                {
                    return NamesFound.Count == 1 ? NamesFound[0] : string.Empty;
                }
                return string.Join(", ", NamesFound.GetRange(0, NamesFound.Count - 1).ToArray())
                    + " and " + NamesFound[NamesFound.Count - 1];
            }
        }

        /// <summary>"is" or "are" to go with Names.</summary>
        internal static string Are
        {
            get
            {
                Look();
                return NamesFound.Count > 1 ? "are" : "is";
            }
        }

        /// <summary>
        /// A type by its full name in whichever kit's assembly holds it; null
        /// when none does.
        /// </summary>
        internal static Type Find(string fullName)
        {
            Look();
            foreach (Assembly assembly in Kits)
            {
                try
                {
                    Type found = assembly.GetType(fullName, false);
                    if (found != null)
                    {
                        return found;
                    }
                }
                catch (System.Exception)
                {
                }
            }
            return null;
        }

        /// <summary>
        /// Starting at -1 makes the first Look always search.
        /// </summary>
        private static int lookedAt = -1;

        private static readonly List<Assembly> Kits = new List<Assembly>();

        private static readonly List<string> NamesFound = new List<string>();

        /// <summary>
        /// Finds every loaded plugin's assembly that holds the kit's handshake
        /// type; cached while the number of loaded plugins stays the same.
        /// </summary>
        private static void Look()
        {
            // The search runs again whenever the number of loaded plugins changes; a change of
            // which plugins load with the same count is not seen.
            try
            {
                int count = Chainloader.PluginInfos.Count;
                if (count == lookedAt)
                {
                    return;
                }
                lookedAt = count;
                Kits.Clear();
                NamesFound.Clear();
                foreach (PluginInfo info in Chainloader.PluginInfos.Values)
                {
                    Assembly assembly = info?.Instance?.GetType().Assembly;
                    // This pack's own assembly is never counted as a kit, and an assembly behind
                    // several plugins is counted once.
                    if (assembly == null || assembly == typeof(ServerHalves).Assembly || Kits.Contains(assembly))
                    {
                        continue;
                    }
                    bool isKit;
                    try
                    {
                        isKit = assembly.GetType(KitHandshake, false) != null;
                    }
                    catch (System.Exception)
                    {
                        isKit = false;
                    }
                    if (isKit)
                    {
                        Kits.Add(assembly);
                        NamesFound.Add(info.Metadata != null
                            ? string.Format("{0} {1}", info.Metadata.Name, info.Metadata.Version)
                            : assembly.GetName().Name);
                    }
                }
            }
            catch (System.Exception)
            {
            }
        }
    }

    /// <summary>
    /// Where a module stands as far as the world's host says, and the
    /// settings window's switch that shows it.
    /// </summary>
    internal static class Where
    {
        /// <summary>Seconds after the first hello past which no answer is taken
        /// as none coming.</summary>
        internal const float AnswerMayCome = 10f;

        private const string ManagerGuid = "_shudnal.ConfigurationManager";

        /// <summary>Past this many remembered switch lines, the list is cleared.</summary>
        private const int MostKept = 64;

        private static readonly Dictionary<ConfigEntryBase, string> Lines =
            new Dictionary<ConfigEntryBase, string>();

        private static readonly HashSet<ConfigEntryBase> Broken =
            new HashSet<ConfigEntryBase>();

        private static readonly HashSet<ConfigEntryBase> Plain =
            new HashSet<ConfigEntryBase>();

        private static int clearedFrame = -1;

        private static GUIStyle note;
        private static GUISkin noteFor;

        private static bool lookedForManager;
        private static Func<bool, GUIStyle> managerToggle;
        private static ConfigEntry<string> enabledText;
        private static ConfigEntry<string> disabledText;
        private static ConfigEntry<Color> widgetColour;
        private static ConfigEntry<Color> enabledColour;

        /// <summary>Where the module stands right now.</summary>
        internal static Place Now(string serverModuleId)
        {
            ZNet net = ZNet.instance;
            if (net == null)
            {
                return Place.NoWorld;
            }
            if (net.IsServer())
            {
                if (!ServerHalves.OwnWorld)
                {
                    return Place.NoWorld;
                }
                return Decide(true, true, ServerHalves.KitHere, HostPack.AnswersHere, false, false, float.NaN);
            }
            // Negative infinity means no hello has been sent yet, which Decide takes as still
            // asking.
            float heardAt = Chests.ServerPack.FirstSaidAt;
            float since = float.IsNegativeInfinity(heardAt)
                ? float.NaN
                : UnityEngine.Time.realtimeSinceStartup - heardAt;
            return Decide(true, false, false, false,
                Chests.ServerPack.Answered, Chests.ServerPack.Runs(serverModuleId), since);
        }

        /// <summary>The decision Now makes, over what it read.</summary>
        internal static Place Decide(bool inWorld, bool serves, bool kitHere, bool answersHere,
            bool answered, bool runs, float sinceFirstHello)
        {
            if (!inWorld)
            {
                return Place.NoWorld;
            }
            // A serving host checks the kit first: with a kit here it never answers, whatever
            // answersHere says.
            if (serves)
            {
                return kitHere ? Place.OwnServerHalf : (answersHere ? Place.Own : Place.OwnUnheard);
            }
            if (answered)
            {
                return runs ? Place.ServerRuns : Place.ServerWithout;
            }
            // No answer counts as none coming only once AnswerMayCome seconds have passed since
            // the first hello; NaN, meaning no hello yet, always gives Asking.
            return (float.IsNaN(sinceFirstHello) || sinceFirstHello < AnswerMayCome)
                ? Place.Asking : Place.NoAnswer;
        }

        /// <summary>
        /// The module's on/off switch, drawn with the settings manager's
        /// toggle style and colours, and under it the line the caller gives.
        /// A switch whose line or drawing fails is drawn plainly from then on.
        /// </summary>
        internal static void DrawSwitch(ConfigEntryBase entry, Func<string> line, Action<string> warn)
        {
            if (entry == null)
            {
                return;
            }
            // The line is asked again only in the Layout pass, and a switch that broke turns
            // plain there, so Layout and Repaint lay out the same controls.
            bool layout = Event.current.type == EventType.Layout;
            if (layout)
            {
                if (Broken.Contains(entry))
                {
                    Plain.Add(entry);
                }
                // Clearing at most once per frame keeps every switch drawn later in the same
                // Layout pass from clearing its fresh line again.
                if (Lines.Count > MostKept && UnityEngine.Time.frameCount != clearedFrame)
                {
                    clearedFrame = UnityEngine.Time.frameCount;
                    Lines.Clear();
                }
            }
            if (Plain.Contains(entry))
            {
                PlainSwitch(entry);
                return;
            }
            bool shown = false;
            try
            {
                // The line is asked in the Layout pass and remembered, so the
                // Repaint pass draws the same text.
                if (layout || !Lines.ContainsKey(entry))
                {
                    string fresh;
                    try
                    {
                        fresh = line != null ? line() : null;
                    }
                    catch (System.Exception asking)
                    {
                        fresh = string.Empty;
                        Broken.Add(entry);
                        if (warn != null)
                        {
                            warn("The line under \"" + entry.Definition.Key + "\" in the settings window failed ("
                                + asking.GetType().Name + ": " + asking.Message
                                + "); the switch shows without it from now on, and works as before.");
                        }
                    }
                    Lines[entry] = fresh ?? string.Empty;
                }
                string said;
                Lines.TryGetValue(entry, out said);
                GUILayout.BeginVertical();
                shown = true;
                // A value that isn't a bool is drawn as off.
                bool on = entry.BoxedValue is bool && (bool)entry.BoxedValue;
                bool switchedOn = Switch(entry, on);
                if (!string.IsNullOrEmpty(said))
                {
                    Color colour = GUI.contentColor;
                    GUI.contentColor = new Color(colour.r, colour.g, colour.b, colour.a * 0.75f);
                    GUILayout.Label(said, Note(), GUILayout.MinWidth(40f), GUILayout.ExpandWidth(true));
                    GUI.contentColor = colour;
                }
                GUILayout.EndVertical();
                shown = false;
                // The value is set only after EndVertical, so an exception from its change
                // handlers is reported with the group already closed.
                if (switchedOn != on)
                {
                    entry.BoxedValue = switchedOn;
                }
            }
            catch (ExitGUIException)
            {
                throw;
            }
            catch (System.Exception failure)
            {
                // A failure between BeginVertical and EndVertical would leave the layout group
                // open and unbalance everything drawn after it.
                if (shown)
                {
                    try
                    {
                        GUILayout.EndVertical();
                    }
                    catch (System.Exception)
                    {
                    }
                }
                Broken.Add(entry);
                if (warn != null)
                {
                    warn("The switch \"" + entry.Definition.Key + "\" in the settings window failed to draw ("
                        + failure.GetType().Name + ": " + failure.Message
                        + "); it shows plainly from now on, and works as before.");
                }
            }
        }

        private static void PlainSwitch(ConfigEntryBase entry)
        {
            bool on = entry.BoxedValue is bool && (bool)entry.BoxedValue;
            bool switched = GUILayout.Toggle(on, on ? "Enabled" : "Disabled", GUILayout.ExpandWidth(true));
            if (switched != on)
            {
                entry.BoxedValue = switched;
            }
        }

        /// <summary>
        /// The switch, drawn the way the settings manager draws its boolean
        /// toggles when its style, labels and colours can be read, else as an
        /// ordinary toggle.
        /// </summary>
        private static bool Switch(ConfigEntryBase entry, bool on)
        {
            LookForManager();
            // The manager's toggle style depends on whether the value equals the entry's default.
            bool atDefault = entry.DefaultValue is bool && (bool)entry.DefaultValue == on;
            GUIStyle toggle = null;
            try
            {
                // A style getter that throws once is dropped, and the switch is drawn as an
                // ordinary toggle from then on.
                toggle = managerToggle?.Invoke(atDefault);
            }
            catch (System.Exception)
            {
                managerToggle = null;
            }
            string label = on ? (enabledText?.Value ?? "Enabled") : (disabledText?.Value ?? "Disabled");
            Color content = GUI.contentColor;
            if (toggle != null)
            {
                // White content is set only with the manager's style, matching how the manager
                // draws its toggles.
                GUI.contentColor = Color.white;
            }
            Color background = GUI.backgroundColor;
            if (widgetColour != null)
            {
                GUI.backgroundColor = widgetColour.Value;
            }
            Color widget = GUI.backgroundColor;
            if (on && enabledColour != null)
            {
                GUI.backgroundColor = enabledColour.Value;
            }
            bool clicked = toggle != null
                ? GUILayout.Toggle(on, label, toggle, GUILayout.ExpandWidth(true))
                : GUILayout.Toggle(on, label, GUILayout.ExpandWidth(true));
            // Restores the widget colour, not the caller's, when the manager's colour was applied;
            // otherwise the background the caller had.
            GUI.backgroundColor = widgetColour != null ? widget : background;
            GUI.contentColor = content;
            return clicked;
        }

        /// <summary>
        /// The settings manager's toggle style, on/off labels and colours,
        /// looked for once; whatever cannot be read stays unset.
        /// </summary>
        private static void LookForManager()
        {
            if (lookedForManager)
            {
                return;
            }
            // Set before trying, so a manager missing or unreadable is looked for only once per
            // run.
            lookedForManager = true;
            try
            {
                if (!Chainloader.PluginInfos.TryGetValue(ManagerGuid, out PluginInfo info)
                    || info?.Instance == null)
                {
                    return;
                }
                Assembly assembly = info.Instance.GetType().Assembly;
                Type styles = assembly.GetType("ConfigurationManager.ConfigurationManagerStyles", false);
                MethodInfo toggle = styles?.GetMethod("GetToggleStyle", BindingFlags.Public | BindingFlags.Static,
                    null, new Type[] { typeof(bool) }, null);
                if (toggle != null && toggle.ReturnType == typeof(GUIStyle))
                {
                    managerToggle = delegate(bool atDefault)
                    {
                        return toggle.Invoke(null, new object[] { atDefault }) as GUIStyle;
                    };
                }
                Type owner = assembly.GetType("ConfigurationManager.ConfigurationManager", false);
                enabledText = Field<ConfigEntry<string>>(owner, "_enabledText");
                disabledText = Field<ConfigEntry<string>>(owner, "_disabledText");
                widgetColour = Field<ConfigEntry<Color>>(owner, "_widgetBackgroundColor");
                enabledColour = Field<ConfigEntry<Color>>(owner, "_enabledBackgroundColor");
            }
            catch (System.Exception)
            {
                managerToggle = null;
            }
        }

        private static T Field<T>(Type type, string name) where T : class
        {
            // Each field is read on its own; one missing or of another type leaves only that
            // setting unset.
            return type?.GetField(name, BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)?.GetValue(null) as T;
        }

        /// <summary>
        /// The style of the line under a switch: the current skin's label,
        /// wrapped and in italics, at the label's font size.
        /// </summary>
        private static GUIStyle Note()
        {
            // The style is remade whenever the skin changes, and its font size is taken from the
            // current label every call.
            if (note == null || noteFor != GUI.skin)
            {
                noteFor = GUI.skin;
                note = new GUIStyle(GUI.skin.label) { wordWrap = true, fontStyle = FontStyle.Italic };
            }
            note.fontSize = GUI.skin.label.fontSize;
            return note;
        }
    }
}
