/*
 * Every 0.4 s of unscaled time, reflection over the game's types finds the vehicle driven by the
 * local player, a CarRig is attached to it, and the rig's driving state is switched as the player
 * gets in or out. A hidden, persistent Runner object drives this: its Update calls Tick and its
 * OnGUI calls DrawGUI through the static Inst, so Awake must run first. After the vehicle type is
 * found, a Harmony prefix is installed once; it skips the game's underwater-destroy check for a
 * car whose rig is rafting. Every 3 s a save file is reread to set Unlocked.
 */
using BepInEx;
using HarmonyLib;
using System;
using System.Reflection;
using System.IO;
using Debug = UnityEngine.Debug;
using UnityEngine;

namespace SolviZa
{
    [BepInPlugin("valnotia.wobblylife.climbingcar", "Climbing Car", "1.0.0")]
    public class ClimbingCarPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Set in Awake. Runner reaches the plugin only through this field and does nothing while
        /// it is null.
        /// </summary>
        internal static ClimbingCarPlugin Inst;
        private Type vehicleType;
        private MethodInfo getDriver;
        /// <summary>
        /// Counts down in unscaled seconds, so scanning keeps running when timeScale is zero.
        /// </summary>
        private float scanT;
        /// <summary>
        /// The rig currently marked as driving. Scan replaces it or clears it.
        /// </summary>
        internal CarRig current;
        /// <summary>
        /// Starts at -1 so the first scan that finds no local car always logs.
        /// </summary>
        private int lastCarCount = -1;
        private float lookT;
        private float carsLogT;
        internal static bool Unlocked;
        private float orbCheckT;

        void Awake()
        {
            Inst = this;
            Logger.LogInfo("Climbing Car loaded! Keys while driving: 1 truck, 2 legs, 3 grapple, 4 let go, 5 raft, 6 jet");
            var go = new GameObject("ClimbingCar_Runner");
            // HideAndDontSave together with DontDestroyOnLoad keeps the runner alive across scene
            // loads and out of the hierarchy.
            go.hideFlags = HideFlags.HideAndDontSave;
            DontDestroyOnLoad(go);
            go.AddComponent<Runner>();
            go.AddComponent<SkyRocket>();
        }

        internal void Log(string s) { Logger.LogInfo(s); }

        static void CheckOrb()
        {
            try
            {
                var p = Path.Combine(Paths.BepInExRootPath, "SecretLab_save.txt");
                // Unlocked is true only when the file exists and one whole line equals the marker
                // exactly. A read error is swallowed and leaves Unlocked at its previous value.
                Unlocked = File.Exists(p) && Array.IndexOf(File.ReadAllLines(p), "orbDone=1") >= 0;
            }
            catch { }
        }

        internal void Tick()
        {
            orbCheckT -= Time.unscaledDeltaTime;
            // The timer starts at 0, so the first Tick checks at once and later checks come at
            // most every 3 s.
            if (orbCheckT <= 0f) { orbCheckT = 3f; CheckOrb(); }

            scanT -= Time.unscaledDeltaTime;
            if (scanT > 0f) return;
            // The lookT and carsLogT timers in Scan subtract this same 0.4 per scan rather than
            // the real elapsed time.
            scanT = 0.4f;
            try { Scan(); }
            catch (Exception e) { Logger.LogWarning("Climbing Car scan: " + e.Message); }
        }

        private void Scan()
        {
            if (vehicleType == null)
            {
                vehicleType = Reflect.FindType("PlayerVehicleRoad");
                if (vehicleType == null)
                {
                    // lookT starts at 0, so the first miss logs immediately; after that a message
                    // appears about every 38 scans (15 / 0.4 = 37.5).
                    lookT -= 0.4f;
                    if (lookT <= 0f) { lookT = 15f; Logger.LogInfo("Climbing Car: still looking for the game's cars..."); }
                    return;
                }
                getDriver = vehicleType.GetMethod("GetDriverPlayerController", Reflect.All, null, Type.EmptyTypes, null);
                Logger.LogInfo("Climbing Car: found the game's cars" + (getDriver == null ? " (but not their drivers!)" : ""));
                // Runs only once, because vehicleType stays set afterwards, and it runs even when
                // getDriver was not found.
                PatchNoSink();
            }
            // Without the driver method nothing more can be done, so every later scan stops here.
            if (getDriver == null) return;

            Component mine = null;
            var all = UnityEngine.Object.FindObjectsOfType(vehicleType);
            int withDriver = 0;
            foreach (var o in all)
            {
                var comp = o as Component;
                if (comp == null) continue;
                object driver = null;
                // If the invoke throws, the car counts as having no driver.
                try { driver = getDriver.Invoke(comp, null); } catch { }
                if (driver == null) continue;
                var u = driver as UnityEngine.Object;
                // A destroyed Unity object compares equal to null through Unity's overloaded ==,
                // while the plain reference is still non-null. Such drivers are skipped.
                if ((object)u != null && u == null) continue;   // dead driver - destroyed null
                withDriver++;
                // The first car with a local driver wins and the loop stops, so withDriver is a
                // full count only when no local car is found.
                if (Reflect.IsLocal(driver)) { mine = comp; break; }
            }

            carsLogT -= 0.4f;
            // While not driving, the status is logged whenever the car count changes, or otherwise
            // every 30 s (75 scans).
            if (mine == null
                && (all.Length != lastCarCount || carsLogT <= 0f))
            {
                lastCarCount = all.Length;
                carsLogT = 30f;
                Logger.LogInfo("Climbing Car: " + all.Length + " cars around, " + withDriver
                    + " with a driver, none driven by you");
            }

            if (mine == null)
            {
                // Leaving the car turns the old rig's driving state off before the reference is
                // dropped.
                if (current != null) current.SetDriving(false);
                current = null;
                return;
            }
            // An existing rig is reused, so returning to the same car keeps its rig and its state.
            var rig = mine.GetComponent<CarRig>();
            if (rig == null) rig = mine.gameObject.AddComponent<CarRig>();
            // SetDriving is called only on a change, and the old rig is switched off before the
            // new one is switched on.
            if (current != rig)
            {
                if (current != null) current.SetDriving(false);
                current = rig;
                current.SetDriving(true);
            }
        }

