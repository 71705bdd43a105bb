/*
 * Runs the whole two-part secret lab quest as one MonoBehaviour. Update calls Tick every frame;
 * Tick builds the scene objects once, keeps looking up world objects by name or by reflected type,
 * advances the door, panel, tube, welding, ride and part-two timers, and turns the J key into the
 * action of whichever registered Thing the player is aiming at. Progress lives only in the save
 * dictionary of string flags, which is written to a text file on every change, and nearly every
 * condition, label and objective row is read back from those flags through F. FixedUpdate applies
 * the hat's holding and wall walking as rigidbody velocities, and OnGUI draws the ride overlays,
 * prompts, objective list and popups from the same fields.
 */
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;
using BepInEx;
using UnityEngine;

namespace WelvoDex
{
/// The secret lab quest: flip the elevator's panel, find its button, ride down to the lab,
/// gather three parts and weld a gadget hat. Part 2: the hat opens a glitchy door, you take
/// the orb past the security bots and put it in your car.
public class Quest : MonoBehaviour
{
    /// <summary>
    /// Every quest flag and saved value, keyed by name. Flags are the string "1" when set and
    /// absent otherwise; "hatLift" and "boxAt" hold invariant-culture numbers. The whole dictionary
    /// is rewritten to saveFile on each change.
    /// </summary>
    private readonly Dictionary<string, string> save = new Dictionary<string, string>();
    /// <summary>
    /// The visible renderers under the local player's Head transform. FindMe refills this list so
    /// Tick can measure the drawn head each frame without searching the hierarchy again.
    /// </summary>
    private readonly List<Renderer> headRends = new List<Renderer>();
    private string saveFile;
    /// <summary>
    /// The PlayerCharacter component that FindMe picked as the local player. Teleport, SetGravity
    /// and IsMine all work on its hierarchy, so they do nothing useful while it is null.
    /// </summary>
    private Component me;
    /// <summary>
    /// The local player's hip body, fetched through the GetHipRigidbody method. It is the preferred
    /// source for MyPos, the body the door pushes and the body the spider feet drive.
    /// </summary>
    private Rigidbody hip;
    /// <summary>
    /// Countdown to the next player lookup. Tick resets it to 2 seconds, so a missing player or hip
    /// is retried at most every 2 seconds.
    /// </summary>
    private float findT;
    /// <summary>
    /// The first child transform named exactly "Head" under the local player, or null. The worn hat
    /// only follows it while it is set.
    /// </summary>
    private Transform head;
    /// <summary>
    /// Loaded in Awake, changed by 0.04 per key press in Tick and written back under the "hatLift"
    /// key.
    /// </summary>
    private float hatLift; // a MANUAL fine-tune on top of the auto sit: ] up, [ down. SAVED.
    /// <summary>
    /// Makes the head measurement dump in Tick happen once per session, on the first frame the hat
    /// is placed.
    /// </summary>
    private bool loggedHead;

    /// <summary>
    /// A flag counts as set only when its stored value is exactly "1". A missing key or any other
    /// value reads as false.
    /// </summary>
    private bool F(string k) { return save.TryGetValue(k, out var v) && v == "1"; }
    /// <summary>
    /// Sets a flag and writes the file at once, so progress survives a crash right after the action
    /// that set it.
    /// </summary>
    private void Set(string k) { save[k] = "1"; Save(); }

    /// <summary>
    /// Writes one "key=value" line per entry, in dictionary order. Any I/O error is caught and
    /// ignored, so the quest keeps running on the in-memory flags even when the file cannot be
    /// written.
    /// </summary>
    private void Save()
    {
        try
        {
            StringBuilder b = new StringBuilder();
            foreach (KeyValuePair<string, string> kv in save) b.AppendLine(kv.Key + "=" + kv.Value);
            File.WriteAllText(saveFile, b.ToString());
        }
        catch { }
    }

    /// <summary>
    /// Merges the save file into the dictionary. A missing file leaves it empty, and read errors
    /// are swallowed the same way as in Save.
    /// </summary>
    private void Load()
    {
        try
        {
            if (!File.Exists(saveFile)) return;
            foreach (string line in File.ReadAllLines(saveFile))
            {
                // Splits at the first '=' only, so a value may contain '=' but a key may not. For
                // example "boxAt=1 2 3" gives the key "boxAt" and the value "1 2 3".
                int p = line.IndexOf('=');
                // p > 0 skips lines with no '=' (p is -1) and lines that start with '=' (p is 0,
                // an empty key).
                if (p > 0) save[line.Substring(0, p)] = line.Substring(p + 1);
            }
        }
        catch { }
    }

    /// <summary>
    /// Invariant culture keeps '.' as the decimal mark whatever the system locale, so ParseV can
    /// always read back what this writes, for example "1.5 2 -3".
    /// </summary>
    private static string V(Vector3 v) { return string.Format(CultureInfo.InvariantCulture, "{0} {1} {2}", v.x, v.y, v.z); }
    /// <summary>
    /// The reverse of V: exactly three space-separated invariant floats. Anything else returns
    /// false, and v may then hold a partly filled vector.
    /// </summary>
    private static bool ParseV(string s, out Vector3 v)
    {
        v = Vector3.zero;
        // A null string becomes empty, which splits into a single part and so fails the length
        // check instead of throwing.
        string[] p = (s ?? "").Split(' ');
        if (p.Length != 3) return false;
        return float.TryParse(p[0], NumberStyles.Float, CultureInfo.InvariantCulture, out v.x)
            && float.TryParse(p[1], NumberStyles.Float, CultureInfo.InvariantCulture, out v.y)
            && float.TryParse(p[2], NumberStyles.Float, CultureInfo.InvariantCulture, out v.z);
    }

    /// <summary>
    /// Falls back from the hip body to the player component's transform, then to the main camera,
    /// and finally to the world origin, so the distance checks that call it always get a point.
    /// </summary>
    private Vector3 MyPos()
    {
        if (hip != null) return hip.position;
        if (me != null) return me.transform.position;
        Camera c = Camera.main;
        return c != null ? c.transform.position : Vector3.zero;
    }

    /// The LOCAL player. In multiplayer there are several: tag and use the right one,
    /// otherwise everyone's hat follows you.
    private void FindMe()
    {
        // The game's player type is found by name through Reflect. Without it there is nothing to
        // look for and me stays as it was.
        System.Type t = Reflect.FindType("PlayerCharacter");
        if (t == null) return;
        foreach (Object o in FindObjectsOfType(t))
        {
            Component c = o as Component;
            if (c == null) continue;
            object ctrl = null;
            // A failure while getting the controller is ignored and leaves ctrl null, which the
            // next line treats as local.
            try { ctrl = Reflect.Call(c, "GetPlayerController"); } catch { }
            // Only a controller that Reflect.IsLocal rejects is skipped. A character with no
            // controller is taken as the local player.
            if (ctrl != null && !Reflect.IsLocal(ctrl)) continue;
            me = c;
            // The hip body may stay null here; MyPos and Teleport then fall back to the
            // component's transform or skip the hip-based paths.
            try { hip = Reflect.Call(c, "GetHipRigidbody") as Rigidbody; } catch { }
            head = null;
            // Takes the first transform named exactly "Head" in hierarchy order, and leaves head
            // null when none exists.
            foreach (Transform tr in c.GetComponentsInChildren<Transform>()) if (tr.name == "Head") { head = tr; break; }
            // The hat sits on the DRAWN head: only renderers that are actually shown.
            // Collected here, not scanned every frame.
            headRends.Clear();
            // Keeps only enabled renderers that are not part of the worn hat, not line renderers
            // and not of a type whose name contains "Particle", so the hat measures the drawn head
            // and never itself.
            if (head != null)
                foreach (Renderer r in head.GetComponentsInChildren<Renderer>())
                    if (r != null && r.enabled
                        && (wornHat == null || !r.transform.IsChildOf(wornHat))
                        && !(r is LineRenderer) && !r.GetType().Name.Contains("Particle"))
                        headRends.Add(r);
            // Stops at the first character that passes the local check, so at most one player is
            // adopted per call.
            return;
        }
    }

    // ========= teleport: move yourself =========

    private void Teleport(Vector3 pos, Vector3 facing)
    {
        // Without a player component there is nothing to move, and the rigidbody fallback below is
        // skipped too.
        if (me == null) return;
        try
        {
            // Looks for the game's own position setter by name, public or not, so the player is
            // moved the way the game expects.
            foreach (MethodInfo m in me.GetType().GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance))
            {
                if (m.Name != "SetPlayerPositionAndRotation" && m.Name != "SetPlayerPosition") continue;
                ParameterInfo[] ps = m.GetParameters();
                // Only an overload whose first parameter is a Vector3 can take the target
                // position.
                if (ps.Length == 0 || ps[0].ParameterType != typeof(Vector3)) continue;
                // Fills the remaining parameters: any Quaternion gets a rotation facing along
                // facing, parameters with defaults get their default, other value types get a
                // zeroed instance and reference types get null.
                object[] a = new object[ps.Length];
                a[0] = pos;
                for (int i = 1; i < ps.Length; i++)
                    a[i] = ps[i].ParameterType == typeof(Quaternion) ? Quaternion.LookRotation(facing, Vector3.up)
                        : (ps[i].HasDefaultValue ? ps[i].DefaultValue : (ps[i].ParameterType.IsValueType ? System.Activator.CreateInstance(ps[i].ParameterType) : null));
                // The first matching method found is invoked and the rest are ignored. If no
                // method matches, the loop ends and the rigidbody fallback below runs.
                m.Invoke(me, a);
                return;
            }
        }
        catch (System.Exception e) { SecretLabPlugin.Inst?.Log("teleport: " + e.Message); }
        // fallback: move every piece of the player by the same amount
        if (hip != null)
        {
            // Moves every body by the hip's offset so the ragdoll keeps its shape. For example, a
            // hip at (0,5,0) and a target of (10,5,0) shift every body by +10 on x and zero its
            // velocity.
            Vector3 d = pos - hip.position;
            foreach (Rigidbody r in me.GetComponentsInChildren<Rigidbody>())
            {
                r.position += d;
                r.velocity = Vector3.zero;
            }
        }
    }

    // ========= things to look at =========

    private class Thing
    {
        /// <summary>
        /// at is the world point measured to, range the reach in metres, label the prompt text, act
        /// what J does, and on whether the Thing can be chosen at all. All are read again every
        /// frame.
        /// </summary>
        public System.Func<Vector3> at;
        public float range;
        public System.Func<string> label;
        public System.Action act;
        public System.Func<bool> on;
    }
    /// <summary>
    /// Every interactable in the order Add registered it. When two Things score the same in Tick,
    /// the earlier one keeps the aim.
    /// </summary>
    private readonly List<Thing> things = new List<Thing>();
    /// <summary>
    /// The Thing chosen in this frame's Tick, or null. J acts on it and OnGUI shows its label.
    /// </summary>
    private Thing aimed;
    /// <summary>
    /// popText being non-null means a note popup is open. That blocks aiming and the hat powers,
    /// and the next J or Escape sets it back to null.
    /// </summary>
    private string popTitle;
    private string popText;

    /// <summary>
    /// Registers the Thing and returns it; none of the callers here keep the returned reference.
    /// </summary>
    private Thing Add(System.Func<Vector3> at, float range, System.Func<string> label, System.Func<bool> on, System.Action act)
    {
        Thing t = new Thing { at = at, range = range, label = label, on = on, act = act };
        things.Add(t);
        return t;
    }

    /// <summary>
    /// The current big message and its remaining seconds; OnGUI shows it while msgT is above zero.
    /// </summary>
    private string msg = "";
    private float msgT;
    /// <summary>
    /// A newer message replaces the older one at once, and every message also goes to the plugin
    /// log.
    /// </summary>
    private void Say(string s, float t = 4f) { msg = s; msgT = t; SecretLabPlugin.Inst?.Log(s); }

    // ========= the lab =========

    private static readonly Vector3 DOOR_AT = new Vector3(-141.52f, 223.17f, 893.72f);
    /// <summary>
    /// Fixed world positions where the quest's objects are placed or looked for; several are later
    /// dropped onto the real floor by OnFloor.
    /// </summary>
    private static readonly Vector3 SPACEBOX_AT = new Vector3(-143.65f, 224.5f, 864.52f);
    private static readonly Vector3 WELDER_AT = new Vector3(-172.3f, 169.5f, 858.4f);
    private static readonly Vector3 TUBEJOB_AT = new Vector3(-111.07f, 178.45f, 793.97f);
    private static readonly Vector3 LAB = new Vector3(-155.8f, 110f, 903.4f);
    /// <summary>
    /// The alpha of 0.6 in WATER is what lets the puddles show the floor through them; the other
    /// colours are opaque.
    /// </summary>
    private static readonly Color WALL = new Color(0.86f, 0.87f, 0.9f);
    private static readonly Color FLOOR = new Color(0.55f, 0.57f, 0.62f);
    private static readonly Color DARK = new Color(0.15f, 0.15f, 0.18f);
    private static readonly Color WOOD = new Color(0.55f, 0.38f, 0.22f);
    private static readonly Color CARD = new Color(0.72f, 0.55f, 0.33f);
    private static readonly Color RED = new Color(0.9f, 0.15f, 0.12f);
    private static readonly Color STEEL = new Color(0.7f, 0.72f, 0.76f);
    private static readonly Color YELLOW = new Color(1f, 0.8f, 0.15f);
    private static readonly Color PURPLE = new Color(0.65f, 0.2f, 0.9f);
    private static readonly Color BLUE = new Color(0.2f, 0.45f, 0.95f);
    private static readonly Color WATER = new Color(0.25f, 0.45f, 0.8f, 0.6f);

    // the glitchy door
    private Rigidbody door;
    /// <summary>
    /// The door's hinge, when it has one; its axis sets which way the glitch spins and the final
    /// swing open go, otherwise world up is used.
    /// </summary>
    private HingeJoint doorHinge;
    /// <summary>
    /// Seconds until the next random shove of the door.
    /// </summary>
    private float glitchT;
    /// <summary>
    /// Cooldown for the door's blocking message, so it repeats at most every 3 seconds while the
    /// player keeps walking into the door.
    /// </summary>
    private float blockT;
    /// <summary>
    /// A lamp added on the door by FindDoor; GlitchDoor sets its intensity every frame.
    /// </summary>
    private Light doorLight;
    // the surface elevator and its flip panel
    private Component elevator;
    /// <summary>
    /// The moving cabin of the surface elevator. SetupPanel measures it and parents the flip panel
    /// to it, and LiftStandSpot casts down through it.
    /// </summary>
    private Transform lift;
    /// <summary>
    /// The cabin's bounds in its own space. This 3 x 3 x 3 box centred 1.5 up is used only until
    /// SetupPanel measures the meshes.
    /// </summary>
    private Bounds liftBounds = new Bounds(new Vector3(0f, 1.5f, 0f), new Vector3(3f, 3f, 3f));
    /// <summary>
    /// panelRoot holds the panel, panelPlate is the part that turns, and panelButton is the button
    /// mounted on the plate.
    /// </summary>
    private Transform panelRoot, panelPlate, panelButton;
    /// <summary>
    /// Flip progress from 0 (not flipped) to 1 (turned 180 degrees); it starts at 1 when the save
    /// already has panelFlipped.
    /// </summary>
    private float flipK;
    /// <summary>
    /// Seconds since the panel button was pressed, or -1 when no press animation is running.
    /// </summary>
    private float pressT = -1f;
    // the items out in the world
    private Transform secBox, secLid, buttonItem;
    private Transform spaceBox, spaceLid, armItem;
    private Transform welderItem;
    /// <summary>
    /// Lamps in creation order. Index 3 is the hat room lamp that WeldTick flickers, so the order
    /// of the Lamp calls in BuildLab matters.
    /// </summary>
    private readonly List<Light> labLights = new List<Light>();
    /// <summary>
    /// Text about a nearby tube with the wrong mix, or empty; TubeTick resets it every half second.
    /// </summary>
    private string tubeHint = "";
    /// <summary>
    /// Set at the start of BuildAll so the build runs once even if part of it throws.
    /// </summary>
    private bool built;
    /// <summary>
    /// Set when the crate search found no stack, which turns on the J search that places the box
    /// where the player stands.
    /// </summary>
    private bool noCrates;
    /// <summary>
    /// Makes the crate search run once per session.
    /// </summary>
    private bool crateDone;
    /// <summary>
    /// Makes FixFloors drop the items onto the real floor once per session.
    /// </summary>
    private bool placedFloors;
    /// <summary>
    /// Countdown for the once-a-second world searches in Tick.
    /// </summary>
    private float slowT;
    /// <summary>
    /// Created lazily in OnGUI and reused after that.
    /// </summary>
    private GUIStyle big, small, box, pop;

    /// <summary>
    /// Runs before the first frame, so the flags are loaded before BuildAll reads them to decide
    /// which objects start hidden or shown.
    /// </summary>
    private void Awake()
    {
        saveFile = Path.Combine(Paths.BepInExRootPath, "SecretLab_save.txt");
        Load();
        // A value that fails to parse leaves hatLift at 0 instead of stopping the load.
        if (save.TryGetValue("hatLift", out string hl))
            float.TryParse(hl, NumberStyles.Float, CultureInfo.InvariantCulture, out hatLift);
    }

    /// <summary>
    /// Called from the first Tick, not from Awake.
    /// </summary>
    private void BuildAll()
    {
        // Set first: if a builder throws, Update logs the error and the half-built scene is not
        // built again every frame.
        built = true;
        BuildLab();
        BuildItems();
        BuildThings();
        BuildPart2();
        // Runs last so MakeWornHat's collider removal sees a hat that exists only on the head, and
        // only when the save says it is worn.
        if (F("hatOn")) MakeWornHat();
        SecretLabPlugin.Inst?.Log("built the secret lab at " + LAB);
    }

