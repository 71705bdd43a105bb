/*
 * Adds gadgets to the vehicle it sits on. Build runs once and makes hidden geometry for the bed,
 * raft, jet, turret, pod, rope and legs, all sized from the vehicle's measured local bounds.
 * Update reads keys and moves each animated part toward a 0..1 target (bedK, raftK, jt, foldK,
 * legK, turretK). FixedUpdate runs the physics for the current Mode, and in climb, raft, hooked
 * and flight it sets the rigidbody's velocity and rotation directly. Game components found by
 * reflection supply water, health, top speed, indestructibility and getting out. A shared damage
 * value scorches, bends and breaks the registered parts and switches off the bed and the jet past
 * their thresholds; nothing runs until SetDriving(true) has triggered Build.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx;
using UnityEngine;

namespace SolviZa
{
    // Gadgets hung on whatever vehicle you're driving.
    //   1  Truck back - a little pickup box grows off the back
    //   2  Legs       - climb/drive on nearly ANY surface with W A S D
    //   3  Grapple    - a turret stands up on the roof and shoots the pod where
    //                   you look, then the rope reels the car up to it. If you
    //                   fall for more than 1.5 seconds it fires all by itself.
    //   4  Let go     - drop the rope
    //   5  Raft       - in the water: the sides unfold flat into a raft, the tarp pops up
    //   6  JET        - turns into a JET (slowly): an engine drops out of the back,
    //                   wings grow out and a nose stick comes out the front.
    //                   SPACE = take off, SHIFT = boost, 6 again = back into a car.
    //   7  Get out
    // Every mode folds back into the ordinary car. The parts take damage with the
    // car: they scorch, bend and break off (pieces are real falling parts).
    public class CarRig : MonoBehaviour
    {
        /// <summary>
        /// Exactly one mode is active at a time and FixedUpdate switches on it. Falling is entered
        /// from Drive, PodOut and Hooked follow a grapple shot, and Climb, Raft and a flying Jet
        /// turn gravity and wheels off, which their own exit methods turn back on.
        /// </summary>
        enum Mode { Drive, Falling, PodOut, Hooked, Climb, Raft, Jet }

        Mode mode = Mode.Drive;
        bool driving;
        bool built;
        /// <summary>
        /// The transform's lossy scale at Build time. Each gadget root is scaled by its inverse so
        /// parts can be sized in metres, and local bounds are multiplied by it to get metre
        /// lengths.
        /// </summary>
        Vector3 ls = Vector3.one;
        Rigidbody rb;
        Bounds lb;                       // bounds in the body's own space
        /// <summary>
        /// Roof centre in local space. It is the turret root, the rope's start on the car and the
        /// joint anchor.
        /// </summary>
        Vector3 roofL;
        /// <summary>
        /// halfH and halfLen are metres (local extents times scale). hover, which is halfH plus
        /// 1.5, is the height the climbing body keeps above its surface and the default leg reach.
        /// </summary>
        float halfH, halfLen, hover;
        /// <summary>
        /// Every WheelCollider under the car, inactive ones included. They are disabled together
        /// for climbing, rafting and flying and enabled again when those end.
        /// </summary>
        readonly List<WheelCollider> wheels = new List<WheelCollider>();
        /// <summary>
        /// Local leg roots. Bit 0 of the index picks left (0) or right (1), and bit 1 picks front
        /// (0) or back (1).
        /// </summary>
        readonly Vector3[] hips = new Vector3[4];

        // --- the folding truck back ---
        Transform bedRoot;
        /// <summary>
        /// Local positions of the bed root when slid out and when folded into the body. Update
        /// lerps between them with a smoothed bedK.
        /// </summary>
        Vector3 bedOut, bedIn;
        /// <summary>
        /// bedK moves toward bedTarget (0 or 1) at 1.4 per second, so a full slide takes about 0.7
        /// s.
        /// </summary>
        float bedK, bedTarget = 0f;
        /// <summary>
        /// Holds only the deck and the three edges. They are enabled only when the bed is almost
        /// fully out.
        /// </summary>
        readonly List<Collider> bedCols = new List<Collider>();

        // --- falling ---
        float fallT;
        /// <summary>
        /// How long the car has been grounded with a small vertical speed while Falling. Falling
        /// ends after 0.4 s of this.
        /// </summary>
        float landT;
        /// <summary>
        /// Last rigidbody position while grounded in Drive. A grapple fired by itself during a fall
        /// aims back here first.
        /// </summary>
        Vector3 lastGround;
        bool haveGround;

        // --- grapple pod ---
        GameObject fx;
        Transform pod;
        LineRenderer rope;
        /// <summary>
        /// podFrom is where the pod leaves, re-taken from the turret tip at launch. hookPoint and
        /// hookNormal are the hit point and surface normal that the hook, the standoff and the rope
        /// all use.
        /// </summary>
        Vector3 podFrom, hookPoint, hookNormal;
        /// <summary>
        /// podT counts up from a negative delay through the flight. podDur is the flight time:
        /// distance over POD_SPEED, never below 0.2 s.
        /// </summary>
        float podT, podDur;
        /// <summary>
        /// Set when podT reaches zero, which is the moment the pod actually leaves the turret.
        /// </summary>
        bool podLaunched;
        float fingerK;                   // fingers closed around the hook
        /// <summary>
        /// Three claw pivots spaced 120 degrees round the pod.
        /// </summary>
        readonly Transform[] fingers = new Transform[3];

        // --- hydraulic turret (holds the hook head up from the middle of the roof) ---
        Transform tBase, tPost, tHead, tBarrel;
        Transform tBoom2;                // the arm that grows out of the hook toward the car
        float turretK;                   // 0 flat & hidden .. 1 fully up and aimed
        /// <summary>
        /// Smoothed world direction of the turret head and barrel. The pod rests along it before
        /// launch.
        /// </summary>
        Vector3 aimDir = Vector3.forward;
        Vector3 lastTip;                 // where the hook is right now (for the rope)
        float retT = -1f;                // -1 not reeling; 0..1 the hook comes back
        float hookExt;                   // 0..1 how far the arm has grown out of the hook

        // --- the grapple: a real joint between the car and the hook point that reels in ---
        ConfigurableJoint joint;
        /// <summary>
        /// Current joint distance limit, reeled down from the launch distance to a floor of 1.2 m.
        /// </summary>
        float ropeLen;
        /// <summary>
        /// Seconds since Hook. Reeling starts after 0.6 s, climbing can take over after 1 s, and
        /// the hook gives up after 14 s.
        /// </summary>
        float hookedT;
        float legK;                      // legs folded (0) .. out & growing (1)
        float legTarget;
        /// <summary>
        /// Per leg: bones 0..2, joint balls 3..5 and the foot disc at 6.
        /// </summary>
        Transform[][] leg = new Transform[4][];
        Vector3 upN = Vector3.up;        // the surface the legs stand on
        /// <summary>
        /// Heading along the surface, kept perpendicular to upN.
        /// </summary>
        Vector3 climbFwd = Vector3.forward;
        /// <summary>
        /// climbT is time spent climbing, flatT time on near-level ground and lostT time with no
        /// surface found under the body.
        /// </summary>
        float climbT, flatT, lostT;
        float walk;                      // where in the walking cycle the legs are

        // --- raft mode (drive in the water, W A S D) ---
        readonly Transform[] sidePivots = new Transform[2];   // outward edges that unfold
        Transform raftRoot;              // everything that exists ONLY as a raft
        /// <summary>
        /// Plank colliders only. They are enabled only while raftK is above 0.98.
        /// </summary>
        readonly List<Collider> raftCols = new List<Collider>();
        Transform backDeck;              // wooden deck behind the tarp
        /// <summary>
        /// Metres the back deck is pushed forward into the body while folded.
        /// </summary>
        float backLen = 2.2f;
        Transform tarpRoot;              // the poles & the tarp
        /// <summary>
        /// raftK runs toward raftTarget at 1.2 per second and staggers the sides, the deck and the
        /// tarp.
        /// </summary>
        float raftK;
        float raftTarget;
        /// <summary>
        /// Raft heading in degrees, steered by keys and used to build the rocking rotation.
        /// </summary>
        float raftYaw;
        /// <summary>
        /// Top of the water collider bounds last found by InWater.
        /// </summary>
        float waterY;
        /// <summary>
        /// Time with no water found. After 0.8 s the raft folds away.
        /// </summary>
        float dryT;
        Component moveComp;              // PlayerVehicleMovement
        /// <summary>
        /// All three come from reflection in Build and may stay null, in which case InWater relies
        /// on the level-wide Water search.
        /// </summary>
        MethodInfo inWaterM;
        FieldInfo waterF;
        Type waterType;
        UnityEngine.Object[] allWater;   // every Water in the level
        /// <summary>
        /// Time after which the level is searched for Water again, so the search runs at most once
        /// every 3 s.
        /// </summary>
        float allWaterT;

        // --- JET MODE (key 6; takes a while to build - see JET_TIME below) ---
        Transform jetRoot;
        Transform jetEngine;             // the back "engine bell" that drops down
        Transform jetFlame;
        Transform noseStick;
        /// <summary>
        /// Blue line drawn nose, left tip, tail, right tip and back to the nose during the build.
        /// </summary>
        LineRenderer outline;
        /// <summary>
        /// Wing roots that swing from folded to level.
        /// </summary>
        readonly Transform[] wingPivots = new Transform[2];
        /// <summary>
        /// Tip offsets in each wing pivot's local space, used by the ropes and the outline.
        /// </summary>
        readonly Vector3[] wingTipsL = new Vector3[2];
        readonly List<Transform> slowParts = new List<Transform>();   // parts that grow in last
        /// <summary>
        /// Full sizes of the slow parts, at the same index as slowParts, so they can grow from
        /// almost zero to this size.
        /// </summary>
        readonly List<Vector3> slowScales = new List<Vector3>();
        /// <summary>
        /// Lines from each wing tip toward the engine while the wings attach.
        /// </summary>
        readonly LineRenderer[] wingRopes = new LineRenderer[2];
        const float JET_TIME = 5.2f;     // how long building the jet takes (s)
        /// <summary>
        /// jt is build progress in seconds, from 0 to JET_TIME. jetTarget is 0 or 1, and jt chases
        /// jetTarget times JET_TIME.
        /// </summary>
        float jt, jetTarget;
        /// <summary>
        /// Folded and unfolded local positions of the engine and the nose stick, in the jet root's
        /// metre space.
        /// </summary>
        Vector3 engineIn, engineOut, stickIn, stickOut;
        /// <summary>
        /// Forward air speed in m/s, never below 14 while flying under control.
        /// </summary>
        float flySpeed;
        /// <summary>
        /// Angles in degrees. A positive pitch is nose up and is applied as a negative X rotation.
        /// </summary>
        float pitch, yaw, roll;
        /// <summary>
        /// Turret barrel reach in metres. The pod rests at its tip.
        /// </summary>
        float boomLen = 0.95f;
        /// <summary>
        /// Flame strength from 0 to 1. Above 0.5 it lets the flame show even on the ground.
        /// </summary>
        float flame;
        bool flying;                  // wheels up, flying
        bool wantTakeoff;             // SPACE while still on the ground
        bool docked;                     // sitting on the moon rocket's roof
        bool goingHome;                  // flying itself back to where it took off
        /// <summary>
        /// dockPos is the rigidbody target on the rocket. takeoffPos is where flight began; FlyHome
        /// treats a zero vector as no takeoff recorded.
        /// </summary>
        Vector3 dockPos, takeoffPos;
        Quaternion dockRot = Quaternion.identity;
        Vector3 homeTarget;
        /// <summary>
        /// Caps the flight home at 120 s.
        /// </summary>
        float homeT;

        // --- PARTS DAMAGE ---
        readonly List<Renderer[]> wheelRends = new List<Renderer[]>();
        readonly List<Vector3> wheelPosL = new List<Vector3>();
        readonly List<float> wheelRad = new List<float>();
        readonly List<Transform> wheelProxy = new List<Transform>();
        float foldK;                  // 0 = wheels where they are, 1 = folded
        float foldTarget;
        /// <summary>
        /// Per-part damage record: base pose, base color, random bend amount, scorch rate and the
        /// damage level at which the part breaks. A value of 2 means never, because dmg stays
        /// between 0 and 1.
        /// </summary>
        class PartInfo
        {
            public Transform t;
            public Renderer r;
            public Color c;
            /// <summary>
            /// Only fixed parts bend and break. The fx pieces and the jet flame only scorch,
            /// because their poses are written every frame elsewhere.
            /// </summary>
            public bool fixedPart;
            public Vector3 basePos;
            public Quaternion baseRot;
            public Vector3 bendRot, bendPos;
            public float scorch, breakAt;
            public bool broken;
        }
        readonly List<PartInfo> partsInfo = new List<PartInfo>();
        /// <summary>
        /// Random wobble offset per leg in car space, scaled by dmg.
        /// </summary>
        readonly Vector3[] legBend = new Vector3[4];
        /// <summary>
        /// Found by reflection in Build. Without them dmgTarget stays 0, so nothing is ever
        /// damaged.
        /// </summary>
        Component healthComp;
        MethodInfo getHealthM;
        FieldInfo initHealthF;
        /// <summary>
        /// maxHealth is the highest health ever seen or the initial-health field, whichever is
        /// larger. dmg is the shown damage from 0 to 1, and healthT counts down to the next health
        /// read.
        /// </summary>
        float maxHealth, dmg, healthT;
        /// <summary>
        /// Damage at the last repaint. The -1 start forces a first repaint.
        /// </summary>
        float dmgShown = -1f;
        /// <summary>
        /// One reused property block, so per-part color changes leave the shared materials
        /// untouched.
        /// </summary>
        MaterialPropertyBlock mpb;
        float dmgTarget;

        // --- on-screen help ---
        string msg = "";
        /// <summary>
        /// Seconds the centre message has left on screen.
        /// </summary>
        float msgT;
        GUIStyle big, small;

        // --- keeping your speed when the jet is switched off ---
        // PlayerVehicleMovement holds the real top speed; it is raised while
        // coasting and put back to default when the coast ends.
        float coastSpeed, coastT, coastLast;
        Component pvComp;  // PlayerVehicle, for SetIndestructable
        /// <summary>
        /// Fallback heading for the coast when the car is almost stopped.
        /// </summary>
        Vector3 coastDir = Vector3.forward;

        // ------------------------------------------------------------ settings
        const float HOOK_RANGE = 90f;   // how far the grapple reaches (m)
        const float JET_BREAKS = 0.9f;  // the jet breaks at 90% damage
        const float BED_BREAKS = 0.6f;  // the truck back breaks at 60% damage
        const float POD_SPEED = 70f;    // fast: it should look like a shot
        const float REEL = 5f;          // how fast the rope is reeled in (m/s)
        const float CLIMB_SPEED = 7f;
        const float FALL_WAIT = 1.5f;
        const float RAFT_SPEED = 9f;
        /// <summary>
        /// Angle of the upper leg bone above the side direction.
        /// </summary>
        const float LEG_UP_DEG = 55f;

        static readonly Color JETCOL = new Color(0.82f, 0.84f, 0.88f);
        static readonly Color FLAME = new Color(1f, 0.55f, 0.15f);
        static readonly Color BLUE = new Color(0.30f, 0.75f, 1f);
        static readonly Color YELLOW = new Color(1f, 0.78f, 0.10f), RED = new Color(0.85f, 0.15f, 0.12f);
        static readonly Color STEEL = new Color(0.7f, 0.72f, 0.76f), ROPE = new Color(0.75f, 0.6f, 0.35f);
        static readonly Color WOOD1 = new Color(0.55f, 0.36f, 0.20f), WOOD2 = new Color(0.45f, 0.29f, 0.15f);
        static readonly Color LOG = new Color(0.40f, 0.27f, 0.15f), TARP = new Color(0.15f, 0.45f, 0.85f);
        static readonly Color BEDCOL = new Color(0.95f, 0.55f, 0.12f), GREY = new Color(0.25f, 0.26f, 0.29f), DARK = new Color(0.10f, 0.10f, 0.12f);

        // ------------------------------------------------------------ state

        public bool IsRafting { get { return mode == Mode.Raft; } }
        /// <summary>
        /// True only while airborne under the player's control, not while flying home.
        /// </summary>
        public bool JetFlying { get { return mode == Mode.Jet && flying && !goingHome; } }
        public bool Driving { get { return driving; } }
        public bool Docked { get { return docked; } }
        public Rigidbody Body { get { return rb; } }

        /// <summary>
        /// Replaces any message on screen and logs it through the plugin when a plugin instance
        /// exists.
        /// </summary>
        void Say(string s, float t = 3f) { msg = s; msgT = t; ClimbingCarPlugin.Inst?.Log("Climbing Car: " + s); }
        /// <summary>
        /// Local to world with the car's full scale, so it takes points in lb's space.
        /// </summary>
        Vector3 W(Vector3 local) { return transform.TransformPoint(local); }

        // ------------------------------------------------------------ the car

        public void SetDriving(bool on)
        {
            // Builds only on the first call. Turning driving off keeps everything built.
            driving = on;
            if (on) { if (!built) Build(); Say("CLIMBING CAR ready!  1 truck back   2 legs   3 grapple   4 let go", 5f); }
        }

        /// <summary>
        /// Creates a primitive and destroys its collider at once unless one is asked for, so the
        /// collider never takes part in this frame's physics. It parents the object without
        /// changing its local pose and gives it a shared Paint material.
        /// </summary>
        static GameObject Prim(PrimitiveType t, Transform parent, Color c, bool collider = false)
        {
            GameObject g = GameObject.CreatePrimitive(t);
            Collider col = g.GetComponent<Collider>();
            if (!collider && col != null) UnityEngine.Object.DestroyImmediate(col);
            if (parent != null) g.transform.SetParent(parent, false);
            Renderer r = g.GetComponent<Renderer>();
            if (r != null) r.sharedMaterial = Paint.Get(c);
            return g;
        }
        // A long bone between two points.
        static void Bone(Transform t, Vector3 a, Vector3 b, float r)
        {
            // Unity cylinders are two units tall along Y, so a Y scale of half the length spans a
            // to b. Example: a at the origin, b at (0,2,0) and r 0.1 give position (0,1,0) and
            // scale (0.2,1,0.2); a near-zero length keeps the identity rotation.
            Vector3 d = b - a; float len = d.magnitude;
            t.position = (a + b) * 0.5f;
            t.rotation = len > 0.0001f ? Quaternion.FromToRotation(Vector3.up, d / len) : Quaternion.identity;
            t.localScale = new Vector3(r * 2f, Mathf.Max(len, 0.001f) * 0.5f, r * 2f);
        }

        void Build()
        {
            // Set first, so Update and FixedUpdate can start and Build never runs twice.
            built = true;

            // The body may sit on this object, a parent or a child. If none is found, rb stays
            // null and FixedUpdate does nothing.
            rb = GetComponent<Rigidbody>() ?? GetComponentInParent<Rigidbody>() ?? GetComponentInChildren<Rigidbody>();
            ls = transform.lossyScale;

            // Grows lb around a local point. The first point seeds the box, so the zero-sized
            // start never pulls it toward the origin.
            void Include(Vector3 p, ref bool seen)
            {
                if (!seen) { lb = new Bounds(p, Vector3.zero); seen = true; return; }
                lb.Encapsulate(p);
            }

            // Measure the whole vehicle, in its own space.
            bool any = false;
            lb = new Bounds(Vector3.zero, Vector3.zero);
            // Meshes under the driver character's type are skipped, so the driver does not enlarge
            // the bounds.
            System.Type pc = Reflect.FindType("PlayerCharacter");
            foreach (MeshFilter mf in GetComponentsInChildren<MeshFilter>())
            {
                MeshRenderer mr = mf.GetComponent<MeshRenderer>();
                // Skips meshes that are empty, hidden or inactive.
                if (mf.sharedMesh == null || mr == null || !mr.enabled || !mf.gameObject.activeInHierarchy) continue;
                if (pc != null && mf.GetComponentInParent(pc) != null) continue;     // the driver is not part of it
                Bounds bb = mf.sharedMesh.bounds;
                // Bits 0, 1 and 2 of k pick min or max on x, y and z. All eight corners are moved
                // into the car's space, so rotated child meshes still end up fully inside the box.
                for (int k = 0; k < 8; ++k)
                    Include(transform.InverseTransformPoint(mf.transform.TransformPoint(
                        new Vector3((k & 1) == 0 ? bb.min.x : bb.max.x, (k & 2) == 0 ? bb.min.y : bb.max.y, (k & 4) == 0 ? bb.min.z : bb.max.z))), ref any);
            }
            if (!any)   // no visible meshes: some maps build the body out of box colliders
            {
                foreach (BoxCollider bc in GetComponentsInChildren<BoxCollider>())
                {
                    if (bc.isTrigger) continue;
                    if (rb != null && bc.attachedRigidbody != rb) continue;   // a door or something that swings
                    for (int k = 0; k < 8; ++k)
                        Include(transform.InverseTransformPoint(bc.transform.TransformPoint(
                            bc.center + Vector3.Scale(bc.size * 0.5f, new Vector3((k & 1) == 0 ? -1 : 1, (k & 2) == 0 ? -1 : 1, (k & 4) == 0 ? -1 : 1)))), ref any);
                }
            }
            // Last resort: a 2 by 1.6 by 4 box standing on the origin.
            if (!any) lb = new Bounds(new Vector3(0f, 0.8f, 0f), new Vector3(2f, 1.6f, 4f));

            // Example: lb from y -0.2 to 1.4 at scale 1 has its centre at 0.6, so halfH is 0.8 and
            // hover is 2.3.
            halfH = (lb.center.y - lb.min.y) * ls.y;
            halfLen = lb.extents.z * ls.z;
            hover = halfH + 1.5f;
            roofL = new Vector3(lb.center.x, lb.max.y, lb.center.z);

            // The wheels, so the legs can land under the feet.
            wheels.Clear();
            // The true argument includes inactive wheels, so a wheel hidden now is still found.
            wheels.AddRange(GetComponentsInChildren<WheelCollider>(true));

            // Which meshes are the wheels you can SEE, so they can fold away with the wheels.
            Renderer[] all = GetComponentsInChildren<Renderer>(true);
            foreach (WheelCollider wc in wheels)
            {
                // Radius in metres, scaled by the wheel's Y scale, which is kept at 0.01 or more.
                float r = wc.radius * Mathf.Max(0.01f, Mathf.Abs(wc.transform.lossyScale.y));
                Vector3 wp = wc.transform.position;
                List<Renderer> rs = new List<Renderer>();
                foreach (Renderer rr in all)
                {
                    if (rr == null || rr is LineRenderer || rr.GetType().Name.Contains("Particle")) continue;
                    Bounds bb = rr.bounds;
                    // A renderer belongs to this wheel if its bounds centre is within 1.6 radii
                    // plus 0.15 m of the wheel and its bounds diagonal is under 4 radii plus 0.3
                    // m. For r 0.4 those limits are 0.79 and 1.9.
                    if (Vector3.Distance(bb.center, wp) < r * 1.6f + 0.15f && bb.size.magnitude < r * 4f + 0.3f) rs.Add(rr);
                }
                // Wheels with no matching renderer get no entry, so these lists can be shorter
                // than wheels.
                if (rs.Count > 0)
                {
                    wheelRends.Add(rs.ToArray());
                    wheelPosL.Add(transform.InverseTransformPoint(wp));
                    wheelRad.Add(r);
                }
            }

            // A hip under every corner of the vehicle body.
            for (int k = 0; k < 4; ++k)
            {
                // The default hip is 80% of the way out to the side, 0.3 m above the bottom and
                // 65% of the way toward the end. A wheel in that corner replaces it.
                float sx = (k & 1) == 0 ? -1 : 1, sz = (k & 2) == 0 ? 1 : -1;
                Vector3 hip = new Vector3(lb.center.x + sx * lb.extents.x * 0.8f,
                                          lb.min.y + 0.3f / Mathf.Max(ls.y, 0.01f),
                                          lb.center.z + sz * lb.extents.z * 0.65f);
                float best = -1e9f;
                foreach (WheelCollider wc in wheels)
                {
                    Vector3 p = transform.InverseTransformPoint(wc.transform.position);
                    // d measures how far a wheel lies into this corner. The wheel with the largest
                    // d, among those strictly in the quadrant, becomes the hip; Mathf.Sign returns
                    // 1 for zero, so a wheel on a centre line counts as the positive side.
                    float d = (p.x - lb.center.x) * sx + (p.z - lb.center.z) * sz;
                    if (Mathf.Sign(p.x - lb.center.x) == sx && Mathf.Sign(p.z - lb.center.z) == sz && d > best) { best = d; hip = p; }
                }
                hips[k] = hip;
            }

            Vector3 oldCom = Vector3.zero, oldInertia = Vector3.one; Quaternion oldRot = Quaternion.identity;
            // Read before the bed and raft colliders are created under the body, because new
            // colliders can make Unity recompute centre of mass and inertia. Writing them back
            // afterwards also stops that automatic recomputation.
            if (rb != null) { oldCom = rb.centerOfMass; oldInertia = rb.inertiaTensor; oldRot = rb.inertiaTensorRotation; }

            // The builders rely on lb, ls and halfLen, which are already set here.
            BuildBed();
            BuildRaft();
            BuildJet();

            // The added parts must not change how the original car body handles.
            if (rb != null) { rb.centerOfMass = oldCom; rb.inertiaTensor = oldInertia; rb.inertiaTensorRotation = oldRot; }

            // Runs after the wheel lists are filled, because it makes one proxy disc per wheel
            // entry.
            BuildFx();

            // The movement component, found by name, for the water check and the top speed.
            Type mvType = Reflect.FindType("PlayerVehicleMovement");
            if (mvType != null)
            {
                // Searches children first, inactive ones included; the line below then tries the
                // parents.
                moveComp = GetComponentInChildren(mvType, true);
                // PlayerVehicleMovement can hang ABOVE the car's mesh root.
                if (moveComp == null) moveComp = GetComponentInParent(mvType);
                inWaterM = mvType.GetMethod("IsInWater", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public, null, Type.EmptyTypes, null);
                // The field holding the Water the vehicle currently touches. InWater checks it
                // before any level-wide search.
                waterF = Reflect.FindField(mvType, "water");
            }
            waterType = Reflect.FindType("Water");
            Type pvType = Reflect.FindType("PlayerVehicleDestructable");
            if (pvType != null)
            {
                healthComp = GetComponentInChildren(pvType, true);
                if (healthComp == null) healthComp = GetComponentInParent(pvType);
                getHealthM = pvType.GetMethod("GetHealth", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
                // DamageTick reads this method and field every 0.3 s. The names are used exactly
                // as they appear in the game's type.
                initHealthF = Reflect.FindField(pvType, "vehicleInitalHealth");
            }

            // Runs last, after every gadget root and fx exist, so the base poses it records are
            // the unbent ones.
            RegisterParts();
            ClimbingCarPlugin.Inst?.Log("Climbing Car: built on " + name + " (size " + Vector3.Scale(lb.size, ls) + ", " + wheels.Count + " wheels)");
        }
        void BuildBed()
        {
            bedRoot = new GameObject("ClimbingCar_TruckBed").transform;
            bedRoot.SetParent(transform, false);
            // The inverse scale makes child sizes metres, while bedRoot's own localPosition stays
            // in lb units.
            bedRoot.localScale = new Vector3(1f / Mathf.Max(ls.x, 0.01f), 1f / Mathf.Max(ls.y, 0.01f), 1f / Mathf.Max(ls.z, 0.01f));

            float w = lb.size.x * ls.x * 0.92f;   // width of the bed
            // The bed is as long as the car's length times 0.6. For a 4 m car that is
            // 2.4 m.
            float h = lb.size.z * ls.z * 0.6f;   // length of the bed
            float th = 0.55f;                            // height of the sides

            // Unfolded: the bed sticks out behind the vehicle.
            bedOut = new Vector3(lb.center.x, lb.min.y + lb.size.y * 0.3f, lb.min.z + 0.1f / Mathf.Max(ls.z, 0.01f));
            bedIn = bedOut + new Vector3(0f, 0f, h / Mathf.Max(ls.z, 0.01f));   // folded: slid forward into the body

            // Solid pieces are added to bedCols so Update can switch their colliders.
            void Piece(Vector3 pos, Vector3 size, Color c, bool solid)
            {
                GameObject g = Prim(PrimitiveType.Cube, bedRoot, c, solid);
                g.transform.localPosition = pos; g.transform.localScale = size; g.layer = gameObject.layer;
                if (solid) bedCols.Add(g.GetComponent<Collider>());
            }

            // Deck and an edge on three sides.
            Piece(new Vector3(0f, 0f, -h / 2f), new Vector3(w, 0.1f, h), GREY, true);
            Piece(new Vector3(-w / 2f, th / 2f, -h / 2f), new Vector3(0.08f, th, h), BEDCOL, true);   // left edge
            Piece(new Vector3(w / 2f, th / 2f, -h / 2f), new Vector3(0.08f, th, h), BEDCOL, true);     // right edge
            Piece(new Vector3(0f, th / 2f, -h), new Vector3(w, th, 0.08f), BEDCOL, true);               // rear edge

            // A metal lip across the top of the rear edge.
            Piece(new Vector3(0f, th + 0.03f, -h), new Vector3(w, 0.06f, 0.1f), STEEL, false); // rear lip

            // A reflector at each end of the rear edge, and a support leg on each side.
            for (int side = -1; side <= 1; side += 2)
            {
                Piece(new Vector3(side * (w / 2f - 0.15f), th * 0.6f, -h - 0.05f), new Vector3(0.18f, 0.1f, 0.03f), RED, false);

                GameObject leg = Prim(PrimitiveType.Cylinder, bedRoot, DARK, false);
                leg.transform.localPosition = new Vector3(side * (w / 2f - 0.1f), -0.25f, -h * 0.75f);
                leg.transform.localRotation = Quaternion.Euler(0f, 0f, 90f);
                leg.transform.localScale = new Vector3(0.6f, 0.12f, 0.6f);
            }

            // Stays hidden until bedK rises above 0.01.
            bedRoot.gameObject.SetActive(false);
        }

        // Two sides of planks that unfold outward, a back deck that slides out,
        // and a tarp on four poles.
        void BuildRaft()
        {
            raftRoot = new GameObject("ClimbingCar_Raft").transform;
            raftRoot.SetParent(transform, false);
            raftRoot.localScale = new Vector3(1f / Mathf.Max(ls.x, 0.01f), 1f / Mathf.Max(ls.y, 0.01f), 1f / Mathf.Max(ls.z, 0.01f));
            // The raft sits 0.3 m above the bottom of the body, in metres divided by scale.
            raftRoot.localPosition = new Vector3(lb.center.x, lb.min.y + 0.3f / Mathf.Max(ls.y, 0.01f), lb.center.z);

            float hw = lb.extents.x * ls.x;
            float len = lb.size.z * ls.z;

            // Each side is a pivot at the body's edge. Its six planks, two crossbars and float log
            // reach outward in x, and Update turns the pivot ±90 degrees about z to fold them up
            // against the side.
            for (int k = 0; k < 2; ++k)
            {
                float s = k == 0 ? -1f : 1f;
                Transform side = new GameObject(k == 0 ? "LeftSide" : "RightSide").transform;
                side.SetParent(raftRoot, false);
                side.localPosition = new Vector3(s * (hw - 0.05f), 0f, 0f);
                for (int i = 0; i < 6; ++i)
                    RaftPart(side, PrimitiveType.Cube, new Vector3(s * (0.13f + i * 0.23f), 0f, 0f), new Vector3(0.21f, 0.08f, len * 0.95f), i % 2 == 0 ? WOOD1 : WOOD2, true);
                foreach (float z in new[] { -len * 0.35f, len * 0.35f })
                    RaftPart(side, PrimitiveType.Cube, new Vector3(s * 0.7f, -0.07f, z), new Vector3(1.4f, 0.06f, 0.12f), LOG, false);
                // A cylinder turned 90 degrees about x lies along z. Its Y scale of 0.46 times the
                // length makes the log 0.92 of the car's length.
                RaftPart(side, PrimitiveType.Cylinder, new Vector3(s * 1.15f, -0.25f, 0f), new Vector3(0.5f, len * 0.46f, 0.5f), LOG, false, Quaternion.Euler(90f, 0f, 0f));   // float log
                sidePivots[k] = side;
            }

            backDeck = new GameObject("BackDeck").transform;
            backDeck.SetParent(raftRoot, false);
            float deckW = 2f * (hw + 1.4f);
            // Nine planks 0.24 m apart reach about 2.2 m back, which matches backLen. Each is wide
            // enough to span both sides when they are unfolded 1.4 m beyond the body.
            for (int i = 0; i < 9; ++i)
                RaftPart(backDeck, PrimitiveType.Cube, new Vector3(0f, 0f, -0.13f - i * 0.24f), new Vector3(deckW, 0.08f, 0.22f), i % 2 == 0 ? WOOD1 : WOOD2, true);
            for (int s = -1; s <= 1; s += 2)
                RaftPart(backDeck, PrimitiveType.Cylinder, new Vector3(s * (hw + 1.15f), -0.25f, -1.1f), new Vector3(0.5f, 1.1f, 0.5f), LOG, false, Quaternion.Euler(90f, 0f, 0f));

            tarpRoot = new GameObject("Tarp").transform;
            tarpRoot.SetParent(backDeck, false);
            float px = hw + 1.1f, zFront = -0.3f, zBack = -2f, hFront = 1.7f, hBack = 1.15f;
            foreach (Vector3 p in new[] { new Vector3(-px, hFront, zFront), new Vector3(px, hFront, zFront), new Vector3(-px, hBack, zBack), new Vector3(px, hBack, zBack) })
                RaftPart(tarpRoot, PrimitiveType.Cylinder, new Vector3(p.x, p.y / 2f, p.z), new Vector3(0.07f, p.y / 2f, 0.07f), STEEL, false);   // poles
            float tilt = -Mathf.Atan2(hFront - hBack, zFront - zBack) * Mathf.Rad2Deg;
            // Example with these heights: the tarp rises 0.55 m over 1.7 m, so tilt is about -17.9
            // degrees (front up) and tarpLen about 1.79 + 0.3 = 2.09 m.
            float tarpLen = Mathf.Sqrt((hFront - hBack) * (hFront - hBack) + (zFront - zBack) * (zFront - zBack)) + 0.3f;
            RaftPart(tarpRoot, PrimitiveType.Cube, new Vector3(0f, (hFront + hBack) / 2f + 0.03f, (zFront + zBack) / 2f), new Vector3(2f * px + 0.3f, 0.04f, tarpLen), TARP, false, Quaternion.Euler(tilt, 0f, 0f));
            foreach (Vector3 p in new[] { new Vector3(-px, 0f, (zFront + zBack) / 2f), new Vector3(px, 0f, (zFront + zBack) / 2f) })
                RaftPart(tarpRoot, PrimitiveType.Cube, new Vector3(p.x, (hFront + hBack) / 2f + 0.06f, p.z), new Vector3(0.05f, 0.05f, tarpLen), ROPE, false, Quaternion.Euler(tilt, 0f, 0f));   // tie-down ropes

            backLen = 2.2f;
            raftRoot.gameObject.SetActive(false);
        }

        /// <summary>
        /// Like the bed's Piece, but it returns the transform, can take a rotation and records
        /// solid colliders in raftCols.
        /// </summary>
        Transform RaftPart(Transform parent, PrimitiveType t, Vector3 pos, Vector3 size, Color c, bool solid, Quaternion? rot = null)
        {
            GameObject g = Prim(t, parent, c, solid);
            g.transform.localPosition = pos;
            g.transform.localScale = size;
            if (rot.HasValue) g.transform.localRotation = rot.Value;
            g.layer = gameObject.layer;
            if (solid) raftCols.Add(g.GetComponent<Collider>());
            return g.transform;
        }

        // The engine at the back, two wings, small fins at the front and a nose stick.
        void BuildJet()
        {
            jetRoot = new GameObject("ClimbingCar_Jet").transform;
            jetRoot.SetParent(transform, false);
            jetRoot.localScale = new Vector3(1f / Mathf.Max(ls.x, 0.01f), 1f / Mathf.Max(ls.y, 0.01f), 1f / Mathf.Max(ls.z, 0.01f));
            // The jet root sits at the bounds centre, so its offsets use halfLen and top in
            // metres.
            jetRoot.localPosition = lb.center;

            float hw = lb.extents.x * ls.x;
            float top = (lb.max.y - lb.center.y) * ls.y;
            // After this rotation, a cylinder's long axis lies along z, the car's length.
            Quaternion lay = Quaternion.Euler(90f, 0f, 0f);

            jetEngine = new GameObject("Engine").transform;
            jetEngine.SetParent(jetRoot, false);
            // Out, the engine sits 0.4 m behind the rear face at 60% of the top height; in, it is
            // 1 m inside the rear and lower.
            engineOut = new Vector3(0f, top * 0.6f, -halfLen - 0.4f);
            engineIn = new Vector3(0f, top * 0.2f, -halfLen + 1f);
            JetPart(jetEngine, PrimitiveType.Cylinder, Vector3.zero, new Vector3(0.9f, 0.9f, 0.9f), JETCOL, lay);
            JetPart(jetEngine, PrimitiveType.Cylinder, new Vector3(0f, 0f, 0.9f), new Vector3(1f, 0.06f, 1f), DARK, lay);
            JetPart(jetEngine, PrimitiveType.Cylinder, new Vector3(0f, 0f, 0.3f), new Vector3(0.93f, 0.06f, 0.93f), RED, lay);
            JetPart(jetEngine, PrimitiveType.Cylinder, new Vector3(0f, 0f, -1f), new Vector3(0.7f, 0.15f, 0.7f), DARK, lay);   // nozzle
            JetPart(jetEngine, PrimitiveType.Cube, new Vector3(0f, -0.5f, 0.2f), new Vector3(0.3f, 0.4f, 1.2f), STEEL);
            // Kept so JetVisuals can show, hide and stretch the flame.
            jetFlame = JetPart(jetEngine, PrimitiveType.Cylinder, new Vector3(0f, 0f, -1.4f), new Vector3(0.55f, 0.3f, 0.55f), FLAME, lay);
            // The tail fin, tail planes and front fins are slow parts, which grow in only during
            // the thrust stage.
            JetPart(jetEngine, PrimitiveType.Cube, new Vector3(0f, 0.85f, -0.5f), new Vector3(0.08f, 0.9f, 0.8f), JETCOL, null, true);   // tail fin
            JetPart(jetEngine, PrimitiveType.Cube, new Vector3(0f, 1.28f, -0.6f), new Vector3(0.1f, 0.06f, 0.5f), RED, null, true);
            for (int s = -1; s <= 1; s += 2)
                JetPart(jetEngine, PrimitiveType.Cube, new Vector3(s * 0.8f, 0.1f, -0.6f), new Vector3(1.1f, 0.06f, 0.5f), JETCOL, null, true);   // tail planes

            for (int k = 0; k < 2; ++k)
            {
                float s = k == 0 ? -1f : 1f;
                Transform wing = new GameObject(k == 0 ? "LeftWing" : "RightWing").transform;
                wing.SetParent(jetRoot, false);
                // Each wing pivot sits just inside the body's side, slightly behind the centre.
                wing.localPosition = new Vector3(s * (hw - 0.08f), top * 0.1f, -halfLen * 0.1f);
                JetPart(wing, PrimitiveType.Cube, new Vector3(s * 1.2f, 0f, 0f), new Vector3(2.4f, 0.08f, 1.3f), JETCOL);
                JetPart(wing, PrimitiveType.Cube, new Vector3(s * 2.35f, 0.02f, -0.05f), new Vector3(0.12f, 0.1f, 1.2f), RED);
                JetPart(wing, PrimitiveType.Cube, new Vector3(s * 1.2f, 0.05f, 0.5f), new Vector3(2.2f, 0.02f, 0.12f), STEEL);
                wingPivots[k] = wing;
                wingTipsL[k] = new Vector3(s * 2.4f, 0f, 0f);
            }

            for (int s = -1; s <= 1; s += 2)
                JetPart(jetRoot, PrimitiveType.Cube, new Vector3(s * (hw + 0.35f), 0f, halfLen - 0.6f), new Vector3(0.7f, 0.05f, 0.4f), JETCOL, null, true);   // front fins

            noseStick = new GameObject("NoseStick").transform;
            noseStick.SetParent(jetRoot, false);
            stickOut = new Vector3(0f, 0f, halfLen + 0.45f);
            stickIn = new Vector3(0f, 0f, halfLen - 0.55f);
            JetPart(noseStick, PrimitiveType.Cylinder, Vector3.zero, new Vector3(0.08f, 0.5f, 0.08f), STEEL, lay);
            JetPart(noseStick, PrimitiveType.Sphere, new Vector3(0f, 0f, 0.5f), new Vector3(0.12f, 0.12f, 0.12f), RED);

            // Stays hidden until jt rises above 0.001.
            jetRoot.gameObject.SetActive(false);
        }

        /// <summary>
        /// Jet parts never get colliders. Slow parts are recorded along with their full size.
        /// </summary>
        Transform JetPart(Transform parent, PrimitiveType t, Vector3 pos, Vector3 size, Color c, Quaternion? rot = null, bool slow = false)
        {
            GameObject g = Prim(t, parent, c, false);
            g.transform.localPosition = pos;
            g.transform.localScale = size;
            if (rot.HasValue) g.transform.localRotation = rot.Value;
            if (slow) { slowParts.Add(g.transform); slowScales.Add(size); }
            return g.transform;
        }

        void RegisterParts()
        {
            // The draw order below fixes each part's values, so changing how or when parts are
            // added changes every later draw.
            System.Random rnd = new System.Random(GetInstanceID());            // stable per car
            float R(float a, float b) { return a + (float)rnd.NextDouble() * (b - a); }

            // Every renderer under root except line renderers gets a record, and a renderer on
            // root itself is skipped. About 45% of parts get a breakAt between 0.55 and 0.95; the
            // rest get 2, which damage never reaches.
            void Reg(Transform root, bool fixedParts)
            {
                if (root == null) return;
                foreach (Renderer r in root.GetComponentsInChildren<Renderer>(true))
                {
                    if (r is LineRenderer) continue;
                    Transform t = r.transform; if (t == root) continue;
                    partsInfo.Add(new PartInfo
                    {
                        t = t, r = r, c = r.sharedMaterial != null ? r.sharedMaterial.color : Color.grey,
                        fixedPart = fixedParts && t != jetFlame,
                        basePos = t.localPosition, baseRot = t.localRotation,
                        bendRot = new Vector3(R(-1, 1), R(-1, 1), R(-1, 1)) * 22f,
                        bendPos = new Vector3(R(-1, 1), R(-1, 1), R(-1, 1)) * 0.12f,
                        scorch = R(0.5f, 1.1f),
                        breakAt = R(0f, 1f) < 0.45f ? R(0.55f, 0.95f) : 2f});    // some parts snap, some only get scorched
                }
            }
            Reg(bedRoot, true);
            Reg(raftRoot, true);
            Reg(jetRoot, true);
            // fx parts are registered as not fixed: the turret, pod and legs are repositioned
            // every frame, so only their color is changed here.
            if (fx != null) Reg(fx.transform, false);

            // The y range of -0.5 to 1 leans the wobble upward; the result is in metres times
            // 0.35.
            for (int k = 0; k < 4; ++k) legBend[k] = new Vector3(R(-1, 1), R(-0.5f, 1f), R(-1, 1)) * 0.35f;
        }

        // Color the built-up damage on, and act on fixed parts that have bent past breaking.
        void DamageTick(float dt)
        {
            healthT -= dt;
            // Health is polled every 0.3 s. An exception keeps the old target, and maxHealth only
            // grows, so a health above the initial value becomes the new full.
            if (healthT <= 0 && healthComp != null && getHealthM != null)
            {
                healthT = 0.3f;
                try
                {
                    float h = Convert.ToSingle(getHealthM.Invoke(healthComp, null));
                    float mh = initHealthF != null ? Convert.ToSingle(initHealthF.GetValue(healthComp)) : 0;
                    maxHealth = Mathf.Max(maxHealth, mh, h);
                    // Example: a max of 200 and a health of 50 give a dmgTarget of 0.75.
                    if (maxHealth > 0.01f) dmgTarget = Mathf.Clamp01(1f - h / maxHealth);
                }
                catch { }
            }
            // dmg eases toward the target at 0.6 per second, so a jump from 0 to 0.6 shows over
            // one second and repairs fade back out the same way.
            dmg = Mathf.MoveTowards(dmg, dmgTarget, dt * 0.6f);
            // Repaints only after dmg has moved at least 0.01 since the last repaint.
            if (Mathf.Abs(dmg - dmgShown) < 0.01f) return;
            dmgShown = dmg;

            if (mpb == null) mpb = new MaterialPropertyBlock();
            Color scorched = new Color(0.13f, 0.1f, 0.08f);
            foreach (PartInfo p in partsInfo)
            {
                if (p.t == null) continue;
                if (p.r != null)
                {
                    p.r.GetPropertyBlock(mpb);
                    // The scorch amount is dmg times 0.7 times the part's rate, capped at 1. At
                    // dmg 0.5 with a scorch of 1.1, the color is 38.5% of the way to the dark
                    // brown.
                    mpb.SetColor("_Color", Color.Lerp(p.c, scorched, Mathf.Clamp01(dmg * 0.7f * p.scorch)));
                    p.r.SetPropertyBlock(mpb);
                }
                if (p.fixedPart)
                {
                    // The bend is recomputed from the base pose each time rather than added up, so
                    // it follows dmg down as well as up.
                    p.t.localRotation = p.baseRot * Quaternion.Euler(p.bendRot * dmg);
                    p.t.localPosition = p.basePos + p.bendPos * dmg;
                    // A part breaks once, when dmg reaches breakAt. A falling copy is dropped only
                    // if the part is visible; then the part is hidden.
                    if (!p.broken && dmg >= p.breakAt)
                    {
                        p.broken = true;
                        if (p.t.gameObject.activeInHierarchy) DropPiece(p.t);
                        p.t.gameObject.SetActive(false);
                    }
                    else if (p.broken && dmg < p.breakAt - 0.1f) { p.broken = false; p.t.gameObject.SetActive(true); }
                }
            }
        }

        // A torn-off copy with a real collider and body, so it falls and lands.
        void DropPiece(Transform t)
        {
            // The copy has no parent, so its scale is set to the part's world scale to keep its
            // size.
            GameObject g = UnityEngine.Object.Instantiate(t.gameObject, t.position, t.rotation);
            g.transform.localScale = t.lossyScale;
            // The primitives here lost or disabled their colliders, so a box is added if there is
            // none and all are enabled, letting the piece land and rest.
            if (g.GetComponent<Collider>() == null) g.AddComponent<BoxCollider>();
            foreach (Collider c in g.GetComponentsInChildren<Collider>()) c.enabled = true;
            Rigidbody prb = g.AddComponent<Rigidbody>();
            prb.mass = 5f;
            // The piece inherits the car's velocity plus a random kick, 1 to 3 m/s of it upward.
            prb.velocity = (rb != null ? rb.velocity : Vector3.zero) + new Vector3(UnityEngine.Random.Range(-2f, 2f), UnityEngine.Random.Range(1f, 3f), UnityEngine.Random.Range(-2f, 2f));
            prb.angularVelocity = UnityEngine.Random.insideUnitSphere * 6f;
            UnityEngine.Object.Destroy(g, 8f);   // one that falls through the world must not be there forever
        }

        // -------------------------------------------------------- jet mode visuals

        float Step(float a, float b) { float x = Mathf.Clamp01((jt - a) / (b - a)); return x * x * (3f - 2f * x); }

        void JetVisuals(float dt)
        {
            if (jetRoot == null) return;
            // Builds at one second of jt per second and folds at 1.6, so unbuilding the full 5.2 s
            // takes 3.25 s.
            jt = Mathf.MoveTowards(jt, jetTarget * JET_TIME, dt * (jetTarget > 0.5f ? 1f : 1.6f));
            bool active = jt > 0.001f;
            if (jetRoot.gameObject.activeSelf != active) jetRoot.gameObject.SetActive(active);

            // Stages in seconds of jt: engine out 0–0.8, wings level 0.8–1.5, ropes 1.5–2.1,
            // outline 2.1–2.8, slow parts 2.8–4, nose stick 4–4.5, ropes and outline fade 4.5–5.2.
            float engineK = Step(0f, 0.8f), wingK = Step(0.8f, 1.5f), ropeK = Step(1.5f, 2.1f);
            float outlineK = Step(2.1f, 2.8f), partsK = Step(2.8f, 4f), stickK = Step(4f, 4.5f), done = Step(4.5f, JET_TIME);

            if (active)
            {
                // the engine drops down out of the back
                jetEngine.localPosition = Vector3.Lerp(engineIn, engineOut, engineK);
                jetEngine.localScale = Vector3.one * Mathf.Lerp(0.25f, 1f, engineK);

                // wings swing from upright (90 deg) out level
                for (int k = 0; k < 2; ++k)
                    wingPivots[k].localRotation = Quaternion.Euler(0f, 0f, (k == 0 ? 90f : -90f) * (1f - wingK));

                // Slow parts keep a tiny nonzero scale before their stage, so they are never
                // scaled to exactly zero.
                for (int k = 0; k < slowParts.Count; ++k) slowParts[k].localScale = slowScales[k] * Mathf.Max(0.001f, partsK);
                noseStick.localPosition = Vector3.Lerp(stickIn, stickOut, stickK);
                // The stick is shown only once it has started to slide out.
                noseStick.gameObject.SetActive(stickK > 0.01f);

                // the flame shows once the jet is built, and sputters when damaged
                bool f = jt >= JET_TIME - 0.01f && mode == Mode.Jet && (flying || flame > 0.5f);
                // Past 0.35 damage the flame drops out at random. At dmg 0.8 each frame has a 30%
                // chance of no flame.
                if (f && dmg > 0.35f && UnityEngine.Random.value < (dmg - 0.3f) * 0.6f) f = false;
                jetFlame.gameObject.SetActive(f);
                if (f) jetFlame.localScale = new Vector3(0.55f, (0.25f + flame * 0.9f) * UnityEngine.Random.Range(0.8f, 1.2f), 0.55f);
            }

            // the blue ropes while building: wing tip -> engine
            Vector3 engine = jetEngine != null ? jetEngine.position : W(lb.center);
            for (int k = 0; k < 2; ++k)
            {
                LineRenderer lr = wingRopes[k];
                if (lr == null) continue;
                // The ropes grow from the tips during the 1.5–2.1 s stage and pull back during the
                // final stage.
                float attach = ropeK * (1f - done);
                lr.enabled = active && attach > 0.01f;
                if (lr.enabled)
                {
                    // Wing tip in world space, from the pivot's pose and the tip's local offset.
                    Vector3 tip = wingPivots[k].position + wingPivots[k].rotation * wingTipsL[k];
                    lr.SetPosition(0, tip);
                    lr.SetPosition(1, Vector3.Lerp(tip, engine, attach));
                }
            }

            // a blue outline drawn around the jet while it is being built
            if (outline != null)
            {
                // The outline draws itself during 2.1–2.8 s and fades out over the final stage.
                float o = outlineK * (1f - done);
                outline.enabled = active && o > 0.01f;
                if (outline.enabled)
                {
                    Vector3 nose = W(new Vector3(lb.center.x, lb.center.y, lb.max.z)) + transform.forward * 0.9f;
                    Vector3 wl = wingPivots[0].position + wingPivots[0].rotation * wingTipsL[0];
                    Vector3 wr = wingPivots[1].position + wingPivots[1].rotation * wingTipsL[1];
                    Vector3 back = engine - transform.forward * 1.6f;
                    Vector3[] pts = { nose, wl, back, wr, nose };
                    // f runs from 0 to 4 over the four edges: seg edges are drawn whole and the
                    // next one partly. Example: o 0.6 gives f 2.4 and seg 2, so four points: nose,
                    // left tip, tail, and 40% of the way to the right tip.
                    float f = o * 4f;
                    int seg = Mathf.Min(4, Mathf.FloorToInt(f));
                    outline.positionCount = seg + 2 > 5 ? 5 : seg + 2;
                    for (int i = 0; i <= seg && i < 5; ++i) outline.SetPosition(i, pts[i]);
                    if (seg < 4) outline.SetPosition(seg + 1, Vector3.Lerp(pts[seg], pts[seg + 1], f - seg));
                }
            }
        }

        // ------------------------------------------------- wheels fold

        // The vehicle's own wheel renderers hide while folded; a stand-in disc
        // shows the wheel tipping up into the body.
        void FoldWheels(float dt)
        {
            // Folding runs at 2 per second, so the wheels fold or unfold in half a second.
            foldK = Mathf.MoveTowards(foldK, foldTarget, dt * 2f);
            // The real wheel renderers show only when the wheels are fully unfolded.
            bool unfolded = foldK <= 0.001f;

            for (int k = 0; k < wheelRends.Count; ++k)
            {
                foreach (Renderer r in wheelRends[k]) if (r != null && r.enabled != unfolded) r.enabled = unfolded;

                if (k >= wheelProxy.Count || wheelProxy[k] == null) continue;
                Transform p = wheelProxy[k];
                // The disc shows only while the wheels are between the two ends. Fully folded,
                // both the real wheel and the disc are hidden.
                bool show = foldK > 0.001f && foldK < 0.999f;
                if (p.gameObject.activeSelf != show) p.gameObject.SetActive(show);
                if (!show) continue;
                float s = Mathf.Sign(wheelPosL[k].x - lb.center.x);
                float R = wheelRad[k];
                // As foldK goes from 0 to 1, the disc rises by its radius plus 0.1 m and moves
                // 0.15 m inward.
                p.position = W(wheelPosL[k]) + transform.up * (R + 0.1f) * foldK - transform.right * s * 0.15f * foldK;
                // The base rotation stands the cylinder up as a wheel across the car. It then tips
                // about the car's forward axis by 90 degrees times foldK, in opposite directions
                // on each side.
                p.rotation = Quaternion.AngleAxis(90f * foldK * s, transform.forward) * (transform.rotation * Quaternion.Euler(0f, 0f, 90f));
                // The disc shrinks to 60% as it folds.
                p.localScale = new Vector3(2f * R, 0.13f, 2f * R) * Mathf.Lerp(1f, 0.6f, foldK);
            }
        }

        // ------------------------------------------------------ the grapple

        void BuildFx()
        {
            // Blue lines are children of fx, in world space and two points long. They stay hidden
            // until JetVisuals enables them.
            LineRenderer Blue(string nm, float width)
            {
                GameObject g = new GameObject(nm); g.transform.SetParent(fx.transform, false);
                LineRenderer l = g.AddComponent<LineRenderer>();
                l.material = Paint.Line();
                l.startColor = l.endColor = BLUE; l.widthMultiplier = width; l.positionCount = 2; l.useWorldSpace = true; l.enabled = false;
                return l;
            }
            // fx is a root of its own, not a child of the car, so its parts are placed in world
            // space every frame and it is destroyed in OnDestroy.
            fx = new GameObject("ClimbingCar_FX");

            pod = new GameObject("Pod").transform;
            pod.SetParent(fx.transform, false);
            GameObject drum = Prim(PrimitiveType.Cylinder, pod, RED, false);   // the reel drum
            // The drum turns 90 degrees about x so its axis runs along the pod's z.
            drum.transform.localRotation = Quaternion.Euler(90f, 0f, 0f);
            drum.transform.localScale = new Vector3(0.4f, 0.32f, 0.4f);
            GameObject ball = Prim(PrimitiveType.Sphere, pod, STEEL, false);
            ball.transform.localPosition = new Vector3(0f, 0f, 0.3f);
            ball.transform.localScale = new Vector3(0.4f, 0.4f, 0.3f);
            GameObject nut = Prim(PrimitiveType.Sphere, pod, YELLOW, false);
            nut.transform.localPosition = new Vector3(0f, 0f, -0.33f);
            nut.transform.localScale = Vector3.one * 0.2f;
            // Each finger is a pivot whose arm reaches forward along z. PlacePodAndRope sets their
            // positions and angles.
            for (int k = 0; k < 3; ++k)
            {
                Transform f = new GameObject("Finger" + k).transform;
                f.SetParent(pod, false);
                GameObject arm = Prim(PrimitiveType.Cube, f, STEEL, false);   // the claw arm
                arm.transform.localPosition = new Vector3(0f, 0f, 0.22f);
                arm.transform.localScale = new Vector3(0.17f, 0.03f, 0.45f);
                GameObject tip = Prim(PrimitiveType.Cube, f, DARK, false); // the hook on the arm
                tip.transform.localPosition = new Vector3(0f, -0.04f, 0.44f);
                tip.transform.localScale = new Vector3(0.17f, 0.08f, 0.04f);
                fingers[k] = f;
            }
            pod.gameObject.SetActive(false);

            // The turret on the roof: base, post, head and barrel.
            tBase = Prim(PrimitiveType.Cylinder, fx.transform, DARK, false).transform;
            tPost = Prim(PrimitiveType.Cylinder, fx.transform, STEEL, false).transform;
            tHead = Prim(PrimitiveType.Cube, fx.transform, YELLOW, false).transform;
            tBarrel = Prim(PrimitiveType.Cylinder, fx.transform, GREY, false).transform;
            tBoom2 = Prim(PrimitiveType.Cylinder, fx.transform, YELLOW, false).transform;   // the arm that grows out of the hook
            tBoom2.gameObject.SetActive(false);
            foreach (Transform t in new[] { tBase, tPost, tHead, tBarrel }) t.gameObject.SetActive(false);

            GameObject ro = new GameObject("Rope"); ro.transform.SetParent(fx.transform, false);
            rope = ro.AddComponent<LineRenderer>();
            rope.material = Paint.Line();
            rope.startColor = rope.endColor = ROPE;
            rope.widthMultiplier = 0.06f;
            rope.positionCount = 2; rope.useWorldSpace = true;
            rope.enabled = false;

            wingRopes[0] = Blue("BlueRopeL", 0.06f);
            wingRopes[1] = Blue("BlueRopeR", 0.06f);
            outline = Blue("BlueArrow", 0.05f);

            // a stand-in disc for every wheel, shown while it folds
            for (int k = 0; k < wheelRends.Count; ++k)
            {
                Transform w = Prim(PrimitiveType.Cylinder, fx.transform, DARK, false).transform;
                w.gameObject.SetActive(false);
                wheelProxy.Add(w);
            }

            // The legs: three bones each, three joint balls and a foot.
            for (int k = 0; k < 4; ++k)
            {
                // Seven slots per leg: three bones, three joint balls and the foot.
                leg[k] = new Transform[7];
                for (int i = 0; i < 3; ++i)
                    leg[k][i] = Prim(PrimitiveType.Cylinder, fx.transform, GREY, false).transform;
                for (int i = 0; i < 3; ++i)
                {
                    Transform j = Prim(PrimitiveType.Sphere, fx.transform, YELLOW, false).transform;
                    j.localScale = Vector3.one * 0.2f;
                    leg[k][3 + i] = j;
                }
                leg[k][6] = Prim(PrimitiveType.Cylinder, fx.transform, DARK, false).transform;
            }
        }

        void OnDestroy()
        {
            // fx is not a child of the car, so it is removed here. The joint sits on the
            // rigidbody's object, which may outlive this component.
            if (fx != null) UnityEngine.Object.Destroy(fx);
            if (joint != null) UnityEngine.Object.Destroy(joint);
        }

        // ------------------------------------------------------------ keys

        void Update()
        {
            // Nothing exists before Build.
            if (!built) return;
            float dt = Time.deltaTime;
            msgT -= dt;
            // Runs first so the damage thresholds below see this frame's dmg.
            DamageTick(dt);

            // A damaged bed folds itself away, but only if it is out or sliding out.
            if (dmg >= BED_BREAKS && bedTarget > 0.5f)
            {
                bedTarget = 0f;
                Say("CRUNCH! The truck back is too damaged. It folds away.", 3.5f);
            }
            // A jet that breaks turns off. StartCoast holds the horizontal speed, and in the air
            // Land gives the car back to gravity and wheels; mode stays Jet until JetTick sees the
            // jet fully folded.
            if (dmg >= JET_BREAKS && mode == Mode.Jet && jetTarget > 0.5f)
            {
                jetTarget = 0f;
                StartCoast();
                if (flying) Land("THE JET BROKE! You're falling!");
                else Say("The jet is too wrecked! Jet mode off.", 3.5f);
            }

            // Keys are read only while driving with the gadgets unlocked.
            if (driving && ClimbingCarPlugin.Unlocked)
            {
                if (fx != null && !fx.activeSelf) fx.SetActive(true);

                bool keysOn = true;
                // While docked, only the get-out key and the two undock keys act. The gadget keys
                // are still polled, but the results are thrown away.
                if (docked)
                {
                    if (Keys.Pressed(Keys.K7)) { GetOut(); return; }
                    // After an undock, keysOn stays true, so the normal key handling below also
                    // runs in this frame.
                    if (Keys.Pressed(Keys.W) || Keys.Pressed(Keys.SPACE)) Undock("Bye bye, rocket! (flying again)");
                    else
                    {
                        foreach (int key in new[] { Keys.K1, Keys.K2, Keys.K3, Keys.K4, Keys.K5, Keys.K6 }) Keys.Pressed(key);   // gadget keys do nothing while docked
                        keysOn = false;
                    }
                }

                if (keysOn)
                {
                    // Each key is polled once into a bool, so the gates below can clear a press
                    // before it is acted on.
                    bool k1 = Keys.Pressed(Keys.K1), k2 = Keys.Pressed(Keys.K2), k3 = Keys.Pressed(Keys.K3);
                    bool k5 = Keys.Pressed(Keys.K5), k6 = Keys.Pressed(Keys.K6), space = Keys.Pressed(Keys.SPACE);

                    // Past JET_BREAKS the jet key can only turn off a jet that is already on.
                    if (k6 && dmg >= JET_BREAKS && (mode != Mode.Jet || !(jetTarget > 0.5f)))
                    {
                        Say("The jet is too wrecked to fly! (fix your car)", 3f);
                        k6 = false;
                    }
                    if (k6)
                    {
                        if (mode == Mode.Jet)
                        {
                            // Turning off: jetTarget goes to 0 and the parts fold away over the
                            // next few seconds.
                            if (jetTarget > 0.5f)
                            {
                                jetTarget = 0f;
                                StartCoast();
                                if (flying) Land("Jet mode off! (you keep your speed)");
                                else Say("Jet mode off: the parts go away", 3f);
                            }
                            else { jetTarget = 1f; Say("JET MODE!", 3f); }
                        }
                        else if (mode == Mode.Drive || mode == Mode.Falling)
                        {
                            // Jet mode can only be entered from Drive or Falling. The bed is
                            // folded away and flying is reset; JetTick's ground branch does the
                            // rest.
                            mode = Mode.Jet;
                            jetTarget = 1f;
                            bedTarget = 0f;
                            flying = false;
                            Say("JET MODE: building the jet...", 4f);
                        }
                        else Say("Can't turn into a jet right now!", 3f);
                    }

                    // The get-out key is checked after the jet key, so both can act in one frame.
                    if (Keys.Pressed(Keys.K7)) { GetOut(); return; }

                    if (mode == Mode.Jet && (k1 || k2 || k3 || k5))
                    {
                        Say("Turn jet mode off first (6)", 3f);
                        k1 = k2 = k3 = k5 = false;
                    }
                    if (mode == Mode.Jet && space && !flying)
                    {
                        // Takeoff needs jt to have reached JET_TIME exactly, which MoveTowards
                        // does reach.
                        if (jt >= JET_TIME) wantTakeoff = true;
                        else Say("Wait for the jet to finish building!", 3f);
                    }

                    if (k5)
                    {
                        // waterY is set before StartRaft, so the first RaftTick already has a
                        // surface height.
                        if (mode == Mode.Raft) ExitRaft("Raft folded away!");
                        else if (InWater(out float surface)) { waterY = surface; StartRaft(); }
                        else Say("Raft mode only works in the WATER!", 3f);
                    }
                    if (mode == Mode.Raft && (k1 || k2 || k3))
                    {
                        Say("Fold the raft away first (5)", 3f);
                        k1 = k2 = k3 = false;
                    }

                    // A damaged bed cannot come out, but an extended one can still be folded in.
                    if (k1 && bedTarget < 0.5f && dmg >= BED_BREAKS)
                    {
                        Say("The truck back is too damaged! (fix your car)", 3f);
                        k1 = false;
                    }
                    if (k1)
                    {
                        bedTarget = bedTarget > 0.5f ? 0f : 1f;
                        Say(bedTarget > 0.5f ? "TRUCK BACK: out!" : "Truck back: folded away", 3f);
                    }

                    if (k2)
                    {
                        if (mode == Mode.Climb) ExitClimb("Legs away!");
                        else if (Cast(W(lb.center), -transform.up, hover + 2.5f, out RaycastHit under)) StartClimb(under.normal);
                        else Say("Get close to a wall or the ground first!", 3f);
                    }

                    // The grapple fires only from modes where it is not already busy. From Climb,
                    // FireGrapple ends the climb itself.
                    if (k3 && (mode == Mode.Drive || mode == Mode.Falling || mode == Mode.Climb)) FireGrapple(true);

                    if (Keys.Pressed(Keys.K4) && (mode == Mode.PodOut || mode == Mode.Hooked))
                    {
                        LetGo();
                        Say("Let go of the rope!", 3f);
                    }
                }
            }

            // the truck back slides out and in
            bedK = Mathf.MoveTowards(bedK, bedTarget, dt * 1.4f);
            if (bedRoot != null)
            {
                bool on = bedK > 0.01f;
                if (bedRoot.gameObject.activeSelf != on) bedRoot.gameObject.SetActive(on);
                // Smoothstep of bedK, so the slide starts and stops gently.
                float s = bedK * bedK * (3f - 2f * bedK);
                bedRoot.localPosition = Vector3.Lerp(bedIn, bedOut, s);
                // Colliders turn on only at 98% out, so the bed never collides while passing
                // through the body.
                bool solid = bedK > 0.98f;
                foreach (Collider c in bedCols) if (c != null && c.enabled != solid) c.enabled = solid;
            }

            // the raft: sides unfold, then the deck slides out, then the tarp goes up
            raftK = Mathf.MoveTowards(raftK, raftTarget, dt * 1.2f);
            if (raftRoot != null)
            {
                bool on = raftK > 0.01f;
                if (raftRoot.gameObject.activeSelf != on) raftRoot.gameObject.SetActive(on);
                // Staggered over raftK: sides over 0–0.6, deck over 0.3–0.8, tarp over 0.75–1. At
                // raftK 0.5 the sides are about 0.93 after smoothing, the deck about 0.35 and the
                // tarp 0.
                float sides = Mathf.Clamp01(raftK / 0.6f);
                float deck = Mathf.Clamp01((raftK - 0.3f) / 0.5f);
                float tarp = Mathf.Clamp01((raftK - 0.75f) / 0.25f);
                sides = sides * sides * (3f - 2f * sides);
                deck = deck * deck * (3f - 2f * deck);
                for (int k = 0; k < 2; ++k)
                    sidePivots[k].localRotation = Quaternion.Euler(0f, 0f, (k == 0 ? -1f : 1f) * 90f * (1f - sides));
                // The deck slides from backLen ahead of the rear face, inside the body, back to
                // the rear face.
                backDeck.localPosition = new Vector3(0f, 0f, -halfLen + backLen * (1f - deck));
                // The tarp grows upward from the deck. Its Y scale never reaches zero.
                tarpRoot.localScale = new Vector3(1f, Mathf.Max(0.01f, tarp), 1f);
                bool solid = raftK > 0.98f;
                foreach (Collider c in raftCols) if (c != null && c.enabled != solid) c.enabled = solid;
            }

            JetVisuals(dt);
            FoldWheels(dt);
            // PlacePodAndRope calls PlaceTurret first, because the pod and rope start at the
            // turret tip that it computes.
            PlacePodAndRope(dt);
            PlaceLegs(dt);
        }

        // -------------------------------------------------------------------
        // moon rocket dock
        // -------------------------------------------------------------------
        public Vector3 RoofSpot() { return W(new Vector3(lb.center.x, lb.max.y, lb.center.z)); }

        // Undocks and flies back to where the jet took off.
        public void FlyHome()
        {
            // Undocks without a message. With no takeoff point recorded, the car is only undocked;
            // HomeTick, run from JetTick while flying, acts on goingHome.
            Undock(null);
            if (takeoffPos == Vector3.zero) return;
            homeTarget = takeoffPos;
            goingHome = true;
            homeT = 0f;
        }

        public void Dock(Vector3 edge, Vector3 outward, float gap, float roofY)
        {
            // Works only while flying. The caller passes the edge point, an outward direction, a
            // gap and the roof height.
            if (!flying) return;
            // Flattened so the docked heading stays level.
            outward.y = 0f; outward.Normalize();
            // The heading is perpendicular to outward, so the car lies along the edge.
            dockRot = Quaternion.LookRotation(Vector3.Cross(-outward, Vector3.up), Vector3.up);
            // the top of the car's side, halfway along its length
            Vector3 cen = new Vector3(lb.max.x, lb.max.y, lb.center.z);
            Vector3 spot = edge + outward * gap; spot.y = roofY;
            // The car's top side edge at mid length, rotated and scaled, is placed on the spot
            // that lies gap beyond the edge at roof height; dockPos is where the body's origin
            // must go for that.
            dockPos = spot - dockRot * Vector3.Scale(cen, ls);
            // Docking cancels any coast and any flight home.
            docked = true; goingHome = false; coastT = 0f;
            Keys.Pressed(Keys.W);   // W is only read with Down in flight: take its state, so a held W is no new press
            Say("DOCKED at the MOON ROCKET!", 4f);
        }
        public void Undock(string why)
        {
            if (!docked) return;
            docked = false;
            // Gives the body back to physics moving 16 m/s forward. flying is still true, so
            // JetTick takes over at once, level at 18 m/s.
            if (rb != null) { rb.isKinematic = false; rb.velocity = transform.forward * 16f; }
            yaw = dockRot.eulerAngles.y; pitch = 0f; roll = 0f; flySpeed = 18f;
            if (why != null) Say(why, 3f);
        }
        void DockTick(float dt)
        {
            // Kinematic while docked, so gravity and collisions no longer move it.
            if (!rb.isKinematic) rb.isKinematic = true;
            float d = Vector3.Distance(rb.position, dockPos);
            // Speed is 2.2 times the remaining distance, never below 1.5 m/s. At 5 m away it moves
            // 11 m/s.
            rb.MovePosition(Vector3.MoveTowards(rb.position, dockPos, Mathf.Max(1.5f, d * 2.2f) * dt));
            rb.MoveRotation(Quaternion.RotateTowards(rb.rotation, dockRot, 80f * dt));
            // Keeps a small flame and the wheels folded while resting.
            flame = 0.25f; foldTarget = 1f;
        }

        void HomeTick(float dt)
        {
            homeT += dt;
            Vector3 p = rb.position;
            Vector3 toT = homeTarget - p;
            Vector3 flat = new Vector3(toT.x, 0f, toT.z);
            float dist = flat.magnitude;
            // 999 when there is no ground within 60 m.
            float clearance = HeightAbove();   // ground under the car right now

            if (dist > 0.5f)
            {
                Vector3 want = flat.normalized;
                // Turns toward the target at 55 degrees per second.
                yaw = Mathf.MoveTowardsAngle(yaw, Mathf.Atan2(want.x, want.z) * Mathf.Rad2Deg, 55f * dt);
            }
            // Flies at 38 m/s when more than 70 m away. Closer, it flies at 0.55 of the distance,
            // never below 3 m/s; at 20 m that is 11 m/s.
            float fwdSpeed = dist > 70f ? 38f : Mathf.Max(3f, dist * 0.55f);
            // Aims above the target: 30 m plus 12% of the distance beyond 100 m, otherwise 30% of
            // the distance. It climbs at 0.6 of the height error, clamped to -16..8 m/s; 200 m out
            // at target height wants 54 m, which gives 32.4, clamped to 8.
            float climb = Mathf.Clamp((homeTarget.y + (dist > 100f ? 30f + dist * 0.12f : dist * 0.3f) - p.y) * 0.6f, -16f, 8f);
            // Keeps climbing at 6 m/s or more when low and still far away.
            if (clearance < 12f && dist > 25f) climb = Mathf.Max(climb, 6f);   // step over buildings

            Vector3 aim = Quaternion.Euler(0f, yaw, 0f) * Vector3.forward;
            // Pitch follows the angle between climb and forward speed, clamped to ±30 degrees.
            pitch = Mathf.Lerp(pitch, Mathf.Clamp(Mathf.Atan2(climb, Mathf.Max(fwdSpeed, 1f)) * Mathf.Rad2Deg, -30f, 30f), Mathf.Clamp01(3f * dt));
            rb.MoveRotation(Quaternion.Slerp(rb.rotation, Quaternion.Euler(-pitch, yaw, 0f), Mathf.Clamp01(5f * dt)));
            // Angular velocity is cleared each tick so collisions cannot spin the body out of the
            // set rotation.
            rb.angularVelocity = Vector3.zero;
            rb.velocity = aim * fwdSpeed + Vector3.up * climb;
            flame = 0.5f; foldTarget = clearance > 6f ? 1f : 0f;   // wheels folded while still in the air

            // back where it took off: land
            if ((dist < 12f && clearance < 1.2f) || homeT > 120f)
            {
                goingHome = false; pitch = 0f;
                Land(null);
            }
        }

        // -------------------------------------------------------- coasting

        void TopSpeed(float mph)
        {
            // A positive mph sets the top speed through the movement component; zero or less
            // restores its default. The methods are found by name, and a missing method or an
            // exception does nothing.
            try
            {
                if (moveComp == null) return;
                if (mph > 0f)
                    moveComp.GetType().GetMethod("SetTopSpeedMPH", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, new Type[] { typeof(float) }, null)?.Invoke(moveComp, new object[] { mph });
                else
                    moveComp.GetType().GetMethod("SetTopSpeedMPHDefault", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null)?.Invoke(moveComp, null);
            }
            catch { }
        }

        void StartCoast()
        {
            if (rb == null) return;
            Vector3 v = rb.velocity;
            // Only the horizontal speed is held. Below 6 m/s nothing starts.
            float s = new Vector3(v.x, 0f, v.z).magnitude;
            if (s < 6f) return;            // not going anywhere - nothing to hold
            coastSpeed = s;
            coastLast = s;
            coastDir = new Vector3(v.x, 0f, v.z) / s;
            coastT = 15f;
            // 2.237 converts m/s to mph, and the limit is set 25% above the held speed. 20 m/s
            // gives about 55.9 mph, for up to 15 s.
            TopSpeed(s * 2.237f * 1.25f);
        }

        void CoastTick(float dt)
        {
            if (coastT <= 0f) return;
            coastT -= dt;
            bool braking = driving && (Keys.Down(Keys.S) || Keys.Down(Keys.DOWN) || Keys.Down(Keys.SPACE));   // S, Down, Space = lose speed
            // The held speed drops 1.2 m/s per second while coasting, or 14 when braking.
            coastSpeed = Mathf.MoveTowards(coastSpeed, 0f, (braking ? 14f : 1.2f) * dt);

            Vector3 v = rb.velocity;
            Vector3 flat = new Vector3(v.x, 0f, v.z);
            float now = flat.magnitude;
            // The coast lasts only in Drive, Falling or a jet still on the ground, the modes where
            // physics moves the car by itself.
            bool canCoast = (mode == Mode.Drive || mode == Mode.Falling)
                         || (mode == Mode.Jet && !flying);
            // Ends below 12 m/s, when time is up or in any other mode, and always restores the
            // default top speed.
            if (coastSpeed < 12f || coastT <= 0f || !canCoast)
            {
                coastT = 0f; TopSpeed(0f);
                return;
            }
            // Keeps the current heading when moving, otherwise the heading saved at the start.
            Vector3 dir = now > 0.5f ? flat / now : new Vector3(coastDir.x, 0f, coastDir.z);
            // only ever keep what you hold: a faster car is never slowed down
            if (now < coastSpeed)
                rb.velocity = dir * coastSpeed + Vector3.up * v.y;
            coastLast = now;
        }
        void OnCollisionEnter(Collision c)
        {
            if (coastT <= 0f || rb == null) return;
            // Impulse over mass is a velocity change in m/s. A change above 4 m/s counts as a hit.
            float jolt = c.impulse.magnitude / Mathf.Max(rb.mass, 1f);
            if (jolt > 4f)      // a real hit: back to the normal top speed
            {
                coastT = 0f; TopSpeed(0f);
            }
        }

        /// <summary>
        /// Calls the vehicle's SetIndestructable with this component and the flag. The vehicle is
        /// found once and then cached, and exceptions are ignored.
        /// </summary>
        void SetUnbreakable(bool on)
        {
            try
            {
                if (pvComp == null)
                {
                    Type ty = Reflect.FindType("PlayerVehicle");
                    if (ty != null) pvComp = GetComponent(ty) ?? GetComponentInParent(ty);
                }
                if (pvComp != null)
                    pvComp.GetType().GetMethod("SetIndestructable", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic,
                        null, new Type[] { typeof(object), typeof(bool) }, null)
                        ?.Invoke(pvComp, new object[] { this, on });
            }
            catch { }
        }

        // How far from the wall the hook holds the car.
        float Standoff()
        {
            // The largest of half width, half height and half length, plus 1.6 m. For a 2 × 1.6 ×
            // 4 m car that is 3.6 m.
            return Mathf.Max(lb.extents.x * ls.x, Mathf.Max(halfH, halfLen)) + 1.6f;
        }

        void FixedUpdate()
        {
            if (!built || rb == null) return;
            float dt = Time.fixedDeltaTime;
            if (docked) { DockTick(dt); return; }   // resting on the rocket: nothing else matters
            // The coast runs before the mode logic, in every mode; CoastTick ends it itself
            // outside its modes.
            CoastTick(dt);
            switch (mode)
            {
                case Mode.Drive:
                case Mode.Falling:
                    // Falls are not tracked when not driving or when locked.
                    if (!driving || !ClimbingCarPlugin.Unlocked) { fallT = 0; return; }
                    bool grounded = Grounded();
                    if (mode == Mode.Falling)
                    {
                        // Landing needs ground contact and a vertical speed under 2.5 m/s, held
                        // for 0.4 s.
                        bool landed = grounded && Mathf.Abs(rb.velocity.y) < 2.5f;
                        if (landed) landT += dt; else landT = 0f;
                        if (landT > 0.4f) { mode = Mode.Drive; fallT = 0; landT = 0f; return; }

                        fallT += dt;
                        // After 1.5 s of falling: ground within halfH plus 2.5 m below the centre
                        // counts as landed; otherwise the grapple fires on its own.
                        if (fallT >= FALL_WAIT)
                        {
                            fallT = 0f;
                            if (Cast(W(lb.center), Vector3.down, halfH + 2.5f, out _)) mode = Mode.Drive;   // ground is close
                            else FireGrapple(false);                              // still falling: hook it
                        }
                    }
                    else
                    {
                        // Records where the car last stood, for the automatic grapple's aim.
                        if (grounded) { lastGround = rb.position; haveGround = true; fallT = 0; }
                        else if (rb.velocity.y < -1.5f) { mode = Mode.Falling; fallT = 0f; landT = 0f; }
                    }
                    break;

                case Mode.PodOut:
                    podT += dt;
                    // At zero the pod leaves from the current turret tip, and its flight time is
                    // recomputed from there. Hook runs when the flight ends.
                    if (podT >= 0f && !podLaunched) { podLaunched = true; podFrom = lastTip; podDur = Mathf.Max(0.2f, Vector3.Distance(podFrom, hookPoint) / POD_SPEED); Say("GRAPPLE AWAY!", 2f); }
                    if (podLaunched && podT >= podDur) Hook();
                    break;

                case Mode.Hooked:
                    HookedTick(dt);
                    break;

                case Mode.Climb:
                    ClimbTick(dt);
                    break;

                case Mode.Raft:
                    RaftTick(dt);
                    break;

                case Mode.Jet:
                    JetTick(dt);
                    break;
            }
        }

        // Distance from the bottom of the vehicle down to whatever is under it.
        float HeightAbove()
        {
            // Casts from 0.3 m above the body's bottom, so a bottom resting on the ground still
            // hits.
            if (Cast(W(new Vector3(lb.center.x, lb.min.y, lb.center.z)) + Vector3.up * 0.3f, Vector3.down, 60f, out RaycastHit hit))
                return hit.distance - 0.3f;
            return 999f;
        }

        // ------------------------------------------------------------ jet

        void JetTick(float dt)
        {
            bool ready = jt >= JET_TIME - 0.01f;
            // Boost needs a driver and a finished jet.
            bool boost = driving && ready && Keys.Down(Keys.SHIFT);

            if (!flying)
            {
                flame = boost ? 1f : 0.15f;
                // On the ground, boost pushes forward at 16 m/s² until forward speed reaches 45
                // m/s.
                if (boost && Vector3.Dot(rb.velocity, transform.forward) < 45f)
                    rb.AddForce(transform.forward * 16f, ForceMode.Acceleration);
                if (wantTakeoff)
                {
                    wantTakeoff = false;
                    flying = true;
                    // The takeoff point is where FlyHome later returns.
                    takeoffPos = rb.position;
                    // Leaves at the current forward speed or 18 m/s, whichever is larger, nose up
                    // 18 degrees, with gravity and wheels off.
                    flySpeed = Mathf.Max(18f, Vector3.Dot(rb.velocity, transform.forward));
                    yaw = transform.eulerAngles.y;
                    pitch = 18f;
                    roll = 0f;
                    rb.useGravity = false;
                    foreach (WheelCollider wc in wheels) if (wc != null) wc.enabled = false;
                    Say("TAKE OFF! SPACE nose up, CTRL nose down, SHIFT boost", 4f);
                }
                // Mode returns to Drive only once the jet is completely folded away.
                if (jetTarget < 0.5f && jt <= 0.001f) mode = Mode.Drive;   // fully folded away
                return;
            }

            if (goingHome) { HomeTick(dt); return; }

            float drive = 0f, steer = 0f, lift = 0f;
            if (driving)
            {
                drive = (Keys.Down(Keys.W) || Keys.Down(Keys.UP) ? 1f : 0f) - (Keys.Down(Keys.S) || Keys.Down(Keys.DOWN) ? 1f : 0f);
                steer = (Keys.Down(Keys.D) || Keys.Down(Keys.RIGHT) ? 1f : 0f) - (Keys.Down(Keys.A) || Keys.Down(Keys.LEFT) ? 1f : 0f);
                lift = (Keys.Down(Keys.SPACE) ? 1f : 0f) - (Keys.Down(Keys.CTRL) ? 1f : 0f);
            }
            else
            {
                // nobody at the wheel: circle and keep some height
                steer = 0.35f;
                // Without a driver the jet also climbs while lower than 20 m.
                if (HeightAbove() < 20f) lift = 0.6f;
            }

            // Target speed: 65 m/s with boost, 38 forward, 14 backward, otherwise the current
            // speed.
            float want = boost ? 65f : drive > 0f ? 38f : drive < 0f ? 14f : flySpeed;
            // Damage lowers the top speed. At dmg 0.5 the cap is 65 × 0.825 ≈ 53.6 m/s.
            want = Mathf.Min(want, 65f * (1f - 0.35f * dmg));
            // Speed never drops below 14 m/s. It changes by 25 m/s² with boost, otherwise by 10.
            flySpeed = Mathf.MoveTowards(flySpeed, Mathf.Max(14f, want), (boost ? 25f : 10f) * dt);
            flame = boost ? 1f : 0.35f + 0.3f * Mathf.Max(0f, drive);

            // Pitch changes at 45 degrees per second within -50 to 60. Without lift input it
            // returns to level at 8 degrees per second.
            pitch = Mathf.Clamp(pitch + lift * 45f * dt, -50f, 60f);
            if (lift == 0f) pitch = Mathf.MoveTowards(pitch, 0f, 8f * dt);
            // Above a height of 478 the nose is pushed down to -4 degrees.
            if (rb.position.y > 478f && pitch > 0f) pitch = Mathf.MoveTowards(pitch, -4f, 90f * dt);   // ceiling
            yaw += steer * 60f * dt;
            // Banks up to 28 degrees against the steering.
            roll = Mathf.Lerp(roll, -steer * 28f, Mathf.Clamp01(4f * dt));

            rb.MoveRotation(Quaternion.Slerp(rb.rotation, Quaternion.Euler(-pitch, yaw, roll), Mathf.Clamp01(8f * dt)));
            rb.angularVelocity = Vector3.zero;
            Vector3 dir = Quaternion.Euler(-pitch, yaw, 0f) * Vector3.forward;
            // Below 16 m/s the jet sinks 0.8 m/s for every m/s short. At the 14 m/s floor that is
            // 1.6 m/s down.
            rb.velocity = dir * flySpeed + Vector3.down * Mathf.Max(0f, 16f - flySpeed) * 0.8f;

            float h = HeightAbove();
            // Wheels fold above 6 m and unfold lower down.
            foldTarget = h > 6f ? 1f : 0f;
            // Touches down when within 0.8 m of ground, not nose-up beyond 15 degrees and not
            // rising faster than 1 m/s.
            if (h < 0.8f && pitch < 15f && rb.velocity.y <= 1f) Land("Landed! (SPACE to take off again)");
        }

        void GetOut()
        {
            try
            {
                Type pvType = Reflect.FindType("PlayerVehicle");
                Component pv = pvType != null ? GetComponent(pvType) : null;
                MethodInfo evac = null;
                if (pv != null)
                {
                    // Picks the EvacuateAll overload with the fewest parameters.
                    foreach (MethodInfo mi in pv.GetType().GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                        if (mi.Name == "EvacuateAll" && (evac == null || mi.GetParameters().Length < evac.GetParameters().Length)) evac = mi;
                }
                if (evac == null) { Say("Couldn't find the car's door!", 3f); return; }

                ParameterInfo[] ps = evac.GetParameters();
                object[] args = new object[ps.Length];
                for (int i = 0; i < ps.Length; ++i)
                    args[i] = ps[i].HasDefaultValue ? ps[i].DefaultValue
                            : ps[i].ParameterType.IsValueType ? Activator.CreateInstance(ps[i].ParameterType) : null;
                evac.Invoke(pv, args);
                Say("Out you go!", 3f);
            }
            catch (Exception e)
            {
                Say("Couldn't get out: " + e.Message, 3f);
            }
        }

        void Land(string why)
        {
            // Ends flight, the flight home and docking, and brings back gravity and wheels. mode
            // stays Jet, so the jet can take off again.
            flying = false;
            goingHome = false;
            if (docked)
            {
                docked = false;
                if (rb != null) rb.isKinematic = false;
            }
            if (rb != null) rb.useGravity = true;
            foreach (WheelCollider wc in wheels) if (wc != null) wc.enabled = true;
            foldTarget = 0f;
            if (why != null) Say(why, 3f);
        }

        // --------------------------------------------------- raft mode

        bool InWater(out float surfaceY)
        {
            surfaceY = 0f;
            Vector3 c = W(lb.center);
            // Checks the water the movement component already holds first, then every Water object
            // in the level.
            if (moveComp != null && waterF != null)
            {
                Component w = waterF.GetValue(moveComp) as Component;
                if (w != null && SurfaceOf(w, c, out surfaceY)) return true;
            }
            if (waterType != null)
            {
                // The level-wide search runs at most once every 3 s and reuses the last list in
                // between.
                if (allWater == null || Time.time > allWaterT)
                {
                    allWater = UnityEngine.Object.FindObjectsOfType(waterType);
                    allWaterT = Time.time + 3f;
                }
                foreach (UnityEngine.Object o in allWater)
                {
                    Component w = o as Component;
                    if (w != null && SurfaceOf(w, c, out surfaceY)) return true;
                }
            }
            return false;
        }

        // The top of the water's colliders right around point c.
        bool SurfaceOf(Component w, Vector3 c, out float y)
        {
            y = 0f;
            bool found = false;
            foreach (Collider col in w.GetComponentsInChildren<Collider>(true))
            {
                Bounds b = col.bounds;
                // Only colliders whose horizontal bounds contain c count.
                if (c.x < b.min.x || c.x > b.max.x || c.z < b.min.z || c.z > b.max.z) continue;
                // c must be no more than halfH plus 1.5 m above a collider's top and no more than
                // 1 m below its bottom.
                if (c.y > b.max.y + halfH + 1.5f || c.y < b.min.y - 1f) continue;
                // The highest top among the matches is the surface.
                if (!found || b.max.y > y) { y = b.max.y; found = true; }
            }
            return found;
        }

        void StartRaft()
        {
            // An active rope is dropped and the pod flies back; a climb is ended.
            if (joint != null) { UnityEngine.Object.Destroy(joint); joint = null; retT = 0f; }
            if (mode == Mode.Climb) ExitClimb(null);
            if (mode == Mode.Hooked) SetUnbreakable(false);
            mode = Mode.Raft;
            raftTarget = 1f;
            bedTarget = 0f;
            dryT = 0f;
            raftYaw = transform.eulerAngles.y;
            // Gravity and wheels go off because RaftTick sets the velocity itself.
            rb.useGravity = false;
            foreach (WheelCollider wc in wheels) if (wc != null) wc.enabled = false;
            foldTarget = 1f;
            Say("RAFT MODE! Sides out, tarp up. Drive with W A S D", 3.5f);
        }

        void ExitRaft(string why)
        {
            // mode changes only if it is still Raft; the gadgets fold back whatever the mode.
            if (mode == Mode.Raft) mode = Mode.Drive;
            raftTarget = 0f;
            foldTarget = 0f;
            if (rb != null) rb.useGravity = true;
            foreach (WheelCollider wc in wheels) if (wc != null) wc.enabled = true;
            fallT = 0f;
            if (why != null) Say(why, 3f);
        }

        void RaftTick(float dt)
        {
            if (InWater(out float surface)) { waterY = surface; dryT = 0f; }
            else
            {
                dryT += dt;
                // Folds away after 0.8 s with no water found.
                if (dryT > 0.8f) { ExitRaft("On land! The raft folds away."); return; }
            }

            float drive = 0f, steer = 0f;
            if (driving)
            {
                // Reverse gets 60% power.
                drive = (Keys.Down(Keys.W) || Keys.Down(Keys.UP) ? 1f : 0f) - (Keys.Down(Keys.S) || Keys.Down(Keys.DOWN) ? 0.6f : 0f);
                steer = (Keys.Down(Keys.D) || Keys.Down(Keys.RIGHT) ? 1f : 0f) - (Keys.Down(Keys.A) || Keys.Down(Keys.LEFT) ? 1f : 0f);
            }
            // Turns at 55 degrees per second, mirrored when backing up, like a car.
            raftYaw += steer * 55f * dt * (drive < 0f ? -1f : 1f);
            Vector3 fwd = Quaternion.Euler(0f, raftYaw, 0f) * Vector3.forward;

            Vector3 v = rb.velocity;
            // Horizontal velocity eases toward heading × drive × 9 m/s at 1.2 per second, so the
            // raft drifts after the keys are released.
            Vector3 flat = Vector3.Lerp(new Vector3(v.x, 0f, v.z), fwd * drive * RAFT_SPEED, Mathf.Clamp01(1.2f * dt));
            float t = Time.time;
            // bob on the surface; a damaged raft sits lower
            float up = Mathf.Clamp((waterY + halfH - 0.3f - dmg * 0.4f + Mathf.Sin(t * 1.6f) * 0.07f - W(lb.center).y) * 3f, -4f, 4f);
            rb.velocity = flat + Vector3.up * up;

            // Heading plus small rolling and pitching waves. Steering leans the raft up to 4
            // degrees.
            Quaternion rock = Quaternion.Euler(0f, raftYaw, 0f) * Quaternion.Euler(Mathf.Sin(t * 1.3f) * 2.5f, 0f, Mathf.Sin(t * 0.9f) * 3.5f - steer * 4f);
            rb.MoveRotation(Quaternion.Slerp(rb.rotation, rock, Mathf.Clamp01(4f * dt)));
            rb.angularVelocity = Vector3.zero;
        }

        // --------------------------------------------------------- ray casts

        // The nearest hit that is not a moving body (so never the car itself).
        bool Cast(Vector3 from, Vector3 dir, float dist, out RaycastHit hit)
        {
            hit = default(RaycastHit);
            // A zero direction cannot be cast and counts as no hit.
            if (dir.sqrMagnitude < 1e-6f) return false;
            RaycastHit[] hits = Physics.RaycastAll(from, dir.normalized, dist, ~(1 << 2), QueryTriggerInteraction.Ignore);   // everything but Ignore Raycast
            float best = float.MaxValue;
            bool found = false;
            foreach (RaycastHit h in hits)
            {
                // Any collider with an attached rigidbody is skipped. That drops the car itself,
                // but also every other moving body.
                if (h.collider == null || h.collider.attachedRigidbody != null) continue;
                if (h.distance < best) { best = h.distance; hit = h; found = true; }
            }
            return found;
        }

        bool Grounded()
        {
            foreach (WheelCollider wc in wheels)
                if (wc != null && wc.enabled && wc.isGrounded) return true;
            // Otherwise a 0.9 m ray from 0.2 m above the body's bottom, which means ground within
            // about 0.7 m.
            return Cast(W(new Vector3(lb.center.x, lb.min.y, lb.center.z)) + Vector3.up * 0.2f, Vector3.down, 0.9f, out _);
        }

        // --------------------------------------------------------- grapple

        void FireGrapple(bool byHand)
        {
            Vector3 from = W(roofL);
            RaycastHit best = default(RaycastHit);
            bool found = false;
            float bd = float.MaxValue;

            void Try(Vector3 dir)
            {
                // Keeps the nearest hit that is more than 1.2 m away and within HOOK_RANGE.
                if (Cast(from, dir, HOOK_RANGE, out RaycastHit r) && r.distance > 1.2f && r.distance < bd)
                {
                    bd = r.distance; best = r; found = true;
                }
            }

            if (byHand)
            {
                // where the camera looks
                Camera cam = Camera.main;
                // By hand, the target is whatever the camera ray meets within 150 m, which can be
                // farther than HOOK_RANGE. It must be more than 1.5 m from the roof and no more
                // than 150 m from it.
                if (cam != null && Cast(cam.transform.position, cam.transform.forward, 150f, out RaycastHit look)
                    && Vector3.Distance(look.point, from) > 1.5f)
                {
                    best = look;
                    bd = Vector3.Distance(look.point, from);
                    found = bd <= 150f;
                }
                if (!found) { Say("Look at a wall or the ground to hook it!", 3f); return; }
            }

            // falling: aim back at the last ground we stood on
            if (!found && haveGround)
            {
                Vector3 back = lastGround - from;
                // First straight at lastGround, then eight flat rays toward it tilted upward by
                // -0.5 to 1.25 in steps of 0.25.
                Try(back);
                Vector3 flat = new Vector3(back.x, 0f, back.z);
                if (flat.sqrMagnitude > 0.01f)
                {
                    flat.Normalize();
                    for (int i = -2; i <= 5; ++i) Try(flat + Vector3.up * (i * 0.25f));
                }
            }
            // otherwise all the way around
            if (!found)
            {
                // Sixteen directions 22.5 degrees apart, all tilted a little upward.
                for (int i = 0; i < 16; ++i)
                {
                    float a = i * Mathf.PI / 8f;
                    Try(new Vector3(Mathf.Cos(a), 0.15f, Mathf.Sin(a)));
                }
            }
            if (!found) { Say("No wall close enough for the grappling hook!", 3f); return; }

            if (mode == Mode.Climb) ExitClimb(null);
            hookPoint = best.point;
            hookNormal = best.normal;
            podFrom = from;
            // A negative start gives the turret time to rise: 0.75 s by hand, 0.45 s when
            // automatic.
            podT = byHand ? -0.75f : -0.45f;   // time for the turret to stand up and aim
            podLaunched = false;
            // This first duration is replaced at launch, measured from the raised turret tip.
            podDur = Mathf.Max(0.2f, bd / POD_SPEED);
            fingerK = 0.6f;
            retT = -1f;
            mode = Mode.PodOut;
            Say("SENTRY STAND UP! Aiming...", 1.5f);
        }

        void Hook()
        {
            if (joint != null) UnityEngine.Object.Destroy(joint);
            // A joint with limited linear motion keeps the roof point within the limit of a world
            // point. With no connected body, connectedAnchor is that world point.
            joint = rb.gameObject.AddComponent<ConfigurableJoint>();
            joint.autoConfigureConnectedAnchor = false;
            joint.connectedBody = null;
            // The anchor is given in the rigidbody's space, because the rigidbody may sit on
            // another transform than this one.
            joint.anchor = rb.transform.InverseTransformPoint(W(roofL));
            joint.connectedAnchor = hookPoint;
            joint.xMotion = joint.yMotion = joint.zMotion = ConfigurableJointMotion.Limited;
            // The rope starts at the current distance, at least 2 m.
            ropeLen = Mathf.Max(2f, Vector3.Distance(W(roofL), hookPoint));
            SetRope(ropeLen);
            hookedT = 0f;
            hookExt = 0f;
            mode = Mode.Hooked;
            // The car cannot be destroyed while hanging; every path that leaves Hooked turns this
            // back off.
            SetUnbreakable(true);
            Say("HOOKED! The hook EXTENDS... and PULLS!", 3f);
        }

        void SetRope(float len)
        {
            if (joint == null) return;
            // SoftJointLimit is a struct, so it is copied, changed and written back.
            SoftJointLimit lim = joint.linearLimit;
            lim.limit = len;
            joint.linearLimit = lim;
        }

        void HookedTick(float dt)
        {
            hookedT += dt;
            float stand = Standoff();
            // The arm grows out of the hook over 0.6 s.
            hookExt = Mathf.MoveTowards(hookExt, 1f, dt / 0.6f);
            // The rope's far end follows the arm tip, which pushes out from the wall to 0.35 m
            // plus the standoff.
            if (joint != null) joint.connectedAnchor = HookTip();

            // reel in
            if (hookedT > 0.6f)
            {
                // Reels 5 m/s after 0.6 s, down to 1.2 m. A 30 m rope takes about 5.8 s.
                ropeLen = Mathf.Max(1.2f, ropeLen - REEL * dt);
                SetRope(ropeLen);
            }

            // never closer to the wall than the standoff
            float off = Vector3.Dot(W(lb.center) - hookPoint, hookNormal);
            if (off < stand)
            {
                Vector3 v = rb.velocity;
                float along = Vector3.Dot(v, hookNormal);
                float push = (stand - off) * 4f;
                if (along < push) rb.velocity = v + hookNormal * (push - along);
            }

            // A fully reeled rope hands over to the legs, standing on the hooked surface.
            if (hookedT > 1f && ropeLen <= 1.25f) { StartClimb(hookNormal); return; }
            if (hookedT > 14f)
            {
                LetGo();
                Say("Couldn't reach the wall...", 3f);
            }
        }

        void LetGo()
        {
            if (joint != null) UnityEngine.Object.Destroy(joint);
            joint = null;
            if (mode == Mode.PodOut || mode == Mode.Hooked) mode = Mode.Drive;
            SetUnbreakable(false);
            hookExt = 0f;
            retT = 0f;
        }

        // ------------------------------------------------------ climbing

        void StartClimb(Vector3 n)
        {
            if (joint != null) { UnityEngine.Object.Destroy(joint); joint = null; retT = 0f; }
            // Breakability is restored only when coming from the hook, the only mode that turned
            // it off.
            if (mode == Mode.Hooked) SetUnbreakable(false);
            hookExt = 0f;
            mode = Mode.Climb;
            upN = n.normalized;
            // Forward is world up laid onto the surface, so on a wall the car faces up it. On flat
            // ground that projection vanishes, and the car's own forward is used.
            climbFwd = Vector3.ProjectOnPlane(Vector3.up, upN);
            if (climbFwd.sqrMagnitude < 0.01f) climbFwd = Vector3.ProjectOnPlane(transform.forward, upN);
            climbFwd.Normalize();
            climbT = flatT = lostT = 0f;
            // Gravity and wheels go off because ClimbTick sets velocity and rotation itself.
            legTarget = 1f;
            rb.useGravity = false;
            foreach (WheelCollider wc in wheels) if (wc != null) wc.enabled = false;
            Say("LEGS OUT! Drive anywhere: W A S D", 3f);
        }

        void ExitClimb(string why)
        {
            if (mode == Mode.Climb) mode = Mode.Drive;
            legTarget = 0f;
            if (rb != null) rb.useGravity = true;
            foreach (WheelCollider wc in wheels) if (wc != null) wc.enabled = true;
            fallT = 0f;
            if (why != null) Say(why, 3f);
        }

        void StopAll()
        {
            if (joint != null) UnityEngine.Object.Destroy(joint);
            joint = null;
            if (mode == Mode.Climb) ExitClimb(null);
            if (mode == Mode.Hooked) SetUnbreakable(false);
            mode = Mode.Drive;
            retT = 0f;
            legTarget = 0f;
        }

        void ClimbTick(float dt)
        {
            climbT += dt;
            float steer = 0f, drive = 0f;
            if (driving)
            {
                drive = (Keys.Down(Keys.W) || Keys.Down(Keys.UP) ? 1f : 0f) - (Keys.Down(Keys.S) || Keys.Down(Keys.DOWN) ? 1f : 0f);
                steer = (Keys.Down(Keys.D) || Keys.Down(Keys.RIGHT) ? 1f : 0f) - (Keys.Down(Keys.A) || Keys.Down(Keys.LEFT) ? 1f : 0f);
            }
            // Backing up mirrors the casts and the steering.
            float dir = drive < 0f ? -1f : 1f;

            // the surface being walked on right now
            Vector3 root = W(lb.center);
            Vector3 n = upN; float feet = hover; bool gotSurface = false;
            // The ray starts 0.3 m off the body along upN. feet becomes the body's height above
            // the hit.
            if (Cast(root + upN * 0.3f, -upN, hover + 2.5f, out RaycastHit under))
            {
                n = under.normal; feet = under.distance - 0.3f; gotSurface = true;
            }

            // a wall ahead: climb onto it
            if (drive != 0f && Cast(root, climbFwd * dir, halfLen + 1.3f, out RaycastHit ahead)
                && Vector3.Angle(ahead.normal, upN) > 25f) n = ahead.normal;

            // over an edge: look back under the front for the next bit of wall
            if (!gotSurface)
            {
                // Over a convex edge, the cast runs backward from a point ahead of and below the
                // body to find the face around the corner.
                Vector3 from = root + climbFwd * dir * (halfLen + 0.4f) - upN * (hover + 0.6f);
                if (Cast(from, -climbFwd * dir, halfLen + 2.5f, out RaycastHit wall))
                { n = wall.normal; gotSurface = true; feet = hover; }
            }

            if (!gotSurface)
            {
                lostT += dt;
                // After 0.7 s without any surface the legs let go. The Falling logic can then fire
                // the grapple.
                if (lostT > 0.7f) { ExitClimb("Lost grip! (the hook shoots again if you keep falling)"); return; }
            }
            else lostT = 0f;

            // The surface normal turns toward the new one at 6 per second instead of snapping.
            upN = Vector3.Slerp(upN, n, Mathf.Clamp01(6f * dt)).normalized;

            // the heading turns the way you steer, then is laid flat on the surface
            Vector3 f = Vector3.ProjectOnPlane(climbFwd, upN);
            if (f.sqrMagnitude < 0.01f) f = Vector3.ProjectOnPlane(transform.forward, upN);
            // Steering turns 80 degrees per second about the surface normal.
            climbFwd = (Quaternion.AngleAxis(steer * 80f * dt * (drive < 0f ? -1f : 1f), upN) * f.normalized);

            // the body lies along the surface
            rb.MoveRotation(Quaternion.Slerp(rb.rotation, Quaternion.LookRotation(climbFwd, upN), Mathf.Clamp01(10f * dt)));
            rb.angularVelocity = Vector3.zero;

            // holds its height, and creeps to the surface if it drifts off
            float corr = gotSurface ? Mathf.Clamp((hover - feet) * 6f, -6f, 6f) : -3f;
            // 7 m/s at no damage, 35% less at full damage.
            rb.velocity = climbFwd * drive * CLIMB_SPEED * (1f - 0.35f * dmg) + upN * corr;
            // Advances the leg cycle when driving or steering, so standing still freezes the
            // stride.
            walk += Mathf.Abs(drive) * CLIMB_SPEED * dt * 2.2f + Mathf.Abs(steer) * dt * 4f;

            // done: onto flat ground, legs come in
            if (climbT > 1.2f && gotSurface && Vector3.Angle(upN, Vector3.up) < 22f)
            {
                flatT += dt;
                if (flatT > 0.6f) { ExitClimb("Up on the ground! Legs away."); return; }
            }
            else flatT = 0f;
        }

        // ---- visuals ----

        // Raises the turret, and aims it at wherever the pod went.
        void PlaceTurret(float dt)
        {
            if (tHead == null) return;
            // Shown while the pod is out, while hooked, and while the pod flies back.
            bool showing = mode == Mode.PodOut || mode == Mode.Hooked || (retT >= 0f && retT < 1f);
            // Rises or folds in 0.35 s.
            turretK = Mathf.MoveTowards(turretK, showing ? 1f : 0f, dt / 0.35f);
            bool on = turretK > 0.01f;
            foreach (Transform t in new[] { tBase, tPost, tHead, tBarrel })
                if (t != null && t.gameObject.activeSelf != on) t.gameObject.SetActive(on);

            Vector3 up = transform.up;
            Vector3 rootSpot = W(roofL);
            float k = turretK * turretK * (3f - 2f * turretK);

            // hidden: barrel along the car's nose. Showing: aimed at the grip point.
            Vector3 want = showing ? hookPoint - (rootSpot + up * 1.05f) : transform.forward;
            if (want.sqrMagnitude < 0.0001f) want = transform.forward;
            aimDir = Vector3.Slerp(aimDir, want.normalized, Mathf.Clamp01(9f * dt)).normalized;

            float lift = 0.9f * k;
            Vector3 headPos = rootSpot + up * (lift + 0.15f);
            // Start of the pod and the rope. It shrinks to the roof point as the turret folds.
            lastTip = headPos + aimDir * boomLen * k; // where the pod (and the rope) start
            if (tBoom2 != null)
            {
                // The arm out of the hook shows only when hooked and partly grown. It runs from
                // just off the wall to HookTip.
                if (pod != null && pod.gameObject.activeSelf && hookExt > 0.01f && (mode == Mode.Hooked || (retT < 0f && joint != null)))
                {
                    if (!tBoom2.gameObject.activeSelf) tBoom2.gameObject.SetActive(true);
                    // the arm grows out of the hook toward the car
                    Bone(tBoom2, hookPoint + hookNormal * 0.2f, HookTip(), 0.08f);
                }
                else if (tBoom2.gameObject.activeSelf) tBoom2.gameObject.SetActive(false);
            }
            // The pieces are not posed while hidden.
            if (!on) return;

            tBase.position = rootSpot + up * 0.03f;
            tBase.rotation = transform.rotation;
            tBase.localScale = new Vector3(0.75f, 0.03f, 0.75f) * Mathf.Max(0.2f, k);

            Bone(tPost, rootSpot, rootSpot + up * Mathf.Max(0.01f, lift), 0.09f);

            // head: bent a little when damaged
            tHead.position = headPos;
            // Damage tilts the head up to 14 degrees in pitch and 18 in roll.
            tHead.rotation = Quaternion.LookRotation(aimDir, up) * Quaternion.Euler(dmg * 14f, 0f, dmg * 18f);
            tHead.localScale = new Vector3(0.5f, 0.32f, 0.55f) * k;

            // barrel
            Bone(tBarrel, headPos, headPos + aimDir * Mathf.Min(boomLen, 1f) * k, 0.11f * Mathf.Max(0.2f, k));
        }

        // The end of the arm out of the hook.
        Vector3 HookTip() { float k = hookExt * hookExt * (3f - 2f * hookExt); return hookPoint + hookNormal * (0.35f + Standoff() * k); }

        // The pod, the rope and the turret on the roof.
        void PlacePodAndRope(float dt)
        {
            if (pod == null) return;
            PlaceTurret(dt);

            Vector3 rootTip = lastTip;
            Vector3 podPos; Quaternion podRot; bool showRope = false;
            bool alive = turretK > 0.01f;

            // Before launch the pod sits on the barrel with the fingers half closed.
            if (mode == Mode.PodOut && !podLaunched)
            {
                podPos = lastTip + aimDir * 0.3f; podRot = Quaternion.LookRotation(aimDir);
                fingerK = 0.6f;                                      // aiming
            }
            else if (mode == Mode.PodOut)
            {
                // In flight it moves in a straight line from podFrom to 0.35 m off the wall, with
                // the fingers open.
                float k = Mathf.Clamp01(podT / podDur);
                podPos = Vector3.Lerp(podFrom, hookPoint + hookNormal * 0.35f, k);
                podRot = Quaternion.LookRotation((hookPoint - podFrom).normalized);
                fingerK = 0f;                                        // spread wide in flight
                showRope = true;
            }
            else if (mode == Mode.Hooked || (retT < 0f && joint != null))
            {
                // While the joint exists the pod stays on the wall facing into it, and the fingers
                // close.
                podPos = hookPoint + hookNormal * 0.35f;
                podRot = Quaternion.LookRotation(-hookNormal);
                fingerK = Mathf.MoveTowards(fingerK, 1f, dt * 4f);   // gripped
                showRope = true;
            }
            else if (retT >= 0f && retT < 1f)
            {
                // Flying back takes 0.6 s, ending at the current turret tip, which may itself be
                // moving.
                retT += dt / 0.6f;
                float k = Mathf.Clamp01(retT);
                podPos = Vector3.Lerp(hookPoint + hookNormal * 0.35f, rootTip, k);
                // A tiny upward offset keeps the direction from being exactly zero.
                podRot = Quaternion.LookRotation((rootTip - hookPoint).normalized + Vector3.up * 0.001f);
                fingerK = Mathf.MoveTowards(fingerK, 0f, dt * 4f);
                showRope = retT < 1f;
            }
            else
            {
                podPos = lastTip + aimDir * 0.3f; podRot = Quaternion.LookRotation(aimDir);
                fingerK = Mathf.MoveTowards(fingerK, 0.6f, dt * 4f);
            }

            if (pod.gameObject.activeSelf != alive) pod.gameObject.SetActive(alive);
            pod.position = podPos; pod.rotation = podRot;
            // Scale is turretK × 1.5 capped at 1, so the pod reaches full size when the turret is
            // two-thirds up.
            pod.localScale = Vector3.one * Mathf.Max(0.05f, Mathf.Min(1f, turretK * 1.5f));

            for (int k = 0; k < 3; ++k)
            {
                // closed: fingers come up over the pod, open: they spread away
                float a = Mathf.Lerp(60f, 8f, fingerK);
                fingers[k].localPosition = Quaternion.Euler(0, 0, k * 120f) * new Vector3(0, 0.16f, 0.32f);
                fingers[k].localRotation = Quaternion.Euler(0, 0, k * 120f) * Quaternion.Euler(-a, 0, 0);
            }

            rope.enabled = showRope;
            // When hooked with the arm grown, the rope ends at the arm tip; otherwise it ends at
            // the back of the pod.
            if (showRope) { rope.SetPosition(0, lastTip); rope.SetPosition(1, (mode == Mode.Hooked && hookExt > 0.01f) ? HookTip() : pod.position - pod.forward * 0.33f); }
        }

        // ------------------------------------------------------ the legs

        // Four: at rest they fold up against the sides, out they drop and walk.
        void PlaceLegs(float dt)
        {
            // Legs fold in or out at 2.2 per second, in about 0.45 s.
            legK = Mathf.MoveTowards(legK, legTarget, dt * 2.2f);
            bool on = legK > 0.01f;

            for (int k = 0; k < 4; ++k)
            {
                if (leg[k] == null) continue;
                foreach (Transform t in leg[k])
                    if (t != null && t.gameObject.activeSelf != on) t.gameObject.SetActive(on);
                if (!on) continue;

                // Legs stand on the climbing surface's normal while climbing, otherwise on the
                // car's up.
                Vector3 up = mode == Mode.Climb ? upN : transform.up;
                Vector3 hip = W(hips[k]);
                float sx = Mathf.Sign(hips[k].x - lb.center.x);
                Vector3 side = Vector3.ProjectOnPlane(transform.right * sx, up).normalized;
                Vector3 fwd = Vector3.ProjectOnPlane(transform.forward, up).normalized;
                float k2 = legK * legK * (3f - 2f * legK);

                // Diagonal pairs step together: legs 0 and 3 in phase, 1 and 2 half a cycle later.
                float ph = walk + ((k == 0 || k == 3) ? 0f : Mathf.PI);
                // The foot target is 2.3 m out to the side and swings 0.7 m fore and aft. A cast
                // drops it onto the surface if one is within reach.
                Vector3 plant = hip + side * 2.3f + fwd * 0.7f * Mathf.Sin(ph);
                Vector3 want = plant - up * hover;
                if (Cast(plant + up * 1.5f, -up, hover + 3.5f, out RaycastHit g)) want = g.point;
                // Feet lift only while climbing, on the forward half of each swing.
                want += up * 0.35f * Mathf.Max(0f, Mathf.Cos(ph)) * (mode == Mode.Climb ? 1f : 0f);   // lifts while walking

                // the first bone goes down and out, the second up to the knee
                Vector3 lowPos = hip - up * 0.6f + side * 0.25f;
                Vector3 kneePos = lowPos + (side * Mathf.Cos(LEG_UP_DEG * Mathf.Deg2Rad) + up * Mathf.Sin(LEG_UP_DEG * Mathf.Deg2Rad)) * 1.6f;

                // damaged legs wobble
                Vector3 dmgJig = transform.TransformDirection(legBend[k]) * dmg * (1f + 0.25f * Mathf.Sin(Time.time * 9f + k));
                lowPos += dmgJig * 0.5f; kneePos += dmgJig;

                // Folding collapses every point into the hip, so a folded leg has no length.
                lowPos = Vector3.Lerp(hip, lowPos, k2);
                kneePos = Vector3.Lerp(hip, kneePos, k2);
                want = Vector3.Lerp(hip, want, k2);

                Bone(leg[k][0], hip, lowPos, 0.16f);
                Bone(leg[k][1], lowPos, kneePos, 0.14f);
                Bone(leg[k][2], kneePos, want, 0.12f);

                // the joint balls sit where the bones turn
                leg[k][3].position = hip;
                leg[k][4].position = lowPos; leg[k][5].position = kneePos;
                // Joint balls are never shown below 30% of their size while the leg is out.
                for (int i = 3; i < 6; ++i) leg[k][i].localScale = Vector3.one * 0.42f * Mathf.Max(0.3f, k2);

                leg[k][6].position = want;
                leg[k][6].rotation = Quaternion.FromToRotation(Vector3.up, up);   // level with the ground
                leg[k][6].localScale = new Vector3(0.65f, 0.06f, 0.65f) * k2;
            }
        }

        // ---------------------------------------------------------------- help

        public void DrawHelp()
        {
            // GUI.skin can only be read during OnGUI, so the styles are made on the first call.
            if (big == null)
            {
                big = new GUIStyle(GUI.skin.label) { fontSize = 30, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter };
                big.normal.textColor = new Color(1f, 0.85f, 0.3f);
                small = new GUIStyle(GUI.skin.label) { fontSize = 16, fontStyle = FontStyle.Bold };
                small.normal.textColor = Color.white;
            }

            if (!ClimbingCarPlugin.Unlocked)
            {
                GUI.Box(new Rect(10f, 10f, 440f, 56f), "");
                GUI.Label(new Rect(20f, 14f, 420f, 24f), "This car has NO GADGETS yet...", small);
                GUI.Label(new Rect(20f, 36f, 420f, 24f), "(the ORB in the Secret Lab can give it ALL of them!)", small);
                return;
            }

            GUI.Box(new Rect(10f, 10f, 440f, 194f), "");
            Color keep = small.normal.textColor;
            // Green at no damage, red at full.
            small.normal.textColor = Color.Lerp(new Color(0.5f, 1f, 0.55f), new Color(1f, 0.3f, 0.25f), dmg);
            GUI.Label(new Rect(20f, 176f, 420f, 24f), "Parts damage: " + Mathf.RoundToInt(dmg * 100f) + "%" + (dmg > 0.55f ? "  (pieces falling off!)" : ""), small);
            small.normal.textColor = keep;
            GUI.Label(new Rect(20f, 156f, 420f, 24f), "7  get out of the car", small);
            GUI.Label(new Rect(20f, 116f, 420f, 24f), "5  raft (in water) " + (mode == Mode.Raft ? "(ON: W A S D)" : ""), small);
            GUI.Label(new Rect(20f, 136f, 420f, 24f), "6  jet " + (dmg >= JET_BREAKS ? "(BROKEN: 90% damage)" : "")
                + (mode == Mode.Jet ? (flying ? "(FLYING: SPACE up, CTRL down, SHIFT boost)" : "(SPACE take off, SHIFT boost)") : ""), small);
            GUI.Label(new Rect(20f, 14f, 290f, 24f), "CLIMBING CAR", small);
            GUI.Label(new Rect(20f, 36f, 420f, 24f), "1  truck back " + (dmg >= BED_BREAKS ? "(BROKEN: 60% damage)" : bedTarget > 0.5f ? "(OUT)" : ""), small);
            GUI.Label(new Rect(20f, 56f, 290f, 24f), "2  legs " + (mode == Mode.Climb ? "(OUT: W A S D)" : ""), small);
            GUI.Label(new Rect(20f, 76f, 290f, 24f), "3  grapple pod (where you look)", small);
            GUI.Label(new Rect(20f, 96f, 290f, 24f), "4  let go of the rope", small);

            string text = msgT > 0f ? msg : "";
            // While falling, the countdown replaces the message. fallT 0.6 shows "1".
            if (mode == Mode.Falling && fallT > 0.35f)
                text = "FALLING!  Pod in " + Mathf.CeilToInt(Mathf.Max(0.01f, FALL_WAIT - fallT)) + "...";
            if (text != "")
            {
                Rect r = new Rect(0f, Screen.height * 0.18f, Screen.width, 50f);
                // A fresh shadow style is made each time text is drawn, copied from big and only
                // darker.
                GUIStyle shadow = new GUIStyle(big);
                shadow.normal.textColor = new Color(0f, 0f, 0f, 0.8f);
                GUI.Label(new Rect(r.x + 2f, r.y + 2f, r.width, r.height), text, shadow);
                GUI.Label(r, text, big);
            }
        }
    }

}
