// A small working replacement for the BepInEx loader: the plug-in attributes, BaseUnityPlugin, the paths, the
// log sources, and the chainloader that finds the [BepInPlugin] classes of an assembly, records a PluginInfo
// for each and creates each plug-in on its own GameObject, as the loader does at game start.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = System.Version.TryParse(Version, out Version v) ? v : null;
        }
        public string GUID { get; protected set; }
        public string Name { get; protected set; }
        public Version Version { get; protected set; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        [Flags]
        public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }
        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency)
        {
            this.DependencyGUID = DependencyGUID;
            this.Flags = Flags;
        }
        public string DependencyGUID { get; }
        public DependencyFlags Flags { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInIncompatibility : Attribute
    {
        public BepInIncompatibility(string IncompatibilityGUID) => this.IncompatibilityGUID = IncompatibilityGUID;
        public string IncompatibilityGUID { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInProcess : Attribute
    {
        public BepInProcess(string ProcessName) => this.ProcessName = ProcessName;
        public string ProcessName { get; }
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public IEnumerable<BepInDependency> Dependencies { get; internal set; } = new BepInDependency[0];
        public string Location { get; internal set; }
        public BaseUnityPlugin Instance { get; internal set; }
        public string TypeName { get; internal set; }

        /// <summary>Made by a test to stand for another mod that is installed.</summary>
        public PluginInfo(BepInPlugin metadata, BaseUnityPlugin instance = null, string location = null)
        {
            Metadata = metadata;
            Instance = instance;
            Location = location;
        }
        internal PluginInfo() { }
        public override string ToString() => Metadata.Name + " " + Metadata.Version;
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            Type type = GetType();
            BepInPlugin metadata = type.GetCustomAttribute<BepInPlugin>() ?? throw new InvalidOperationException("Can't create an instance of " + type.FullName + " because it is missing the BepInPlugin attribute");
            Info = Chainloader.PluginInfos.TryGetValue(metadata.GUID, out PluginInfo info) && info.TypeName == type.FullName
                ? info
                : new PluginInfo { Metadata = metadata, TypeName = type.FullName, Location = type.Assembly.Location };
            Info.Instance = this;
            Logger = BepInEx.Logging.Logger.CreateLogSource(metadata.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, metadata.GUID + ".cfg"), false, metadata);
        }
        public PluginInfo Info { get; }
        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }

    public static class Paths
    {
        private static string root = Path.Combine(Path.GetTempPath(), "BepInEx");
        /// <summary>Where the loader's folder is; a host or a test points it at a folder of its own.</summary>
        public static string BepInExRootPath { get => root; set => root = value; }
        public static string ConfigPath => Path.Combine(root, "config");
        public static string PluginPath => Path.Combine(root, "plugins");
        public static string GameRootPath => Path.GetDirectoryName(root);
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();
        public static List<BaseUnityPlugin> Plugins => PluginInfos.Values.Select(p => p.Instance).Where(p => p != null).ToList();
        public static GameObject ManagerObject { get; private set; }

        /// <summary>
        /// Finds the plug-in classes of <paramref name="assembly"/>, records each one's PluginInfo, then creates
        /// each on the loader's GameObject, as the loader does when the game starts.
        /// </summary>
        public static List<BaseUnityPlugin> Start(Assembly assembly)
        {
            if (ManagerObject == null)
            {
                ManagerObject = new GameObject("BepInEx_Manager");
                UnityEngine.Object.DontDestroyOnLoad(ManagerObject);
            }
            List<Type> types = assembly.GetTypes().Where(t => !t.IsAbstract && typeof(BaseUnityPlugin).IsAssignableFrom(t) && t.GetCustomAttribute<BepInPlugin>() != null).ToList();
            foreach (Type type in types)
            {
                BepInPlugin metadata = type.GetCustomAttribute<BepInPlugin>();
                PluginInfos[metadata.GUID] = new PluginInfo
                {
                    Metadata = metadata,
                    TypeName = type.FullName,
                    Location = assembly.Location,
                    Dependencies = type.GetCustomAttributes<BepInDependency>().ToList(),
                };
            }
            List<BaseUnityPlugin> made = new List<BaseUnityPlugin>();
            foreach (Type type in types)
            {
                Logging.Logger.CreateLogSource("BepInEx").LogInfo("Loading [" + type.GetCustomAttribute<BepInPlugin>().Name + " " + type.GetCustomAttribute<BepInPlugin>().Version + "]");
                made.Add((BaseUnityPlugin)ManagerObject.AddComponent(type));
            }
            return made;
        }

        /// <summary>Forgets every plug-in and destroys the loader's object, so a test can start again.</summary>
        public static void Reset()
        {
            PluginInfos.Clear();
            if (ManagerObject != null) UnityEngine.Object.Destroy(ManagerObject);
            ManagerObject = null;
        }
    }
}

namespace BepInEx.Logging
{
    [Flags]
    public enum LogLevel { None = 0, Fatal = 1, Error = 2, Warning = 4, Message = 8, Info = 16, Debug = 32, All = 63 }

    public class ManualLogSource
    {
        public ManualLogSource(string sourceName) => SourceName = sourceName;
        public string SourceName { get; }
        public void Log(LogLevel level, object data) => Logger.Write(level, SourceName, data);
        public void LogFatal(object data) => Log(LogLevel.Fatal, data);
        public void LogError(object data) => Log(LogLevel.Error, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogMessage(object data) => Log(LogLevel.Message, data);
        public void LogInfo(object data) => Log(LogLevel.Info, data);
        public void LogDebug(object data) => Log(LogLevel.Debug, data);
    }

    public static class Logger
    {
        /// <summary>Every line logged through any source, as "[Level:Source] text", for a host or test to read.</summary>
        public static readonly List<string> Lines = new List<string>();
        /// <summary>Whether lines are printed to the console as well.</summary>
        public static bool Echo = true;
        public static ManualLogSource CreateLogSource(string sourceName) => new ManualLogSource(sourceName);
        internal static void Write(LogLevel level, string source, object data)
        {
            string line = "[" + level + ":" + source + "] " + data;
            lock (Lines) Lines.Add(line);
            if (Echo) Console.WriteLine(line);
        }
    }
}

namespace HarmonyLib
{
    /// <summary>
    /// The loader's Harmony (HarmonyX) undoes an instance's own patches with UnpatchSelf; the Harmony package in the
    /// build has no such member, so this stands in for it.
    /// </summary>
    public static class HarmonyXExtensions
    {
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}