    /// <summary>
    /// Builds the underground lab as plain primitives under one root placed at LAB; every offset in
    /// this method is relative to that point.
    /// </summary>
    private void BuildLab()
    {
        // Kept in a field so other code can reach the lab root later.
        labRoot = new GameObject("SecretLab_Underground").transform;
        // Keeps the lab alive across scene loads, as is done for the other objects this component
        // creates.
        DontDestroyOnLoad(labRoot.gameObject);
        labRoot.position = LAB;
        Transform L = labRoot;

        // ---- the room: 18 x 26 x 4.5, a box seen from inside ----
        Build.Box(L, new Vector3(0, -0.2f, 4), new Vector3(18.4f, 0.4f, 26.4f), FLOOR);   // floor
        // With its centre 4 m forward and a length of 26.4, the room spans about -9.2 to 17.2 on
        // z, so the back wall sits at z -9.1 and the front wall at z 17.1.
        Build.Box(L, new Vector3(0, 4.7f, 4), new Vector3(18.4f, 0.4f, 26.4f), WALL);    // ceiling
        Build.Box(L, new Vector3(-9.1f, 2.25f, 4), new Vector3(0.2f, 4.5f, 26.4f), WALL);
        Build.Box(L, new Vector3(9.1f, 2.25f, 4), new Vector3(0.2f, 4.5f, 26.4f), WALL);
        Build.Box(L, new Vector3(0, 2.25f, -9.1f), new Vector3(18.4f, 4.5f, 0.2f), WALL);  // back wall
        Build.Box(L, new Vector3(0, 2.25f, 17.1f), new Vector3(18.4f, 4.5f, 0.2f), WALL); // front wall
        // light streaks on the sides
        foreach (Vector3 sc in new[] { new Vector3(-8.98f, 1.1f, 4), new Vector3(8.98f, 1.1f, 4) })
            Build.Box(L, sc, new Vector3(0.02f, 0.08f, 26f), new Color(0.35f, 0.4f, 0.5f), false);
        // Thin strips with no collider (the false argument), laid just inside the walls as
        // decoration.
        foreach (Vector3 sc in new[] { new Vector3(0, 1.1f, -8.98f), new Vector3(0, 1.1f, 16.98f) })
            Build.Box(L, sc, new Vector3(18f, 0.08f, 0.02f), new Color(0.35f, 0.4f, 0.5f), false);
        // puddles of water from the leak that flooded the lab
        foreach (Vector3 lp in new[] { new Vector3(-5, 0.01f, 1), new Vector3(3.5f, 0.01f, -2), new Vector3(6, 0.01f, 5.5f), new Vector3(-2, 0.01f, 13) })
            Build.Prim(PrimitiveType.Cylinder, L, lp, new Vector3(1.6f, 0.01f, 1.1f), WATER, false); // flat puddles

        // ---- the elevator: same shape as the mountain one, door shut ----
        Transform el = new GameObject("LabElevator").transform;
        // A fake cabin at the back of the room; the "go back UP" Thing sits on its call panel at
        // lab offset (1.5, 1.3, -7.6).
        el.SetParent(L, false);
        el.localPosition = new Vector3(0f, 0, -7f);
        Build.Box(el, new Vector3(-1.6f, 1.75f, 0), new Vector3(0.15f, 3.5f, 3.6f), STEEL); // sides
        Build.Box(el, new Vector3(1.6f, 1.75f, 0), new Vector3(0.15f, 3.5f, 3.6f), STEEL);
        Build.Box(el, new Vector3(0, 3.55f, 0), new Vector3(3.35f, 0.15f, 3.6f), STEEL);    // roof
        Build.Box(el, new Vector3(-1.2f, 1.75f, 1.8f), new Vector3(0.7f, 3.5f, 0.1f), DARK); // door panels
        Build.Box(el, new Vector3(1.2f, 1.75f, 1.8f), new Vector3(0.7f, 3.5f, 0.1f), DARK);
        // call panel with a green light
        Build.Box(el, new Vector3(1.5f, 1.3f, -0.6f), new Vector3(0.06f, 0.5f, 0.35f), DARK, false);
        // The sphere is squashed in x so it reads as a flat green light on the panel box.
        Build.Prim(PrimitiveType.Sphere, el, new Vector3(1.46f, 1.3f, -0.6f), new Vector3(0.06f, 0.16f, 0.16f), new Color(0.3f, 1f, 0.4f), false);
        Build.Text(el, new Vector3(0, 3.1f, 1.86f), Quaternion.Euler(0, 180, 0), "B-99", 0.3f, YELLOW);

        // ---- 6 desks, 2 x 3: desk, chair, computer ----
        for (int row = 0; row < 2; row++)
            for (int col = 0; col < 3; col++)
            {
                // Desks sit at x -5.5, 0 and 5.5 and at z 0 and 4.2. The note lies on the middle
                // front desk, whose top is at about 0.79.
                Vector3 at = new Vector3(-5.5f + col * 5.5f, 0, 0f + row * 4.2f);
                Build.Box(L, at + new Vector3(0, 0.75f, 0), new Vector3(1.9f, 0.08f, 0.9f), WOOD);           // desk top
                foreach (float s in new[] { -0.85f, 0.85f })
                    Build.Box(L, at + new Vector3(s, 0.37f, 0), new Vector3(0.08f, 0.74f, 0.8f), DARK);       // desk legs
                Build.Box(L, at + new Vector3(0, 1.08f, 0.25f), new Vector3(0.75f, 0.5f, 0.05f), DARK, false); // monitor frame
                Build.Box(L, at + new Vector3(0, 1.08f, 0.22f), new Vector3(0.65f, 0.4f, 0.02f), new Color(0.2f, 0.6f, 0.9f), false); // screen
                Build.Box(L, at + new Vector3(0, 0.45f, -0.75f), new Vector3(0.5f, 0.08f, 0.5f), DARK);       // chair seat
                Build.Box(L, at + new Vector3(0, 0.75f, -1.0f), new Vector3(0.5f, 0.6f, 0.06f), DARK, false); // chair back
            }
        // a note lying on a desk
        Build.Box(L, new Vector3(0.4f, 0.8f, -0.1f), new Vector3(0.3f, 0.01f, 0.4f), Color.white, false);
        // the SECRET LAB sign
        Build.Text(L, new Vector3(0, 3.6f, -4.9f), Quaternion.identity, "SECRET LAB", 0.5f, BLUE);

        // lights in the room
        labLights.Add(Build.Lamp(L, new Vector3(0, 3.8f, -6), 10f, 1.4f, Color.white));
        // The first three lamps take indices 0 to 2, which keeps the hat room lamp below at index
        // 3.
        labLights.Add(Build.Lamp(L, new Vector3(-5f, 3.8f, 2), 12f, 1.4f, Color.white));
        labLights.Add(Build.Lamp(L, new Vector3(5f, 3.8f, 2), 12f, 1.4f, Color.white));

        // ---- the HAT ROOM, behind the office room ----
        // a wall (with a doorway) between them, some colour and a sign
        Build.Box(L, new Vector3(-5.25f, 2.25f, 8f), new Vector3(7.5f, 4.5f, 0.2f), WALL);
        // The two wall halves each span 1.5 to 9 m from the middle, and the top piece covers 2.7
        // to 4.5 m up, which leaves a doorway 3 m wide and 2.7 m high.
        Build.Box(L, new Vector3(5.25f, 2.25f, 8f), new Vector3(7.5f, 4.5f, 0.2f), WALL);
        Build.Box(L, new Vector3(0, 3.6f, 8f), new Vector3(3f, 1.8f, 0.2f), WALL);
        Build.Box(L, new Vector3(0, 3.25f, 7.85f), new Vector3(2.8f, 0.5f, 0.06f), PURPLE, false);
        Build.Text(L, new Vector3(0, 3.25f, 7.8f), Quaternion.identity, "GADGET HATS", 0.32f, Color.white);
        // This becomes labLights[3], the lamp that WeldTick turns orange while welding.
        labLights.Add(Build.Lamp(L, new Vector3(0, 3.8f, 12.5f), 12f, 1.6f, new Color(1f, 0.95f, 0.85f)));
        // a hat on a stand, looking "not finished"
        Build.Prim(PrimitiveType.Cylinder, L, new Vector3(3.5f, 0.5f, 12f), new Vector3(0.9f, 0.5f, 0.9f), DARK, false);
        // The unfinished hat on the stand; putting the parts on the table hides it.
        hatOnStand = MakeHat(L, false).transform;
        hatOnStand.localPosition = new Vector3(3.5f, 1.02f, 12f);
        Build.Text(L, new Vector3(3.5f, 2.2f, 12f), Quaternion.identity, "NOT FINISHED", 0.18f, RED);

        // ---- the WELDING TABLE (the centre of it all) ----
        Build.Box(L, new Vector3(-3.5f, 0.9f, 12f), new Vector3(2.6f, 0.1f, 1.4f), STEEL);      // bench top
        foreach (Vector3 lg in new[] { new Vector3(-4.7f, 0.45f, 11.4f), new Vector3(-2.3f, 0.45f, 11.4f),
                                       new Vector3(-4.7f, 0.45f, 12.6f), new Vector3(-2.3f, 0.45f, 12.6f) })
            Build.Box(L, lg, new Vector3(0.1f, 0.9f, 0.1f), DARK);
        Build.Text(L, new Vector3(-3.5f, 1.25f, 11.25f), Quaternion.identity, "WELDING TABLE", 0.12f, DARK);
        // the three parts, lying on the bench (hidden at first)
        tableParts = new GameObject("TableParts").transform;
        tableParts.SetParent(L, false);
        tableParts.localPosition = new Vector3(-3.5f, 0.95f, 12f);
        // Starts hidden; the welding table action shows it when the parts are put down.
        tableParts.gameObject.SetActive(false);
        MakeTube(tableParts).localPosition = new Vector3(-0.8f, 0, 0);
        MakeArm(tableParts).localPosition = new Vector3(0, 0, 0.2f);
        MakeWelder(tableParts).localPosition = new Vector3(0.8f, 0, 0);
        MakeHat(tableParts, false).transform.localPosition = new Vector3(0, 0, -0.35f); // the "not done" hat under it
        // the ARM, above the table: while welding it slides down onto the table, then back up again
        weldArm = new GameObject("WeldArm").transform;
        weldArm.SetParent(L, false);
        // The arm's resting height of 4.4 is the same base value WeldTick lowers by up to 2.1
        // while welding.
        weldArm.localPosition = new Vector3(-3.5f, 4.4f, 12f);
        Build.Cyl(weldArm, new Vector3(0, -0.6f, 0), 0.07f, 1.2f, STEEL);     // its rail/post
        Build.Cyl(weldArm, new Vector3(0, -1.3f, 0), 0.12f, 0.3f, DARK);      // claw housing
        Build.Prim(PrimitiveType.Sphere, weldArm, new Vector3(0, -1.5f, 0), Vector3.one * 0.12f, new Color(1f, 0.6f, 0.2f), false);
        // the finished hat, on the bench at the end of the job
        finishedHat = MakeHat(L, true).transform;
        // Sits on the bench where the table parts were.
        finishedHat.localPosition = new Vector3(-3.5f, 1.05f, 12f);
        // Shown only between making the hat and putting it on.
        finishedHat.gameObject.SetActive(F("hatMade") && !F("hatOn")); // hidden once it is worn

        // ---- the white notice board on the back wall: what the three parts are ----
        Build.Box(L, new Vector3(0, 1.9f, 16.9f), new Vector3(4.6f, 2.2f, 0.08f), Color.white);
        // A narrow ledge under the board, with no collider.
        Build.Box(L, new Vector3(0, 0.75f, 16.85f), new Vector3(4.6f, 0.06f, 0.15f), STEEL, false);
        Build.Text(L, new Vector3(0, 2.75f, 16.84f), Quaternion.identity, "HAT PARTS:", 0.22f, BLUE);
        Build.Text(L, new Vector3(0, 2.35f, 16.84f), Quaternion.identity, "1. a TUBE from the tube job:", 0.14f, DARK);
        Build.Text(L, new Vector3(0, 2.1f, 16.84f), Quaternion.identity, "PURPLE goo + DIAMONDS + TOMATOES", 0.14f, PURPLE);
        Build.Text(L, new Vector3(0, 1.75f, 16.84f), Quaternion.identity, "2. a small ARM with 4 FINGERS", 0.14f, DARK);
        Build.Text(L, new Vector3(0, 1.5f, 16.84f), Quaternion.identity, "(scrapped ideas box, by the ROCKET room)", 0.11f, DARK);
        Build.Text(L, new Vector3(0, 1.15f, 16.84f), Quaternion.identity, "3. a WELDER (smallinator room, by the window)", 0.13f, DARK);

        // shelves with some boxes
        for (int i = 0; i < 3; i++)
        {
            // Three shelf levels 0.9 m apart with four boxes each; the box colour alternates by
            // level.
            Build.Box(L, new Vector3(8.6f, 0.8f + i * 0.9f, 12.5f), new Vector3(0.6f, 0.06f, 5f), WOOD);
            for (int j = 0; j < 4; j++)
                Build.Box(L, new Vector3(8.6f, 1.05f + i * 0.9f, 10.8f + j * 1.1f), new Vector3(0.45f, 0.4f, 0.6f), (i % 2 == 0 ? CARD : new Color(0.6f, 0.45f, 0.3f)));
        }
    }

    /// The GADGET HAT: a brim, a crown and a band. The finished one also gets a tube on the
    /// side, a short mast with a little claw, and lights.
    private GameObject MakeHat(Transform parent, bool finished)
    {
        // The same hat is built for the stand, the table, the finished bench copy and the worn
        // copy. A null parent leaves it at the scene root.
        GameObject h = new GameObject(finished ? "GadgetHat" : "UnfinishedHat");
        h.transform.SetParent(parent, false);
        Transform t = h.transform;
        // the brim at the bottom
        Build.Cyl(t, new Vector3(0, 0.02f, 0), 0.42f, 0.04f, DARK);
        // the crown and its band
        Build.Cyl(t, new Vector3(0, 0.2f, 0), 0.27f, 0.34f, finished ? new Color(0.25f, 0.25f, 0.32f) : new Color(0.5f, 0.5f, 0.55f));
        Build.Cyl(t, new Vector3(0, 0.12f, 0), 0.28f, 0.06f, finished ? PURPLE : STEEL);
        // An unfinished hat gets two dark patches and stops here, without the tube, mast, claw or
        // lights.
        if (!finished) { Build.Box(t, new Vector3(0, 0.4f, 0), new Vector3(0.12f, 0.04f, 0.12f), DARK); Build.Box(t, new Vector3(0.28f, 0.22f, 0), new Vector3(0.04f, 0.12f, 0.12f), DARK); return h; }
        // FINISHED: the tube on the side, a short mast with a little claw fork
        Build.Cyl(t, new Vector3(0.3f, 0.24f, 0), 0.06f, 0.28f, new Color(0.85f, 0.9f, 1f, 0.5f));
        Build.Cyl(t, new Vector3(0.3f, 0.22f, 0), 0.05f, 0.2f, PURPLE);
        Build.Cyl(t, new Vector3(0, 0.45f, 0), 0.04f, 0.15f, STEEL); // a short mast on top
        Build.Cyl(t, new Vector3(0, 0.55f, 0.08f), 0.03f, 0.16f, STEEL, Quaternion.Euler(90, 0, 0)); // its arm
        Claw(t, new Vector3(0, 0.55f, 0.17f), 0.6f); // the little claw fork
        Build.Prim(PrimitiveType.Sphere, t, new Vector3(-0.2f, 0.25f, -0.2f), Vector3.one * 0.07f, new Color(0.6f, 0.95f, 1f), false); // eyes
        Build.Prim(PrimitiveType.Sphere, t, new Vector3(-0.27f, 0.22f, 0.05f), Vector3.one * 0.08f, RED, false);               // power light
        Build.Box(t, new Vector3(0, 0.36f, -0.27f), new Vector3(0.2f, 0.03f, 0.01f), new Color(1f, 0.6f, 0.2f));       // band stripe
        return h;
    }

    /// <summary>
    /// The tube part shown on the table: a clear glass tube with a purple fill, two coloured
    /// spheres and a cap.
    /// </summary>
    private Transform MakeTube(Transform parent)
    {
        Transform t = new GameObject("Tube").transform;
        t.SetParent(parent, false);
        Build.Cyl(t, new Vector3(0, 0.2f, 0), 0.08f, 0.4f, new Color(0.85f, 0.9f, 1f, 0.5f));
        Build.Cyl(t, new Vector3(0, 0.15f, 0), 0.07f, 0.28f, PURPLE);
        Build.Prim(PrimitiveType.Sphere, t, new Vector3(0, 0.12f, 0), Vector3.one * 0.06f, new Color(0.6f, 0.95f, 1f), false);
        Build.Prim(PrimitiveType.Sphere, t, new Vector3(0.02f, 0.22f, 0), Vector3.one * 0.06f, RED, false);
        Build.Cyl(t, new Vector3(0, 0.42f, 0), 0.085f, 0.04f, DARK); // its lid/cap
        return t;
    }

    /// The ARM WITH 4 FINGERS, as little as it can be: base, arm, a claw fork of 4 fingers.
    /// Each finger is two pieces with a BEND so it looks like a real hand.
    private Transform MakeArm(Transform parent)
    {
        // The arm keeps no colliders, so it can sit inside the box or on the table without pushing
        // anything.
        Transform t = new GameObject("SmallArm").transform;
        t.SetParent(parent, false);
        Build.Box(t, new Vector3(0, 0.05f, 0), new Vector3(0.18f, 0.1f, 0.18f), DARK);       // base
        Build.Cyl(t, new Vector3(0, 0.2f, 0.06f), 0.035f, 0.3f, STEEL, Quaternion.Euler(20, 0, 0)); // upper arm
        Build.Cyl(t, new Vector3(0, 0.34f, 0.2f), 0.03f, 0.28f, STEEL, Quaternion.Euler(80, 0, 0));  // forearm
        Claw(t, new Vector3(0, 0.35f, 0.34f), 1f);
        // The true argument also reaches inactive children.
        foreach (Collider c in t.GetComponentsInChildren<Collider>(true)) DestroyImmediate(c); // a decoration, no collider
        return t;
    }

    /// A claw fork: a hub with FOUR fingers going out, each in two segments with a BEND.
    private static void Claw(Transform parent, Vector3 at, float s)
    {
        // The scale s shrinks or grows the whole claw; the arm uses 1 and the finished hat 0.6.
        Transform c = new GameObject("Claw").transform;
        c.SetParent(parent, false);
        c.localPosition = at;
        c.localScale = Vector3.one * s;
        Build.Cyl(c, Vector3.zero, 0.055f, 0.06f, YELLOW, Quaternion.Euler(90, 0, 0)); // hub
        for (int i = 0; i < 4; i++)
        {
            Transform fg = new GameObject("Finger" + i).transform;
            fg.SetParent(c, false);
            // Each finger is turned a further 90 degrees about z, so four fingers spread in a
            // cross.
            fg.localRotation = Quaternion.Euler(0, 0, i * 90); // 4 directions: up, left, right, down
            Transform bend = new GameObject("Bend").transform;
            bend.SetParent(fg, false);
            bend.localPosition = new Vector3(0, 0.05f, 0.02f);
            // Tilting the bend transform tips both finger pieces together, so the tip box follows
            // the bend.
            bend.localRotation = Quaternion.Euler(-25, 0, 0); // the BEND
            Build.Box(bend, new Vector3(0, 0, 0.05f), new Vector3(0.025f, 0.02f, 0.1f), DARK, false);   // thin finger
            Build.Box(bend, new Vector3(0, -0.02f, 0.105f), new Vector3(0.025f, 0.045f, 0.02f), DARK, false); // the tip (extra bend)
        }
    }

    /// The WELDER, a little one you can hold: body, handle, nozzle, tip, hose.
    private Transform MakeWelder(Transform parent)
    {
        // A red welder body with handle, nozzle, tip and hose; BuildItems scales the world copy up
        // 1.4 times.
        Transform t = new GameObject("Welder").transform;
        t.SetParent(parent, false);
        Build.Cyl(t, new Vector3(0, 0.25f, 0), 0.1f, 0.5f, RED);         // body
        Build.Cyl(t, new Vector3(0, 0.52f, 0), 0.04f, 0.06f, STEEL);     // handle top
        Build.Cyl(t, new Vector3(0.18f, 0.12f, 0.1f), 0.03f, 0.28f, STEEL, Quaternion.Euler(90, 0, 0)); // nozzle
        Build.Cyl(t, new Vector3(0.18f, 0.12f, 0.27f), 0.015f, 0.08f, DARK, Quaternion.Euler(90, 0, 0)); // tip
        Build.Cyl(t, new Vector3(0.09f, 0.12f, 0.02f), 0.012f, 0.2f, DARK, Quaternion.Euler(0, 0, 80)); // hose
        return t;
    }

    /// A container with a label on it.
    private Transform MakeBox(Vector3 at, string label, float yaw, out Transform lid)
    {
        // Every box gets the same object name whatever its label, and is placed at a world
        // position with no parent.
        Transform t = new GameObject("ScrappedIdeasBox").transform;
        // Boxes live at the scene root, so they need their own protection against scene unloads.
        DontDestroyOnLoad(t.gameObject);
        t.position = at;
        t.rotation = Quaternion.Euler(0, yaw, 0);
        Build.Box(t, new Vector3(0, 0.3f, 0), new Vector3(0.9f, 0.6f, 0.7f), CARD);                   // the box
        Build.Box(t, new Vector3(0, 0.3f, -0.36f), new Vector3(0.7f, 0.22f, 0.01f), Color.white, false); // label
        Build.Text(t, new Vector3(0, 0.3f, -0.37f), Quaternion.identity, label, 0.06f, DARK);
        // The lid has no collider and is handed back through lid; hiding it is how a box shows as
        // open.
        lid = Build.Box(t, new Vector3(0, 0.62f, 0), new Vector3(0.94f, 0.05f, 0.74f), new Color(0.65f, 0.5f, 0.3f), false).transform; // lid (hides when open)
        return t;
    }

