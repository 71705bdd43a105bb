/*
 * Stand-in for the BepInEx plug-in loader, written for the add-ons here: BaseUnityPlugin with its
 * Logger and Config, BepInPlugin, Paths, a plain ConfigFile, and the chain loader that finds each
 * [BepInPlugin] class in the plug-in assemblies and starts it on its own GameObject.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; this.Version = Version; }
    }

    public static class Paths
    {
        private static string root;
        public static string BepInExRootPath
        {
            get { return root ?? Path.Combine(Directory.GetCurrentDirectory(), "BepInEx"); }
            set { root = value; }
        }
        public static string ConfigPath { get { return Path.Combine(BepInExRootPath, "config"); } }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        private ManualLogSource logger;
        private ConfigFile config;
        private BepInPlugin Info { get { return GetType().GetCustomAttribute<BepInPlugin>(); } }
        protected ManualLogSource Logger { get { return logger ?? (logger = new ManualLogSource(Info?.Name ?? GetType().Name)); } }
        public ConfigFile Config { get { return config ?? (config = new ConfigFile(Path.Combine(Paths.ConfigPath, (Info?.GUID ?? GetType().Name) + ".cfg"))); } }
    }
}

namespace BepInEx.Logging
{
    public static class Logger
    {
        /// <summary>Gets every log line; the host points it at its own output.</summary>
        public static Action<string> Write = s => Engine.Output(s);
    }

    public class ManualLogSource
    {
        public string SourceName { get; }
        public ManualLogSource(string sourceName) { SourceName = sourceName; }
        public void LogInfo(object data) { Log("Info   ", data); }
        public void LogWarning(object data) { Log("Warning", data); }
        public void LogError(object data) { Log("Error  ", data); }
        private void Log(string level, object data) { Logger.Write("[" + level + ":" + SourceName + "] " + data); }
    }
}

namespace BepInEx.Configuration
{
    public class ConfigFile
    {
        public string ConfigFilePath { get; }
        public ConfigFile(string path) { ConfigFilePath = path; }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        /// <summary>
        /// Loads each assembly in the folder that references BepInEx and puts every [BepInPlugin]
        /// class of it on a GameObject of its own, which starts the plug-in's Awake.
        /// </summary>
        public static List<BaseUnityPlugin> Start(string pluginFolder)
        {
            var made = new List<BaseUnityPlugin>();
            foreach (var file in Directory.GetFiles(pluginFolder, "*.dll"))
            {
                Assembly a;
                try
                {
                    var refs = AssemblyName.GetAssemblyName(file);
                    a = Assembly.Load(refs);
                }
                catch { continue; }
                if (Array.Find(a.GetReferencedAssemblies(), n => n.Name == "BepInEx") == null) continue;
                foreach (var t in a.GetTypes())
                {
                    var info = t.GetCustomAttribute<BepInPlugin>();
                    if (info == null || !typeof(BaseUnityPlugin).IsAssignableFrom(t)) continue;
                    new ManualLogSource("BepInEx").LogInfo("Loading [" + info.Name + " " + info.Version + "]");
                    var go = new GameObject(info.GUID);
                    UnityEngine.Object.DontDestroyOnLoad(go);
                    made.Add((BaseUnityPlugin)go.AddComponent(t));
                }
            }
            return made;
        }
    }
}
