using System;
using System.Collections.Generic;
using UnityEngine;

namespace DrareVex.Chests
{
    /// <summary>
    /// This game's side of the server pack's hello: on a server, it says hello with the pairs the mods say
    /// about themselves, and keeps the server's answer (each module it runs, whether it is on, and the pairs it
    /// serves). The hello goes again when what the mods say changes.
    /// </summary>
    internal static class ServerPack
    {
        internal const string HelloRpc = "modprojects.serverpack.hello";
        /// <summary>The name the answer is asked under; the server answers only names of the project's own.</summary>
        internal const string ReplyRpc = "modprojects.drarevex.serverpack";
        internal const int Protocol = 1;
        /// <summary>The hello goes again at most this often, in seconds, when what the mods say changed.</summary>
        internal const float SayAgainEvery = 1f;

        private sealed class Module
        {
            internal string Version;
            internal bool On;
            internal readonly Dictionary<string, string> Pairs = new Dictionary<string, string>();
        }

        private static readonly List<KeyValuePair<string, Func<string>>> Said = new List<KeyValuePair<string, Func<string>>>();
        private static readonly Dictionary<string, Module> Modules = new Dictionary<string, Module>();
        private static ZRoutedRpc registeredOn;
        private static string lastSaid;
        private static float saidAt = float.NegativeInfinity;

        /// <summary>Whether the server answered the hello on this connection.</summary>
        internal static bool Answered { get; private set; }

        /// <summary>When the first hello on this connection went, in real seconds; negative infinity before.</summary>
        internal static float FirstSaidAt { get; private set; } = float.NegativeInfinity;

        /// <summary>Adds a pair the hello carries, its value read each time the hello is made; a key said again takes the new reading.</summary>
        internal static void Say(string key, Func<string> value)
        {
            if (string.IsNullOrEmpty(key) || value == null) return;
            int at = Said.FindIndex(each => each.Key == key);
            KeyValuePair<string, Func<string>> pair = new KeyValuePair<string, Func<string>>(key, value);
            if (at >= 0) Said[at] = pair;
            else Said.Add(pair);
        }

        /// <summary>The connection the answers come on: the game's message router while in a world.</summary>
        internal static object Connection() => ZRoutedRpc.instance;

        /// <summary>The server's id on this connection, 0 where this game hosts or has no server.</summary>
        internal static long ServerId()
        {
            ZNetPeer server = ZNet.instance != null ? ZNet.instance.GetServerPeer() : null;
            return server != null ? server.m_uid : 0L;
        }

        /// <summary>Whether the server's answer lists the module as running and on.</summary>
        internal static bool Runs(string moduleId) => Answered && moduleId != null && Modules.TryGetValue(moduleId, out Module module) && module.On;

        /// <summary>A pair the server serves for the module; null where it serves none.</summary>
        internal static string Value(string moduleId, string key)
        {
            if (!Runs(moduleId) || key == null) return null;
            return Modules[moduleId].Pairs.TryGetValue(key, out string value) ? value : null;
        }

        private static int tickedFrame = -1;

        /// <summary>Says hello on a new connection, and again when what the mods say changed. Called every frame, by
        /// several callers; does its work at most once a frame.</summary>
        internal static void Tick()
        {
            if (tickedFrame == Time.frameCount) return;
            tickedFrame = Time.frameCount;
            ZRoutedRpc router = ZRoutedRpc.instance;
            ZNet net = ZNet.instance;
            if (router != registeredOn)
            {
                registeredOn = router;
                Forget();
                if (router != null) router.Register<ZPackage>(ReplyRpc, OnAnswer);
            }
            if (router == null || net == null || net.IsServer() || ServerId() == 0L) return;
            float now = Time.realtimeSinceStartup;
            string saying = Pairs(out List<KeyValuePair<string, string>> pairs);
            if (saying == lastSaid || now - saidAt < SayAgainEvery) return;
            lastSaid = saying;
            saidAt = now;
            if (float.IsNegativeInfinity(FirstSaidAt)) FirstSaidAt = now;
            ZPackage hello = new ZPackage();
            hello.Write(Protocol);
            hello.Write(ReplyRpc);
            hello.Write(Serving.HostPack.Name.Replace(" in the host's game", string.Empty));
            hello.Write(pairs.Count);
            foreach (KeyValuePair<string, string> pair in pairs)
            {
                hello.Write(pair.Key);
                hello.Write(pair.Value);
            }
            router.InvokeRoutedRPC(ServerId(), HelloRpc, hello);
        }

        /// <summary>What the mods say now, and the same as one line to tell a change by.</summary>
        private static string Pairs(out List<KeyValuePair<string, string>> pairs)
        {
            pairs = new List<KeyValuePair<string, string>>();
            System.Text.StringBuilder line = new System.Text.StringBuilder();
            foreach (KeyValuePair<string, Func<string>> each in Said)
            {
                string value;
                try { value = each.Value() ?? string.Empty; }
                catch (Exception) { value = string.Empty; }
                pairs.Add(new KeyValuePair<string, string>(each.Key, value));
                line.Append(each.Key).Append('\n').Append(value).Append('\n');
            }
            return line.ToString();
        }

        /// <summary>Reads the server's answer: its name, then each module with its version, switch and pairs.</summary>
        private static void OnAnswer(long sender, ZPackage answer)
        {
            if (sender != ServerId()) return;
            try
            {
                if (answer.ReadInt() < 1) return;
                answer.ReadString();   // the server pack's name and version
                int count = answer.ReadInt();
                Dictionary<string, Module> read = new Dictionary<string, Module>();
                for (int i = 0; i < count; i++)
                {
                    string id = answer.ReadString();
                    Module module = new Module { Version = answer.ReadString(), On = answer.ReadBool() };
                    int pairs = answer.ReadInt();
                    for (int p = 0; p < pairs; p++) module.Pairs[answer.ReadString()] = answer.ReadString();
                    read[id] = module;
                }
                Modules.Clear();
                foreach (KeyValuePair<string, Module> each in read) Modules[each.Key] = each.Value;
                Answered = true;
            }
            catch (Exception error)
            {
                ZLog.LogWarning("[QoL Mods chest service] The server's answer couldn't be read, and is left out: " + error.Message);
            }
        }

        private static void Forget()
        {
            Modules.Clear();
            Answered = false;
            FirstSaidAt = float.NegativeInfinity;
            lastSaid = null;
            saidAt = float.NegativeInfinity;
        }
    }
}