    /// The big red button (for the elevator panel).
    private Transform MakeButton(Transform parent)
    {
        // The same button model is used in the box and on the panel.
        Transform t = new GameObject("Button").transform;
        t.SetParent(parent, false);
        Build.Box(t, new Vector3(0, 0.03f, 0), new Vector3(0.16f, 0.06f, 0.16f), DARK);            // base
        Build.Prim(PrimitiveType.Sphere, t, new Vector3(0, 0.07f, 0), new Vector3(0.11f, 0.07f, 0.11f), RED, false);
        return t;
    }

    /// Boxes and tools at floor level, not in mid-air.
    private static Vector3 OnFloor(Vector3 p)
    {
        // Casts from 1.5 m above down 6 m, so floors from 1.5 m above to 4.5 m below p are found.
        // The ~4 mask leaves out layer 2, Unity's Ignore Raycast layer. A hit on a collider with
        // no rigidbody gives that hit point; with no such hit p comes back unchanged.
        foreach (RaycastHit h in Physics.RaycastAll(p + Vector3.up * 1.5f, Vector3.down, 6f, ~4, QueryTriggerInteraction.Ignore))
            if (h.collider != null && h.collider.attachedRigidbody == null)
            {
                p.y = Mathf.Min(p.y, h.point.y);
                return h.point;
            }
        return p;
    }

    /// <summary>
    /// Creates the items that stand in the main world, each shown or hidden from the save flags,
    /// and re-creates the button box at its saved "boxAt" position (without saving the position
    /// again) when one exists.
    /// </summary>
    private void BuildItems()
    {
        // Placed 0.9 below the stored point at first; FixFloors later moves it onto the real
        // floor.
        spaceBox = MakeBox(SPACEBOX_AT + Vector3.down * 0.9f, "SCRAPPED IDEAS\nFOR WOBBLY SPACE", 230f, out spaceLid);
        armItem = MakeArm(spaceBox);
        armItem.localPosition = new Vector3(-0.1f, 0.35f, 0);
        if (F("spaceOpen")) spaceLid.gameObject.SetActive(false);
        // The arm shows only while the box is open and the arm has not been taken.
        armItem.gameObject.SetActive(F("spaceOpen") && !F("hasArm"));

        // the WELDER, in the smallinator room
        Transform ws = new GameObject("WelderSpot").transform;
        // The welder sits on its own root, and FixFloors moves that root rather than the welder.
        DontDestroyOnLoad(ws.gameObject);
        ws.position = WELDER_AT;
        ws.rotation = Quaternion.Euler(0, 70, 0);
        welderItem = MakeWelder(ws);
        // Scaled up so the handheld welder is easy to spot in the room.
        welderItem.localScale = Vector3.one * 1.4f;
        welderItem.gameObject.SetActive(!F("hasWelder"));

        // the BUTTON box, where it was placed before
        if (save.TryGetValue("boxAt", out string b) && ParseV(b, out Vector3 bp))
            PlaceSecurityBox(bp, 0f, false);
    }

    /// <summary>
    /// Builds a slash path from the root down, for example "Root/Child/Leaf", used only in the map
    /// notes.
    /// </summary>
    private static string PathOf(Transform t)
    {
        StringBuilder b = new StringBuilder(t.name);
        // Each parent's name is inserted at the front, so the result reads from the root down.
        for (Transform p = t.parent; p != null; p = p.parent) b.Insert(0, p.name + "/");
        return b.ToString();
    }

    /// Find the TUBE-JOB crate stack automatically, near the tube-job machines.
    /// The crates are part of the world, so this searches once, when you get there.
    private void FindCrateStack()
    {
        // The checks run from cheap to costly: already done, box already restored from the save,
        // then the distance to the tube job.
        if (crateDone) return;
        if (secBox != null) { crateDone = true; return; } // already have the box
        // A distance within 60 m of the tube job is required so that area's crates are likely to
        // be loaded when the one-time search runs.
        if (Vector3.Distance(MyPos(), TUBEJOB_AT) > 60f) return; // wait until you are there
        crateDone = true;
        // The list of candidates goes into the map notes for later placement work.
        StringBuilder found = new StringBuilder("CRATES near the tube job (" + System.DateTime.Now.ToString() + "):" + System.Environment.NewLine);
        Renderer best = null;
        float bestTop = float.MinValue;
        // Scans every renderer in the scene, once per session because crateDone is already set.
        foreach (Renderer r in FindObjectsOfType<Renderer>())
        {
            if (r == null || r is LineRenderer) continue;
            string n = r.name.ToLowerInvariant();
            string pn = r.transform.parent != null ? r.transform.parent.name.ToLowerInvariant() : "";
            // A renderer counts as a crate when its own name or its parent's name contains
            // "crate".
            if (!(n.Contains("crate") || pn.Contains("crate"))) continue;
            Bounds b = r.bounds;
            // Compares only x and z, so a crate up to 35 m away sideways counts at any height that
            // passes the next check.
            if (Vector3.Distance(new Vector3(b.center.x, 0, b.center.z), new Vector3(TUBEJOB_AT.x, 0, TUBEJOB_AT.z)) > 35f) continue;
            // Keeps tops between 15 m below and 6 m above the tube job point.
            if (b.max.y < TUBEJOB_AT.y - 15f || b.max.y > TUBEJOB_AT.y + 6f) continue; // the stack near the machines
            found.AppendLine("   " + PathOf(r.transform) + " top " + V(new Vector3(b.center.x, b.max.y, b.center.z)) + " size " + V(b.size));
            // The highest crate top wins, so the box lands on the top of the tallest stack.
            if (b.max.y > bestTop) { bestTop = b.max.y; best = r; }
        }
        SecretLabPlugin.Inst?.MapNote(found.ToString());
        // No stack: noCrates makes the J search available near the tube job instead.
        if (best == null) { noCrates = true; SecretLabPlugin.Inst?.Log("no crate stacks found near the tube job (J places the box instead)"); return; }
        Bounds bb = best.bounds;
        // Placed 0.01 above the crate's top surface, and fresh, so the spot is saved under "boxAt"
        // and reused on the next load.
        PlaceSecurityBox(new Vector3(bb.center.x, bb.max.y + 0.01f, bb.center.z), 0f, true);
        SecretLabPlugin.Inst?.Log("put the scrapped ideas box on " + PathOf(best.transform));
    }

    /// Put the mod's items on the real floor, once, when that part of the world is near.
    private void FixFloors()
    {
        // Runs once per session, and only after BuildItems has made the space box.
        if (placedFloors || spaceBox == null) return;
        if (Vector3.Distance(MyPos(), SPACEBOX_AT) > 80f) return; // wait until it is loaded
        placedFloors = true;
        // OnFloor keeps the stored point when nothing solid is under it, so the items never fall
        // below it.
        spaceBox.position = OnFloor(SPACEBOX_AT);
        welderItem.parent.position = OnFloor(WELDER_AT);
    }

    /// <summary>
    /// Builds the button box at a world position and shows its lid and button to match the flags.
    /// Only a fresh placement writes the spot to the save.
    /// </summary>
    private void PlaceSecurityBox(Vector3 at, float yaw, bool fresh)
    {
        // Replaces secBox. Every caller runs only while secBox is null: the restore in BuildItems,
        // the crate search and the J search.
        secBox = MakeBox(at, "SCRAPPED IDEAS", yaw, out secLid);
        Build.Text(secBox, new Vector3(0, 0.12f, -0.37f), Quaternion.identity, "from: THE TOOLS OF THE FUTURE", 0.035f, RED);
        buttonItem = MakeButton(secBox);
        buttonItem.localPosition = new Vector3(0, 0.3f, 0);
        if (F("secOpen")) secLid.gameObject.SetActive(false);
        buttonItem.gameObject.SetActive(F("secOpen") && !F("hasButton"));
        // Saved with V, so the next BuildItems can read it back with ParseV.
        if (fresh) { save["boxAt"] = V(at); Save(); }
    }

    /// The FLIP PANEL: a small control panel on the outside of the elevator, beside its doors.
    /// At first it keeps trying to flip and can't; J helps it. Later the BUTTON goes in
    /// and you press it.
    private void SetupPanel()
    {
        // Builds the panel once, and only after FindElevator has found the cabin.
        if (panelRoot != null || lift == null) return;
        // measure the lift from its meshes, in its own space
        Bounds b = new Bounds(Vector3.zero, Vector3.zero);
        bool have = false;
        // Measures the cabin by moving every mesh's bounding box corners into the cabin's own
        // space, so the result is not skewed by the cabin's rotation.
        foreach (MeshFilter mf in lift.GetComponentsInChildren<MeshFilter>())
        {
            if (mf.sharedMesh == null) continue;
            Bounds bb = mf.sharedMesh.bounds;
            for (int i = 0; i < 8; i++)
            {
                // Bits 0, 1 and 2 of i choose min or max for x, y and z. For example i = 5 (binary
                // 101) gives max x, min y and max z.
                Vector3 c = new Vector3((i & 1) == 0 ? bb.min.x : bb.max.x, (i & 2) == 0 ? bb.min.y : bb.max.y, (i & 4) == 0 ? bb.min.z : bb.max.z);
                // From mesh space to world space through the mesh's own transform, then into the
                // cabin's space.
                Vector3 lp = lift.InverseTransformPoint(mf.transform.TransformPoint(c));
                if (!have) { b = new Bounds(lp, Vector3.zero); have = true; }
                else b.Encapsulate(lp);
            }
        }
        // With no meshes at all, the default 3 x 3 x 3 box is kept.
        if (!have) b = new Bounds(new Vector3(0, 1.5f, 0), new Vector3(3, 3, 3));
        liftBounds = b;
        // the door side: from the middle of the lift towards its doors
        Vector3 frontDir = Vector3.forward;
        // The door lookup uses reflected fields and may fail; on any error frontDir stays at +z.
        try
        {
            object door = Reflect.Get(elevator, "elevatorDoor");
            Component ld = Reflect.Get(door, "leftSideDoor") as Component;
            Component rd = Reflect.Get(door, "rightSideDoor") as Component;
            if (ld != null && rd != null)
            {
                // The midpoint of the two door leaves, in cabin space; its offset from the cabin
                // centre tells which side the doors are on.
                Vector3 onLift = lift.InverseTransformPoint((ld.transform.position + rd.transform.position) * 0.5f);
                Vector3 flat = onLift - b.center; flat.y = 0f;
                if (flat.sqrMagnitude > 0.01f) frontDir = flat.normalized;
            }
        }
        catch { }
        // Snaps the door direction to the nearest cabin axis, so the panel sits square on a side
        // wall. For example (0.3, 0, -0.8) becomes (0, 0, -1).
        if (Mathf.Abs(frontDir.x) > Mathf.Abs(frontDir.z)) frontDir = new Vector3(Mathf.Sign(frontDir.x), 0f, 0f);
        else frontDir = new Vector3(0f, 0f, Mathf.Sign(frontDir.z));
        // The side direction is perpendicular to both up and the door direction. For frontDir +z
        // the cross product gives +x.
        Vector3 sideDir = Vector3.Cross(Vector3.up, frontDir);
        // Half the cabin's width along the side axis, read from the bounds extents.
        float halfS = Mathf.Abs(Vector3.Dot(b.extents, new Vector3(Mathf.Abs(sideDir.x), 0f, Mathf.Abs(sideDir.z))));
        panelRoot = new GameObject("FlipPanel").transform;
        panelRoot.SetParent(lift, false);
        // undo the lift's scale so the panel keeps its own size, then place it flush on the
        // side wall, measured from the middle of the lift
        Vector3 lossy = lift.lossyScale;
        // Dividing by the cabin's world scale keeps the panel at its built size. A scale of 2
        // gives a local scale of 0.5; each axis is clamped to at least 0.01 to avoid dividing by
        // zero.
        panelRoot.localScale = new Vector3(1f / Mathf.Max(lossy.x, 0.01f), 1f / Mathf.Max(lossy.y, 0.01f), 1f / Mathf.Max(lossy.z, 0.01f));
        // Starts at the centre of the cabin floor, moves out to 0.06 inside the side wall, 0.4
        // toward the doors, and 1.3 up.
        panelRoot.localPosition = new Vector3(b.center.x, b.min.y, b.center.z)
            + sideDir * (halfS - 0.06f) + frontDir * 0.4f + Vector3.up * 1.3f;
        // The panel's +z faces into the cabin, so the base plate at z 0.02 lies against the wall
        // and the plate at -0.03 stands out from it.
        panelRoot.localRotation = Quaternion.LookRotation(-sideDir, Vector3.up);
        Build.Box(panelRoot, new Vector3(0, 0, 0.02f), new Vector3(0.5f, 0.5f, 0.04f), DARK, false); // base plate
        // The button is mounted on the plate, so it turns with the plate and ends up on the
        // visible face after the flip.
        panelPlate = new GameObject("Plate").transform; // FLIPS on its own, so the button below keeps its place
        panelPlate.SetParent(panelRoot, false);
        panelPlate.localPosition = new Vector3(0, 0, -0.03f);
        Build.Box(panelPlate, Vector3.zero, new Vector3(0.42f, 0.42f, 0.03f), STEEL, false);
        Build.Box(panelPlate, new Vector3(0, 0, -0.017f), new Vector3(0.3f, 0.06f, 0.005f), YELLOW, false); // a label, backwards
        Build.Box(panelPlate, new Vector3(0, 0, 0.017f), new Vector3(0.18f, 0.18f, 0.005f), Color.black, false); // screen
        Build.Text(panelPlate, new Vector3(0, -0.15f, 0.02f), Quaternion.Euler(0, 180, 0), "B-99", 0.05f, YELLOW);
        // The button's rotation below lays it flat against the plate.
        panelButton = MakeButton(panelPlate);
        panelButton.localPosition = new Vector3(0, 0, 0.02f);
        panelButton.localRotation = Quaternion.Euler(90, 0, 0); // flat against the panel, lying along it
        // Shown from the start only if the button was already put in.
        panelButton.gameObject.SetActive(F("buttonIn"));
        // An already flipped panel starts fully turned instead of animating again.
        flipK = F("panelFlipped") ? 1f : 0f;
        SecretLabPlugin.Inst?.Log("the flip panel is on the elevator (doors face " + frontDir + ")");
    }

    /// <summary>
    /// Registers the part-one interactables. Their positions, labels and conditions are read again
    /// each frame, so a change in the flags changes the prompt at once.
    /// </summary>
    private void BuildThings()
    {
        // The panel's prompt walks through four stages by flags: flip it, say it has no button,
        // put the button in, press it. A missing panel reports a point far below the world so it
        // is never in range.
        Add(() => panelRoot != null ? panelRoot.position : new Vector3(0, -9999, 0), 2.2f,
            () => !F("panelFlipped") ? "help the panel FLIP"
                : (!F("hasButton") && !F("buttonIn") ? "the panel has NO BUTTON..."
                    : (!F("buttonIn") ? "put the BUTTON in the slot" : "PRESS the button")),
            () => panelRoot != null && ride == 0,
            () =>
            {
                // Each stage returns after setting its flag, so one J press moves the panel
                // forward by one stage only.
                if (!F("panelFlipped")) { Set("panelFlipped"); Say("You helped it flip! But... there's NO BUTTON in the slot!", 5f); return; }
                // Before the button is found, J only gives a hint.
                if (!F("buttonIn") && !F("hasButton")) { Say("It needs a button. Maybe it's in the SCRAPPED IDEAS box... on the crate stacks by the TUBE JOB?", 5f); return; }
                // Uses up the held button: buttonIn is set, and hasButton is never cleared.
                if (!F("buttonIn")) { Set("buttonIn"); panelButton.gameObject.SetActive(true); Say("CLICK! The button fits. Press it!", 4f); return; }
                // Restarts the press animation, and the down ride begins at the same time.
                pressT = 0f;
                StartRide(1); // DOWN
            });
        // The button box's Thing points half a metre above the box's base and turns off once the
        // button is taken.
        Add(() => secBox != null ? secBox.position + Vector3.up * 0.5f : new Vector3(0, -9999, 0), 2.2f,
            () => !F("secOpen") ? "open the SCRAPPED IDEAS box" : "take the BUTTON",
            () => secBox != null && !F("hasButton"),
            () =>
            {
                // Opening and taking are two J presses: the first hides the lid and shows the
                // button, the second takes it.
                if (!F("secOpen"))
                {
                    Set("secOpen"); secLid.gameObject.SetActive(false); buttonItem.gameObject.SetActive(true);
                    Say("Scrapped ideas... and a BUTTON!", 4f);
                }
                else
                {
                    Set("hasButton"); buttonItem.gameObject.SetActive(false);
                    Say("You got the BUTTON! Wobble back to the elevator!", 5f);
                }
            });
        // The space box only responds after the whiteboard has been read, so the parts cannot be
        // collected before the player knows what they are for.
        Add(() => spaceBox != null ? spaceBox.position + Vector3.up * 0.5f : new Vector3(0, -9999, 0), 2.2f,
            () => !F("spaceOpen") ? "open the box: SCRAPPED IDEAS FOR WOBBLY SPACE" : "take the small ARM with 4 FINGERS",
            () => spaceBox != null && F("readBoard") && !F("hasArm"),
            () =>
            {
                if (!F("spaceOpen"))
                {
                    Set("spaceOpen"); spaceLid.gameObject.SetActive(false); armItem.gameObject.SetActive(true);
                    Say("A small arm with 4 fingers!", 4f);
                }
                else
                {
                    Set("hasArm"); armItem.gameObject.SetActive(false);
                    Say("You got the ARM WITH 4 FINGERS!", 4f);
                }
            });
        // Uses the welder's active state, not a flag, as its condition, and also needs readBoard.
        Add(() => welderItem != null ? welderItem.position + Vector3.up * 0.4f : new Vector3(0, -9999, 0), 2.2f,
            () => "take the WELDER",
            () => welderItem != null && welderItem.gameObject.activeSelf && F("readBoard"),
            () => { Set("hasWelder"); welderItem.gameObject.SetActive(false); Say("You got the WELDER!", 4f); });
        // back to the surface
        Add(() => LAB + new Vector3(1.5f, 1.3f, -7.6f), 2.5f, () => "go back UP",
            () => ride == 0, () => StartRide(2));
        // notes from the original creators of the secret lab
        Add(() => LAB + new Vector3(0.4f, 0.8f, -0.1f), 2f, () => "read the NOTE",
            () => ride == 0, () =>
            {
                // The note opens a popup; Tick stops aiming while it is open and the next J closes
                // it.
                Set("readNote");
                popTitle = "A NOTE";
                popText = "A couple days ago Gordon spilt water on the floor, and 5 minutes later it was not there. Water doesn't go away that fast, and we don't have anything to clean it up with. And if it evaporated, it would be on the ceiling. So that means it SEEPED into the floor and went into the mountain.\n\nNow, Gordon has done this for years, but it's not his fault. It's just the world making him unlucky.\n\nBut once it reached the water, and there was no hole to let air in, but air out, the water was sucked in and the room FLOODED. So we all huddled into the elevator and went back up.\n\nSo I came back with this note to tell you why the button was never there. In the future. For future people to know.";
            });
        // The whiteboard's reach of 3.5 is larger than the other Things', so it can be read from
        // further back.
        Add(() => LAB + new Vector3(0, 1.9f, 16.7f), 3.5f, () => "read the WHITEBOARD",
            () => ride == 0, () =>
            {
                // The check runs before Set, so the hint shows only on the first reading.
                if (!F("readBoard")) Say("Now you know what to get! (check the list, top right)", 5f);
                Set("readBoard");
                popTitle = "HAT PARTS";
                popText = "1. A TUBE from the TUBE JOB with PURPLE goo + DIAMONDS + TOMATOES\n   (make it at the science machine!)\n\n2. A small ARM with 4 FINGERS\n   (in the 'SCRAPPED IDEAS FOR WOBBLY SPACE' box, by the ROCKET room)\n\n3. A WELDER\n   (in the SMALLINATOR room, by the window)\n\nThen WELD them onto the hat at the welding table!";
            });
        // the welding table
        Add(() => LAB + new Vector3(-3.5f, 1.1f, 12f), 2.5f,
            () => !HasAll() ? "the welding table (bring the parts!)" : (!F("onTable") ? "put the PARTS on the table" : "WELD!"),
            () => ride == 0 && !F("hatMade") && weldT < 0f,
            () =>
            {
                // Missing parts only produce a list of what is still needed.
                if (!HasAll()) { Say("You need: " + Missing(), 5f); return; }
                // Two stages: the first J lays the parts out and swaps the stand hat out, the
                // second starts the weld timer that WeldTick runs.
                if (!F("onTable")) { Set("onTable"); tableParts.gameObject.SetActive(true); hatOnStand.gameObject.SetActive(false); Say("All the parts are on the table. Now WELD!", 4f); }
                else { weldT = 0f; Say("WELDING...", 6f); }
            });
        // the finished hat: put it on
        Add(() => finishedHat != null ? finishedHat.position + Vector3.up * 0.2f : new Vector3(0, -9999, 0), 2.5f,
            () => "put on the GADGET HAT!", () => finishedHat != null && finishedHat.gameObject.activeSelf,
            () =>
            {
                // The flag is set before the hat is built, so a crash in between still loads as
                // worn next time.
                Set("hatOn");
                finishedHat.gameObject.SetActive(false);
                MakeWornHat();
                Say("YOU MADE A GADGET HAT! (what does it do? coming soon...)", 7f);
            });
    }

