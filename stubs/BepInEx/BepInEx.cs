// Stand-in for BepInEx's plug-in base, attributes, paths and chainloader (not the real loader): a plug-in gets its
// config file under ./BepInEx/config of the working folder and a log source named after it.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public partial class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = System.Version.TryParse(Version, out System.Version v) ? v : new System.Version(0, 0);
        }
        public string GUID { get; protected set; }
        public string Name { get; protected set; }
        public System.Version Version { get; protected set; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public partial class BepInDependency : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public partial class BepInProcess : Attribute
    {
    }

    public partial class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public IEnumerable<BepInProcess> Processes { get; internal set; } = new BepInProcess[0];
        public IEnumerable<BepInDependency> Dependencies { get; internal set; } = new BepInDependency[0];
        public BaseUnityPlugin Instance { get; internal set; }
        public string Location { get; internal set; }
        public override string ToString() => Metadata != null ? Metadata.Name + " " + Metadata.Version : base.ToString();
    }

    public static partial class Paths
    {
        /// <summary>
        /// The working folder stands for the game's root here, while BepInEx itself takes this path
        /// from the folder of the game executable it was started for, whatever the working folder
        /// is.
        /// </summary>
        public static string GameRootPath => Directory.GetCurrentDirectory();
        public static string BepInExRootPath => Path.Combine(GameRootPath, "BepInEx");
        public static string ConfigPath => Path.Combine(BepInExRootPath, "config");
    }

    public abstract partial class BaseUnityPlugin : UnityEngine.MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            BepInPlugin meta = GetType().GetCustomAttribute<BepInPlugin>()
                ?? throw new InvalidOperationException("Plugin " + GetType().FullName + " has no BepInPlugin attribute.");
            if (!Bootstrap.Chainloader.PluginInfos.TryGetValue(meta.GUID, out PluginInfo info))
            {
                info = new PluginInfo
                {
                    Metadata = meta,
                    Processes = GetType().GetCustomAttributes<BepInProcess>(),
                    Dependencies = GetType().GetCustomAttributes<BepInDependency>(),
                    Location = GetType().Assembly.Location
                };
                Bootstrap.Chainloader.PluginInfos[meta.GUID] = info;
            }
            info.Instance = this;
            Info = info;
            Logger = BepInEx.Logging.Logger.CreateLogSource(meta.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, meta.GUID + ".cfg"), false, meta);
        }

        public PluginInfo Info { get; }
        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }
}

namespace BepInEx.Bootstrap
{
    public static partial class Chainloader
    {
        /// <summary>Every plug-in "loaded" so far, keyed by GUID (filled by BaseUnityPlugin and StandIn.Plugins).</summary>
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();
    }
}
