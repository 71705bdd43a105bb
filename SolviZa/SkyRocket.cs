/*
 * Spawns a rocket high ahead of the player's jet-flying car, then runs a state machine from Tick,
 * called each frame by Update. The machine docks the car, puts the player on its roof, carries
 * them up the stairs into the cockpit, counts down, blasts off and finally asks the game for a
 * scene change to space. FixedUpdate does the physical side of those states: it lifts the rocket
 * during the blast and moves the player's rigidbodies along the climb path or holds them in the
 * seat. Separately, LookForRealRocket scans any loaded jungle scene for the island's rocket, and
 * CopyRocket builds an inactive template from its meshes and measures its radius, height and door.
 * Spawn uses that template and those measurements when they are good, and otherwise builds a
 * rocket from primitives. Player lookup, teleporting and the space request all go through
 * reflection on game types found by name.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace SolviZa
{
    // The VALNOTIA SPACE ROCKET! It waits high in the sky once the car flies up there.
    //
    // Dock the car at its yellow landing, get out, jump onto the landing and you are carried up the
    // stairs into the cockpit. After a countdown it blasts off and you are sent on to space.
    //
    // It looks like the real moon rocket next to the jungle research station once that was copied;
    // until then a white and red stand-in is built from simple shapes.
    public class SkyRocket : MonoBehaviour
    {
        // The rocket only shows once the car flies this high.
        const float SHOW_Y = 400f;
        /// <summary>
        /// Height the rocket's origin is placed at. Spawn sets it to 432 for the primitive rocket,
        /// or to at most 476 minus the copied height for the copy, so a 60-unit copy sits at 416.
        /// </summary>
        float BASE_Y = 432f;

        /// <summary>
        /// Binding flags for reflection on game members, public or not.
        /// </summary>
        const BindingFlags INST = BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public;

        // The stand-in's shape: radius, door height and cockpit height.
        float R = 3.2f, DOOR_Y = 10f, SEAT_Y = 19f;   // replaced below with the measured copy of the real one
        /// <summary>
        /// The landing's centre in the rocket's local space, on the -z side where the door faces.
        /// Spawn recomputes it as (0, DOOR_Y - 4, -(R + 9.9)). For R 3.2 and DOOR_Y 10 that gives
        /// this starting value, (0, 6, -13.1).
        /// </summary>
        Vector3 LANDING = new Vector3(0f, 6f, -13.1f);
        /// <summary>
        /// Half width and half depth of the landing. The y part stays zero and is never read.
        /// </summary>
        static readonly Vector3 LAND_HALF = new Vector3(2.5f, 0f, 2f);

        /// <summary>
        /// The colors the primitives are painted with through Paint.Get.
        /// </summary>
        static readonly Color WHITE = new Color(0.95f, 0.95f, 0.95f);
        static readonly Color RED = new Color(0.86f, 0.12f, 0.12f);
        static readonly Color GREY = new Color(0.45f, 0.47f, 0.5f);
        static readonly Color DARK = new Color(0.12f, 0.12f, 0.14f);
        static readonly Color YELLOW = new Color(1f, 0.8f, 0.1f);
        static readonly Color CYAN = new Color(0.3f, 0.9f, 1f);
        static readonly Color FLAMEC = new Color(1f, 0.55f, 0.1f);

        // The island rocket's own name for its LODs ("Rocket LOD0", "Rocket LOD001"...), and where it
        // stands: the jungle research station.
        static readonly Regex LODNAME = new Regex(@"[\s_\-]*LOD[\s_\-]*(\d+)", RegexOptions.IgnoreCase);
        /// <summary>
        /// The point FindRocket measures against: an object named "Rocket" only counts within 30
        /// units of it.
        /// </summary>
        static readonly Vector3 REAL_AT = new Vector3(1187.91f, 13.98f, 201.24f);

        /// <summary>
        /// The trip's states in order: Idle with no rocket, Waiting for the car to reach the
        /// landing, Docked with the player in the car, Out on the roof, Climb up the stairs, Seated
        /// for the countdown, Blast for the lift-off, and Travel once the rocket is gone. Remove
        /// drops back to Idle from any of them.
        /// </summary>
        enum S { Idle, Waiting, Docked, Out, Climb, Seated, Blast, Travel }
        S s = S.Idle;
        /// <summary>
        /// Seconds spent in the current state. Go resets it, so every timing in Tick and
        /// FixedUpdate counts from the state's start.
        /// </summary>
        float t;

        /// <summary>
        /// Root of the spawned rocket, null whenever none exists. Tick falls back to Idle if it
        /// vanishes in any state but Idle and Travel.
        /// </summary>
        Transform rocket;
        /// <summary>
        /// The cyan jet spheres, switched off at blast-off and handed to SkyRocketSpin. Remove
        /// and StartTravel clear the list so a new rocket starts with none.
        /// </summary>
        readonly List<Transform> hoverJets = new List<Transform>();
        /// <summary>
        /// Everything is built under shaker, so jiggling it shakes the whole rocket without moving
        /// the root that RW and the player's carry point use. door exists only on the primitive
        /// rocket.
        /// </summary>
        Transform shaker, door, flame, arrow, beam;
        /// <summary>
        /// doorClosed is the primitive door's rest position, which the climb slide is measured
        /// from. climbFrom is the player's world position when the climb began, the first point of
        /// the climb path.
        /// </summary>
        Vector3 doorClosed, climbFrom;
        /// <summary>
        /// Countdown from getting out of the car to the roof teleport. -1, or anything not above
        /// zero, means none is pending.
        /// </summary>
        float roofT = -1f;
        /// <summary>
        /// Seconds the current message still shows; OnGUI hides it once this drops to zero.
        /// </summary>
        float msgT;
        string msg = "";
        /// <summary>
        /// The countdown number OnGUI draws. Only values of 1 and up show, so both 0 at lift-off
        /// and -1 are hidden.
        /// </summary>
        int count = -1;
        /// <summary>
        /// Alpha of the full-screen white flash, 0 to 1. It is raised in Blast and faded out in
        /// Travel.
        /// </summary>
        float white;
        /// <summary>
        /// Label styles, made on the first OnGUI call.
        /// </summary>
        GUIStyle big, huge, shadow;
        /// <summary>
        /// Whether TravelTick has finished its space request attempts for this trip.
        /// </summary>
        bool asked;

        // The real rocket, copied off the jungle research station when it is loaded.
        static GameObject template;
        /// <summary>
        /// Whether the current rocket was built from the copied template; Spawn sets it once per
        /// rocket.
        /// </summary>
        bool realLook;
        /// <summary>
        /// Measurements of the copy: radius, height, and the door's yaw in degrees around the
        /// copy's origin. Like the template they are static, so they carry over to every later
        /// rocket.
        /// </summary>
        static float tR, tH, tDoorYaw;
        static float tDoorY = -1f;   // door's height above the model origin, measured from the real one
        /// <summary>
        /// Seconds until LookForRealRocket scans again, counted in unscaled time.
        /// </summary>
        float tmplT;
        /// <summary>
        /// Whether the last copy was at least 18 units tall. Until it is, the scan repeats every 20
        /// seconds.
        /// </summary>
        static bool tGood;

        class Piece      // one copied bit of the real rocket
        {
            /// <summary>
            /// The source renderer, whose name and materials the copy reuses.
            /// </summary>
            public Renderer r;
            /// <summary>
            /// The mesh to copy: the renderer's own, or for a statically batched part the piece
            /// StaticPart cut out.
            /// </summary>
            public Mesh mesh;
            /// <summary>
            /// True when the mesh's points are already in world space. The copy is then only
            /// shifted by the anchor instead of taking the renderer's transform.
            /// </summary>
            public bool world;
            /// <summary>
            /// World-space bounds, used for the distance and size filters, the overall height and
            /// the door's position.
            /// </summary>
            public Bounds wb;
            /// <summary>
            /// LOD index, 0 when neither an LODGroup nor the name gives one. Lower is more detailed
            /// and wins in Pick.
            /// </summary>
            public int lod;
            public string key;   // the bit, WITHOUT its LOD number, so the same piece on every level matches up
            public bool active;  // whether it was active in the scene
        }

        /// <summary>
        /// The car the rocket was spawned for. Tick drives it through Dock, FlyHome and Undock.
        /// </summary>
        CarRig rig;
        // The pieces found in the real rocket are written to the log only once.
        static bool dumped;
        /// <summary>
        /// Speed and distance of the blast lift. They are reset when Blast starts and advanced in
        /// FixedUpdate.
        /// </summary>
        float rise, riseV;

        /// <summary>
        /// Seconds before the car may dock again. It is set to 6 when the car leaves the landing,
        /// so it doesn't lock straight back on.
        /// </summary>
        float dockCool;

        /// <summary>
        /// The local player's character component, found by FindMe.
        /// </summary>
        Component me;
        /// <summary>
        /// The character's hip rigidbody; MyPos, Carry and the teleport fallback all measure from
        /// it.
        /// </summary>
        Rigidbody hip;
        /// <summary>
        /// Driving state from the previous Docked/Out tick, used to catch the moment the player
        /// gets in or out.
        /// </summary>
        bool wasDriving;
        float findT;
        /// <summary>
        /// Every rigidbody of the player collected by StartClimb, all moved together by Carry.
        /// </summary>
        readonly List<Rigidbody> bodies = new List<Rigidbody>();

        /// <summary>
        /// Shows a message for tm seconds and writes it to the log as well.
        /// </summary>
        void Say(string m, float tm = 4f) { msg = m; msgT = tm; ClimbingCarPlugin.Inst?.Log("Sky Rocket: " + m); }
        void Go(S n) { s = n; t = 0f; }

        /// <summary>
        /// Turns a point in the rocket's local space into world space. It uses the root rather than
        /// shaker, so the shake never reaches points computed with it.
        /// </summary>
        Vector3 RW(Vector3 local) { return rocket.TransformPoint(local); }

        /// <summary>
        /// Runs every frame: advances the state and message timers, then does the template scan and
        /// the state machine.
        /// </summary>
        void Update()
        {
            float dt = Time.deltaTime;
            t += dt;
            msgT -= dt;

            // The scan runs on unscaled time, so its timer keeps counting whatever the game's time
            // scale is. Both steps are caught separately so a failure in one can't stop the other,
            // and a failed scan waits 30 seconds before the next try.
            try { LookForRealRocket(Time.unscaledDeltaTime); }
            catch (Exception e) { ClimbingCarPlugin.Inst?.Log("Sky Rocket copy: " + e.Message); tmplT = 30f; }
            try { Tick(dt); } catch (Exception e) { ClimbingCarPlugin.Inst?.Log("Sky Rocket: " + e.Message); }
        }

        void Tick(float dt)
        {
            // Any state that needs the rocket drops to Idle once it has been destroyed. Travel is
            // left out because StartTravel destroys the rocket itself.
            if (s != S.Idle && s != S.Travel && rocket == null) { Go(S.Idle); return; }
            switch (s)
            {
                case S.Idle:
                    {
                        // The rocket only appears when the add-on is unlocked and the car is both
                        // driven and jet flying above SHOW_Y.
                        CarRig c = ClimbingCarPlugin.Inst != null ? ClimbingCarPlugin.Inst.current : null;
                        if (c == null || !ClimbingCarPlugin.Unlocked || !c.JetFlying || !c.Driving || c.Body == null) return;
                        if (c.Body.position.y < SHOW_Y) return;   // high over the island, so it never shows sunk into it
                        rig = c;
                        Spawn(c.Body.position, c.transform.forward);
                        // Spawn already announces the primitive rocket, so only the copied look
                        // gets its message here.
                        if (realLook) Say("THE MOON ROCKET is waiting at the edge of the sky! Fly to its YELLOW landing!", 6f);
                        Go(S.Waiting);
                        return;
                    }
                case S.Waiting:
                    {
                        if (rig == null || rig.Body == null) { Remove(); return; }
                        Vector3 p = rig.Body.position;
                        Vector3 land = RW(LANDING);
                        float dist = Vector3.Distance(p, land);
                        // The rocket is taken down once the car strays more than 700 units from
                        // the landing, drops below 250, or stops jet flying.
                        if (dist > 700f || p.y < 250f || !rig.JetFlying) { Remove(); return; }

                        dockCool -= dt;
                        // Docking needs the car within 40 units of the landing, still driven, and
                        // the cooldown over.
                        if (dist < 40f && rig.Driving && dockCool <= 0f)
                        {
                            // Park the car at the landing's side, its nose along the rocket's -right.
                            Vector3 pad = RW(LANDING + new Vector3(-LAND_HALF.x, 0f, 0f));
                            // The pad point is the landing's centre moved to its -x edge by
                            // LAND_HALF.x, 2.5 units. The Dock arguments after the facing are
                            // passed as they stand.
                            rig.Dock(pad, -rocket.right, 1.3f, pad.y + 0.45f);
                            Say("DOCKED! Press 7 to get out... then JUMP onto the yellow landing!", 7f);
                            Go(S.Docked);
                            return;
                        }
                        break;
                    }
                case S.Docked:
                case S.Out:
                    {
                        if (rig == null || rig.Body == null) { Remove(); return; }
                        // The car has left the landing: go back to Waiting with a 6 second
                        // cooldown before it can dock again.
                        if (!rig.Docked) { dockCool = 6f; Go(S.Waiting); return; }

                        bool d = rig.Driving;
                        // You got OUT (7): stand up on the roof right where you are
                        if (wasDriving && !d) roofT = 0.6f;
                        // Getting back into the car from Out returns to Docked, so the
                        // exit-and-roof sequence can run again.
                        if (!wasDriving && d && s == S.Out) { Say("Back in the car! Press 7 to get out and try the jump again.", 5f); Go(S.Docked); }
                        wasDriving = d;

                        // The 0.6 second wait lets the exit finish before the player is looked up
                        // and moved to the roof.
                        if (roofT > 0f) { roofT -= dt; if (roofT <= 0f) { FindMe(); ToRoof("You climbed onto the roof! Now JUMP onto the yellow landing! -->"); Go(S.Out); } }

                        if (s == S.Out && me != null)
                        {
                            // The player's position in the rocket's local frame, so OnStairs and
                            // the fall check can compare it directly with LANDING and DOOR_Y.
                            Vector3 mp = rocket.InverseTransformPoint(MyPos());
                            if (OnStairs(mp)) { StartClimb(); return; }
                            // Falling more than 10 units below the landing counts as a miss and
                            // puts the player back on the roof.
                            if (mp.y < LANDING.y - 10f) { ToRoof("WHOOPS! You missed! Try again: JUMP onto the yellow landing!"); return; }
                        }
                        break;
                    }
                case S.Climb:
                    {
                        // Only the primitive rocket has a door. It slides 1.9 units to the side
                        // over the first 0.8 s, stays open until 3.2 s and is shut again at 4.0 s.
                        // At t 3.6 the factor is 1 - 0.4/0.8 = 0.5, so the door is half open.
                        if (door != null)
                            door.localPosition = doorClosed + Vector3.right * 1.9f
                                * Mathf.Clamp01(t < 3.2f ? t / 0.8f : 1f - (t - 3.2f) / 0.8f);
                        // 4.6 s is the sum of the climb path's segment times in FixedUpdate (0.7 +
                        // 1.8 + 0.7 + 1.4), so the player has reached the seat when this fires.
                        if (t > 4.6f)
                        {
                            Say("SEATED in the cockpit! Seat belt on. The car flies back home by itself...", 5f);
                            if (rig != null) rig.FlyHome();
                            Go(S.Seated);
                        }
                        break;
                    }
                case S.Seated:
                    {
                        // The countdown starts after 3 s: it is 5 from 3 to 4 s and steps down to
                        // 1 from 7 to 8 s. The Max holds it at 1 until it is set to 0 at 8 s.
                        if (t > 3f) count = Mathf.Max(1, 5 - Mathf.FloorToInt(t - 3f));
                        // The shake grows from 0.03 at 3 s to 0.18 at 8 s.
                        float sh = t > 3f ? 0.03f + 0.03f * (t - 3f) : 0f;
                        shaker.localPosition = UnityEngine.Random.insideUnitSphere * sh;
                        // The flame fades in from 5 s to 8 s and its length grows from 3 to 8.
                        // Perlin noise flickers its size by up to 10% either way.
                        float f = Mathf.Clamp01((t - 5f) / 3f);
                        flame.gameObject.SetActive(f > 0f);
                        flame.localScale = new Vector3(2.2f, 3f + 5f * f, 2.2f)
                                         * (0.9f + 0.2f * Mathf.PerlinNoise(t * 9f, 0f));
                        if (t > 8f)
                        {
                            count = 0;
                            // The hover jets go out at lift-off, leaving only the main flame.
                            foreach (Transform j in hoverJets) if (j != null) j.gameObject.SetActive(false);
                            Say("BLAST OFF!!!", 4f);
                            rise = 0f; riseV = 0f;
                            Go(S.Blast);
                        }
                        break;
                    }
                case S.Blast:
                    {
                        shaker.localPosition = UnityEngine.Random.insideUnitSphere * 0.08f;
                        flame.localScale = new Vector3(2.6f, 9f, 2.6f)
                                         * (0.85f + 0.3f * Mathf.PerlinNoise(t * 12f, 1f));
                        if (t > 1.2f) count = -1;
                        // The white flash rises from 0 at 1.8 s to full at 3.4 s. The switch to
                        // Travel at 3.6 s therefore happens behind a fully white screen.
                        white = Mathf.Clamp01((t - 1.8f) / 1.6f);
                        if (t > 3.6f) { white = 1f; StartTravel(); }
                        break;
                    }
                case S.Travel:
                    TravelTick(dt);
                    break;
            }
        }

        /// <summary>
        /// Moves the rocket and the player's rigidbodies in step with physics.
        /// </summary>
        void FixedUpdate()
        {
            if (rocket == null) return;
            float dt = Time.fixedDeltaTime;

            if (s == S.Blast)
            {
                // The rocket accelerates upward at 7 units per second squared. By the switch to
                // Travel at 3.6 s that is about 25 units per second and some 45 units of height.
                // Only the root moves, so the seat point from RW rises with it.
                riseV += 7f * dt;
                rise += riseV * dt;
                rocket.position += Vector3.up * riseV * dt;
            }
            if (s == S.Climb)
            {
                // follow the stairs itself up to the door
                Vector3 start = rocket.InverseTransformPoint(climbFrom);
                // The path runs from where the climb began, to just above the landing, up in front
                // of the door, through the doorway, and up to the seat. The start is turned back
                // into local space every step, so it stays fixed in the rocket's frame.
                Vector3[] path = {
                    start,
                    new Vector3(0f, LANDING.y + 1f, -11.4f),
                    new Vector3(0f, DOOR_Y + 1f, -(R + 1.4f)),
                    new Vector3(0f, DOOR_Y + 1f, -(R - 0.8f)),
                    new Vector3(0f, SEAT_Y + 1.3f, 0.1f),
                };
                // Seconds for each of the four segments between the five path points.
                float[] segTimes = { 0.7f, 1.8f, 0.7f, 1.4f };
                float st = t;
                int seg = 0;
                // Finds the segment t falls in by subtracting durations. For t 1.0 the first 0.7
                // is taken off, leaving 0.3 s into the 1.8 s second segment. Past the end, the
                // last segment is clamped at its end point.
                while (seg < segTimes.Length - 1 && st > segTimes[seg]) { st -= segTimes[seg]; seg++; }
                // Smoothstep eases each segment, so it starts and ends slowly: 0.3 / 1.8 = 0.167
                // becomes about 0.074.
                float u = Mathf.Clamp01(st / segTimes[seg]); u = u * u * (3f - 2f * u);
                Carry(RW(Vector3.Lerp(path[seg], path[seg + 1], u)));
            }
            // While seated and during lift-off, the player is held at the seat point, which rises
            // with the rocket.
            if (s == S.Seated || s == S.Blast) Carry(RW(new Vector3(0f, SEAT_Y + 1.3f, 0.1f)));
        }

        // Standing on the landing or on its stairs?
        bool OnStairs(Vector3 lp)
        {
            // The pad test is the landing's rectangle plus 0.3 of slack, from just below its top
            // to 3 above it.
            bool pad = Mathf.Abs(lp.x - LANDING.x) < LAND_HALF.x + 0.3f
                    && Mathf.Abs(lp.z - LANDING.z) < LAND_HALF.z + 0.3f
                    && lp.y > LANDING.y - 0.4f && lp.y < LANDING.y + 3f;
            // the stair runs straight up from the landing to the door in the middle
            bool stair = Mathf.Abs(lp.x) < 1.6f && lp.z > LANDING.z && lp.z < -R
                       && lp.y > LANDING.y - 0.4f && lp.y < DOOR_Y + 3f;
            // Either zone starts the climb, so landing on a tread works as well as landing on the
            // pad.
            return pad || stair;
        }

        void StartClimb()
        {
            // The point the climb path starts from.
            climbFrom = MyPos();
            // Every rigidbody of the player's body
            bodies.Clear();
            // The bodies under the character are used when there are at least three. Otherwise
            // every rigidbody under the hip's root is taken.
            if (me != null) bodies.AddRange(me.GetComponentsInChildren<Rigidbody>());
            if (bodies.Count < 3 && hip != null)
            {
                bodies.Clear();
                bodies.AddRange(hip.transform.root.GetComponentsInChildren<Rigidbody>());
            }
            // Carry measures its offset from the hip, so the hip must be moved too.
            if (hip != null && !bodies.Contains(hip)) bodies.Add(hip);

            // The marker over the landing is not needed once you climb.
            if (arrow != null) arrow.gameObject.SetActive(false);

            Say("YOU MADE IT! Up the stairs you go...", 4f);
            Go(S.Climb);
        }

        void StartTravel()
        {
            // The player is moved to a fixed ground point. TravelTick's message for the no-request
            // case calls it the rocket's launch pad.
            Teleport(new Vector3(1166f, 15.5f, 204.6f), Vector3.right);
            // Destroying the rocket here is why Tick exempts Travel from its missing-rocket check.
            if (rocket != null) Destroy(rocket.gameObject);
            rocket = null;
            hoverJets.Clear();
            asked = false;
            Go(S.Travel);
        }

        void TravelTick(float dt)
        {
            // Waits 1.5 s after arrival, then tries the space request each frame until one
            // succeeds or 7 s have passed.
            if (!asked && t > 1.5f)
            {
                string a = AskForSpace();
                if (a != null || t > 7f)
                {
                    asked = true;
                    if (a != null) Say("To SPACE! (if the game asks, say YES!)", 6f);
                    else Say("The rocket brought you back to its launch pad! (talk to the rocket crew here to go to space)", 7f);
                    ClimbingCarPlugin.Inst?.Log("Sky Rocket: trip to space " + (a ?? "not found"));
                }
            }
            // The flash fades at 0.6 per second, about 1.7 s from full white. The trip ends only
            // when it is gone.
            if (asked) white = Mathf.MoveTowards(white, 0f, dt * 0.6f);
            if (asked && white <= 0f)
            {
                count = -1;
                // Back to Idle with no car, so a new rocket can appear once the car is flying high
                // again.
                Go(S.Idle);
                rig = null;
            }
        }

        // Asks the game's own scene transition to space, or failing that the rocket crew's interaction.
        string AskForSpace()
        {
            // Both routes need the local player controller as their argument, so without one
            // nothing is tried.
            object o = Ctrl(); if (o == null) return null;
            Type ta = Find("WobblySceneTransition");
            if (ta != null)
            {
                // Prefers the transition object named "ToSpace". Otherwise it keeps the last one
                // whose loadScene field mentions Space.
                Component best = null;
                foreach (UnityEngine.Object raw in UnityEngine.Object.FindObjectsOfType(ta))
                {
                    Component c = raw as Component;
                    if (c == null) continue;
                    // Reading the field may fail on some object, which then just has no scene
                    // text.
                    string sc = ""; try { sc = Field(c, "loadScene")?.ToString() ?? ""; } catch { }
                    if (c.name == "ToSpace") { best = c; break; }
                    if (sc.IndexOf("Space", StringComparison.OrdinalIgnoreCase) >= 0) best = c;
                }
                // CallWith succeeds only on a method with that name taking one argument the
                // controller fits.
                if (best != null && CallWith(best, "ClientRequestTransition", o)) return "ToSpace";
            }
            // Fallback: an interact component whose sceneTransition is the "ToSpace" object,
            // triggered as if the player interacted.
            Type ti = Find("WobblySceneTransitionActionInteract");
            if (ti != null)
            {
                foreach (UnityEngine.Object raw in UnityEngine.Object.FindObjectsOfType(ti))
                {
                    Component ai = raw as Component;
                    Component tr = ai != null ? Field(ai, "sceneTransition") as Component : null;
                    if (tr != null && tr.name == "ToSpace" && CallWith(ai, "OnInteract", o)) return "the rocket crew";
                }
            }
            return null;
        }

        // ---------- the rocket itself ----------

        static GameObject Prim(PrimitiveType pt, Transform parent, Color c, Vector3 pos, Vector3 scale, bool solid = false)
        {
            // Primitives lose their colliders unless solid, so only the platform, treads, landing
            // and railings can be stood on.
            GameObject g = GameObject.CreatePrimitive(pt);
            var col = g.GetComponent<Collider>();
            if (!solid && col != null) UnityEngine.Object.DestroyImmediate(col);
            g.transform.SetParent(parent, false);
            g.transform.localPosition = pos; g.transform.localScale = scale;
            var r = g.GetComponent<Renderer>();
            if (r != null) r.sharedMaterial = Paint.Get(c);
            return g;
        }
        /// <summary>
        /// Unity's cylinder primitive is 2 units tall, so a y scale of half the span makes it reach
        /// exactly from y0 to y1. For y0 10 and y1 19 the centre is 14.5 and the y scale 4.5.
        /// </summary>
        static Transform Cyl(Transform p, Color c, float y0, float y1, float rad)
        {
            return Prim(PrimitiveType.Cylinder, p, c,
                new Vector3(0f, (y0 + y1) * 0.5f, 0f),
                new Vector3(rad * 2f, (y1 - y0) * 0.5f, rad * 2f)).transform;
        }

        void Spawn(Vector3 carPos, Vector3 carFwd)
        {
            // The car's heading is flattened so the rocket stands upright; a near-vertical heading
            // falls back to world forward.
            carFwd.y = 0f;
            if (carFwd.sqrMagnitude < 0.01f) carFwd = Vector3.forward;
            carFwd.Normalize();

            realLook = TemplateOk();
            door = null;
            if (realLook)
            {
                // The door uses the measured height if it is at least 5, capped at 70% of the
                // height; otherwise it is 30% of the height clamped to 5..14. The seat is at least
                // 4 above the door and at least 55% of the way up.
                R = Mathf.Clamp(tR, 1.5f, 10f);
                DOOR_Y = tDoorY >= 5f ? Mathf.Min(tDoorY, tH * 0.7f) : Mathf.Clamp(tH * 0.3f, 5f, 14f);
                SEAT_Y = Mathf.Max(DOOR_Y + 4f, tH * 0.55f);
                BASE_Y = Mathf.Min(432f, 476f - tH);   // tall rockets sit lower
            }
            else
            {
                R = 3.2f; DOOR_Y = 10f; SEAT_Y = 19f; BASE_Y = 432f;   // the stand-in's shape
            }
            // The landing is 4 below the door and 9.9 out from the wall. The seven treads step
            // down 3.5 from the door, so the last one ends 0.5 above the landing.
            LANDING = new Vector3(0f, DOOR_Y - 4f, -(R + 9.9f));

            ClimbingCarPlugin.Inst?.Log("Sky Rocket: " + (realLook ? "the REAL moon rocket look"
                : "the stand-in look") + " R " + R.ToString("0.0") + " door " + DOOR_Y.ToString("0.0")
                + " seat " + SEAT_Y.ToString("0.0"));

            // Ahead of the car, at a fixed height.
            Vector3 at = carPos + carFwd * 140f;
            // The rocket stands 140 units ahead along the car's heading, at BASE_Y whatever the
            // car's height.
            at.y = BASE_Y;
            rocket = new GameObject("Valnotia_SkyRocket").transform;
            rocket.position = at;
            // The rocket's +z points along the car's heading, so the landing on -z faces back
            // toward the approaching car.
            rocket.rotation = Quaternion.LookRotation(carFwd, Vector3.up);

            shaker = new GameObject("shaker").transform;
            shaker.SetParent(rocket, false);
            Transform b = shaker;

            if (realLook)
            {
                // The copy of the real one, turned so its door faces the landing.
                GameObject inst = UnityEngine.Object.Instantiate(template, b, false);
                inst.name = "real moon rocket";
                inst.transform.localPosition = new Vector3(0f, 0f, 0f);
                // tDoorYaw is the door's angle from +z around the copy's origin. Turning by
                // -tDoorYaw brings the door to +z, and the extra 180 puts it on -z, where the
                // stairs and landing are built.
                inst.transform.localRotation = Quaternion.Euler(0f, 180f - tDoorYaw, 0f);
                // The template is kept inactive, so the instance has to be switched on.
                inst.SetActive(true);

                // three little cyan jets and one big orange one, to make it fly
                foreach (float a in new float[] { 0f, 120f, 240f })
                {
                    // Three jets 120 degrees apart, at 70% of the radius and just below the base.
                    Vector3 dir = Quaternion.Euler(0f, a, 0f) * Vector3.forward;
                    hoverJets.Add(Prim(PrimitiveType.Sphere, b, CYAN,
                        dir * (R * 0.7f) + Vector3.down * 0.8f, new Vector3(0.9f, 1.6f, 0.9f)).transform);
                }
                flame = Prim(PrimitiveType.Sphere, b, FLAMEC, new Vector3(0f, -4.5f, 0f), new Vector3(2.2f, 3f, 2.2f)).transform;
                // The flame stays hidden until the countdown's last seconds.
                flame.gameObject.SetActive(false);
            }
            else Stand(b);   // no copy of the real one yet: build the stand-in

            // the platform in front of the door
            Prim(PrimitiveType.Cube, b, GREY, new Vector3(0f, DOOR_Y - 0.15f, -(R + 1.5f)), new Vector3(2.6f, 0.3f, 3f), true);

            // The stairs down from the platform to the landing, each tread its own collider, with red rails
            for (int i = 0; i < 7; i++)
            {
                // Each tread is 0.5 lower and 0.7 further out than the one before, starting at the
                // platform's outer edge at -(R + 3). With DOOR_Y 10 the first top is at 9.5 and
                // the seventh at 6.5.
                float y = DOOR_Y - 0.5f * (i + 1);
                float z = -(R + 3f) - 0.7f * (i + 0.5f);
                // The treads are solid and alternate white and grey. Their rails are not solid.
                Prim(PrimitiveType.Cube, b, i % 2 == 0 ? WHITE : GREY, new Vector3(0f, y - 0.15f, z), new Vector3(2.4f, 0.3f, 0.72f), true);
                foreach (float x in new float[] { -1.25f, 1.25f })
                    Prim(PrimitiveType.Cube, b, RED, new Vector3(x, y + 0.5f, z), new Vector3(0.08f, 1f, 0.08f));
            }

            // The yellow landing with a red railing on two sides, and two support struts up to the rocket.
            Prim(PrimitiveType.Cube, b, YELLOW, LANDING + Vector3.down * 0.2f, new Vector3(LAND_HALF.x * 2f, 0.4f, LAND_HALF.z * 2f), true);
            // The solid railings run along the +x and -z edges. The -x side, where the car is
            // parked, and the +z side, toward the stairs, stay open.
            Prim(PrimitiveType.Cube, b, RED, LANDING + new Vector3(LAND_HALF.x - 0.05f, 0.55f, 0f), new Vector3(0.12f, 1.1f, LAND_HALF.z * 2f), true);
            Prim(PrimitiveType.Cube, b, RED, LANDING + new Vector3(0f, 0.55f, -LAND_HALF.z + 0.05f), new Vector3(LAND_HALF.x * 2f, 1.1f, 0.12f), true);
            // Two struts from low on the rocket wall down to under the landing's rocket-side edge.
            // Bone works in world space, so both ends go through b.TransformPoint first.
            foreach (float x in new float[] { -1.1f, 1.1f })
                Bone(Prim(PrimitiveType.Cylinder, b, GREY, Vector3.zero, Vector3.one).transform,
                     b.TransformPoint(new Vector3(x, 2f, -R + 0.2f)), b.TransformPoint(new Vector3(x, LANDING.y - 0.3f, LANDING.z + 1.5f)), 0.1f);

            // And a yellow arrow pointing down at the landing.
            arrow = new GameObject("arrow").transform;
            arrow.SetParent(b, false);
            // The arrow hovers 3.5 above the landing, and SkyRocketSpin is given the same height.
            arrow.localPosition = LANDING + Vector3.up * 3.5f;
            Prim(PrimitiveType.Cube, arrow, YELLOW, Vector3.up * 0.7f, new Vector3(0.35f, 1.4f, 0.35f));
            Prim(PrimitiveType.Cube, arrow, YELLOW, Vector3.zero, new Vector3(0.9f, 0.9f, 0.35f)).transform
                .localRotation = Quaternion.Euler(0f, 0f, 45f);

            // and a tall cyan beam into the sky, so you can spot the rocket from a long way off
            beam = Prim(PrimitiveType.Cylinder, b, CYAN,
                new Vector3(0f, Mathf.Max(SEAT_Y + 10f, realLook ? tH : 0f) + 30f, 0f),
                new Vector3(0.6f, 30f, 0.6f)).transform;

            rocket.gameObject.AddComponent<SkyRocketSpin>().Init(arrow, hoverJets, LANDING.y + 3.5f);
            if (!realLook)
                Say("THE MOON ROCKET is waiting! (fly past the real one on the jungle island first, and next time it looks EXACTLY like it!)", 7f);
        }

        // The real one, once its parts were copied off the jungle station.
        static bool TemplateOk()
        {
            // A template counts only while it exists and none of its mesh filters has lost its
            // mesh.
            if (template == null) return false;
            foreach (MeshFilter mf in template.GetComponentsInChildren<MeshFilter>(true))
                if (mf.sharedMesh == null) return false;
            return true;
        }

        // Looked for now and then in the loaded jungle scene, until a good copy was made.
        void LookForRealRocket(float dt)
        {
            tmplT -= dt;
            if (tmplT > 0f) return;
            // Rescans every 20 s while the copy is too short and every 5 s after that.
            tmplT = tGood ? 5f : 20f;   // and look again every so often until the copy looks right
            // A good, intact copy ends the scan here. Otherwise the rocket is searched for and
            // copied again.
            if (TemplateOk() && tGood) return;

            for (int i = 0; i < SceneManager.sceneCount; i++)
            {
                Scene sc = SceneManager.GetSceneAt(i);
                // Only loaded scenes whose name contains "Jungle" are searched, and the first
                // rocket found is copied.
                if (!sc.isLoaded || sc.name.IndexOf("Jungle", StringComparison.OrdinalIgnoreCase) < 0) continue;
                foreach (GameObject root in sc.GetRootGameObjects())
                {
                    Transform r = FindRocket(root.transform);
                    if (r != null) { CopyRocket(r); return; }
                }
            }
        }

        // The island's own rocket: something called "Rocket" close to where the real one stands.
        static Transform FindRocket(Transform t)
        {
            // Depth-first search, so the first match in child order wins.
            if (t.name == "Rocket" && Vector3.Distance(t.position, REAL_AT) < 30f) return t;
            for (int i = 0; i < t.childCount; i++)
            {
                Transform f = FindRocket(t.GetChild(i));
                if (f != null) return f;
            }
            return null;
        }

        // The world box around a mesh's bounds once it is placed by its transform.
        static Bounds WB(Transform t, Mesh m)
        {
            // The eight corners of the local box, each picked by one bit of i (1 for x, 2 for y, 4
            // for z), are moved into the world. A rotated piece thus gets an axis-aligned box that
            // still holds it.
            Bounds b = m.bounds;
            Bounds w = new Bounds(t.TransformPoint(b.center), Vector3.zero);
            for (int i = 0; i < 8; i++)
                w.Encapsulate(t.TransformPoint(new Vector3(
                    (i & 1) == 0 ? b.min.x : b.max.x, (i & 2) == 0 ? b.min.y : b.max.y, (i & 4) == 0 ? b.min.z : b.max.z)));
            return w;
        }

        // Pulls ONE renderer's pieces back OUT of a static batch's combined mesh as its own mesh, with
        // its points in world space.
        static Mesh StaticPart(MeshRenderer mr, Mesh combined)
        {
            // The combined mesh's points can only be read when it is readable.
            if (!combined.isReadable) return null;
            // Each renderer owns as many submeshes of the batch as it has materials, starting at
            // subMeshStartIndex.
            int start = mr.subMeshStartIndex, n = mr.sharedMaterials.Length;
            // The batch's root transform, if any, moves the combined points into the world.
            Transform root = null;
            try
            {
                // The batch root is read through reflection. When it can't be read, the points are
                // used as they are.
                root = typeof(Renderer).GetProperty("staticBatchRootTransform", INST)?.GetValue(mr) as Transform;
            }
            catch { }

            // Normals and UVs are kept only when there is one per vertex.
            Vector3[] all = combined.vertices, allN = combined.normals;
            Vector2[] allUV = combined.uv;
            bool hasN = allN != null && allN.Length == all.Length, hasUV = allUV != null && allUV.Length == all.Length;
            // map turns a vertex index in the batch into one in the new mesh, so each shared
            // vertex is copied once. Triangles 7,8,9 and 9,8,10 become 0,1,2 and 2,1,3.
            Dictionary<int, int> map = new Dictionary<int, int>();
            List<Vector3> v = new List<Vector3>(), nrm = new List<Vector3>();
            List<Vector2> uv = new List<Vector2>();
            List<int[]> subs = new List<int[]>();
            // Also stops at the batch's submesh count, in case the renderer lists more materials
            // than the batch has submeshes.
            for (int s = 0; s < n && start + s < combined.subMeshCount; s++)
            {
                int[] t = combined.GetTriangles(start + s);
                int[] nt = new int[t.Length];
                for (int i = 0; i < t.Length; i++)
                {
                    int old = t[i];
                    if (!map.TryGetValue(old, out int ni))
                    {
                        ni = v.Count;
                        map[old] = ni;
                        v.Add(root != null ? root.TransformPoint(all[old]) : all[old]);
                        if (hasN) nrm.Add(root != null ? root.TransformDirection(allN[old]) : allN[old]);
                        if (hasUV) uv.Add(allUV[old]);
                    }
                    nt[i] = ni;
                }
                subs.Add(nt);
            }
            if (v.Count == 0) return null;
            Mesh m = new Mesh();
            // Past 65000 vertices the 16-bit index format can't address them all, so 32-bit
            // indices are used.
            if (v.Count > 65000) m.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
            m.SetVertices(v);
            if (hasN) m.SetNormals(nrm);
            if (hasUV) m.SetUVs(0, uv);
            m.subMeshCount = subs.Count;
            for (int s = 0; s < subs.Count; s++) m.SetTriangles(subs[s], s);
            // Normals are rebuilt only when the batch had none to copy.
            if (!hasN) m.RecalculateNormals();
            m.RecalculateBounds();
            return m;
        }

        /// <summary>
        /// Builds "a/b/c" from t's name up through its parents, stopping before root. With root
        /// null it runs up to the scene root.
        /// </summary>
        static string PathIn(Transform t, Transform root)
        {
            string path = t.name;
            while (t.parent != null && t != root) { t = t.parent; if (t == root) break; path = t.name + "/" + path; }
            return path;
        }

        // Copy the island's pieces off the real thing: everything under its Rocket, the best LOD of
        // each bit, except the bits that lie far away or are oddly sized.
        static void CopyRocket(Transform src)
        {
            // Total height of the pieces' world boxes, or 0 for none.
            float Height(List<Piece> ps)
            {
                if (ps.Count == 0) return 0f;
                Bounds hb = ps[0].wb;
                foreach (Piece p in ps) hb.Encapsulate(p.wb);
                return hb.size.y;
            }

            try
            {
                // Each renderer's LOD index from the LOD groups. A renderer listed in several
                // levels keeps the first.
                Dictionary<Renderer, int> lod = new Dictionary<Renderer, int>();
                foreach (LODGroup g in src.GetComponentsInChildren<LODGroup>(true))
                {
                    LOD[] ls = g.GetLODs();
                    for (int i = 0; i < ls.Length; i++)
                        foreach (Renderer r in ls[i].renderers)
                            if (r != null && !lod.ContainsKey(r)) lod[r] = i;
                }
                List<Piece> all = new List<Piece>();
                // the pieces to use: the best LOD each bit has, and nothing far off or oddly sized
                List<Piece> Pick(bool withInactive)
                {
                    // Keyed by the LOD-free name, so "Hull LOD0" and "Hull LOD1" under one parent
                    // compete and the lower level wins. At equal level, an active piece beats an
                    // inactive one.
                    Dictionary<string, Piece> best = new Dictionary<string, Piece>();
                    foreach (Piece p in all)
                    {
                        if (!withInactive && !p.active) continue;
                        // Leaves out pieces more than 15 units horizontally from the rocket's
                        // origin, and pieces whose box diagonal is over 120 or under 0.01.
                        Vector3 d = p.wb.center - src.position; d.y = 0f;
                        float sz = p.wb.size.magnitude;
                        if (d.magnitude > 15f || sz > 120f || sz < 0.01f) continue;
                        if (!best.TryGetValue(p.key, out Piece cur) || p.lod < cur.lod ||
                            (p.lod == cur.lod && p.active && !cur.active)) best[p.key] = p;
                    }
                    return new List<Piece>(best.Values);
                }

                StringBuilder dump = new StringBuilder();
                foreach (Renderer r in src.GetComponentsInChildren<Renderer>(true))
                {
                    var smr = r as SkinnedMeshRenderer;
                    Mesh mesh = null;
                    // Skinned meshes are copied from their shared mesh. Renderers that are neither
                    // skinned nor mesh renderers are skipped.
                    if (smr != null) mesh = smr.sharedMesh;
                    else if (r is MeshRenderer)
                    {
                        var mf = r.GetComponent<MeshFilter>();
                        mesh = mf != null ? mf.sharedMesh : null;
                    }
                    else continue;
                    if (mesh == null) { dump.AppendLine("   (no mesh) " + PathIn(r.transform, src)); continue; }

                    Piece p = new Piece { r = r, mesh = mesh, active = r.gameObject.activeInHierarchy };
                    // A part in a static batch keeps none of its own transform, so its points are pulled
                    // back out of the batch itself.
                    bool st = r is MeshRenderer && r.isPartOfStaticBatch;
                    if (st)
                    {
                        // The cut-out mesh already has world points, so its own bounds give the
                        // world box directly.
                        p.mesh = StaticPart((MeshRenderer)r, mesh);
                        p.world = true;
                        if (p.mesh == null) { dump.AppendLine("   (static batch, can't cut out) " + PathIn(r.transform, src)); continue; }
                        p.wb = p.mesh.bounds;    // already where the part really stands
                    }
                    else p.wb = WB(r.transform, mesh);

                    // The regex strips an LOD suffix: "Rocket LOD001" gives name "Rocket" and
                    // level 1. A level from an LODGroup takes priority over the one in the name.
                    string name = r.name; var lm = LODNAME.Match(r.name);
                    if (lod.TryGetValue(r, out int li)) p.lod = li;
                    else if (lm.Success) p.lod = int.Parse(lm.Groups[1].Value);
                    if (lm.Success) name = r.name.Remove(lm.Index, lm.Length);
                    // The parent's instance ID keeps equally named bits under different parents
                    // apart.
                    p.key = (r.transform.parent != null ? r.transform.parent.GetInstanceID() : 0) + "/" + name;
                    all.Add(p);

                    Vector3 off = p.wb.center - src.position;
                    dump.AppendLine("   " + PathIn(r.transform, src) + " [" + r.GetType().Name
                        + (p.active ? "" : " INACTIVE") + (r.enabled ? "" : " OFF")
                        + (st ? " STATIC" : "") + " lod " + p.lod
                        + "] mesh " + mesh.name + (mesh.isReadable ? "" : " (not readable)")
                        + " size " + p.wb.size.ToString("0.0") + " offset " + off.ToString("0.0"));
                }
                // The full piece list goes to the log once per session, since dumped is static.
                if (!dumped)
                {
                    dumped = true;
                    ClimbingCarPlugin.Inst?.Log("Sky Rocket: everything in the real rocket ("
                        + PathIn(src, null) + " in " + src.gameObject.scene.name + "):\n" + dump);
                }

                List<Piece> use = Pick(false);
                // Under 18 units tall counts as trimmed, the same threshold tGood uses.
                if (Height(use) < 18f)
                {
                    // A trimmed copy: take the inactive pieces too, if that makes it taller.
                    List<Piece> full = Pick(true);
                    if (Height(full) > Height(use)) use = full;
                }
                if (use.Count == 0) { ClimbingCarPlugin.Inst?.Log("Sky Rocket: found the real rocket but no pieces to copy"); return; }

                Bounds whole = use[0].wb;
                foreach (Piece p in use) whole.Encapsulate(p.wb);

                // Kept inactive and across scene loads, its origin at the bottom middle.
                Vector3 anchor = new Vector3(whole.center.x, whole.min.y, whole.center.z);
                // The copy replaces any earlier template. Its root stays at the origin with no
                // rotation, so each local placement below equals the world placement minus the
                // anchor.
                if (template != null) UnityEngine.Object.Destroy(template);
                template = new GameObject("Valnotia_RealRocketTemplate");
                template.SetActive(false);
                // Kept across scene loads, and inactive so it never shows by itself.
                UnityEngine.Object.DontDestroyOnLoad(template);

                // Each source material is copied once, and that copy is shared by every piece that
                // used it.
                Dictionary<Material, Material> mats = new Dictionary<Material, Material>();
                Piece door = null;
                StringBuilder sb = new StringBuilder();
                foreach (Piece p in use)
                {
                    GameObject g = new GameObject(p.r.name);
                    g.transform.SetParent(template.transform, false);
                    Mesh m = p.mesh;
                    if (p.world)
                        // points already where the part stands, so the root just moves into place
                        g.transform.localPosition = -anchor;
                    else
                    {
                        // A normal piece gets its renderer's world position relative to the
                        // anchor, its world rotation and its lossy scale, so it stands where it
                        // stood.
                        g.transform.localPosition = p.r.transform.position - anchor;
                        g.transform.localRotation = p.r.transform.rotation;
                        g.transform.localScale = p.r.transform.lossyScale;
                        // Readable meshes are duplicated; otherwise the original shared mesh is
                        // referenced.
                        if (m.isReadable) { try { m = UnityEngine.Object.Instantiate(m); } catch { m = p.mesh; } }
                    }
                    g.AddComponent<MeshFilter>().sharedMesh = m;
                    Material[] srcMats = p.r.sharedMaterials, outs = new Material[srcMats.Length];
                    for (int i = 0; i < srcMats.Length; i++)
                    {
                        Material mm = srcMats[i]; if (mm == null) continue;
                        if (!mats.TryGetValue(mm, out Material copy)) { copy = new Material(mm); mats[mm] = copy; }
                        outs[i] = copy;
                    }
                    g.AddComponent<MeshRenderer>().sharedMaterials = outs;
                    // The door is the lowest-LOD piece with "door" in its name.
                    if (p.r.name.IndexOf("door", StringComparison.OrdinalIgnoreCase) >= 0)
                        if (door == null || p.lod < door.lod) door = p;
                    sb.Append(p.r.name).Append(", ");
                }

                tH = whole.size.y;
                // Without a door, the radius is 75% of the smaller horizontal half size.
                tR = Mathf.Min(whole.extents.x, whole.extents.z) * 0.75f;
                tDoorY = -1f; tDoorYaw = 0f;
                if (door != null)
                {
                    Bounds db = door.wb;
                    Vector3 c = db.center - anchor; c.y = 0f;
                    // A door more than 0.5 from the axis sets the radius, at least 1.5, and its
                    // yaw. A door centre 4 units along -x gives radius 4 and yaw -90 degrees.
                    if (c.magnitude > 0.5f) { tR = Mathf.Max(1.5f, c.magnitude); tDoorYaw = Mathf.Atan2(c.x, c.z) * Mathf.Rad2Deg; }
                    tDoorY = db.min.y - anchor.y;   // bottom of the doorway, above the ground
                }
                // Too short a copy is still used, but the scan keeps looking for a better one.
                tGood = tH >= 18f;
                ClimbingCarPlugin.Inst?.Log("Sky Rocket: copied the REAL moon rocket! " + use.Count
                    + " pieces, size " + whole.size + ", door " + (door != null
                        ? door.r.name + " at height " + tDoorY.ToString("0.0") : "not found")
                    + (tGood ? "" : " (looks too small: will try again)") + ". Pieces: " + sb);
            }
            catch (Exception e)
            {
                ClimbingCarPlugin.Inst?.Log("Sky Rocket: couldn't copy the real rocket: " + e);
                template = null;
            }
        }

        // A cylinder laid along a line (for the landing's support struts).
        static void Bone(Transform t, Vector3 a, Vector3 b, float r)
        {
            // The cylinder is centred between a and b and turned so its up axis runs along the
            // line. The y scale is half the length because the primitive is 2 units tall. A
            // zero-length line keeps the identity rotation and a tiny scale.
            Vector3 d = b - a; float len = d.magnitude;
            t.position = (a + b) * 0.5f;
            t.rotation = len > 0.0001f ? Quaternion.FromToRotation(Vector3.up, d / len) : Quaternion.identity;
            t.localScale = new Vector3(r * 2f, Mathf.Max(len, 0.001f) * 0.5f, r * 2f);
        }

        // With no real rocket to copy: white with red stripes, a sliding yellow door, a cockpit with a
        // seat and a panel of lights, a red and white cone, fins with jets, and a hidden flame.
        void Stand(Transform b)
        {
            // The white body runs from the base up to the cockpit floor at SEAT_Y.
            Cyl(b, WHITE, 0f, SEAT_Y, R - 0.06f);
            // Seven rings of twelve panels, 30 degrees apart and 2.6 tall, from 0.6 up. Each panel
            // is the chord of its slice, 2R sin 15 degrees, widened 4% to close gaps, and (i + k)
            // alternates red and white into a checker.
            for (int k = 0; k < 7; k++) for (int i = 0; i < 12; i++)
            {
                float a = (i + 0.5f) * 30f;
                Vector3 n = Quaternion.Euler(0f, a, 0f) * Vector3.forward;
                Prim(PrimitiveType.Cube, b, (i + k) % 2 == 0 ? RED : WHITE,
                    n * (R - 0.1f) + Vector3.up * (0.6f + k * 2.6f + 1.3f),
                    new Vector3(2f * R * Mathf.Sin(Mathf.PI / 12f) * 1.04f, 2.6f, 0.22f)).transform
                    .localRotation = Quaternion.LookRotation(n, Vector3.up);
            }
            // A grey frame, then the yellow door just outside it. The door's rest position is
            // recorded for the climb slide.
            Prim(PrimitiveType.Cube, b, GREY, new Vector3(0f, DOOR_Y + 1.4f, -(R + 0.05f)), new Vector3(2.3f, 3f, 0.25f));
            door = Prim(PrimitiveType.Cube, b, YELLOW, new Vector3(0f, DOOR_Y + 1.35f, -(R + 0.25f)), new Vector3(1.8f, 2.7f, 0.2f)).transform;
            doorClosed = door.localPosition;

            // The cockpit floor, with eight posts 45 degrees apart around it holding up the nose.
            Cyl(b, GREY, SEAT_Y - 0.15f, SEAT_Y + 0.05f, R);
            for (int i = 0; i < 8; i++)
            {
                Vector3 n = Quaternion.Euler(0f, i * 45f + 22.5f, 0f) * Vector3.forward;
                Prim(PrimitiveType.Cube, b, i % 2 == 0 ? RED : WHITE,
                    n * (R - 0.15f) + Vector3.up * (SEAT_Y + 2f), new Vector3(0.45f, 4f, 0.45f));
            }
            // A cyan ring, a dark seat and back, and a grey panel with five alternating green and
            // red lights.
            Prim(PrimitiveType.Cylinder, b, CYAN, new Vector3(0f, SEAT_Y + 0.25f, 0f), new Vector3(2f * R + 0.1f, 0.08f, 2f * R + 0.1f));
            Prim(PrimitiveType.Cube, b, DARK, new Vector3(0f, SEAT_Y + 0.55f, 0.35f), new Vector3(1.3f, 0.35f, 1.2f));
            Prim(PrimitiveType.Cube, b, DARK, new Vector3(0f, SEAT_Y + 1.5f, 0.95f), new Vector3(1.3f, 1.9f, 0.25f));
            Prim(PrimitiveType.Cube, b, GREY, new Vector3(0f, SEAT_Y + 0.9f, -1.6f), new Vector3(2f, 0.9f, 0.6f));
            for (int i = 0; i < 5; i++) Prim(PrimitiveType.Sphere, b, i % 2 == 0 ? new Color(0.2f, 1f, 0.3f) : RED,
                new Vector3(-0.7f + i * 0.35f, SEAT_Y + 1.38f, -1.55f), Vector3.one * 0.16f);

            // The nose steps up in bands of R, 80%, 58% and 36% of R, topped with a red ball.
            Cyl(b, WHITE, SEAT_Y + 4f, SEAT_Y + 5.6f, R);
            Cyl(b, RED, SEAT_Y + 5.6f, SEAT_Y + 7.2f, R * 0.8f);
            Cyl(b, WHITE, SEAT_Y + 7.2f, SEAT_Y + 8.6f, R * 0.58f);
            Cyl(b, RED, SEAT_Y + 8.6f, SEAT_Y + 9.8f, R * 0.36f);
            Prim(PrimitiveType.Sphere, b, RED, new Vector3(0f, SEAT_Y + 10f, 0f), Vector3.one * R * 0.72f);
            // Three red fins 120 degrees apart, with a cyan hover jet under each.
            foreach (float a in new float[] { 0f, 120f, 240f })
            {
                Vector3 n = Quaternion.Euler(0f, a, 0f) * Vector3.forward;
                Prim(PrimitiveType.Cube, b, RED, n * (R + 1.3f) + Vector3.up * 2.6f, new Vector3(0.3f, 5.5f, 2.8f)).transform
                    .localRotation = Quaternion.LookRotation(n, Vector3.up) * Quaternion.Euler(0f, 90f, 0f);
                hoverJets.Add(Prim(PrimitiveType.Sphere, b, CYAN, n * (R + 1.3f) + Vector3.down * 0.6f, new Vector3(0.9f, 1.6f, 0.9f)).transform);
            }
            // A dark engine bell under the base, with the hidden flame below it.
            Cyl(b, DARK, -1.6f, 0f, R * 0.62f);
            flame = Prim(PrimitiveType.Sphere, b, FLAMEC, new Vector3(0f, -4.5f, 0f), new Vector3(2.2f, 3f, 2.2f)).transform;
            flame.gameObject.SetActive(false);
        }

        void Remove()
        {
            // Takes down the rocket and releases the car if it is still docked, so the car isn't
            // left held in the sky.
            if (rocket != null) Destroy(rocket.gameObject);
            rocket = null;
            if (rig != null && rig.Docked) rig.Undock(null);
            rig = null;
            hoverJets.Clear();
            Go(S.Idle);
        }

        void FindMe()
        {
            // Picks the first character whose controller can't be read, or is one Reflect.IsLocal
            // accepts.
            Type t = Find("PlayerCharacter");
            if (t == null) return;
            foreach (UnityEngine.Object raw in UnityEngine.Object.FindObjectsOfType(t))
            {
                Component c = raw as Component; if (c == null) continue;
                object pc = null;
                try { pc = c.GetType().GetMethod("GetPlayerController", INST, null, Type.EmptyTypes, null)?.Invoke(c, null); } catch { }
                if (pc == null || Reflect.IsLocal(pc))
                {
                    me = c;
                    hip = null;
                    // The hip is looked up each time the character is found, and stays null if the
                    // method is missing or fails.
                    try { hip = c.GetType().GetMethod("GetHipRigidbody", INST, null, Type.EmptyTypes, null)?.Invoke(c, null) as Rigidbody; } catch { }
                    return;
                }
            }
        }

        object Ctrl()
        {
            if (me == null) FindMe();
            if (me == null) return null;
            try { return me.GetType().GetMethod("GetPlayerController", INST, null, Type.EmptyTypes, null)?.Invoke(me, null); } catch { return null; }
        }
        Vector3 MyPos()
        {
            // Prefers the hip, then the character's transform, then the world origin.
            if (hip != null) return hip.position;
            if (me != null) return me.transform.position;
            return Vector3.zero;
        }

        void ToRoof(string say)
        {
            if (rig == null) return;
            // The player lands 1.3 above the car's roof spot, facing along the rocket's forward.
            Teleport(rig.RoofSpot() + Vector3.up * 1.3f, rocket != null ? rocket.forward : Vector3.forward);
            Say(say, 6f);
        }

        void Teleport(Vector3 pos, Vector3 facing)
        {
            if (me == null) FindMe();
            if (me == null) return;
            try
            {
                // Calls the first method named SetPlayerPositionAndRotation or SetPlayerPosition
                // whose first parameter is a Vector3. Quaternion parameters get the facing; any
                // others get their default, a zero value, or null.
                foreach (MethodInfo m in me.GetType().GetMethods(INST))
                {
                    if (m.Name != "SetPlayerPositionAndRotation" && m.Name != "SetPlayerPosition") continue;
                    ParameterInfo[] ps = m.GetParameters();
                    if (ps.Length == 0 || ps[0].ParameterType != typeof(Vector3)) continue;
                    object[] args = new object[ps.Length];
                    args[0] = pos;
                    for (int i = 1; i < ps.Length; i++)
                    {
                        if (ps[i].ParameterType == typeof(Quaternion)) args[i] = Quaternion.LookRotation(facing, Vector3.up);
                        else args[i] = ps[i].HasDefaultValue ? ps[i].DefaultValue
                            : (ps[i].ParameterType.IsValueType ? Activator.CreateInstance(ps[i].ParameterType) : null);
                    }
                    m.Invoke(me, args);
                    return;
                }
            }
            catch (Exception e) { ClimbingCarPlugin.Inst?.Log("Sky Rocket teleport: " + e.Message); }

            // Reached when no such method was called or it threw: every rigidbody is shifted by
            // the hip's offset and stopped.
            if (hip != null)
            {
                Vector3 shift = pos - hip.position;
                foreach (Rigidbody r in me.GetComponentsInChildren<Rigidbody>())
                {
                    r.position += shift;
                    r.velocity = Vector3.zero;
                }
            }
        }

        void Carry(Vector3 target)
        {
            if (hip == null) return;
            // All bodies move by the same offset, so the body keeps its pose around the hip.
            // Velocities are zeroed and spin halved each physics step, so it neither drifts nor
            // flings.
            Vector3 shift = target - hip.position;
            foreach (Rigidbody r in bodies)
            {
                if (r == null) continue;
                r.position += shift;
                r.velocity = Vector3.zero;
                r.angularVelocity *= 0.5f;
            }
        }

        static Type Find(string n) { return Reflect.FindType(n); }
        static object Field(object o, string name) { return Reflect.FindField(o.GetType(), name)?.GetValue(o); }

        /// <summary>
        /// Only the first name match with a single parameter that fits arg is tried. An exception
        /// from it is logged with the inner message and counts as failure.
        /// </summary>
        static bool CallWith(object o, string name, object arg)
        {
            foreach (MethodInfo m in o.GetType().GetMethods(INST))
            {
                if (m.Name != name) continue;
                ParameterInfo[] ps = m.GetParameters();
                if (ps.Length != 1 || !ps[0].ParameterType.IsInstanceOfType(arg)) continue;
                try { m.Invoke(o, new object[] { arg }); return true; }
                catch (Exception e) { ClimbingCarPlugin.Inst?.Log("Sky Rocket: " + name + " failed: " + (e.InnerException ?? e).Message); return false; }
            }
            return false;
        }

        void OnGUI()
        {
            // Covers the screen in white at the flash's alpha, then resets GUI.color so later
            // labels aren't tinted.
            if (white > 0.001f)
            {
                GUI.color = new Color(1f, 1f, 1f, white);
                GUI.DrawTexture(new Rect(0, 0, Screen.width, Screen.height), Texture2D.whiteTexture);
                GUI.color = Color.white;
            }
            // The styles need GUI.skin, which is only available inside OnGUI, so they are made on
            // the first call.
            if (big == null)
            {
                big = new GUIStyle(GUI.skin.label) { fontSize = 30, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter, wordWrap = true };
                big.normal.textColor = new Color(0.45f, 0.95f, 1f);
                huge = new GUIStyle(big) { fontSize = 120 };
                huge.normal.textColor = new Color(1f, 0.8f, 0.15f);
                shadow = new GUIStyle(big);
                shadow.normal.textColor = new Color(0f, 0f, 0f, 0.8f);
            }
            if (msgT > 0f && msg != "")
            {
                Rect r = new Rect(Screen.width * 0.1f, Screen.height * 0.28f, Screen.width * 0.8f, 90f);
                // The same text is drawn 2 pixels down and right in the shadow style first, then
                // over it.
                GUI.Label(new Rect(r.x + 2, r.y + 2, r.width, r.height), msg, shadow);
                GUI.Label(r, msg, big);
            }
            // The countdown digit goes across the screen's width, a little below the message.
            if (count >= 1)
                GUI.Label(new Rect(0f, Screen.height * 0.4f, Screen.width, 160f), count.ToString(), huge);
        }
    }
}