    /// <summary>
    /// All three parts are held, each by its own flag.
    /// </summary>
    private bool HasAll() { return F("hasTube") && F("hasArm") && F("hasWelder"); }
    /// <summary>
    /// Lists the missing parts in a fixed order, joined by commas; with nothing missing the result
    /// is empty.
    /// </summary>
    private string Missing()
    {
        List<string> m = new List<string>();
        if (!F("hasTube")) m.Add("the PURPLE + DIAMOND + TOMATO tube");
        if (!F("hasArm")) m.Add("the 4-finger ARM");
        if (!F("hasWelder")) m.Add("the WELDER");
        return string.Join(", ", m);
    }

    /// The hat worn on your head; Tick keeps it sitting there.
    private Transform wornHat;
    /// <summary>
    /// Builds the worn copy once at the scene root. Tick moves it onto the head each frame instead
    /// of parenting it to the player.
    /// </summary>
    private void MakeWornHat()
    {
        // Prevents a second worn hat when both BuildAll and the put-on action call this.
        if (wornHat != null) return;
        // A null parent keeps it out of the player's hierarchy, so FindMe and IsMine do not treat
        // it as part of the body.
        wornHat = MakeHat(null, true).transform;
        DontDestroyOnLoad(wornHat.gameObject);
        wornHat.localScale = Vector3.one * 0.9f;
        // Without colliders the hat cannot push against the head it is placed on.
        foreach (Collider c in wornHat.GetComponentsInChildren<Collider>(true)) DestroyImmediate(c);
    }

    // ========= the ride (and the drop) =========

    private int ride; // 0 none, 1 down (drop), 2 up
    /// <summary>
    /// Seconds since the current ride started; RideTick and OnGUI both read it for the same
    /// timeline.
    /// </summary>
    private float rideT;
    /// <summary>
    /// Assigned in BuildLab.
    /// </summary>
    private Transform labRoot;
    /// <summary>
    /// Hats and table parts that the welding steps show and hide.
    /// </summary>
    private Transform tableParts, hatOnStand, finishedHat;
    private Transform weldArm;       // the arm sliding down onto the table
    /// <summary>
    /// The container with the right mix that TubeTick found within reach this half second, or null.
    /// </summary>
    private Component wantTube;      // the right tube, if one is near
    /// <summary>
    /// Countdown for the half-second tube scan.
    /// </summary>
    private float tubeScanT;
    private float weldT = -1f;        // the welding timer (>=0 while it happens)

    /// <summary>
    /// Starts a ride timeline; dir 1 means down and 2 means up, matching the values of ride.
    /// </summary>
    private void StartRide(int dir)
    {
        ride = dir;
        rideT = 0f;
        Say(dir == 1 ? "...nothing is happening?" : "Going UP!", 2.5f);
    }

    /// <summary>
    /// Advances the ride and fires each event once, at the frame where rideT crosses its time.
    /// </summary>
    private void RideTick(float dt)
    {
        rideT += dt;
        // going DOWN: a pause where nothing seems to happen, then the drop (drawn in OnGUI),
        // then you arrive in the lab. Going UP: back onto the elevator's floor.
        if (ride == 1)
        {
            // The crossing test fires on one frame only. With dt 0.1, rideT going from 2.55 to
            // 2.65 passes (2.65 > 2.6 and 2.55 <= 2.6); the next frame's 2.65 fails the second
            // part.
            if (rideT > 2.6f && rideT - dt <= 2.6f) Say("WHOA!!! IT'S DROPPING!", 3f);
            // The teleport happens at 6.2 s, when OnGUI still draws full black (it stays dark
            // until 6.4), so the move itself is not seen.
            if (rideT > 6.2f && rideT - dt <= 6.2f) { Teleport(LAB + new Vector3(0f, 1f, -7.2f), Vector3.forward); Set("visitedLab"); }
            // The ride ends after 7.4 s, and the "secret lab" message shows only on the first
            // arrival.
            if (rideT > 7.4f) { ride = 0; if (!F("seenLab")) { Set("seenLab"); Say("A SECRET LAB... under the island!", 5f); } }
        }
        else
        {
            // The up ride moves the player at 2.2 s, when its fade is fully dark, and only if the
            // surface cabin is known.
            if (rideT > 2.2f && rideT - dt <= 2.2f && lift != null) Teleport(LiftStandSpot(), Vector3.forward);
            // The ride ends at 3.0 s, when the fade back in has finished.
            if (rideT > 3.0f) ride = 0;
        }
    }

    /// Where to stand in the surface elevator: its floor, found by a ray down through its middle.
    private Vector3 LiftStandSpot()
    {
        // Casts from the cabin centre straight down far enough to cover its full scaled height
        // plus 1 m.
        Vector3 from = lift.TransformPoint(liftBounds.center);
        // For a cabin 3 m tall at scale 1 the ray is 4 m long.
        float reach = liftBounds.size.y * Mathf.Max(lift.lossyScale.y, 0.01f) + 1f;
        float best = float.MaxValue;
        // If nothing suitable is hit, the bottom centre of the measured bounds is used.
        Vector3 spot = lift.TransformPoint(new Vector3(liftBounds.center.x, liftBounds.min.y, liftBounds.center.z));
        foreach (RaycastHit h in Physics.RaycastAll(from, Vector3.down, reach, ~4, QueryTriggerInteraction.Ignore))
        {
            // The player's own colliders would otherwise be the first hit when the player is
            // already inside.
            if (h.collider == null || IsMine(h.collider)) continue;
            // Keeps hits on the cabin's own parts, or on any collider that has a rigidbody; other
            // static world geometry is skipped.
            if (!h.collider.transform.IsChildOf(lift) && h.collider.attachedRigidbody == null) continue;
            if (h.distance < best) { best = h.distance; spot = h.point; }
        }
        // The spot is raised 0.9 m so the player arrives above the floor instead of inside it.
        return spot + Vector3.up * 0.9f;
    }

    // ========= every frame =========

    private void Update()
    {
        // The try/catch logs any exception, and Unity calls Update again next frame, so one
        // failure does not stop the quest for good.
        try { Tick(Time.deltaTime); }
        catch (System.Exception e) { SecretLabPlugin.Inst?.Log("oops: " + e); }
    }

    /// <summary>
    /// One frame of quest logic. The order matters: build, find the player, the slow searches, the
    /// per-system timers, the hat placement, aiming, then input.
    /// </summary>
    private void Tick(float dt)
    {
        // The first frame builds everything, after Awake has loaded the flags.
        if (!built) BuildAll();
        msgT -= dt;
        findT -= dt;
        // Checks every 2 seconds, and searches again only when the player or the hip is missing,
        // for example after a respawn.
        if (me == null || findT <= 0f)
        {
            findT = 2f;
            if (me == null || hip == null) FindMe();
        }
        // F12 writes the time and the player's position into the map notes.
        if (Keys.Pressed(Keys.F12))
            SecretLabPlugin.Inst?.MapNote("PHOTO " + System.DateTime.Now.ToString("HH:mm:ss") + " | pos " + V(MyPos()));
        slowT -= dt;
        // These searches scan the scene and run once a second instead of every frame.
        if (slowT <= 0f)
        {
            slowT = 1f;
            FindDoor();
            FindElevator();
            FixFloors();
            FindCrateStack();
        }
        // These run every frame; each returns early when its objects are not found yet.
        GlitchDoor(dt);
        PanelTick(dt);
        TubeTick(dt);
        WeldTick(dt);
        if (ride != 0) RideTick(dt);
        Part2Tick(dt);
        ScoutTick(dt);

        // ---- the worn hat sits on top of the drawn head, sized to it ----
        if (wornHat != null && head != null)
        {
            // The hat faces the camera's flat forward, so it turns with the view rather than with
            // the head bone.
            Camera cam = Camera.main;
            Vector3 look = cam != null ? Vector3.ProjectOnPlane(cam.transform.forward, Vector3.up) : Vector3.forward;
            if (look.sqrMagnitude < 0.01f) look = Vector3.forward;
            // The head box is the union of every still-enabled head renderer's bounds this frame.
            Bounds hb = default;
            bool have = false;
            foreach (Renderer r in headRends)
            {
                if (r == null || !r.enabled) continue;
                if (!have) { hb = r.bounds; have = true; }
                else hb.Encapsulate(r.bounds);
            }
            // With no visible head renderer, the head's sphere collider is used, scaled by the
            // larger of the x and y scales, or else a sphere of radius 0.48 at the head's
            // position.
            if (!have)
            {
                SphereCollider sc = head.GetComponent<SphereCollider>();
                float rad = sc != null ? sc.radius * Mathf.Max(head.lossyScale.x, head.lossyScale.y) : 0.48f;
                Vector3 mid = sc != null ? head.TransformPoint(sc.center) : head.position;
                hb = new Bounds(mid, Vector3.one * rad * 2f);
            }
            // The hat grows with the head's smaller horizontal size over 0.62, clamped to
            // 0.9..2.2. A head 1.0 wide gives 1.61, and a 0.5 wide head gives 0.81, which is
            // raised to 0.9.
            float size = Mathf.Clamp(Mathf.Min(hb.size.x, hb.size.z) / 0.62f, 0.9f, 2.2f);
            wornHat.localScale = Vector3.one * size;
            // Each press moves the hat by 0.04 and saves at once, so the fine tune survives a
            // restart.
            if (Keys.Pressed(Keys.RBRACKET))
            {
                hatLift += 0.04f;
                save["hatLift"] = hatLift.ToString(CultureInfo.InvariantCulture);
                Save();
                Say("Hat up!", 1.2f);
            }
            if (Keys.Pressed(Keys.LBRACKET))
            {
                hatLift -= 0.04f;
                save["hatLift"] = hatLift.ToString(CultureInfo.InvariantCulture);
                Save();
                Say("Hat down!", 1.2f);
            }
            // Sits on the top of the head box, sunk 0.06 per unit of size, plus the player's fine
            // tune.
            wornHat.position = new Vector3(hb.center.x, hb.max.y - 0.06f * size + hatLift, hb.center.z);
            // The first placement dumps the head measurement and every player renderer into the
            // map notes, once per session.
            if (!loggedHead)
            {
                loggedHead = true;
                StringBuilder b = new StringBuilder("HEAD (for the hat): head at " + V(head.position) + ", " + headRends.Count
                    + " head pictures, measured top " + V(hb.max) + " size " + V(hb.size) + System.Environment.NewLine);
                foreach (Renderer r in headRends)
                    b.AppendLine("   " + PathOf(r.transform) + " " + r.GetType().Name + " bounds " + V(r.bounds.center) + " size " + V(r.bounds.size));
                if (me != null)
                    foreach (Renderer r in me.GetComponentsInChildren<Renderer>())
                        b.AppendLine("   (player) " + PathOf(r.transform) + " " + r.GetType().Name + " top " + r.bounds.max.y.ToString("0.00") + " size " + V(r.bounds.size));
                SecretLabPlugin.Inst?.MapNote(b.ToString());
            }
            // look was checked against a near-zero length above, so normalizing it is always
            // defined.
            wornHat.rotation = Quaternion.LookRotation(look.normalized, Vector3.up);
        }

        // ---- what you are looking at: close, and in front of the camera ----
        aimed = null;
        // Nothing is aimed while a popup is open or during a ride, so J cannot trigger a Thing
        // then.
        if (popText == null && ride == 0)
        {
            Camera cam = Camera.main;
            Vector3 here = MyPos();
            // A Thing must score above 0 to be chosen.
            float best = 0f;
            foreach (Thing t in things)
            {
                if (!t.on()) continue;
                Vector3 p = t.at();
                float d = Vector3.Distance(here, p);
                if (d > t.range) continue;
                // The score is closeness plus facing. For example at 1 m with a range of 2.2,
                // closeness is 0.545; looking straight at it adds 1 for 1.545, while a Thing right
                // behind the camera gets 0.545 - 1, below zero.
                float score = 1f - d / t.range;
                if (cam != null) score += Vector3.Dot(cam.transform.forward, (p - cam.transform.position).normalized);
                // The strict > keeps the earlier Thing when two score the same.
                if (score > best) { best = score; aimed = t; }
            }
        }

        // ---- J: use ----
        if (Keys.Pressed(Keys.J))
        {
            // J acts in order of priority: close the popup, use the aimed Thing, take the right
            // tube, search for the box.
            if (popText != null) popText = null;
            else if (aimed != null) aimed.act();
            else if (wantTube != null)
            {
                // The tube in the world is switched off, not destroyed.
                Set("hasTube");
                try { wantTube.gameObject.SetActive(false); } catch { }
                wantTube = null;
                Say("You got the PURPLE + DIAMOND + TOMATO TUBE!", 5f);
            }
            else if (F("panelFlipped") && secBox == null && !F("hasButton") && !F("buttonIn") && noCrates && Vector3.Distance(MyPos(), TUBEJOB_AT) < 40f)
            {
                // no crate stack was found: the box turns up where you search
                Camera cam = Camera.main;
                // Placed 1.3 m in front of the player along the flat view direction and dropped to
                // the floor.
                Vector3 fwd = cam != null ? Vector3.ProjectOnPlane(cam.transform.forward, Vector3.up).normalized : Vector3.forward;
                // OnFloor keeps the raw point when nothing solid is below it.
                Vector3 spot = OnFloor(MyPos() + fwd * 1.3f);
                // LookRotation(-fwd) gives the yaw facing back at the player; adding 180 gives
                // fwd's own yaw, so the box's +z points away and its label on -z faces the player.
                PlaceSecurityBox(spot, Quaternion.LookRotation(-fwd).eulerAngles.y + 180f, true);
                Say("You searched around... a box: SCRAPPED IDEAS!", 4f);
            }
        }
        // Escape closes a popup as well as J.
        if (popText != null && Keys.Pressed(Keys.ESC)) popText = null;
    }

    /// <summary>
    /// Counts as in the base above y 150 and within 120 m of a fixed point on the horizontal plane.
    /// </summary>
    private bool NearBase()
    {
        Vector3 p = MyPos();
        return p.y > 150f && Vector3.Distance(new Vector3(p.x, 0f, p.z), new Vector3(-145f, 0f, 860f)) < 120f;
    }

    // ========= the glitchy door =========

    private void FindDoor()
    {
        // The door search runs only until the door is found, and only within 70 m of where it
        // stands.
        if (door != null) return;
        if (Vector3.Distance(MyPos(), DOOR_AT) > 70f) return;
        foreach (Transform t in FindObjectsOfType<Transform>())
        {
            // It must have the exact name and be within 3 m of DOOR_AT, so a same-named object
            // elsewhere is skipped.
            if (t.name != "Lab_Door_5" || Vector3.Distance(t.position, DOOR_AT) > 3f) continue;
            door = t.GetComponent<Rigidbody>();
            doorHinge = t.GetComponent<HingeJoint>();
            if (door != null)
            {
                // The lamp starts at intensity 0; GlitchDoor sets it every frame.
                doorLight = Build.Lamp(t, new Vector3(0f, 2.6f, 0f), 5f, 0f, new Color(0.4f, 0.8f, 1f));
                SecretLabPlugin.Inst?.Log("found the glitchy door");
            }
            // Stops at the first match even when it has no rigidbody; the search then runs again
            // the next second.
            return;
        }
    }

    /// The door swings about at random and pushes you back until it is opened.
    private void GlitchDoor(float dt)
    {
        // The door glitches until doorOpen is set, and only after FindDoor has found it.
        if (door == null) return;
        bool open = F("doorOpen");
        // While closed, about 30% of frames draw the light bright (3) and the rest dim (0.2),
        // which makes the flicker.
        if (doorLight != null) doorLight.intensity = open ? 0f : (Random.value < 0.3f ? 3f : 0.2f);
        if (open) return;
        glitchT -= dt;
        if (glitchT <= 0f)
        {
            // The next shove comes in 0.15 to 0.9 seconds, so the rhythm never settles.
            glitchT = Random.Range(0.15f, 0.9f);
            Vector3 axis = doorHinge != null ? door.transform.TransformDirection(doorHinge.axis) : Vector3.up;
            door.isKinematic = false;
            door.WakeUp();
            // Spins the door at up to 9 rad/s either way about its hinge axis; it is made
            // non-kinematic and woken first so the spin takes effect.
            door.angularVelocity = axis * Random.Range(-9f, 9f);
        }
        // Measured to the door's centre of mass, so the push follows the door as it swings.
        float d = Vector3.Distance(MyPos(), door.worldCenterOfMass);
        blockT -= dt;
        // Within 1.4 m, the hip is shoved 6 m/s away on the flat plus 2 m/s up; if the player
        // stands exactly at the centre, +z is used.
        if (d < 1.4f && hip != null)
        {
            Vector3 away = MyPos() - door.worldCenterOfMass;
            away.y = 0f;
            if (away.sqrMagnitude < 0.01f) away = Vector3.forward;
            hip.velocity = away.normalized * 6f + Vector3.up * 2f;
            // The message repeats at most every 3 seconds, even though the push happens every
            // frame.
            if (blockT <= 0f)
            {
                blockT = 3f;
                // Three messages: with the hat the USB hint, after a first meeting the short
                // refusal, otherwise the "need a HAT" hint.
                Say(F("hatOn") ? "ZZZT! Use your hat's USB arm on it! (look at the door, press J)"
                    : (F("sawDoor") ? "ZZZT! The glitchy door won't let you in!" : "The door is GLITCHING! It won't let you in... you need a HAT first!"), 4f);
            }
            // sawDoor is what moves the objective list on to the elevator hint.
            if (!F("sawDoor")) Set("sawDoor");
        }
    }

    // ========= the surface elevator and its panel =========

    private void FindElevator()
    {
        // Runs until the cabin is found, and looks for the game's Elevator type by name.
        if (lift != null) return;
        System.Type t = Reflect.FindType("Elevator");
        if (t == null) return;
        foreach (Object o in FindObjectsOfType(t))
        {
            Component e = o as Component;
            // Only the elevator named Elevator_1 gets the panel.
            if (e == null || e.name != "Elevator_1") continue;
            elevator = e;
            Component lf = Reflect.Get(e, "liftItself") as Component;
            // Prefers the reflected liftItself field, then a child named "Lift"; with neither,
            // lift stays null and the search runs again next second.
            lift = lf != null ? lf.transform : e.transform.Find("Lift");
            if (lift != null) SetupPanel();
            return;
        }
    }

