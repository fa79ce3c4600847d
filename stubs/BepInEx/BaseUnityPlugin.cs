// Stand-in for the plugin loader (BepInEx): the plugin attribute, the plugin base class and the loader's paths.
using System;
using System.IO;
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
            this.Version = Version;
        }

        internal string GUID { get; }
        internal string Name { get; }
        internal string Version { get; }
    }

    public static class Paths
    {
        static string _configPath;

        /// <summary>Driver: the setter picks the folder of the .cfg files (default ./BepInEx/config).</summary>
        public static string ConfigPath
        {
            get => _configPath ?? Path.Combine(Environment.CurrentDirectory, "BepInEx", "config");
            set => _configPath = value;
        }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var info = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            if (info == null) throw new InvalidOperationException(GetType().Name + " has no BepInPlugin attribute.");
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"));
            Logger = new ManualLogSource(info.Name);
        }

        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }
    }
}
