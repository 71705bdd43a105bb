// Shared by the tests: a host (the game stand-in with both add-ons loaded) on a fresh world, with its
// own BepInEx folder and every output line kept. The engine is one static world, so tests run one at
// a time.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Game;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    public abstract class Play : IDisposable
    {
        protected readonly List<string> Lines = new List<string>();
        protected readonly string Root = Path.Combine(Path.GetTempPath(), "addons-test-" + Guid.NewGuid().ToString("N"));
        protected Host Host;

        protected string SaveFile { get { return Path.Combine(Root, "SecretLab_save.txt"); } }
        protected string MapFile { get { return Path.Combine(Root, "SecretLab_map.txt"); } }

        /// <summary>Starts the host; the save file gets the given lines first (e.g. "orbDone=1").</summary>
        protected Host Start(params string[] save)
        {
            Directory.CreateDirectory(Root);
            if (save.Length > 0) File.WriteAllLines(SaveFile, save);
            Host = new Host(Lines.Add, Root);
            return Host;
        }

        /// <summary>Runs host commands, e.g. Run("tp -42 0 741", "drive", "wait 1").</summary>
        protected void Run(params string[] commands)
        {
            foreach (var c in commands) Assert.True(Host.Run(c), "command failed: " + c);
        }

        protected Vector3 Me { get { return Host.World.PlayerPos; } }
        protected Transform[] Named(string name) { return UnityEngine.Object.FindObjectsOfType<Transform>().Where(t => t.name == name).ToArray(); }

        protected bool Logged(string part) { return Lines.Any(l => l.Contains(part)); }
        protected int Count(string part) { return Lines.Count(l => l.Contains(part)); }
        protected bool OnScreen(string part) { return Host.Screen.Any(t => t.Contains(part)); }
        protected string Saved(string key)
        {
            if (!File.Exists(SaveFile)) return null;
            var line = File.ReadAllLines(SaveFile).FirstOrDefault(l => l.StartsWith(key + "="));
            return line?.Substring(key.Length + 1);
        }

        // The running Secret Lab Quest, and a private field of it, to see its objects and state.
        protected object Quest
        {
            get
            {
                object plugin = Host.Plugins.First(p => p.GetType().Name == "SecretLabPlugin");
                return plugin.GetType().GetField("quest", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(plugin);
            }
        }
        protected T Q<T>(string field) { return (T)Quest.GetType().GetField(field, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Quest); }

        public void Dispose()
        {
            Keyboard.ReleaseAll();
            try { Directory.Delete(Root, true); } catch { }
        }
    }
}