    /// <summary>
    /// Turns the plate toward its flipped state and plays the button press animation.
    /// </summary>
    private void PanelTick(float dt)
    {
        if (panelPlate == null) return;
        // Before the flip, two mixed sine waves make the plate struggle.
        if (!F("panelFlipped"))
        {
            // trying to flip, and not making it
            float a = Mathf.Sin(Time.time * 7f) * 35f + Mathf.Sin(Time.time * 17f) * 12f;
            // Max with 0 keeps the swing on one side only, from 0 to at most 47 degrees, so it
            // never gets near the 180 of a real flip.
            panelPlate.localRotation = Quaternion.Euler(0f, Mathf.Max(0f, a), 0f);
        }
        else
        {
            // Moves at 2.5 per second, so the full 180 degree turn takes 0.4 s.
            flipK = Mathf.MoveTowards(flipK, 1f, dt * 2.5f);
            panelPlate.localRotation = Quaternion.Euler(0f, 180f * flipK, 0f);
        }
        // the button goes in for a moment when pressed
        if (pressT >= 0f)
        {
            pressT += dt;
            // The button sits at 0.005 for the first 0.3 s, then returns to its usual 0.02.
            if (panelButton != null) panelButton.localPosition = new Vector3(0f, 0f, pressT < 0.3f ? 0.005f : 0.02f);
            // Resetting to -1 stops the animation until the next press.
            if (pressT > 0.3f) pressT = -1f;
        }
    }

    // ========= the tube job tube =========

    /// Looks for a science container close to you; only PURPLE + DIAMOND + TOMATO will do.
    private void TubeTick(float dt)
    {
        // Scans every half second instead of every frame.
        tubeScanT -= dt;
        if (tubeScanT > 0f) return;
        tubeScanT = 0.5f;
        // The last scan's result is cleared first, so a tube the player walked away from stops
        // being offered.
        wantTube = null;
        tubeHint = "";
        // Nothing is scanned once the tube is taken, or before the whiteboard has been read.
        if (F("hasTube") || !F("readBoard")) return;
        Vector3 p = MyPos();
        if (Vector3.Distance(p, TUBEJOB_AT) > 60f) return;
        // Only containers within 3 m count; best shrinks to the nearest right one as matches are
        // found.
        float best = 3f;
        foreach (string tname in new[] { "MountainBaseScienceLargeContainer", "MountainBaseScienceSmallContainer" })
        {
            System.Type t = Reflect.FindType(tname);
            if (t == null) continue;
            foreach (Object o in FindObjectsOfType(t))
            {
                Component c = o as Component;
                // Containers that are switched off, such as a tube already taken, are skipped.
                if (c == null || !c.gameObject.activeInHierarchy) continue;
                float d = Vector3.Distance(p, c.transform.position);
                if (d > best) continue;
                object pkg = Reflect.Get(c, "sciencePackage");
                // The mix is read through reflected fields and compared by its ToString text; any
                // missing value reads "?".
                string liquid = Reflect.Get(pkg, "scienceLiquid")?.ToString() ?? "?";
                string ore = Reflect.Get(pkg, "scienceOre")?.ToString() ?? "?";
                string veg = Reflect.Get(pkg, "scienceVegitable")?.ToString() ?? "?";
                // The wrong mix sets the hint instead; with several wrong tubes in reach, the last
                // one scanned is the one shown.
                if (liquid == "Purple" && ore == "Diamond" && veg == "Tomato")
                {
                    wantTube = c;
                    best = d;
                }
                else tubeHint = "This tube is " + liquid.ToUpper() + " + " + ore.ToUpper() + " + " + veg.ToUpper() + ". The hat needs PURPLE + DIAMOND + TOMATO!";
            }
        }
        // A right tube in reach overrides any wrong-tube hint, so OnGUI shows the take prompt
        // instead.
        if (wantTube != null) tubeHint = "";
    }

    // ========= welding =========

    private void WeldTick(float dt)
    {
        // The arm is placed every frame; at rest it sits at its base point.
        if (weldArm != null)
        {
            // Ramps in over the first 0.8 s and out over the 0.8 s before 6.2. At weldT 0.4 this
            // gives 0.5; from 0.8 to 5.4 it is 1; at 5.8 it is 0.5; after 6.2 it is 0.
            float down = weldT >= 0f ? Mathf.Clamp01(weldT / 0.8f) * Mathf.Clamp01((6.2f - weldT) / 0.8f) : 0f;
            // While welding, the arm also sweeps 0.4 m side to side and 0.25 m front to back on
            // two different rates, and it drops up to 2.1 m.
            weldArm.localPosition = new Vector3(-3.5f + (weldT >= 0f ? Mathf.Sin(weldT * 3f) * 0.4f : 0f),
                4.4f - 2.1f * down,
                12f + (weldT >= 0f ? Mathf.Cos(weldT * 2.3f) * 0.25f : 0f));
        }
        // Nothing more happens until the welding table action sets weldT to 0.
        if (weldT < 0f) return;
        weldT += dt;
        // the hat room light flickers orange while welding
        if (labLights.Count > 3)
            labLights[3].color = weldT < 6f && Random.value < 0.5f ? new Color(1f, 0.6f, 0.2f) : new Color(1f, 0.95f, 0.85f);
        // At 6.5 s the hat is made: the table parts go, the finished hat shows, and weldT returns
        // to -1 so the arm goes back up.
        if (weldT > 6.5f)
        {
            weldT = -1f;
            Set("hatMade");
            tableParts.gameObject.SetActive(false);
            finishedHat.gameObject.SetActive(true);
            Say("DING! A brand new GADGET HAT! Look at it and press J to put it on!", 6f);
        }
    }

    // ========= the screen =========

    private void OnGUI()
    {
        // The styles are built here because Unity only lets GUI.skin be used inside OnGUI.
        if (big == null)
        {
            big = new GUIStyle(GUI.skin.label) { fontSize = 28, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter, wordWrap = true };
            big.normal.textColor = new Color(1f, 0.9f, 0.4f);
            small = new GUIStyle(GUI.skin.label) { fontSize = 17, fontStyle = FontStyle.Bold, wordWrap = true };
            small.normal.textColor = Color.white;
            box = new GUIStyle(small) { alignment = TextAnchor.MiddleCenter, fontSize = 22 };
            box.normal.textColor = new Color(1f, 0.9f, 0.4f);
            pop = new GUIStyle(small) { fontSize = 20 };
        }
        // Every rectangle below is laid out from the screen size in pixels.
        float w = Screen.width;
        float h = Screen.height;

        // ---- the drop: dark, with streaks rushing past and a depth count ----
        if (ride == 1 && rideT > 2.6f)
        {
            // fall goes from 0 to 1 over 3.6 s after the drop starts at 2.6 s.
            float fall = Mathf.Clamp01((rideT - 2.6f) / 3.6f);
            // The black fades in over 0.4 s, stays full, then fades out over 1 s after 6.4 s, so
            // the 6.2 s teleport stays hidden.
            float dark = rideT < 3f ? (rideT - 2.6f) / 0.4f : (rideT > 6.4f ? Mathf.Clamp01(1f - (rideT - 6.4f)) : 1f);
            GUI.color = new Color(0f, 0f, 0f, dark);
            GUI.DrawTexture(new Rect(0f, 0f, w, h), Texture2D.whiteTexture);
            GUI.color = Color.white;
            if (rideT < 6.3f)
            {
                // speed = 1 - fall², so the streaks rush at first and slow to a stop at the
                // bottom.
                float speed = 1f - fall * fall;
                GUI.color = new Color(1f, 1f, 1f, 0.5f * dark);
                for (int i = 0; i < 24; i++)
                {
                    // i * 97 % 100 spreads the 24 streaks across the width without using random
                    // numbers.
                    float x = i * 97 % 100 / 100f * w;
                    // The streaks scroll by rideT times 2400 times speed pixels and wrap by the
                    // screen height.
                    float y = (i * 37 % 100 / 100f * h - rideT * 2400f * speed) % h;
                    // C#'s % keeps the sign of its left side, so a negative result must be moved
                    // back onto the screen by adding h.
                    if (y < 0f) y += h;
                    GUI.DrawTexture(new Rect(x, y, 3f, 40f + 160f * speed), Texture2D.whiteTexture);
                }
                GUI.color = Color.white;
                // The depth eases out: 1 - (1 - fall)². At fall 0.5 that is 0.75 of 113, 84.75,
                // shown as -85 m.
                int metres = Mathf.RoundToInt(Mathf.Lerp(0f, 113f, 1f - (1f - fall) * (1f - fall)));
                // The text switches to slowing down once speed falls to 0.4, which happens at fall
                // of about 0.775.
                GUI.Label(new Rect(0f, h * 0.4f, w, 50f), speed > 0.4f ? "WHOOOOOSH!!!" : "...slowing down...", big);
                GUI.Label(new Rect(0f, h * 0.5f, w, 50f), "-" + metres + " m", big);
            }
        }
        // ---- going up: fade out and back in ----
        if (ride == 2)
        {
            // Going up, it fades to black over 0.6 s, holds until the 2.2 s teleport, then fades
            // back over 0.8 s.
            float dark = rideT < 2.2f ? Mathf.Clamp01(rideT / 0.6f) : Mathf.Clamp01(1f - (rideT - 2.2f) / 0.8f);
            GUI.color = new Color(0f, 0f, 0f, dark);
            GUI.DrawTexture(new Rect(0f, 0f, w, h), Texture2D.whiteTexture);
            GUI.color = Color.white;
            if (rideT < 2.2f) GUI.Label(new Rect(0f, h * 0.45f, w, 50f), "Going UP...", big);
        }

        // ---- the objective list, top right ----
        List<string> rows = Objective();
        if (rows.Count > 0)
        {
            float bw = 460f;
            // The box height grows by 24 per row plus 34 for the heading.
            float bh = 34 + rows.Count * 24;
            // The box is anchored 12 px from the top right corner.
            GUI.Box(new Rect(w - bw - 12f, 12f, bw, bh), "");
            GUI.Label(new Rect(w - bw, 16f, bw - 20f, 26f), "SECRET LAB", small);
            for (int i = 0; i < rows.Count; i++)
                GUI.Label(new Rect(w - bw, 40 + i * 24, bw - 20f, 26f), rows[i], small);
        }

        // ---- the prompt ----
        if (aimed != null && popText == null)
            GUI.Label(new Rect(0f, h * 0.62f, w, 40f), "J   " + aimed.label(), box);
        else if (wantTube != null)
            GUI.Label(new Rect(0f, h * 0.62f, w, 40f), "J   take the PURPLE + DIAMOND + TOMATO tube!", box);
        else if (tubeHint != "")
            GUI.Label(new Rect(0f, h * 0.62f, w, 40f), tubeHint, box);
        else if (F("panelFlipped") && secBox == null && !F("hasButton") && !F("buttonIn") && noCrates && Vector3.Distance(MyPos(), TUBEJOB_AT) < 40f)
            GUI.Label(new Rect(0f, h * 0.66f, w, 40f), "On the crate stacks by the tube job? Press J to search there!", box);

        // Drawn after the prompt so the part-two overlays sit above it.
        Part2GUI(w, h);

        // Drawn late, so the message shows on top of the overlays before it.
        if (msgT > 0f) GUI.Label(new Rect(0f, h * 0.2f, w, 80f), msg, big);

        // ---- a note or the whiteboard, read up close ----
        if (popText != null)
        {
            // The popup is 760 x 560 at most, and shrinks to leave 20 px on each side of a small
            // screen.
            float pw = Mathf.Min(760f, w - 40f);
            float ph = Mathf.Min(560f, h - 40f);
            Rect r = new Rect((w - pw) / 2f, (h - ph) / 2f, pw, ph);
            GUI.color = new Color(1f, 1f, 1f, 0.97f);
            GUI.Box(r, "");
            // Two boxes on top of each other look darker than one.
            GUI.Box(r, ""); // twice, so it is darker
            GUI.color = Color.white;
            GUI.Label(new Rect(r.x, r.y + 14f, pw, 40f), popTitle, big);
            GUI.Label(new Rect(r.x + 30f, r.y + 64f, pw - 60f, ph - 110f), popText, pop);
            GUI.Label(new Rect(r.x, r.y + ph - 40f, pw, 30f), "(J to close)", box);
        }
    }

    /// <summary>
    /// Returns the rows for the latest stage reached. The checks run from the end of the quest back
    /// to its start, so only the most advanced stage's rows show.
    /// </summary>
    private List<string> Objective()
    {
        List<string> rows = new List<string>();
        // With the hat on, part two supplies the rows.
        if (F("hatOn")) { Part2Objective(rows); return rows; }
        if (F("hatMade")) { rows.Add("Put on the GADGET HAT! (welding table, J)"); return rows; }
        if (F("readBoard"))
        {
            rows.Add(HasAll() ? "Take the parts to the WELDING TABLE in the secret lab!" : "Find the HAT PARTS:");
            rows.Add((F("hasTube") ? "[X] " : "[  ] ") + "a tube: PURPLE + DIAMOND + TOMATO (tube job)");
            rows.Add((F("hasArm") ? "[X] " : "[  ] ") + "a small ARM with 4 fingers (by the rocket room)");
            rows.Add((F("hasWelder") ? "[X] " : "[  ] ") + "a WELDER (smallinator room, by the window)");
            return rows;
        }
        if (F("visitedLab")) { rows.Add("Look around the secret lab... the GADGET HATS room!"); return rows; }
        if (F("buttonIn")) { rows.Add("PRESS the button in the elevator!"); return rows; }
        if (F("hasButton")) { rows.Add("Put the BUTTON in the elevator's panel!"); return rows; }
        if (F("panelFlipped"))
        {
            rows.Add("The panel has no button! Somebody hid the scrapped ideas...");
            rows.Add("...up on the CRATE STACKS by the TUBE JOB!");
            return rows;
        }
        if (F("sawDoor"))
        {
            rows.Add("The door is glitching... you need a HAT.");
            rows.Add("Something in the ELEVATOR is trying to flip...");
            return rows;
        }
        return rows;
    }

    /// <summary>
    /// What the hat holds: heldSmall by the small claw, heldCar by the big arms. FixedUpdate moves
    /// them.
    /// </summary>
    private Rigidbody heldSmall, heldCar;
    /// <summary>
    /// True while the spider feet have the player stuck to a surface.
    /// </summary>
    private bool walking;
    /// <summary>
    /// walkN is the current surface normal and walkPt the point held onto.
    /// </summary>
    private Vector3 walkN = Vector3.up, walkPt;
    /// <summary>
    /// Grows with distance walked and drives the arms' stepping.
    /// </summary>
    private float walkPhase;
    /// <summary>
    /// Seconds spent without a surface under the player while walking.
    /// </summary>
    private float walkLost;
    /// <summary>
    /// Collider-less rods: one for the small claw, one for the USB cable and one for its plug.
    /// </summary>
    private Transform clawRod, usbRod, usbPlug;
    /// <summary>
    /// Indices 0 and 1 are the first arm's two segments, 2 and 3 the second arm's, and 4 and 5 the
    /// two claws.
    /// </summary>
    private readonly Transform[] bigArm = new Transform[6]; // two segments + their claw, each

    /// <summary>
    /// Removes the key instead of writing "0"; F reads both the same, as false.
    /// </summary>
    private void Clear(string k) { save.Remove(k); Save(); }

    /// <summary>
    /// The point the hat powers start from, 0.3 above the worn hat scaled by its size, or 1 m above
    /// the player without a hat.
    /// </summary>
    private Vector3 HatPt()
    {
        if (wornHat != null) return wornHat.position + Vector3.up * 0.3f * wornHat.localScale.y;
        return MyPos() + Vector3.up;
    }

    /// <summary>
    /// Whether a collider is part of the local player's hierarchy; with no player, nothing counts
    /// as theirs.
    /// </summary>
    private bool IsMine(Collider c) { return me != null && c != null && c.transform.IsChildOf(me.transform); }

    /// A player CAR is a PlayerVehicle (or has one above it). Only those count as cars.
    private static bool IsVehicle(Rigidbody rb)
    {
        // Looks up the vehicle type by name on each call and checks the body and all its parents
        // for it.
        System.Type pv = Reflect.FindType("PlayerVehicle");
        return rb != null && pv != null && rb.GetComponentInParent(pv) != null;
    }

    /// A ray against the world only: the nearest hit that is NOT the player and NOT a thing
    /// with a rigidbody.
    private bool CastWorld(Vector3 from, Vector3 dir, float dist, out RaycastHit hit)
    {
        // Returns only hits on static geometry, skipping the player and anything with a rigidbody,
        // and keeps the nearest one.
        hit = default;
        if (dir.sqrMagnitude < 0.000001f) return false;
        float best = float.MaxValue;
        bool any = false;
        // Uses the same ~4 mask and ignores triggers, like the other casts here.
        foreach (RaycastHit h in Physics.RaycastAll(from, dir.normalized, dist, ~4, QueryTriggerInteraction.Ignore))
        {
            if (h.collider == null || h.collider.attachedRigidbody != null || IsMine(h.collider)) continue;
            // The hits are not assumed to be in order, so the nearest is found by comparing
            // distances.
            if (h.distance >= best) continue;
            best = h.distance;
            hit = h;
            any = true;
        }
        return any;
    }

    /// <summary>
    /// A hidden cylinder with no collider and its own colour material, kept across scene loads;
    /// Bone places and shows it.
    /// </summary>
    private static Transform Rod(Color c)
    {
        GameObject o = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
        // A rod must not push the player or the things it holds.
        DestroyImmediate(o.GetComponent<Collider>());
        o.GetComponent<Renderer>().sharedMaterial = Paint.Get(c);
        DontDestroyOnLoad(o);
        // Starts hidden until Bone first places it.
        o.SetActive(false);
        return o.transform;
    }

    /// A rod between two points, scaled to the distance.
    private static void Bone(Transform t, Vector3 a, Vector3 b, float r)
    {
        // Stretches a cylinder between a and b. Unity's default cylinder is 2 units tall and 1
        // wide, hence half the length on y and twice the radius on x and z.
        Vector3 d = b - a;
        float len = d.magnitude;
        t.position = (a + b) * 0.5f;
        t.rotation = len > 0.0001f ? Quaternion.FromToRotation(Vector3.up, d / len) : Quaternion.identity;
        // For a 3 m rod of radius 0.1 the scale is (0.2, 1.5, 0.2). The length is kept above
        // 0.001, and a zero-length rod just keeps the identity rotation.
        t.localScale = new Vector3(r * 2f, Mathf.Max(len, 0.001f) * 0.5f, r * 2f);
        if (!t.gameObject.activeSelf) t.gameObject.SetActive(true);
    }

    // ========= part 2: the orb, the door, the sneak out, the car's voice =========

    private static readonly Vector3 ORB_AT = new Vector3(-141.4f, 224.2f, 901.4f);
    /// <summary>
    /// The point the jumpers gather around and the height the escape is measured from.
    /// </summary>
    private static readonly Vector3 BIG_FLOOR1 = new Vector3(-92.61f, 169.86f, 856.67f);
    private static readonly Color ORBCOL = new Color(0.4f, 1f, 0.9f);
    private static readonly Color BOTWHITE = new Color(0.92f, 0.93f, 0.95f);
    private static readonly Color GLITCH = new Color(0.3f, 0.9f, 1f);

    /// <summary>
    /// orbCase and orbDome are the container and its lid, orb the floating orb itself.
    /// </summary>
    private Transform orbCase, orbDome, orb;
    private Light orbLight;
    /// <summary>
    /// Makes the container move onto the real floor once per session.
    /// </summary>
    private bool orbSnapped;
    /// <summary>
    /// Seconds until the next bot may spawn. Taking the orb sets it to 3, so the first bot comes a
    /// few seconds later.
    /// </summary>
    private float spawnT;

    private float bigFindT;
    /// <summary>
    /// The live security bots, both patrol and jumper bots.
    /// </summary>
    private readonly List<Bot> bots = new List<Bot>();
    /// <summary>
    /// Counts up from 0 while the car glitches; 6.5 is where the glitch ends and closing the trunk
    /// becomes possible.
    /// </summary>
    private float carT = -1f; // >=0 while the car shows the orb
    private float voiceT = -1f; // >=0 while the VOICE quote is playing
    /// <summary>
    /// The flickering gadget parts added around the car, destroyed when the glitch ends.
    /// </summary>
    private readonly List<Transform> glitch = new List<Transform>();
    /// <summary>
    /// One line is revealed every 2.2 seconds; with 10 lines the speech takes 22 s before the flags
    /// are set.
    /// </summary>
    private static readonly string[] VOICE = {
        "Hello! I am your car. The ORB gave me ALL MY GADGETS!",
        "1  TRUCK BACK: my back turns into a truck!",
        "2  SPIDER LEGS: I walk up mountains, walls... anywhere!",
        "3  SENTRY GRAPPLE: a hook pops out of my roof!",
        "     (fall off a mountain and it shoots all by itself!)",
        "4  LET GO of the rope",
        "5  RAFT MODE: in water, my sides turn into a raft with a tarp!",
        "6  JET MODE: a jet, 2 wings... and I FLY! (SHIFT = boost)",
        "7  GET OUT",
        "Careful: when I get damaged, my gadgets get damaged too!"
    };

