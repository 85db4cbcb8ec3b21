// Stand-in for BepInEx: Paths, the BepInPlugin attribute, PluginInfo and BaseUnityPlugin.
using System;
using System.IO;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    public static class Paths
    {
        /// <summary>
        /// Defaults to a BepInEx folder under the working directory, whereas BepInEx derives it
        /// from the game's install folder.
        /// </summary>
        public static string BepInExRootPath { get; private set; } = Path.Combine(Directory.GetCurrentDirectory(), "BepInEx");
        public static string ConfigPath => Path.Combine(BepInExRootPath, "config");

        public static void SetRoot(string instanceRoot)
        {
            BepInExRootPath = Path.Combine(Path.GetFullPath(instanceRoot), "BepInEx");
            Directory.CreateDirectory(ConfigPath);
        }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = Version;
        }
        public string GUID { get; }
        public string Name { get; }
        /// <summary>
        /// Kept as a plain string here; BepInEx parses the version into a version object.
        /// </summary>
        public string Version { get; }
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public string Location { get; internal set; }
        public override string ToString() => Metadata.Name + " " + Metadata.Version;
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var type = GetType();
            var metadata = (BepInPlugin)Attribute.GetCustomAttribute(type, typeof(BepInPlugin));
            if (metadata == null)
                throw new InvalidOperationException("Can't create an instance of " + type.FullName + " because it inherits from BaseUnityPlugin and the BepInPlugin attribute is missing.");
            Info = new PluginInfo { Metadata = metadata, Location = type.Assembly.Location };
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, metadata.GUID + ".cfg"), true, metadata);
            Logger = new ManualLogSource(metadata.Name);
        }

        public PluginInfo Info { get; }
        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }
    }
}