        internal void DrawGUI()
        {
            if (current != null) current.DrawHelp();
        }

        // Keeps the game's under-water check from destroying a car that is rafting.
        private void PatchNoSink()
        {
            try
            {
                var moveType = Reflect.FindType("PlayerVehicleMovement");
                var target = moveType?.GetMethod("ShouldDestroyWhenUnderWaterTooLong",
                    BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance
                    | BindingFlags.DeclaredOnly);
                if (target == null || target.ReturnType != typeof(bool))
                {
                    Logger.LogWarning("Climbing Car: couldn't find the sink check (the raft might sink after a while)");
                    return;
                }
                var harmony = new Harmony("valnotia.wobblylife.climbingcar");
                harmony.Patch(target,
                    prefix: new HarmonyMethod(typeof(ClimbingCarPlugin).GetMethod(
                        nameof(NoSinkPrefix), BindingFlags.NonPublic | BindingFlags.Static)));
                Logger.LogInfo("Climbing Car: rafts won't sink");
            }
            catch (Exception e) { Logger.LogWarning("Climbing Car: patch failed: " + e.Message); }
        }

        /// <summary>
        /// Returning false skips the original method and reports __result as false, so a rafting
        /// car is not destroyed; in every other case the original runs.
        /// </summary>
        static bool NoSinkPrefix(object __instance, ref bool __result)
        {
            var comp = __instance as Component;
            // GetComponentInParent also checks the object itself, so the rig can sit on the
            // movement object or on any of its parents.
            var rig = comp != null ? comp.GetComponentInParent<CarRig>() : null;
            if (rig != null && rig.IsRafting) { __result = false; return false; }
            return true;
        }
    }

    public class Runner : MonoBehaviour
    {
        void Update()
        {
            ClimbingCarPlugin.Inst?.Tick();
        }
        void OnGUI()
        {
            ClimbingCarPlugin.Inst?.DrawGUI();
        }
    }

    internal static class Reflect
    {
        public const BindingFlags All = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance;

        public static Type FindType(string name)
        {
            try
            {
                // First tries the assembly named Game, then scans every loaded assembly, and the
                // first match wins.
                var t = Type.GetType(name + ", Game");
                if (t != null) return t;
            }
            catch { }
            foreach (var a in AppDomain.CurrentDomain.GetAssemblies())
            {
                try { var t = a.GetType(name, false); if (t != null) return t; } catch { }
            }
            return null;
        }

        public static FieldInfo FindField(Type t, string name)
        {
            // Searches each level with DeclaredOnly while walking up the base types, which finds
            // private fields declared on base classes that a single GetField call would miss.
            while (t != null)
            {
                var f = t.GetField(name, All | BindingFlags.DeclaredOnly);
                if (f != null) return f;
                t = t.BaseType;
            }
            return null;
        }

        public static bool IsLocal(object playerController)
        {
            try
            {
                // If the field is not found anywhere in the hierarchy, no becomes null and the
                // player counts as local.
                var field = FindField(playerController.GetType(), "networkObject");
                var no = field?.GetValue(playerController);
                if (no == null) return true;   // no network object - it's yours
                var mi = no.GetType().GetMethod("IsOwner", All, null, Type.EmptyTypes, null);
                if (mi == null) return true;
                return (bool)mi.Invoke(no, null);
            }
            catch { return true; }   // couldn't tell - assume yours
        }
    }
}