    /// A security bot: wheels, a shell, an eye, a light on top and a "!" that shows when
    /// it sees you. It patrols, or (a jumper) bounces at the bottom of the big elevator.
    private class Bot
    {
        /// <summary>
        /// t is the bot's root and bang its "!" mark.
        /// </summary>
        public Transform t;
        public Transform bang;
        public Vector3 dir;
        public Vector3 home;
        /// <summary>
        /// Seconds left standing still and turning before a new direction is picked.
        /// </summary>
        public float pause;
        /// <summary>
        /// Seconds of sight built up; it rises while the bot sees the player and falls when it does
        /// not. At 0.9 the player is caught.
        /// </summary>
        public float seen;
        /// <summary>
        /// Metres driven since the last pause; at 7 m the bot stops to look around.
        /// </summary>
        public float travel;
        /// <summary>
        /// Grows from 0 to 1 as the bot rises out of the floor; it must pass 0.9 before the bot can
        /// see.
        /// </summary>
        public float grow;
        public bool jumper;
        /// <summary>
        /// The bot's index, used to offset each jumper's bounce.
        /// </summary>
        public int n;
    }

    /// <summary>
    /// The cabin of the big mountain elevator; the jumper and escape checks use it.
    /// </summary>
    private Transform bigLift;
    private Bounds bigBounds;      // the inside of the elevator cube, in its own space
    private bool bigMeasured;      // measured once, not every frame
    /// <summary>
    /// True while the jumpers are at the bottom of the big elevator; no new patrol bots spawn then.
    /// </summary>
    private bool jumpers;
    /// <summary>
    /// Makes the message about the bots jumping show once per jumper set.
    /// </summary>
    private bool saidJump;
    /// <summary>
    /// nearCar is the nearest car found by the scan; orbCar is the car the orb was put in.
    /// </summary>
    private Rigidbody nearCar, orbCar;
    /// <summary>
    /// Countdown for the half-second car scan.
    /// </summary>
    private float carScanT;

    /// <summary>
    /// Only true between taking the orb and escaping; being caught clears hasOrb.
    /// </summary>
    private bool Carrying { get { return F("hasOrb") && !F("escaped"); } }
    /// <summary>
    /// Drives the intercom timing in Part2GUI; -1 when off.
    /// </summary>
    private float alarmT = -1f;    // counts up while you carry the orb (>=0)

    /// <summary>
    /// Builds the orb container, the orb and the hat's hidden tool rods, and registers the part-two
    /// interactables.
    /// </summary>
    private void BuildPart2()
    {
        // ---- the ORB CONTAINER ----
        orbCase = new GameObject("OrbContainer").transform;
        DontDestroyOnLoad(orbCase.gameObject);
        orbCase.position = ORB_AT;
        Build.Cyl(orbCase, new Vector3(0, 0.4f, 0), 0.35f, 0.8f, DARK);   // base
        Build.Cyl(orbCase, new Vector3(0, 0.82f, 0), 0.38f, 0.05f, STEEL);
        // The dome is hidden when the container is opened.
        orbDome = Build.Cyl(orbCase, new Vector3(0, 1.1f, 0), 0.3f, 0.5f, new Color(0.8f, 0.95f, 1f, 0.35f)).transform;
        Build.Box(orbCase, new Vector3(0, 0.45f, -0.36f), new Vector3(0.6f, 0.42f, 0.01f), Color.white, false); // label
        Build.Text(orbCase, new Vector3(0, 0.6f, -0.37f), Quaternion.identity, "THIS ORB CAN MAKE ANY CAR", 0.04f, DARK);
        Build.Text(orbCase, new Vector3(0, 0.54f, -0.37f), Quaternion.identity, "INTO ALL OF THE CAR'S GADGETS!", 0.04f, DARK);
        Build.Text(orbCase, new Vector3(0, 0.46f, -0.37f), Quaternion.identity, "WARNING: ONLY USE ON MOVIES!", 0.04f, RED);
        Build.Text(orbCase, new Vector3(0, 0.36f, -0.37f), Quaternion.identity, "(compacted into an orb, so it doesn't", 0.025f, DARK);
        Build.Text(orbCase, new Vector3(0, 0.32f, -0.37f), Quaternion.identity, "take up too much space)", 0.025f, DARK);
        // the orb itself
        orb = new GameObject("TheOrb").transform;
        DontDestroyOnLoad(orb.gameObject);
        Build.Prim(PrimitiveType.Sphere, orb, Vector3.zero, Vector3.one * 0.32f, ORBCOL, false);
        Build.Prim(PrimitiveType.Sphere, orb, new Vector3(0.06f, 0.05f, -0.1f), Vector3.one * 0.12f, new Color(1f, 0.6f, 0.95f), false);
        Build.Prim(PrimitiveType.Sphere, orb, new Vector3(-0.07f, -0.04f, -0.09f), Vector3.one * 0.1f, YELLOW, false);
        orbLight = Build.Lamp(orb, Vector3.zero, 4f, 2f, ORBCOL);
        // Reloading while carrying the orb keeps the alarm going from the start.
        if (Carrying) alarmT = 0f; // still carrying it from before: the alarm goes on
        if (F("caseOpen")) orbDome.gameObject.SetActive(false);

        // ---- the hat's tools, built once and hidden ----
        // the big arms: two segments and a claw each
        for (int i = 0; i < bigArm.Length; i++) bigArm[i] = Rod(i % 2 == 0 ? STEEL : YELLOW);
        // The rods are built once here and only moved, shown and hidden after that.
        clawRod = Rod(STEEL);
        usbRod = Rod(DARK);
        usbPlug = Rod(new Color(0.3f, 0.5f, 1f));

        // ---- the hat's USB arm opens the glitchy door ----
        Add(() => door != null ? door.worldCenterOfMass : new Vector3(0, -9999, 0), 2.8f,
            () => "OVERRIDE the door with the hat's USB arm",
            () => F("hatOn") && !F("doorOpen") && door != null && usbT < 0f,
            () => { usbT = 0f; Say("The hat's USB arm comes out...", 2.5f); });
        // ---- the orb out of its container ----
        Add(() => orbCase.position + Vector3.up * 1.0f, 2.4f,
            () => !F("caseOpen") ? "open the CONTAINER" : "take the ORB",
            () => F("doorOpen") && !Carrying && !F("escaped") && !F("orbDone"),
            () =>
            {
                // Two stages again: open the dome, then take the orb, which starts the alarm and
                // the bot spawning.
                if (!F("caseOpen")) { Set("caseOpen"); orbDome.gameObject.SetActive(false); Say("The container opens... THE ORB!", 3f); return; }
                // spawnT 3 gives a short head start before the first bot.
                Set("hasOrb"); alarmT = 0f; spawnT = 3f; Say("You got the ORB!", 2.5f);
            });
        // ---- put it in the car ----
        Add(() => nearCar != null ? nearCar.worldCenterOfMass : new Vector3(0, -9999, 0), 6f,
            () => "open the TRUNK and put the ORB in",
            () => F("escaped") && !F("orbDone") && carT < 0f && voiceT < 0f && nearCar != null,
            () => StartCarGlitch());
        // ---- shut the trunk and the voice speaks ----
        Add(() => orbCar != null ? orbCar.worldCenterOfMass : new Vector3(0, -9999, 0), 12f,
            () => "close the TRUNK",
            () => carT >= 6.5f && voiceT < 0f && !F("orbDone"),
            () => { carT = -1f; voiceT = 0f; Say("...the car is back to normal. And then a VOICE...", 3f); });
    }

    /// <summary>
    /// Runs the part-two systems in order: slow searches, hat powers, the USB arm, the orb, the
    /// sneak out, then the car.
    /// </summary>
    private void Part2Tick(float dt)
    {
        bigFindT -= dt;
        // Finding the big elevator and placing the container on the floor run every 1.5 s.
        if (bigFindT <= 0f) { bigFindT = 1.5f; FindBigLift(); SnapOrbCase(); }

        HatPowers(dt);          // the grab, the throw, the big arms, walking on anything
        UsbTick(dt);            // the USB arm override
        // The orb is placed after UsbTick and before SneakTick, every frame.
        OrbTick(dt);

        // ---- the sneak out: the bots after you have the orb ----
        if (Carrying)
        {
            // alarmT keeps counting even while no bot is out.
            alarmT += dt;
            SneakTick(dt);
        }
        else if (bots.Count > 0) ClearBots();

        // Runs even while carrying, though its scan and glitch only do anything after the escape.
        CarTick(dt);
    }

    /// <summary>
    /// Runs until the big elevator is found.
    /// </summary>
    private void FindBigLift()
    {
        if (bigLift != null) return;
        System.Type t = Reflect.FindType("Elevator");
        if (t == null) return;
        foreach (Object o in FindObjectsOfType(t))
        {
            Component e = o as Component;
            if (e == null || e.name != "Mountain Elevator System") continue;
            Component lf = Reflect.Get(e, "liftItself") as Component;
            // Falls back to the elevator's own transform when it has no liftItself.
            bigLift = lf != null ? lf.transform : e.transform;
            SecretLabPlugin.Inst?.Log("found the big elevator");
            return;
        }
    }

    /// Inside the big elevator's cube (its bounds), in its own space. With a small margin.
    private bool InBigLift(Vector3 p)
    {
        // Tests the point in the cabin's own space, so the test follows the cabin as it moves and
        // turns.
        if (bigLift == null) return false;
        // The meshes are measured on the first call only, the same corner method as SetupPanel.
        if (!bigMeasured)
        {
            // measured once, from the lift's meshes in its own space
            bigMeasured = true;
            bool have = false;
            foreach (MeshFilter mf in bigLift.GetComponentsInChildren<MeshFilter>())
            {
                if (mf.sharedMesh == null) continue;
                Bounds bb = mf.sharedMesh.bounds;
                for (int i = 0; i < 8; i++)
                {
                    // The bits of i choose the corner of each mesh box, as in SetupPanel.
                    Vector3 c = new Vector3((i & 1) == 0 ? bb.min.x : bb.max.x, (i & 2) == 0 ? bb.min.y : bb.max.y, (i & 4) == 0 ? bb.min.z : bb.max.z);
                    Vector3 lp = bigLift.InverseTransformPoint(mf.transform.TransformPoint(c));
                    if (!have) { bigBounds = new Bounds(lp, Vector3.zero); have = true; }
                    else bigBounds.Encapsulate(lp);
                }
            }
            // With no meshes, a 4 x 3 x 4 box centred 1.5 up is used.
            if (!have) bigBounds = new Bounds(Vector3.up * 1.5f, new Vector3(4, 3, 4));
            SecretLabPlugin.Inst?.Log("the big elevator is " + bigBounds.size + " big");
        }
        Bounds b = bigBounds;
        // Bounds.Expand adds to the full size, so this widens by 1 m on each side in x and z and
        // by 1.5 m in y.
        b.Expand(new Vector3(2f, 3f, 2f)); // a little more: the edge is where the buttons are
        // The test is in the cabin's own space, like the bounds.
        return b.Contains(bigLift.InverseTransformPoint(p));
    }

    /// Put the orb case on the floor, once, when that part of the world is near.
    private void SnapOrbCase()
    {
        // Runs once, within 60 m of the container's stored point.
        if (orbSnapped || orbCase == null || Vector3.Distance(MyPos(), ORB_AT) > 60f) return;
        orbSnapped = true;
        orbCase.position = OnFloor(ORB_AT);
    }

    // ========= grabbing things with your HAT =========

    private void DropHeld() { heldSmall = null; heldCar = null; if (walking) StopWalk(); }

    /// <summary>
    /// Handles the hat's keys: H for the small claw, B for the big arms, V to walk on walls and
    /// space to let go.
    /// </summary>
    private void HatPowers(float dt)
    {
        // only while wearing the finished hat, with no note open and no ride going
        if (!(F("hatOn") && wornHat != null && popText == null && ride == 0))
        {
            // Losing the hat, opening a note or starting a ride drops whatever is held and ends
            // wall walking.
            if (heldSmall != null || heldCar != null || walking) DropHeld();
            HideArms();
            return;
        }
        Camera cam0 = Camera.main;
        // Throws go along the full camera forward, up or down included.
        Vector3 fwd = cam0 != null ? cam0.transform.forward : Vector3.forward;

        // ---- H: grab / throw a small thing ----
        if (Keys.Pressed(Keys.H))
        {
            // H throws what is held, at 12 m/s.
            if (heldSmall != null) { Throw(heldSmall, fwd, 12f); heldSmall = null; }
            else
            {
                // The small claw reaches 7 m and only takes non-vehicles.
                Rigidbody rb = AimBody(7f, false);
                if (rb != null) { heldSmall = rb; Say("The hat GRABBED it! (H again to throw)", 2.5f); }
                else Say("Look at something to grab, then press H", 2f);
            }
        }
        // ---- B: grab / throw a CAR, with the BIG ARMS ----
        if (Keys.Pressed(Keys.B))
        {
            // B throws the held car, at 16 m/s.
            if (heldCar != null) { Throw(heldCar, fwd, 16f); heldCar = null; }
            else
            {
                Rigidbody rb = AimBody(10f, true);
                // Grabbing a car ends wall walking, since both use the big arms.
                if (rb != null) { if (walking) StopWalk(); heldCar = rb; Say("BIG ARMS! You grabbed a CAR! (B again to throw it)", 3f); }
                else Say("Look at a CAR, then press B   (V = walk on walls)", 2.5f);
            }
        }
        // ---- V: WALK on anything (the spider feet) ----
        bool walkPress = Keys.Pressed(Keys.V);
        // Space only lets go while walking; it is not used otherwise here.
        bool stopWalk = Keys.Pressed(Keys.SPACE);
        // V toggles walking on and off.
        if (walkPress) { if (walking) StopWalk(); else StartWalk(); }
        else if (walking && stopWalk) StopWalk();

        // let go if it gets too far away
        if (heldSmall != null && Vector3.Distance(heldSmall.worldCenterOfMass, MyPos()) > 15f) heldSmall = null;
        // Anything held is let go once it is more than 15 m (small) or 18 m (car) from the player.
        if (heldCar != null && Vector3.Distance(heldCar.worldCenterOfMass, MyPos()) > 18f) heldCar = null;

        // The arms are drawn here; the held things are moved in FixedUpdate.
        DrawArms(dt);
    }

    /// What you look at: the BODY under the aim line, and ONLY if it really is what you
    /// could mean (a small rigidbody, or a car when the BIG ARMS are on).
    private Rigidbody AimBody(float maxDist, bool car)
    {
        // Finds what the camera points at. A static hit first, a kinematic body, the wrong kind of
        // body or something too heavy all mean nothing is grabbed.
        Camera cam = Camera.main;
        if (cam == null) return null;
        // The cast runs 8 m beyond maxDist because it starts at the camera, which may sit behind
        // the player; the reach itself is measured from the player below.
        RaycastHit[] hits = Physics.RaycastAll(cam.transform.position, cam.transform.forward, maxDist + 8f, ~4, QueryTriggerInteraction.Ignore);
        // Sorted by distance so the first usable hit really is the nearest.
        System.Array.Sort(hits, (a, b) => a.distance.CompareTo(b.distance));
        // The aim stops at the first thing it hits; your own body is skipped.
        foreach (RaycastHit h in hits)
        {
            if (h.collider == null || IsMine(h.collider)) continue; // YOUR OWN BODY: the arm goes through it
            Rigidbody rb = h.collider.attachedRigidbody;
            // A static collider stops the aim: things behind a wall cannot be grabbed.
            if (rb == null) return null; // the ray hit the world before anything you could grab
            // The body's centre must be within maxDist of the player, not of the camera.
            if (Vector3.Distance(rb.worldCenterOfMass, MyPos()) > maxDist) return null; // too far
            if (rb.isKinematic) return null; // a kinematic body is scenery
            bool isCar = IsVehicle(rb);
            // The small claw skips cars and the big arms skip anything that is not a car; either
            // way the aim stops here.
            if (car != isCar) return null; // cars only with the big arms, and only cars
            // The small claw takes at most 400 in mass units.
            if (!car && rb.mass > 400f) return null; // too heavy for the small claw
            return rb;
        }
        return null;
    }

    /// <summary>
    /// Sets the velocity outright, so the throw speed does not depend on the thing's mass.
    /// </summary>
    private void Throw(Rigidbody rb, Vector3 dir, float speed)
    {
        if (rb == null) return;
        // The extra 4 m/s up gives the throw an arc.
        rb.velocity = dir.normalized * speed + Vector3.up * 4f;
        Say("THROW!", 1.2f);
    }

    /// W A S D as a direction along the surface with normal n, from the camera's view.
    private Vector3 MoveDir(Vector3 n)
    {
        // Turns W A S D into a direction on the walking surface, seen from the camera; with no
        // camera, no move.
        Camera cam = Camera.main;
        if (cam == null) return Vector3.zero;
        Vector3 f = Vector3.ProjectOnPlane(cam.transform.forward, n);
        Vector3 r = Vector3.ProjectOnPlane(cam.transform.right, n);
        // When looking straight along the normal, such as down at a floor, the flat forward is
        // nearly zero, so the camera's up is used instead.
        if (f.sqrMagnitude < 0.01f) f = Vector3.ProjectOnPlane(cam.transform.up, n);
        f.Normalize();
        r.Normalize();
        Vector3 d = f * ((Keys.Down(Keys.W) ? 1f : 0f) - (Keys.Down(Keys.S) ? 1f : 0f))
                  + r * ((Keys.Down(Keys.D) ? 1f : 0f) - (Keys.Down(Keys.A) ? 1f : 0f));
        // W and D together give a length of about 1.41, which is cut to 1, so diagonals are no
        // faster.
        return d.sqrMagnitude > 1f ? d.normalized : d;
    }

    // ========= the SPIDER FEET: the hat drags you across anything =========

    private void StartWalk()
    {
        // Picks a surface to hold on to: a wall ahead, then what the camera looks at, then the
        // ground below.
        if (hip == null) return;
        // a wall in front of you, first; else the surface you look AT; else the ground
        Camera cam = Camera.main;
        // Casts from the hip, within 3 m, 3.5 m and 3 m in that order.
        Vector3 p = hip.position;
        // The first cast that hits sets the normal and point; the later ones do not run.
        if ((cam != null && CastWorld(p, Vector3.ProjectOnPlane(cam.transform.forward, Vector3.up), 3f, out RaycastHit h))
            || (cam != null && CastWorld(p, cam.transform.forward, 3.5f, out h))
            || CastWorld(p, Vector3.down, 3f, out h))
        {
            walkN = h.normal;
            walkPt = h.point;
        }
        else
        {
            Say("Get close to a wall, a ceiling or the ground!", 2.5f);
            return;
        }
        // walkLost starts at zero, so one missed cast at the start does not end the walk.
        walking = true;
        walkLost = 0f;
        // Gravity is turned off for every body of the player; StopWalk turns it back on.
        SetGravity(false);
        Say("BIG ARMS: walk on ANYTHING! W A S D   (V or SPACE lets go)", 4f);
    }

    private void StopWalk()
    {
        // Walking ends and gravity returns for all the player's bodies.
        walking = false;
        SetGravity(true);
    }

    private void SetGravity(bool on)
    {
        // Without a player there are no bodies to change.
        if (me == null) return;
        foreach (Rigidbody rb in me.GetComponentsInChildren<Rigidbody>())
            rb.useGravity = on;
    }

