/*
 * Stand-in for the game's host: resets the engine, builds the World, loads both add-ons through
 * the chain loader and runs typed commands (wait, press, down, up, tp, look, drive, damage, where,
 * screen) frame by frame, printing every log line as it comes. Also holds the game's output
 * ([Game] lines) and its keyboard (the user32 stand-in the add-ons read too).
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using BepInEx;
using BepInEx.Bootstrap;
using UnityEngine;

namespace Game
{
    // Where the game's own lines go, and small helpers the game types share.
    public static class GameLog
    {
        public static Action<string> Write = Console.WriteLine;

        public static void Say(string s) { Write("[Game] " + s); }

        public static string F(float f) { return (Mathf.Abs(f) < 0.005f ? 0f : f).ToString("0.##", CultureInfo.InvariantCulture); }

        public static string V(Vector3 v) { return "(" + F(v.x) + ", " + F(v.y) + ", " + F(v.z) + ")"; }

        // Something solid (not a trigger, not the body itself) within dist below p.
        public static bool Ground(Vector3 p, float dist, Rigidbody self)
        {
            foreach (RaycastHit h in Physics.RaycastAll(p, Vector3.down, dist, ~4, QueryTriggerInteraction.Ignore))
                if (h.collider != null && (self == null || h.collider.attachedRigidbody != self)) return true;
            return false;
        }
    }

    // The keyboard: the same key state the add-ons read through GetAsyncKeyState.
    public static class Keyboard
    {
        public const int W = 0x57, A = 0x41, S = 0x53, D = 0x44, E = 0x45, UP = 0x26, DOWN = 0x28, LEFT = 0x25, RIGHT = 0x27;

        /// <summary>
        /// Windows' user32.dll exports no function named SetKeyDown, so Set and ReleaseAll here
        /// write key states through an entry point the real library lacks; in real Windows,
        /// GetAsyncKeyState reflects only actual input, and its 0x8000 bit, which Down reads, means
        /// the key is down now.
        /// </summary>
        [DllImport("user32.dll")] private static extern void SetKeyDown(int vk, int down);
        [DllImport("user32.dll")] private static extern short GetAsyncKeyState(int vk);

        private static readonly Dictionary<int, bool> was = new Dictionary<int, bool>();

        public static void Set(int vk, bool down) { SetKeyDown(vk, down ? 1 : 0); }

        public static bool Down(int vk) { return (GetAsyncKeyState(vk) & 0x8000) != 0; }

        public static bool Pressed(int vk)
        {
            bool d = Down(vk), p;
            was.TryGetValue(vk, out p);
            was[vk] = d;
            return d && !p;
        }

        public static void ReleaseAll()
        {
            for (int vk = 0; vk < 256; vk++) SetKeyDown(vk, 0);
            was.Clear();
        }

        // A-Z, 0-9, SPACE, ESC, F12, [, ], SHIFT, CTRL, UP, DOWN, LEFT, RIGHT; -1 for anything else.
        public static int Code(string key)
        {
            string k = key.Trim().ToUpperInvariant();
            if (k.Length == 1 && ((k[0] >= 'A' && k[0] <= 'Z') || (k[0] >= '0' && k[0] <= '9'))) return k[0];
            switch (k)
            {
                case "SPACE": return 0x20;
                case "ESC": case "ESCAPE": return 0x1B;
                case "F12": return 0x7B;
                case "[": return 0xDB;
                case "]": return 0xDD;
                case "SHIFT": return 0x10;
                case "CTRL": return 0x11;
                case "UP": return UP;
                case "DOWN": return DOWN;
                case "LEFT": return LEFT;
                case "RIGHT": return RIGHT;
            }
            return -1;
        }
    }

    public class Host
    {
        public const int FPS = 50;
        public World World { get; private set; }
        public List<BaseUnityPlugin> Plugins { get; private set; }
        private readonly Action<string> output;
        // Keys released since the last frame: a new press of one waits a frame so the add-ons see it up.
        private readonly HashSet<int> upUnseen = new HashSet<int>();

        public Host(Action<string> output, string bepInExRoot = null)
        {
            this.output = output ?? Console.WriteLine;
            GameLog.Write = this.output;
            BepInEx.Logging.Logger.Write = this.output;
            Engine.Output = this.output;
            if (bepInExRoot != null) Paths.BepInExRootPath = bepInExRoot;
            Directory.CreateDirectory(Paths.BepInExRootPath);
            Keyboard.ReleaseAll();
            Engine.Reset();
            World = new World();
            Plugins = new List<BaseUnityPlugin>(Chainloader.Start(AppContext.BaseDirectory));
        }

        public PlayerCharacter Player { get { return World.Player; } }
        public PlayerVehicleRoad Driving { get { return World.Driving; } }

        // The texts drawn on screen in the last frame, in draw order (the GUI leaves empty boxes out).
        public List<string> Screen { get { return new List<string>(Engine.ScreenText); } }

        // ---- frames and keys ----

        public void Frame()
        {
            Engine.Frame();
            upUnseen.Clear();
        }

        public void Frames(int n) { for (int i = 0; i < n; i++) Frame(); }

        public void Wait(float seconds) { Frames(Mathf.RoundToInt(seconds * FPS)); }

        public void Down(string key) { int vk = Key(key); if (upUnseen.Contains(vk)) Frame(); Keyboard.Set(vk, true); }

        public void Up(string key) { int vk = Key(key); Keyboard.Set(vk, false); upUnseen.Add(vk); }

        public void Press(string key) { Down(key); Frame(); Up(key); }

        private static int Key(string key)
        {
            int vk = Keyboard.Code(key);
            if (vk < 0) throw new ArgumentException("unknown key " + key);
            return vk;
        }

        // ---- the world commands ----

        // Feet (or the driven car's bottom) at p.
        public void Teleport(Vector3 p)
        {
            PlayerVehicleRoad car = Driving;
            if (car != null)
            {
                Rigidbody rb = car.GetComponent<Rigidbody>();
                car.transform.position = p;
                car.transform.rotation = Quaternion.Euler(0f, car.transform.eulerAngles.y, 0f);
                rb.velocity = Vector3.zero;
                rb.angularVelocity = Vector3.zero;
                GameLog.Say(car.name + " moved to " + GameLog.V(p));
            }
            else World.Player.SetPlayerPositionAndRotation(p + Vector3.up * World.HIP, World.Player.transform.rotation);
            World.Follow.Place();
        }

        public void Look(Vector3 p) { World.Follow.Look(p); }

        public PlayerVehicleRoad Drive()
        {
            PlayerVehicleRoad car = Driving;
            if (car != null) { GameLog.Say(World.Me.name + " is already in " + car.name); return car; }
            car = World.NearestCar(World.PlayerPos, 12f, true);
            if (car == null) { GameLog.Say("no free car within 12 m of " + World.Me.name); return null; }
            car.Enter(World.Me);
            World.Follow.Place();
            return car;
        }

        public void Damage(float hp)
        {
            PlayerVehicleRoad car = Driving ?? World.NearestCar(World.PlayerPos, float.MaxValue, false);
            if (car == null) { GameLog.Say("no car to damage"); return; }
            car.GetComponent<PlayerVehicleDestructable>().SetHealth(hp);
        }

        public void Where(string name)
        {
            foreach (Transform t in UnityEngine.Object.FindObjectsOfType<Transform>())
                if (t.name == name)
                {
                    output("[Where] " + name + " at " + GameLog.V(t.position) + " facing " + GameLog.V(t.forward));
                    return;
                }
            output("[Where] " + name + ": nothing of that name");
        }

        public void PrintScreen()
        {
            List<string> s = Screen;
            if (s.Count == 0 && Engine.ScreenTextures.Count == 0) output("[Screen] (nothing)");
            foreach (KeyValuePair<Rect, Color> d in Engine.ScreenTextures)
                output("[Screen] texture (" + GameLog.F(d.Key.x) + ", " + GameLog.F(d.Key.y) + ") " + GameLog.F(d.Key.width) + " x " + GameLog.F(d.Key.height)
                    + ", color (" + GameLog.F(d.Value.r) + ", " + GameLog.F(d.Value.g) + ", " + GameLog.F(d.Value.b) + ", " + GameLog.F(d.Value.a) + ")");
            foreach (string t in s) output("[Screen] " + t.Replace("\n", "\n         "));
        }

        // ---- commands ----

        // One command line; `#` starts a comment. Returns false for a line it could not run.
        public bool Run(string line)
        {
            int hash = line.IndexOf('#');
            if (hash >= 0) line = line.Substring(0, hash);
            line = line.Trim();
            if (line == "") return true;
            string[] p = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            string rest = line.Substring(p[0].Length).Trim();
            try
            {
                switch (p[0].ToLowerInvariant())
                {
                    case "wait": Wait(p.Length > 1 ? Num(p[1]) : 1f); return true;
                    case "press": Press(rest); return true;
                    case "down": Down(rest); return true;
                    case "up": Up(rest); return true;
                    case "tp": Teleport(Vec(p)); return true;
                    case "look": if (p.Length == 1) World.Follow.Unlook(); else Look(Vec(p)); return true;
                    case "drive": Drive(); return true;
                    case "damage": Damage(Num(p[1])); return true;
                    case "where": Where(rest); return true;
                    case "screen": PrintScreen(); return true;
                }
                output("[Host] unknown command: " + line);
            }
            catch (Exception e) { output("[Host] " + line + ": " + e.Message); }
            return false;
        }

        public void RunAll(TextReader input, bool echo)
        {
            string line;
            while ((line = input.ReadLine()) != null)
            {
                if (echo && line.Trim() != "" && !line.TrimStart().StartsWith("#")) output("> " + line.Trim());
                Run(line);
            }
        }

        private static float Num(string s) { return float.Parse(s, NumberStyles.Float, CultureInfo.InvariantCulture); }

        private static Vector3 Vec(string[] p)
        {
            if (p.Length < 4) throw new ArgumentException("needs X Y Z");
            return new Vector3(Num(p[1]), Num(p[2]), Num(p[3]));
        }
    }
}