    /// The holding and the wall walking, in the physics step.
    void FixedUpdate()
    {
        // Held things and the spider feet are moved here, in step with the physics.
        float dt = Time.fixedDeltaTime;
        Camera cam = Camera.main;
        // The flat camera forward, so held things are placed in front of the player at a level
        // height.
        Vector3 f = Vector3.ProjectOnPlane(cam != null ? cam.transform.forward : Vector3.forward, Vector3.up);
        if (f.sqrMagnitude < 0.01f) f = Vector3.forward;
        f.Normalize();

        // ---- a held SMALL thing floats in front of you and follows the camera ----
        if (heldSmall != null)
            Hold(heldSmall, HatPt() + Vector3.up * 1.1f + f * 0.4f, 10f);
        // ---- a held CAR, lifted high above you ----
        if (heldCar != null)
        {
            // A car is held 2.8 m above and 0.8 m ahead, with a weaker gain than small things.
            Hold(heldCar, HatPt() + Vector3.up * 2.8f + f * 0.8f, 8f);
            // The car turns to face the flat camera direction at 4 per second, and its spin is
            // cancelled so it does not tumble.
            heldCar.MoveRotation(Quaternion.Slerp(heldCar.rotation, Quaternion.LookRotation(f, Vector3.up), Mathf.Clamp01(4f * dt)));
            heldCar.angularVelocity = Vector3.zero;
        }

        // ---- the SPIDER FEET ----
        if (walking && hip != null)
        {
            // The spider feet drive the hip's velocity toward a point off the surface.
            Vector3 p = hip.position;
            Vector3 move = MoveDir(walkN);

            // stick to the surface under you
            bool sticking = CastWorld(p + walkN * 0.3f, -walkN, 4f, out RaycastHit near);
            // A surface within 4 m along the current normal keeps the player stuck; the normal
            // blends 15% toward it each step so it does not snap.
            if (sticking)
            {
                // Blending and normalizing keep walkN a unit vector.
                walkN = Vector3.Slerp(walkN, near.normal, 0.15f).normalized;
                walkPt = near.point;
            }
            // walking into a wall: the wall takes over
            if (move.sqrMagnitude > 0.01f && CastWorld(p, move, 1.7f, out RaycastHit wall)
                && Vector3.Angle(wall.normal, walkN) > 30f)
                walkN = Vector3.Slerp(walkN, wall.normal, 0.2f).normalized;
            // off the EDGE of the surface: look for the next one round the corner
            if (!sticking && move.sqrMagnitude > 0.01f
                && CastWorld(p - walkN * 1.8f + move * 0.6f, -move, 2.5f, out RaycastHit corner))
            {
                // Casts back from a point below the surface and ahead, toward the player, to find
                // the face around an edge; the normal turns 30% toward it.
                walkN = Vector3.Slerp(walkN, corner.normal, 0.3f).normalized;
                walkPt = corner.point;
                sticking = true;
            }

            // 0.6 s without a surface ends the walk; any surface found resets the count.
            if (!sticking)
            {
                walkLost += dt;
                // Letting go turns gravity back on.
                if (walkLost > 0.6f) { StopWalk(); Say("You let go!", 1.5f); }
            }
            else walkLost = 0f;

            // Skipped on the step where the walk just ended.
            if (walking)
            {
                // pulled towards a point 1.3 m off the surface, plus the walking; set as a
                // velocity so your mass does not matter
                Vector3 tgt = walkPt + walkN * 1.3f;
                // The pull is 6 times the gap to the point 1.3 m off the surface, capped at 12
                // m/s; 2 m off gives exactly 12 m/s. Walking adds 4 m/s along the surface.
                hip.velocity = Vector3.ClampMagnitude((tgt - p) * 6f, 12f) + move * 4f;
                // Faster walking steps the arms faster.
                walkPhase += move.magnitude * dt * 6f;
            }
        }
    }

    /// <summary>
    /// Steers a body to a target by velocity: 1 m off with k 8 gives 8 m/s, capped at 25 m/s. Mass
    /// does not matter because the velocity is set.
    /// </summary>
    private static void Hold(Rigidbody rb, Vector3 target, float k)
    {
        Vector3 v = (target - rb.worldCenterOfMass) * k;
        rb.velocity = Vector3.ClampMagnitude(v, 25f);
        // Spin fades by 15% each physics step, so a held thing settles.
        rb.angularVelocity *= 0.85f;
    }

    // ========= the BIG ARMS actually hold the thing =========
    // Each arm is two rods, shoulder to elbow and elbow to hand, with a claw at the hand.
    private void HideArms()
    {
        // Only switches objects that are still on.
        foreach (Transform t in bigArm) if (t != null && t.gameObject.activeSelf) t.gameObject.SetActive(false);
        if (clawRod != null && clawRod.gameObject.activeSelf) clawRod.gameObject.SetActive(false);
    }

    /// <summary>
    /// Draws the small claw to a held small thing, and the two big arms to a held car or, while
    /// walking, to stepping points on the surface. The shoulders sit 0.25 m either side of the hat
    /// point along the camera's right.
    /// </summary>
    private void DrawArms(float dt)
    {
        Vector3 hat = HatPt();
        Camera cam = Camera.main;
        Vector3 right = cam != null ? cam.transform.right : Vector3.right;

        // ---- the small-thing CLAW (one little arm) ----
        if (heldSmall != null)
            Bone(clawRod, hat, heldSmall.worldCenterOfMass, 0.04f);
        else if (clawRod.gameObject.activeSelf) clawRod.gameObject.SetActive(false);

        // ---- the two BIG ARMS ----
        Vector3[] hands = null;
        // The elbows bend up, or away from the surface while walking.
        Vector3 bulge = Vector3.up;
        if (heldCar != null)
        {
            Vector3 c = heldCar.worldCenterOfMass;
            // The hands grip 1.1 m either side of the car's centre of mass, along the camera's
            // right.
            hands = new[] { c - right * 1.1f, c + right * 1.1f };
        }
        else if (walking)
        {
            // the SPIDER FEET: the arms reach out ALONG the surface and walk
            Vector3 fwdS = Vector3.ProjectOnPlane(cam != null ? cam.transform.forward : Vector3.forward, walkN).normalized;
            // A side direction along the surface, so the hands plant to the left and right of the
            // walking point.
            Vector3 side = Vector3.Cross(walkN, fwdS).normalized;
            hands = new[] {
                walkPt + side * 0.9f + fwdS * 0.6f * Mathf.Sin(walkPhase),
                walkPt - side * 0.9f + fwdS * 0.6f * Mathf.Sin(walkPhase + Mathf.PI)
            };
            bulge = walkN; // the elbow bends up off the surface, not into it
        }

        // With nothing to hold and no walking, the big arms are hidden.
        if (hands == null)
        {
            foreach (Transform t in bigArm) if (t.gameObject.activeSelf) t.gameObject.SetActive(false);
            return;
        }
        // Loops twice, once for each arm.
        for (int i = 0; i < 2; i++)
        {
            Vector3 sh = hat + right * (i == 0 ? -0.25f : 0.25f);
            Vector3 hand = hands[i];
            // The elbow sits at the middle of shoulder and hand, 0.7 along bulge and 0.5 further
            // out to the arm's side.
            Vector3 mid = Vector3.Lerp(sh, hand, 0.5f) + bulge * 0.7f + right * (i == 0 ? -0.5f : 0.5f); // the elbow bends OUT and up
            // Each arm's segments take two adjacent indices in bigArm.
            Bone(bigArm[i * 2], sh, mid, 0.12f);
            Bone(bigArm[i * 2 + 1], mid, hand, 0.1f);
            // the claw on the hand
            Bone(bigArm[4 + i], hand - (mid - hand).normalized * 0.1f, hand + (hand - mid).normalized * 0.05f, 0.18f);
        }
    }

    // ========= the hat's USB arm OVERRIDES the glitchy door =========

    private float usbT = -1f;

    /// <summary>
    /// Runs the USB override: 0.8 s to reach the door, then 2.4 s of progress, then the door opens.
    /// </summary>
    private void UsbTick(float dt)
    {
        if (usbT < 0f)
        {
            // Idle, the cable and plug are hidden once.
            if (usbRod.gameObject.activeSelf) { usbRod.gameObject.SetActive(false); usbPlug.gameObject.SetActive(false); }
            return;
        }
        usbT += dt;
        Vector3 hat = HatPt();
        Vector3 lock_ = door != null ? door.worldCenterOfMass : hat;
        // The tip goes from the hat to the door in 0.8 s.
        Vector3 tip = Vector3.Lerp(hat, lock_, Mathf.Clamp01(usbT / 0.8f));
        Bone(usbRod, hat, tip, 0.03f);
        // The plug is a short rod past the tip, in the same direction.
        Bone(usbPlug, tip, tip + (lock_ - hat).normalized * 0.12f, 0.05f);
        // After 3.2 s in total the door opens and usbT goes back to -1.
        if (usbT > 3.2f)
        {
            usbT = -1f;
            Set("doorOpen");
            if (door != null)
            {
                Vector3 axis = doorHinge != null ? door.transform.TransformDirection(doorHinge.axis) : Vector3.up;
                // The door gets one swing about its hinge; GlitchDoor no longer shoves it once
                // doorOpen is set.
                door.angularVelocity = axis * 4f; // and it swings OPEN
            }
            Say("ACCESS GRANTED! The hat's USB OVERRODE the door!", 5f);
        }
    }

    // ========= the orb =========

    private void OrbTick(float dt)
    {
        // Decides where the orb is, in the case, with the player or going into the car, and hides
        // it once it is gone.
        if (orb == null) return;
        // In the case until it is taken, escaped with or used.
        bool inCase = !F("hasOrb") && !F("escaped") && !F("orbDone");
        // With the player while carrying, and after the escape until 0.6 s into the glitch or
        // until the voice starts; then it is hidden, as if in the trunk.
        bool withYou = Carrying || (F("escaped") && !F("orbDone") && carT < 0.6f && voiceT < 0f); // put in the trunk: vanishes
        bool show = inCase || withYou;
        // only switch it when the wanted state actually changes
        if (orb.gameObject.activeSelf != show) orb.gameObject.SetActive(show);
        if (!show) return;

        float bob = Mathf.Sin(Time.time * 3f) * 0.05f;
        // Once the trunk is open, it glides toward a point 1.5 m behind the car's centre of mass.
        if (withYou && carT >= 0f && orbCar != null)
        {
            // Moves a share of the remaining gap each frame (dt times 4), so it slows as it gets
            // close.
            orb.position = Vector3.Lerp(orb.position, orbCar.worldCenterOfMass - orbCar.transform.forward * 1.5f, dt * 4f);
        }
        else if (withYou)
        {
            orb.position = HatPt() + Vector3.up * (0.5f + bob); // floats above the hat
        }
        else
        {
            orb.position = orbCase.position + Vector3.up * (1.1f + bob);
        }
        // The orb turns 60 degrees a second and its light pulses between 1.0 and 2.2.
        orb.Rotate(0f, 60f * dt, 0f);
        orbLight.intensity = 1.6f + Mathf.Sin(Time.time * 5f) * 0.6f;
    }

    /// <summary>
    /// Builds a bot at a point; it starts at 1% size, hidden "!" and facing nowhere in particular,
    /// and BotTick grows it.
    /// </summary>
    private Bot MakeBot(Vector3 at, int n)
    {
        Transform t = new GameObject("SecurityBot").transform;
        DontDestroyOnLoad(t.gameObject);
        t.position = at;
        // body bits, all local to the bot
        foreach (float s in new[] { -0.16f, 0.16f }) // the wheels, along the x
            foreach (float f in new[] { -0.22f, 0.22f })
                Build.Cyl(t, new Vector3(s * 1.4f, 0.1f, f), 0.1f, 0.06f, DARK, Quaternion.Euler(0, 0, 90));
        Build.Box(t, new Vector3(0, 0.22f, 0), new Vector3(0.5f, 0.14f, 0.5f), DARK, false);      // the base
        Build.Box(t, new Vector3(0, 0.31f, 0), new Vector3(0.5f, 0.04f, 0.5f), YELLOW, false);    // the yellow stripe
        Build.Box(t, new Vector3(0, 0.46f, 0), new Vector3(0.3f, 0.25f, 0.3f), BOTWHITE, false);  // the shell
        Build.Box(t, new Vector3(0, 0.47f, 0.151f), new Vector3(0.2f, 0.1f, 0.01f), new Color(0.2f, 0.6f, 0.95f), false); // the eye (the face)
        Build.Prim(PrimitiveType.Sphere, t, new Vector3(0, 0.66f, 0), Vector3.one * 0.1f, RED, false); // the top light
        Build.Lamp(t, new Vector3(0, 0.7f, 0), 2.5f, 1.2f, RED);
        TextMesh tm = Build.Text(t, new Vector3(0, 1.05f, 0), Quaternion.identity, "!", 0.5f, RED);
        // A bot without text keeps a null bang, which the rest of the code checks for.
        Bot b = new Bot { t = t, bang = tm != null ? tm.transform : null, n = n, home = at };
        if (b.bang != null) b.bang.gameObject.SetActive(false);
        // BotTick grows it at 2.5 a second, so it is full size in about 0.4 s.
        t.localScale = Vector3.one * 0.01f; // grows out of the floor
        return b;
    }

    /// <summary>
    /// Destroys every bot and resets the jumper state, so a later chase starts fresh.
    /// </summary>
    private void ClearBots()
    {
        foreach (Bot b in bots) if (b.t != null) Destroy(b.t.gameObject);
        bots.Clear();
        jumpers = false;
        saidJump = false;
    }

    /// A random direction with room ahead: try a few.
    private Vector3 PickDir(Vector3 pos)
    {
        // Up to 8 random directions are tried; the first with 2.5 m free ahead at wheel height is
        // used.
        for (int i = 0; i < 8; i++)
        {
            float a = Random.value * Mathf.PI * 2f;
            Vector3 d = new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a));
            // The cast starts 0.35 m up, near the bot's body height.
            if (!CastWorld(pos + Vector3.up * 0.35f, d, 2.5f, out _)) return d;
        }
        // If all 8 are blocked, the fixed fallback is cos 0 and sin 0 negated, that is (-1, 0, 0).
        float r = 0f;
        return -new Vector3(Mathf.Cos(r), 0f, Mathf.Sin(r)); // boxed in: a fixed direction
    }

    /// <summary>
    /// Handles the chase while the orb is carried: the jumpers at the big elevator, the escape
    /// check, spawning, and each bot's patrol and sight.
    /// </summary>
    private void SneakTick(float dt)
    {
        // The player's position for this frame.
        Vector3 here = MyPos();
        // the JUMPERS: you ride the big lift up, they can't follow
        if (bigLift != null)
        {
            // The lift test is only made once the big elevator has been found.
            bool inLift = InBigLift(here);
            // Stepping into the cabin below y 200 swaps the patrol bots for the jumpers.
            if (!jumpers && inLift && here.y < 200f) StartJumpers(); // stepped in at the BOTTOM
            if (jumpers && !saidJump && here.y > BIG_FLOOR1.y + 3f)
            { saidJump = true; Say("The bots look up at you and JUMP... but they can't get up! You're using the elevator!", 6f); }
            // stepped back out at the BOTTOM: the chase starts again
            if (jumpers && here.y < 200f && !inLift && Vector3.Distance(here, BIG_FLOOR1) > 12f) ClearBots();
        }
        // ESCAPED: high enough, or away from the base
        if (me != null && ((jumpers && here.y > 235f) || here.y > 238f || !NearBase()))
        {
            // The escape comes at y 235 when riding past the jumpers, y 238 otherwise, or on
            // leaving the base area; me must be set, so the fallback positions cannot trigger it.
            Set("escaped");
            ClearBots();
            Say("You ESCAPED with the ORB! Now go to your CAR and put it in the trunk!", 6f);
            return;
        }
        // spawn a bot now and then while you are still in the base
        spawnT -= dt;
        // Only patrol bots count toward the limit of 5.
        int live = 0;
        foreach (Bot b in bots) if (!b.jumper) live++;
        // A patrol bot is tried every 4 s while in the base and not at the jumpers.
        if (!jumpers && spawnT <= 0f && live < 5 && NearBase())
        {
            spawnT = 4f;
            TrySpawnBot(here);
        }
        // patrol / react
        for (int i = bots.Count - 1; i >= 0; i--)
        {
            // The list is walked backwards so removals do not skip bots.
            Bot b = bots[i];
            if (b.t == null) { bots.RemoveAt(i); continue; }
            // Patrol bots more than 30 m away are destroyed; jumpers stay.
            if (!b.jumper && Vector3.Distance(b.t.position, here) > 30f)
            { Destroy(b.t.gameObject); bots.RemoveAt(i); continue; }
            // Caught has already cleared the list, so the loop must stop at once.
            if (BotTick(b, dt, here)) { return; } // Caught cleared the list
        }
    }

    /// <summary>
    /// Up to 12 random tries for a point 6 to 12 m away on a floor near the player's height with a
    /// clear line to it.
    /// </summary>
    private void TrySpawnBot(Vector3 p)
    {
        for (int i = 0; i < 12; i++)
        {
            // A random direction and distance for each try.
            float a = Random.value * Mathf.PI * 2f, dist = Random.Range(6f, 12f);
            Vector3 d = new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a));
            // A wall between the player and the point rules it out.
            if (CastWorld(p + Vector3.up * 0.4f, d, dist, out _)) continue; // in a wall
            // There must be a floor within 4 m down from 1.5 m above the point.
            if (!CastWorld(p + d * dist + Vector3.up * 1.5f, Vector3.down, 4f, out RaycastHit h)) continue;
            // The floor must be within 2.5 m of the player's height, so bots do not appear on
            // another level.
            if (Mathf.Abs(h.point.y - p.y) > 2.5f) continue; // a floor at about your level
            Bot b = MakeBot(h.point, bots.Count);
            // The bot drives across the player's line of sight, left or right at random, rather
            // than straight at them.
            b.dir = Vector3.Cross(Vector3.up, d) * (Random.value < 0.5f ? 1 : -1); // at right angles to the sightline: not a bee-line
            b.t.rotation = Quaternion.LookRotation(b.dir);
            bots.Add(b);
            return;
        }
    }

    /// <summary>
    /// Replaces any patrol bots with six jumpers around the bottom of the big elevator.
    /// </summary>
    private void StartJumpers()
    {
        ClearBots();
        jumpers = true;
        for (int i = 0; i < 6; i++)
        {
            // 60 degrees apart, each 0.4 to 1.4 m from BIG_FLOOR1, then placed on the floor.
            float a = i * Mathf.PI / 3f;
            Vector3 at = BIG_FLOOR1 + new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) * Random.Range(0.4f, 1.4f);
            at = OnFloor(at);
            Bot b = MakeBot(at, i);
            b.jumper = true;
            b.home = at;
            bots.Add(b);
        }
        Say("THE BOTS ARE COMING! Ride the elevator UP!", 4f);
    }

    /// One bot for one frame: grow in, turn the "!" to the camera, then jump, or patrol
    /// and look for you. Returns true if the player was just CAUGHT (list already cleared).
    private bool BotTick(Bot b, float dt, Vector3 player)
    {
        // Grows at 2.5 per second up to full size.
        b.grow = Mathf.Min(1f, b.grow + dt * 2.5f);
        b.t.localScale = Vector3.one * b.grow;
        // the exclamation mark always turns to face the camera
        Camera cam = Camera.main;
        // The "!" turns its forward away from the camera, so the text reads the right way round.
        if (b.bang != null && cam != null) b.bang.rotation = Quaternion.LookRotation(b.bang.position - cam.transform.position);

        // Jumpers never catch anyone; they bounce and always show the "!".
        if (b.jumper)
        {
            // bounce on the spot, watching you
            float y = Mathf.Abs(Mathf.Sin(Time.time * 4f + b.n * 1.1f)) * 1.4f;
            // Bounces up to 1.4 m, each bot offset by its index so they are out of step.
            b.t.position = b.home + Vector3.up * y;
            Vector3 to = player - b.t.position;
            Vector3 flat = new Vector3(to.x, 0, to.z);
            if (flat.sqrMagnitude < 0.01f) flat = Vector3.forward;
            // Faces the player on the flat, tilted back 35 degrees as if looking up.
            b.t.rotation = Quaternion.LookRotation(flat.normalized) * Quaternion.Euler(-35f, 0f, 0f);
            if (b.bang != null) b.bang.gameObject.SetActive(true);
            return false;
        }
        // The patrol starts from where the bot stands now.
        Vector3 pos = b.t.position;

        // ---- MOVE (when not pausing) ----
        if (b.pause > 0f)
        {
            b.pause -= dt;
            b.t.Rotate(0f, 80f * dt, 0f); // stopped and slowly looking round
            if (b.pause <= 0f) { b.dir = PickDir(pos); b.t.rotation = Quaternion.LookRotation(b.dir); }
        }
        else
        {
            // A wall within 0.9 m or 7 m of driving causes a 1.4 s stop to look around.
            if (CastWorld(pos + Vector3.up * 0.35f, b.dir, 0.9f, out _) || b.travel > 7f)
            {
                b.pause = 1.4f;
                b.travel = 0f;
            }
            else
            {
                // Moves 1.6 m/s along its direction.
                Vector3 q = pos + b.dir * 1.6f * dt;
                // The new spot must have a floor within 2.2 m below 1 m above it; the bot snaps
                // onto it.
                if (CastWorld(q + Vector3.up, Vector3.down, 2.2f, out RaycastHit floor))
                {
                    b.t.position = floor.point; // hug the ground
                    b.travel += 1.6f * dt;
                }
                else
                {
                    // No floor ahead stops it for 0.8 s, after which PickDir chooses a new way.
                    b.pause = 0.8f; // no floor ahead: turn round
                    b.travel = 0f;
                }
                b.t.rotation = Quaternion.Slerp(b.t.rotation, Quaternion.LookRotation(b.dir), Mathf.Clamp01(dt * 6f));
            }
        }

        // ---- LOOK: you in front, close and in plain sight, and it SEES you ----
        Vector3 eye = b.t.position + Vector3.up * 0.6f;
        // The bot sees from 0.6 m above its base.
        Vector3 toP = player - eye;
        float dist = toP.magnitude;
        // It sees the player when nearly full size, within 9 m, within 40 degrees of its forward
        // and with no wall in between; the wall check ends 0.6 m short of the player.
        bool seenNow = b.grow > 0.9f && dist < 9f && Vector3.Angle(b.t.forward, toP) < 40f
            && !CastWorld(eye, toP, Mathf.Max(0.1f, dist - 0.6f), out _);
        // For example 0.5 s of being seen, then 0.3 s hidden, leaves 0.2 s.
        b.seen = seenNow ? b.seen + dt : Mathf.Max(0f, b.seen - dt);
        if (b.bang != null) b.bang.gameObject.SetActive(b.seen > 0.05f);
        // 0.9 s of being seen catches the player.
        if (b.seen > 0.9f) { Caught(); return true; }
        return false;
    }

    /// <summary>
    /// Removes all bots, takes the orb back, stops the alarm and puts the player back 1.8 m in
    /// front of the container.
    /// </summary>
    private void Caught()
    {
        ClearBots();
        Clear("hasOrb");
        alarmT = -1f;
        Say("CAUGHT! The security bots took the ORB back! (try again: sneak!)", 6f);
        // put the player back at the case
        Teleport(orbCase.position + new Vector3(0, 1f, -1.8f), Vector3.forward);
    }

    // ========= the car =========

    private void CarTick(float dt)
    {
        // near a player car? find it
        if (F("escaped") && !F("orbDone") && carT < 0f && voiceT < 0f)
        {
            // Looks for the nearest road car within 6 m every half second, only after the escape
            // and before the trunk is opened.
            carScanT -= dt;
            if (carScanT <= 0f)
            {
                carScanT = 0.5f;
                nearCar = null;
                // The scan uses the road vehicle type by name.
                System.Type pv = Reflect.FindType("PlayerVehicleRoad");
                if (pv != null)
                {
                    // best starts at 6, so only cars nearer than 6 m count.
                    float best = 6f;
                    foreach (Object o in FindObjectsOfType(pv))
                    {
                        Component v = o as Component;
                        if (v == null) continue;
                        // The body may be on the car's own object or on a parent.
                        Rigidbody rb = v.GetComponent<Rigidbody>() ?? v.GetComponentInParent<Rigidbody>();
                        if (rb == null) continue;
                        float d = Vector3.Distance(rb.worldCenterOfMass, MyPos());
                        if (d < best) { best = d; nearCar = rb; }
                    }
                }
            }
        }
        // the trunk is OPEN: the car SHAKES, glitches, then goes normal
        if (carT >= 0f && orbCar != null)
        {
            // was keeps the old time, so each step below fires once as the timer crosses it.
            float was = carT;
            carT += dt;
            // The glitch lasts 6.5 s.
            if (carT < 6.5f)
            {
                // Forces scale with the car's mass, so every car shakes about the same whatever
                // its weight.
                orbCar.AddForce(Random.insideUnitSphere * orbCar.mass * 4f + Vector3.up * orbCar.mass * 2f);
                orbCar.AddTorque(Random.insideUnitSphere * orbCar.mass * 1.5f);
                // Each part has a one-in-four chance of flipping on or off each frame.
                foreach (Transform t in glitch) if (t != null && Random.value < 0.25f) t.gameObject.SetActive(!t.gameObject.activeSelf);
                // The two messages show at 1.2 s and 3 s.
                if (was < 1.2f && carT >= 1.2f) Say("The car is RUMBLING... and GLITCHING!", 3f);
                if (was < 3f && carT >= 3f) Say("RUN!!!", 3f);
            }
            else if (was < 6.5f)
            {
                // At 6.5 s the parts are destroyed once and the list is emptied.
                foreach (Transform t in glitch) if (t != null) Destroy(t.gameObject);
                glitch.Clear();
                Say("...it stopped. Go back and close the TRUNK (J)", 6f);
            }
        }
        // the VOICE: the car quotes the gadget list, line by line
        if (voiceT >= 0f)
        {
            // was again lets the end step happen once.
            float was = voiceT;
            voiceT += dt;
            // done: set the flags once
            if (was < VOICE.Length * 2.2f && voiceT >= VOICE.Length * 2.2f)
            { Set("orbDone"); Set("orbDoneNew"); }
            // 6 s after the last line, the text goes away.
            if (voiceT > VOICE.Length * 2.2f + 6f) voiceT = -1f; // text just goes away
        }
    }


    /// <summary>
    /// Opens the trunk on the nearest car: it becomes orbCar, the glitch timer starts, and
    /// colliderless gadget parts are put around it.
    /// </summary>
    private void StartCarGlitch()
    {
        orbCar = nearCar;
        carT = 0f;
        Say("You open the trunk and put the ORB in...", 3f);
        // flickering gadget pieces around the car: fenders, workbenches, pistons, a rocket,
        // a sensor, a ramp and a box, all parented to the car without colliders
        Transform ct = orbCar.transform;
        // Each part is parented to the car keeping its world pose, and is added to the glitch list
        // so CarTick can flicker and later destroy it.
        void Part(PrimitiveType prim, Vector3 at, Vector3 size, Color col, Quaternion rot)
        {
            GameObject o = GameObject.CreatePrimitive(prim);
            DestroyImmediate(o.GetComponent<Collider>());
            o.GetComponent<Renderer>().sharedMaterial = Paint.Get(col);
            o.transform.position = at;
            o.transform.rotation = rot;
            o.transform.localScale = size;
            // The true argument keeps the world pose set just above.
            o.transform.SetParent(ct, true);
            glitch.Add(o.transform);
        }
        // the car's size, from its renderers (not yours, if you sit in it)
        Bounds ob = new Bounds(orbCar.worldCenterOfMass, Vector3.one * 2f);
        bool any = false;
        foreach (Renderer r in ct.GetComponentsInChildren<Renderer>())
            if (r != null && !(me != null && r.transform.IsChildOf(me.transform))) { if (!any) { ob = r.bounds; any = true; } else ob.Encapsulate(r.bounds); }
        Vector3 mid = ob.center;
        Vector3 fw = ct.forward, rt = ct.right, up = ct.up;
        // The parts are placed at 80% of the box's half width and half length.
        float hw = ob.extents.x * 0.8f, hl = ob.extents.z * 0.8f;
        Quaternion carRot = ct.rotation;
        // s is -1 then +1: a fender, a workbench and two pistons on each side.
        for (int s = -1; s <= 1; s += 2)
        {
            Part(PrimitiveType.Cube, mid + rt * s * (hw + 1.2f), new Vector3(2.4f, 0.08f, 1.3f), new Color(0.82f, 0.84f, 0.88f), carRot);      // fender
            Part(PrimitiveType.Cube, mid + rt * s * (hw + 0.7f) - up * ob.extents.y * 0.6f, new Vector3(1.4f, 0.08f, hl * 2f), WOOD, carRot); // workbench
            Part(PrimitiveType.Cylinder, mid + rt * s * (hw + 0.4f) + fw * hl * 0.7f - up * ob.extents.y * 0.6f, new Vector3(0.25f, 0.7f, 0.25f), DARK, carRot * Quaternion.Euler(0, 0, s * 50f));
            Part(PrimitiveType.Cylinder, mid + rt * s * (hw + 0.4f) - fw * hl * 0.7f - up * ob.extents.y * 0.6f, new Vector3(0.25f, 0.7f, 0.25f), DARK, carRot * Quaternion.Euler(0, 0, s * 50f));
        }
        // The last four parts go behind or on top of the car.
        Part(PrimitiveType.Cylinder, mid - fw * (hl + 0.9f) + up * 0.4f, new Vector3(0.9f, 0.9f, 0.9f), GLITCH, carRot * Quaternion.Euler(90, 0, 0)); // rocket
        Part(PrimitiveType.Sphere, mid + up * (ob.extents.y + 0.3f), new Vector3(0.5f, 0.4f, 0.7f), RED, carRot);                                        // sensor
        Part(PrimitiveType.Cube, mid - fw * (hl + 0.8f) + up * ob.extents.y * 0.5f, new Vector3(hw * 2.4f, 0.05f, 1.6f), BLUE, carRot * Quaternion.Euler(15, 0, 0)); // ramp
        Part(PrimitiveType.Cube, mid - fw * (hl + 1f) - up * ob.extents.y * 0.3f, new Vector3(hw * 2f, 0.5f, 1.8f), new Color(0.95f, 0.55f, 0.12f), carRot);       // orange box
    }

    // ========= the objective rows once the hat is on, and the part 2 screen =========

    private void Part2Objective(List<string> rows)
    {
        // Rows for part two, by the latest stage, always followed by the two hat help lines.
        if (!F("doorOpen")) { rows.Add("Use the hat's USB arm on the GLITCHY DOOR! (look at it, J)"); }
        else if (F("orbDone")) { rows.Add("Your car has ALL THE GADGETS! Get in and use keys 1-7"); }
        else if (F("escaped")) { rows.Add("Put the ORB in your car's TRUNK! (go to a car, J)"); }
        else if (Carrying)
        {
            rows.Add("SNEAK past the security bots! (they see ahead of them)");
            rows.Add("Escape up the BIG ELEVATOR (the one to the outside)!");
        }
        else rows.Add("The door is open... what's in that room?");
        rows.Add("HAT: H grab, B big arms (grab a car), V walk on walls");
        rows.Add("Hat too low/high?  ] up,  [ down");
    }

    /// <summary>
    /// Draws the USB progress bar, the carrying alarm and the car's voice.
    /// </summary>
    private void Part2GUI(float w, float h)
    {
        // ---- the USB override progress bar ----
        if (usbT >= 0.8f)
        {
            // The bar fills over the 2.4 s after the cable reaches the door.
            float k = Mathf.Clamp01((usbT - 0.8f) / 2.4f);
            GUI.Box(new Rect(w / 2f - 200f, h * 0.55f, 400f, 34f), "");
            GUI.color = new Color(0.3f, 0.6f, 1f);
            GUI.DrawTexture(new Rect(w / 2f - 196f, h * 0.55f + 4f, 392f * k, 26f), Texture2D.whiteTexture);
            GUI.color = Color.white;
            GUI.Label(new Rect(0f, h * 0.55f, w, 34f), "OVERRIDING... " + Mathf.RoundToInt(k * 100f) + "%", box);
        }
        // ---- the alarm while you carry the orb ----
        if (Carrying)
        {
            // A red wash that pulses from 0 to 0.12 alpha over the whole screen.
            float red = (Mathf.Sin(Time.time * 6f) + 1f) * 0.06f;
            GUI.color = new Color(1f, 0f, 0f, red);
            GUI.DrawTexture(new Rect(0f, 0f, w, h), Texture2D.whiteTexture);
            GUI.color = Color.white;
            // The intercom shows for the first 7 s, then 4 s of every 30. At alarmT 61, 61 % 30 is
            // 1, so it shows.
            if (alarmT >= 0f && (alarmT < 7f || alarmT % 30f < 4f))
            {
                GUI.Box(new Rect(w / 2f - 380f, h * 0.08f, 760f, 86f), "");
                GUI.Label(new Rect(0f, h * 0.08f + 4f, w, 30f), "INTERCOM:", box);
                GUI.Label(new Rect(0f, h * 0.08f + 34f, w, 50f), "WARNING! WARNING! SOMEONE HAS GOT THE ORB! BE ON THE LOOKOUT FOR HIM!", box);
            }
        }
        // ---- the car's voice, line by line ----
        if (voiceT >= 0f)
        {
            // One more line every 2.2 s, up to all of them.
            int lines = Mathf.Min(VOICE.Length, Mathf.FloorToInt(voiceT / 2.2f) + 1);
            float vw = Mathf.Min(720f, w - 40f);
            float vh = 60 + VOICE.Length * 30;
            Rect r = new Rect((w - vw) / 2f, h * 0.18f, vw, vh);
            GUI.Box(r, "");
            GUI.Box(r, "");
            GUI.Label(new Rect(r.x, r.y + 8f, vw, 34f), "THE CAR'S VOICE", big);
            for (int i = 0; i < lines; i++)
            {
                // Each line fades in over a third of a second from its start time.
                GUI.color = new Color(1f, 1f, 1f, Mathf.Clamp01((voiceT - i * 2.2f) * 3f));
                GUI.Label(new Rect(r.x + 30f, r.y + 50f + i * 30, vw - 60f, 30f), VOICE[i], i == 0 ? box : small);
                GUI.color = Color.white;
            }
        }
    }

    /// <summary>
    /// Start at float.MinValue so the first height is always noted.
    /// </summary>
    private float maxY = float.MinValue; // the highest y reached so far
    private float loggedY = float.MinValue;      // the y last written to the map notes
    /// Map notes for exploring: the highest point reached, and the scene transitions and
    /// rocket-like objects around.
    private void ScoutTick(float dt)
    {
        // Writes the highest point reached, and a list of the scene transitions and large
        // rocket-named objects found, to the map notes.
        Vector3 here = MyPos();
        if (me != null) maxY = Mathf.Max(maxY, here.y);
        // a new height only when it is at least 50 m above the last one noted
        if (maxY > loggedY + 50f)
        {
            // Noted only after climbing 50 m above the last noted height.
            loggedY = maxY;
            SecretLabPlugin.Inst?.MapNote("ALTITUDE: highest so far y " + maxY.ToString("0") + " at "
                + V(here) + " (" + System.DateTime.Now.ToString("HH:mm:ss") + ")");
        }
        scoutT -= dt;
        if (scoutT > 0f) return;
        scoutT = 4f; // do not spam the disk
        StringBuilder o = new StringBuilder();
        foreach (string tname in SCOUT_TYPES)
        {
            System.Type tt = Reflect.FindType(tname);
            if (tt == null) continue;
            foreach (Object ob in FindObjectsOfType(tt))
            {
                Component c = ob as Component;
                // An object is listed once per session, keyed by its instance id.
                if (c == null || !scouted.Add(c.GetInstanceID())) continue;
                o.AppendLine("SCOUT " + tname + ": " + PathOf(c.transform) + " at " + V(c.transform.position) + " scene " + c.gameObject.scene.name);
                if (tname == "WobblySceneTransition")
                {
                    foreach (string f in new[] { "loadScene", "bSpawnZeroZero", "titleText", "wantToTravelText" })
                    {
                        object v = null;
                        try
                        {
                            // A field that cannot be read is written as "null".
                            v = Reflect.Get(c, f);
                        }
                        catch
                        {
                        }
                        // Writes each field through Fields, up to two levels deep.
                        o.AppendLine("     " + f + " = " + Fields(v));
                    }
                }
                // For these two types, the linked transition and spawn point are also listed.
                if (tname == "WobblySceneTransitionActionInteract" || tname == "MissionToTheMoonComponentTransition")
                {
                    Component tr = Reflect.Get(c, "sceneTransition") as Component;
                    if (tr != null) o.AppendLine("     -> sceneTransition " + PathOf(tr.transform));
                    Transform sp = Reflect.Get(c, "spawnTransform") as Transform;
                    if (sp != null) o.AppendLine("     -> spawnTransform " + PathOf(sp) + " at " + V(sp.position));
                }
            }
        }
        foreach (Renderer r in FindObjectsOfType<Renderer>())
        {
            // Only renderers with "rocket" in their name.
            if (r == null || r.name.IndexOf("rocket", System.StringComparison.OrdinalIgnoreCase) < 0) continue;
            Transform root = r.transform;
            while (root.parent != null && root.parent.name.IndexOf("rocket", System.StringComparison.OrdinalIgnoreCase) >= 0) root = root.parent;
            // Each root is listed once.
            if (!scouted.Add(root.GetInstanceID())) continue;
            Bounds b = r.bounds;
            foreach (Renderer rr in root.GetComponentsInChildren<Renderer>()) b.Encapsulate(rr.bounds);
            // Roots whose bounds diagonal is under 4 m are skipped.
            if (b.size.magnitude < 4f) continue;
            o.AppendLine("SCOUT ROCKET-ish: " + PathOf(root) + " at " + V(root.position) + " bounds " + V(b.center) + " size " + V(b.size) + " scene " + root.gameObject.scene.name);
        }
        if (o.Length > 0) SecretLabPlugin.Inst?.MapNote(o.ToString());
    }

    /// <summary>
    /// Countdown for the full scouting scan.
    /// </summary>
    private float scoutT;
    /// <summary>
    /// Instance ids already written, so each object is noted once.
    /// </summary>
    private readonly HashSet<int> scouted = new HashSet<int>();
    /// <summary>
    /// Types looked up by name on each scan.
    /// </summary>
    private static readonly string[] SCOUT_TYPES = {
        "WobblySceneTransition", "WobblySceneTransitionActionInteract",
        "MissionToTheMoonComponentTransition", "MissionToTheMoonRocketFixedCutscene",
        "TransitionDoor", "SpaceWorldBound", "PlayerSpaceShipWorldBound"
    };

    /// A value as text for the scout: simple values as they are, Unity objects by name,
    /// anything else as its fields, two levels deep.
    private static string Fields(object o, int depth = 0)
    {
        // Turns a value into text for the scout notes: null as "null", simple values as their
        // text, Unity objects by name and type, other objects as their fields.
        if (o == null) return "null";
        System.Type t = o.GetType();
        // Primitives, strings and enums are written as their own text.
        if (t.IsPrimitive || o is string || t.IsEnum) return o.ToString();
        Object uo = o as Object; // a Unity object: say WHICH
        // The cast to object avoids Unity's == overload; the second test then uses that overload
        // to report a destroyed object as "null".
        if ((object)uo != null) return uo == null ? "null" : uo.name + " (" + t.Name + ")";
        // Depths 0 and 1 are expanded, and depth 2 is written as just the type name.
        if (depth > 1) return t.Name;
        StringBuilder b = new StringBuilder(t.Name + " {");
        foreach (FieldInfo f in t.GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance))
        {
            object v = null;
            // A field that throws is written as "null".
            try { v = f.GetValue(o); } catch { }
            b.Append(" " + f.Name + "=" + Fields(v, depth + 1) + ";");
        }
        return b.Append(" }").ToString();
    }
}
}
